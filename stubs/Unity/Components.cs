// Stand-in for Unity's components (UnityEngine.Component, MonoBehaviour and the plain ones), for running ModOptions outside the game.
using System.Reflection;

namespace UnityEngine;

public class Component : Object
{
    public Component()
    {
    }

    public Component(IntPtr pointer) : base(pointer)
    {
    }

    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    /// A component is named by its GameObject.
    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
        gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
        gameObject.GetComponentsInChildren<T>(includeInactive);

    /// Called after anything that may enable or disable it; only MonoBehaviours care.
    internal virtual void Sync()
    {
    }

    internal void MarkDestroyed()
    {
        Destroyed = true;
        Sync();
    }

    /// Its GameObject stays.
    internal override void DestroyNow()
    {
        gameObject.Remove(this);
        MarkDestroyed();
    }
}

public class Behaviour : Component
{
    private bool _enabled = true;

    public Behaviour()
    {
    }

    public Behaviour(IntPtr pointer) : base(pointer)
    {
    }

    public bool enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            Sync();
        }
    }
}

/// Unity's messages are methods found by name (any access, no parameters) and sent when due.
public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    /// Whether OnEnable was the last of OnEnable/OnDisable sent.
    private bool _enabledSent;

    public MonoBehaviour()
    {
    }

    public MonoBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    /// Live, enabled and on an object active in the hierarchy: what receives Update.
    internal bool IsRunning => !Destroyed && enabled && gameObject is not null && gameObject.activeInHierarchy;

    internal override void Sync()
    {
        var running = IsRunning;
        if (running == _enabledSent)
            return;
        _enabledSent = running;
        Send(running ? "OnEnable" : "OnDisable");
    }

    /// As in Unity, an exception in a message is logged and does not reach whoever caused the message.
    internal void Send(string message)
    {
        if (Find(GetType(), message) is not { } method)
            return;
        try
        {
            method.Invoke(this, null);
        }
        catch (TargetInvocationException ex)
        {
            Console.WriteLine($"[Error  : Unity] {GetType().Name}.{message}: {ex.InnerException}");
        }
    }

    private static MethodInfo Find(Type type, string message)
    {
        lock (Messages)
        {
            if (Messages.TryGetValue((type, message), out var known))
                return known;
            MethodInfo found = null;
            for (var t = type; found is null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(type, message)] = found;
        }
    }
}

/// Stub-only: the host's game loop.
public static class Frames
{
    /// One frame: Update on every running MonoBehaviour, then LateUpdate on the same ones still running.
    public static void Run()
    {
        var running = Behaviours().Where(behaviour => behaviour.IsRunning).ToArray();
        foreach (var behaviour in running)
            if (behaviour.IsRunning)
                behaviour.Send("Update");
        foreach (var behaviour in running)
            if (behaviour.IsRunning)
                behaviour.Send("LateUpdate");
    }

    public static void Quit()
    {
        foreach (var behaviour in Behaviours())
            behaviour.Send("OnApplicationQuit");
    }

    /// Destroys every GameObject, so each test starts with an empty scene.
    public static void Reset()
    {
        foreach (var gameObject in GameObject.LiveObjects())
            Object.Destroy(gameObject);
    }

    private static MonoBehaviour[] Behaviours() =>
        GameObject.LiveObjects().SelectMany(gameObject => gameObject.Components.OfType<MonoBehaviour>()).ToArray();
}

public class BoxCollider2D : Behaviour
{
    public Vector2 size { get; set; }
    public Vector2 offset { get; set; }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
}

public class SpriteRenderer : Renderer
{
    public Color color { get; set; } = Color.white;
    public Vector2 size { get; set; }
    public Sprite sprite { get; set; }
}

public class MeshRenderer : Renderer
{
}

public class Sprite : Object
{
    public Vector2 pivot { get; set; }
    public Rect rect { get; set; }
}

public static class Application
{
    /// No browser here: the address is printed.
    public static void OpenURL(string url) => Console.WriteLine($"Opening URL: {url}");
}
