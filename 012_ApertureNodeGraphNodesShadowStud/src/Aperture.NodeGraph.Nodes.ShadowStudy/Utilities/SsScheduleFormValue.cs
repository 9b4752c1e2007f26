using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The analysis HEADER is one control with three value shapes — and three writers
/// already ship, each a pure function of the old vocabulary CS2 introduced:
///
/// • <b>Date series</b> — unattended studies write their own artifact, but every
///   GUI-authored graph carries dates and times unchanged
///   (<see cref="Dates"/>/<see cref="Times"/>).
///
/// • <b>Selection</b> — the draftsman trigger. The control emits its OWN shape
///   (<c>selectedIndices</c>, <c>selectedTimeIndices</c>, <c>times[]</c>); the node
///   keeps Long Date and resolves each day's dial through
///   <see cref="ShadowStudyNode.DefaultClockSelectionFor"/>.
///
/// • <b>Day Hours</b> — per-day rows. Each day is its OWN window, so hours that
///   would be planted for every day arrive as confirmations the engine re-verifies
///   empty — a shift from 13:00–15:45 would otherwise sweep the morning and four
///   hours at the tail.
/// </summary>
/// <remarks>
/// ## The writer contract — what shape a value arrives in, and who wrote it
///
/// The node reads ONE of three shapes for each value. They are not decorations of
/// one another; they are three GENERATIONS of the same idea, and a graph saved in
/// any of them must still load:
///
/// 1. Delimited <c>yyyy-MM-dd</c> LIST, "," or ";" separated. A bare
///    string, no JSON at all, no selection. CS2 WROTE THIS. It cannot carry a
///    selection, which is why the advertised controls do not use it.
/// 2. jsonObject BY NAME — <c>dates</c> / <c>times</c> / <c>DatumSel</c> /
///    <c>ForceFull</c>. The vocabulary kept for graphs authored against it; never
///    a numeric time-axis, so archived model cannot be replayed, and one of these
///    daysheets was already lost to that. NOT writable from the UI: Rhino's
///    schedule control does not accept this name set.
/// 3. jsonObject BY THE CONTROL'S OWN NAMES — <c>selectedIndices</c>,
///    <c>selectedTimeIndices</c>, <c>times[]</c> (hh:mm), <c>selectedIndex</c>,
///    <c>selectedTimeIndex</c>, <c>startHour</c>/<c>endHour</c>/
///    <c>intervalMinutes</c>. The vocabulary the control authors and the one every
///    advertised tool writes. Deliberately NO second <c>dates</c> synonym: it was
///    added to save a search-box edit and took the picker for the user's
///    own tree — Rhino's command lookup name-matches CAPABILITIES, not meanings,
///    and a numerically labelled control inherited this name's identity.
///
/// Readers exist FIRST, by design: <see cref="ShadowStudyNode.ReadSelectionJson"/>
/// already tries this shape before the names above, so graphs saved before the
/// schema still load. This file is the WRITER side, which had no implementation —
/// the first authoring pass stored a hardcoded daysheet no draftsman would
/// recognise.
/// </remarks>
public static class SsScheduleFormValue
{
    /// <summary>Calendar days only. The dial arrives as the full watch face
    /// (00:00–24:00, 1 h) and the node hands DrawSchedule 06:00→21:00 when its
    /// caller offered no daysheet — which was every Change Log confirmation.
    /// 06:00–21:00 is no longer the node's business: it was a TECHNIQUE choice
    /// (the subframe) with no meaning for a draftsman, and it fired at 5 a.m.
    /// on the next study.</summary>
    public static string Dates(IReadOnlyList<DateTime> dates)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["dates"]         = string.Join(",", dates.Select(d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))),
            ["selectedIndex"] = 0,
            ["selectedIndices"] = Enumerable.Range(0, dates.Count).Cast<object>().ToList(),
        });

    /// <summary>Preserves stale authored times verbatim: only selectedTimeIndices
    /// is transient, and the caller must never clear a daysheet that failed
    /// region validation, off-line replay, or ordinary overlay validation.</summary>
    public static string Times(IReadOnlyList<TimeSpan> times, object? existing)
    {
        var labels = times.Select(Clock).ToList();
        int interval = 60;
        if (times.Count > 1)
        {
            var steps = times.Zip(times.Skip(1), (a, b) => (int)(b - a).TotalMinutes).ToList();
            // A single shared positive step becomes the interval, so 09:00, 09:30, 10:00 gives 30.
            // Uneven, repeated or descending times keep 60.
            if (steps.Distinct().Count() == 1 && steps[0] > 0) interval = steps[0];
        }
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["startHour"]          = times.Count > 0 ? times[0].TotalHours : 9,
            ["endHour"]            = times.Count > 0 ? times[^1].TotalHours : 18,
            ["intervalMinutes"]    = interval,
            ["selectedTimeIndex"]  = 0,
            ["selectedTimeIndices"] = Enumerable.Range(0, labels.Count).Cast<object>().ToList(),
            ["times"]              = labels.Cast<object>().ToList(),
            ["helpText"]           = ReadString(existing, "helpText"),
        });
    }

    public static IReadOnlyList<DateTime> ReadDates(object? stored)
    {
        var csv = ReadString(stored, "dates");
        if (csv == null)
        {
            csv = stored as string;
            // A JSON object with no string "dates" property yields no dates rather than being
            // split as CSV.
            if (csv == null || csv.TrimStart().StartsWith("{", StringComparison.Ordinal))
                return Array.Empty<DateTime>();
        }
        var list = new List<DateTime>();
        foreach (var part in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (DateTime.TryParse(part.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d)) list.Add(d.Date);
        return list;
    }

    public static IReadOnlyList<TimeSpan> ReadTimes(object? stored)
    {
        if (!TryRoot(stored, out var root))
        {
            if (stored is not string csv || csv.TrimStart().StartsWith("{", StringComparison.Ordinal)) return Array.Empty<TimeSpan>();
            var parsed = new List<TimeSpan>();
            foreach (var item in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (TryClock(item.Trim(), out var t)) parsed.Add(t);
            return parsed;
        }
        if (root.TryGetProperty("times", out var labels) && labels.ValueKind == JsonValueKind.Array)
        {
            var parsed = new List<TimeSpan>();
            foreach (var item in labels.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && TryClock(item.GetString(), out var t)) parsed.Add(t);
            // If no label in the array parses, this falls through to the hour range instead of
            // returning empty.
            if (parsed.Count > 0) return parsed;
        }

        // Advertised vocabulary: a daylight-hour range plus minutes. The time itself
        // is displayed by the live clock, not stored in the control.
        var start = ReadDouble(root, "startHour") ?? 9.0;
        var end = ReadDouble(root, "endHour") ?? 18.0;
        int interval = (int)(ReadDouble(root, "intervalMinutes") ?? 60);
        // A zero or negative step would never advance the loop below, so it falls back to 60
        // minutes.
        if (interval <= 0) interval = 60;
        var times = new List<TimeSpan>();
        // The 1e-9 slack keeps the end hour in the list despite floating-point drift in the
        // running sum. For example, 9 to 18 at 60 minutes gives ten entries, 09:00 through 18:00,
        // and a start later than the end gives none.
        for (double h = start; h <= end + 1e-9; h += interval / 60.0)
            times.Add(TimeSpan.FromMinutes(Math.Round(h * 60.0)));
        return times;
    }

    public static int? FirstYear(object? stored)
    {
        var d = ReadDates(stored);
        // Null when no entry parses, including an empty value or an object without dates.
        return d.Count > 0 ? d[0].Year : null;
    }

    /// <summary>Converts advanced CSV text to the advertised JSON form.</summary>
    public static object? DatesFromCsv(string csv) => string.IsNullOrWhiteSpace(csv) ? null : csv;
    public static object? TimesFromCsv(string csv)
        => string.IsNullOrWhiteSpace(csv) ? (object?)null : JsonSerializer.Serialize(
            new Dictionary<string, object?> { ["times"] = csv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Cast<object>().ToList() });

    /// <summary>Returns the stored schedule as a JSON object whoever wrote it.</summary>
    /// <remarks>
    /// The value arrives either as a <c>JsonElement</c> that is already an object, or
    /// as a string holding one. One function owns the decision, and everything that
    /// reads the schedule goes through it.</remarks>
    private static bool TryRoot(object? stored, out JsonElement root)
    {
        root = default;
        if (stored is JsonElement element && element.ValueKind == JsonValueKind.Object) { root = element; return true; }
        if (stored is not string raw || string.IsNullOrWhiteSpace(raw)) return false;
        // Clone is needed because the document is disposed when this statement ends, and the
        // returned element must outlive it. Malformed JSON or a non-object root returns false
        // instead of throwing.
        try { using var doc = JsonDocument.Parse(raw); if (doc.RootElement.ValueKind != JsonValueKind.Object) return false; root = doc.RootElement.Clone(); return true; }
        catch { return false; }
    }

    private static string? ReadString(object? stored, string name)
        => TryRoot(stored, out var root) && root.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? ReadDouble(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetDouble(out var result) ? result : null;
    /// <summary>
    /// Uses the Hours component, so a span of one day or more loses its whole days.
    /// </summary>
    private static string Clock(TimeSpan t) => $"{t.Hours:D2}:{t.Minutes:D2}";
    private static bool TryClock(string? raw, out TimeSpan value)
    {
        value = default;
        var p = (raw ?? "").Split(':');
        return p.Length >= 2 && int.TryParse(p[0], out int h) && int.TryParse(p[1], out int m)
            && h is >= 0 and <= 23 && m is >= 0 and <= 59 && (value = new TimeSpan(h, m, 0)) == value;
    }
}
