namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// A sun field as the compute consumes it: every sample point together with the spacing
/// it was judged at and the receptor layers it was cast from.
/// </summary>
public sealed class SsSunSampleSet
{
    public SsSunSampleSet(
        IReadOnlyList<SsSunSample> samples,
        double spacing,
        double requestedSpacing,
        IReadOnlyList<int> receptorLayers)
    {
        Samples = samples;
        Spacing = spacing;
        RequestedSpacing = requestedSpacing;
        ReceptorLayers = receptorLayers;
    }

    public IReadOnlyList<SsSunSample> Samples { get; }

    /// <summary>
    /// The grid side every slot was decided at, in metres.
    /// </summary>
    public double Spacing { get; }

    /// <summary>
    /// The spacing the evaluation setting asked for — what the grid would have been with
    /// no limit upon it.
    /// </summary>
    public double RequestedSpacing { get; }

    /// <summary>
    /// The relative margin of one part in a million keeps rounding in a computed spacing from
    /// counting as coarsening. For example, with 0.5 requested, 0.5000004 is not coarsened.
    /// </summary>
    public bool Coarsened => Spacing > RequestedSpacing * (1 + 1e-6);

    /// <summary>
    /// The area one sample stands for, in square metres: the square of the spacing.
    /// </summary>
    public double AreaPerSample => Spacing * Spacing;

    /// <summary>
    /// The receptor layers cast from, in the order they were expanded.
    /// </summary>
    public IReadOnlyList<int> ReceptorLayers { get; }

    public int Count => Samples.Count;

    /// <summary>
    /// The indices of the samples cast from one receptor layer's floor.
    ///
    /// Built on first use.
    /// </summary>
    public IReadOnlyList<int> IndicesFor(int receptorLayer)
    {
        // The layer index is built on the first call only. Samples is not expected to change after
        // construction, or this index goes stale.
        if (_byLayer is null)
        {
            var byLayer = new Dictionary<int, List<int>>();
            for (int i = 0; i < Samples.Count; i++)
            {
                if (!byLayer.TryGetValue(Samples[i].ReceptorLayer, out var indices))
                    byLayer[Samples[i].ReceptorLayer] = indices = new List<int>();
                indices.Add(i);
            }

            // Assigned only after the dictionary is complete, so a partly built index is never
            // stored.
            _byLayer = byLayer;
        }

        // A layer with no samples yields an empty array, not null. The list returned is the cached
        // one itself.
        return _byLayer.TryGetValue(receptorLayer, out var found)
            ? found
            : Array.Empty<int>();
    }

    private Dictionary<int, List<int>>? _byLayer;

    /// <summary>
    /// The empty grid. Its spacing is still the one that was asked for, so that a study
    /// over it reports a spacing rather than a zero.
    /// </summary>
    public static SsSunSampleSet Empty(double spacing) =>
        new(Array.Empty<SsSunSample>(), spacing, spacing, Array.Empty<int>());
}
