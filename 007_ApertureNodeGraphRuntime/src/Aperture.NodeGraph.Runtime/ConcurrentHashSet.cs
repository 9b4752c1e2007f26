/*
 * Wraps a ConcurrentDictionary whose byte values are ignored, so only its keys form the set and
 * each member delegates to the matching dictionary call.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Thin concurrent set backed by ConcurrentDictionary&lt;T, byte&gt;.
/// </summary>
internal sealed class ConcurrentHashSet<T> : IEnumerable<T> where T : notnull
{
    private readonly ConcurrentDictionary<T, byte> _items = new();

    /// <summary>
    /// TryAdd returns false when the item is already present, so adding a duplicate leaves the set
    /// unchanged.
    /// </summary>
    public bool Add(T item) => _items.TryAdd(item, 0);
    public bool Remove(T item) => _items.TryRemove(item, out _);
    public bool Contains(T item) => _items.ContainsKey(item);
    public int Count => _items.Count;
    public void Clear() => _items.Clear();

    public IEnumerator<T> GetEnumerator() => _items.Keys.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
