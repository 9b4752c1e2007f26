#nullable enable annotations
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Live-raster — can the shadow layer be rasterised into screen space at all,
/// on the byte-identical trace BVH?
///
/// No frame is ever loaded and no result grid is read back: every sample
/// is the raster work for a rendered target plus a shadow mask held resident.
///
/// Same binary as the candidate: <see cref="SsLegacyCaptureEngine.GetOrBuildTraceBvh"/>
/// is the same cached triangle list and <see cref="BvhData"/> the trace consumes,
/// and every trace is GPU or CPU parity — these are the intersections
/// the candidate tile waves get and nothing else.
/// </summary>
public static class SsLiveRasterSpike
{
    /// <summary>Snapshot of what the UI holds — the one cross-thread read the
    /// spike keeps (an active <c>DisplayPipeline</c> handed over comes later).</summary>
    public readonly record struct UiSnapshot(
        SsTraceCamera Camera,
        Vector3d SunDir,
        ViewportProbe Viewport,
        double Scale);

    /// <summary>Pipeline fields the spike reads on the UI thread: the
    /// frame buffer in pixels, the screen port, and the DPI scale.</summary>
    public readonly record struct ViewportProbe(
        string ViewName,
        int FrameW,
        int FrameH,
        int PortW,
        int PortH,
        double DpiScale);

    public static UiSnapshot Snapshot(RhinoDoc doc, double scale)
    {
        var view = doc.Views.ActiveView ?? throw new InvalidOperationException("No active view for the live-raster spike.");
        RhinoViewport viewport = view.ActiveViewport ?? throw new InvalidOperationException("Active view has no viewport.");
        var port = viewport.Size;
        var w = port.Width;
        var h = port.Height;
        var dpi = 1.0;

        // The frame buffer the target will blit into is, on a HiDPI display, NOT
        // the viewport's screen rect.
        var frameW = w;
        var frameH = h;
        // Any failure reading the pipeline keeps dpi 1.0 and the port size as the frame estimate.
        try
        {
            DisplayPipeline pipeline = view.DisplayPipeline;
            dpi = pipeline.DpiScale;
            Size frame = pipeline.FrameSize;
            // A frame size is taken only when both sides are positive.
            if (frame.Width > 0 && frame.Height > 0) { frameW = frame.Width; frameH = frame.Height; }
        }
        catch
        {
            // Probe only — absence falls back to the screen port as an estimate.
        }

        // The raster is the screen port times scale, floored at 16. Example: 1200×800 at 0.5 gives
        // 600×400, and at 0.01 gives 16×16.
        var rw = Math.Max(16, (int)Math.Round(w * scale));
        var rh = Math.Max(16, (int)Math.Round(h * scale));
        var camera = SsTraceCameraRhino.FromViewport(viewport, rw, rh);
        var sun = SsSunControl.GetSunDirection(doc);
        return new UiSnapshot(camera, sun, new ViewportProbe(viewport.Name ?? "", frameW, frameH, w, h, dpi), scale);
    }

