/*
 * Runs the capture pipeline once per scheduled timestamp, collects the produced file paths, then
 * writes a single areas CSV for the whole batch. The synchronous Execute blocks on ExecuteAsync,
 * which checks mode and licence, validates inputs and loops over the timestamps. Each frame is
 * marshalled to the Rhino UI thread, where the sun is set for that time before SsCaptureEngine
 * renders. A failure on one frame is recorded and the loop moves on. Progress, the final state and
 * the Success output are all decided after the loop, from the cancel flag, the error count and how
 * many paths were gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.Telemetry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;

[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Capture",
    RequiredEntitlement = "shadow-study",
    Description = "Batch shadow-study capture — runs the full pipeline for every scheduled timestamp.")]
public sealed class BatchCaptureNode : IManualTriggerNode
{
    public string NodeTypeId => "shadow.capture.batch";
    public string DisplayName => "SS Batch Capture";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Stack", "SsBakedStack"),
        new PortDefinition("Settings", "OutputSettings"),
        new PortDefinition("Times", "DateTime", IsList: true),
        new PortDefinition("Location", "SsLocation", false, true),
        new PortDefinition("Tags", "SsTagLayout", false, true),
        new PortDefinition("Frame", "SsExportFrame", false, true),
        new PortDefinition("Resume", "Boolean", false, true),
        new PortDefinition("IncludeAreas", "Boolean", false, true, Default: false),
        new PortDefinition("Mode", "Text", false, true),  // "active" or "passive"
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new PortDefinition("OutputPaths", "String", true),
        new PortDefinition("Count", "Number"),
        new PortDefinition("Success", "Boolean"),
        new PortDefinition("Progress", "Number"),  // final progress fraction (0.0–1.0)
    ];

    /// <summary>
    /// The context's own cancellation token is passed through, so it reaches each frame's UI-thread
    /// invocation.
    /// </summary>
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Engine entry point is synchronous (the IManualTriggerNode contract), so block on the
        // async work. Avoids duplicating the whole batch loop.
        return ExecuteAsync(ctx, ctx.CancellationToken).GetAwaiter().GetResult();
    }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionContext ctx,
        CancellationToken ct = default)
    {
        // Passive mode → consume the export signal as a no-op.
        if (!SsCaptureGate.IsActiveMode(ctx, nodeIsGeometric: true))
        {
            // Passive mode still returns Ok, with no paths, Success false and Progress 1.0, and
            // never reaches the licence gate.
            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["OutputPaths"] = new List<string>(),
                ["Count"]       = 0.0,
                ["Success"]     = false,
                ["Progress"]    = 1.0,
            });
        }

        NodeResult? gate =
            SsCaptureGate.CheckLicenseAndLock(ctx, "run a capture", "capture");
        if (gate is not null) return gate;

        // Stack and Settings are required. Location, Tags and Frame may be null; a missing
        // Location means no per-frame sun sync and no areas CSV.
        var stack = ctx.Get<SsBakedStack?>("Stack");
        var settings = ctx.Get<OutputSettings?>("Settings");

        var location = ctx.Get<SsLocation?>("Location");
        var tagLayout = ctx.Get<SsTagLayout?>("Tags");
        var tagFrame = ctx.Get<SsExportFrame?>("Frame");
        bool resume = ctx.Get<bool>("Resume", false);
        bool includeAreas = ctx.Get<bool>("IncludeAreas", false);

        if (stack is null)
            return NodeResult.Fail("Stack input is required.");
        if (settings is null)
            return NodeResult.Fail("Settings input is required.");
        // A stack with no source layers is rejected before any timestamp parsing.
        if (stack.Source.Layers.Count == 0)
            return NodeResult.Fail("Stack has no layers.");

        var dateTimes = new List<DateTime>();

        // Accept either a List<object> (DateTimes or raw strings) or a List<DateTime>; either
        // way, final state is a concrete List<DateTime>.
        var timesRaw = ctx.Get<List<object>>("Times") is { } tlObj ? tlObj :
                       ctx.Get<List<DateTime>>("Times") is { } tlDt
                           ? tlDt.Cast<object>().ToList()
                           : null;
        // Items that are not DateTime values or parseable strings are skipped, so the batch size
        // is the count of usable entries, not of the raw list.
        if (timesRaw is not null)
        {
            foreach (var item in timesRaw)
            {
                if (item is DateTime dt)
                    dateTimes.Add(dt);
                else if (item is string ts && DateTime.TryParse(ts, out var parsed))
                    dateTimes.Add(parsed);
            }
        }

        if (dateTimes.Count == 0)
            return NodeResult.Fail("No timestamps in schedule.");

        var outputPaths = new List<string>();
        Exception? firstError = null;
        bool cancelled = false;
        NodeProgressState.Begin(dateTimes.Count, isBatch: true, verb: "Capturing");

        // Cancellation is checked at the top of each iteration, so it takes effect between frames.
        for (int i = 0; i < dateTimes.Count; i++)
        {
            if (CancelSignal.Requested)
            {
                cancelled = true;
                break;
            }

            var dt = dateTimes[i];
            try
            {
                // Resume: skip if this frame already exists on disk
                var existing = resume ? FindExistingOutput(settings, dt) : null;
                // With Resume on, a file already at the expected frame name counts as output
                // without re-rendering. It still fills a slot in outputPaths and so counts toward
                // Success.
                if (existing is not null)
                {
                    outputPaths.Add(existing);
                }
                else
                {
                    // isLastFrame is true only for the final index; if that frame is skipped by
                    // Resume, no pipeline call receives true.
                    bool isLastFrame = i == dateTimes.Count - 1;
                    outputPaths.Add(await RhinoUi.InvokeAsync(() =>
                    {
                        // Sync the runtime sun to this timestamp BEFORE renders, so the capture
                        // sees the right sun rather than a stale earlier state.
                        if (location is not null)
                            SsSunControl.ApplySunForLocation(location, dt);

                        return SsCaptureEngine.RunCapturePipeline(stack, settings, dt, isLastFrame, includeAreas,
                            tagLayout, location, tagFrame);
                    }, $"BatchCapture frame {i + 1}/{dateTimes.Count}", ct).ConfigureAwait(false));
                }
            }
            catch (Exception ex)
            {
                // Only the first exception is kept, for telemetry; every failure increments the
                // error count and the loop continues with the next timestamp.
                firstError ??= ex;
                NodeProgressState.IncrementError();
            }

            // Progress advances for every attempted frame, including failed and resumed ones.
            NodeProgressState.Advance(i + 1);
            // When the loop runs on the UI thread, DoEvents processes pending Windows messages
            // between frames; any exception from it is swallowed so the batch continues.
            if (RhinoUi.IsOnUiThread)
            {
                try { System.Windows.Forms.Application.DoEvents(); }
                catch { }
            }
        }

        // Final redraw so the viewport isn't left dirty.
        RhinoUi.Invoke(() =>
        {
            // A null active document skips the redraw, and any redraw exception is swallowed.
            try { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
        }, "BatchCapture final redraw");

        // Export the areas table once — a single CSV covering every timestamp.
        if (!cancelled && outputPaths.Count > 0 && location is not null)
            WriteAreasCsv(stack, location, dateTimes, settings);

        // The areas CSV above is written only when not cancelled, with at least one path and a
        // Location. In the state choice, cancellation outranks errors, so a cancel after a failed
        // frame reports cancelled rather than partial.
        var finalState = cancelled
            ? "cancelled"
            : NodeProgressState.ErrorCount > 0 ? "partial" : "success";

        // The result path is the folder of the first output, which may be a resumed file rather
        // than a new render.
        if (outputPaths.Count > 0)
            NodeProgressState.SetResultPath(Path.GetDirectoryName(outputPaths[0]) ?? "");
        NodeProgressState.End(finalState);

        // Telemetry: batch size on success; a failure signal unless the user cancelled.
        bool success = !cancelled && firstError is null && outputPaths.Count == dateTimes.Count;
        // success needs no cancel, no caught exception and one path per timestamp. Without a
        // cancel, a failure is tracked as capture_timeout whenever any exception was caught,
        // otherwise as unknown. Telemetry exceptions are swallowed.
        try
        {
            if (success)
                Telemetry.Track("capture_batch", new Dictionary<string, object?>
                {
                    ["batch_size"] = outputPaths.Count,
                }, location?.TimeZoneId);
            else if (!cancelled)
                Telemetry.TrackFailure(firstError != null ? "capture_timeout" : "unknown");
        }
        catch { }

        // The node returns Ok even when frames failed; Success carries the outcome, and Count is a
        // double to match the Number port.
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["OutputPaths"] = outputPaths,
            ["Count"] = (double)outputPaths.Count,
            ["Success"] = success,
            ["Progress"] = 1.0,
        });
    }

    /// <summary>
    /// Render the areas table to CSV for the batch's timestamps — one file. Best-effort: any
    /// failure is logged and never fails the successfully completed batch.
    /// </summary>
    private static void WriteAreasCsv(SsBakedStack stack, SsLocation location,
        List<DateTime> dateTimes, OutputSettings settings)
    {
        try
        {
            // Uses the same folder resolution as the Resume lookup, the fixed name
            // shadow-areas.csv and the settings' overwrite flag; no include flags, threshold or
            // progress callback are passed.
            var path = SsAreasCsvWriter.WriteForTimes(
                stack, location, dateTimes,
                SsLegacyCaptureEngine.ResolveOutputFolder(RhinoDoc.ActiveDoc!, settings), "shadow-areas.csv", settings.Overwrite);
            DiagLog.Info($"[BatchCapture] wrote {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            DiagLog.Warn($"[BatchCapture] CSV export failed: {ex.Message}");
        }
    }

    private static string? FindExistingOutput(OutputSettings settings, DateTime dt)
    {
        // Assumes an active document exists. Names are formatted to the minute, so timestamps at
        // 14:05:00 and 14:05:30 both map to a name ending _1405.png, and the second is treated as
        // already captured.
        var folder = SsLegacyCaptureEngine.ResolveOutputFolder(RhinoDoc.ActiveDoc!, settings);

        // Frames are named with ISO to the minute (shadow_yyyy-MM-dd_HHmm.png).
        var defaultName = $"shadow_{dt:yyyy-MM-dd_HHmm}.png";
        var path = Path.Combine(folder, defaultName);
        return File.Exists(path) ? path : null;
    }
}
