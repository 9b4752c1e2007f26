/*
 * Runs the raster capture pipeline once for a single timestamp and returns the written path. After
 * the gate checks and input validation, the DateTime string is parsed, falling back to the current
 * time. The tuning, tag and frame options are then collected into one options object. The sun
 * placement and the pipeline run on the UI thread through RhinoApp.InvokeOnUiThread. The outcome
 * is handed back through a TaskCompletionSource, which this method awaits with a 10-minute limit
 * and the cancellation token. The profile records the dispatch wait, the sun time and the engine
 * time, and NodeProgressState is given a path only on success.
 */
using System.Diagnostics;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture
{
    [NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
        RequiredEntitlement = "shadow-study",
        Description = "Legacy raster single-frame shadow-study capture pipeline.")]
    public sealed class LegacySingleCaptureNode : IManualTriggerNode
    {
        public string NodeTypeId => "shadow.capture.legacy.single";
        public string DisplayName => "SS Single Capture (Legacy)";

        public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
        {
            new("Stack",    "SsBakedStack",  false),
            new("Settings", "OutputSettings", false),
            new("DateTime", "String",    false),
            new("Location", "SsLocation",   false, IsOptional: true),
            new("Mode",         "Text",       false, IsOptional: true),
            new("ShadedMode",   "Text",     false, IsOptional: true),
            new("TraceDevice",  "Text",     false, IsOptional: true),
            new("TuneCaptureScale", "Number", false, IsOptional: true),
            new("TuneStrokeAa",     "Number", false, IsOptional: true),
            new("TuneMaskSoftness", "Number", false, IsOptional: true),
            new("TuneFrustumMatch",  "Number", false, IsOptional: true),
            new("TuneViewPipeline",  "Number", false, IsOptional: true),
            new("Tags",         "SsTagLayout",   false, IsOptional: true),
            new("Frame",        "SsExportFrame", false, IsOptional: true),
            new("Trigger",      "Boolean",       false, IsOptional: true),
        };

        public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
        {
            new("OutputPath", "String"),
            new("Success",    "Boolean"),
        };

        /// <summary>
        /// Blocks on the async path with the context's cancellation token.
        /// </summary>
        public NodeResult Execute(NodeExecutionContext ctx)
            => ExecuteAsync(ctx, ctx.CancellationToken).GetAwaiter().GetResult();

        public async Task<NodeResult> ExecuteAsync(NodeExecutionContext ctx, CancellationToken ct = default)
        {
            // When not in active mode, returns Ok with an empty path and Success false, without
            // beginning progress.
            if (!SsCaptureGate.IsActiveMode(ctx, false)) return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["OutputPath"] = "",
                ["Success"]    = false,
            });
            // License check + the layer lock: a locked copy can't capture.
            if (SsCaptureGate.CheckLicenseAndLock(ctx, "run a capture", "capture") is { } gate) return gate;

            var stack = ctx.Get<SsBakedStack?>("Stack", null);
            var settings = ctx.Get<OutputSettings?>("Settings", null);
            string dtStr = ctx.Get<string>("DateTime", "");
            var location = ctx.Get<SsLocation?>("Location", null);

            if (stack is null) return NodeResult.Fail("Stack input is required.");
            if (settings is null) return NodeResult.Fail("Settings input is required.");
            if (stack.Source.Layers.Count == 0) return NodeResult.Fail("Stack has no layers.");

            // An empty or unparseable string leaves the local current time. RoundtripKind keeps
            // the string's kind, so a value ending in Z stays UTC instead of being converted to
            // local time.
            DateTime dt = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(dtStr) && DateTime.TryParse(dtStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) dt = parsed;

            var opts = new SsLegacyCaptureOptions()
                .WithShadedMode(ctx.Get<string?>("ShadedMode", null))
                .WithTraceDevice(ctx.Get<string?>("TraceDevice", null))
                .WithTuning((int)ctx.Get<double>("TuneCaptureScale", -1),
                    (int)ctx.Get<double>("TuneStrokeAa", -1),
                    (int)ctx.Get<double>("TuneMaskSoftness", -1))
                .WithTags(ctx.Get<SsTagLayout?>("Tags", null), location)
                .WithFrame(ctx.Get<SsExportFrame?>("Frame", null))
                .WithFrustumMatch((int)ctx.Get<double>("TuneFrustumMatch", -1))
                .WithViewPipeline((int)ctx.Get<double>("TuneViewPipeline", -1));

            NodeProgressState.Begin(1, isBatch: false, verb: "Capturing");

            // Run the whole pipeline on the UI thread and complete through a TaskCompletionSource;
            // the capture wall time is bounded at 10 minutes.
            var tcs = new TaskCompletionSource<(string path, Exception? error)>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Taken before dispatch, so the first profile entry measures how long the delegate
            // waited in the UI queue, converted from ticks to milliseconds.
            long dispatchTicks = Stopwatch.GetTimestamp();
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    ctx.Profile?.Add("cap.ui-dispatch-wait-ms",
                        (Stopwatch.GetTimestamp() - dispatchTicks) * 1000.0 / Stopwatch.Frequency);
                    string result;
                    if (location is not null)
                    {
                        using var t = ProfileTimer.Start(ctx.Profile, "cap.sun-ms");
                        SsSunControl.ApplySunForLocation(location, dt);
                    }
                    using (var t = ProfileTimer.Start(ctx.Profile, "cap.engine-total-ms"))
                        result = SsLegacyCaptureEngine.RunCapturePipeline(stack.Source, settings, opts, dt, ctx.Profile, baked: stack);
                    // Both success and failure complete the task with a value rather than faulting
                    // it, so capture exceptions reach the caller as a message, not a throw.
                    tcs.TrySetResult((result, null));
                }
                catch (Exception ex)
                {
                    tcs.TrySetResult(("", ex));
                }
            });

            (string path, Exception? error) outcome;
            try
            {
                // The timeout and the token end only the wait. The UI-thread delegate, once
                // started, runs to completion on its own.
                outcome = await tcs.Task.WaitAsync(TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                NodeProgressState.End("error");
                return NodeResult.Fail("Capture timed out (10 min).");
            }
            catch (OperationCanceledException)
            {
                NodeProgressState.End("error");
                return NodeResult.Fail("Capture cancelled.");
            }
            // The progress result path is set only when the capture produced no error.
            if (outcome.error is null) NodeProgressState.SetResultPath(outcome.path);
            NodeProgressState.End(outcome.error is null ? "success" : "error");
            // The failure is returned after progress has already ended with "error".
            if (outcome.error is not null) return NodeResult.Fail(outcome.error.Message);

            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["OutputPath"] = outcome.path,
                ["Success"] = true,
            });
        }
    }
}
