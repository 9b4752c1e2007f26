using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Colloquial abbreviation for an IANA time zone at a given date — “EDT”,
/// “AEST”, “GMT” — so a rendering can say “10:30 AM EDT” instead of a raw
/// “-04:00”.
///
/// <para>A <see cref="TimeZoneInfo"/> only knows the machine's display
/// names, so the abbreviations come from a fixed table instead.</para>
/// </summary>
public static class SsTimeZoneAbbreviation
{
    // IANA ids cover the shipped jurisdictions plus the common case; an id
    // not listed here simply gets no time-zone noun in prose, which reads
    // better than a wrong one.
    private static readonly Dictionary<string, Names> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["America/Toronto"] = new("EST", "EDT"),
        ["America/New_York"] = new("EST", "EDT"),
        ["America/Chicago"] = new("CST", "CDT"),
        ["America/Edmonton"] = new("MST", "MDT"),
        ["America/Vancouver"] = new("PST", "PDT"),
        ["America/Los_Angeles"] = new("PST", "PDT"),
        ["America/Halifax"] = new("AST", "ADT"),
        ["Europe/London"] = new("GMT", "BST"),
        ["Europe/Dublin"] = new("GMT", "IST"),
        ["Australia/Sydney"] = new("AEST", "AEDT"),
        ["America/Winnipeg"] = new("CST", "CDT"),
        ["America/Denver"] = new("MST", "MDT"),
        ["America/St_Johns"] = new("NST", "NDT"),
        ["America/Anchorage"] = new("AKST", "AKDT"),
        ["Australia/Melbourne"] = new("AEST", "AEDT"),
        ["Australia/Adelaide"] = new("ACST", "ACDT"),
        ["Pacific/Auckland"] = new("NZST", "NZDT"),
        // No daylight saving here, so only a standard name.
        ["America/Regina"] = new("CST", null),
        ["America/Phoenix"] = new("MST", null),
        ["Pacific/Honolulu"] = new("HST", null),
        ["Australia/Brisbane"] = new("AEST", null),
        ["Australia/Perth"] = new("AWST", null),
    };

    /// <summary>
    /// The abbreviation matching the offset <paramref name="wallClock"/>
    /// actually carries under <paramref name="policy"/> — daylight when the
    /// zone is observing it, standard otherwise — or null for an
    /// unrecognised zone, which the caller substitutes with the raw offset
    /// text.
    /// </summary>
    public static string? For(string? timeZoneId, DateTime wallClock,
                              SsTimePolicy policy = SsTimePolicy.LocalWithDst)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId)) return null;
        // The lookup ignores case and surrounding whitespace, so " america/toronto " matches.
        if (!Table.TryGetValue(timeZoneId.Trim(), out var names)) return null;

        // Any policy other than local-with-DST reads standard time. Otherwise
        // compare the applied offset with the zone's base offset to tell
        // whether daylight saving is in force.
        if (policy != SsTimePolicy.LocalWithDst) return names.Standard;

        bool observingDst;
        try
        {
            var zone = SsLocation.ResolveTz(timeZoneId);
            // Daylight saving is inferred from the applied offset differing from the base offset.
            // For example, Toronto in July applies -04:00 against a base of -05:00, giving "EDT";
            // in January -05:00 equals the base, giving "EST".
            observingDst = SsSunClock.UtcOffset(timeZoneId, wallClock, policy) !=
                           zone.BaseUtcOffset;
        }
        catch
        {
            // An id the resolver cannot map has no offset to reason about, so
            // no abbreviation is honest; the caller falls back to the raw text.
            return null;
        }

        return observingDst ? names.Daylight : names.Standard;
    }

    /// <summary>
    /// Daylight is null for zones listed without daylight saving, so a daylight result for them is
    /// null and the caller falls back as for an unknown zone.
    /// </summary>
    private readonly record struct Names(string Standard, string? Daylight);
}
