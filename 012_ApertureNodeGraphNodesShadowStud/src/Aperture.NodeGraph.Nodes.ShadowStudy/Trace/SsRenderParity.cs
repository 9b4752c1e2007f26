/*
 * Checks whether the boundary loops a shadow solve reports match the shadow area it builds, as
 * seen through one viewport camera. Run solves the baked stack once and walks the reported layers
 * in step with the per-layer meshes and 3-D loops. For each layer, CompareLayer ray-casts the mesh
 * into a 0/1 coverage bitmap and draws the projected loops into a 0/1 outline bitmap of the same
 * size. CompareRasters then dilates both bitmaps and counts stray and missing pixels. The
 * per-layer rows feed one CSV and a summary line. A single local-time stamp names every PNG and
 * the CSV of one run, so their files sort together.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rhino.Collections;
using Rhino.Geometry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>One layer's build-vs-display comparison.</summary>
public sealed record SsRenderParityLayer(
    string Layer,
    long CoveragePx,
    long CapStrokePx,
    long PreviewStrokePx,
    long StrayPreviewPx,
    long MissingPreviewPx,
    int Loops,
    int DroppedSegments,
    string PngPath);

/// <summary>
/// Render-parity check: each reported layer's mesh is ray-traced through the viewport camera to give its
/// COVERAGE, and the layer's reported 3-D boundary loops are projected through the same camera and rasterised
/// as polylines.  The verdict is pixel counts of the symmetric difference between the coverage's inner stroke
/// and the loop stroke: stray (loop stroke the coverage does not support) and missing (coverage stroke with no
/// loop nearby) are reported separately, each with a percentage and a per-layer PNG diff.
/// </summary>
public static class SsRenderParity
{
    // Per-class colours of the diff PNG.
    private static readonly int[] Palette =
    {
        FromRgb( 12,  12,  12), // bg
        FromRgb( 48,  48,  56), // coverage, no stroke
        FromRgb(210, 210, 210), // both
        FromRgb(215,  30,  30), // STRAY  — preview stroke the build does not support
        FromRgb( 25, 170,  45), // MISSING — build has it, preview does not
    };
    /// <summary>
    /// Packs opaque ARGB into an int; unchecked is needed because 0xFF000000 is above int.MaxValue,
    /// e.g. (215,30,30) gives 0xFFD71E1E, which Format32bppArgb stores as the red stray colour.
    /// </summary>
    private static int FromRgb(int r, int g, int b) => unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;

    /// <summary>The UI camera this facade would be served at — the SAME pure function the export path uses.</summary>
    public static SsTraceGeoParity.UiSnapshot Snapshot(Rhino.RhinoDoc doc, int width, int height)
        => SsTraceGeoParity.Snapshot(doc, width, height);

    /// <summary>Build once from the supplied baked facade, then compare every layer against <paramref name="snap"/>.</summary>
    /// <param name="strokeRadius">Stroke width in px of the coverage's inner band; clamped to 1..64.</param>
    /// <param name="slop">Dilation tolerance in px for the 3-D→px quantisation; clamped to 0..64.</param>
    /// <param name="folder">Where the per-layer diff PNGs + the report land; null → a parity folder next to the 3dm.</param>
    public static SsRenderParityReport Run(Rhino.RhinoDoc doc, SsBakedStack baked, in SsTraceGeoParity.UiSnapshot snap,
                                           int strokeRadius = 6, int slop = 2, string? folder = null)
    {
        // Every layer is solved against this receiver mesh, so a stack without one cannot be
        // compared at all.
        if (baked.SceneReceiverMesh == null)
            throw new InvalidOperationException("Baked stack has no scene receiver mesh.");
        // The radius is at least 1 so that the dilation radius strokeRadius-1 used in
        // CompareRasters is never negative.
        strokeRadius = Math.Clamp(strokeRadius, 1, 64);
        slop = Math.Clamp(slop, 0, 64);

        // The coverage bitmap, the loop bitmap and the PNG all take their width and height from
        // this one camera, so the pixel indices line up across all three.
        var camera = snap.Camera;                                        // render dims == the snapshot dims
        // UnitScale gives the factor from model units to metres, so 0.1/m2u² is 0.1 m² in model
        // units squared, e.g. 100000 for millimetres; an unknown unit scale of 0 gives 0.
        double m2u = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);
        double tolA = m2u > 0 ? 0.1 / (m2u * m2u) : 0.0;

        SsShadowV2Solve? solve = SsShadowV2.RunCore(
            baked, baked.SceneReceiverMesh, snap.SunDir, true, true, true,
            tolA, "render-parity", null, null, null, null, 0d);
        if (solve == null)
            throw new InvalidOperationException("Geometric solve produced nothing to compare.");

        // Layer names come from ReportedLayers and meshes and loops from Reported, and both are
        // paired by index.
        SsShadowV2Result solved = solve.Reported;
        IReadOnlyList<SsMassLayer> dispatchedLayers = solve.ReportedLayers;

        var rows = new List<SsRenderParityLayer>(dispatchedLayers.Count);
        string outDir = ResolveFolder(doc, folder);
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        // Only indices present in both lists are compared. A layer with no loop entry gets an
        // empty list, so its whole coverage stroke counts as missing.
        int n = Math.Min(dispatchedLayers.Count, solved.PerLayerMeshes.Count);
        for (int i = 0; i < n; i++)
        {
            Mesh? mesh = solved.PerLayerMeshes[i];
            List<Polyline> loops = i < solved.PerLayerLoops3D.Count ? solved.PerLayerLoops3D[i] : new();
            rows.Add(CompareLayer(in camera, dispatchedLayers[i].Name, mesh, loops, strokeRadius, slop, outDir, stamp, i));
        }

        return BuildReport(rows, in camera, strokeRadius, slop, outDir, stamp);
    }

    private static SsRenderParityLayer CompareLayer(
        in SsTraceCamera camera, string layerName, Mesh? mesh,
        IReadOnlyList<Polyline> loops, int strokeRadius, int slop,
        string outDir, string stamp, int index)
    {
        int w = camera.Width, h = camera.Height;

        var polys = new List<Point3d[]>(loops.Count);
        foreach (var loop in loops)
        {
            // Loops with fewer than two points draw nothing and are left out of the Loops count.
            if (loop is { Count: > 1 }) polys.Add(((RhinoList<Point3d>)loop).ToArray());
        }

        byte[] cov = Coverage(in camera, mesh);
        byte[] env = RasterizeLoops(in camera, polys, out int dropped);
        // The same radius and slop are used for every layer, so rows from one run can be compared
        // directly.
        RasterVerdict verdict = CompareRasters(cov, env, w, h, strokeRadius, slop);
        string png = WriteDiffPng(verdict.Classes, w, h, outDir, stamp, index, layerName);
        return new SsRenderParityLayer(
            layerName,
            verdict.CoveragePx,
            verdict.CapStrokePx,
            verdict.PreviewStrokePx,
            verdict.StrayPx,
            verdict.MissingPx,
            polys.Count,
            dropped,
            png);
    }

    /// <summary>The dilate/stray/missing algebra over two already-rasterised layer bitmaps; no geometry
    /// crosses it.  coverage = the filled build raster; preview = the rasterised outline.</summary>
    internal readonly record struct RasterVerdict(
        long CoveragePx, long CapStrokePx, long PreviewStrokePx, long StrayPx, long MissingPx, byte[] Classes);

    /// <summary>
    /// Stray means a pixel of the thickened outline with no coverage stroke within
    /// slop+strokeRadius-1 px in either axis. Missing means a coverage-stroke pixel with no
    /// thickened outline within slop px. With strokeRadius 6 and slop 2, a one-pixel line grows to
    /// an 11 px band, and a stray check looks 7 px around it.
    /// </summary>
    internal static RasterVerdict CompareRasters(byte[] coverage, byte[] preview, int w, int h, int strokeRadius, int slop)
    {
        int n = w * h;
        // Inner band of the coverage, strokeRadius px wide.
        byte[] strokeCov = SsBitmapEngine.StrokeBytesFromBinary(coverage, w, h, strokeRadius,
            0, SsBitmapEngine.StrokeSide.Inner);
        // The inner stroke comes from the shared ArrayPool and goes back in finally. Only its
        // first n entries are read, and it is not kept in the returned verdict.
        try
        {
            // Widens the one-pixel outline so it is about as thick as the coverage's inner band
            // before the two are compared.
            byte[] preStroke = Dilate(preview, w, h, strokeRadius - 1);
            byte[] covClose = Dilate(strokeCov, w, h, slop + strokeRadius - 1);
            byte[] preClose = Dilate(preStroke, w, h, slop);
            long cov = 0, covS = 0, pre = 0, stray = 0, miss = 0;
            var cls = new byte[n];        // per-pixel class for the PNG: see Palette
            for (int i = 0; i < n; i++)
            {
                bool c = coverage[i] != 0, cs = strokeCov[i] != 0,
                     ps = preStroke[i] != 0;
                if (c) cov++;
                if (cs) covS++;
                if (ps) pre++;
                // Stray is tested first, so a pixel that is both stray and missing is shown and
                // counted only as stray. The classes are 3 and 4, then 2 for any stroke, 1 for
                // plain coverage and 0 for background, and each indexes Palette.
                if (ps && covClose[i] == 0) { stray++; cls[i] = 3; }   // preview stroke the build does not support
                else if (cs && preClose[i] == 0) { miss++; cls[i] = 4; } // build has it, preview does not
                else if (ps | cs) cls[i] = 2;
                else if (c) cls[i] = 1;
            }
            return new RasterVerdict(cov, covS, pre, stray, miss, cls);
        }
        finally { ArrayPool<byte>.Shared.Return(strokeCov); }
    }

    /// <summary>
    /// Returns an all-zero bitmap when there is no mesh, the mesh has no faces, or the built scene
    /// has no triangles, so such a layer reports zero coverage.
    /// </summary>
    private static byte[] Coverage(in SsTraceCamera camera, Mesh? mesh)
    {
        int w = camera.Width, b = camera.Height;
        var cov = new byte[w * b];
        if (mesh == null || mesh.Faces.Count == 0)
            return cov;
        SsTraceScene scene = SsTraceSceneBuilder.Build(new (Mesh, int)[] { (mesh, -1) }, null);
        if (scene.TriangleCount == 0) return cov;
        // One camera ray per pixel; a hit on the mesh marks the pixel covered.
        SsTraceBvh4 wide = SsTraceBvh.Build(scene).Wide;
        // Copied into a local because an in parameter cannot be captured by the lambda below.
        SsTraceCamera cam = camera;
        var par = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
        // Rows run in parallel and each one writes only its own row slice of cov, so the writes
        // never overlap.
        Parallel.For(0, b, par, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                SsTraceRay ray = cam.RayAt(x, y);
                // Any hit marks the pixel, whatever its distance; the hit details are thrown away.
                if (wide.ClosestHit(in ray, out _, out _, out _, out _, false))
                    cov[row + x] = 1;
            }
        });
        return cov;
    }

    /// <summary>
    /// Joins only consecutive points of each ring; no segment from the last point back to the first
    /// is added. A segment is counted as dropped when either endpoint fails to project, so one bad
    /// point can drop two segments.
    /// </summary>
    internal static byte[] RasterizeLoops(
        in SsTraceCamera cam, IReadOnlyList<Point3d[]> loops, out int droppedSegments)
    {
        int w = cam.Width, h = cam.Height;
        var dst = new byte[w * h];
        int dropped = 0;
        foreach (var ring in loops)
        {
            if (ring == null || ring.Length < 2) continue;
            bool havePrev = cam.TryProject(ring[0], out double px, out double py);
            for (int i = 1; i < ring.Length; i++)
            {
                bool ok = cam.TryProject(ring[i], out double cx, out double cy);
                if (havePrev && ok) DrawSegment(dst, w, h, px, py, cx, cy);
                else dropped++;
                havePrev = ok;
                // The position is copied even after a failed projection, but it is only drawn from
                // when havePrev, which now holds this point's result, is true.
                px = cx; py = cy;
            }
        }
        droppedSegments = dropped;
        return dst;
    }

    /// <summary>Pixels on one projected segment, sampled at most one px apart along its major axis.</summary>
    private static void DrawSegment(byte[] dst, int w, int h, double x0, double y0, double x1, double y1)
    {
        // Clip to the half-open pixel-centre domain [-0.5, w-0.5) x [-0.5, h-0.5).
        if (!ClipToRect(ref x0, ref y0, ref x1, ref y1, -0.5, -0.5, w - 0.5 - 1e-9, h - 0.5 - 1e-9)) return;
        double dx = x1 - x0, dy = y1 - y0;
        // The step count is the major-axis length rounded up, so samples are at most 1 px apart:
        // dx 3.2 and dy 1 gives 4 steps of (0.8, 0.25) and 5 plotted points.
        int steps = (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)));
        // Both endpoints are the same after clipping, so only that single pixel is set.
        if (steps <= 0) { Plot(dst, w, h, x0, y0); return; }
        double sx = dx / steps, sy = dy / steps;
        for (int i = 0; i <= steps; i++)
            Plot(dst, w, h, x0 + i * sx, y0 + i * sy);
    }

    private static void Plot(byte[] dst, int w, int h, double x, double y)
    {
        int px = (int)Math.Round(x), py = (int)Math.Round(y);
        // Out-of-range samples are ignored, so a rounding slip at the border does nothing.
        if (px < 0 || py < 0 || px >= w || py >= h) return;
        dst[py * w + px] = 1;
    }

    // Liang–Barsky clip.  False when the segment is entirely outside.
    internal static bool ClipToRect(ref double x0, ref double y0, ref double x1, ref double y1,
        double xmin, double ymin, double xmax, double ymax)
    {
        double dx = x1 - x0, dy = y1 - y0;
        double t0 = 0, t1 = 1;
        // p is the direction component and q the distance to one edge. For p<0 the line enters at
        // r and raises t0; for p>0 it leaves at r and lowers t1. The segment is rejected once t0
        // passes t1.
        bool Clip(double p, double q)
        {
            // A segment parallel to this edge is kept only if its start lies on the inside of the
            // edge.
            if (Math.Abs(p) < 1e-12) return q >= 0;     // parallel and inside
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        if (!Clip(-dx, x0 - xmin) || !Clip(dx, xmax - x0)
         || !Clip(-dy, y0 - ymin) || !Clip(dy, ymax - y0)) return false;
        // Both new endpoints are worked out from the original x0 and y0 before they are
        // overwritten.
        double nx0 = x0 + t0 * dx, ny0 = y0 + t0 * dy;
        double nx1 = x0 + t1 * dx, ny1 = y0 + t1 * dy;
        x0 = nx0; y0 = ny0; x1 = nx1; y1 = ny1;
        return true;
    }

    /// <summary>(2r+1)² morphological dilation by separable max over the horizontal then vertical pass.</summary>
    internal static byte[] Dilate(byte[] src, int w, int h, int r)
    {
        int n = w * h;
        var outp = new byte[n];
        // A radius of 0 or less only copies the source, with any nonzero byte turned into 1.
        if (r <= 0) { for (int i = 0; i < n; i++) outp[i] = src[i] != 0 ? (byte)1 : (byte)0; return outp; }
        var tmp = new byte[n];
        var par = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };

        // The horizontal max goes into tmp and the vertical max of tmp into outp. Together they
        // give the full square of side 2r+1, cut short at the image edges. Each parallel row
        // writes only its own row.
        Parallel.For(0, h, par, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - r), x1 = Math.Min(w - 1, x + r);
                bool hit = false;
                for (int xx = x0; xx <= x1; xx++) if (src[row + xx] != 0) { hit = true; break; }
                tmp[row + x] = hit ? (byte)1 : (byte)0;
            }
        });
        Parallel.For(0, h, par, y =>
        {
            int y0 = Math.Max(0, y - r), y1 = Math.Min(h - 1, y + r);
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                bool hit = false;
                for (int yy = y0; yy <= y1; yy++) if (tmp[yy * w + x] != 0) { hit = true; break; }
                outp[row + x] = hit ? (byte)1 : (byte)0;
            }
        });
        return outp;
    }

    private static string WriteDiffPng(byte[] cls, int w, int h, string outDir, string stamp, int index,
        string layerName)
    {
        Directory.CreateDirectory(outDir);
        // The layer index keeps two layers with the same or the same-sanitised name from
        // overwriting each other's PNG.
        string path = Path.Combine(outDir, $"render-parity_{stamp}_{index}_{Sanitize(layerName)}.png");
        // The bitmap is disposed by using whether or not Save succeeds.
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            int[] row = new int[w];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++) row[x] = Palette[cls[y * w + x]];
                // Copied one row at a time from Scan0 plus y·Stride, because the locked stride may
                // be wider than w·4 bytes.
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, w);
            }
        }
        finally { bmp.UnlockBits(data); }
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    private static string Sanitize(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length);
        // Any character other than a letter, digit, '-' or '_' becomes '-'. An empty name gives
        // "layer".
        foreach (char ch in name) sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-');
        return sb.Length == 0 ? "layer" : sb.ToString();
    }

    private static SsRenderParityReport BuildReport(IReadOnlyList<SsRenderParityLayer> rows, in SsTraceCamera camera,
        int strokeRadius, int slop, string outDir, string stamp)
    {
        long stray = 0, miss = 0, preStroke = 0, capStroke = 0;
        int dropped = 0;
        foreach (var r in rows)
        {
            stray += r.StrayPreviewPx; miss += r.MissingPreviewPx; preStroke += r.PreviewStrokePx; capStroke += r.CapStrokePx;
            dropped += r.DroppedSegments;
        }

        // The folder is created here as well, because an empty row list never reaches
        // WriteDiffPng.
        Directory.CreateDirectory(outDir);
        string csv = Path.Combine(outDir, $"render-parity_{stamp}.csv");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("metric,value");
        sb.AppendLine($"raster,{camera.Width}x{camera.Height}");
        sb.AppendLine($"strokeRadiusPx,{strokeRadius}");
        sb.AppendLine($"slopPx,{slop}");
        sb.AppendLine($"layers,{rows.Count}");
        sb.AppendLine($"strayPreviewPx,{stray}");
        sb.AppendLine($"missingPreviewPx,{miss}");
        sb.AppendLine($"previewStrokePx,{preStroke}");
        sb.AppendLine($"capStrokePx,{capStroke}");
        sb.AppendLine($"droppedSegments,{dropped}");
        sb.AppendLine();
        sb.AppendLine("layer,coveragePx,capStrokePx,previewStrokePx,strayPreviewPx,missingPreviewPx,strayPct,missingPct,loops,droppedSegments,png");
        foreach (var r in rows)
        {
            // Per-layer percentages use that layer's own stroke as the base and show 0 when the
            // base is zero, e.g. 30 stray of 1200 preview px gives 2.500.
            double s = r.PreviewStrokePx > 0 ? 100.0 * r.StrayPreviewPx / r.PreviewStrokePx : 0;
            double m = r.CapStrokePx > 0 ? 100.0 * r.MissingPreviewPx / r.CapStrokePx : 0;
            sb.AppendLine($"{Csv(r.Layer)},{r.CoveragePx},{r.CapStrokePx},{r.PreviewStrokePx},{r.StrayPreviewPx},"
                        + $"{r.MissingPreviewPx},{s:F3},{m:F3},{r.Loops},{r.DroppedSegments},{Csv(Path.GetFileName(r.PngPath))}");
        }
        File.WriteAllText(csv, sb.ToString());

        double strayPct = preStroke > 0 ? 100.0 * stray / preStroke : 0;
        double missPct = capStroke > 0 ? 100.0 * miss / capStroke : 0;
        // Only stray pixels decide the verdict, and missing pixels do not change it. No capture
        // stroke at all is reported apart, since then nothing was compared.
        string verdict = capStroke == 0 ? "NO COVERAGE IN FRAME (nothing compared)"
                       : stray == 0 ? "PASS" : "STRAY PREVIEW STROKE";
        string summary = $"render parity {verdict} | stray {stray:N0} px ({strayPct:F2}% of {preStroke:N0} preview stroke) | "
                       + $"missing {miss:N0} px ({missPct:F2}% of {capStroke:N0} capture stroke) | "
                       + $"{rows.Count} layer(s) at {camera.Width}x{camera.Height}, r={strokeRadius}, slop={slop}"
                       + (dropped > 0 ? $" | WARNING {dropped:N0} segments unprojectable (metrics understate)" : "")
                       + $" | {outDir}";
        return new SsRenderParityReport(rows, stray, miss, preStroke, capStroke, dropped, csv, summary);
    }

    /// <summary>
    /// Quotes a field only when it holds a comma or a double quote, doubling any quotes inside.
    /// </summary>
    private static string Csv(string s) => s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    private static string ResolveFolder(Rhino.RhinoDoc doc, string? folder)
    {
        // A non-blank folder is used as given. Otherwise the output goes to shadowstudy/parity
        // next to the saved 3dm, or under My Documents if the document has no path.
        if (!string.IsNullOrWhiteSpace(folder)) return folder!;
        string dir = doc.Path;
        return Path.Combine(
            !string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetDirectoryName(dir)!, "shadowstudy")
                                       : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "shadowstudy"),
            "parity");
    }
}
