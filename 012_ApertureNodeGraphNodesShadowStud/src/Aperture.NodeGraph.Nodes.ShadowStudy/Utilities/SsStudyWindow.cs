/*
 * Builds the sorted, distinct test instants for one date from a JSON window and interval. The
 * window type selects where the instants come from: "explicit" lists clock times directly,
 * "fixed_clock" gives start and end clock times, "sunrise_relative" offsets inward from sunrise
 * and sunset, and "solar_noon_centred" spans either side of solar noon. Any range is then stepped
 * by the interval, optionally clamped to daylight or extended with solar noon. Unknown types or
 * unreadable ranges give an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsStudyWindow
{
    public static IReadOnlyList<DateTime> ComputeTestTimes(SsLocation loc, DateTime date, JsonElement? window, JsonElement? interval)
    {
        if (window is not JsonElement w) return [];
        var type = GetString(w, "type");
        // Explicit windows ignore the interval entirely.
        if (type == "explicit") return Dedup(ParseExplicitTimes(date, w));
        var curve = type switch
        {
            "fixed_clock" => FixedClockRange(date, w),
            "sunrise_relative" => SunriseRelativeRange(loc, date, w),
            "solar_noon_centred" => SolarNoonCentredRange(loc, date, w),
            _ => null,
        };
        if (curve is not { } c) return [];
        var (start, end) = c;
        // Clamps a clock range to the sun's times. For example, 06:00–20:00 with sunrise 07:12 and
        // sunset 17:45 becomes 07:12–17:45. A missing sunrise or sunset leaves that end unchanged.
        if (type == "fixed_clock" && GetBool(w, "truncate_to_daylight"))
        {
            var sun = SsSolarSchedule.Compute(loc, date);
            if (sun.Sunrise is { } r && r > start) start = r;
            if (sun.Sunset is { } s && s < end) end = s;
            if (start > end) return [];
        }
        var times = new List<DateTime>(StepRange(start, end, interval));
        // Solar noon is appended whether or not it lies inside the range. Dedup drops it if it
        // repeats a stepped time.
        if (type == "sunrise_relative" && GetBool(w, "include_solar_noon"))
            times.Add(SsSolarSchedule.Compute(loc, date).SolarNoon);
        return Dedup(times);
    }

    /// <summary>
    /// Reads the same truncate_to_daylight flag from the first study marked "always", so it agrees
    /// with Resolve's choice of study.
    /// </summary>
    public static bool TruncatesToDaylight(SsJurisdictionPreset? preset) =>
        preset?.Studies?.FirstOrDefault(st => string.Equals(st.Required, "always", StringComparison.OrdinalIgnoreCase))?.Window is { } w
        && GetBool(w, "truncate_to_daylight");

    private static (DateTime, DateTime)? FixedClockRange(DateTime date, JsonElement w)
    {
        if (!TryParseClock(date, GetString(w, "start"), out var s)) return null;
        if (!TryParseClock(date, GetString(w, "end"), out var e)) return null;
        return (s, e);
    }

    private static (DateTime, DateTime)? SunriseRelativeRange(SsLocation loc, DateTime date, JsonElement w)
    {
        var sun = SsSolarSchedule.Compute(loc, date);
        // If either sunrise or sunset is missing, the result is null and the caller returns no
        // times.
        if (sun.Sunrise is not { } r || sun.Sunset is not { } s) return null;
        // Missing offsets count as 0. The sunset offset is subtracted, so 30 means ending 30
        // minutes before sunset.
        var start = r.AddMinutes(GetInt(w, "after_sunrise_minutes") ?? 0);
        var end = s.AddMinutes(-(GetInt(w, "before_sunset_minutes") ?? 0));
        return (start, end);
    }

    private static (DateTime, DateTime)? SolarNoonCentredRange(SsLocation loc, DateTime date, JsonElement w)
    {
        // The half span is required. A value of 90 around a 12:10 noon gives 10:40–13:40.
        if (GetInt(w, "half_span_minutes") is not { } half) return null;
        var noon = SsSolarSchedule.Compute(loc, date).SolarNoon;
        return (noon.AddMinutes(-half), noon.AddMinutes(half));
    }

    private static IEnumerable<DateTime> ParseExplicitTimes(DateTime date, JsonElement w)
    {
        if (!w.TryGetProperty("times", out var arr) || arr.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in arr.EnumerateArray())
            if (item.GetString() is { } s && TryParseClock(date, s, out var t)) yield return t;
    }

    private static IEnumerable<DateTime> StepRange(DateTime start, DateTime end, JsonElement? interval)
    {
        // Start is always included. End is included only when a step lands exactly on it.
        if (start > end) yield break;
        switch (interval is JsonElement iv ? GetString(iv, "type") : null)
        {
            case "minutes":
                // Falls back to 60 minutes when the step is missing or not positive. For example,
                // 09:00–15:00 with a step of 90 gives 09:00, 10:30, 12:00, 13:30 and 15:00.
                var step = interval is JsonElement i2 && GetInt(i2, "minutes") is { } n && n > 0 ? n : 60;
                for (var t = start; t <= end; t = t.AddMinutes(step)) yield return t;
                break;
            case "even_hours":
                // Only even hours of the start's own date are tried, so a range running past
                // midnight gets no next-day hours.
                for (var hour = 0; hour <= 22; hour += 2)
                {
                    var c = start.Date.AddHours(hour);
                    if (c >= start && c <= end) yield return c;
                }
                break;
            case "explicit":
                yield return start;
                if (end != start) yield return end;
                break;
            default:
                // Steps hourly from the start itself, not from whole hours. A start of 07:12
                // yields 07:12, 08:12 and so on.
                for (var t = start; t <= end; t = t.AddHours(1)) yield return t;
                break;
        }
    }

    /// <summary>
    /// SortedSet both orders the times and removes exact duplicates.
    /// </summary>
    private static IReadOnlyList<DateTime> Dedup(IEnumerable<DateTime> times) => [.. new SortedSet<DateTime>(times)];

    private static bool TryParseClock(DateTime date, string? text, out DateTime result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(text) || !TimeSpan.TryParse(text, out var tod)) return false;
        // The clock time is added to the date's midnight and marked Unspecified, so "14:30"
        // becomes that date at 14:30.
        result = SsSunClock.AsWallClock(date.Date.Add(tod));
        return true;
    }

    private static string? GetString(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A missing or non-boolean property reads as false.
    /// </summary>
    private static bool GetBool(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False && v.GetBoolean();
    /// <summary>
    /// A missing property, a non-number, or a value that does not fit an int gives null.
    /// </summary>
    private static int? GetInt(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
}
