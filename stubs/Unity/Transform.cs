// Stand-in for Unity's transforms (UnityEngine.Transform, RectTransform), translation only, for running ModOptions outside the game.
namespace UnityEngine;

/// The hierarchy and positions, with no rotation or scale in the math: world = parent's world + local.
public class Transform : Component
{
    private Transform _parent;

    internal List<Transform> Children { get; } = new();

    public Transform parent
    {
        get => _parent;
        set => SetParent(value);
    }

    public int childCount => Children.Count;

    public Vector3 localPosition { get; set; }

    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.position + localPosition;
        set => localPosition = _parent is null ? value : value - _parent.position;
    }

    public void SetParent(Transform parent) => SetParent(parent, true);

    /// Moving under an inactive parent (or out from under one) sends OnDisable/OnEnable.
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && parent.IsChildOf(this))
            throw new InvalidOperationException("A transform cannot be parented under itself.");
        var world = position;
        if (!ReferenceEquals(parent, _parent))
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
        if (worldPositionStays)
            position = world;
        gameObject.SyncTree();
    }

    /// A direct child by name.
    public Transform Find(string name) => Children.FirstOrDefault(child => child.gameObject.name == name);

    /// True for the transform itself and for any of its descendants.
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent)
            if (ReferenceEquals(t, parent))
                return true;
        return false;
    }

    public Transform GetChild(int index) => Children[index];

    public Vector3 TransformPoint(Vector3 point) => position + point;

    public Vector3 InverseTransformPoint(Vector3 point) => point - position;

    /// A transform goes only with its GameObject.
    internal override void DestroyNow() =>
        throw new InvalidOperationException("Destroying a Transform is not allowed; destroy its GameObject.");
}

/// A rectangle in its parent. Positions stay translation only: the anchored position is the local position's x
/// and y, and anchors only stretch the size (a share of the parent's size is added to sizeDelta).
public class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchoredPosition
    {
        get => localPosition;
        set => localPosition = new(value.x, value.y, localPosition.z);
    }

    /// The lower-left corner relative to the lower-left anchor.
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            var change = value - offsetMin;
            sizeDelta -= change;
            anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
        }
    }

    /// The upper-right corner relative to the upper-right anchor.
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            var change = value - offsetMax;
            sizeDelta += change;
            anchoredPosition += Vector2.Scale(change, pivot);
        }
    }

    /// In its own space, the pivot at the origin; stretched anchors add that share of the parent's size.
    public Rect rect
    {
        get
        {
            var size = sizeDelta + Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
            return new(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    private Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : default;
}
