namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System;

using Models;

/// <summary>
/// Low-precision solar position for the computed schedule.
/// </summary>
public static class SsSolarEphemeris {
    /// <summary>
    /// Apparent solar position at an instant, under a low-precision
    /// solar-position model.
    /// </summary>
    /// <remarks>
    /// The chain of quantities:
    /// <list type="number">
    /// <item><description><b>T</b> - Julian centuries since the J2000.0
    /// epoch: <c>T = (JulianDay(utc) - 2451545.0) / 36525</c>;</description></item>
    /// <item><description><b>L0</b>, <b>M</b> - the geometric mean
    /// longitude and the mean anomaly, each a polynomial in <b>T</b>
    /// reduced to [0°, 360°);</description></item>
    /// <item><description><b>C</b> - the equation of the
    /// centre, <c>C = (1.914602 - 0.004817T - 0.000014T²) sin M
    /// + (0.019993 - 0.000101T) sin 2M + 0.000289 sin 3M</c>, in
    /// degrees;</description></item>
    /// <item><description><b>Ω</b>, <b>λ</b> - the longitude of the
    /// lunar node and the apparent longitude,
    /// <c>λ = L0 + C - 0.00569 - 0.00478 sin Ω</c>;</description></item>
    /// <item><description><b>ε</b> - the true obliquity of the ecliptic,
    /// see <see cref="Obliquity"/>;</description></item>
    /// <item><description><b>Sun declination</b> -
    /// <c>δ = asin(sin ε · sin λ)</c>, in degrees;</description></item>
    /// <item><description><b>Equation of Time</b> -
    /// <c>4 · degrees(y · sin 2L0 - 2e · sin M + 4e · y · sin M · cos 2L0 - 0.5y² · sin 4L0 - 1.25e² · sin 2M)</c>
    /// with <c>y = tan²(ε/2)</c> and <c>e</c> the orbital eccentricity,
    /// in minutes.</description></item>
    /// </list>
    /// </remarks>
    public static Solar Apparent(DateTime utc) {
        // Example: 2000-01-01 12:00 UTC gives JD 2451545.0, so T = 0.
        double T = JulianCenturies(utc);

        // L0 and M are reduced before conversion. Later terms only take sines and cosines of their
        // multiples, so the reduction just keeps the arguments small.
        double L0 = Rad(Norm360(280.46646 + 36000.76983 * T + 0.0003032 * T * T));
        double M = Rad(Norm360(357.52911 + 35999.05029 * T - 0.0001537 * T * T));
        double C = Rad((1.914602 - 0.004817 * T - 0.000014 * T * T) * Math.Sin(M)
            + (0.019993 - 0.000101 * T) * Math.Sin(2 * M)
            + 0.000289 * Math.Sin(3 * M));
        // Ω is left unreduced because it enters only through sin and cos.
        double omega = Rad(125.04 - 1934.136 * T);
        double lambda = L0 + C - Rad(0.00569) - Rad(0.00478) * Math.Sin(omega);

        double eps = Obliquity(T, omega);
        // The result is in radians and is converted to degrees on return.
        double declination = Math.Asin(Math.Sin(eps) * Math.Sin(lambda));

        double y = Math.Tan(eps / 2) * Math.Tan(eps / 2);
        double e = 0.016708634 - 0.000042037 * T - 0.0000001267 * T * T;
        double eot = y * Math.Sin(2 * L0) - 2 * e * Math.Sin(M)
            + 4 * e * y * Math.Sin(M) * Math.Cos(2 * L0)
            - 0.5 * y * y * Math.Sin(4 * L0)
            - 1.25 * e * e * Math.Sin(2 * M);

        // The EoT sum is an angle in radians. One degree of hour angle is four minutes of time,
        // hence Deg(eot) * 4.
        return new Solar(Deg(declination), Deg(eot) * 4.0);
    }

