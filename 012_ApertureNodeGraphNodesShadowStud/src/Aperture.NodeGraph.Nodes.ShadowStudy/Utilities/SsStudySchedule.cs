/*
 * Turns a jurisdiction study's JSON description into a set of calendar dates plus test times of
 * day for a site and year. Resolve picks the preset's first study whose Required value is "always"
 * (case-insensitive) and passes it to ResolveStudy. ResolveStudy reads the dates first, then asks
 * SsStudyWindow for test times on the earliest date only. Those same times are shared by every
 * date. A missing study or location, or no valid date, gives Schedule.Empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsStudySchedule
{
    public readonly record struct Schedule(IReadOnlyList<DateTime> Dates, IReadOnlyList<TimeSpan> Times, string StudyId)
    {
        public static readonly Schedule Empty = new([], [], "");
        /// <summary>
        /// True when at least one date was read, even if Times came out empty.
        /// </summary>
        public bool Any => Dates.Count > 0;
    }

    public static Schedule Resolve(SsJurisdictionPreset? preset, SsLocation location, int year) =>
        ResolveStudy(preset?.Studies.FirstOrDefault(s => string.Equals(s.Required, "always",
            StringComparison.OrdinalIgnoreCase)), location, year);

    public static Schedule ResolveStudy(SsJurisdictionStudy? study, SsLocation? location, int year)
    {
        if (study is null || location is null) return Schedule.Empty;
        var dates = ReadDates(study.Dates, location, year);
        if (dates.Count == 0) return Schedule.Empty;
        // Only dates[0], the earliest after sorting, drives the times. Each time is rounded to
        // whole minutes before Distinct, so 08:59:50 and 09:00:20 both collapse to 09:00.
        var times = SsStudyWindow.ComputeTestTimes(location, dates[0], study.Window, study.Interval)
            .Select(t => TimeSpan.FromMinutes(Math.Round(t.TimeOfDay.TotalMinutes))).Distinct().OrderBy(t => t).ToList();
        return new Schedule(dates, times, study.Id);
    }

    public static IReadOnlyList<DateTime> ReadDates(JsonElement? dates, SsLocation? location, int year)
    {
        // A null or non-array Dates element, or no location, yields an empty list.
        if (dates is not { ValueKind: JsonValueKind.Array } d || location is null) return [];
        var list = new List<DateTime>();
        foreach (var e in d.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            // Any entry whose type is not "astronomical", including one with no type, falls
            // through to the month/day form below.
            if (Str(e, "type") == "astronomical")
            {
                var ev = SsSolarEphemeris.ParseEvent(Str(e, "event"), location.Latitude);
                if (ev is null) continue;
                // The event instant is shifted to the site's own calendar day rather than kept as
                // its UTC date.
                var day = ToSiteLocalDay(SsSolarEphemeris.Instant(ev.Value, year), location);
                if (day is not null) list.Add(day.Value);
            }
            else if (TryInt(e, "month", out var m) && TryInt(e, "day", out var day2)
                && m is >= 1 and <= 12 && day2 >= 1 && day2 <= DateTime.DaysInMonth(year, m))
            {
                // Reached only for a month from 1 to 12 and a day inside that month of the given
                // year. This means 29 February in a non-leap year is skipped instead of throwing
                // here.
                list.Add(new DateTime(year, m, day2));
            }
        }
        // Drops a day listed twice, for example an event and a fixed date that land on the same
        // day. Sorting guarantees the ResolveStudy caller sees the earliest date first.
        return list.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>
    /// The offset is looked up by treating the UTC instant as a wall clock. For example, 23:30 UTC
    /// at +10 becomes the next day. Any exception falls back to the UTC date.
    /// </summary>
    private static DateTime? ToSiteLocalDay(DateTime utc, SsLocation location)
    {
        try
        {
            var wall = SsSunClock.AsWallClock(utc);
            var off = SsSunClock.UtcOffsetHours(location.TimeZoneId, wall, location.TimePolicy);
            return utc.AddHours(off).Date;
        }
        catch { return utc.Date; }
    }

    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Accepts a JSON integer or a numeric string such as "3". A fractional number fails
    /// TryGetInt32, and value is 0 whenever false is returned.
    /// </summary>
    private static bool TryInt(JsonElement o, string name, out int value)
    {
        value = 0;
        if (!o.TryGetProperty(name, out var v)) return false;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out value);
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out value);
    }
}
