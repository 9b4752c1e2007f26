using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The sun criteria a jurisdiction's preset lifts out of its instrument, and the evaluation of one
/// criterion against the computed study. Pure — no Rhino, no state — so the reading and the arithmetic
/// are testable without the host.
///
/// <para><b>The rule here is: report a fact, or say nothing.</b> A criterion not stated as
/// machine-checkable, or whose figure this build does not measure, is <i>not evaluated</i>: it
/// comes back <c>NotCheckable</c> / <c>NoMeasure</c> with no outcome at all.</para>
///
/// <para>The verdict sits on a <see cref="SsSunDistribution"/>, not a point: the area of the sampled
/// envelope that meets statute, out of the envelope sampled — with min, median and max across it.
/// <see cref="SsSunDistribution.AreaFractionMeeting"/> is an area, never a count, because the spacing
/// may coarsen to fit the study's sample budget. The one exception is the instantaneous rule, which is
/// a worst-case reading and is carried as that, with the moment and the count of moments measured —
/// see <see cref="SsSunInstantResult"/>.</para>
/// </summary>
public static class SsSunCriteria
{
    /// <summary>The statute type judged at its worst instant rather than as a share of area.</summary>
    public const string InstantType = "percent_area_sunlit";

    /// <summary>Fallback interval, in minutes.</summary>
    public const double DefaultIntervalMinutes = 30d;

    /// <summary>Fallback spacing, in scene units, when no layer carries a grid-resolution statute.</summary>
    public const double DefaultSpacingMetres = 1d;

    /// <summary>One sun criterion as the preset states it.</summary>
    public readonly record struct Criterion(
        string Id, string Type, string Receptor, double? Value, string Unit, string Quote,
        bool MachineCheckable, JsonElement? Dates, JsonElement? Window);

    /// <summary>Read the sun criteria off a jurisdiction's preset document, one per instrument quoted.</summary>
    public static IReadOnlyList<Criterion> Read(SsJurisdictionPreset? preset)
    {
        // A missing preset, or a Criteria value that is not an array, yields no criteria.
        if (preset?.Criteria is not { ValueKind: JsonValueKind.Array } root)
            return Array.Empty<Criterion>();

        var result = new List<Criterion>();
        foreach (var e in root.EnumerateArray())
        {
            // Non-object entries are skipped. Missing or non-string text fields read as empty
            // strings, and a missing or non-numeric value reads as null.
            if (e.ValueKind != JsonValueKind.Object) continue;
            result.Add(new Criterion(
                Str(e, "id"), Str(e, "type"), Str(e, "receptor"),
                Num(e, "value"), Str(e, "unit"), Str(e, "quote"),
                e.TryGetProperty("machine_checkable", out var mc) && mc.ValueKind == JsonValueKind.True,
                Sub(e,"dates"), Sub(e, "window")));
        }
        return result;
    }

    /// <summary>Only what the machine both states as machine-checkable and knows how to measure.</summary>
    public static IReadOnlyList<Criterion> Walkable(SsJurisdictionPreset? preset)
        => Read(preset)
            .Where(c => c.MachineCheckable && (Measures.ContainsKey(c.Type) || c.Type == InstantType))
            .ToList();

    /// <summary>
    /// The sampling points of every envelope layer a statute reaches — none, for a receptor with no
    /// layer to hang points on (<c>named_sites</c>, or a layer the study did not designate).
    /// </summary>
    public static IReadOnlyList<int> ReceptorLayerIndices(IReadOnlyList<SsMassLayer>? layers, string? receptor)
    {
        if (layers == null || string.IsNullOrWhiteSpace(receptor) || receptor == "named_sites")
            return Array.Empty<int>();

        var indices = new List<int>();
        for (int i = 0; i < layers.Count; i++)
        {
            // Category must match the receptor exactly, case included. Several layers may share
            // one receptor.
            if (string.Equals(layers[i].Category, receptor, StringComparison.Ordinal))
                indices.Add(i);
        }
        return indices;
    }

