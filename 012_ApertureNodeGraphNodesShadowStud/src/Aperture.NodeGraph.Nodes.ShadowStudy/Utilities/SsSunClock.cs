/*
 * Converts between local wall-clock readings and UTC for a named time zone. Wall-clock values are
 * forced to Unspecified kind, so time zone lookups read them as clock readings rather than
 * instants. Any policy other than LocalWithDst uses the zone's base offset and ignores daylight
 * saving.
 */
using System;
using System.Globalization;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsSunClock
{
    public static DateTime AsWallClock(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Unspecified);

    public static bool TryParseWallClock(string? text, out DateTime wallClock)
    {
        wallClock = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Invariant culture is tried before the current culture. Any offset in the text is
        // discarded, so "09:00+02:00" yields a 09:00 wall clock, not 07:00.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv) ||
            DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out inv))
        {
            wallClock = AsWallClock(inv.DateTime);
            return true;
        }
        return false;
    }

    public static TimeSpan UtcOffset(string? timeZoneId, DateTime wallClock, SsTimePolicy policy = SsTimePolicy.LocalWithDst)
    {
        var tz = SsLocation.ResolveTz(timeZoneId ?? "");
        // Under a non-DST policy the wall clock is ignored, and the zone's standard offset applies
        // all year.
        return policy != SsTimePolicy.LocalWithDst
            ? tz.BaseUtcOffset
            : tz.GetUtcOffset(AsWallClock(wallClock));
    }

    public static double UtcOffsetHours(string? timeZoneId, DateTime wallClock, SsTimePolicy policy = SsTimePolicy.LocalWithDst)
        => UtcOffset(timeZoneId, wallClock, policy).TotalHours;

    /// <summary>
    /// Subtracts the offset from the wall clock. For example, 14:00 at +10 becomes 04:00 UTC.
    /// </summary>
    public static DateTime ToUtc(string? timeZoneId, DateTime wallClock, SsTimePolicy policy = SsTimePolicy.LocalWithDst)
        => DateTime.SpecifyKind(AsWallClock(wallClock) - UtcOffset(timeZoneId, wallClock, policy), DateTimeKind.Utc);

    /// <summary>
    /// Keeps the same clock reading and only relabels its kind as Local, without shifting it.
    /// </summary>
    public static DateTime ForRhinoSun(DateTime wallClock) => DateTime.SpecifyKind(AsWallClock(wallClock), DateTimeKind.Local);
}

public readonly record struct SsSunSetting(double TimeZoneHours, bool DaylightSavingOn, int DaylightSavingMinutes, DateTime LocalDateTime);
