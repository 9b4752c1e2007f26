using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Evaluates a <see cref="SsStudyTrigger"/> against a result and returns a flag.
    /// The evaluator does NOT decide whether the trigger FIRES — the mass-model→area
    /// relationship lives in the honoring node, which computes
    /// <see cref="NetNewShadowOnReceptors(SsShadowAreas, IReadOnlyList{SsMassLayer}, JsonElement?)"/>
    /// and passes it in. The evaluator only maps that number to a per-trigger flag.
    /// </summary>
    public static class SsConditionalStudyEvaluator
    {
        /// <summary>
        /// Net-new shadow area cast ON the protected receptors designated by a
        /// <c>net_new_shadow_on</c> condition: the total area that every geometrically
        /// analysed caster layer casts on every layer whose category is one of the
        /// condition's receptors. Nothing else is subtracted. A null/empty condition, or
        /// no layer matching a receptor category, returns 0, so the trigger cannot fire.
        /// </summary>
        public static double NetNewShadowOnReceptors(
            SsShadowAreas? areas,
            IReadOnlyList<SsMassLayer>? layers,
            JsonElement? condition)
        {
            if (areas is null || layers is null) return 0;

            var receptors = ReceptorKeys(condition);
            if (receptors.Count == 0) return 0;

            // Receptor categories are compared case-sensitively with the default string comparer.
            var receptorNames = new HashSet<string>(layers
                .Where(l => !string.IsNullOrEmpty(l.Category) && receptors.Contains(l.Category!))
                .Select(l => l.Name));
            // No layer holds a receptor category, so there is nothing to sum; return 0 rather than
            // scanning the areas.
            if (receptorNames.Count == 0) return 0;

            var casterNames = new HashSet<string>(layers.Where(l => l.AnalyzeGeometric).Select(l => l.Name));

            double sum = 0;
            foreach (var ca in areas.ByCasterLayer)
            {
                // A caster counts only if its layer is marked for geometric analysis. Example:
                // analysed caster A casts 12.5 m² on receptor P and 3 m² on non-receptor Q, while
                // unanalysed caster B casts 40 m² on P; the sum is 12.5.
                if (ca.Caster is null || !casterNames.Contains(ca.Caster.Name)) continue;
                foreach (var re in ca.ByReceiver)
                {
                    // Receivers are matched by layer name, not category, so any receiver whose
                    // name equals a receptor layer's name is counted. A null receiver is skipped.
                    if (re.Receiver?.Name is string n && receptorNames.Contains(n))
                        sum += re.TotalArea;
                }
            }
            return sum;
        }

        /// <summary>
        /// True when a protected-receptor designation is decidable: ≥1 layer carries one of
        /// the trigger's receptor categories. Nodes use this to leave <c>RequiresStudy</c> null
        /// (the environmentalist's judgment call) rather than asserting "not required" when
        /// no applicable protected use is designated for this area or site.
        /// </summary>
        public static bool ReceptorsAreDesignated(
            IReadOnlyList<SsMassLayer>? layers,
            JsonElement? condition)
            => layers is not null && LayersMatchingReceptors(layers, condition).Count > 0;

        /// <summary>
        /// True when some layer marked for geometric analysis appears as a caster in the
        /// computed areas. Zero net-new shadow can mean EITHER (a) nothing was analysed OR
        /// (b) geometry was analysed and cast none; this tells the two apart.
        /// </summary>
        public static bool AnyAnalyzedCaster(SsShadowAreas? areas, IReadOnlyList<SsMassLayer>? layers)
        {
            if (areas is null || layers is null) return false;
            var analyzed = new HashSet<string>(
                layers.Where(l => l.AnalyzeGeometric).Select(l => l.Name));
            // An empty analysed set short-circuits to false even when the areas list some casters.
            return analyzed.Count > 0 && areas.ByCasterLayer.Any(c => c.Caster is { } caster &&
                analyzed.Contains(caster.Name));
        }

        /// <summary>The condition.receptors array entries as category strings.</summary>
        private static HashSet<string> ReceptorKeys(JsonElement? condition)
        {
            // TryGetProperty throws if the element is not a JSON object, so a present condition
            // must be an object.
            if (condition is not { } c) return new HashSet<string>();
            if (!c.TryGetProperty("receptors", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new HashSet<string>();
            // Non-string entries in the receptors array are ignored instead of rejected.
            return new HashSet<string>(arr.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!));
        }

        /// <summary>Layers whose <see cref="SsMassLayer.Category"/> is one of the condition.receptors categories.</summary>
        public static IReadOnlyList<SsMassLayer> LayersMatchingReceptors(
            IEnumerable<SsMassLayer> layers,
            JsonElement? condition)
        {
            if (condition is not { } c) return Array.Empty<SsMassLayer>();
            // Same receptors parsing as ReceptorKeys; both must accept the same inputs so
            // designation and summation agree.
            if (!c.TryGetProperty("receptors", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<SsMassLayer>();

            var receptors = new HashSet<string>(arr
                .EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!));

            return layers.Where(l => !string.IsNullOrEmpty(l.Category) && receptors.Contains(l.Category!)).ToList();
        }

        /// <summary>True when the trigger's <c>condition.type</c> is a kind this evaluator maps to a flag.</summary>
        public static bool IsMachineCheckable(SsStudyTrigger trigger)
        {
            if (trigger.Condition is not { } c) return false;
            var type = GetString(c, "type");
            // The condition is checkable only if machine_checkable is a JSON true; a string "true"
            // or a missing flag yields false.
            return type == "net_new_shadow_on" && GetBool(c, "machine_checkable");
        }

        /// <summary>
        /// Map a pre-computed net-new-shadow area (m²) cast on this trigger's receptors to its
        /// flag. Returns <see cref="Verdict.Required"/>=false when the condition is not
        /// machine-checkable or no net-new shadow falls on a protected receptor; true otherwise.
        /// </summary>
        public static Verdict Evaluate(SsStudyTrigger trigger, double netNewShadowAreaOnReceptor)
        {
            if (!IsMachineCheckable(trigger))
                return new Verdict(Required: false, Message: null);

            // Zero and negative areas both map to not-required, which is also what a missing
            // trigger id produces.
            if (netNewShadowAreaOnReceptor <= 0)
                return new Verdict(Required: false, Message: null);

            // Condition is non-null here because IsMachineCheckable returned true only when it had
            // a value.
            var description = GetString(trigger.Condition!.Value, "description");
            var message = description is null
                ? $"{trigger.Label} is required: the proposal casts net new shadow on a protected receptor."
                : $"{trigger.Label} is required: {description}";
            return new Verdict(Required: true, Message: message);
        }

        /// <summary>
        /// Enumerate the triggers of a jurisdiction selection: every
        /// <see cref="SsJurisdictionPreset.Supplements"/> entry with a preset and every
        /// <see cref="SsJurisdictionPreset.Studies"/> entry with
        /// <c>required == "conditional"</c>. Studies carrying
        /// <c>required: "required"</c> are not triggers here.
        /// </summary>
        public static IReadOnlyList<SsStudyTrigger> TriggersOf(SsJurisdictionPreset? preset)
        {
            if (preset is null) return Array.Empty<SsStudyTrigger>();
            var list = new List<SsStudyTrigger>();
            // Supplements with a blank or whitespace preset are dropped. The preset serves as both
            // the trigger Id and SupplementPreset, and also as the label when Label is null.
            list.AddRange(preset.Supplements
                .Where(s => !string.IsNullOrWhiteSpace(s.Preset))
                .Select(s => new SsStudyTrigger(s.Preset!, s.Label ?? s.Preset!, s.When, s.Preset)));
            // The comparison is exact and case-sensitive, so only the literal "conditional"
            // qualifies.
            list.AddRange(preset.Studies
                .Where(s => s.Required == "conditional")
                .Select(s => new SsStudyTrigger(s.Id, s.Label ?? s.Id, s.Condition, null)));
            return list;
        }

        /// <summary>
        /// Flag every trigger of <paramref name="preset"/> against the supplied net-new
        /// shadow areas, keyed by trigger id. A missing key in
        /// <paramref name="netNewShadowAreaByTriggerId"/> means no shadow is cast on that
        /// trigger's receptors — the verdict is inert, never a guessed firing. The result
        /// holds the triggers that are required, each with its message, in
        /// <see cref="TriggersOf"/> order.
        /// </summary>
        public static IReadOnlyList<(SsStudyTrigger Trigger, string Message)> EvaluateAll(
            SsJurisdictionPreset? preset,
            IReadOnlyDictionary<string, double> netNewShadowAreaByTriggerId)
        {
            var results = new List<(SsStudyTrigger, string)>();
            // Supplements come before conditional studies because TriggersOf adds them first, and
            // the results keep that order.
            foreach (var trigger in TriggersOf(preset))
            {
                // A missing id is treated as 0 m², so the trigger cannot fire by default.
                var area = netNewShadowAreaByTriggerId.TryGetValue(trigger.Id, out var a) ? a : 0;
                var verdict = Evaluate(trigger, area);
                // The message is always set when Required is true, so the null-forgiving operator
                // holds.
                if (verdict.Required) results.Add((trigger, verdict.Message!));
            }
            return results;
        }

        /// <summary>Read a string property off a JSON object, returning null when absent or not a string.</summary>
        private static string? GetString(JsonElement e, string prop)
            => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>Read a bool property off a JSON object, returning false when absent or not a boolean.</summary>
        private static bool GetBool(JsonElement e, string prop)
            => e.TryGetProperty(prop, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False && v.GetBoolean();

        /// <summary>The result of flagging a single trigger.</summary>
        public readonly record struct Verdict(bool Required, string? Message);
    }

    /// <summary>
    /// A study trigger gathered from a jurisdiction preset: either a supplement
    /// (<paramref name="SupplementPreset"/> non-null) or a conditional study
    /// (<paramref name="SupplementPreset"/> null). <paramref name="Condition"/> is the parsed
    /// <c>condition</c> object the evaluator (and the honoring node) reads to decide
    /// requiredness; supplement triggers carry their <c>when</c> here.
    /// </summary>
    public readonly record struct SsStudyTrigger(
        string Id,
        string Label,
        JsonElement? Condition,
        string? SupplementPreset);
}