    /// <summary>
    /// <paramref name="repeats"/> settle and scrub passes, plus a motion pass at
    /// <paramref name="motionScale"/>. Leaves the last blended raster frame resident
    /// in <paramref name="frame"/>.
    /// </summary>
    public static SsLiveRasterSpikeReport Run(
        RhinoDoc doc, SsBakedStack baked, in UiSnapshot snap,
        int repeats, string device, double motionScale,
        out SsLiveRasterFrame? frame)
    {
        frame = null;
        // Repeats are held to 1..20. At motionScale 1.0 no motion pass runs, and the motion row
        // summarizes as None.
        repeats = Math.Clamp(repeats, 1, 20);
        motionScale = Math.Clamp(motionScale, 0.1, 1.0);

        var options = new SsLegacyCaptureOptions().WithTraceDevice(device);
        var casters = baked.Source.Layers.Where(l => l.IsCaster).ToList();
        // Both checks throw before the BVH is fetched or built.
        if (casters.Count == 0) throw new InvalidOperationException("No caster layers — nothing to raster.");
        if (snap.SunDir.IsZero) throw new InvalidOperationException("Sun is below the horizon — no shadow to trace.");

        var bvhSw = Stopwatch.StartNew();
        (SsTraceScene scene, SsTraceBvh bvh) = SsLegacyCaptureEngine.GetOrBuildTraceBvh(doc, baked, null);
        bvhSw.Stop();

        var settle = new List<Sample>();
        var scrub = new List<Sample>();
        var motion = new List<Sample>();
        var compose = new List<Sample>();
        var blend = new List<Sample>();

        SsTraceCamera cam = snap.Camera;
        Vector3d sun = snap.SunDir;
        long maskBytes = 0;

        for (var i = 0; i < repeats; i++)
        {
            // Settle — the full-size raster after a camera stops.
            SsTraceCamera settleCam = Jitter(cam, i + 1);
            SsShadowTraceResult s = Trace(bvh, settleCam, sun, casters.Count, options);
            settle.Add(Sample.From(s));
            // Caster masks plus the baseline, one byte per pel. The ghost mask is not counted.
            // Example: 3 casters at 600×400 gives 4 × 240000 = 960000 bytes. It is overwritten
            // each repeat, and all repeats share one raster size.
            maskBytes = (long)(casters.Count + 1) * s.Width * s.Height;

            // Scrub — the same size again with the sun nudged: the part that must
            // hold inside 100 ms while the time slider is dragged.
            Vector3d sun2 = RotateAboutZ(snap.SunDir, 0.05 * (i + 1));
            // No G-buffer is handed over, so each scrub trace redoes the primary pass for the same
            // camera.
            SsShadowTraceResult scrubResult = Trace(bvh, settleCam, sun2, casters.Count, options);
            scrub.Add(Sample.From(scrubResult));

            // Re-blend — the mask->frame compose a background tile wave puts back
            // on the UI every settle.
            var composeSw = Stopwatch.StartNew();
            using SsLiveRasterMaskCache cache = SsLiveRasterMaskCache.Prepare(
                s.CasterMasks, casters, options, s.Width, s.Height, true);
            // The stopwatch stops before Blend, and the blend time is added from ComposeMs
            // instead.
            composeSw.Stop();
            SsLiveRasterFrame blended = cache.Blend(casters);
            blend.Add(new Sample(blended.ComposeMs, 0, 0));
            // prepare + blend, which is what a wave's settle costs on the UI thread.
            compose.Add(new Sample(composeSw.Elapsed.TotalMilliseconds + blended.ComposeMs, 0, 0));

            // Only the latest blended frame stays resident. The earlier one is disposed here, and
            // the caller owns the one left in frame.
            frame?.Dispose();
            frame = blended;

            // Motion — the same frustum at the reduced motion scale.
            if (motionScale < 1.0)
            {
                // Rescale keeps the frustum, so the motion raster covers the same view with fewer
                // pels, and never fewer than 16 per side.
                SsTraceCamera motionCam = Rescale(settleCam, motionScale);
                SsShadowTraceResult m = Trace(bvh, motionCam, sun, casters.Count, options);
                motion.Add(Sample.From(m));
            }
        }

        ViewportProbe vp = snap.Viewport;
        return new SsLiveRasterSpikeReport
        {
            ViewName = vp.ViewName,
            FrameW = vp.FrameW,
            FrameH = vp.FrameH,
            PortW = vp.PortW,
            PortH = vp.PortH,
            DpiScale = vp.DpiScale,
            RasterW = cam.Width,
            RasterH = cam.Height,
            Scale = snap.Scale,
            MotionScale = motionScale,
            Repeats = repeats,
            Device = SsLegacyCaptureEngine.ResolveTraceDevice(device, GpuAvailable()),
            Triangles = scene.TriangleCount,
            Casters = casters.Count,
            BvhMs = bvhSw.Elapsed.TotalMilliseconds,
            Settle = Summarize(settle),
            Scrub = Summarize(scrub),
            Motion = Summarize(motion),
            Compose = Summarize(compose),
            ReBlend = Summarize(blend),
            MaskBytes = maskBytes,
            FrameBytes = frame?.ByteSize ?? 0,
        };
    }

    /// <summary>
    /// Options are passed as null, so SsShadowTraceOptions defaults apply. No G-buffer is reused
    /// between calls.
    /// </summary>
    private static SsShadowTraceResult Trace(SsTraceBvh bvh, in SsTraceCamera cam, Vector3d sun, int casterCount, SsLegacyCaptureOptions opts)
        => SsLegacyCaptureEngine.TraceWithDevice(bvh, cam, sun, casterCount, null, opts.TraceDevice, null, null);