    /// <summary>
    /// True obliquity of the ecliptic, in radians.
    /// </summary>
    /// <remarks>
    /// The mean obliquity is <c>23° 26′ (21.448 - 46.815T - 0.00059T²
    /// + 0.001813T³)″</c>; the true obliquity adds
    /// <c>0.00256° cos Ω</c>, where Ω is the lunar node longitude.
    /// </remarks>
    /// <param name="t">The time in Julian centuries.</param>
    /// <param name="omega">The lunar node longitude, in radians.</param>
    /// <returns>The true obliquity of the ecliptic, in radians.</returns>
    private static double Obliquity(double t, double omega) {
        double mean = 21.448 - t * (46.815 + t * (0.00059 - t * 0.001813));
        // At T = 0, ignoring the cos Ω term: 23 + (26 + 21.448/60)/60 ≈ 23.4393°.
        return Rad(23.0 + (26.0 + mean / 60.0) / 60.0) + Rad(0.00256) * Math.Cos(omega);
    }

    /// <summary>
    /// The Julian Day of an instant:
    /// <c>JD := INT(365.25(Y' + 4716)) + INT(30.6001(M' + 1)) + D' + (Hrs +
    /// (Min + Sec/60)/60)/24 + B - 1524.5</c>, with, for M ≤ 2,
    /// <c>Y' := Y - 1, M' := M + 12</c> - else Y', M' untouched, and
    /// B = 2 - trunc(Y'/100) + trunc(trunc(Y'/100)/4).
    /// </summary>
    /// <param name="utc">The instant, in UTC.</param>
    /// <returns>The Julian Day at <paramref name="utc"/>, in days.</returns>
    public static double JulianDay(DateTime utc) {
        int year = utc.Year;
        int month = utc.Month;
        // Sub-second parts of the DateTime are not included.
        double day = utc.Day + ((utc.Hour + (utc.Minute + utc.Second / 60.0) / 60.0) / 24.0);
        if (month <= 2) {
            year -= 1;
            month += 12;
        }

        // Integer division truncates. For January 2000 the year becomes 1999, so b = 2 - 19 + 4 =
        // -13.
        int b = 2 - (year / 100) + (year / 100 / 4);
        // Example, 2000-01-01 12:00: year 1999, month 13, day 1.5 gives 2452653 + 428 + 1.5 - 13 -
        // 1524.5 = 2451545.0.
        return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
    }

    /// <summary>
    /// Julian centuries since the J2000.0 epoch,
    /// <c>(JD - 2451545) / 36525</c>.
    /// </summary>
    /// <param name="utc">The instant, in UTC.</param>
    /// <returns>The time in Julian centuries.</returns>
    private static double JulianCenturies(DateTime utc) {
        return (JulianDay(utc) - 2451545.0) / 36525.0;
    }

    /// <summary>
    /// Inverts <see cref="JulianDay"/>: a Julian Day back to the civil
    /// date and time.
    /// </summary>
    /// <remarks>
    /// <c>Z := INT(JD+0.5), F := JD+0.5-Z</c>; if <c>Z ≥ 2299161</c>,
    /// <c>a := INT((Z-1867216.25)/36524.25), A := Z+1+a-INT(a/4)</c>,
    /// else <c>A := Z</c>; then <c>B := A+1524</c>,
    /// <c>C := INT((B-122.1)/365.25)</c>, <c>D := INT(365.25 C)</c>,
    /// <c>E := INT((B-D)/30.6001)</c>, day <c>B-D-INT(30.6001 E)+F</c>;
    /// month <c>E-1</c> if <c>E &lt; 14</c>, else <c>E-13</c>;
    /// year <c>C-4716</c> when month <c>&gt; 2</c>, <c>C-4715</c> otherwise.
    /// </remarks>
    /// <param name="jd">A Julian Day.</param>
    /// <returns>The UTC instant, rounded to the nearest tick.</returns>
    public static DateTime FromJulianDay(double jd) {
        // Julian Days begin at noon, so adding 0.5 moves the day boundary to midnight. b3 is the
        // whole day count and b4 the fraction of the civil day.
        double b3 = Math.Floor(jd + 0.5);
        double b4 = jd + 0.5 - b3;
        double gregorian = b3;
        // From day 2299161 on, the Gregorian century correction applies.
        if (b3 >= 2299161.0) {
            double a = Math.Floor((b3 - 1867216.25) / 36524.25);
            gregorian = b3 + 1.0 + a - Math.Floor(a / 4.0);
        }

        double dPrime = gregorian + 1524.0;
        double y = Math.Floor((dPrime - 122.1) / 365.25);
        double e = Math.Floor(365.25 * y);
        double m = Math.Floor((dPrime - e) / 30.6001);
        double d = dPrime - e - Math.Floor(30.6001 * m) + b4;
        double month = m < 14.0 ? m - 1.0 : m - 13.0;
        double year = month > 2.0 ? y - 4716.0 : y - 4715.0;
        // seconds holds the whole day of the month; the remaining fraction becomes ticks.
        double seconds = Math.Floor(d);
        // A fraction that rounds up to a full day rolls over into the next date through AddTicks.
        long ticks = (long)Math.Round((d - seconds) * TimeSpan.TicksPerDay);
        // Example: 2451545.0 gives b4 = 0.5, month 1, year 2000, day 1, plus half a day of ticks,
        // which is 2000-01-01 12:00 UTC.
        return new DateTime((int)year, (int)month, (int)seconds, 0, 0, 0, DateTimeKind.Utc).AddTicks(ticks);
    }

