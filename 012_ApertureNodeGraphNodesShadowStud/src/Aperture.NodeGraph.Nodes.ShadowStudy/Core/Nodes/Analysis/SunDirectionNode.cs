/*
 * Produces the sun direction, altitude and azimuth for a location and wall-clock time. It does
 * this by briefly reconfiguring the active Rhino document's sun, reading it, and putting back
 * every field it changed. Execute builds a memo key from the inputs and the document's planar
 * model north, and returns the cached result when the key matches. Otherwise it runs Borrow inside
 * SsModelNorth.Preserve.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Analysis;

/// <summary>Computes a sun direction vector from (Location, DateTime). Use for geometric shadow analysis.</summary>
[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Analysis",
    Description = "Computes sun direction vector from location and time. Use for geometric shadow analysis.")]
public sealed class SunDirectionNode : INode, IDependsOnSideEffect, IAlwaysDirtyNode, IDocEventTriggeredNode
{
    public DocEventKinds DocTriggerEvents => DocEventKinds.ModelNorth;
    /// <summary>
    /// The signature is the planar north formatted by NorthKey, so a north of (0, 1) gives
    /// "0.000000,1.000000". Components that differ only beyond six decimals produce the same
    /// signature.
    /// </summary>
    public string ComputeDocSignature(object? doc) =>
        NorthKey(SsModelNorth.PlanarDirection(doc as RhinoDoc));
    private static string NorthKey(Vector3d n) => $"{n.X:F6},{n.Y:F6}";
    public IReadOnlyCollection<string> SideEffectDependencies { get; } = new[] { "ss.sun-position" };

    public string NodeTypeId => "shadow.analysis.sun-direction";
    public string DisplayName => "Sun Direction";

    /// <summary>
    /// Execute reads these ports by name, so renaming a port means renaming the matching ctx.Get
    /// call.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Location", "SsLocation"),
        new PortDefinition("DateTime", "String")
    };

    /// <summary>
    /// Borrow fills its result dictionaries with exactly these three keys.
    /// </summary>
    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Direction", "Vector3d"),
        new PortDefinition("Altitude", "Number"),
        new PortDefinition("Azimuth", "Number")
    };

    // Last-computed result keyed by the inputs that determine it.
    private string? _memoKey;
    /// <summary>
    /// Only successful results are stored here.
    /// </summary>
    private NodeResult? _memo;

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // The DateTime input is a wall-clock string; when it cannot be parsed the current time is used.
        var location = ctx.Get<SsLocation?>("Location", null);
        var when = ctx.Get("DateTime", "");
        if (location is null)
            return NodeResult.Fail("Location input required.");
        // An empty or unparseable DateTime string falls back to the current time, and that time
        // also feeds the memo key.
        var localWhen = SsSunClock.TryParseWallClock(when, out var wall)
            ? wall
            : SsSunClock.AsWallClock(DateTime.Now);

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
            return NodeResult.Fail("No active Rhino document.");
        var sun = doc.Lights.Sun;

        // The key includes the planar model north so a north change invalidates the cached result.
        var planarNorth = SsModelNorth.PlanarDirection(doc);
        // Latitude and longitude use round-trip formatting and the time uses the O format, so any
        // change in those values yields a new key.
        var memoKey =
            $"{location.Latitude:R}|{location.Longitude:R}|{location.TimeZoneId}|{location.TimePolicy}|{localWhen:O}|{NorthKey(planarNorth)}";
        if (_memo is not null && _memoKey == memoKey)
            return _memo;

        var result = NodeResult.Ok(new Dictionary<string, object?>());
        // result starts as an empty success and is replaced by Borrow's result inside the
        // callback.
        SsModelNorth.Preserve(doc, () => result = Borrow(sun, location, localWhen, planarNorth));
        if (result.Success)
        {
            _memoKey = memoKey;
            _memo = result;
        }
        return result;
    }

    /// <summary>Temporarily sets up the document sun for the given location and time, reads it,
    /// and restores every field it changed.</summary>
    private static NodeResult Borrow(
        Rhino.Render.Sun sun,
        SsLocation location,
        DateTime localWhen,
        Vector3d planarNorth)
    {
        // Each sun field that Borrow writes is saved here, so the finally block can restore it
        // even when a setter or read throws.
        var wasEnabled = sun.Enabled;
        var wasManual = sun.ManualControlOn;
        var tz = sun.TimeZone;
        var dst = sun.DaylightSavingOn;
        var dstMin = sun.DaylightSavingMinutes;
        var solarLocal = sun.GetDateTime(DateTimeKind.Local);
        var lat = sun.Latitude;
        var lon = sun.Longitude;
        try
        {
            sun.Enabled = true;
            sun.ManualControlOn = false;
            // The plan supplies the time zone, daylight-saving and local time values assigned
            // below.
            var setting = SsSunControl.PlanFor(location, localWhen);
            sun.TimeZone = setting.TimeZoneHours;
            sun.DaylightSavingOn = setting.DaylightSavingOn;
            sun.DaylightSavingMinutes = setting.DaylightSavingMinutes;
            sun.SetDateTime(setting.LocalDateTime, DateTimeKind.Local);
            sun.Latitude = location.Latitude;
            sun.Longitude = location.Longitude;
            var alt = sun.Altitude;
            var az = sun.Azimuth;
            // With the sun at or below the horizon the direction is Vector3d.Zero. The result is
            // still a success that carries the real altitude and azimuth, so it is memoized like
            // any other.
            if (alt <= 0)
                return NodeResult.Ok(new Dictionary<string, object?>
                {
                    ["Direction"] = Vector3d.Zero, ["Altitude"] = alt, ["Azimuth"] = az
                });

            // The shadow direction is taken against the planar model north.
            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["Direction"] = SsModelNorth.ShadowDirection(az, alt, planarNorth),
                ["Altitude"] = alt,
                ["Azimuth"] = az
            });
        }
        finally
        {
            // Restores the saved values on both return paths and on exceptions, setting Enabled
            // last.
            sun.Latitude = lat;
            sun.Longitude = lon;
            sun.SetDateTime(solarLocal, DateTimeKind.Local);
            sun.TimeZone = tz;
            sun.DaylightSavingMinutes = dstMin;
            sun.DaylightSavingOn = dst;
            sun.ManualControlOn = wasManual;
            sun.Enabled = wasEnabled;
        }
    }
}
