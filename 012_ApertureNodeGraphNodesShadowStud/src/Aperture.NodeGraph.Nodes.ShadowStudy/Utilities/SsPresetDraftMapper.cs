/*
 * Converts a jurisdiction preset into the flat draft the editor fills in, and the finished draft
 * back into a preset. ToDraft copies scalar fields and substitutes defaults where the preset has
 * none. It keeps criteria, deliverable, triggers, supplements, conditions and quantify as raw JSON
 * text, and unpacks each study's dates, window and interval into form fields when their shape is
 * recognised. ToPreset reverses this: it trims text, drops blank warnings and untitled sources,
 * parses the raw fragments back into elements and rebuilds the window and interval objects from
 * the form fields. Text that fails to parse becomes null or an empty list instead of an exception.
 */
using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Maps between a shipped <see cref="SsJurisdictionPreset"/> and the flat
/// <see cref="SsPresetDraft"/> form the editor works in, and from the draft back to a
/// preset ready for <see cref="SsJurisdictionConstraints.TryWrite"/>.
/// </summary>
public static class SsPresetDraftMapper
{
    /// <summary>
    /// Used by JsonOf when turning the dictionaries built for dates, window and interval into JSON
    /// elements.
    /// </summary>
    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Load a preset into the form. With <paramref name="asDerivation"/> the id is
    /// blanked and <see cref="SsPresetDraft.BasedOn"/> records the preset it copies, so
    /// finishing writes a NEW record rather than clobbering the original — which is
    /// exactly what the discussion-draft rule wants: a jurisdiction starts from the
    /// nearest shipped regime and is then traced to its own legislation, not edited in
    /// place.
    /// </summary>
    public static SsPresetDraft ToDraft(SsJurisdictionPreset preset, bool asDerivation)
        => new()
        {
            Id                = asDerivation ? "" : preset.Id,
            BasedOn           = asDerivation ? preset.Id : "",
            Name              = preset.Name,
            Region            = preset.Region ?? "",
            Country           = preset.Country,
            Lat               = preset.Location?.Lat ?? 0,
            Lon               = preset.Location?.Lon ?? 0,
            Timezone          = preset.Location?.Timezone ?? "UTC",
            LocationNote      = preset.Location?.Note ?? "",
            TimePolicy        = preset.TimePolicy?.Mode ?? "local_with_dst",
            TimePolicyNote    = preset.TimePolicy?.Note ?? "",
            Palette           = preset.Palette ?? "generic",
            Warnings          = new(preset.Warnings),
            Sources           = preset.Sources
                .Select(s => new SsJurisdictionSource
                {
                    Title = s.Title, Url = s.Url, Retrieved = s.Retrieved, Note = s.Note,
                }).ToList(),
            CriteriaJson      = Raw(preset.Criteria),
            DeliverableJson   = Raw(preset.Deliverable),
            TriggersJson      = Raw(preset.Triggers),
            SupplementsJson   = RawList(preset.Supplements),
            Studies           = preset.Studies.Select(ToDraftStudy).ToList(),
        };

    /// <summary>
    /// Condition and quantify stay as raw JSON. Dates become an editable list only when every entry
    /// is a plain fixed date.
    /// </summary>
    static SsPresetDraftStudy ToDraftStudy(SsJurisdictionStudy s)
    {
        var d = new SsPresetDraftStudy
        {
            Id            = s.Id,
            Label         = s.Label ?? "",
            Required      = s.Required,
            Note          = s.Note ?? "",
            ConditionJson = Raw(s.Condition),
            QuantifyJson  = Raw(s.Quantify),
        };

        // Plain month/day dates are editable as a list; anything else — a relative date,
        // a window rule — is left as raw JSON rather than guessed at.
        var fixedDates = ReadFixedDates(s.Dates);
        // Only one of Dates or DatesJson is filled here, and ToStudy uses an empty DatesJson to
        // decide that the list is the one to write back.
        if (fixedDates is not null) d.Dates = fixedDates;
        else d.DatesJson = Raw(s.Dates);

        // These two calls only overwrite the draft study's own defaults when the preset carries an
        // object for the window or the interval.
        ReadWindow(s.Window, d);
        ReadInterval(s.Interval, d);
        return d;
    }

