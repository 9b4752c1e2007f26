using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Observes the verdict WHILE THE ANIMATION IS PLAYING — the study scrubs every model timestamp as a
/// transient solve, and each per-timestamp Run already yields the net-new shadowing, so piggybacking here
/// spares a separate pass after the scrub. <see cref="SsComplianceSweep"/> remains the fallback when the
/// observer did not cover the stamp (scrub cancelled first, or fewer required timestamps visited).
///
/// Thread-safe: every call takes the same lock.
/// </summary>
public static class SsComplianceObserver
{
    private static readonly object Gate = new();
    private static string _armedStamp = "";
    private static List<SsStudyTrigger> _studies = new();

    /// <summary>The layers the armed studies target — wrong-layer readings must not count (see
    /// <see cref="SsConditionalStudyEvaluator.TriggersOf"/>).</summary>
    private static IReadOnlyList<SsMassLayer>? _layers;
    private static HashSet<DateTime> _required = new();
    private static Dictionary<string, List<DateTime>> _hits = new();
    private static HashSet<DateTime> _seen = new();

    /// <summary>
    /// Arms the observer for one study scrub. <paramref name="stamp"/> identifies the inputs the verdict
    /// depends on (preset + analysis time window + bake); <paramref name="required"/> are the timestamps
    /// the animation must visit.
    /// </summary>
    public static void Arm(string stamp, SsJurisdictionPreset? preset,
        IReadOnlyList<SsMassLayer>? layers, IReadOnlyList<DateTime> required)
    {
        lock (Gate)
        {
            // Re-arming with the same stamp is a no-op. Otherwise a repeated Arm during the same
            // scrub would wipe the hits and visited times already gathered.
            if (stamp == _armedStamp) return;
            _armedStamp = stamp;
            _layers = layers;
            // This is copied into a set, so duplicate timestamps collapse and coverage counts
            // distinct times.
            _required = new HashSet<DateTime>(required);
            _hits.Clear();
            _seen.Clear();
            // Only studies whose receptors are designated are armed. A null preset or null layers
            // arms nothing, so TryTake returns empty and the caller falls back to the sweep.
            _studies = preset is not null && layers is not null
                ? SsConditionalStudyEvaluator.TriggersOf(preset)
                    .Where(SsConditionalStudyEvaluator.IsMachineCheckable)
                    .Where(t => SsConditionalStudyEvaluator.ReceptorsAreDesignated(layers, t.Condition))
                    .ToList()
                : new List<SsStudyTrigger>();
            // Every armed study gets an entry up front so the _hits[s.Id] lookups below never
            // miss.
            foreach (SsStudyTrigger s in _studies) _hits[s.Id] = new List<DateTime>();
        }
    }

    /// <summary>
    /// Offered every animation frame; records the first time at which each armed study triggers.
    /// </summary>
    public static void Observe(DateTime time, SsShadowAreas? areas)
    {
        lock (Gate)
        {
            if (_studies.Count == 0 || _layers is null) return;
            // Only required timestamps count toward coverage. Other frames are still evaluated and
            // can still record a hit.
            if (_required.Contains(time)) _seen.Add(time);
            foreach (SsStudyTrigger s in _studies)
            {
                // Each list holds at most one time, the first frame at which that study triggered.
                if (_hits[s.Id].Count > 0) continue; // latched — the verdict can only flip false->true
                try
                {
                    double net = SsConditionalStudyEvaluator.NetNewShadowOnReceptors(areas, _layers, s.Condition);
                    if (SsConditionalStudyEvaluator.Evaluate(s, net).Required) _hits[s.Id].Add(time);
                }
                catch
                {
                    // Never let an observation fault steer the scrub and lose the pass outright.
                }
            }
        }
    }

    /// <summary>
    /// The observed verdicts, or <see cref="Array.Empty{T}"/> when the observer did not cover this stamp —
    /// in that case the caller runs <see cref="SsComplianceSweep"/>. Covered when every study has triggered,
    /// or when every required timestamp was visited.
    /// </summary>
    public static IReadOnlyList<SsComplianceSweep.Verdict> TryTake(string stamp)
    {
        lock (Gate)
        {
            if (_studies.Count == 0 || stamp != _armedStamp) return Array.Empty<SsComplianceSweep.Verdict>();
            // _seen holds only members of _required, so reaching the count means every required
            // time was visited. An empty required set never counts as covered.
            bool covered = _required.Count > 0 && _seen.Count >= _required.Count;
            // A study that never triggered is reported as not required only if full coverage backs
            // that up. Otherwise the whole result is withheld.
            if (!_studies.All(s => _hits[s.Id].Count > 0 || covered)) return Array.Empty<SsComplianceSweep.Verdict>();
            return _studies.Select(s => new SsComplianceSweep.Verdict(
                s.Id, _hits[s.Id].Count > 0, _hits[s.Id].ToList(), _seen.Count, false)).ToList();
        }
    }

    /// <summary>Drops the watch without taking it.</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            // With the stamp cleared, the next Arm with a new stamp rebuilds all state instead of
            // returning early.
            _armedStamp = "";
            _studies = new List<SsStudyTrigger>();
            _layers = null;
            _required = new HashSet<DateTime>();
            _hits = new Dictionary<string, List<DateTime>>();
            _seen = new HashSet<DateTime>();
        }
    }
}
