using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Rhino.Geometry;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Per-sample sun classification and timeline row writes.
/// </summary>
public static class SsSunOccupancy {
    /// <summary>
    /// Tolerance handed to the shadow query used for classification.
    /// </summary>
    public static double PlaneTolerance {
        get {
            return 0.20;
        }
    }

    /// <summary>
    /// Classifies every sample point for one sun position. A sample whose normal does not face the
    /// sun (<c>normal·sunDir ≥ 0</c>) is NotPossible and skips the shadow query.
    /// </summary>
    public static SsSunState[] Classify(
        SsSunSampleSet set,
        SsShadowV2Result geometry,
        Vector3d sunDir,
        Mesh solveReceiver,
        INodeProfileReporter profile = null) {

        var states = new SsSunState[set.Count];
        if (set.Count == 0) return states;
        // With no sun or geometry every entry keeps the enum's default value.
        if (sunDir.IsZero || geometry == null) return states;

        using (ProfileTimer.Start(profile, "sunhours.mark-ms")) {
            var query = new SsGeoShadowQuery(geometry, PlaneTolerance, solveReceiver);

            // Each worker partition carries its own lastPlane hint starting at -1; the query
            // object itself is shared by all workers.
            Parallel.For(0, set.Count, () => -1 /* lastPlane handoff per worker partition */,
                (i, loop, lastPlane) => {
                    var sample = set.Samples[i];
                    // Samples with the normal perpendicular to the sun count as NotPossible as
                    // well.
                    if (sample.Normal * sunDir >= 0) {
                        states[i] = SsSunState.NotPossible;
                        return lastPlane;
                    }
                    // Any result other than 0 or 1 is reported as Unresolved.
                    states[i] = query.Classify(sample.World, ref lastPlane, out _) switch {
                        0 => SsSunState.Sunlit,
                        1 => SsSunState.Shadowed,
                        _ => SsSunState.Unresolved,
                    };
                    return lastPlane;
                },
                _ => { });

            // The count is taken after Parallel.For returns, so every slot has been written.
            int unresolved = 0;
            foreach (var s in states) if (s == SsSunState.Unresolved) unresolved++;
            if (unresolved > 0 && profile != null) profile.Counter("sunhours.unresolved", unresolved);
        }
        return states;
    }

    /// <summary>
    /// Writes one position's classification into its timeline slot; out-of-range slots are ignored.
    /// </summary>
    public static void Apply(SsSunState[] states, SsSunTimeline timeline, int slot) {
        // An out-of-range slot is ignored silently rather than thrown.
        if (slot < 0 || slot >= timeline.SlotCount) return;
        // Extra states beyond the timeline's sample count are dropped; extra timeline samples stay
        // untouched.
        for (int i = 0; i < Math.Min(states.Length, timeline.SampleCount); i++) {
            timeline.Set(i, slot, states[i]);
        }
    }
}