    /// <summary>
    /// Returns null rather than an empty list to mean the value can't be shown as a list, so the
    /// caller keeps raw JSON. A missing or non-array value also gives null, and an empty array
    /// gives an empty list. For example, [{"month":3,"day":21}] gives one date with a blank label.
    /// </summary>
    static List<SsPresetDraftDate>? ReadFixedDates(JsonElement? dates)
    {
        if (dates is not { ValueKind: JsonValueKind.Array } arr) return null;

        var list = new List<SsPresetDraftDate>();
        foreach (var e in arr.EnumerateArray())
        {
            // A single unsuitable entry rejects the whole array, so a list that has been only
            // partly read never replaces the original.
            if (e.ValueKind != JsonValueKind.Object) return null;
            var type = Str(e, "type");
            // A missing or non-string type counts as fixed, because Str returns null in both
            // cases.
            if (type is not null and not "fixed") return null;
            // Month and day must be JSON numbers; a quoted "3" sends the study to raw JSON.
            if (!e.TryGetProperty("month", out var m) || m.ValueKind != JsonValueKind.Number) return null;
            if (!e.TryGetProperty("day", out var day) || day.ValueKind != JsonValueKind.Number) return null;
            list.Add(new SsPresetDraftDate
            {
                Month = m.GetInt32(),
                Day   = day.GetInt32(),
                Label = Str(e, "label") ?? "",
            });
        }
        return list;
    }

    static void ReadWindow(JsonElement? window, SsPresetDraftStudy d)
    {
        // A missing or non-object window leaves the draft's default type, start and end untouched.
        if (window is not { ValueKind: JsonValueKind.Object } w) return;
        // A missing type falls back to fixed_clock, and a missing start or end keeps the value
        // already on the draft.
        d.WindowType  = Str(w, "type") ?? "fixed_clock";
        d.Start       = Str(w, "start") ?? d.Start;
        d.End         = Str(w, "end") ?? d.End;
        // Only a literal JSON true sets the flag; false, a string "true" or an absent property all
        // give false.
        d.TruncateToDaylight =
            w.TryGetProperty("truncate_to_daylight", out var t) && t.ValueKind == JsonValueKind.True;
    }

    static void ReadInterval(JsonElement? interval, SsPresetDraftStudy d)
    {
        if (interval is not { ValueKind: JsonValueKind.Object } iv) return;
        // A missing type becomes minutes. Non-numeric minutes leave the draft's default interval
        // length.
        d.IntervalType = Str(iv, "type") ?? "minutes";
        if (iv.TryGetProperty("minutes", out var m) && m.ValueKind == JsonValueKind.Number)
            d.IntervalMinutes = m.GetInt32();
    }

    /// <summary>Assemble the finished preset. Blank panel lists are dropped, not written.</summary>
    public static SsJurisdictionPreset ToPreset(SsPresetDraft draft)
    {
        // Parse gives null for blank or invalid text, so a fragment that doesn't parse is written
        // as absent.
        var triggers    = Parse(draft.TriggersJson);
        var criteria    = Parse(draft.CriteriaJson);
        var deliverable = Parse(draft.DeliverableJson);

        // Every assembled preset gets schema version 1 and status provisional, whatever the source
        // had. Location and time policy are always present, even if the source preset had neither.
        return new SsJurisdictionPreset
        {
            Id            = draft.Id.Trim(),
            SchemaVersion = 1,
            Status        = "provisional",
            Name          = draft.Name.Trim(),
            Region        = string.IsNullOrWhiteSpace(draft.Region) ? null : draft.Region.Trim(),
            Country       = draft.Country.Trim(),
            Location      = new SsJurisdictionLocation
            {
                Lat      = draft.Lat,
                Lon      = draft.Lon,
                Timezone = string.IsNullOrWhiteSpace(draft.Timezone) ? "UTC" : draft.Timezone.Trim(),
                Note     = Null(draft.LocationNote),
            },
            TimePolicy = new SsJurisdictionTimePolicy
            {
                Mode = draft.TimePolicy,
                Note = Null(draft.TimePolicyNote),
            },
            Palette    = string.IsNullOrWhiteSpace(draft.Palette) ? "generic" : draft.Palette,
            Warnings   = draft.Warnings.Where(w => !string.IsNullOrWhiteSpace(w)).ToList(),
            Sources    = draft.Sources.Where(s => !string.IsNullOrWhiteSpace(s.Title)).ToList(),
            Supplements = ParseSupplements(draft.SupplementsJson),

            Triggers  = triggers,
            Criteria  = criteria,
            Deliverable = deliverable,

            Studies = draft.Studies.Select(ToStudy).ToList(),
        };
    }

