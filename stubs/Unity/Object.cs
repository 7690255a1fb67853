// Stand-in for Unity's base object (UnityEngine.Object), for running ModOptions outside the game.
namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideAndDontSave = 61,
}

public class Object : Il2CppSystem.Object
{
    private string _name = string.Empty;

    public Object()
    {
    }

    public Object(IntPtr pointer) : base(pointer)
    {
    }

    public virtual string name
    {
        get => _name;
        set => _name = value;
    }

    public HideFlags hideFlags { get; set; }

    /// Set by Destroy; from then on the object equals null.
    internal bool Destroyed { get; set; }

    public static GameObject Instantiate(GameObject original) => Instantiate(original, null, false);

    public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);

    /// A prefab here is a GameObject that knows how to build a fresh copy of itself (its Builder).
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
        if (original == null)
            throw new ArgumentException("The Object you want to instantiate is null.");
        var builder = original.Builder
            ?? throw new InvalidOperationException($"'{original.name}' has no Builder, so it cannot be copied.");
        var copy = builder();
        copy.Builder = builder;
        copy.name = original.name + "(Clone)";
        if (!original.activeSelf)
            copy.SetActive(false);
        if (parent != null)
            copy.transform.SetParent(parent, worldPositionStays);
        return copy;
    }

    /// Immediate, unlike Unity's end-of-frame destroy.
    public static void Destroy(Object obj)
    {
        if (obj != null)
            obj.DestroyNow();
    }

    /// There are no scene loads here, so nothing to keep it from.
    public static void DontDestroyOnLoad(Object target)
    {
    }

    internal virtual void DestroyNow() => Destroyed = true;

    private static bool IsNull(Object obj) => obj is null || obj.Destroyed;

    /// Unity's comparison: a destroyed object equals null.
    public static bool operator ==(Object a, Object b) =>
        IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : a.Pointer == b.Pointer;

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object obj) => !IsNull(obj);

    public override bool Equals(object obj) => base.Equals(obj);

    public override int GetHashCode() => base.GetHashCode();
}
