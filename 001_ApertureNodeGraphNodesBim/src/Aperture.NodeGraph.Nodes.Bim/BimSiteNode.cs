/*
 * Reads the BIM host's site location and reports it as seven output values. Execute resolves a
 * source from the optional ScenePath input, probes it, reads the site in the active document's
 * unit system, and compares the host's true north with the document's own north estimate. Every
 * failure path still returns a successful result through Unlocated, so downstream nodes always
 * receive the full set of ports with Located false and a readable Status.
 */
using Aperture.Bim;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Reads the model's <b>site</b> — latitude / longitude, the project time zone, and true north — from the BIM host.
///
/// <para><b>What the ports mean.</b> <c>Located</c> distinguishes "coordinates are zero" from a real site;
/// <c>NorthAgrees</c> compares the host's true north against the document's own north estimate.</para>
/// </summary>
[NodeComponent(Category = "BIM", Subcategory = "Source",
     Description = "Reads latitude, longitude, time zone and true north from the BIM host.")]
public sealed class BimSiteNode : INode, IAlwaysDirtyNode
{
    public string NodeTypeId => "bim.site.location";
    public string DisplayName => "BIM Site";

    /// <summary>
    /// Returns early at each stage: host unavailable, read failure, missing site, then zero
    /// coordinates.
    /// </summary>
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // A missing or null ScenePath becomes "" so the resolver always gets a non-null string.
        IBimSource source = BimSourceResolver.Resolve(ctx.Get<string>("ScenePath", "") ?? "");
        if (!source.Probe().Available) return Unlocated("No BIM host is running.");

        BimSiteInfo? site;
        try
        {
            // With no active document the read falls back to meters.
            var units = Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Meters;
            site = source.ReadSite(new BimReadOptions { TargetUnits = units }, ctx.CancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown above, so only other exceptions turn into a status message.
            return Unlocated($"Could not read site: {ex.Message}");
        }

        if (site == null) return Unlocated("The model carries no site information.");
        if (!site.HasCoordinates) return Unlocated("The model is not geo-located (0°, 0°). Set its location in the host.");

        // The document's own north estimate, as a comparison to the host's — a disagreement is reported, never
        // auto-resolved.
        string? disagreement = BimModelNorth.Disagreement(site.TrueNorthDegrees, BimModelNorth.FromDocument(Rhino.RhinoDoc.ActiveDoc));
        // Coordinates print with up to four decimals, so a latitude of 12.345678 shows as
        // "12.3457°"; the time zone is appended only when present.
        string tz = string.IsNullOrWhiteSpace(site.TimeZoneId) ? $"{site.Latitude:0.####}°, {site.Longitude:0.####}°" : $"{site.Latitude:0.####}°, {site.Longitude:0.####}° · {site.TimeZoneId}";

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Latitude"]    = site.Latitude,
            ["Longitude"]   = site.Longitude,
            ["TimeZoneId"]  = site.TimeZoneId,
            ["TrueNorth"]   = site.TrueNorthDegrees,
            ["Located"]     = true,
            ["NorthAgrees"] = disagreement == null,
            ["Status"]      = disagreement == null ? tz : $"{tz} · ⚠ {disagreement}",
        });
    }

    /// <summary>
    /// Zeros and NorthAgrees true keep downstream nodes from seeing a false north warning when no
    /// site exists.
    /// </summary>
    private static NodeResult Unlocated(string status) => NodeResult.Ok(new Dictionary<string, object?>
    {
        ["Latitude"] = 0.0,
        ["Longitude"] = 0.0,
        ["TimeZoneId"] = "",
        ["TrueNorth"] = 0.0,
        ["Located"] = false,
        ["NorthAgrees"] = true,
        ["Status"] = status,
    });

    /// <summary>
    /// Both inputs are optional and default to null.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = [
        new("ScenePath", "Text", IsOptional: true, Default: null),
        new("Stamp", "Text", IsOptional: true, Default: null)
    ];
    public IReadOnlyList<PortDefinition> Outputs { get; } = [
        new("Latitude", "Number"),
        new("Longitude", "Number"),
        new("TimeZoneId", "Text"),
        new("TrueNorth", "Number"),
        new("Located", "Boolean"),
        new("NorthAgrees", "Boolean"),
        new("Status", "Text"),
    ];
}
