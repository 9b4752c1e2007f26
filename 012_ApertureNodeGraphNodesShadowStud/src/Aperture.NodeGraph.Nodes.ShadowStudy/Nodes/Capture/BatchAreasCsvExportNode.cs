/*
 * Writes one CSV of the shadow-areas table across all scheduled times. SsAreasCsvWriter builds the
 * rows from the baked stack, location and times, rather than from an upstream areas record.
 * Execute checks the capture gate, reads and validates the inputs and resolves an output folder.
 * It then hands everything to WriteForTimes and feeds the writer's progress callback into
 * NodeProgressState. The cancel flag is read only after the writer returns, so a cancelled run
 * still reports its path, with the state and summary marked as cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;

[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Capture",
    RequiredEntitlement = "shadow-study",
    Description = "Batch-export shadow areas as CSV — the areas table per schedule time, one file.")]
public sealed class BatchAreasCsvExportNode : IManualTriggerNode
{
    public string NodeTypeId => "shadow.capture.areas-csv-batch";
    public string DisplayName => "SS Batch Export Areas CSV";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Trigger", "Boolean", false, true),
        new PortDefinition("Stack", "SsBakedStack"),
        new PortDefinition("Location", "SsLocation"),
        new PortDefinition("Times", "DateTime", IsList: true),
        new PortDefinition("SelectedTime", "String", false, true),
        new PortDefinition("Settings", "OutputSettings", false, true),
        new PortDefinition("FileName", "Text", false, true, Default: "shadow-areas-batch.csv"),
        new PortDefinition("IncludeHorizontal", "Boolean", false, true, Default: true),
        new PortDefinition("IncludeVertical", "Boolean", false, true, Default: true),
        new PortDefinition("IncludeAngled", "Boolean", false, true, Default: true),
        new PortDefinition("MinRegionPercent", "Number", false, true, Default: 0.0),
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new PortDefinition("OutputPath", "Text", false, false),
        new PortDefinition("TimeCount", "Integer", false, false),
        new PortDefinition("Summary", "Text", false, false)
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // A non-null result from the gate is returned as-is, before any input is read or progress
        // begins.
        NodeResult? gate =
            SsCaptureGate.CheckLicenseAndLock(ctx, "batch export areas", "export");
        if (gate is not null) return gate;

        var stack = ctx.Get<SsBakedStack>("Stack");
        var location = ctx.Get<SsLocation>("Location");
        var settings = ctx.Get<OutputSettings>("Settings");
        var fileName = ctx.Get<string>("FileName", "shadow-areas-batch.csv");

        // Both checks return before NodeProgressState.Begin, so no matching End call is needed on
        // these paths.
        if (stack is null) return NodeResult.Fail("Stack input is required.");
        if (location is null) return NodeResult.Fail("Location input is required.");

        var dateTimes = new List<DateTime>();
        // Times may arrive as a List<object> or a List<DateTime>; the second is boxed so one loop
        // handles both. Items that are neither a DateTime nor a string DateTime.TryParse accepts
        // are dropped silently, so a list holding a DateTime, an unparseable string and a number
        // yields one timestamp.
        var timesRaw = ctx.Get<List<object>>("Times") is { } tlObj ? tlObj :
                       ctx.Get<List<DateTime>>("Times") is { } tlDt
                           ? tlDt.Cast<object>().ToList()
                           : null;
        if (timesRaw is not null)
        {
            foreach (var item in timesRaw)
            {
                if (item is DateTime dt) dateTimes.Add(dt);
                else if (item is string ts && DateTime.TryParse(ts, out var parsed))
                    dateTimes.Add(parsed);
            }
        }

        // A missing list, or one where every entry was dropped, fails here instead of producing an
        // empty file.
        if (dateTimes.Count == 0)
            return NodeResult.Fail("No timestamps in schedule.");

        var doc = RhinoDoc.ActiveDoc
            ?? throw new InvalidOperationException("No active Rhino document.");

        // Folder precedence is a non-empty settings folder, then the saved document's directory,
        // then the temp folder; an unsaved document has an empty Path and lands in temp.
        var folder = settings?.Folder;
        if (string.IsNullOrEmpty(folder))
            folder = string.IsNullOrEmpty(doc.Path)
                ? Path.GetTempPath()
                : Path.GetDirectoryName(doc.Path) ?? Path.GetTempPath();

        bool overwrite = settings?.Overwrite ?? true;

        // The percent input is converted to an absolute area threshold before the writer sees it;
        // the three include flags default to true when unwired.
        double minRegionAreaM2 = SsShadowV2.ResolveMinRegionAreaM2(ctx.Get<double>("MinRegionPercent", 0.0));
        bool includeH = ctx.Get<bool>("IncludeHorizontal", true);
        bool includeV = ctx.Get<bool>("IncludeVertical", true);
        bool includeA = ctx.Get<bool>("IncludeAngled", true);

        DateTime? whenTime = null;
        var selTimeStr = ctx.Get<string>("SelectedTime", "");
        // SelectedTime is optional; when it parses it goes to the writer as restoreTime, otherwise
        // null is passed.
        if (!string.IsNullOrWhiteSpace(selTimeStr) && DateTime.TryParse(selTimeStr, out var selT))
            whenTime = selT;

        // Begin is sized to the number of timestamps, and the writer's callback passes its
        // completed count straight to Advance.
        NodeProgressState.Begin(dateTimes.Count, isBatch: true, verb: "Exporting");

        string path;
        try
        {
            path = SsAreasCsvWriter.WriteForTimes(
                stack, location, dateTimes, folder, fileName, overwrite,
                minRegionAreaM2, includeH, includeV, includeA,
                progress: (done, _) => NodeProgressState.Advance(done),
                restoreTime: whenTime,
                profile: ctx.Profile);
        }
        catch (Exception ex)
        {
            // Any exception from the writer ends progress as an error and becomes a failed result
            // carrying its message.
            NodeProgressState.End("error");
            return NodeResult.Fail($"Batch CSV export failed: {ex.Message}");
        }

        // TimeCount reports the requested timestamps, not how many were written before a cancel.
        bool cancelled = CancelSignal.Requested;
        NodeProgressState.SetResultPath(path);
        NodeProgressState.End(cancelled ? "cancelled" : "success");

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["OutputPath"] = path,
            ["TimeCount"]  = dateTimes.Count,
            ["Summary"]    = cancelled
                ? "cancelled — partial file → " + Path.GetFileName(path)
                : $"{dateTimes.Count} time(s) → {Path.GetFileName(path)}",
        });
    }
}
