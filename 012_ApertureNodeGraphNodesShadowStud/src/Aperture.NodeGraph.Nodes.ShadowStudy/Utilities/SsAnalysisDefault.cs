using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The jurisdiction-driven default for site-mass intersection measurement: a preset whose conditional
/// studies measure a site mass gets the default without a code change.
/// </summary>
public static class SsAnalysisDefault
{
    /// <summary>True when the jurisdiction's machine-checkable conditional studies measure a site mass.</summary>
    public static bool WantsMeasurement(SsJurisdictionPreset? preset) =>
        preset != null && SsConditionalStudyEvaluator.TriggersOf(preset).Any(SsConditionalStudyEvaluator.IsMachineCheckable);

    /// <summary>
    /// Turns on geometric analysis for drawn proposal-site layers that are still auto-seeded
    /// (<see cref="Models.LayerRecord.AnalyzeAuto"/>) and not yet on. Returns how many were set.
    /// </summary>
    public static int Apply(IEnumerable<LayerRecord> layers, SsJurisdictionPreset? preset)
    {
        // With no preset, or no machine-checkable trigger, the layers are left untouched and 0 is
        // returned.
        if (!WantsMeasurement(preset)) return 0;
        // Skip while the solve is heavy.
        if (SsSolveCost.IsHeavy) return 0;
        int seeded = 0;
        foreach (var record in layers)
        {
            // Null entries, layers the user has taken off auto, layers already on, undrawn layers
            // and any other category are skipped. The category match is exact and case-sensitive.
            // Already-on layers do not count toward the return value.
            if (record is null || !record.AnalyzeAuto || record.AnalyzeGeometric || record.Category != "proposal_subject_site" || !record.Drawn) continue;
            record.AnalyzeGeometric = true;
            seeded++;
        }
        return seeded;
    }
}
