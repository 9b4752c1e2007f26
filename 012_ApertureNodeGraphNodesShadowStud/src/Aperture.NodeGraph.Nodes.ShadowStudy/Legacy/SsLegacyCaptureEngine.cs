/*
 * Turns a mass stack into saved shadow-study images, one per frame. RunCapturePipeline calls
 * RunCaptureAttempt, which changes the active Rhino document and viewport: display mode, ground
 * plane, layer colours, stroke conduits and frame. It then captures a shaded base and a
 * transparent overlay. From there it either traces shadows and saves inline, or hands the frame to
 * an SsCompositeQueue that composites and saves it in the background. Shadow masks are ray traced
 * against a BVH built from baked meshes, on the GPU when one is available and on the CPU
 * otherwise. Static caches kept across captures hold the BVH per baked stack, one content-keyed
 * BVH entry, one primary-ray G-buffer and per-mesh hashes. The attempt's finally block undoes the
 * document and viewport changes it made, also when the capture fails.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using ColorHelper = Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.ColorHelper;
using DrawColor = System.Drawing.Color;
using DrawImage = System.Drawing.Image;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

// Frame capture: shaded base + overlay + traced shadow layers composited into
// per-frame bitmaps, with live-conduit suspend, ghost fill masks and a 200%
// supersample retry.
/// <summary>
/// Projection/capture backend of SsLegacyAnimationNode.
/// </summary>
public static class SsLegacyCaptureEngine
{
    /// <summary>
    /// Set once the first fallback to 200% supersampling has been logged, so later frames that fall
    /// back again stay quiet. It applies to the whole process and is never reset.
    /// </summary>
    private static bool _scaleFallbackLogged;

    // Capture-only stroke conduit slot, kept apart from the live preview's
    // stroke conduits so a capture never replaces them.
    private const string CaptureStrokeSlot = "SsStrokeConduit.capture";

    // Content-keyed fallback: a rebaked stack whose scene signature matches the
    // last build in the same document reuses that BVH.
    private static readonly object _contentCacheLock = new();
    /// <summary>
    /// Holds a single entry: the document runtime serial, the scene signature and the scene/BVH
    /// pair built for them. Every fresh build overwrites it, so only the most recent scene can be
    /// matched by content.
    /// </summary>
    private static (uint Serial, string Signature, Tuple<SsTraceScene, SsTraceBvh> Scene)? _contentCache;

    // Primary-ray G-buffer memo, keyed by BVH identity and the camera key.
    private static (SsTraceBvh Bvh, string CameraKey, SsTraceGBuffer GBuffer)? _gbufferCache;

    /// <summary>
    /// Set after the chosen trace device is logged, so the device line appears once per process.
    /// </summary>
    private static bool _traceDeviceLogged;
    /// <summary>
    /// Shared by the GPU probe and the GPU trace fallback. Whichever of the two fails first logs
    /// its warning, and the other warning is then suppressed for the rest of the process.
    /// </summary>
    private static bool _traceFallbackLogged;

    // The BVH per SsBakedStack, so a capture that reuses the same baked stack
    // reuses the BVH outright.
    private static readonly ConditionalWeakTable<SsBakedStack, Tuple<SsTraceScene, SsTraceBvh>> _traceBvhCache
        = new();

    // Diagnostic escape hatch: APERTURE_BVH_GRAFT=0 skips the part cache and
    // rebuilds the whole scene with SsTraceSceneBuilder on every capture.
    internal static readonly bool GraftedBvh =
        Environment.GetEnvironmentVariable("APERTURE_BVH_GRAFT") != "0";

    // Mesh hashing is FNV over every vertex + face index, so memoize per mesh
    // instance.
    private static readonly ConditionalWeakTable<Mesh, object> _meshHashMemo
        = new();

    /// <summary>
    /// Holds one deferred frame: the capture bitmap, its raw caster masks, and everything the
    /// shadow composite, downsample, tag composer and save need. Run disposes Result and Overlay,
    /// so once a job is enqueued it owns both bitmaps.
    /// </summary>
    internal sealed class SsFrameComposite
    {
        /// <summary>
        /// This is the bitmap at capture resolution. Run replaces it with the downsampled copy and
        /// with any bitmap the tag composer substitutes, so the field always names the bitmap that
        /// still needs disposing.
        /// </summary>
        public required Bitmap Result;
        /// <summary>
        /// Shadow-resolution masks, one per caster index. The list is empty for a night frame or a
        /// frame without casters, which yields an empty shadow layer.
        /// </summary>
        public required List<byte[]> TraceMasks;
        public Bitmap? Overlay;
        public required IReadOnlyList<SsMassLayer> Casters;
        public required SsLegacyCaptureOptions Opts;
        /// <summary>
        /// ShadowW/ShadowH size the masks and CaptureW/CaptureH size Result. OutW/OutH give the
        /// saved size; when it differs from the capture size, Run triggers the box downsample.
        /// </summary>
        public required int ShadowW, ShadowH;
        public required int CaptureW, CaptureH;
        public required int StrokeScale;
        public required int OutW, OutH;
        public required string OutPath;
        public INodeProfileReporter? Profile;
        public SsTagLayout? TagLayout;
        public SsTagFacts? TagFacts;
        public SsTagPlan? TagPlan;

        /// <summary>
        /// The order of steps matters. Shadows are composited at capture resolution first. The
        /// overlay of non-receiving layers goes on top, so shadows stay beneath it. Then comes the
        /// downsample, and tags are drawn last at output resolution just before the save.
        /// </summary>
        public void Run()
        {
            try
            {
                SsLegacyCaptureEngine.CompositeShadowLayerOnto(Result, TraceMasks, Casters, Opts,
                    ShadowW, ShadowH, CaptureW, CaptureH, StrokeScale, Profile);
                if (Overlay is not null)
                {
                    using var _ = ProfileTimer.Start(Profile, "cap.overlay-composite-ms");
                    SsBitmapEngine.OverlayBitmapSourceOver(Result, Overlay, Result, 0, 0,
                        255, SsBitmapEngine.OverlayQuality.HighQuality, CancellationToken.None);
                }

                var final = Result;
                if (CaptureW != OutW || CaptureH != OutH)
                {
                    using var _ = ProfileTimer.Start(Profile, "cap.downsample-ms");
                    final = SsBitmapEngine.DownsampleBitmapBoxParallel(Result, OutW, OutH);
                    // The capture-size bitmap is released as soon as its downsampled copy exists.
                    // Result is repointed so the finally disposes the bitmap that is still alive.
                    Result.Dispose();
                    Result = final;
                }

                // Apply takes the bitmap by ref and may swap it for another one. Result is
                // reassigned afterwards so the finally disposes whichever bitmap ends up current.
                SsTagComposer.Apply(ref final, TagLayout, TagFacts, TagPlan, Profile);
                Result = final;
                using var save = ProfileTimer.Start(Profile, "cap.save-ms");
                SsBitmapEngine.SaveBitmap(final, OutPath);
            }
            finally
            {
                // Each disposal is guarded on its own, so a failure on one bitmap neither keeps
                // the other from being released nor stops the profile from flushing.
                try { Result.Dispose(); } catch { }
                try { Overlay?.Dispose(); } catch { }
                Profile?.Flush();
            }
        }
    }

    /// <summary>
    /// Runs frame composites one at a time on the thread pool, each chained after the previous one,
    /// while the capture thread moves on to the next frame. Enqueue blocks the caller once
    /// CompositeQueueDepth frames are pending, which bounds how many frames' bitmaps and masks are
    /// alive at once. Files saved by enqueued jobs are only guaranteed to exist after WaitAll
    /// returns.
    /// </summary>
    public sealed class SsCompositeQueue
    {
        // Never more than this many frames' masks + bitmaps alive — capture
        // would otherwise race ahead of the compositor.
        private const int CompositeQueueDepth = 2;
        /// <summary>
        /// Tail of the continuation chain. Each Enqueue replaces it with a continuation of the old
        /// tail, so jobs run strictly in enqueue order.
        /// </summary>
        private Task _chain = Task.CompletedTask;

        // Back-pressure counter: frames queued or compositing.
        private int _pending;
        /// <summary>
        /// Records only the first exception a job throws. Later failures are dropped and never
        /// break the chain, so later frames are still composited.
        /// </summary>
        public Exception? FirstError { get; private set; }

        internal void Enqueue(SsFrameComposite job)
        {
            // Waiting on the tail waits for every job queued so far, not just the oldest. For
            // example, with frames 1 and 2 pending, frame 3 waits until both are done and the
            // counter is back to zero.
            while (Volatile.Read(in _pending) >= CompositeQueueDepth)
                _chain.Wait();
            // The counter goes up before the job is chained, so the next Enqueue sees it at once.
            // The continuation's finally lowers it again even when the job throws.
            Interlocked.Increment(ref _pending);
            // ContinueWith runs whatever the previous task's outcome was. Each job catches its own
            // exceptions, so the chain itself never faults.
            _chain = _chain.ContinueWith(_ =>
            {
                try { job.Run(); }
                catch (Exception ex) { FirstError ??= ex; }
                finally { Interlocked.Decrement(ref _pending); }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Blocks until the last enqueued job finishes. Because the jobs are chained, that means
        /// all of them have finished.
        /// </summary>
        public void WaitAll() => _chain.Wait();
    }

    // Deferred path: applies the night shade or traces the caster masks now,
    // writes the tag sidecar, then hands the frame to the composite queue, which
    // composites, downsamples, tags and saves it in the background.
    private static string DeferFrameComposite(RhinoDoc doc, SsCompositeQueue queue, Bitmap result,
        SsMassStack stackSource, SsBakedStack? baked, List<SsMassLayer> casters,
        SsLegacyCaptureOptions opts, int shadowW, int shadowH, int captureW, int captureH,
        int strokeScale, Bitmap? overlayToComposite, string outputFolder, DateTime dt,
        OutputSettings output, INodeProfileReporter? profile, SsTagFacts? tagFacts)
    {
        // Night shade is painted onto the capture here on the capture thread, before queuing,
        // because it reads the document's sun and active viewport, which the background job has no
        // access to. Its dump callback does nothing.
        var nightShade = SunIsDown(doc);
        if (nightShade)
            CompositeNightShade(doc, stackSource, baked, output, opts, shadowW, shadowH,
                result, profile, (_, _) => { });
        if (!nightShade && casters.Count > 0)
            NodeProgressState.SetStage("Tracing shadows");

        // Tracing also runs on the capture thread, since it needs the viewport camera and sun
        // direction; only the bitmap work is deferred. A night frame or a frame without casters
        // gets an empty mask list.
        var traceMasks = nightShade || casters.Count == 0
            ? new List<byte[]>()
            : TraceRawCasterMasks(doc, stackSource, baked, casters, shadowW, shadowH, profile,
                opts.TraceDevice);
        NodeProgressState.SetStage("");

        // Resolved here; the image itself is written when the composite job saves it.
        var outPath = ResolveOutputPath(outputFolder, dt, output.Overwrite);
        // The sidecar is written now, before the image exists, using the output size rather than
        // the capture size, so it matches the bitmap the job will save.
        SsTagPlanner.WriteSidecar(opts.TagPlan, opts.TagLayout, tagFacts,
            output.Width, output.Height, outPath);
        // The overlay is cloned because the original belongs either to the shaded-base cache or to
        // RunCaptureAttempt, which stores or disposes it once this returns. The result bitmap is
        // handed over as it is, and the caller then drops its reference. For a night frame the
        // casters are emptied, so the job adds no shadow fill over the night shade.
        queue.Enqueue(new SsFrameComposite
        {
            Result = result,
            TraceMasks = traceMasks,
            Overlay = overlayToComposite is null ? null : Clone32(overlayToComposite),
            Casters = nightShade ? Array.Empty<SsMassLayer>() : casters,
            Opts = opts,
            ShadowW = shadowW, ShadowH = shadowH,
            CaptureW = captureW, CaptureH = captureH,
            StrokeScale = strokeScale,
            OutW = output.Width, OutH = output.Height, OutPath = outPath,
            Profile = profile,
            TagLayout = opts.TagLayout, TagFacts = tagFacts, TagPlan = opts.TagPlan,
        });

        // Returns the image path the queued job will save to.
        return outPath;
    }

    // Inline composite + save. Shadow layers are composited onto the capture
    // BEFORE this call (CompositeShadowLayerOnto).
    private static string CompositeAndSaveInline(
        ref Bitmap result, Bitmap? overlayToComposite, OutputSettings output, string outputFolder,
        DateTime dt, int captureW, int captureH, INodeProfileReporter? profile,
        Action<Bitmap, string> Dump, SsLegacyCaptureOptions? opts = null,
        SsTagFacts? tagFacts = null)
    {
        // The overlay goes over the shadows the caller has already composited, so layers that do
        // not receive shadows sit on top of them.
        if (overlayToComposite is not null)
        {
            using var _o = ProfileTimer.Start(profile, "cap.overlay-composite-ms");
            SsBitmapEngine.OverlayBitmapSourceOver(
                result, overlayToComposite, result, 0, 0, 255,
                SsBitmapEngine.OverlayQuality.HighQuality,
                CancellationToken.None);
            Dump(result, "after-overlay");
        }

        // A supersampled capture is box-downsampled to the exact output size. For example, a
        // 5760×3240 capture taken at 300% becomes 1920×1080.
        if (captureW != output.Width || captureH != output.Height)
        {
            using var _d = ProfileTimer.Start(profile, "cap.downsample-ms");
            var resized = SsBitmapEngine.DownsampleBitmapBoxParallel(
                result, output.Width, output.Height);
            // result is passed by ref, so replacing it here hands the caller the downsampled
            // bitmap to dispose and releases the large bitmap right away.
            result.Dispose();
            result = resized;
            Dump(result, "resized-final");
        }

        using var _save = ProfileTimer.Start(profile, "cap.save-ms");
        // The path is resolved only now, just before the save, so the check for an existing file
        // sees files saved by earlier frames.
        var outPath = ResolveOutputPath(outputFolder, dt, output.Overwrite);
        SsTagPlanner.WriteSidecar(opts?.TagPlan, opts?.TagLayout, tagFacts,
            output.Width, output.Height, outPath);
        // Tags are drawn after the downsample, at output resolution, and Apply may replace result
        // through the ref.
        SsTagComposer.Apply(ref result, opts?.TagLayout, tagFacts, opts?.TagPlan, profile);
        SsBitmapEngine.SaveBitmap(result, outPath);
        return outPath;
    }

    // ONE capture attempt. OutOfMemoryException from the managed composite work
    // is normalized to SsCaptureSurfaceException.
    // `baked`: the producer's pre-baked stack, when supplied.
    private static string RunCaptureAttempt(
        SsMassStack stack, OutputSettings output, SsLegacyCaptureOptions opts, DateTime dt,
        INodeProfileReporter? profile = null, SsCompositeQueue? compositeQueue = null,
        SsBakedStack? baked = null)
    {
        // All document-wide state is read from and changed on whichever document Rhino currently
        // has active.
        var doc = RhinoDoc.ActiveDoc
            ?? throw new InvalidOperationException("No active Rhino document.");

        // Casters keep their stack order. Their positions in this list are the caster indices that
        // the traced masks and the composer use.
        var casters = stack.Layers.Where(l => l.IsCaster).ToList();
        List<List<Guid>> casterIds;
        using (ProfileTimer.Start(profile, "cap.resolve-ids-ms"))
            casterIds = casters.Select(l => SsCaptureEngine.GetLayerObjectIds(doc, l.Name)).ToList();
        // An empty caster list passes this check. It fails only when casters exist and none of
        // them resolves to any object; a single caster with geometry is enough.
        if (casters.Count > 0 && !casterIds.Any(ids => ids.Count > 0))
            throw new InvalidOperationException(
                "No geometry on any caster layer. " +
                "Add geometry to a caster layer or un-flag it.");

        // EnsureMode is given Shaded as its fallback name. The resolved name keys the shaded-base
        // cache and is the mode the cast-shadow toggle patches.
        var modeName = SsViewStyles.EnsureMode(opts.ShadedDisplayMode, "Shaded");
        if (!string.IsNullOrEmpty(output.Folder))
            Directory.CreateDirectory(output.Folder);

        // All later sizes come from here: the viewport is captured at captureW×captureH, shadows
        // are traced at shadowW×shadowH, and stroke widths are multiplied by strokeScale.
        ComputeCaptureSize(output, opts, out var captureW, out var captureH,
            out var shadowW, out var shadowH, out var strokeScale);
        // Gate a high-supersample capture on available memory before it allocates;
        // the SsCaptureSurfaceException it throws reaches the 200% fallback.
        CheckMemoryBudget(captureW, captureH);
        // docQuiet and frameScope are created before the try, so a failure while creating them
        // skips the finally. Once the try is entered, the finally disposes both on every path;
        // frameScope may be null.
        var docQuiet = new SsCaptureQuietScope(doc);
        var frameScope = SsCaptureFrameScope.ApplyOrMatchAspect(
            doc, opts.ExportFrame, output.Width, output.Height, captureW, captureH,
            opts.MatchCaptureFrustum);
        // Mode id and name are read before any mode change, so the finally can restore the
        // original mode by name, using the id to check whether it changed.
        var originalModeId = SsViewStyles.GetCurrentModeId(doc);
        var originalModeName = SsViewStyles.GetCurrentModeName(doc);
        using var viewPipeline = SsViewPipelineScope.Apply(opts.ViewPipelineOpaque);

        // Pre-set cleanup targets so the finally restores exactly what this
        // capture applied.
        SetCaptureGroundPlane(doc, out var originalGroundEnabled, out var originalGroundShadowOnly);
        SsCastShadowsToggle? castShadows = null;
        SsStrokeConduit? stroke = null;
        SsLayerColorOverride? colorOverride = null;
        // result is the working copy drawn onto. It is set to null when the composite queue takes
        // it, so the finally only disposes bitmaps this method still owns.
        Bitmap? result = null;
        Bitmap? overlay = null;
        Bitmap? captureSurface = null;

        // With no folder configured, this falls back to a shadowstudy folder beside the document,
        // or under My Documents for an unsaved document.
        var outFolder = ResolveOutputFolder(doc, output);
        // BuildDebugDump always returns a dump that does nothing, so every Dump call in this
        // capture has no effect.
        var (Dump, debugDumpDir) = BuildDebugDump(opts, outFolder, dt);

        // Analysis conduits suppressed for the whole capture.
        var livePreviewState = DisableAnalysisConduits();
        // Suppresses document events for the whole capture. As a using declaration it is disposed
        // after the finally block has run.
        using var docEvents = DocEventSuppression.Enter();
        try
        {
            // Recording zero first gives the counter a value even when CaptureSettled never
            // retries.
            profile?.Counter("cap.settle-retries", 0);
            // Cast shadows are switched off in the display mode so the viewport's own shadows stay
            // out of the capture. The toggle's Dispose in the finally switches them back.
            using (ProfileTimer.Start(profile, "cap.mode-patch-ms"))
                castShadows = SsCastShadowsToggle.Off(modeName);
            // Shaded-base cache: a hit reuses the shaded capture and overlay.
            var baseKey = SsShadedBaseCache.BuildKey(doc, stack, modeName, captureW, captureH, strokeScale);
            // The key covers the document, stack, mode, capture size and stroke scale. A hit
            // supplies both the shaded bitmap and its overlay. It skips the colour override, the
            // mode switch, the stroke conduit and both viewport captures.
            var baseHit = SsShadedBaseCache.TryGet(doc, baseKey, out var cachedShaded, out var cachedOverlay);
            profile?.Counter("cap.shaded-cache-hits", baseHit ? 1 : 0);

            // The stamp taken here is passed to the colour override and recorded; the finally
            // records the end stamp next to it.
            var stampStart = SsDocChangeStamp.Value;
            profile?.Add("cap.doc-stamp-start", stampStart);
            if (!baseHit)
                using (ProfileTimer.Start(profile, "cap.color-override-ms"))
                    colorOverride = SsLayerColorOverride.Apply(doc, casters, casterIds, stampStart);

            if (!baseHit)
            {
                NodeProgressState.SetStage("Rendering view");
                using (ProfileTimer.Start(profile, "cap.shaded-apply-ms"))
                    ApplyModeEnsured(doc, modeName);

                // Capture-only stroke, visible only for this pass.
                using (ProfileTimer.Start(profile, "cap.stroke-conduit-ms"))
                    stroke = BuildStrokeConduit(doc, stack.Layers, strokeScale);
                // The stroke conduit is enabled only around the shaded capture; the overlay pass
                // builds a separate conduit for its own layers.
                if (stroke is not null) stroke.Enabled = true;

                using (ProfileTimer.Start(profile, "cap.shaded-capture-ms"))
                    captureSurface = CaptureSettled(doc, captureW, captureH, transparent: false, profile: profile);
                Dump(captureSurface, "shaded-base");
                if (stroke is not null) stroke.Enabled = false;
                profile?.Flush();

                // Overlay capture — only layers that do not receive shadows.
                using (ProfileTimer.Start(profile, "cap.overlay-ms"))
                    overlay = CaptureOverlayPass(doc, stack, captureW, captureH, strokeScale, profile, Dump);
            }

            // Always a fresh 32bpp ARGB copy, so shadow and tag drawing never touch the cached
            // base or the surface that is about to be cached.
            result = Clone32(baseHit ? cachedShaded! : captureSurface!);
            var overlayToComposite = baseHit ? cachedOverlay : overlay;
            var tagFacts = BuildTagFacts(doc, stack, output, dt, opts);

            // Sun up: traced caster masks are composited as shadow layers.
            // Sun below the horizon: a flat neutral overlay replaces them.
            // Both are skipped when there are no casters and the sun is up.
            if (compositeQueue is not null)
            {
                // From here on, outFolder holds the returned image path rather than a folder, and
                // this method returns it.
                outFolder = DeferFrameComposite(doc, compositeQueue, result, stack, baked, casters,
                    opts, shadowW, shadowH, captureW, captureH, strokeScale, overlayToComposite,
                    outFolder, dt, output, profile, tagFacts);
                // Ownership of the bitmap has passed to the queued job, which disposes it.
                // Clearing the reference keeps the finally from disposing the bitmap while the job
                // still needs it.
                result = null;
            }
            else
            {
                // With no casters and the sun up, nothing is traced. A below-horizon sun always
                // takes the night branch inside RunTracedShadowPasses, whether or not there are
                // casters.
                if (casters.Count > 0 || SunIsDown(doc))
                {
                    NodeProgressState.SetStage("Tracing shadows");
                    RunTracedShadowPasses(doc, stack, baked, casters, output, opts, shadowW, shadowH,
                        captureW, captureH, strokeScale, result, profile, Dump);
                }

                NodeProgressState.SetStage("Saving");
                outFolder = CompositeAndSaveInline(ref result, overlayToComposite, output,
                    outFolder, dt, captureW, captureH, profile, Dump, opts, tagFacts);
            }
            NodeProgressState.SetStage("");

            // Cache the shaded (+overlay) base AFTER a successful save.
            if (!baseHit && captureSurface is not null)
            {
                // In deferred mode this runs as soon as the frame is queued, before the background
                // save happens. Store takes both the shaded surface and the overlay, so both
                // locals are cleared.
                SsShadedBaseCache.Store(doc, baseKey, captureSurface, overlay);
                captureSurface = null;  // Ownership transferred.
                overlay = null;
            }

            profile?.Counter("cap.casters", casters.Count);
            profile?.Add("cap.capture-width", captureW);
            profile?.Add("cap.shadow-width", shadowW);
            return outFolder;
        }
        catch (OutOfMemoryException)
        {
            // The rethrown exception carries the capture size that failed, and RunCapturePipeline
            // may respond to it with the 200% retry.
            throw SsCaptureSurfaceException.ForSurface(captureW, captureH);
        }
        finally
        {
            // Restoration runs on success and failure alike. Each step that can throw is wrapped
            // and logged, so one failed restore does not skip the rest.
            using var _restore = ProfileTimer.Start(profile, "cap.restore-ms");
            try { overlay?.Dispose(); } catch { }
            try { captureSurface?.Dispose(); } catch { }
            try { result?.Dispose(); } catch { }
            // Disabling the stroke again here covers a failure that happened between enabling it
            // and finishing the capture.
            try { if (stroke is not null) stroke.Enabled = false; } catch { }
            try { castShadows?.Dispose(); }
            catch (Exception ex)
            {
                DiagLog.Warn($"[SS] cast-shadows restore: {ex.Message}");
            }
            try
            {
                using var _colorRestore = ProfileTimer.Start(profile, "cap.restore-color-ms");
                colorOverride?.Dispose();
            }
            catch (Exception ex)
            {
                DiagLog.Warn($"[SS] color restore: {ex.Message}");
            }

            try
            {
                // The mode is restored only if it actually changed, which on a shaded-base cache
                // hit it normally has not.
                if (SsViewStyles.GetCurrentModeId(doc) != originalModeId)
                    SsViewStyles.RestoreModeByName(doc, originalModeName, originalModeId);
            }
            catch (Exception ex)
            {
                DiagLog.Warn($"[SS] mode restore: {ex.Message}");
            }
            RestoreGroundPlane(doc, originalGroundEnabled, originalGroundShadowOnly);

            RestoreAnalysisConduits(livePreviewState);
            try { frameScope?.Dispose(); }
            catch (Exception ex)
            {
                DiagLog.Warn($"[SS] frustum restore: {ex.Message}");
            }
            docQuiet.Dispose();
            // Both commits run after the scopes are disposed, on every exit path, failures
            // included.
            SsShadedBaseCache.Commit(doc);
            SsLayerColorOverride.Commit(doc);
            if (profile is not null)
                profile.Add("cap.doc-stamp-end", SsDocChangeStamp.Value);
        }
    }

    /// <summary>
    /// Public entry point for one frame. It returns the saved image path, or with a queue the path
    /// the queued job will save to. Surface exceptions become InvalidOperationException carrying
    /// sizing advice; any other exception passes through unchanged.
    /// </summary>
    public static string RunCapturePipeline(
        SsMassStack stack,
        OutputSettings output,
        SsLegacyCaptureOptions opts,
        DateTime dt,
        INodeProfileReporter? profile = null,
        SsCompositeQueue? compositeQueue = null,
        // Optional pre-baked stack for this frame; used instead of baking here.
        SsBakedStack? baked = null)
    {
        try
        {
            return RunCaptureAttempt(stack, output, opts, dt, profile, compositeQueue, baked);
        }
        // A surface failure at a high supersample scale falls back to 200%
        // before surfacing, so the animation keeps running instead of failing
        // every frame.
        catch (SsCaptureSurfaceException ex) when (opts.CaptureScalePercent > 200)
        {
            // Only the first fallback is logged; the counter below is still recorded on every
            // fallback.
            if (!_scaleFallbackLogged)
            {
                _scaleFallbackLogged = true;
                DiagLog.Warn($"[SS] capture surface failed at {opts.CaptureScalePercent}% — " +
                    $"retrying at 200% supersample: {ex.Message}");
            }
            profile?.Counter("cap.supersample-fallback", 1);
            try
            {
                // The retry reruns the whole attempt from scratch, after the failed attempt's
                // finally has already restored the document.
                return RunCaptureAttempt(stack, output, opts.WithCaptureScale(200), dt, profile,
                    compositeQueue, baked);
            }
            catch (SsCaptureSurfaceException ex2)
            {
                throw new InvalidOperationException(
                    $"Capture failed even at the reduced 200% supersample: {ex2.Message} " +
                    $"Reduce the output size (currently {output.Width}×{output.Height}) or close " +
                    "other applications and try again.");
            }
        }
        catch (SsCaptureSurfaceException ex)
        {
            // Reached when the capture scale is 200% or lower, where no smaller retry is tried.
            // For example, a failing 150% capture is reported directly.
            throw new InvalidOperationException(
                $"{ex.Message} Reduce the output size (currently {output.Width}×{output.Height}) " +
                "or close other applications and try again.");
        }
    }

    /// <summary>
    /// A ghost caster's own mask with every pixel already claimed by another
    /// caster's mask cleared, so the ghost's fill never doubles another caster's
    /// shade. Null when the caster is not a ghost, draws no shadow, has no mask,
    /// or nothing was cleared.
    /// </summary>
    internal static byte[]? GhostFillMask(IReadOnlyList<byte[]> masks, IReadOnlyList<SsMassLayer> casters, int index)
    {
        // An out-of-range index returns null instead of throwing, so callers may pass any caster
        // position.
        if (index < 0 || index >= masks.Count || index >= casters.Count)
            return null;
        if (!casters[index].Ghost)
            return null;
        // The invariant check comes before the opacity test, so a ghost caster with zero opacity
        // is still checked.
        SsGhostInvariant.Check(casters[index], "legacy capture composer");
        if (casters[index].ShadowOpacity <= 0)
            return null;
        var own = masks[index];
        if (own == null)
            return null;
        // Works on a copy, so the caller's mask list is never changed; only the clone gets
        // cleared.
        var claimed = (byte[])own.Clone();
        int cleared = 0;
        // Example: the own mask is [255,255,0] and another caster's is [0,128,255]. The copy
        // becomes [255,0,0] with cleared at 1. Null masks are skipped, and a shorter mask is
        // compared only over its length.
        for (int c = 0; c < masks.Count; c++)
        {
            if (c == index) continue;
            var other = masks[c];
            if (other == null) continue;
            int n = Math.Min(claimed.Length, other.Length);
            for (int p = 0; p < n; p++)
            {
                if (other[p] != 0 && claimed[p] != 0)
                {
                    claimed[p] = 0;
                    cleared++;
                }
            }
        }
        // Returns null when nothing overlaps, so the caller uses the raw mask and skips a second
        // conditioning pass for the stroke.
        if (cleared == 0) return null;
        DiagLog.Info($"[GhostMask] fill made disjoint: {cleared} px already claimed by a caster");
        return claimed;
    }

    /// <summary>
    /// One mask per caster; the traced GhostMask, when present, replaces the
    /// first ghost caster's own mask at its index.
    /// </summary>
    internal static List<byte[]> MasksWithGhost(SsShadowTraceResult traced, IReadOnlyList<SsMassLayer> casters)
    {
        // Expects CasterMasks to hold an entry for every caster index. Only the first ghost caster
        // receives GhostMask; any later ghost keeps its own traced mask.
        var masks = new List<byte[]>(casters.Count);
        int ghostSlot = -1;
        if (traced.GhostMask != null)
        {
            for (int c = 0; c < casters.Count; c++)
            {
                if (casters[c].Ghost) { ghostSlot = c; break; }
            }
        }
        for (int c = 0; c < casters.Count; c++)
            masks.Add(c == ghostSlot ? traced.GhostMask! : traced.CasterMasks[c]);
        // The count of non-zero bytes is only used for the log line.
        if (ghostSlot >= 0)
        {
            int claimedPx = 0;
            var gm = traced.GhostMask;
            if (gm != null)
                foreach (var b in gm) if (b != 0) claimedPx++;
            DiagLog.Info($"[GhostMask] {(traced.GhostMask == null ? "null" : claimedPx + " px")} into slot {ghostSlot}");
        }
        return masks;
    }

    /// <summary>
    /// Below-horizon sun: a zero sun direction switches the capture to the
    /// neutral night composite.
    /// </summary>
    internal static bool SunIsDown(RhinoDoc doc)
    {
        // SsSunControl reports a zero vector for a sun below the horizon; any non-zero direction
        // counts as daytime.
        return SsSunControl.GetSunDirection(doc).IsZero;
    }

    /// <summary>
    /// Scene-wide neutral shade over every pixel the geometry covers, using the
    /// night colour and opacity from the output settings.
    /// </summary>
    private static void CompositeNightShade(RhinoDoc doc, SsMassStack stackSource,
        SsBakedStack? baked, OutputSettings output, SsLegacyCaptureOptions opts,
        int shadowW, int shadowH,
        Bitmap result, INodeProfileReporter? profile, Action<Bitmap, string> Dump)
    {
        // Opacity is a percentage clamped to 0–100. Zero skips the bake, the BVH and the trace
        // altogether.
        int nightOpacity = Math.Clamp(output.NightShadeOpacity, 0, 100);
        if (nightOpacity == 0) return;
        if (baked == null)
        {
            using var _nb = ProfileTimer.Start(profile, "cap.night-bake-ms");
            // Without a pre-baked stack the meshes are baked here. The new baked instance misses
            // the per-stack BVH table but can still hit the content cache through its signature.
            baked = SsCaptureEngine.BakeMeshes(stackSource, doc);
        }

        // Only the BVH is needed, because the night pass uses primary-ray hits and casts no shadow
        // rays.
        var bvh = GetOrBuildTraceBvh(doc, baked, profile).Bvh;

        var vp = doc.Views.ActiveView?.ActiveViewport
            ?? throw new InvalidOperationException("No active viewport for the night-shade pass.");
        // The camera is built at shadow resolution, so the mask matches the size that the
        // conditioning and overlay calls below are given.
        var camera = SsTraceCameraRhino.FromViewport(vp, shadowW, shadowH);

        // The primary-ray G-buffer is reused when the BVH and camera match the
        // previous capture.
        var camKey = CameraKey(camera);
        SsTraceGBuffer? gbuf = null;
        lock (_contentCacheLock)
        {
            // Reuse needs the same BVH instance and an identical camera key. TraceRawCasterMasks
            // shares this same slot.
            if (_gbufferCache is { } gc && ReferenceEquals(gc.Bvh, bvh) && gc.CameraKey == camKey)
                gbuf = gc.GBuffer;
        }
        if (gbuf == null)
        {
            using (ProfileTimer.Start(profile, "cap.night-primary-ms"))
                gbuf = SsShadowTracer.TracePrimary(bvh, camera);
            lock (_contentCacheLock)
                _gbufferCache = (bvh, camKey, gbuf);
        }

        // Every pixel whose primary ray hit a triangle becomes 255; misses stay 0, so pixels that
        // hit no geometry are never shaded.
        var mask = new byte[shadowW * shadowH];
        var hitTri = gbuf.HitTri;
        for (int i = 0; i < mask.Length; i++)
            if (hitTri[i] >= 0) mask[i] = 255;
        // Softness follows the same rule as the shadow masks: divide by 16, then clamp to 0..4.
        // For example, ShadowMaskSoftness 40 gives 2.
        var conditioned = SsBitmapEngine.ConditionTraceMaskBytes(mask, shadowW, shadowH,
            Math.Clamp(opts.ShadowMaskSoftness / 16, 0, 4));
        // Unset or unparseable night colour falls back to black.
        var nightColor = ColorHelper.FromHex(output.NightShadeColor, DrawColor.Black);
        // Example: NightShadeOpacity 60 becomes an alpha of 60·255/100 = 153.
        SsBitmapEngine.OverlayColorMaskFromBytes(result, conditioned, shadowW, shadowH, nightColor, OpacityByte(nightOpacity));
        Dump(result, "after-night-shade");

        DiagLog.Info("[Capture] night shade — sun below horizon, neutral scene-wide overlay");
    }

    /// <summary>
    /// Uses the configured folder when it contains non-space text. Otherwise it uses a shadowstudy
    /// folder next to the saved document, or under My Documents when the document has no path.
    /// </summary>
    internal static string ResolveOutputFolder(RhinoDoc doc, OutputSettings output)
    {
        var folder = output.Folder;
        if (!string.IsNullOrWhiteSpace(folder))
            return folder;
        var docPath = doc.Path;
        if (string.IsNullOrEmpty(docPath))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "shadowstudy");
        return Path.Combine(Path.GetDirectoryName(docPath)!, "shadowstudy");
    }

    /// <summary>
    /// File names have minute resolution, so two frames in the same minute share a base name. With
    /// overwrite on, the later frame replaces the earlier one; with it off, the later one tries _2,
    /// _3 and so on up to _9999.
    /// </summary>
    private static string ResolveOutputPath(string folder, DateTime dt, bool overwrite)
    {
        // Creating the folder here also covers the fallback folders, which RunCaptureAttempt only
        // creates when output.Folder is set.
        Directory.CreateDirectory(folder);
        var fileName = $"shadow_{dt:yyyy-MM-dd_HHmm}.png";
        var path = Path.Combine(folder, fileName);
        if (overwrite || !File.Exists(path))
            return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (int n = 2; n < 10000; n++)
        {
            path = Path.Combine(folder, $"{stem}_{n}{ext}");
            if (!File.Exists(path))
                break;
        }
        return path;
    }

    /// <summary>
    /// Returns a dump that ignores its arguments, plus no directory, whatever the options say.
    /// </summary>
    private static (Action<Bitmap, string> Dump, string? DumpDir) BuildDebugDump(
        SsLegacyCaptureOptions opts, string outputFolder, DateTime dt)
    {
        return ((_, _) => { }, null);
    }

    /// <summary>
    /// Converts a percentage to alpha with integer truncation: 50 gives 127 and 100 gives 255. The
    /// result is clamped to 0..255 after scaling.
    /// </summary>
    private static byte OpacityByte(int percent)
    {
        return (byte)Math.Clamp(percent * 255 / 100, 0, 255);
    }

    // Transparent capture of the layers that do not receive shadows; every other
    // layer is hidden for the pass.
    private static Bitmap? CaptureOverlayPass(RhinoDoc doc, SsMassStack stack, int captureW, int captureH,
        int strokeScale, INodeProfileReporter? profile, Action<Bitmap, string> dump)
    {
        // Selects the stack layers that do not receive shadows and exist in the document; names
        // not found in the document drop out.
        var overlayLayers = stack.Layers
            .Where(l => !l.ReceivesShadow)
            .Select(l => SsCaptureEngine.FindLayer(doc, l.Name))
            .Where(l => l != null)
            .Select(l => l!)
            .ToList();
        // Returns null when no such layer exists, and callers then skip the overlay composite.
        if (overlayLayers.Count == 0)
            return null;

        // keep holds the overlay layers themselves. keepWithParents adds their ancestors, which
        // stay visible so their child layers can still be drawn.
        var keep = new HashSet<int>(overlayLayers.Select(l => l.Index));
        var keepWithParents = new HashSet<int>(keep);
        foreach (var layer in overlayLayers)
        {
            var parentId = layer.ParentLayerId;
            // Walks up toward the root layer. It stops early when a parent is missing or already
            // recorded, so a shared ancestor is walked only once.
            while (parentId != Guid.Empty)
            {
                var parent = doc.Layers.FindId(parentId);
                if (parent == null || !keepWithParents.Add(parent.Index))
                    break;
                parentId = parent.ParentLayerId;
            }
        }

        // All layer visibility changes go through this scope, which is disposed when the method
        // returns, after the capture.
        using var visibility = new SsLayerVisibilityScope(doc);
        foreach (var layer in doc.Layers)
        {
            // Deleted layers and the overlay layers themselves are left untouched.
            if (layer.IsDeleted || keep.Contains(layer.Index))
                continue;
            // Parents of kept layers stay visible; only their own objects hide.
            if (keepWithParents.Contains(layer.Index) || !visibility.TrySetLayerVisible(layer, false))
                visibility.HideLayerObjects(layer.Index);
        }

        // Builds strokes for the overlay layers only, drawn during the transparent capture so
        // their edges end up in the overlay bitmap.
        var stroke = BuildStrokeConduit(doc, stack.Layers.Where(l => !l.ReceivesShadow).ToList(), strokeScale);
        if (stroke is not null) stroke.Enabled = true;
        try
        {
            // A transparent capture, so only the kept layers and their strokes carry opaque pixels
            // into the overlay composite.
            var overlay = CaptureSettled(doc, captureW, captureH, transparent: true, profile: profile);
            dump(overlay, "overlay");
            return overlay;
        }
        finally
        {
            if (stroke is not null) stroke.Enabled = false;
        }
    }

    /// <summary>
    /// When redraw is off, it is switched on so the mode change gets drawn, the viewport is given a
    /// settle wait of 60, and the finally switches redraw off again. When redraw is already on,
    /// only ApplyMode runs.
    /// </summary>
    private static void ApplyModeEnsured(RhinoDoc doc, string modeName)
    {
        bool redrawWasEnabled = doc.Views.RedrawEnabled;
        try
        {
            if (!redrawWasEnabled)
                doc.Views.RedrawEnabled = true;
            SsViewStyles.ApplyMode(doc, modeName);
            if (!redrawWasEnabled)
                SsViewportSettle.Wait(doc, 60);
        }
        finally
        {
            if (!redrawWasEnabled)
                doc.Views.RedrawEnabled = false;
        }
    }

    // One retry after a settle wait when the first capture comes back black.
    private static Bitmap CaptureSettled(RhinoDoc doc, int w, int h, bool transparent, INodeProfileReporter? profile)
    {
        // The retry's bitmap is returned without being checked again, even if it is black too.
        var bmp = Capture32(doc, w, h, transparent);
        if (!SsBitmapEngine.LooksLikeBlackFrame(bmp, 5))
            return bmp;
        bmp.Dispose();
        // Pairs with the zero recorded for this counter at the start of the attempt.
        profile?.Counter("cap.settle-retries", 1);
        using (ProfileTimer.Start(profile, "cap.settle-retry-ms"))
            SsViewportSettle.Wait(doc, 120);
        return Capture32(doc, w, h, transparent);
    }

    /// <summary>
    /// Throws a surface exception when the viewport returns no bitmap, which RunCapturePipeline may
    /// answer with the 200% retry. Otherwise it returns a 32-bit ARGB or PARGB bitmap.
    /// </summary>
    internal static Bitmap Capture32(RhinoDoc doc, int w, int h, bool transparent)
    {
        var bmp = SsViewStyles.CaptureBitmap(doc, w, h, transparent);
        if (bmp is null)
            throw new SsCaptureSurfaceException(
                $"The viewport capture returned no image at {w}×{h} — the graphics driver " +
                "likely refused an offscreen surface that large.");
        return Ensure32bpp(bmp);
    }

    /// <summary>
    /// Always allocates a new 32bpp ARGB bitmap and draws the source unscaled at the origin; the
    /// source stays with the caller.
    /// </summary>
    internal static Bitmap Clone32(Bitmap src)
    {
        var copy = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(copy))
            g.DrawImageUnscaled(src, 0, 0);
        return copy;
    }

    /// <summary>
    /// Either 32-bit format passes through unchanged. Any other format is redrawn into a new ARGB
    /// bitmap and the source is disposed, so callers must use only the bitmap returned.
    /// </summary>
    private static Bitmap Ensure32bpp(Bitmap src)
    {
        if (src.PixelFormat == PixelFormat.Format32bppArgb || src.PixelFormat == PixelFormat.Format32bppPArgb)
            return src;
        var converted = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(converted))
            g.DrawImageUnscaled(src, 0, 0);
        src.Dispose();
        return converted;
    }

    /// <summary>
    /// Example: a 1920×1080 output at 300%, with a max dimension of at least 5760, gives a
    /// 5760×3240 capture and strokeScale 3. A ShadowScalePercent of 150 is raised to 200 and capped
    /// at 300, so shadows are traced at 3840×2160. A ShadowScalePercent of 0 traces at capture
    /// size.
    /// </summary>
    private static void ComputeCaptureSize(OutputSettings output, SsLegacyCaptureOptions opts,
        out int captureW, out int captureH, out int shadowW, out int shadowH, out int strokeScale)
    {
        int scale = opts.CaptureScalePercent > 0 ? opts.CaptureScalePercent : 100;
        // The max dimension is clamped to 256..262144 and applied to each axis separately, so
        // clipping one axis can change the capture aspect. strokeScale then follows the larger of
        // the two capture-to-output ratios.
        int maxDim = Math.Clamp(opts.CaptureMaxDimension, 256, 262144);
        captureW = Math.Min(maxDim, Math.Max(1, output.Width * scale / 100));
        captureH = Math.Min(maxDim, Math.Max(1, output.Height * scale / 100));
        strokeScale = Math.Max(1, (int)Math.Round(Math.Max(
            (double)captureW / Math.Max(1, output.Width),
            (double)captureH / Math.Max(1, output.Height))));
        // The shadow scale is at least 200 and never above the capture scale. At a 100% capture it
        // is therefore 100.
        int shadowScale = opts.ShadowScalePercent > 0
            ? Math.Min(Math.Max(200, opts.ShadowScalePercent), scale)
            : scale;
        shadowW = Math.Max(1, (int)Math.Round((double)captureW * shadowScale / scale));
        shadowH = Math.Max(1, (int)Math.Round((double)captureH * shadowScale / scale));
    }

    /// <summary>
    /// Returns the disposable scope; the caller keeps it open across a batch of frames and disposes
    /// it afterwards.
    /// </summary>
    public static IDisposable BeginBatchCaptureScope(SsLegacyCaptureOptions opts)
    {
        return new SsBatchCaptureScope(opts);
    }

    // ~7 capture-size 32bpp surfaces at peak; the estimate must fit twice into
    // the memory currently available.
    private static void CheckMemoryBudget(int captureW, int captureH)
    {
        // Example: an 8000×6000 capture is estimated at 8000·6000·4·7 = 1,344,000,000 bytes, about
        // 1281 MB. The check throws when less than twice that, about 2563 MB, is available.
        long peakBytes = (long)captureW * captureH * 4 * 7;
        var info = GC.GetGCMemoryInfo();
        // Available memory is the total available to the GC minus the current memory load. When
        // that comes out zero or negative, the check is skipped instead of failing.
        long availableBytes = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
        if (availableBytes > 0 && peakBytes * 2 > availableBytes)
        {
            long peakMb = peakBytes / (1024 * 1024);
            long availableMb = availableBytes / (1024 * 1024);
            throw new SsCaptureSurfaceException(
                $"Not enough memory for a {captureW}×{captureH} capture " +
                $"(~{peakMb} MB peak, {availableMb} MB available).");
        }
    }

    /// <summary>
    /// Turns the ground plane on in shadow-only mode for the capture. If reading the ground plane
    /// fails, both originals stay null and the restore later does nothing.
    /// </summary>
    private static void SetCaptureGroundPlane(RhinoDoc doc, out bool? originalEnabled, out bool? originalShadowOnly)
    {
        originalEnabled = null;
        originalShadowOnly = null;
        try
        {
            var ground = doc.GroundPlane;
            originalEnabled = ground.Enabled;
            originalShadowOnly = ground.ShadowOnly;
            ground.Enabled = true;
            ground.ShadowOnly = true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[SS] ground-plane set: " + ex.Message);
        }
    }

    /// <summary>
    /// Restores only when both originals were read. Errors are logged rather than thrown, so they
    /// cannot abort the rest of the finally.
    /// </summary>
    private static void RestoreGroundPlane(RhinoDoc doc, bool? originalEnabled, bool? originalShadowOnly)
    {
        try
        {
            if (originalEnabled is bool enabled && originalShadowOnly is bool shadowOnly)
            {
                var ground = doc.GroundPlane;
                ground.Enabled = enabled;
                ground.ShadowOnly = shadowOnly;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[SS] ground-plane restore: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds one entry per resolved line style whose layer has objects. Fills are transparent with
    /// zero weight, so only edges and curves are drawn. Returns null when no layer has anything to
    /// stroke, and every caller checks for that.
    /// </summary>
    private static SsStrokeConduit? BuildStrokeConduit(RhinoDoc doc, IReadOnlyList<SsMassLayer> layers, int strokeScale)
    {
        var entries = new List<SsStrokeConduit.LayerEntry>();
        foreach (var style in SsMassLineStyle.Resolve(layers, strokeScale, false))
        {
            var ids = SsCaptureEngine.GetLayerObjectIds(doc, style.LayerName);
            if (ids.Count == 0)
                continue;
            entries.Add(new SsStrokeConduit.LayerEntry
            {
                Ids = ids,
                Color = DrawColor.Transparent,
                Weight = 0,
                EdgeColor = style.EdgeColor,
                EdgeWeight = style.EdgeWeight,
                CurveColor = style.CurveColor,
                CurveWeight = style.CurveWeight,
                CurveDash = style.CurveDash,
                CurveDashMm = style.CurveDashMm,
                CurveGapMm = style.CurveGapMm,
            });
        }
        if (entries.Count <= 0)
            return null;
        return new SsStrokeConduit(doc, entries, false, CaptureStrokeSlot);
    }

    /// <summary>
    /// Returns the suspended conduit states, which the attempt's finally passes unchanged to
    /// RestoreAnalysisConduits.
    /// </summary>
    private static IReadOnlyList<SsLivePreviewConduits.ConduitState> DisableAnalysisConduits()
    {
        return SsLivePreviewConduits.SuspendForCapture();
    }

    private static void RestoreAnalysisConduits(IReadOnlyList<SsLivePreviewConduits.ConduitState> were)
    {
        SsLivePreviewConduits.RestoreAfterCapture(were);
    }

    // All caster fills first, then all strokes on top, into one transparent layer.
    internal static Bitmap ComposeShadowLayer(IReadOnlyList<byte[]> rawMasks, IReadOnlyList<SsMassLayer> casters,
        SsLegacyCaptureOptions opts, int shadowW, int shadowH, int captureW, int captureH, int strokeScale,
        INodeProfileReporter? profile, Action<Bitmap, string>? dump = null,
        PixelFormat format = PixelFormat.Format32bppPArgb)
    {
        // The layer is created at capture size in the requested format. The caller owns it on
        // success; on failure it is disposed here.
        var layer = new Bitmap(captureW, captureH, format);
        var stroked = new List<(SsCompositeLayer Prepared, int Index)>();
        try
        {
            int count = Math.Min(rawMasks.Count, casters.Count);
            for (int i = 0; i < count; i++)
            {
                // Each caster's fill uses its ghost fill mask when one applies and its raw mask
                // otherwise. PrepareTraceMask always builds the stroke from the raw mask.
                var prepared = PrepareTraceMask(rawMasks[i], casters[i], opts, shadowW, shadowH,
                    captureW, captureH, strokeScale, profile, GhostFillMask(rawMasks, casters, i));
                try
                {
                    // All fills are added into the same layer before any stroke is blended, so no
                    // caster's fill can cover another caster's stroke.
                    using (ProfileTimer.Start(profile, "cap.mask-blend-ms"))
                        AddFillTraceMask(layer, prepared, casters[i]);
                    dump?.Invoke(layer, $"after-caster{i}");
                    profile?.Flush();
                }
                catch
                {
                    // prepared has not been added to stroked yet, so the finally would miss it; it
                    // is disposed here before rethrowing.
                    prepared.Dispose();
                    throw;
                }
                // Layers with a stroke are kept until the stroke pass; the rest are released at
                // once so fewer buffers are alive together.
                if (prepared.Stroke != null)
                    stroked.Add((prepared, i));
                else
                    prepared.Dispose();
            }

            foreach (var (prepared, index) in stroked)
            {
                using (ProfileTimer.Start(profile, "cap.mask-blend-ms"))
                    BlendStrokeTraceMask(layer, prepared, casters[index]);
            }
            if (stroked.Count > 0)
                dump?.Invoke(layer, "after-strokes");
        }
        catch
        {
            layer.Dispose();
            throw;
        }
        finally
        {
            // Releases every kept layer on both success and failure.
            foreach (var (prepared, _) in stroked)
                prepared.Dispose();
        }
        return layer;
    }

    /// <summary>
    /// Builds the whole shadow layer in premultiplied ARGB, then composites it source-over onto
    /// result in a single pass. The layer is disposed when the method exits.
    /// </summary>
    internal static void CompositeShadowLayerOnto(Bitmap result, IReadOnlyList<byte[]> rawMasks,
        IReadOnlyList<SsMassLayer> casters, SsLegacyCaptureOptions opts, int shadowW, int shadowH,
        int captureW, int captureH, int strokeScale, INodeProfileReporter? profile,
        Action<Bitmap, string>? dump = null)
    {
        using var shadowLayer = ComposeShadowLayer(rawMasks, casters, opts, shadowW, shadowH,
            captureW, captureH, strokeScale, profile, dump, PixelFormat.Format32bppPArgb);
        using var _ = ProfileTimer.Start(profile, "cap.shadow-layer-composite-ms");
        SsBitmapEngine.OverlayBitmapSourceOver(result, shadowLayer, result, 0, 0, 255,
            SsBitmapEngine.OverlayQuality.HighQuality, CancellationToken.None);
    }

    /// <summary>
    /// Returns null when there is no tag layout or it has no work. The frame width comes from the
    /// last applied export frame and is null when none was applied.
    /// </summary>
    internal static SsTagFacts? BuildTagFacts(RhinoDoc doc, SsMassStack stack, OutputSettings output,
        DateTime dt, SsLegacyCaptureOptions opts)
    {
        var layout = opts.TagLayout;
        if (layout == null || !layout.HasWork)
            return null;
        double? frameWidth = SsCaptureFrameScope.LastApplied?.Width;
        var facts = SsTagFactsBuilder.Capture(doc, stack, output, dt, opts.TagLocation, frameWidth,
            opts.TagFrameIndex, opts.TagFrameCount, opts.ExportFrame);
        // With no plan yet, one is built from this frame's facts alone and passed to WithTagPlan.
        if (opts.TagPlan == null)
            opts.WithTagPlan(SsTagPlanner.Build(opts.TagLayout, new[] { facts }, output.Width, output.Height));
        // Once a plan is present, the facts are extended with the plan's legend-union rows.
        if (opts.TagPlan != null)
            return SsTagPlanner.WithRows(facts, opts.TagPlan.LegendUnion);
        return facts;
    }

    /// <summary>
    /// Round-trip formatting changes the key whenever any camera double changes at all, so a cached
    /// G-buffer is reused only for an identical pose, frustum, projection and resolution.
    /// </summary>
    private static string CameraKey(in SsTraceCamera c)
    {
        return $"{c.Location.X:R},{c.Location.Y:R},{c.Location.Z:R}" +
            $"|{c.AxisX.X:R},{c.AxisX.Y:R},{c.AxisX.Z:R}" +
            $"|{c.AxisY.X:R},{c.AxisY.Y:R},{c.AxisY.Z:R}" +
            $"|{c.AxisZ.X:R},{c.AxisZ.Y:R},{c.AxisZ.Z:R}" +
            $"|{c.FrustumLeft:R},{c.FrustumRight:R},{c.FrustumBottom:R},{c.FrustumTop:R},{c.FrustumNear:R}" +
            $"|{c.IsParallel}|{c.Width}x{c.Height}";
    }

    /// <summary>
    /// Each layer adds its name, then flag letters (c or n for caster, r receives, o occludes, g
    /// ghost, k cutaway, with - when unset), then its mesh hash. The receiver-mesh hash, building
    /// face count and round-trip ground Z end the string, so geometry, flag and ground changes all
    /// show up in it.
    /// </summary>
    internal static string SceneSignature(SsBakedStack baked)
    {
        var sb = new StringBuilder(256);
        foreach (var (layer, mesh) in baked.CasterMeshes)
        {
            sb.Append(layer.Name).Append('|')
                .Append(layer.IsCaster ? 'c' : 'n').Append('|')
                .Append(layer.ReceivesShadow ? 'r' : '-')
                .Append(layer.Occludes ? 'o' : '-')
                .Append(layer.Ghost ? 'g' : '-')
                .Append(layer.IsCutaway ? 'k' : '-').Append('|')
                .Append(MeshHash(mesh)).Append(';');
        }
        sb.Append(MeshHash(baked.SceneReceiverMesh)).Append('|')
            .Append(baked.BuildingFaceCount).Append('|')
            .Append(baked.GroundZ.ToString("R"));
        return sb.ToString();
    }

    /// <summary>
    /// Used only in the content-miss log. For example, "abcX…" against "abcY…" reports index 3 with
    /// up to 48 characters of each string, starting 24 before that index. When one string is a
    /// prefix of the other, it reports the shorter length.
    /// </summary>
    private static string _FirstDiff(string a, string b)
    {
        int common = Math.Min(a.Length, b.Length);
        for (int i = 0; i < common; i++)
        {
            if (a[i] != b[i])
            {
                int start = Math.Max(0, i - 24);
                return $"{i} '{a.Substring(start, Math.Min(48, a.Length - start))}'" +
                    $" vs '{b.Substring(start, Math.Min(48, b.Length - start))}'";
            }
        }
        if (a.Length != b.Length)
            return $"{common} (one is a prefix of the other)";
        return "none (equal)";
    }

    /// <summary>
    /// A null mesh hashes to 0. The memo is keyed by mesh instance and held weakly, so each
    /// instance is hashed once while it is alive.
    /// </summary>
    private static ulong MeshHash(Mesh? mesh)
    {
        if (mesh is null)
            return 0;
        if (_meshHashMemo.TryGetValue(mesh, out var boxed))
            return (ulong)boxed;
        ulong hash = MeshHashCore(mesh);
        _meshHashMemo.Add(mesh, hash);
        return hash;
    }

    /// <summary>
    /// An FNV-1a-style hash over 32-bit words rather than bytes. Starting from the 64-bit offset
    /// basis, it XORs in each vertex coordinate's float bits and then each face index, multiplying
    /// by the 64-bit FNV prime after each one.
    /// </summary>
    private static ulong MeshHashCore(Mesh mesh)
    {
        ulong h = 14695981039346656037UL;
        void Mix(int bits)
        {
            h = (h ^ (uint)bits) * 1099511628211UL;
        }
        foreach (var v in mesh.Vertices.ToPoint3fArray())
        {
            Mix(BitConverter.SingleToInt32Bits(v.X));
            Mix(BitConverter.SingleToInt32Bits(v.Y));
            Mix(BitConverter.SingleToInt32Bits(v.Z));
        }
        foreach (int index in mesh.Faces.ToIntArray(false))
            Mix(index);
        return h;
    }

    /// <summary>
    /// Looks up the BVH in three levels. First comes a hit for this exact baked instance. Next,
    /// under the lock, the single content entry is used when both document serial and signature
    /// match, and it is linked to this instance. Otherwise a fresh build becomes both the instance
    /// entry and the new content entry.
    /// </summary>
    internal static (SsTraceScene Scene, SsTraceBvh Bvh) GetOrBuildTraceBvh(RhinoDoc doc, SsBakedStack baked,
        INodeProfileReporter? profile)
    {
        if (_traceBvhCache.TryGetValue(baked, out var cached))
        {
            profile?.Counter("cap.trace-bvh-cache-hits", 1);
            return (cached.Item1, cached.Item2);
        }

        string signature;
        using (ProfileTimer.Start(profile, "cap.trace-fingerprint-ms"))
        using (DiagLog.Time("[Trace.fingerprint]"))
            signature = SceneSignature(baked);

        lock (_contentCacheLock)
        {
            if (_contentCache is { } hit && hit.Serial == doc.RuntimeSerialNumber && hit.Signature == signature)
            {
                // Registers the content hit under this baked instance, so its next lookup skips
                // computing the signature.
                _traceBvhCache.Add(baked, hit.Scene);
                profile?.Counter("cap.trace-bvh-content-hits", 1);
                return (hit.Scene.Item1, hit.Scene.Item2);
            }
            // Logs why the content entry missed: either a different document, or the position
            // where the two signatures first differ.
            if (_contentCache is { } prev)
                DiagLog.Info("[Trace.content-miss] " + (prev.Serial != doc.RuntimeSerialNumber
                    ? $"doc serial {prev.Serial} -> {doc.RuntimeSerialNumber}"
                    : $"signature len {prev.Signature.Length} -> {signature.Length}, " +
                      $"firstDiff={_FirstDiff(prev.Signature, signature)}"));
            else
                DiagLog.Info("[Trace.content-miss] no previous entry (first build)");
        }

        // Each part tuple holds the mesh, caster index, receives, occludes, ghost and cutaway
        // flags.
        var parts = new List<(Mesh, int, bool, bool, bool, bool)>(baked.CasterMeshes.Count + 1);
        int casterIndex = 0;
        foreach (var (layer, mesh) in baked.CasterMeshes)
        {
            // Caster indices count casters only, in baked order, and non-casters get -1. For
            // example, layers caster, non-caster, caster get 0, -1, 1.
            int index = layer.IsCaster ? casterIndex++ : -1;
            parts.Add((mesh, index, layer.ReceivesShadow, layer.Occludes, layer.Ghost, layer.IsCutaway));
        }
        // The ground mesh is added as a non-caster that receives and occludes.
        if (baked.GroundMesh is not null)
            parts.Add((baked.GroundMesh, -1, true, true, false, false));

        SsTraceScene scene;
        SsTraceBvh bvh;
        // The grafted path reuses cached per-part structures and reports part hits and misses as
        // the change in the cache counters around the build. Otherwise the whole scene and BVH are
        // built from scratch.
        if (GraftedBvh)
        {
            int hitsBefore = SsTracePartCache.Hits;
            int missesBefore = SsTracePartCache.Misses;
            using (ProfileTimer.Start(profile, "cap.trace-bvh-build-ms"))
            using (DiagLog.Time("[Trace.bvh-build] cached parts"))
                (scene, bvh) = SsTracePartCache.Build(parts, baked.GroundZ);
            int partHits = SsTracePartCache.Hits - hitsBefore;
            int partMisses = SsTracePartCache.Misses - missesBefore;
            profile?.Counter("cap.trace-part-hits", partHits);
            profile?.Counter("cap.trace-part-misses", partMisses);
            DiagLog.Info($"[Trace.parts] {partHits} reused, {partMisses} rebuilt, {scene.TriangleCount} tris");
        }
        else
        {
            using (ProfileTimer.Start(profile, "cap.trace-scene-build-ms"))
            using (DiagLog.Time("[Trace.scene-build]"))
                scene = SsTraceSceneBuilder.Build(parts, baked.GroundZ);
            using (ProfileTimer.Start(profile, "cap.trace-bvh-build-ms"))
            using (DiagLog.Time($"[Trace.bvh-build] {scene.TriangleCount} tris"))
                bvh = SsTraceBvh.Build(scene);
        }

        // A fresh build records zero cache hits for this capture.
        profile?.Counter("cap.trace-bvh-cache-hits", 0);
        profile?.Add("cap.trace-triangles", scene.TriangleCount);
        var entry = Tuple.Create(scene, bvh);
        // The weak table keeps this entry only as long as the baked stack stays reachable.
        _traceBvhCache.Add(baked, entry);
        lock (_contentCacheLock)
            _contentCache = (doc.RuntimeSerialNumber, signature, entry);
        return (scene, bvh);
    }

    /// <summary>
    /// A below-horizon sun goes straight to night shade even when casters exist; otherwise the
    /// casters are traced and their masks composited onto result.
    /// </summary>
    private static void RunTracedShadowPasses(RhinoDoc doc, SsMassStack stackSource, SsBakedStack? baked,
        IReadOnlyList<SsMassLayer> casters, OutputSettings output, SsLegacyCaptureOptions opts,
        int shadowW, int shadowH, int captureW, int captureH, int strokeScale, Bitmap result,
        INodeProfileReporter? profile, Action<Bitmap, string> Dump)
    {
        if (SunIsDown(doc))
        {
            CompositeNightShade(doc, stackSource, baked, output, opts, shadowW, shadowH, result, profile, Dump);
            return;
        }

        var masks = TraceRawCasterMasks(doc, stackSource, baked, casters, shadowW, shadowH, profile, opts.TraceDevice);
        // The raw per-caster masks go to the dump when CaptureDebug is set or
        // APERTURE_DEBUG_CAPTURE is 1. With the dump BuildDebugDump returns, these bitmaps are
        // created and disposed without being written.
        if (opts.CaptureDebug || Environment.GetEnvironmentVariable("APERTURE_DEBUG_CAPTURE") == "1")
        {
            for (int i = 0; i < casters.Count && i < masks.Count; i++)
            {
                using var raw = SsBitmapEngine.TraceMaskToBitmap(masks[i], shadowW, shadowH, shadowW, shadowH);
                Dump(raw, $"trace-raw-caster{i}");
            }
        }
        CompositeShadowLayerOnto(result, masks, casters, opts, shadowW, shadowH, captureW, captureH,
            strokeScale, profile, Dump);
    }

    /// <summary>
    /// Single-caster path: fill and stroke go straight onto result with source-over blending. There
    /// is no ghost fill mask and no separate shadow layer.
    /// </summary>
    public static void CompositeTraceMask(Bitmap result, byte[] rawMask, SsMassLayer caster,
        SsLegacyCaptureOptions opts, int shadowW, int shadowH, int captureW, int captureH, int strokeScale,
        INodeProfileReporter? profile)
    {
        using var prepared = PrepareTraceMask(rawMask, caster, opts, shadowW, shadowH, captureW, captureH,
            strokeScale, profile, null);
        using var _ = ProfileTimer.Start(profile, "cap.mask-blend-ms");
        var fill = ColorHelper.FromHex(caster.ShadowFill, DrawColor.Black);
        SsBitmapEngine.OverlayColorMaskFromBytes(result, prepared.Conditioned, prepared.ConditionedWidth,
            prepared.ConditionedHeight, fill, OpacityByte(caster.ShadowOpacity));
        BlendStrokeTraceMask(result, prepared, caster);
    }

    // The stroke always follows the caster's own raw mask, even when a ghost
    // fill mask replaces the fill.
    public static SsCompositeLayer PrepareTraceMask(byte[] rawMask, SsMassLayer caster, SsLegacyCaptureOptions opts,
        int shadowW, int shadowH, int captureW, int captureH, int strokeScale, INodeProfileReporter? profile,
        byte[]? fillMask = null)
    {
        // Softness divides ShadowMaskSoftness by 16 and clamps the result to 0..4: 40 gives 2, and
        // 100 gives 4.
        int softness = Math.Clamp(opts.ShadowMaskSoftness / 16, 0, 4);
        byte[] conditioned;
        using (ProfileTimer.Start(profile, "cap.mask-condition-ms"))
            conditioned = SsBitmapEngine.ConditionTraceMaskBytes(fillMask ?? rawMask, shadowW, shadowH, softness);

        byte[]? stroke = null;
        // A weight of zero or less means no stroke; Stroke stays null and the blend steps skip it.
        if (caster.ShadowStrokeWeight > 0)
        {
            // The stroke width in capture pixels is the weight times strokeScale, at least 1. For
            // example, weight 2 at strokeScale 3 gives 6. The stroke is drawn on the inner side at
            // capture size, while the fill stays at shadow size.
            using (ProfileTimer.Start(profile, "cap.mask-stroke-ms"))
                stroke = SsBitmapEngine.MakeStrokeBytesFromBytes(
                    fillMask == null
                        ? conditioned
                        : SsBitmapEngine.ConditionTraceMaskBytes(rawMask, shadowW, shadowH, softness),
                    shadowW, shadowH, captureW, captureH,
                    Math.Max(1, caster.ShadowStrokeWeight * Math.Max(1, strokeScale)),
                    128, Math.Max(0, opts.StrokeAaPasses), SsBitmapEngine.StrokeSide.Inner);
        }

        // Fill and stroke carry separate sizes because the fill is at shadow resolution and the
        // stroke at capture resolution.
        return new SsCompositeLayer
        {
            Conditioned = conditioned,
            ConditionedWidth = shadowW,
            ConditionedHeight = shadowH,
            Stroke = stroke,
            StrokeWidth = captureW,
            StrokeHeight = captureH,
        };
    }

    /// <summary>
    /// An unset or unparseable fill colour falls back to black. The fill is applied with
    /// AddColorMaskFromBytes, unlike the stroke and single-caster paths, which overlay.
    /// </summary>
    public static void AddFillTraceMask(Bitmap layer, SsCompositeLayer prepared, SsMassLayer caster)
    {
        var fill = ColorHelper.FromHex(caster.ShadowFill, DrawColor.Black);
        SsBitmapEngine.AddColorMaskFromBytes(layer, prepared.Conditioned, prepared.ConditionedWidth,
            prepared.ConditionedHeight, fill, OpacityByte(caster.ShadowOpacity));
    }

    /// <summary>
    /// Does nothing when the prepared layer has no stroke. The colour falls back to black, and the
    /// opacity comes from ShadowStrokeOpacity.
    /// </summary>
    public static void BlendStrokeTraceMask(Bitmap layer, SsCompositeLayer prepared, SsMassLayer caster)
    {
        if (prepared.Stroke == null)
            return;
        var strokeColor = ColorHelper.FromHex(caster.ShadowStroke, DrawColor.Black);
        SsBitmapEngine.OverlayColorMaskFromBytes(layer, prepared.Stroke, prepared.StrokeWidth,
            prepared.StrokeHeight, strokeColor, OpacityByte(caster.ShadowStrokeOpacity));
    }

    /// <summary>
    /// Bakes the meshes when no baked stack is given, then gets the BVH and builds the camera at
    /// shadow resolution. It reuses a matching G-buffer, traces on the requested device, and
    /// returns one mask per caster with the ghost mask substituted.
    /// </summary>
    internal static List<byte[]> TraceRawCasterMasks(RhinoDoc doc, SsMassStack stackSource, SsBakedStack? baked,
        IReadOnlyList<SsMassLayer> casters, int shadowW, int shadowH, INodeProfileReporter? profile,
        string traceDevice = "cpu")
    {
        if (baked == null)
        {
            using (ProfileTimer.Start(profile, "cap.trace-bake-ms"))
                baked = SsCaptureEngine.BakeMeshes(stackSource, doc);
        }

        var bvh = GetOrBuildTraceBvh(doc, baked, profile).Bvh;
        var vp = doc.Views.ActiveView?.ActiveViewport
            ?? throw new InvalidOperationException("No active viewport for the trace pass.");
        var camera = SsTraceCameraRhino.FromViewport(vp, shadowW, shadowH);
        var sunDir = SsSunControl.GetSunDirection(doc);
        var camKey = CameraKey(camera);

        SsTraceGBuffer? gbuf = null;
        lock (_contentCacheLock)
        {
            if (_gbufferCache is { } gc && ReferenceEquals(gc.Bvh, bvh) && gc.CameraKey == camKey)
                gbuf = gc.GBuffer;
        }
        profile?.Counter("cap.trace-gbuffer-hits", gbuf != null ? 1 : 0);

        SsShadowTraceResult traced;
        using (ProfileTimer.Start(profile, "cap.trace-ms"))
            traced = TraceWithDevice(bvh, camera, sunDir, casters.Count, gbuf, traceDevice, profile);

        // Only a freshly traced G-buffer is stored, since a reused one is already in the slot. A
        // trace that returns no G-buffer leaves the slot as it was.
        if (gbuf == null && traced.GBuffer != null)
        {
            lock (_contentCacheLock)
                _gbufferCache = (bvh, camKey, traced.GBuffer);
        }

        profile?.Add("cap.trace-shadow-rays", traced.ShadowRays);
        profile?.Add("cap.trace-primary-ms", traced.PrimaryMs);
        profile?.Add("cap.trace-shadow-ms", traced.ShadowMs);
        return MasksWithGhost(traced, casters);
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, and null counts as empty. For example, " GPU " or
    /// "auto" selects gpu when a GPU is available; any other value, or no GPU, selects cpu.
    /// </summary>
    public static string ResolveTraceDevice(string traceDevice, bool gpuAvailable)
    {
        var requested = (traceDevice ?? "").Trim().ToLowerInvariant();
        return gpuAvailable && (requested == "auto" || requested == "gpu") ? "gpu" : "cpu";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool GpuProbeGuarded()
    {
        // Any exception while probing counts as no GPU and is logged at most once.
        try
        {
            return SsTraceGpu.IsAvailable;
        }
        catch (Exception ex)
        {
            if (!_traceFallbackLogged)
            {
                _traceFallbackLogged = true;
                DiagLog.Warn("[Capture] GPU stack unavailable — CPU trace: " + ex.GetType().Name + ": " + ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Probes the GPU on every call and logs the chosen device once per process. When the GPU is
    /// selected it tries it first, falling back to the CPU tracer when the GPU attempt returns
    /// null. Only the CPU tracer is given the cached G-buffer.
    /// </summary>
    internal static SsShadowTraceResult TraceWithDevice(SsTraceBvh bvh, in SsTraceCamera camera, Vector3d sunDir,
        int casterCount, SsTraceGBuffer? gbuf, string traceDevice, INodeProfileReporter? profile,
        SsShadowTraceOptions? options = null)
    {
        // Null options are replaced with defaults.
        options ??= new SsShadowTraceOptions();
        var device = ResolveTraceDevice(traceDevice, GpuProbeGuarded());
        if (!_traceDeviceLogged)
        {
            _traceDeviceLogged = true;
            DiagLog.Info(device == "gpu"
                ? "[Capture] trace device: " + GpuDeviceNameGuarded()
                : "[Capture] trace device: CPU");
        }
        if (device == "gpu")
        {
            var gpuResult = TryGpuTrace(bvh, camera, sunDir, casterCount, profile, options);
            if (gpuResult != null)
                return gpuResult;
        }
        // Set to 0 on every CPU trace, including one that follows a GPU fallback.
        profile?.Counter("cap.trace-gpu", 0);
        return SsShadowTracer.Trace(bvh, camera, sunDir, casterCount, options, gbuf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string GpuDeviceNameGuarded()
    {
        // Returns the plain label GPU if the device name cannot be read, so logging the device
        // never throws.
        try
        {
            return SsTraceGpu.DeviceName;
        }
        catch
        {
            return "GPU";
        }
    }

    // Null on any GPU failure; the device is reset and the caller falls back to the CPU.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static SsShadowTraceResult? TryGpuTrace(SsTraceBvh bvh, in SsTraceCamera camera, Vector3d sunDir,
        int casterCount, INodeProfileReporter? profile, SsShadowTraceOptions options)
    {
        try
        {
            // Upload time is recorded only when the GPU scene was not reused.
            var traced = SsTraceGpu.Trace(bvh, camera, sunDir, casterCount, options, out var stats);
            profile?.Counter("cap.trace-gpu", 1);
            if (!stats.SceneReused)
                profile?.Add("cap.trace-gpu-upload-ms", stats.UploadMs);
            profile?.Add("cap.trace-gpu-readback-ms", stats.ReadbackMs);
            profile?.Counter("cap.trace-gpu-gbuffer-hits", stats.GBufferReused ? 1 : 0);
            return traced;
        }
        catch (Exception ex)
        {
            // Any failure resets the device, ignoring errors from the reset, before null is
            // returned so the caller falls back to the CPU.
            try { SsTraceGpu.ResetDevice(); } catch { }
            profile?.Counter("cap.trace-gpu-fallback", 1);
            if (!_traceFallbackLogged)
            {
                _traceFallbackLogged = true;
                DiagLog.Warn("[Capture] GPU trace failed — CPU fallback: " + ex.GetType().Name + ": " + ex.Message);
            }
            return null;
        }
    }
}
