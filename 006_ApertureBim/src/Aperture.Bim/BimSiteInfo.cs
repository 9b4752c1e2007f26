using Rhino.Geometry;
using System;

namespace Aperture.Bim;

/// <summary>
/// Survey metadata that has to land on the Rhino side: location and true north.
/// </summary>
public sealed record BimSiteInfo(double Latitude, double Longitude, string TimeZoneId,
                                  double TrueNorthDegrees, Point3d BasePoint)
{
    public bool HasCoordinates => Math.Abs(Latitude) > 1e-6 || Math.Abs(Longitude) > 1e-6;
}
