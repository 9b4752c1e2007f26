namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System;

using Models;

/// <summary>
/// Sunrise, Solar Noon and Sunset of a day at a location.
/// </summary>
public static class SsSolarSchedule {
    /// <summary>
    /// The local apparent day of a location: sunrise, the solar noon, and
    /// sunset, each an instant on <see cref="Models.SsLocation.TimePolicy"/>'s
    /// wall clock.
    /// </summary>
    public static SunTimes Compute(SsLocation loc, DateTime date) {
        return Compute(loc.Latitude, loc.Longitude, loc.TimeZoneId, loc.TimePolicy, date);
    }

    /// <summary>
    /// The same three instants from the location's pieces: coordinates,
    /// time zone and time policy.
    /// </summary>
    public static SunTimes Compute(
        double latitude,
        double longitude,
        string timeZoneId,
        SsTimePolicy policy,
        DateTime date) {
        // Noon of the given date picks both the UTC offset and the ephemeris instant, so the
        // sampling moment sits well away from the day's midnight edges.
        DateTime wall = SsSunClock.AsWallClock(date.Date.AddHours(12));
        double offsetHours = SsSunClock.UtcOffsetHours(timeZoneId, wall, policy);
        // Wall time minus the offset gives UTC. For example, 12:00 at an offset of +2 is 10:00
        // UTC.
        DateTime utc = DateTime.SpecifyKind(wall.AddHours(-offsetHours), DateTimeKind.Utc);

        SsSolarEphemeris.Solar solar = SsSolarEphemeris.Apparent(utc);
        double declination = solar.DeclinationDegrees * (Math.PI / 180.0);
        double eot = solar.EquationOfTimeMinutes;

        // Local apparent noon, in minutes after the day's civil midnight.
        double solarNoon = 720.0 - eot - (4.0 * longitude) + (60.0 * offsetHours);

        DateTime noonWall = WallClockAt(date, solarNoon);
        // The sun's centre 0.833° below the horizon counts as rising or setting, not 90° exactly.
        const double Zenith = 1.5853349194640092; // 90.833° in radians
        double latitudeRad = latitude * (Math.PI / 180.0);
        double cos = (Math.Cos(Zenith) / (Math.Cos(latitudeRad) * Math.Cos(declination)))
            - (Math.Tan(latitudeRad) * Math.Tan(declination));
        // The sun never reaches the rise/set zenith, which is polar night. Solar noon is still
        // reported.
        if (cos > 1.0) {
            return new SunTimes(null, noonWall, null);
        }

        // The sun never drops to the zenith, which is midnight sun. The day runs from this
        // midnight to the next.
        if (cos < -1.0) {
            return new SunTimes(date.Date, noonWall, date.Date.AddDays(1));
        }

        // The half-day hour angle converts at 4 minutes per degree. For example, 90° gives 360
        // minutes, so sunrise falls 6 h before noon.
        double omegaMinutes = Math.Acos(cos) * (180.0 / Math.PI) * 4.0;
        return new SunTimes(
            WallClockAt(date, solarNoon - omegaMinutes),
            noonWall,
            WallClockAt(date, solarNoon + omegaMinutes));
    }

    /// <summary>
    /// The wall-clock instant a number of minutes after the date's
    /// midnight.
    /// </summary>
    private static DateTime WallClockAt(DateTime date, double minutesFromMidnight) {
        // Minutes below 0 or past 1440 roll into the neighbouring date.
        return SsSunClock.AsWallClock(date.Date.AddMinutes(minutesFromMidnight));
    }

    /// <summary>
    /// The three instants of the apparent-time model.
    /// <see cref="Sunrise"/> and <see cref="Sunset"/> are both null when
    /// the sun never rises that day (polar night); under the midnight sun
    /// they are the date's midnight and the next day's midnight.
    /// </summary>
    public readonly record struct SunTimes(
        DateTime? Sunrise,
        DateTime SolarNoon,
        DateTime? Sunset);
}