    private static bool GpuAvailable()
    {
        // Any exception while probing the GPU counts as unavailable.
        try { return SsTraceGpu.IsAvailable; } catch { return false; }
    }

    /// <summary>A slightly different frustum for each repeat, so a GPU trace can't be served
    /// from a cache it has already been through. Tiny on purpose — a shadow's
    /// silhouette does not move at this offset.</summary>
    private static SsTraceCamera Jitter(in SsTraceCamera c, int k)
    {
        // Left and right move by the same e, so the frustum pans without changing width. Example:
        // width 2.0 and k 3 gives e = 6e-7.
        var e = (c.FrustumRight - c.FrustumLeft) * 1e-7 * k;
        return new SsTraceCamera(c.Location, c.AxisX, c.AxisY, c.AxisZ,
            c.FrustumLeft + e, c.FrustumRight + e, c.FrustumBottom, c.FrustumTop,
            c.FrustumNear, c.IsParallel, c.Width, c.Height);
    }

    /// <summary>The same frustum at a smaller raster — the motion-grade resample.</summary>
    private static SsTraceCamera Rescale(in SsTraceCamera c, double scale)
        => new(c.Location, c.AxisX, c.AxisY, c.AxisZ,
            c.FrustumLeft, c.FrustumRight, c.FrustumBottom, c.FrustumTop,
            c.FrustumNear, c.IsParallel,
            Math.Max(16, (int)Math.Round(c.Width * scale)),
            Math.Max(16, (int)Math.Round(c.Height * scale)));

    private static Vector3d RotateAboutZ(Vector3d v, double radians)
    {
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        // Counter-clockwise when seen from +Z; Z is untouched.
        return new Vector3d(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos, v.Z);
    }

    internal readonly record struct Sample(double TotalMs, double PrimaryMs, double ShadowMs)
    {
        /// <summary>
        /// When TraceMs is 0, the total falls back to the sum of the two parts.
        /// </summary>
        public static Sample From(SsShadowTraceResult r) =>
            new(r.TraceMs > 0 ? r.TraceMs : r.PrimaryMs + r.ShadowMs, r.PrimaryMs, r.ShadowMs);
    }

    internal static SsLiveRasterStat Summarize(List<Sample> samples)
    {
        if (samples.Count == 0) return SsLiveRasterStat.None;

        var totals = new List<double>(samples.Count);
        var primary = new List<double>(samples.Count);
        var shadow = new List<double>(samples.Count);
        foreach (Sample s in samples)
        {
            totals.Add(s.TotalMs);
            primary.Add(s.PrimaryMs);
            shadow.Add(s.ShadowMs);
        }

        // Each list is sorted on its own, so the primary and shadow medians may come from
        // different samples.
        totals.Sort();
        primary.Sort();
        shadow.Sort();

        return new SsLiveRasterStat(
            totals.Count, totals[0], Median(totals), totals[^1],
            Median(primary), Median(shadow));
    }

    private static double Median(List<double> sorted)
    {
        var n = sorted.Count;
        if (n == 0) return 0;
        // Example: [2, 4, 7, 9] gives 0.5 × (4 + 7) = 5.5.
        return n % 2 == 1 ? sorted[n / 2] : 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
    }

    // ------------------------------------------------------------------
    // CSV — a reviewer can read PASS/MISS against each budget without
    // running anything.

