using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The preset's conditional studies, judged against the TIMES ON SCREEN — no new computation, so it is
/// knowledge that is always there and finishes exactly when the study does.
///
/// <para>
/// This is deliberately the FAST, APPROXIMATE judgement of the study that is on screen: it answers "is a
/// study likely required here" while you read the result. The authoritative verdict is
/// <see cref="SsComplianceSweep"/>, which evaluates the WHOLE window.
/// </para>
/// </summary>
public static class SsComplianceNotice
{
    /// <summary>
    /// Intent is "warn" only when Required is true, "info" for the can't-check message, and null
    /// when silent.
    /// </summary>
    public readonly record struct Notice(bool Required, string? Message, string? Intent);

    private static readonly Notice Silent = new(false, null, null);

    /// <summary>
    /// What to say about the SHOWN study. Silent when there is no preset, the preset declares no
    /// machine-checkable conditional study, or no analyzed caster is present.
    /// </summary>
    public static Notice For(SsJurisdictionPreset? preset, SsShadowAreas areas,
        IReadOnlyList<SsMassLayer>? layers)
    {
        if (preset is null) return Silent;
        List<SsStudyTrigger> studies = SsConditionalStudyEvaluator.TriggersOf(preset)
            .Where(SsConditionalStudyEvaluator.IsMachineCheckable).ToList();
        if (studies.Count == 0) return Silent;
        // With no analyzed caster, even the can't-check message is suppressed, not just the
        // warning.
        if (!SsConditionalStudyEvaluator.AnyAnalyzedCaster(areas, layers)) return Silent;

        // Measured on the receptors each study's condition names.
        var messages = new List<string>();
        var undesignated = new List<SsStudyTrigger>();
        foreach (SsStudyTrigger s in studies)
        {
            double analyzed = SsConditionalStudyEvaluator.NetNewShadowOnReceptors(areas, layers, s.Condition);
            SsConditionalStudyEvaluator.Verdict verdict = SsConditionalStudyEvaluator.Evaluate(s, analyzed);
            // A study that triggers is not checked for designation, so it never also shows up in
            // the can't-check list.
            if (verdict.Required) { messages.Add(verdict.Message); continue; }

            // A categoryless design cannot say this time needs no study — only that the question is
            // unanswerable. Checked per study, so one designated look never masks another's gap.
            if (!SsConditionalStudyEvaluator.ReceptorsAreDesignated(layers, s.Condition)) undesignated.Add(s);
        }

        // Any triggered study outranks every can't-check gap, so the info message appears only
        // when nothing triggered.
        if (messages.Count > 0)
            return new Notice(true, string.Join("  ", messages), "warn");
        if (undesignated.Count > 0)
        {
            string labels = string.Join(", ", undesignated.Select(t => t.Label));
            // Distinct keeps a receptor named by several studies from repeating. This list can be
            // empty when a condition has no "receptors" array.
            string receptors = string.Join(", ", undesignated.SelectMany(ReceptorNames).Distinct());
            return new Notice(false, $"Can’t check whether {labels} applies — no layer is marked as {receptors}. " +
                                     "Set a layer’s category in the Layers list to check it.", "info");
        }
        return Silent;
    }

    /// <summary>The receptor categories a study's condition names, humanised for display.</summary>
    private static IEnumerable<string> ReceptorNames(SsStudyTrigger trigger)
    {
        // A missing condition, a missing "receptors" key or a non-array value yields nothing.
        // Non-string elements are skipped. Underscores become spaces, so "a_b" displays as "a b".
        if (trigger.Condition is not { } condition ||
            !condition.TryGetProperty("receptors", out System.Text.Json.JsonElement names) ||
            names.ValueKind != System.Text.Json.JsonValueKind.Array) yield break;
        foreach (System.Text.Json.JsonElement n in names.EnumerateArray())
            if (n.ValueKind == System.Text.Json.JsonValueKind.String)
                yield return n.GetString()!.Replace('_', ' ');
    }
}
