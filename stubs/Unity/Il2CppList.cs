// Stand-in for the game's IL2CPP list (Il2CppSystem.Collections.Generic.List<T>), for running ModOptions outside the game.
using System.Collections;

namespace Il2CppSystem.Collections.Generic;

public class List<T> : Object, System.Collections.Generic.IEnumerable<T>
{
    private readonly System.Collections.Generic.List<T> _items = new();

    public int Count => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);

    public bool Remove(T item) => _items.Remove(item);

    /// By Equals, so a fresh wrapper finds the one already listed for the same object.
    public bool Contains(T item) => _items.Contains(item);

    public void Clear() => _items.Clear();

    public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
