using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// What the analyst did to a preset's places. A jurisdiction is two things at once: a
/// <b>scheme</b> — which zones a qualifying alteration must capture and the time window
/// it asks you to test, the thing the <see cref="SsJurisdictionDriftAnalyzer"/> checks —
/// and the <b>locations</b> those regimes were researched at, which are often the first
/// railway-station high street found in a jurisdiction, kept only because an airport may
/// not be usable (Ireland/Malta; <c>jurisdictions.md</c>). This class names the second.
/// <para>
/// Re-siting is expected, so by itself it is not a contradiction. It is reported here,
/// because the detached panel copy saves nothing: an analyst who retunes a chosen preset
/// is very likely on a site the preset approximates, and should be invited to delete the
/// copy and set the location cold. <see cref="ContradictsRegime"/> is the one worth
/// stopping for — the place has left the regime the preset names.
/// </para>
/// </summary>
public sealed record SsPresetDivergence(
    string PresetId,
    IReadOnlyList<string> ChangedFields,
    bool ContradictsRegime)
{
    /// <summary>Decimal places a coordinate is compared at — 4 (~11 m), the same rounding
    /// the console does, so a mark that was only ever a rounding of the preset's value
    /// reads as untouched while a moved site reads as changed.</summary>
    internal const int CoordinateDecimals = 4;

    /// <summary>True when there was anything to compare against and at least one field moved.</summary>
    public bool Any
        => ChangedFields.Count > 0;

    public static SsPresetDivergence None(string presetId = "")
        => new(presetId, Array.Empty<string>(), false);

    /// <summary>
    /// Example: 51.50735 and 51.5074 both round to 51.5074 and so read as unmoved.
    /// </summary>
    static bool CoordinateMoved(double a, double b)
        => Math.Round(a, CoordinateDecimals, MidpointRounding.AwayFromZero)
           != Math.Round(b, CoordinateDecimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Compare by index id alone — the console's own path when the registry did not carry
    /// the record (see <see cref="SsPresetRegistry.FromRecords"/> on what it can and cannot
    /// reinstate). A <c>null</c> entry is <see cref="None"/>.
    /// </summary>
    public static SsPresetDivergence Compare(
        SsJurisdictionIndexEntry? entry, double lat, double lon,
        string timezone, string timePolicy)
    {
        if (entry is null) return None();
        var changed = new List<string>();
        if (CoordinateMoved(lat, entry.Lat)) changed.Add("lat");
        if (CoordinateMoved(lon, entry.Lon)) changed.Add("lon");
        // The timezone is compared exactly. A null argument counts as "", so it matches only an
        // entry whose timezone is "".
        if (!string.Equals(timezone ?? "", entry.Timezone, StringComparison.Ordinal))
            changed.Add("timezone");
        var policyChanged = !string.Equals(
            timePolicy ?? "", entry.TimePolicy, StringComparison.Ordinal);
        if (policyChanged) changed.Add("time_policy");
        // Only a time-policy change contradicts the regime. Moved coordinates or a new timezone
        // are reported as changes only.
        return new SsPresetDivergence(entry.Id, changed, policyChanged);
    }

    /// <summary>
    /// The panel's comparison. Reinstating a control sets it through the ComboBox, which
    /// re-resolves the preset and <b>rewrites the date and time boxes to the regime's
    /// result</b>. If the boxes already held exactly that — chosen, then edited — the save
    /// carried no retune, and reporting one is the console contradicting itself. So when
    /// the boxes differ from what the preset would fill in, they are counted as changed
    /// too. A year none of the boxes carries means the current year.
    /// </summary>
    public static SsPresetDivergence CompareWithSchedule(
        SsJurisdictionPreset? preset, SsLocation location, double lat, double lon,
        string timezone, string timePolicy,
        object? storedDates, object? storedTimes)
    {
        // A null preset gets None with an empty id from the preset overload.
        var index = Compare(preset, lat, lon, timezone, timePolicy);
        if (preset is null) return index;

        // The year comes from the first stored date, else the current year.
        var year = SsScheduleFormValue.FirstYear(storedDates)
                   ?? DateTime.Today.Year;
        var regime = SsStudySchedule.Resolve(preset, location, year);
        // When the regime yields nothing, only the location fields are compared.
        if (!regime.Any) return index;

        var changed = new List<string>(index.ChangedFields);
        var stored = SsScheduleFormValue.ReadDates(storedDates);
        // Dates are compared ignoring order and time of day. Duplicates count, so the counts must
        // match.
        if (!SameDays(regime.Dates, stored)) changed.Add("dates");
        // The regime's hour is not a default to be compared against blank boxes; it is
        // only comparable once the box carries one.
        var storedHours = SsScheduleFormValue.ReadTimes(storedTimes);
        // Times are compared in order.
        if (regime.Times.Count > 0 && storedHours.Any()
            && !regime.Times.SequenceEqual(storedHours))
            changed.Add("times");

        return new SsPresetDivergence(
            index.PresetId, changed, index.ContradictsRegime);
    }

    static bool SameDays(IReadOnlyList<DateTime> a, IReadOnlyList<DateTime> b)
        => a.Count == b.Count
           && a.Select(d => d.Date).OrderBy(d => d).SequenceEqual(b.Select(d => d.Date).OrderBy(d => d));

    /// <summary>For callers holding the full preset — the console does, so the location
    /// reads as edited against the preset's own figures.</summary>
    public static SsPresetDivergence Compare(
        SsJurisdictionPreset? preset, double lat, double lon,
        string timezone, string timePolicy)
    {
        // A preset without a location gives None with its id, so nothing is compared, not even the
        // time policy.
        if (preset?.Location is null) return None(preset?.Id ?? "");
        return Compare(
            new SsJurisdictionIndexEntry
            {
                Id = preset.Id,
                Lat = preset.Location.Lat,
                Lon = preset.Location.Lon,
                Timezone = preset.Location.Timezone,
                TimePolicy = preset.TimePolicy?.Mode ?? "local_with_dst",
            },
            lat, lon, timezone, timePolicy);
    }

    /// <summary>The console's words for a changed field, as a person reads them — never
    /// the schema's own vocabulary (<c>time_policy</c>), so the doctrine does not leak in.</summary>
    public static string Describe(string field) => field switch
    {
        "lat"       => "latitude",
        "lon"       => "longitude",
        "timezone"  => "time zone",
        "time_policy" => "daylight saving",
        "dates"     => "study dates",
        "times"     => "study times",
        _           => field,
    };

    /// <summary><see cref="ChangedFields"/> in the words the console uses.</summary>
    public string DescribeChanged() => ChangedFields switch
    {
        { Count: 0 } => "",
        { Count: 1 } => Describe(ChangedFields[0]),
        _ => $"{string.Join(", ", ChangedFields.Take(ChangedFields.Count - 1).Select(Describe))} "
             + $"and {Describe(ChangedFields[^1])}",
    };
}
