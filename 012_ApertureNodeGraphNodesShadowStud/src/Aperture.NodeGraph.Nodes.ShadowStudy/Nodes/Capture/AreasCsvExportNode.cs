using System;
using System.Collections.Generic;
using System.IO;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;

/// <summary>
/// Writes one areas record to a CSV without recomputing it. Times, Stack, Location and
/// MinRegionPercent are declared but not read here.
/// </summary>
[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Capture",
    RequiredEntitlement = "shadow-study",
    Description = "Export the current shadow-areas table as CSV — same rows, same order.")]
public sealed class AreasCsvExportNode : IManualTriggerNode
{
    public string NodeTypeId => "shadow.capture.areas-csv";
    public string DisplayName => "SS Export Areas CSV";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Trigger", "Boolean", false, true),

        // Upstream Areas input — wired by the canvas executor to the AreasNode's Areas output.
        // When null, falls back to SsAreasExportHub.Latest.
        new PortDefinition("Areas", "SsShadowAreas", false, true),

        // Optional scalar: the WHEN context. Not used to recompute the table — it stamps the
        // 'When' column of every single-timestamp row (the table itself holds every time row
        // already, when one came off the AreasNode).
        new PortDefinition("Time", "String", false, true),

        // Optional output settings — folder + overwrite toggle. Falls back to sensible
        // defaults (model folder, overwrite=true) when not wired.
        new PortDefinition("Settings", "OutputSettings", false, true),

        // Optional file name (no folder). Falls back to "shadow-areas.csv".
        new PortDefinition("FileName", "Text", false, true, Default: "shadow-areas.csv"),

        // Pass-through for provenance — the WHAT (baked stack) and WHERE (location) of the
        // sky targeting.
        new PortDefinition("Stack", "SsBakedStack", false, true),
        new PortDefinition("Location", "SsLocation", false, true),

        new PortDefinition("Times", "DateTime", IsList: true, IsOptional: true),
        new PortDefinition("MinRegionPercent", "Number", false, true, Default: 0.0),
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new PortDefinition("OutputPath", "Text", false, false),
        new PortDefinition("RowCount", "Integer", false, false),
        new PortDefinition("Summary", "Text", false, false)
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // The gate returns before progress begins, so a refused run never opens a progress state.
        NodeResult? gate =
            SsCaptureGate.CheckLicenseAndLock(ctx, "export areas", "export");
        if (gate is not null) return gate;

        NodeProgressState.Begin(1, isBatch: false, verb: "Exporting");

        // Upstream Areas (record per time) wins; else the last record from the AreasNode.
        SsShadowAreas? areas =
            ctx.Get<SsShadowAreas>("Areas") ?? SsAreasExportHub.Latest;
        // A wired Areas input wins over the hub's last record. A record with no caster layers is
        // treated as nothing to export.
        if (areas is null || areas.ByCasterLayer.Count == 0)
        {
            NodeProgressState.End("error");
            return NodeResult.Fail(
                "No areas to export — run a solve with at least one analyzed layer first.");
        }

        var doc = RhinoDoc.ActiveDoc
            ?? throw new InvalidOperationException("No active Rhino document.");

        // Area units → square meters.
        double unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        // Area scales with the square of length. For a millimetre model, unitScale is 0.001 and
        // areaScale is 0.000001, so 2,500,000 mm² becomes 2.5 m².
        double areaScale = unitScale * unitScale;

        // Optional WHEN context; the rows already carry each time, so this only stamps an
        // un-timed record's rows.
        DateTime? whenTime = null;
        var timeStr = ctx.Get<string>("Time", "");
        // A blank or unparseable Time leaves whenTime null instead of failing the export. Parsing
        // uses the current culture.
        if (!string.IsNullOrWhiteSpace(timeStr) && DateTime.TryParse(timeStr, out var t))
            whenTime = t;

        // Settings — folder + overwrite. Falls back to defaults when not wired.
        var settings = ctx.Get<OutputSettings>("Settings");
        var fileName = ctx.Get<string>("FileName", "shadow-areas.csv");

        string folder;
        // Folder precedence is a non-empty Settings.Folder, then the saved document's folder, then
        // the temp folder for an unsaved document.
        if (settings?.Folder is { Length: > 0 })
            folder = settings.Folder;
        else if (!string.IsNullOrEmpty(doc.Path))
            folder = Path.GetDirectoryName(doc.Path) ?? Path.GetTempPath();
        else
            folder = Path.GetTempPath();

        bool overwrite = settings?.Overwrite ?? true;

        string path;
        int rowCount;
        try
        {
            // Rows are counted before writing. If either call throws, nothing is returned except
            // the failure message.
            rowCount = SsAreasTableRows.Flatten(areas).Count;
            path = SsAreasCsvWriter.WriteTable(areas, whenTime, areaScale, folder, fileName, overwrite);
        }
        catch (Exception ex)
        {
            NodeProgressState.End("error");
            return NodeResult.Fail($"CSV export failed: {ex.Message}");
        }

        // The result path is set before End, so the finished progress state carries the file.
        NodeProgressState.SetResultPath(path);
        NodeProgressState.End("success");

        // Example Summary: "3 region(s) → shadow-areas.csv".
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["OutputPath"] = path,
            ["RowCount"]   = rowCount,
            ["Summary"]    = $"{rowCount} region(s) → {Path.GetFileName(path)}",
        });
    }
}
