using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Profile;

/// <summary>
/// The immutable snapshot a node's profile accumulator becomes — the single
/// payload handed back when a run's profile is built.
/// </summary>
/// <remarks>
/// Three channels, kept distinct:
/// <para>
/// <see cref="Counters"/> are integers, summed per metric name.
/// </para>
/// <para>
/// <see cref="Numeric"/> holds non-counter measures (for example elapsed
/// milliseconds), summed per metric name.
/// </para>
/// <para>
/// <see cref="Samples"/> hold bounded sparse samples under a per-name cap
/// (see <see cref="ProfileSampleConfig"/>).
/// </para>
/// </remarks>
public sealed record NodeProfileRecord(
    IReadOnlyDictionary<string, long> Counters,
    IReadOnlyDictionary<string, double> Numeric,
    IReadOnlyDictionary<string, IReadOnlyList<object>> Samples)
{
    /// <summary>The shared empty record — returned when nothing was observed.</summary>
    public static readonly NodeProfileRecord Empty = new(
        new Dictionary<string, long>(),
        new Dictionary<string, double>(),
        new Dictionary<string, IReadOnlyList<object>>());

    /// <summary>True when no profiling ran at all — no counters, numerics, or
    /// samples.</summary>
    public bool IsEmpty => Counters.Count == 0 && Numeric.Count == 0 && Samples.Count == 0;
}