    /// <summary>
    /// ΔT, the TT - UT difference used by <see cref="Instant"/>.
    /// </summary>
    /// <remarks>
    /// A quadratic forecast <c>ΔT = 62.92 + 0.32217A + 0.005589A²</c>
    /// with <c>A = Y - 2000</c>, the year clamped to 2005-2050.
    /// </remarks>
    /// <param name="year">The four-digit civil year of the instant.</param>
    /// <returns>ΔT, in seconds.</returns>
    public static double DeltaTSeconds(int year) {
        // Years outside 2005–2050 use the edge value. For example, 1990 gives A = 5 and ΔT ≈ 64.67
        // s; 2024 gives A = 24 and ΔT ≈ 73.87 s.
        double a = Math.Clamp(year, 2005, 2050) - 2000.0;
        return 62.92 + 0.32217 * a + 0.005589 * a * a;
    }

    /// <summary>
    /// Degrees to radians.
    /// </summary>
    private static double Rad(double deg) {
        return deg * Math.PI / 180.0;
    }

    /// <summary>
    /// Radians to degrees.
    /// </summary>
    private static double Deg(double rad) {
        return rad * 180.0 / Math.PI;
    }

    /// <summary>
    /// An angle reduced to [0°, 360°).
    /// </summary>
    /// <param name="deg">Any angle, in degrees.</param>
    /// <returns>The angle in [0°, 360°).</returns>
    private static double Norm360(double deg) {
        // C# % keeps the dividend's sign, so -30 % 360 is -30, which becomes 330.
        double r = deg % 360.0;
        return r < 0.0 ? r + 360.0 : r;
    }

    /// <summary>
    /// The periodic terms (amplitude, phase in degrees, rate in degrees
    /// per Julian century) that correct a season event's mean instant.
    /// </summary>
    private static readonly double[,] PeriodicTerms = new double[,]
    {
        { 485, 324.960, 1934.136 },
        { 203, 337.230, 32964.467 },
        { 199, 342.080, 20.186 },
        { 182, 27.850, 445267.112 },
        { 156, 73.140, 45036.886 },
        { 136, 171.520, 22518.443 },
        { 77, 222.540, 65928.934 },
        { 74, 296.720, 3034.906 },
        { 70, 243.580, 9037.513 },
        { 58, 119.810, 33718.147 },
        { 52, 297.170, 150.678 },
        { 50, 21.020, 2281.226 },
        { 45, 247.540, 29929.562 },
        { 44, 325.150, 31555.956 },
        { 29, 60.930, 4443.417 },
        { 18, 155.120, 67555.328 },
        { 17, 288.790, 4562.452 },
        { 16, 198.040, 62894.029 },
        { 14, 199.760, 31436.921 },
        { 12, 95.390, 14577.848 },
        { 12, 287.110, 31931.756 },
        { 12, 320.810, 34777.259 },
        { 9, 227.730, 1222.114 },
        { 8, 15.450, 16859.074 }
    };

    /// <summary>
    /// The declination and the Equation of Time of an instant.
    /// </summary>
    /// <param name="DeclinationDegrees">The declination, degrees,
    /// positive north.</param>
    /// <param name="EquationOfTimeMinutes">The Equation of Time, minutes
    /// of time.</param>
    public readonly record struct Solar(double DeclinationDegrees, double EquationOfTimeMinutes);