    /// <summary>Writes the per-pass table and the decision file; returns the report with
    /// <c>CsvPath</c> set.</summary>
    public static SsLiveRasterSpikeReport Write(SsLiveRasterSpikeReport r, RhinoDoc doc, string? folder)
    {
        var dir = ResolveSpikeFolder(doc, folder);
        Directory.CreateDirectory(dir);

        // The name uses local time to the second. File.WriteAllText overwrites, so two runs in the
        // same second share one file.
        var path = Path.Combine(dir, $"live-raster-m0_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv");
        var sb = new StringBuilder();
        sb.AppendLine("metric,value");
        sb.AppendLine($"view,{Csv(r.ViewName)}");
        sb.AppendLine($"device,{r.Device}");
        sb.AppendLine($"framebuffer,{r.FrameW}x{r.FrameH}");
        sb.AppendLine($"screenPort,{r.PortW}x{r.PortH}");
        // Invariant culture keeps '.' as the decimal mark; a ',' would split the CSV column.
        sb.AppendLine($"dpiScale,{r.DpiScale.ToString("0.####", CultureInfo.InvariantCulture)}");
        sb.AppendLine($"raster,{r.RasterW}x{r.RasterH}");
        sb.AppendLine($"scale,{r.Scale.ToString("0.###", CultureInfo.InvariantCulture)}");
        sb.AppendLine($"motionScale,{r.MotionScale.ToString("0.###", CultureInfo.InvariantCulture)}");
        sb.AppendLine($"repeats,{r.Repeats}");
        sb.AppendLine($"triangles,{r.Triangles}");
        sb.AppendLine($"casters,{r.Casters}");
        sb.AppendLine($"bvhMs,{r.BvhMs.ToString("F2", CultureInfo.InvariantCulture)}");

        sb.AppendLine();
        sb.AppendLine("pass,samples,minMs,medianMs,maxMs,medianPrimaryMs,medianShadowMs,budgetMs,verdict");
        // Settle, scrub and reblend budgets are 250, 100 and 30 ms. A budget of 0 leaves the cell
        // blank.
        Row(sb, "settle", r.Settle, 250, r.SettleVerdict);
        Row(sb, "scrub", r.Scrub, 100, r.ScrubVerdict);
        Row(sb, "motion", r.Motion, 0, "-");
        Row(sb, "compose", r.Compose, 0, "-");
        Row(sb, "reblend", r.ReBlend, 30, r.ReBlendVerdict);

        sb.AppendLine();
        sb.AppendLine("metric,value,budget,verdict");
        sb.AppendLine($"uploadMs,{r.UploadMs.ToString("F2", CultureInfo.InvariantCulture)},,{(r.UploadWasCreate ? "create" : "update")}");
        sb.AppendLine($"blitMeanMs,{r.Blit.MeanMs.ToString("F3", CultureInfo.InvariantCulture)},3,{r.BlitVerdict}");
        sb.AppendLine($"blitMaxMs,{r.Blit.MaxMs.ToString("F3", CultureInfo.InvariantCulture)},,");
        sb.AppendLine($"blitDraws,{r.Blit.Draws},,");
        sb.AppendLine($"blitSkipped,{r.Blit.SkippedDraws},,");
        sb.AppendLine($"maskBytes,{r.MaskBytes},,");
        sb.AppendLine($"frameBytes,{r.FrameBytes},,");
        // Bytes are divided by 1048576 for MiB against a 50 MiB budget.
        sb.AppendLine($"totalMB,{(r.TotalBytes / 1048576d).ToString("F2", CultureInfo.InvariantCulture)},50,{r.MemoryVerdict}");

        File.WriteAllText(path, sb.ToString());
        // The record is copied with the path set; r itself stays unchanged.
        return r with { CsvPath = path };
    }

    private static void Row(StringBuilder sb, string name, SsLiveRasterStat s, double budget, string verdict)
    {
        sb.AppendLine($"{name},{s.Samples},{s.MinMs.ToString("F2", CultureInfo.InvariantCulture)},{s.MedianMs.ToString("F2", CultureInfo.InvariantCulture)},{s.MaxMs.ToString("F2", CultureInfo.InvariantCulture)},{s.MedianPrimaryMs.ToString("F2", CultureInfo.InvariantCulture)},{s.MedianShadowMs.ToString("F2", CultureInfo.InvariantCulture)},{(budget > 0 ? budget.ToString("F0", CultureInfo.InvariantCulture) : "")},{verdict}");
    }

    /// <summary>
    /// Only a comma or quote triggers quoting, and inner quotes are doubled; a line break is not
    /// quoted.
    /// </summary>
    private static string Csv(string s) => s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    private static string ResolveSpikeFolder(RhinoDoc doc, string? folder)
    {
        // An explicit folder is used as given, without the shadowstudy/live-raster suffix.
        if (!string.IsNullOrWhiteSpace(folder)) return folder;
        string docPath = doc.Path;
        // An unsaved document has no path, so output goes under My Documents instead of beside the
        // file.
        string root = !string.IsNullOrEmpty(docPath)
            ? Path.Combine(Path.GetDirectoryName(docPath)!, "shadowstudy")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "shadowstudy");
        return Path.Combine(root, "live-raster");
    }
}
