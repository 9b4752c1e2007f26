/*
 * Keeps one value per node id in a concurrent dictionary, offering reads, writes, removal, a
 * copied snapshot and a wholesale replace.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Runtime-side cache of editor form values, keyed by node id.
/// </summary>
public sealed class FormValueState
{
    private readonly ConcurrentDictionary<string, object?> _values = new();

    public bool TryGet(string nodeId, out object? value) => _values.TryGetValue(nodeId, out value);

    /// <summary>
    /// Returns null for both a missing id and a stored null; TryGet tells the two apart.
    /// </summary>
    public object? Get(string nodeId) => _values.TryGetValue(nodeId, out var v) ? v : null;

    public void Set(string nodeId, object? value) => _values[nodeId] = value;

    public bool Remove(string nodeId) => _values.TryRemove(nodeId, out _);

    public IReadOnlyDictionary<string, object?> Snapshot() => new Dictionary<string, object?>(_values);

    public void LoadAll(IReadOnlyDictionary<string, object?> entries)
    {
        // Clearing first drops any id that entries does not contain.
        _values.Clear();
        foreach (var kvp in entries) _values[kvp.Key] = kvp.Value;
    }
}
