using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Evaluates the active region preset's conditional studies across a WHOLE analysis — not the instant
/// currently on screen — and reports, per study, whether ANY evaluated timestamp produced net-new shadowing
/// where that rule counts it.
///
/// <para>
/// Pure in its inputs: the caller supplies the baked mass and the timestamps, so this runs identically
/// on the main thread or a worker thread.
/// </para>
/// </summary>
public static class SsComplianceSweep
{
    /// <summary>
    /// Every instant the window produces — the region's applicable dates crossed with its analysis times, in
    /// chronological order.
    /// </summary>
    public static IReadOnlyList<DateTime> Timestamps(SsJurisdictionPreset? preset, SsLocation location, int year)
    {
        SsStudySchedule.Schedule schedule = SsStudySchedule.Resolve(preset, location, year);
        if (!schedule.Any) return Array.Empty<DateTime>();
        IReadOnlyList<TimeSpan> times = schedule.Times.Count > 0
            ? schedule.Times
            : new[] { new TimeSpan(12, 0, 0) }; // a window with no declared times still observes noon
        // Every date is paired with every time. For example, 3 dates and 2 times give 6
        // timestamps, sorted so verdict order follows the window.
        return schedule.Dates.SelectMany(d => times.Select(t => d.Date + t)).OrderBy(x => x).ToList();
    }

    /// <summary>One study's whole-window result.</summary>
    public readonly record struct Verdict(
        /// <summary>The study's <see cref="SsStudyTrigger.Id"/> — the stable identity a badge binds to.</summary>
        string StudyId,
        /// <summary>True when some evaluated timestamp triggered the rule.</summary>
        bool Required,
        /// <summary>The timestamps that did, in window order.</summary>
        IReadOnlyList<DateTime> TriggeringTimes,
        /// <summary>How many timestamps were evaluated.</summary>
        int TimestampsChecked,
        /// <summary>True when the pass was abandoned at a cancel; a verdict built from it proves nothing
        /// about the instants never reached.</summary>
        bool Cancelled)
    {
        /// <summary>
        /// This is an empty verdict: no study id, not required and nothing checked.
        /// </summary>
        public static Verdict None => new("", false, Array.Empty<DateTime>(), 0, false);
    }

    /// <summary>
    /// The conditional studies the active preset declares that are machine-checkable and aimed at a
    /// designated receptor, with one verdict per study. Empty when none qualify. The cancel signal is
    /// polled between timestamps.
    /// </summary>
    public static IReadOnlyList<Verdict> Run(SsJurisdictionPreset preset, SsLocation location,
        SsBakedStack baked, IReadOnlyList<SsMassLayer> layers, IReadOnlyList<DateTime> timestamps,
        DateTime? restoreTime = null, Action<int, int>? progress = null,
        INodeProfileReporter? profile = null)
    {
        // Empty timestamps give no verdicts at all, not verdicts with a zero count.
        if (preset is null || location is null || baked is null || layers is null || timestamps.Count == 0)
            return Array.Empty<Verdict>();

        // Only studies whose observation points will actually be analysed: one aimed at a receptor NO layer
        // is tagged as would count nothing anywhere, so no timestamp can satisfy it.
        List<SsStudyTrigger> studies = SsConditionalStudyEvaluator.TriggersOf(preset)
            .Where(SsConditionalStudyEvaluator.IsMachineCheckable)
            .Where(t => SsConditionalStudyEvaluator.ReceptorsAreDesignated(layers, t.Condition))
            .ToList();
        if (studies.Count == 0) return Array.Empty<Verdict>();

        // ToDictionary throws if two qualifying studies share an Id.
        var hits = studies.ToDictionary(s => s.Id, _ => new List<DateTime>());
        bool cancelled = false;
        int checkedCount = 0;

        // Held for the whole scrub so the solver treats these solves as transient.
        SsSolverLockState.TransientHold = true;
        try
        {
            foreach (DateTime ts in timestamps)
            {
                if (CancelSignal.Requested) { cancelled = true; break; }

                profile?.Counter("compliance.times-solved");
                SsShadowV2PerTime result;
                using (ProfileTimer.Start(profile, "compliance.per-time-ms"))
                {
                    result = SsShadowV2.RunPerTime(baked, location, ts, layers,
                        profile: profile);
                }

                // Cancel is checked again after the solve, so a solve that finished during a
                // cancel is not counted in TimestampsChecked or used for a verdict.
                if (CancelSignal.Requested) { cancelled = true; break; }

                checkedCount++;
                if (result.HasShadows)
                {
                    foreach (SsStudyTrigger study in studies)
                    {
                        // Once a study has a hit it is never measured again, so its
                        // TriggeringTimes holds at most one entry: the earliest triggering
                        // timestamp in window order.
                        if (hits[study.Id].Count > 0) continue; // already established — no need to re-measure
                        double analyzed = SsConditionalStudyEvaluator.NetNewShadowOnReceptors(
                            result.Areas, layers, study.Condition);
                        if (SsConditionalStudyEvaluator.Evaluate(study, analyzed).Required)
                            hits[study.Id].Add(ts);
                    }

                    // Every study has already triggered; the remaining timestamps cannot change a verdict.
                    if (hits.Values.All(v => v.Count > 0)) break;

                    // Progress is reported on timestamps that produced shadows.
                    progress?.Invoke(checkedCount, timestamps.Count);
                }
            }
        }
        finally
        {
            // Solve the restore time again so the design's actual state is presented; a failure here must
            // not hide the verdicts.
            if (restoreTime is { } t && location is not null && baked is not null)
            {
                // Only the restore solve's exceptions are swallowed. The restore still runs after
                // a cancel or an early break.
                try
                {
                    SsShadowV2.RunPerTime(baked, location, t, layers,
                        profile: null);
                }
                catch
                {
                }
            }
            // This is cleared only after the restore solve, so that solve also runs under the
            // transient hold, whether the loop completed, broke early or threw.
            SsSolverLockState.TransientHold = false;
        }

        // Verdicts follow the preset's trigger order. TimestampsChecked and Cancelled are the same
        // for every study in one run.
        return studies.Select(s => new Verdict(s.Id, hits[s.Id].Count > 0, hits[s.Id], checkedCount, cancelled))
            .ToList();
    }
}
