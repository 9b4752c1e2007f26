/*
 * Computes the sun's altitude in degrees for a latitude, longitude, local date and fractional
 * hour, or null when the time zone cannot be resolved. Compute resolves the zone, takes its UTC
 * offset at that local moment, derives declination and equation of time from the fractional year,
 * converts the clock time to an hour angle and applies the spherical altitude formula.
 */
using System;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Solar altitude above the horizon in degrees, NOAA-style declination/equation of
/// time series (fractional-year approximation).
/// </summary>
internal static class SolarAltitude
{
    public static double? Compute(double latitude, double longitude, string? timeZoneId,
                                  DateTime localDate, double hourOfDay)
    {
        var tz = Resolve(timeZoneId);
        if (tz is null) return null;

        // Unspecified kind makes GetUtcOffset read the value as a time in the resolved zone, so
        // daylight saving applies. An hour of 24 rolls over to the next day.
        var local = DateTime.SpecifyKind(localDate.Date.AddHours(hourOfDay), DateTimeKind.Unspecified);
        double offsetHours = tz.GetUtcOffset(local).TotalHours;

        // NOAA fractional-year series approximation.
        double gamma = 2 * Math.PI / 365.0 * (local.DayOfYear - 1 + (hourOfDay - 12) / 24.0);
        double declination = 0.006918
                           - 0.399912 * Math.Cos(gamma)
                           + 0.070257 * Math.Sin(gamma)
                           - 0.006758 * Math.Cos(2 * gamma)
                           + 0.000907 * Math.Sin(2 * gamma)
                           - 0.002697 * Math.Cos(3 * gamma)
                           + 0.00148  * Math.Sin(3 * gamma);
        double equationOfTime = 229.18 * (0.000075
                           + 0.001868 * Math.Cos(gamma)
                           - 0.032077 * Math.Sin(gamma)
                           - 0.014615 * Math.Cos(2 * gamma)
                           - 0.040849 * Math.Sin(2 * gamma));

        // Converts the clock time to true solar time in minutes, with 4 minutes per degree of
        // longitude. At 12.0 hours, longitude 0, UTC offset 0 and a zero equation of time, this
        // gives 720 minutes and an hour angle of 0, which is solar noon.
        double minutesUtc = hourOfDay * 60 + equationOfTime + 4 * longitude - 60 * offsetHours;
        double hourAngle  = ((minutesUtc / 4) - 180) * Math.PI / 180;
        double latRad     = latitude * Math.PI / 180;

        double sin = Math.Sin(latRad) * Math.Sin(declination)
                   + Math.Cos(latRad) * Math.Cos(declination) * Math.Cos(hourAngle);
        // Rounding can push the sine slightly outside [-1, 1], where Asin would return NaN, so it
        // is clamped first.
        return Math.Asin(Math.Clamp(sin, -1, 1)) * 180 / Math.PI;
    }

    // Accepts a system time zone ID directly; otherwise tries converting an
    // IANA ID ("America/New_York") to its Windows equivalent.
    private static TimeZoneInfo? Resolve(string? id)
    {
        // A blank ID yields null, which makes Compute skip the calculation.
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        try
        {
            return TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows)
                 ? TimeZoneInfo.FindSystemTimeZoneById(windows)
                 : null;
        }
        catch { return null; }
    }
}
