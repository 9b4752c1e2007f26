/*
 * Per-pixel primary-ray results for a Width×Height image: hit triangle and distance arrays, hit
 * count and timing.
 */
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>Primary-visibility G-buffer.</summary>
public sealed class SsTraceGBuffer
{
    public required int[] HitTri { get; init; }
    public required double[] HitT { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public long PrimaryHits { get; init; }
    public double PrimaryMs { get; init; }
}