    /// <summary>
    /// The instant of a season event.
    /// </summary>
    /// <remarks>
    /// The mean instant from <see cref="MeanJde"/> is corrected by the
    /// <see cref="PeriodicTerms"/>, then shifted from TT to UT by
    /// <see cref="DeltaTSeconds"/>.
    /// </remarks>
    /// <param name="solarEvent">The event; its hemisphere is the
    /// caller's business, see
    /// <see cref="ParseEvent"/>.</param>
    /// <param name="year">The civil year.</param>
    /// <returns>The instant, UTC.</returns>
    public static DateTime Instant(SsSolarEvent solarEvent, int year) {
        double jde = MeanJde(solarEvent, year);
        double tt = (jde - 2451545.0) / 36525.0;
        double w = Rad(35999.373 * tt - 2.47);
        double dlam = 1 + 0.0334 * Math.Cos(w) + 0.0007 * Math.Cos(2 * w);

        double sum = 0;
        // Each row adds amplitude · cos(phase + rate · T), with T in Julian centuries; the sum is
        // in units of 0.00001 day.
        for (int i = 0; i < PeriodicTerms.GetLength(0); i += 1) {
            sum += PeriodicTerms[i, 0] * Math.Cos(Rad(PeriodicTerms[i, 1] + (PeriodicTerms[i, 2] * tt)));
        }

        // The periodic sum is divided by dlam; the result is still on the TT scale.
        double jdTt = jde + 0.00001 * sum / dlam;
        // Dividing ΔT by 86400 converts seconds to days, and subtracting it moves TT to UT.
        return FromJulianDay(jdTt - DeltaTSeconds(year) / 86400.0);
    }

    /// <summary>
    /// The mean JDE0 of a named event: a five-coefficient polynomial
    /// in millennia from 2000.
    /// </summary>
    private static double MeanJde(SsSolarEvent solarEvent, int year) {
        // Millennia from 2000, e.g. 2024 gives 0.024.
        double yearX = (year - 2000) / 1000.0;
        // Any value other than the first three, including DecemberSolstice, uses the last row.
        double[] constants = solarEvent switch {
            SsSolarEvent.MarchEquinox => new double[] { 2451623.80984, 365242.37404, 0.05169, -0.00411, -0.00057 },
            SsSolarEvent.JuneSolstice => new double[] { 2451716.56767, 365241.62603, 0.00325, 0.00888, -0.00030 },
            SsSolarEvent.SeptemberEquinox => new double[] { 2451810.21715, 365242.01767, -0.11575, 0.00337, 0.00078 },
            _ => new double[] { 2451900.05952, 365242.74049, -0.06223, -0.00823, 0.00032 },
        };
        return constants[0]
            + (constants[1] * yearX)
            + (constants[2] * yearX * yearX)
            + (constants[3] * yearX * yearX * yearX)
            + (constants[4] * yearX * yearX * yearX * yearX);
    }

    /// <summary>
    /// Resolves a schedule's stored event name.
    /// </summary>
    /// <remarks>
    /// The geometric names are hemisphere-free. The seasonal names are
    /// hemispherical and are resolved through the latitude's hemisphere.
    /// An unknown name yields null.
    /// </remarks>
    public static SsSolarEvent? ParseEvent(string name, double latitude) {
        // Latitude 0 counts as northern.
        bool southern = latitude < 0;
        // A null name becomes empty and yields null. Matching ignores case and surrounding
        // whitespace, so " June_Solstice " resolves.
        return (name ?? string.Empty).Trim().ToLowerInvariant() switch {
            "march_equinox" => SsSolarEvent.MarchEquinox,
            "june_solstice" => SsSolarEvent.JuneSolstice,
            "september_equinox" => SsSolarEvent.SeptemberEquinox,
            "december_solstice" => SsSolarEvent.DecemberSolstice,
            "vernal_equinox" or "spring_equinox" => southern ? SsSolarEvent.SeptemberEquinox : SsSolarEvent.MarchEquinox,
            "autumn_equinox" or "autumnal_equinox" or "fall_equinox" => southern ? SsSolarEvent.MarchEquinox : SsSolarEvent.SeptemberEquinox,
            "summer_solstice" => southern ? SsSolarEvent.DecemberSolstice : SsSolarEvent.JuneSolstice,
            "winter_solstice" => southern ? SsSolarEvent.JuneSolstice : SsSolarEvent.DecemberSolstice,
            _ => null,
        };
    }
}
