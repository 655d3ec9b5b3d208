// Stand-in for the Godot engine, written from the game's callers: Godot.Collections as plain managed lists and maps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

internal interface IGodotArray
{
    void AddObject(object item);
}

internal interface IGodotDictionary
{
    void SetObject(object key, object value);
    IEnumerable<(object, object)> Pairs();
    Dictionary ToUntyped();
}

/// <summary>
/// Items sit in a managed list and Dispose does nothing here. Godot's Array wraps an engine-side
/// array that Dispose releases.
/// </summary>
public class Array : IList<Variant>, IGodotArray, IDisposable
{
    private readonly List<Variant> _items = new();
    public Array() { }
    public Array(IEnumerable<Variant> collection) { _items.AddRange(collection); }

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public Error Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
    void IGodotArray.AddObject(object item) => _items.Add(Variant.CreateFrom(item));
    internal void AddObject(object item) => _items.Add(Variant.CreateFrom(item));
}

public class Array<T> : IList<T>, IReadOnlyList<T>, IGodotArray, IDisposable
{
    private readonly List<T> _items = new();
    public Array() { }
    public Array(IEnumerable<T> collection) { _items.AddRange(collection); }

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
    void IGodotArray.AddObject(object item) => _items.Add((T)Variant.ConvertTo(item, typeof(T)));
}

/// <summary>
/// A .NET Dictionary promises no enumeration order, so after removals the order here may differ
/// from Godot's Dictionary, which keeps insertion order.
/// </summary>
public class Dictionary : IDictionary<Variant, Variant>, IGodotDictionary, IDisposable
{
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();
    public Dictionary() { }

    public Variant this[Variant key] { get => _map[key]; set => _map[key] = value; }
    public ICollection<Variant> Keys => _map.Keys;
    public ICollection<Variant> Values => _map.Values;
    public int Count => _map.Count;
    public bool IsReadOnly => false;
    public void Add(Variant key, Variant value) => _map.Add(key, value);
    public void Add(KeyValuePair<Variant, Variant> item) => _map.Add(item.Key, item.Value);
    public void Clear() => _map.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => _map.Contains(item);
    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_map).CopyTo(array, arrayIndex);
    public bool Remove(Variant key) => _map.Remove(key);
    public bool Remove(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_map).Remove(item);
    public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
    void IGodotDictionary.SetObject(object key, object value) => _map[Variant.CreateFrom(key)] = Variant.CreateFrom(value);
    IEnumerable<(object, object)> IGodotDictionary.Pairs() => _map.Select(p => (p.Key.Obj, p.Value.Obj));
    Dictionary IGodotDictionary.ToUntyped() => this;
}
