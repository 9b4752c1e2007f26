// Stand-in for RhinoCommon (Rhino 8): the document's sun and skylight (doc.Lights). Not the real library.
// The sun works out its position as Rhino does when it is not under manual control: from the observer's latitude and
// longitude and the local date and time, read through the time zone and daylight saving (NOAA's solar position
// equations, no refraction). Azimuth is in degrees from north, increasing eastwards; altitude in degrees above the
// horizon.
using Rhino.Render;

namespace Rhino
{
    public sealed partial class RhinoDoc
    {
        public DocObjects.Tables.LightTable Lights { get; } = new();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class LightTable
    {
        internal LightTable() { }
        public Sun Sun { get; } = new();
        public Skylight Skylight { get; } = new();
    }
}

namespace Rhino.Render
{
    public sealed class Skylight
    {
        public bool Enabled { get; set; }
    }

    public sealed class Sun
    {
        private DateTime _local = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
        private double _manualAltitude, _manualAzimuth;

        public bool Enabled { get; set; }
        public bool ManualControlOn { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>Hours ahead of UTC.</summary>
        public double TimeZone { get; set; }
        public bool DaylightSavingOn { get; set; }
        public int DaylightSavingMinutes { get; set; } = 60;

        /// <summary>Degrees above the horizon; setting it puts the sun under manual control.</summary>
        public double Altitude
        {
            get => ManualControlOn ? _manualAltitude : Position().Altitude;
            set { _manualAzimuth = Azimuth; _manualAltitude = value; ManualControlOn = true; }
        }

        /// <summary>Degrees from north, increasing eastwards; setting it puts the sun under manual control.</summary>
        public double Azimuth
        {
            get => ManualControlOn ? _manualAzimuth : Position().Azimuth;
            set { _manualAltitude = Altitude; _manualAzimuth = value; ManualControlOn = true; }
        }

        private TimeSpan Offset => TimeSpan.FromHours(TimeZone) + TimeSpan.FromMinutes(DaylightSavingOn ? DaylightSavingMinutes : 0);

        public DateTime GetDateTime(DateTimeKind kind) =>
            kind == DateTimeKind.Utc ? DateTime.SpecifyKind(_local - Offset, DateTimeKind.Utc) : DateTime.SpecifyKind(_local, kind);

        public void SetDateTime(DateTime time, DateTimeKind kind) =>
            _local = DateTime.SpecifyKind(kind == DateTimeKind.Utc ? time + Offset : time, DateTimeKind.Unspecified);

        private (double Altitude, double Azimuth) Position()
        {
            const double d = Math.PI / 180;
            var utc = GetDateTime(DateTimeKind.Utc);
            double t = (utc.ToOADate() + 2415018.5 - 2451545.0) / 36525.0; // Julian centuries since J2000
            double l0 = (280.46646 + t * (36000.76983 + t * 0.0003032)) % 360;
            double m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double e = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
            double c = Math.Sin(m * d) * (1.914602 - t * (0.004817 + 0.000014 * t))
                       + Math.Sin(2 * m * d) * (0.019993 - 0.000101 * t) + Math.Sin(3 * m * d) * 0.000289;
            double omega = 125.04 - 1934.136 * t;
            double lambda = l0 + c - 0.00569 - 0.00478 * Math.Sin(omega * d);
            double eps = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60 + 0.00256 * Math.Cos(omega * d);
            double decl = Math.Asin(Math.Sin(eps * d) * Math.Sin(lambda * d));
            double y = Math.Pow(Math.Tan(eps * d / 2), 2);
            double eqTime = 4 / d * (y * Math.Sin(2 * l0 * d) - 2 * e * Math.Sin(m * d) + 4 * e * y * Math.Sin(m * d) * Math.Cos(2 * l0 * d)
                                     - 0.5 * y * y * Math.Sin(4 * l0 * d) - 1.25 * e * e * Math.Sin(2 * m * d));
            double trueSolarMinutes = utc.TimeOfDay.TotalMinutes + eqTime + 4 * Longitude;
            double hourAngle = (trueSolarMinutes / 4 - 180) * d;
            double lat = Latitude * d;
            double altitude = Math.Asin(Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle));
            double azimuth = Math.Atan2(Math.Sin(hourAngle), Math.Cos(hourAngle) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)) / d + 180;
            return (altitude / d, (azimuth % 360 + 360) % 360);
        }
    }
}