    /// <summary>The measure a criterion needs, keyed by its statute type, with the sense the statute runs in.</summary>
    public static readonly IReadOnlyDictionary<string, (SsSunMeasure Measure, bool Minimum)> Measures =
        new Dictionary<string, (SsSunMeasure, bool)>(StringComparer.Ordinal)
        {
            // The flag is true where the statute sets a floor the measure must reach, and false
            // where it sets a ceiling.
            ["min_consecutive_sun_hours"]       = (SsSunMeasure.LongestSunHours,      true),
            ["min_cumulative_sun_hours"]        = (SsSunMeasure.CumulativeSunHours,   true),
            ["max_shadow_hours"]                = (SsSunMeasure.ShadowHours,          false),
            ["max_consecutive_shadow_intervals"]= (SsSunMeasure.LongestShadowSlots,   false),
            ["sun_access_factor"]               = (SsSunMeasure.SunAccessFactor,      true),
        };

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double? Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
            ? d : null;

    private static JsonElement? Sub(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v : null;

    // ─── The moments a criterion is studied at ───────────────────────────────────────────────
    //
    // A criterion's own dates and window drive the study when it carries them, else those of the
    // preset's always-required study.

    /// <summary>The instants the criterion's statute is studied at, across its dates. Empty when no figure resolves.</summary>
    public static IReadOnlyList<DateTime> Timestamps(
        in Criterion criterion, SsJurisdictionPreset? preset, SsLocation location, int year, double intervalMinutes = 30d)
    {
        if (location is null) return Array.Empty<DateTime>();

        // Only the first study marked "always", matched ignoring case, is used.
        var always = preset?.Studies.FirstOrDefault(s => string.Equals(s.Required, "always", StringComparison.OrdinalIgnoreCase));

        // The criterion's dates and window each override the always-required study on their own,
        // so one can come from each source.
        JsonElement? spec = criterion.Dates ?? always?.Dates;
        var stops = SsStudySchedule.ReadDates(spec, location, year);
        if (stops.Count == 0) return Array.Empty<DateTime>();

        JsonElement? window = criterion.Window ?? always?.Window;
        var interval = MinuteInterval(intervalMinutes);

        var moments = new List<DateTime>();
        foreach (var day in stops)
            moments.AddRange(SsStudyWindow.ComputeTestTimes(location, day, window, interval));
        // Days are appended in stop order, so the moments are sorted into one timeline.
        moments.Sort();
        return moments;
    }

    private static JsonElement MinuteInterval(double minutes)
    {
        // The interval is rounded to whole minutes with a floor of 1: 0.4 gives 1, and 29.6 gives
        // 30.
        int m = Math.Max(1, (int)Math.Round(minutes));
        // Clone keeps the element usable apart from the parsed document.
        return JsonDocument.Parse($"{{\"type\":\"minutes\",\"minutes\":{m}}}").RootElement.Clone();
    }

    // ─── Verdicts against the computed grid ──────────────────────────────────────────────────

    /// <summary>Evaluate one criterion against the runner's timeline and receptor-scoped samples.</summary>
    public static SsSunCriterionVerdict Verdict(
        Criterion criterion,
        SsSunTimeline? timeline, SsSunSampleSet? samples, IReadOnlyList<int> receptorLayers,
        IReadOnlyList<DateTime> dates, double intervalMinutes)
    {
        // These are read before the early returns so every verdict, evaluated or not, carries the
        // spacing and coarsening.
        double spacing = samples?.Spacing ?? 0;
        bool coarsened = samples?.Coarsened ?? false;
        bool instant = criterion.Type == InstantType;

        // The checks run in this order, so a criterion not stated as machine-checkable reports
        // that even when its type is also unknown.
        if (!criterion.MachineCheckable)
            return V(SsCriterionState.NotCheckable, SsSunDistribution.None);
        // The instant type has no entry in Measures, so it has to be let through explicitly here.
        if (!Measures.TryGetValue(criterion.Type, out var def) && !instant)
            return V(SsCriterionState.NoMeasure, SsSunDistribution.None);
        if (receptorLayers.Count == 0)
            return V(SsCriterionState.ReceptorNotDesignated, SsSunDistribution.None);

        var indices = new List<int>();
        if (samples != null)
            foreach (int layer in receptorLayers) indices.AddRange(samples.IndicesFor(layer));

        // A timeline flagged too large is reported as not sampled.
        if (timeline == null || samples == null || indices.Count == 0 || timeline.TooLarge)
            return V(SsCriterionState.NotSampled, SsSunDistribution.None);

        // Instant — percent of the test area enjoying sunlight at the measured moments. A worst-case
        // reading, carried as that, never as a share of the envelope.
        if (instant)
        {
            var (worst, worstAt, instants, unresolved) = timeline.WorstSunlitFraction(indices);
            if (instants == 0) return V(SsCriterionState.NotSampled, SsSunDistribution.None);

            // The statute value is a percentage, so 50 becomes 0.5 of the test area sunlit. A
            // missing value becomes 0, which any worst reading meets.
            bool met = worst >= (criterion.Value ?? 0) / 100d;
            var assessment = new SsSunInstantResult(worst, worstAt, instants, unresolved, met);
            // Min, median and max all carry the worst reading. The area meeting is all or nothing:
            // every sample meets or none does. Unresolved points are flagged as 1, not counted.
            var dist = new SsSunDistribution(
                indices.Count, unresolved > 0 ? 1 : 0, indices.Count * samples.AreaPerSample,
                worst, worst, worst, met ? 1 : 0, met ? indices.Count : 0);
            return V(unresolved > 0 ? SsCriterionState.Partial : SsCriterionState.Measured, dist, instant: assessment);
        }

        var d = timeline.Measure(indices, def.Measure, criterion.Value ?? 0, def.Minimum, samples.AreaPerSample);
        return V(d.Unresolved > 0 ? SsCriterionState.Partial : SsCriterionState.Measured, d);

        SsSunCriterionVerdict V(SsCriterionState state, SsSunDistribution dist,
                                SsSunInstantResult? instant = null)
            => new(criterion.Id, criterion.Type, criterion.Receptor, criterion.Value, criterion.Unit, criterion.Quote,
                   state, dist, dates, intervalMinutes, spacing, coarsened, instant);
    }

    /// <summary>A one-line account of a verdict, as the study's own words say it.</summary>
    public static string Describe(in SsSunCriterionVerdict v)
    {
        var sub = $"{v.Receptor.Replace('_', ' ')}: {v.Type.Replace('_', ' ')}";
        // The instant rule and every floor-type measure read as "at least". Any other type reads
        // as "at most".
        bool atLeast = v.Type == InstantType || (Measures.TryGetValue(v.Type, out var def) && def.Minimum);
        // Trimming drops the trailing space when the unit is empty.
        string threshold = v.Threshold is { } t ? $" {(atLeast ? "≥" : "≤")} {t:0.##} {v.Unit}".TrimEnd() : "";

        switch (v.State)
        {
            case SsCriterionState.NotCheckable:
                return $"{sub} — stated as not machine-checkable.";
            case SsCriterionState.NoMeasure:
                return $"{sub}{threshold} — this build has no measure for that rule.";
            case SsCriterionState.ReceptorNotDesignated:
                return $"{sub}{threshold} — no layer is designated as {v.Receptor.Replace('_', ' ')}, so it was not checked.";
            case SsCriterionState.NotSampled:
                return $"{sub}{threshold} — the receptor produced no sample points, so it was not checked.";
            default:
                var d = v.Distribution!;
                string basis = $"{d.Samples:N0} points at {v.SpacingSceneUnits:0.##} units, {v.IntervalMinutes:0.#} min steps" +
                               (v.Coarsened ? ", grid coarsened to fit" : "");

                // A worst-case reading carries the moment and the count — never a share of an envelope.
                if (v.Instant is { } instant)
                    return $"{sub}{threshold} — worst moment {instant.WorstFraction * 100:0.#}% sunlit at {instant.WorstAt:d MMM HH:mm}, " +
                           $"so it {(instant.Met ? "is met" : "is NOT met")} across {instant.Instants} measured moments; {basis}." +
                           (instant.Unresolved > 0 ? " Some points were unanswerable, so this is incomplete." : "");

                string body = $"{sub}{threshold} — {d.AreaFractionMeeting * 100:0.#}% of the sampled area meets it " +
                              $"(range {d.Min:0.##}–{d.Max:0.##}, median {d.Median:0.##}); {basis}.";
                return v.State == SsCriterionState.Partial
                    ? body + $" {d.Unresolved:N0} points were unanswerable, so this is incomplete."
                    : body;
        }
    }
}
