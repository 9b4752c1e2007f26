/*
 * Runs one shadow-study capture on manual trigger. After the capture gate and license checks pass,
 * it reads the baked stack, output settings, date, location and optional tags and frame, then
 * places the sun and runs the capture pipeline on the Rhino UI thread. The worker thread waits for
 * that UI work through a task completion source, bounded by ten minutes and the context's
 * cancellation token. Progress state is begun before the UI work is queued and ended on the
 * timeout, cancellation and completion paths. On success it outputs the saved path with Success
 * set to true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;

[NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
    RequiredEntitlement = "shadow-study",
    Description = "Full single-frame shadow-study capture pipeline.")]
public sealed class SingleCaptureNode : IManualTriggerNode
{
    public string NodeTypeId => "shadow.capture.single";
    public string DisplayName => "SS Single Capture";

    /// <summary>
    /// Blocks the caller until the async pipeline, including the UI-thread capture, has finished or
    /// failed.
    /// </summary>
    public NodeResult Execute(NodeExecutionContext ctx) =>
        ExecuteAsync(ctx, ctx.CancellationToken).GetAwaiter().GetResult();

    public async Task<NodeResult> ExecuteAsync(NodeExecutionContext ctx, CancellationToken ct = default)
    {
        // An inactive mode is not an error: it returns Ok with an empty path and Success false.
        if (!SsCaptureGate.IsActiveMode(ctx, true)) return NodeResult.Ok(new Dictionary<string, object> { ["OutputPath"] = string.Empty, ["Success"] = false });
        // A non-null result is a ready-made failure and is returned unchanged.
        var gateFail = SsCaptureGate.CheckLicenseAndLock(ctx, "run a capture", "capture");
        if (gateFail != null) return gateFail;

        var stack = ctx.Get<SsBakedStack?>("Stack", null);
        var settings = ctx.Get<OutputSettings?>("Settings", null);
        var dtStr = ctx.Get<string>("DateTime", ""); // ISO string from port
        var location = ctx.Get<SsLocation?>("Location", null);
        var includeAreas = ctx.Get<bool>("IncludeAreas", false);

        if (stack == null)
            return NodeResult.Fail("Stack input is required.");
        if (settings == null)
            return NodeResult.Fail("Settings input is required.");
        if (stack.Source.Layers.Count == 0)
            return NodeResult.Fail("Stack has no layers.");

        // Falls back to the current time when no (valid) date is given.
        DateTime dt = DateTime.Now;
        // A non-empty string that fails to parse also leaves the current time in place;
        // RoundtripKind keeps any offset or UTC marker the string carries.
        if (!string.IsNullOrWhiteSpace(dtStr) &&
            DateTime.TryParse(dtStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedDt))
            dt = parsedDt;

        // Progress mode shown in the graph panel while capturing.
        NodeProgressState.Begin(1, isBatch: false, verb: "Capturing");
        // Asynchronous continuations keep the awaiting code from running inline on the UI thread
        // when TrySetResult is called there.
        var tcs = new TaskCompletionSource<(string Path, Exception? Error)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The sun placement and the capture itself run on the UI thread.
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                // The sun is placed before the capture so the pipeline renders with the matching
                // sun position.
                if (location != null)
                    SsSunControl.ApplySunForLocation(location, dt);
                var p = SsCaptureEngine.RunCapturePipeline(
                    stack, settings, dt, saveJpg: true, includeAreas: includeAreas,
                    tags: ctx.Get<SsTagLayout?>("Tags", null),
                    location: location,
                    frame: ctx.Get<SsExportFrame?>("Frame", null));
                // Errors are passed in the tuple rather than faulting the task, so the awaiting
                // catch blocks only see timeout and cancellation.
                tcs.TrySetResult((p, null));
            }
            catch (Exception ex) { tcs.TrySetResult((string.Empty, ex)); }
        });

        // Bounded wait — keeps a UI-thread hang from stranding this node's
        // worker thread forever.
        string resultPath;
        Exception? captureError;
        // A timeout or cancellation stops only the wait; the queued UI work still runs and its
        // later result is ignored.
        try { (resultPath, captureError) = await tcs.Task.WaitAsync(TimeSpan.FromMinutes(10), ct).ConfigureAwait(false); }
        catch (TimeoutException) { NodeProgressState.End("error"); return NodeResult.Fail("Capture timed out (10 min)."); }
        catch (OperationCanceledException) { NodeProgressState.End("error"); return NodeResult.Fail("Capture cancelled."); }
        // The result path is recorded only when the capture succeeded.
        if (captureError == null)
            NodeProgressState.SetResultPath(resultPath);
        NodeProgressState.End(captureError == null ? "success" : "error");

        return captureError != null
            ? NodeResult.Fail(captureError.Message)
            : NodeResult.Ok(new Dictionary<string, object> { ["OutputPath"] = resultPath, ["Success"] = true });
    }

    /// <summary>
    /// Stack and Settings are optional as ports, but execution fails when either is missing.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Stack", "SsBakedStack", IsOptional: true),
        new("Settings", "OutputSettings", IsOptional: true),
        new("DateTime", "String", IsOptional: true),
        // Optional: location used for the sun and the capture composite.
        new("Location", "SsLocation", IsOptional: true),
        // Optional explicit header text/coordinates.
        new("Tags", "SsTagLayout", IsOptional: true),
        // Optional export framing of the composite.
        new("Frame", "SsExportFrame", IsOptional: true),
        new("IncludeAreas", "Boolean", IsOptional: true, Default: false),
        // Capture gate mode.
        new("Mode", "Text", IsOptional: true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("OutputPath", "String", IsOptional: true),
        new("Success", "Boolean", IsOptional: true),
    };
}
