using System;
using System.Collections.Generic;
using System.Diagnostics;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Clipper2Lib;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// One timeline sample's computed shadow geometry.
/// Produced by <see cref="SsShadowV2Builder.ComputeTimeline"/> once per sampled
/// time. The scalar <c>Geometry</c>/<c>Areas</c> outputs read the <b>reported</b>
/// (post <c>categories</c>/<c>result_masks</c>) mass set; when nothing is filtered
/// the full outputs are left <c>null</c>.
/// </summary>
public sealed record SsShadowV2PerTime(
    /// <summary>World sun direction (toward the sun) for this sample.</summary>
    Vector3d SunDir,
    /// <summary>Reported round-trip geometry: per-mass shadow meshes + attribution.</summary>
    SsShadowV2Result Geometry,
    /// <summary>Per-layer area summaries from <c>Geometry</c>.</summary>
    SsShadowAreas Areas,
    /// <summary>Unfiltered round-trip geometry; <c>null</c> when the masks filtered nothing (it is <c>Geometry</c>).</summary>
    SsShadowV2Result? FullGeometry = null,
    /// <summary>Unfiltered mass layers lifting <c>FullGeometry</c>; <c>null</c> when nothing was filtered.</summary>
    IReadOnlyList<SsMassLayer>? FullLayers = null,
    /// <summary>Aligned with the receiver faces: <see langword="true"/> where the result masks suppressed the overlay (<c>null</c> = nothing suppressed).</summary>
    bool[]? HiddenPlaneMask = null)
{
    /// <summary>Whether this time produced any shadow geometry at all.</summary>
    public bool HasShadows => !SunDir.IsZero && Geometry.PerLayerMeshes.Count > 0;

    /// <summary>Placeholder for a time with no shadows (degenerate sun direction or empty model).</summary>
    public static SsShadowV2PerTime Empty(Vector3d sunDir) => new(
        sunDir,
        new SsShadowV2Result(
            new List<Mesh>(),
            new List<List<Polyline>>(),
            new List<List<SsClippedShadow2D>>(),
            new List<SsReceiverPlaneV2>()),
        new SsShadowAreas(new List<SsLayerAreas>(), new List<SsRegionLabel>(), null));
}

/// <summary>
/// Cached solve snapshot for <see cref="SsShadowV2Builder.ComputeTimeline"/>
/// reused across a parameter sweep. Callers must not mutate the shared result lists.
/// </summary>
public sealed record SsShadowV2Solve(
    /// <summary>Result built from <c>ScopedLayers</c>.</summary>
    SsShadowV2Result Full,
    /// <summary>Result reported by <c>timeline</c> (post <c>categories</c>/<c>result_masks</c>).</summary>
    SsShadowV2Result Reported,
    /// <summary>Full model layers scoped by overlay/isolate.</summary>
    List<SsMassLayer> ScopedLayers,
    /// <summary>Reported context layers used for the per-time summary.</summary>
    List<SsMassLayer> ReportedLayers,
    /// <summary>Whole-receiver bake for point-mode shaded/sunlight answers.</summary>
    SsBakedStack ReceiverBaked,
    /// <summary>Source-mapped receiver projected into each layer during siting.</summary>
    Mesh FilteredReceiver,
    /// <summary>Receiver used for footprint refit.</summary>
    Mesh SolveReceiver,
    /// <summary>Per-receiver-face clipper footprints reused as attribution masks.</summary>
    IReadOnlyList<List<(int LayerIndex, PathD Poly)>> AttributionFacePolys,
    /// <summary>Per-receiver-face mask flags (point-mode / <c>result_masks</c> suppression).</summary>
    bool[]? HiddenPlaneMask,
    /// <summary>Per-layer shaded/sunlight areas matching <c>ReportedLayers</c> under <c>Reported</c>.</summary>
    SsShadowAreas Areas,
    /// <summary>Receiver-face indices in the supported analysis domain.</summary>
    IReadOnlyList<int> AnalyzedIndices,
    /// <summary>Whether oversized faces were culled before the solve.</summary>
    bool Culled,
    /// <summary>Sensor viewport this solve was built for.</summary>
    SsViewportFootprint? Viewport);

/// <summary>
/// Wall-clock profiler attribution. Phase scopes feed double-valued
/// <c>wall.*-ms</c> counters, reconciling the sum back to the measured solve wall time.
/// </summary>
internal sealed class SsWallClock
{
    private readonly INodeProfileReporter _profile;
    private readonly long _startTicks;
    private double _accountedMs;
    private bool _inPhase;

    internal SsWallClock(INodeProfileReporter profile)
    {
        _profile = profile;
        // Timing starts at construction, so total includes time before the first phase and between
        // phases.
        _startTicks = Stopwatch.GetTimestamp();
    }

    internal Scope Phase(string counterName) => new(this, counterName);

    internal void Flush()
    {
        // Unaccounted is total minus the summed phases. For example, total 120 ms with phases
        // summing to 100 ms gives 20.
        var total = Ms(Stopwatch.GetTimestamp() - _startTicks);
        _profile.Add("wall.total-ms", total);
        _profile.Add("wall.accounted-ms", _accountedMs);
        _profile.Add("wall.unaccounted-ms", total - _accountedMs);
    }

    /// <summary>
    /// Converts timestamp ticks to ms. For example, 25,000 ticks at a frequency of 10,000,000 gives
    /// 2.5 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    internal readonly struct Scope : IDisposable
    {
        private readonly SsWallClock _owner;
        private readonly string _name;
        private readonly long _start;

        internal Scope(SsWallClock owner, string name)
        {
            _owner = owner;
            _name = name;
            _start = Stopwatch.GetTimestamp();
            // Phases are meant not to nest. A nested scope is flagged because both scopes add
            // their time to the accounted total, which can then exceed the measured total.
            if (owner._inPhase) owner._profile.Counter("wall.selfcheck.nested-phase", 1);
            owner._inPhase = true;
        }

        public void Dispose()
        {
            var ms = Ms(Stopwatch.GetTimestamp() - _start);
            _owner._profile.Add(_name, ms);
            _owner._accountedMs += ms;
            // A single flag, not a depth count. Closing any scope clears the in-phase state.
            _owner._inPhase = false;
        }
    }
}
