/*
 * Computes a sun-hours verdict for each criterion of a jurisdiction preset by solving shadows at a
 * series of times and recording which sample points are lit. Run builds a plan for each walkable
 * criterion that has receptor layers and timestamps. It then builds one sample set over all of
 * those layers. Plans with identical timestamp lists share a timeline. _Walk solves each distinct
 * time once and writes the classified occupancy into every timeline containing that time, and the
 * per-criterion verdicts are then read from those timelines.
 */
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsSunHoursSweep
{
    /// <summary>
    /// TimestampsSolved falls below TimestampsPlanned when the walk is cancelled, since only fully
    /// applied times are counted.
    /// </summary>
    public readonly record struct Result(
        IReadOnlyList<SsSunCriterionVerdict> Verdicts,
        int TimestampsSolved, int TimestampsPlanned,
        int SampleCount, double Spacing,
        bool Cancelled)
    {
        public static Result None => new(
            Array.Empty<SsSunCriterionVerdict>(), 0, 0, 0, 0, false);
    }

    public static Result Run(
        SsJurisdictionPreset? preset,
        SsLocation? location,
        SsBakedStack? baked,
        IReadOnlyList<SsMassLayer>? layers,
        int year, double spacingSceneUnits,
        double intervalMinutes = 30,
        DateTime? restoreTime = null,
        Action<int, int>? progress = null,
        Aperture.NodeGraph.Core.Profile.INodeProfileReporter? profile = null)
    {
        var criteria = SsSunCriteria.Read(preset);
        // Missing inputs or an empty criteria list give the empty result, with zero spacing.
        if (criteria.Count == 0 || location is null || baked is null || layers is null)
            return Result.None;

        var plans = new List<Plan>();
        var allReceptorLayers = new HashSet<int>();
        foreach (var c in SsSunCriteria.Walkable(preset))
        {
            var idxs = SsSunCriteria.ReceptorLayerIndices(layers, c.Receptor);
            // A criterion with no matching receptor layer or no timestamps gets no plan, but it
            // still receives a verdict built without a timeline.
            if (idxs.Count == 0) continue;
            var ts = SsSunCriteria.Timestamps(c, preset!, location, year, intervalMinutes);
            if (ts.Count == 0) continue;
            plans.Add(new Plan(c, idxs, ts));
            foreach (var i in idxs) allReceptorLayers.Add(i);
        }

        // With no plans nothing is sampled or solved, so the requested spacing is echoed back
        // instead of a sampled one.
        if (plans.Count == 0)
            return new Result(
                criteria.Select(c => SsSunCriteria.Verdict(c, null, null, SsSunCriteria.ReceptorLayerIndices(layers, c.Receptor),
                                                           Array.Empty<DateTime>(), intervalMinutes)).ToList(),
                0, 0, 0, spacingSceneUnits, false);

        // Sampling the union of receptor layers lets one occupancy classification per time serve
        // every plan.
        var samples = SsSunSamples.Build(baked.SceneReceiverMesh, baked, allReceptorLayers,
                                         spacingSceneUnits, 120000, profile: profile);

        var timelines = new Dictionary<string, SsSunTimeline>(StringComparer.Ordinal);
        var slotOf = new Dictionary<string, Dictionary<DateTime, int>>(StringComparer.Ordinal);
        foreach (var p in plans)
        {
            // The key is the joined tick values, so two criteria with the same ordered times share
            // one timeline and the second is skipped here.
            if (timelines.ContainsKey(p.Key)) continue;
            timelines[p.Key] = new SsSunTimeline(p.Timestamps, samples.Count);
            var slots = new Dictionary<DateTime, int>();
            // Maps each time to its index in that timeline; a repeated time keeps its last index.
            for (int i = 0; i < p.Timestamps.Count; i++) slots[p.Timestamps[i]] = i;
            slotOf[p.Key] = slots;
        }

        // Sorted and de-duplicated, so each instant is solved once even when several plans include
        // it.
        var union = plans.SelectMany(p => p.Timestamps).Distinct().OrderBy(t => t).ToList();
        var (solved, cancelled) = _Walk(baked, location, layers, samples, union, timelines, slotOf, restoreTime, progress, profile);

        return new Result(
            criteria.Select(c =>
            {
                // FirstOrDefault on a struct yields a default Plan whose Timestamps is null when
                // nothing matches, which the check below relies on.
                var plan = plans.FirstOrDefault(p => p.Criterion.Id == c.Id && p.Criterion.Type == c.Type);
                var rl = SsSunCriteria.ReceptorLayerIndices(layers, c.Receptor);
                return plan.Timestamps is null
                    ? SsSunCriteria.Verdict(c, null, null, rl, Array.Empty<DateTime>(), intervalMinutes)
                    : SsSunCriteria.Verdict(c, timelines[plan.Key], samples, rl, plan.Timestamps, intervalMinutes);
            }).ToList(),
            solved, union.Count, samples.Count, samples.Spacing, cancelled);
    }

    // Walk the union timeline once and feed every plan's timeline from it. Returns
    // (timestamps solved, cancelled); the solver hold is released on every exit and,
    // when a restore time is given, the clock is restored.
    private static (int Solved, bool Cancelled) _Walk(
        SsBakedStack baked, SsLocation location, IReadOnlyList<SsMassLayer> layers,
        SsSunSampleSet samples, IReadOnlyList<DateTime> union,
        Dictionary<string, SsSunTimeline> timelines,
        Dictionary<string, Dictionary<DateTime, int>> slotOf,
        DateTime? restoreTime, Action<int, int>? progress,
        Aperture.NodeGraph.Core.Profile.INodeProfileReporter? profile)
    {
        int solved = 0;
        bool cancelled = false;
        SsSolverLockState.TransientHold = true;
        try
        {
            foreach (var t in union)
            {
                // Cancellation is checked before and after the solve, so a cancel during a solve
                // discards that time without counting it.
                if (CancelSignal.Requested) { cancelled = true; break; }
                profile?.Counter("sunhours.times-solved");
                SsShadowV2PerTime solve;
                using (var perTimeTimer = Aperture.NodeGraph.Core.Profile.ProfileTimer.Start(profile, "sunhours.per-time-ms"))
                    solve = SsShadowV2.RunPerTime(baked, location, t, layers, profile: profile);
                if (CancelSignal.Requested) { cancelled = true; break; }
                // The full geometry is preferred when the solve provides it, otherwise the plain
                // geometry is used.
                var states = SsSunOccupancy.Classify(samples, solve.FullGeometry ?? solve.Geometry,
                                                     solve.SunDir, baked.SceneReceiverMesh, profile);
                // Only timelines whose slot map contains this time receive its states.
                foreach (var kv in timelines)
                    if (slotOf[kv.Key].TryGetValue(t, out var slot))
                        SsSunOccupancy.Apply(states, kv.Value, slot);
                solved++;
                progress?.Invoke(solved, union.Count);
            }
        }
        finally { if (restoreTime.HasValue) try { SsShadowV2.RunPerTime(baked, location, restoreTime.Value, layers, profile: null); } catch { } SsSolverLockState.TransientHold = false; }
        return (solved, cancelled);
    }

    private readonly record struct Plan(SsSunCriteria.Criterion Criterion,
                                        IReadOnlyList<int> ReceptorLayers,
                                        IReadOnlyList<DateTime> Timestamps)
    {
        public string Key => string.Join(",", Timestamps.Select(t => t.Ticks));
    }
}