    /// <summary>
    /// Condition, quantify and any raw dates go through Parse, so invalid text in those boxes
    /// becomes null.
    /// </summary>
    static SsJurisdictionStudy ToStudy(SsPresetDraftStudy d)
        => new()
        {
            Id        = d.Id.Trim(),
            Label     = Null(d.Label),
            Required  = d.Required,
            Note      = Null(d.Note),

            Condition = Parse(d.ConditionJson),
            Quantify  = Parse(d.QuantifyJson),

            // Fixed dates the panel managed are written in the compact month/day form
            // the shipped presets favour.
            Dates  = string.IsNullOrEmpty(d.DatesJson)
                ? JsonOf(d.Dates.Select(x => new Dictionary<string, object?>
                    {
                        ["type"]  = "fixed",
                        ["month"] = x.Month,
                        ["day"]   = x.Day,
                        ["label"] = string.IsNullOrWhiteSpace(x.Label) ? null : x.Label,
                    }).ToList())
                : Parse(d.DatesJson),
            Window   = JsonOf(WindowObject(d)),
            Interval = JsonOf(IntervalObject(d)),
        };

    /// <summary>
    /// Start and end are written only for fixed_clock, so times left on a draft of another window
    /// type are dropped.
    /// </summary>
    static Dictionary<string, object?> WindowObject(SsPresetDraftStudy d)
    {
        var w = new Dictionary<string, object?> { ["type"] = d.WindowType };
        if (d.WindowType == "fixed_clock")
        {
            w["start"] = d.Start;
            w["end"]   = d.End;
        }
        // The daylight flag is written only when set; false is omitted, which ReadWindow reads
        // back as false.
        if (d.TruncateToDaylight) w["truncate_to_daylight"] = true;
        return w;
    }

    static Dictionary<string, object?> IntervalObject(SsPresetDraftStudy d)
    {
        var iv = new Dictionary<string, object?> { ["type"] = d.IntervalType };
        // Minutes are written only for the minutes type; other interval types carry just their
        // type.
        if (d.IntervalType == "minutes") iv["minutes"] = d.IntervalMinutes;
        return iv;
    }

    /// <summary>A raw fragment from a parsed element, or empty when it is absent.</summary>
    static string Raw(JsonElement? e)
        => e is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) }
            ? e.Value.GetRawText()
            : "";

    /// <summary>
    /// Clone gives an element that doesn't depend on the parsed document, so it can be stored on
    /// the preset.
    /// </summary>
    static JsonElement? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json).RootElement.Clone(); }
        catch { return null; }
    }

    /// <summary>
    /// Round-trips through a string to get a JsonElement from plain dictionaries and lists. Null
    /// label values are written as JSON null, not left out.
    /// </summary>
    static JsonElement? JsonOf(object value)
    {
        try { return JsonDocument.Parse(JsonSerializer.Serialize(value, Opts)).RootElement.Clone(); }
        catch { return null; }
    }

    /// <summary>
    /// Missing and non-string properties both give null, so a numeric value is never read as text.
    /// </summary>
    static string? Str(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    static string? Null(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// An empty list becomes an empty string so the editor box shows nothing, and ParseSupplements
    /// turns that back into an empty list.
    /// </summary>
    static string RawList(List<SsJurisdictionSupplement> items)
        => items.Count == 0 ? "" : JsonSerializer.Serialize(items);

    static List<SsJurisdictionSupplement> ParseSupplements(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        // Invalid JSON and a literal null both give an empty list.
        try { return JsonSerializer.Deserialize<List<SsJurisdictionSupplement>>(json) ?? new(); }
        catch { return new(); }
    }
}
