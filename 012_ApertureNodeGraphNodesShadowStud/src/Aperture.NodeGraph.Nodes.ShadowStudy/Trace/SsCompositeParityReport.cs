using System.Linq;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// The result of one <c>SsCompositeParity</c> comparison: the shipping definition against one
/// candidate, pixel by pixel across the whole composited sheet.
/// </summary>
public sealed record SsCompositeParityReport
{
    public required string Candidate { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Tolerance { get; init; }

    /// <summary>Pixels where both images are occupied and neither is marked as a mesh boundary.</summary>
    public required long InteriorPixels { get; init; }

    /// <summary>Pixels where both images are occupied and at least one is marked as a mesh boundary.</summary>
    public required long EdgePixels { get; init; }

    /// <summary>Pixels (all classes) whose pixel value differs between the two images.</summary>
    public required long DifferingPixels { get; init; }

    /// <summary>Per-channel statistics, B, G, R, A.</summary>
    public required SsCompositeParity.ChannelDiff[] Channels { get; init; }

    /// <summary>Location of the single biggest disagreement.</summary>
    public required int WorstX { get; init; }
    public required int WorstY { get; init; }
    public required int WorstDelta { get; init; }
    public required bool WorstIsInterior { get; init; }
    public required int WorstDefinition { get; init; }
    public required int WorstCandidate { get; init; }

    public int MaxInterior => Channels.Length == 0 ? 0 : Channels.Max(c => c.MaxInterior);
    public int MaxEdge => Channels.Length == 0 ? 0 : Channels.Max(c => c.Max);
    public long OverTolerance => Channels.Sum(c => c.OverTolerance);

    public long OverlapPixels { get; init; } = -1;

    public double DefinitionMs { get; init; }
    public double CandidateMs { get; init; }

    /// <summary>Where the amplified per-pixel diff PNG was written, if one was produced.</summary>
    public string DiffPngPath { get; init; } = "";

    /// <summary>Where the full per-pixel CSV was written, if one was requested.</summary>
    public string CsvPath { get; init; } = "";

    /// <summary>
    /// The interior invariant: every <b>cell centre</b> owned by exactly one heliodon faces the
    /// sun in both images. This is what the production candidate gate must protect — the
    /// partition cannot fail while it holds.
    /// </summary>
    public string InteriorVerdict => InteriorPixels == 0 ? "UNMEASURED"
        : Channels.All(c => c.DifferingInterior == 0) ? "EXACT" : "DIVERGED";

    /// <summary>
    /// The edge band: every occupied pixel bordering more than one condition class. Here
    /// "sun-owned" is evaluated at <b>marks</b> (dual vertices), the definition's authoritative
    /// answer; this diff cannot see cell traversal. A non-zero MaxEdge is expected and reported,
    /// but it must never be misattributed to ownership, only to the mark/cell distinction or to
    /// the scene clipper.
    /// </summary>
    public string EdgeVerdict => EdgePixels == 0 ? "UNMEASURED"
        : Channels.All(c => c.Max <= Tolerance) ? "PASS" : "OVER";

    /// <summary>
    /// Whether the two AppendSolar runs were handed the same input quads. OVERLAPPED means there
    /// was sun in the composite (the pixel diff is real); EXCLUSIVE means every quad was shadowed
    /// in both runs (the result is a smoke test only); UNCHECKED means this comparison did not
    /// measure it.
    /// </summary>
    public string InputVerdict => OverlapPixels < 0 ? "UNCHECKED"
        : OverlapPixels == 0 ? "EXCLUSIVE" : "OVERLAPPED";

    public string Summary =>
        $"composite parity [{Candidate}] {Width}x{Height} | " +
        $"input {InputVerdict}{(OverlapPixels > 0 ? $" ({OverlapPixels}px)" : "")} | " +
        $"interior {InteriorVerdict} (max Δ{MaxInterior} over {InteriorPixels:N0}px) | " +
        $"edge {EdgeVerdict} (max Δ{MaxEdge} vs tol {Tolerance}, {OverTolerance:N0} channel-samples over) | " +
        $"worst Δ{WorstDelta} at {WorstX},{WorstY} " +
        $"({(WorstIsInterior ? "interior" : "edge")}, {WorstDefinition:X8}→{WorstCandidate:X8}) | " +
        $"cpu {DefinitionMs:F1}ms vs cand {CandidateMs:F1}ms";
}
