using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Aperture.NodeGraph.Core.Profile;

/// <summary>
/// The concrete <see cref="INodeProfileReporter"/>: a per-run accumulator bag holding
/// counters and numeric metrics keyed by metric name plus capped sparse samples,
/// frozen into a <see cref="NodeProfileRecord"/> by <see cref="Build"/>. Counters and
/// numerics are updated through concurrent dictionaries; each sample list is
/// guarded by its own lock. <see cref="Flush"/> hands the built record to the
/// optional callback.
/// </summary>
public sealed class NodeProfileReporter : INodeProfileReporter
{
    /// <summary>The shared no-op reporter — records and reports nothing.</summary>
    public static readonly INodeProfileReporter Null = new NullReporter();

    private readonly ConcurrentDictionary<string, long> _counters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, double> _numeric = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, List<object>> _samples = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a live accumulator. <paramref name="onFlush"/> is invoked with
    /// the built record when <see cref="Flush"/> runs; a null callback makes
    /// <see cref="Flush"/> a no-op.
    /// </summary>
    public NodeProfileReporter(Action<NodeProfileRecord>? onFlush = null)
    {
        _onFlush = onFlush;
    }

    private readonly Action<NodeProfileRecord>? _onFlush;

    /// <inheritdoc />
    public void Counter(string name, long value = 1)
    {
        _counters.AddOrUpdate(name, value, (_, cur) => cur + value);
    }

    /// <inheritdoc />
    public void Add(string name, double value)
    {
        _numeric.AddOrUpdate(name, value, (_, cur) => cur + value);
    }

    /// <inheritdoc />
    public void Sample(string name, Func<object> dataFactory)
    {
        int cap = ProfileSampleConfig.GetCap(name);
        if (cap <= 0)
            return;
        var bucket = _samples.GetOrAdd(name, static _ => new List<object>());
        // Lock-free pre-check on a full bucket.
        var current = Volatile.Read(ref bucket);
        if (current is not null && current.Count >= cap)
            return;
        // Factory runs OUTSIDE the lock so expensive snapshot construction
        // never blocks sibling recorders.
        var data = dataFactory();
        lock (bucket)
        {
            if (bucket.Count >= cap)
                return;
            bucket.Add(data);
        }
    }

    /// <inheritdoc />
    public bool IsSamplingEnabled(string name)
    {
        int cap = ProfileSampleConfig.GetCap(name);
        if (cap <= 0)
            return false;
        if (!_samples.TryGetValue(name, out var bucket))
            return true;
        return bucket.Count < cap;
    }

    /// <summary>Freezes the accumulated state into a <see cref="NodeProfileRecord"/>
    /// (a copy — the live dictionaries remain mutable). Returns
    /// <see cref="NodeProfileRecord.Empty"/> when nothing was accumulated.</summary>
    public NodeProfileRecord Build()
    {
        if (_counters.IsEmpty && _numeric.IsEmpty && _samples.IsEmpty)
            return NodeProfileRecord.Empty;
        var counters = new Dictionary<string, long>(_counters, StringComparer.Ordinal);
        var numeric = new Dictionary<string, double>(_numeric, StringComparer.Ordinal);
        var samples = new Dictionary<string, IReadOnlyList<object>>(StringComparer.Ordinal);
        foreach (var kv in _samples)
        {
            lock (kv.Value)
                samples[kv.Key] = kv.Value.ToArray();
        }
        return new NodeProfileRecord(counters, numeric, samples);
    }

    /// <inheritdoc />
    public void Flush()
    {
        if (_onFlush is null)
            return;
        // The callback runs unconditionally, also for an empty build.
        _onFlush(Build());
    }

    /// <summary>The reporter used when profiling is off: every call does nothing
    /// and sampling is never enabled.</summary>
    private sealed class NullReporter : INodeProfileReporter
    {
        public void Counter(string name, long value = 1) { }
        public void Add(string name, double value) { }
        public void Sample(string name, Func<object> dataFactory) { }
        public bool IsSamplingEnabled(string name) => false;
        public void Flush() { }
    }
}
