// Stand-in for Unity's scene objects (UnityEngine.GameObject), for running ModOptions outside the game.
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    /// Every GameObject not destroyed yet, in creation order; Frames walks it.
    private static readonly List<GameObject> Live = new();

    private readonly List<Component> _components = new();
    private bool _activeSelf = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        transform = new RectTransform();
        Attach(transform);
        lock (Live)
            Live.Add(this);
    }

    /// Stub-only: builds a fresh copy of this object; Instantiate uses it.
    public Func<GameObject> Builder { get; set; }

    /// Always a RectTransform here.
    public Transform transform { get; }

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy =>
        !Destroyed && _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// An injected type is built through its IntPtr constructor on a new pointer, as Il2CppInterop does.
    public Component AddComponent(Type componentType)
    {
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        Component component;
        if (componentType.GetConstructor(flags, null, [typeof(IntPtr)], null) is { } withPointer)
        {
            component = (Component)withPointer.Invoke([NewPointer()]);
            Register(component);
        }
        else
        {
            component = (Component)Activator.CreateInstance(componentType, true);
        }
        Attach(component);
        return component;
    }

    public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    /// This object's components, then each child's, depth first.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    public void SetActive(bool value)
    {
        _activeSelf = value;
        SyncTree();
    }

    /// Brings OnEnable/OnDisable in line after anything that may change what is active.
    internal void SyncTree()
    {
        foreach (var component in _components.ToArray())
            component.Sync();
        foreach (var child in transform.Children.ToArray())
            child.gameObject.SyncTree();
    }

    internal void Remove(Component component) => _components.Remove(component);

    internal static GameObject[] LiveObjects()
    {
        lock (Live)
            return Live.ToArray();
    }

    internal IEnumerable<Component> Components => _components;

    /// Children go first; every component is destroyed with the object and the object leaves its parent.
    internal override void DestroyNow()
    {
        foreach (var child in transform.Children.ToArray())
            child.gameObject.DestroyNow();
        Destroyed = true;
        foreach (var component in _components.ToArray())
            component.MarkDestroyed();
        transform.parent?.Children.Remove(transform);
        lock (Live)
            Live.Remove(this);
    }

    private void Attach(Component component)
    {
        component.gameObject = this;
        _components.Add(component);
        component.Sync();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy)
            return;
        found.AddRange(_components.OfType<T>());
        foreach (var child in transform.Children)
            child.gameObject.Collect(found, includeInactive);
    }
}
