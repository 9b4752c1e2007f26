/*
 * Renders one raster capture for each timestamp in the Times list and returns the written paths.
 * The timestamps are gathered first, then an optional tag plan is built once for the whole batch.
 * A capture scope is then opened on the UI thread, and the loop either reuses an existing PNG
 * (when Resume is on) or runs the capture pipeline on the UI thread for each frame. A frame that
 * fails is counted and the loop moves on. After the loop, the shared composite queue is drained,
 * and the scope is then closed in a finally block. Progress is reported through NodeProgressState,
 * from Begin before the loop to End with the result state.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture
{
    /// <summary>
    /// Renders a capture for every timestamp in the supplied list. Each frame is captured on the UI thread, per-frame
    /// progress is reported via <see cref="NodeProgressState"/>, and <c>Resume</c> skips already-rendered PNGs.
    /// </summary>
    [NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
        RequiredEntitlement = "shadow-study",
        Description = "Legacy raster batch capture — runs the raster pipeline for every scheduled timestamp.")]
    public sealed class LegacyBatchCaptureNode : IManualTriggerNode
    {
        public string NodeTypeId => "shadow.capture.legacy.batch";
        public string DisplayName => "SS Batch Capture (Legacy)";

        public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
        {
            new("Stack",    "SsBakedStack",  false),
            new("Settings", "OutputSettings", false),
            new("Times",    "DateTime",       IsList: true),
            new("Location", "SsLocation",   false, IsOptional: true),
            new("Resume",   "Boolean",      false, IsOptional: true),
            new("Mode",         "Text",       false, IsOptional: true),
            new("ShadedMode",   "Text",     false, IsOptional: true),
            new("TraceDevice",  "Text",     false, IsOptional: true),
            new("Tags",         "SsTagLayout",   false, IsOptional: true),
            new("Frame",        "SsExportFrame", false, IsOptional: true),
            new("Trigger",      "Boolean",       false, IsOptional: true),
        };

        public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
        {
            new("OutputPaths", "String", IsList: true),
            new("Count",       "Number"),
            new("Success",     "Boolean"),
            new("Progress",    "Number"),
        };

        /// <summary>
        /// Blocks until the whole batch finishes, passing the context's own cancellation token to
        /// the async path.
        /// </summary>
        public NodeResult Execute(NodeExecutionContext ctx)
            => ExecuteAsync(ctx, ctx.CancellationToken).GetAwaiter().GetResult();

        public async Task<NodeResult> ExecuteAsync(NodeExecutionContext ctx, CancellationToken ct = default)
        {
            // When the gate reports the node is not in active mode, nothing is captured and no
            // progress is begun. The result is Ok with no paths, Count 0, Success false and
            // Progress 1.
            if (!SsCaptureGate.IsActiveMode(ctx, false)) return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["OutputPaths"] = new List<string>(),
                ["Count"] = 0.0,
                ["Success"] = false,
                ["Progress"] = 1.0
            });
            // License check + the layer lock apply the same as a single capture.
            if (SsCaptureGate.CheckLicenseAndLock(ctx, "run a capture", "capture") is { } gate) return gate;

            var stack = ctx.Get<SsBakedStack?>("Stack", null);
            var settings = ctx.Get<OutputSettings?>("Settings", null);
            var location = ctx.Get<SsLocation?>("Location", null);
            bool resume = ctx.Get<bool>("Resume", false);

            if (stack is null) return NodeResult.Fail("Stack input is required.");
            if (settings is null) return NodeResult.Fail("Settings input is required.");
            if (stack.Source.Layers.Count == 0) return NodeResult.Fail("Stack has no layers.");

            var dateTimes = new List<DateTime>();
            // Times may arrive as a list of objects or as a list of DateTime. The DateTime list is
            // widened to objects so one loop handles both shapes.
            var timesObj = ctx.Get<List<object?>?>("Times", null)
                           ?? ctx.Get<List<DateTime>?>("Times", null)?.Cast<object?>().ToList();
            if (timesObj is not null)
            {
                foreach (var item in timesObj)
                {
                    // Items that are neither a DateTime nor a parseable string are dropped
                    // silently. For example, three items with one unparseable string give two
                    // frames, so total is 2.
                    if (item is DateTime dt) { dateTimes.Add(dt); continue; }
                    if (item is string s && DateTime.TryParse(s, out var parsed)) dateTimes.Add(parsed);
                }
            }
            // Fails only when every item was dropped or the list was absent.
            if (dateTimes.Count == 0) return NodeResult.Fail("No timestamps in schedule.");

            var tagLayout = ctx.Get<SsTagLayout?>("Tags", null);
            // One options object serves every frame; only the tag frame number is changed per
            // frame inside the loop.
            var tagOpts = new SsLegacyCaptureOptions()
                .WithShadedMode(ctx.Get<string?>("ShadedMode", null))
                .WithTraceDevice(ctx.Get<string?>("TraceDevice", null))
                .WithTags(tagLayout, location)
                .WithFrame(ctx.Get<SsExportFrame?>("Frame", null));
            // The facts for all timestamps are gathered in a single UI-thread call, so every frame
            // draws from the same tag plan.
            if (tagLayout is not null && tagLayout.HasWork)
            {
                // One tag plan for every frame in the batch.
                List<SsTagFacts> facts = RhinoUi.Invoke(() => SsTagFactsBuilder.ForRun(
                    Rhino.RhinoDoc.ActiveDoc, stack.Source, settings, dateTimes, location,
                    SsExportFrameMath.CaptureWorldWidth(Rhino.RhinoDoc.ActiveDoc, tagOpts.ExportFrame,
                        settings.Width, settings.Height), tagOpts.ExportFrame), "LegacyBatch tag facts");
                tagOpts.WithTagPlan(SsTagPlanner.Build(tagLayout, facts, settings.Width, settings.Height));
            }
            var outputPaths = new List<string>();
            // Only the first exception is kept for the outcome; later failures only raise the
            // progress error count.
            Exception? firstError = null;
            bool cancelled = false;
            int total = dateTimes.Count;

            NodeProgressState.Begin(total, isBatch: true, verb: "Capturing");

            // The scope is opened before any frame is captured and disposed in the finally block,
            // so it closes even if a frame or WaitAll throws.
            var modeScope = RhinoUi.Invoke(() => SsLegacyCaptureEngine.BeginBatchCaptureScope(tagOpts), "LegacyBatch open scope");

            // Every pipeline run in this batch shares this queue, and it is drained only after the
            // last frame.
            var composites = new SsLegacyCaptureEngine.SsCompositeQueue();
            try
            {
                for (int i = 0; i < dateTimes.Count; i++)
                {
                    // Cancellation is checked only between frames, so a frame already dispatched
                    // runs to its end.
                    if (CancelSignal.Requested) { cancelled = true; break; }
                    var dt = dateTimes[i];
                    try
                    {
                        // With Resume, a file already on disk under the expected name is reused
                        // without capturing. It still counts toward the output paths and toward
                        // Success.
                        string? existing = resume ? FindExistingOutput(settings, dt) : null;
                        if (existing is not null)
                        {
                            outputPaths.Add(existing);
                        }
                        else
                        {
                            string captured = await RhinoUi.InvokeAsync(() =>
                            {
                                // The sun is moved to this frame's time only when a location is
                                // given.
                                if (location is not null) SsSunControl.ApplySunForLocation(location, dt);
                                // The frame number is 1-based, so the third of five frames is
                                // tagged 3 of 5.
                                tagOpts.WithTagFrame(i + 1, dateTimes.Count);
                                // Batch: capture on the UI thread; composites drain through the shared queue.
                                return SsLegacyCaptureEngine.RunCapturePipeline(stack.Source, settings, tagOpts, dt,
                                    ctx.Profile, composites, stack);
                            }, $"LegacyBatchCapture frame {i + 1}/{dateTimes.Count}", ct).ConfigureAwait(false);
                            outputPaths.Add(captured);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed frame adds no path, which alone keeps Success false at the end.
                        firstError = firstError ?? ex;
                        NodeProgressState.IncrementError();
                    }
                    // Progress advances after every frame, whether it was captured, reused or
                    // failed, so it reaches the total.
                    NodeProgressState.Advance(i + 1);
                    // Pumps pending UI messages between frames only when this code runs on the UI
                    // thread; any exception from the pump is ignored.
                    if (RhinoUi.IsOnUiThread)
                    {
                        try { System.Windows.Forms.Application.DoEvents(); } catch { /* headless / re-entrancy — the pump just keeps the UI breathing */ }
                    }
                }
                // Every queued composite must finish before the scope is disposed.
                composites.WaitAll();
                // A composite failure becomes the reported error only when no frame failed. It
                // adds one to the error count however many composites failed.
                firstError = firstError ?? composites.FirstError;
                if (composites.FirstError is not null) NodeProgressState.IncrementError();
            }
            finally
            {
                RhinoUi.Invoke(() =>
                {
                    // A redraw failure is swallowed so the scope disposal that follows always
                    // runs.
                    try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
                    modeScope.Dispose();
                }, "LegacyBatch close scope");
            }

            // Cancelled takes precedence over errors. For example, five frames with one failure
            // and no cancel give "partial", Count 4 and Success false.
            string resultState = cancelled ? "cancelled" : NodeProgressState.ErrorCount > 0 ? "partial" : "success";
            if (outputPaths.Count > 0)
            {
                // The reported result path is the folder of the first output, or empty when that
                // path has no directory part.
                string dir = System.IO.Path.GetDirectoryName(outputPaths[0]) ?? "";
                NodeProgressState.SetResultPath(dir);
            }
            NodeProgressState.End(resultState);

            // Success requires no cancel, no recorded error and one path for every timestamp.
            bool success = !cancelled && firstError is null && outputPaths.Count == dateTimes.Count;
            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["OutputPaths"] = outputPaths,
                ["Count"] = (double)outputPaths.Count,
                ["Success"] = success,
                ["Progress"] = 1.0,
            });
        }

        // Expected output file: shadow_{yyyy-MM-dd_HHmm}.png in the folder the frames are written to.
        private static string? FindExistingOutput(OutputSettings settings, DateTime dt)
        {
            // The timestamp is formatted only to the minute, so 14:30:00 and 14:30:45 both map to
            // shadow_…_1430.png, and Resume treats the second one as already done.
            string folder = SsLegacyCaptureEngine.ResolveOutputFolder(RhinoDoc.ActiveDoc!, settings);
            string expected = $"shadow_{dt:yyyy-MM-dd_HHmm}.png";
            string full = System.IO.Path.Combine(folder, expected);
            return System.IO.File.Exists(full) ? full : null;
        }
    }
}
