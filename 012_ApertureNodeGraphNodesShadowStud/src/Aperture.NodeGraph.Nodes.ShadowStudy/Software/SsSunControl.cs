using System;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Points the document's sun at the project location. The sun is set to a
/// wall-clock instant in <see cref="SsLocation.TimeZoneId"/>
/// (<see cref="SsSunClock"/>): the daylight saving flag is cleared and the
/// offset rides in the time zone itself.
/// </summary>
public static class SsSunControl
{
    /// <summary>The last write: document serial number, latitude, longitude and the setting applied.</summary>
    private static (uint DocId, double Latitude, double Longitude, SsSunSetting Setting)? _lastApplied;

    /// <summary>
    /// The setting the current model wants: the location's zone read at the
    /// brief's own wall-clock instant, under the location's time policy.
    /// </summary>
    public static SsSunSetting PlanFor(SsLocation loc, DateTime wallClock)
    {
        var offset = SsSunClock.UtcOffsetHours(loc?.TimeZoneId, wallClock, loc?.TimePolicy ?? SsTimePolicy.LocalWithDst);
        var save = 0;
        var clock = SsSunClock.ForRhinoSun(wallClock);
        return new SsSunSetting(offset, false, save, clock);
    }

    /// <summary>
    /// True when the sun is off, under manual control, the skylight is on, or the
    /// document's setting differs from the desired one.
    /// </summary>
    public static bool NeedsApply(SsSunSetting desired, SsSunSetting onDoc, bool enabled, bool manualControl, bool skylightEnabled)
    {
        return !enabled || manualControl || skylightEnabled || !onDoc.Equals(desired);
    }

    public static void ApplySunForLocation(SsLocation loc, DateTime? localTime = null)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || loc == null) return;
        var sun = doc.Lights.Sun;
        var wall = SsSunClock.AsWallClock(localTime ?? sun.GetDateTime(DateTimeKind.Local));
        var desired = PlanFor(loc, wall);
        // Already everything we'd write -> leave the sun alone.
        var existing = new SsSunSetting(sun.TimeZone, sun.DaylightSavingOn, sun.DaylightSavingMinutes,
            sun.GetDateTime(DateTimeKind.Local));
        if (_lastApplied.HasValue && _lastApplied.Value.DocId == doc.RuntimeSerialNumber
            && _lastApplied.Value.Latitude == loc.Latitude && _lastApplied.Value.Longitude == loc.Longitude
            && _lastApplied.Value.Setting.Equals(desired)
            && !NeedsApply(desired, existing, sun.Enabled, sun.ManualControlOn, doc.Lights.Skylight.Enabled))
            return;
        SsModelNorth.Preserve(doc, () =>
        {
            sun.Enabled = true; sun.ManualControlOn = false; doc.Lights.Skylight.Enabled = false;
            sun.TimeZone = desired.TimeZoneHours;
            sun.DaylightSavingOn = desired.DaylightSavingOn;
            sun.DaylightSavingMinutes = desired.DaylightSavingMinutes;
            sun.SetDateTime(desired.LocalDateTime, DateTimeKind.Local);
            sun.Latitude = loc.Latitude; sun.Longitude = loc.Longitude;
        });
        _lastApplied = (doc.RuntimeSerialNumber, loc.Latitude, loc.Longitude, desired);
        doc.Views.Redraw();
    }

    /// <summary>
    /// The direction derived from the sun's azimuth and altitude against the
    /// document's planar north (<see cref="SsModelNorth"/>). Zero when the sun
    /// is at or below the horizon.
    /// </summary>
    public static Vector3d GetSunDirection(RhinoDoc doc)
    {
        if (doc == null) return Vector3d.Zero;
        var sun = doc.Lights.Sun;
        var alt = sun.Altitude;
        if (alt <= 0) return Vector3d.Zero;
        return SsModelNorth.ShadowDirection(sun.Azimuth, alt, SsModelNorth.PlanarDirection(doc));
    }
}
