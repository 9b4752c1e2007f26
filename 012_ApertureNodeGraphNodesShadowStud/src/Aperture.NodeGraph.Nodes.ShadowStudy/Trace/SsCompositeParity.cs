using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace {

    /// <summary>
    /// The <b>live-raster composite parity</b> measurement: trace once with
    /// the snapshot, build the shared caster-attribution buffer, composite it
    /// with <see cref="SsCompositeModel"/> and/or the GPU path, and diff the
    /// result against the engine composite <see cref="SsLiveRasterFrame.Compose"/>
    /// produced — same BVH, same camera, same snapshot.
    ///
    /// <para>The diff is split <b>interior vs edge</b>: an interior pixel (all
    /// four neighbours carry the same colour) must match exactly; an edge
    /// pixel is measured against <c>tolerance</c>. A diff PNG is written for
    /// each candidate that ran when asked (<see cref="WriteDiffPng"/>).</para></summary>
    public static class SsCompositeParity
    {
        /// <summary>Per-channel diff statistics.</summary>
        public readonly record struct ChannelDiff(string Channel, long Differing, int Max,
            double Mean, long OverTolerance, int MaxInterior, long DifferingInterior);

        /// <summary>Packs a 32bpp ARGB bitmap to one int per pixel — the
        /// memory bytes are B, G, R, A, so <c>uint</c> equality is the
        /// four-channel comparison.</summary>
        internal static int[] ToPacked(Bitmap bmp)
        {
            // The Bitmap is locked as 32bpp ARGB whatever its stored format, so every pixel comes
            // back in the same packed layout.
            if (bmp == null) throw new ArgumentNullException(nameof(bmp));
            int w = bmp.Width, h = bmp.Height;
            var px = new int[w * h];
            var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
            } finally { bmp.UnlockBits(data); }
            return px;
        }

        /// <summary>Diff two ARGB bitmaps pixel by pixel, split interior vs
        /// edge. <paramref name="definition"/> is the engine's own composite
        /// (ground truth); <paramref name="candidate"/> is either the float
        /// model or the GPU shader.</summary>
        public static SsCompositeParityReport Diff(Bitmap definition, Bitmap candidate,
            int tolerance, string candidateName)
        {
            // The check runs before packing because Diff indexes the candidate with the
            // definition's pixel count.
            if (definition.Width != candidate.Width || definition.Height != candidate.Height)
                throw new ArgumentException(
                    $"size mismatch: definition {definition.Width}x{definition.Height} " +
                    $"vs candidate {candidate.Width}x{candidate.Height}");
            int width = definition.Width, height = definition.Height;
            int[] def = ToPacked(definition), cand = ToPacked(candidate);
            return Diff(def, cand, width, height, tolerance, candidateName);
        }

        /// <summary>Packed-array overload — the testable core.</summary>
        internal static SsCompositeParityReport Diff(int[] definition, int[] candidate,
            int w, int h, int tolerance, string candidateName)
        {
            // This overload assumes both arrays hold at least w*h entries. The Bitmap overload
            // ensures this with its size check.
            int n = w * h;
            // A negative tolerance is treated as 0, so every edge difference then counts over
            // tolerance.
            tolerance = Math.Max(0, tolerance);
            var max = new int[4];
            var maxInt = new int[4];
            var sum = new long[4];
            var differing = new long[4];
            var diffInt = new long[4];
            var overTol = new long[4];
            long interior = 0, edges = 0, diffPx = 0;
            int worstAt = -1, worstDelta = -1;
            bool worstInterior = false;

            for (int i = 0; i < n; i++) {
                // The bucket comes from the definition's neighbours only, so a candidate that
                // smears an edge is still judged against the definition's own flat regions.
                bool inside = IsInterior(definition, w, h, i);
                if (inside) interior++; else edges++;
                // Taking the uint means the shifts below are logical. Equal packed values mean all
                // four channels are equal, so only differing pixels pay for the per-channel loop.
                uint d = (uint)definition[i], c = (uint)candidate[i];
                if (d == c) continue;
                diffPx++;
                int pixMax = 0;
                for (int ch = 0; ch < 4; ch++) {
                    int d8 = (int)(d >> (ch * 8)) & 0xff;
                    int c8 = (int)(c >> (ch * 8)) & 0xff;
                    int delta = Math.Abs(d8 - c8);
                    if (delta == 0) continue;
                    differing[ch]++;
                    sum[ch] += delta;
                    if (delta > max[ch]) max[ch] = delta;
                    if (delta > pixMax) pixMax = delta;
                    if (inside) {
                        diffInt[ch]++;
                        if (delta > maxInt[ch]) maxInt[ch] = delta;
                        // An interior mismatch counts over tolerance whatever the tolerance,
                        // because interior pixels must match exactly; the CSV bar for
                        // maxInteriorDelta is 0 for this reason.
                        overTol[ch]++;
                    } else if (delta > tolerance) {
                        overTol[ch]++;
                    }
                }
                // worstDelta starts at -1, so the first differing pixel is always recorded, since
                // its pixMax is at least 1. The strict > keeps the earliest pixel in scan order on
                // ties.
                if (pixMax > worstDelta) {
                    worstDelta = pixMax;
                    worstAt = i;
                    worstInterior = inside;
                }
            }

            string[] names = { "B", "G", "R", "A" };
            var chans = new ChannelDiff[4];
            for (int ch = 0; ch < 4; ch++)
                chans[ch] = new ChannelDiff(names[ch], differing[ch],
                    max[ch],
                    differing[ch] == 0 ? 0 : (double)sum[ch] / differing[ch],
                    overTol[ch], maxInt[ch], diffInt[ch]);

            return new SsCompositeParityReport {
                Candidate = candidateName,
                Width = w, Height = h, Tolerance = tolerance,
                InteriorPixels = interior, EdgePixels = edges,
                DifferingPixels = diffPx, Channels = chans,
                WorstX = worstAt < 0 ? -1 : worstAt % w,
                WorstY = worstAt < 0 ? -1 : worstAt / w,
                WorstDelta = Math.Max(0, worstDelta),
                WorstIsInterior = worstInterior,
                WorstDefinition = worstAt < 0 ? 0 : definition[worstAt],
                WorstCandidate = worstAt < 0 ? 0 : candidate[worstAt],
            };
        }

        /// <summary>True when every existing 4-neighbour carries the same
        /// packed colour — the "interior" bucket.</summary>
        private static bool IsInterior(int[] px, int w, int h, int i)
        {
            int c = px[i];
            // Row-major index: with w = 4, i = 9 gives x = 1, y = 2. Neighbours outside the image
            // are skipped, so a 1x1 image or a uniformly coloured one is all interior.
            int x = i % w, y = i / w;
            if (x > 0 && px[i - 1] != c) return false;
            if (x < w - 1 && px[i + 1] != c) return false;
            if (y > 0 && px[i - w] != c) return false;
            if (y < h - 1 && px[i + w] != c) return false;
            return true;
        }

        /// <summary>Run one capture of the study at the given UI snapshot and
        /// return the GPU candidate's parity report against the live-raster
        /// frame.</summary>
        public static SsCompositeParityReport Run(RhinoDoc doc, SsBakedStack baked,
            in SsLiveRasterSpike.UiSnapshot snap, int tolerance,
            bool respectPreviewFlags, string device, bool writePng, string folder)
            => Run(doc, baked, snap, tolerance, respectPreviewFlags, device, writePng,
                folder, candidates: "gpu").Item2
                ?? throw new InvalidOperationException("GPU composite unavailable.");

        /// <summary>
        /// Run one capture of the study and return both candidate parity
        /// reports against the live-raster frame: <c>(float model, GPU)</c>.
        /// <paramref name="candidates"/> selects which to run —
        /// <c>"model"|"gpu"|"both"</c> — an unrequested slot is <c>null</c>,
        /// as is the GPU slot when the GPU composite is unavailable.
        /// </summary>
        public static (SsCompositeParityReport? model, SsCompositeParityReport? gpu) Run(
            RhinoDoc doc, SsBakedStack baked, in SsLiveRasterSpike.UiSnapshot snap,
            int tolerance, bool respectPreviewFlags, string device,
            bool writePng, string folder, string candidates)
        {
            var legacyOpts = new SsLegacyCaptureOptions().WithTraceDevice(device);
            // Only caster layers take part; their count is passed to the trace and their order is
            // shared with the composites.
            var baseCasters = baked.Source.Layers.Where(l => l.IsCaster).ToList();
            if (baseCasters.Count == 0)
                throw new InvalidOperationException("No caster layers — nothing to composite.");
            // A below-horizon sun never touches the attribution buffer, so
            // refuse rather than report a meaningless 0.
            if (snap.SunDir.IsZero)
                throw new InvalidOperationException(
                    "Sun is below the horizon — the night path composites a scene-wide shade and never " +
                    "touches attribution, so this probe would measure nothing.");

            // ---- Trace once, with the snapshot ----
            var traceBvh = SsLegacyCaptureEngine.GetOrBuildTraceBvh(doc, baked, null).Item2;
            var camera = snap.Camera;
            // A single trace feeds the definition and every candidate, so any difference reported
            // comes from compositing, not from tracing.
            SsShadowTraceResult trace = SsLegacyCaptureEngine.TraceWithDevice(
                traceBvh, in camera, snap.SunDir, baseCasters.Count,
                onProgress: null, device: legacyOpts.TraceDevice,
                mirrorGpu: null, ct: null);
            int w = trace.Width, h = trace.Height;

            // ---- Attribution buffer from the per-caster masks ----
            int[] attr = SsCompositeAttribution.FromMasks(
                trace.CasterMasks, w, h, out long overlap);

            // ---- The per-frame engine composite — the definition every
            //      candidate is measured against ----
            var defTimer = Stopwatch.StartNew();
            using SsLiveRasterFrame definition = SsLiveRasterFrame.Compose(
                trace.CasterMasks, baseCasters, legacyOpts, w, h, respectPreviewFlags);
            // The definition time covers Compose only; the trace and attribution steps are
            // excluded.
            defTimer.Stop();

            // "model" → (model, null);  "gpu" → (null, gpu);
            // "both" → (model, gpu);  anything else → (null, null)
            bool wantModel = candidates == "model" || candidates == "both";
            bool wantGpu = candidates == "gpu" || candidates == "both";
            SsCompositeParityReport? modelRep = null;
            SsCompositeParityReport? gpuRep = null;
            if (wantModel) {
                modelRep = Measure(doc, definition.Image, tolerance, folder, writePng, overlap,
                    defTimer.Elapsed.TotalMilliseconds, "float-model", () => {
                    var c = SsCompositeModel.Composite(attr, w, h, baseCasters, legacyOpts,
                        respectPreviewFlags, out double ms);
                    return (c, ms);
                });
            }
            // An unavailable GPU leaves gpuRep null without error. The single-report Run turns
            // that null into an InvalidOperationException.
            if (wantGpu && SsCompositeGpu.IsAvailable) {
                gpuRep = Measure(doc, definition.Image, tolerance, folder, writePng, overlap,
                    defTimer.Elapsed.TotalMilliseconds, "gpu", () => {
                    var c = SsCompositeGpu.Composite(attr, w, h, baseCasters, legacyOpts,
                        respectPreviewFlags, false, out double ms);
                    return (c, ms);
                });
            }
            return (modelRep, gpuRep);
        }

        private static SsCompositeParityReport Measure(RhinoDoc doc, Bitmap definition,
            int tolerance, string folder, bool writePng, long overlap, double defMs,
            string name, Func<(Bitmap bmp, double ms)> build)
        {
            (Bitmap candidateBmp, double candidateMs) = build();
            try {
                // A size mismatch throws here before any file is written; the finally still
                // disposes the candidate.
                var r = Diff(definition, candidateBmp, tolerance, name) with {
                    OverlapPixels = overlap,
                    DefinitionMs = defMs,
                    CandidateMs = candidateMs,
                };
                // The diff PNG needs both bitmaps, so it is written before
                // the candidate is disposed.
                if (writePng) r = r with {
                    DiffPngPath = WriteDiffPng(definition, candidateBmp, tolerance,
                        doc, folder, name) };
                // Each candidate gets its own CSV, named after the candidate.
                return Write(r, doc, folder);
            }
            finally { candidateBmp.Dispose(); }
        }

        /// <summary>
        /// Writes the parity report as <c>composite-parity_{candidate}_{stamp}.csv</c> in
        /// the resolved folder and returns the report with its CSV path.
        ///
        /// <para><c>CSV columns</c>: <c>metric,value,bar,verdict</c> header,
        /// one row per axis (<c>candidate</c>, <c>size</c>,
        /// <c>overlapPixels</c>, <c>interiorPixels</c>, <c>edgePixels</c>,
        /// <c>differingPixels</c>, <c>maxInteriorDelta</c>,
        /// <c>maxEdgeDelta</c>, <c>definitionMs</c>, <c>candidateMs</c>),
        /// then the per-channel breakdown and the worst-pixel row.</para>
        /// </summary>
        public static SsCompositeParityReport Write(SsCompositeParityReport r, RhinoDoc doc, string folder)
        {
            string dir = ResolveFolder(doc, folder);
            Directory.CreateDirectory(dir);
            // The stamp has one-second resolution and local time. A second run for the same
            // candidate within the same second overwrites the earlier CSV.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            string csvPath = Path.Combine(dir,
                $"composite-parity_{r.Candidate}_{stamp}.csv");

            var sb = new StringBuilder();
            sb.AppendLine("metric,value,bar,verdict");
            sb.AppendLine($"candidate,{r.Candidate},,");
            sb.AppendLine($"size,{r.Width}x{r.Height},,");
            sb.AppendLine($"overlapPixels,{r.OverlapPixels},0,{r.InputVerdict}");
            sb.AppendLine($"interiorPixels,{r.InteriorPixels},,");
            sb.AppendLine($"edgePixels,{r.EdgePixels},,");
            sb.AppendLine($"differingPixels,{r.DifferingPixels},,");
            sb.AppendLine($"maxInteriorDelta,{r.MaxInterior},0,{r.InteriorVerdict}");
            sb.AppendLine($"maxEdgeDelta,{r.MaxEdge},{r.Tolerance},{r.EdgeVerdict}");
            sb.AppendLine($"definitionMs,{r.DefinitionMs:F2},,");
            sb.AppendLine($"candidateMs,{r.CandidateMs:F2},,");
            sb.AppendLine();
            sb.AppendLine("channel,differing,maxDelta,meanDelta,overTolerance,differingInterior,maxInterior");
            foreach (var c in r.Channels)
                sb.AppendLine($"{c.Channel},{c.Differing},{c.Max},{c.Mean:F3},{c.OverTolerance},{c.DifferingInterior},{c.MaxInterior}");
            sb.AppendLine();
            sb.AppendLine("worst,x,y,delta,bucket,definition,candidate");
            // X8 prints the packed int as eight hex digits in AARRGGBB order, negative values
            // included.
            sb.AppendLine($"pixel,{r.WorstX},{r.WorstY},{r.WorstDelta},{(r.WorstIsInterior ? "interior" : "edge")},{r.WorstDefinition:X8},{r.WorstCandidate:X8}");
            File.WriteAllText(csvPath, sb.ToString());

            return r with { CsvPath = csvPath };
        }

        /// <summary>The diff export: matching pixels dim green (brighter where
        /// the definition is opaque), differences within tolerance amber,
        /// differences over tolerance magenta.</summary>
        public static string WriteDiffPng(Bitmap definition, Bitmap candidate,
            int tolerance, RhinoDoc doc, string folder, string tag)
        {
            int w = definition.Width, h = definition.Height;
            int[] dpx = ToPacked(definition), cpx = ToPacked(candidate);
            var png = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            try {
                for (int y = 0; y < h; y++) {
                    for (int x = 0; x < w; x++) {
                        int i = y * w + x;
                        uint d = (uint)dpx[i], c = (uint)cpx[i];
                        int delta = 0;
                        for (int ch = 0; ch < 4; ch++)
                            delta = Math.Max(delta,
                                Math.Abs(((int)(d >> (ch * 8)) & 0xff) - ((int)(c >> (ch * 8)) & 0xff)));
                        // Definition alpha picks the match shade: transparent definition pixels
                        // get a faint green, opaque or partial ones a brighter green.
                        byte da = (byte)(d >> 24);
                        // Colour follows the largest channel delta alone. The PNG does not split
                        // interior from edge, so an interior pixel within tolerance shows amber
                        // even though the CSV counts it over tolerance.
                        Color col = delta == 0
                            ? Color.FromArgb(da == 0 ? 24 : 90, 0, da == 0 ? 0 : 140, 0) // green = match
                            : delta <= tolerance
                                ? Color.FromArgb(200, 255, 176, 0) // amber = within tolerance
                                : Color.FromArgb(255, 255, 0, 200); // magenta = mismatch
                        png.SetPixel(x, y, col);
                    }
                }
                string dir = ResolveFolder(doc, folder);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir,
                    $"composite-parity_{tag}_{DateTime.Now:yyyy-MM-dd_HHmmss}.png");
                png.Save(path, ImageFormat.Png);
                return path;
            }
            finally { png.Dispose(); }
        }

        /// <summary>
        /// An explicit folder wins. Otherwise the output goes to shadowstudy/live-raster beside the
        /// saved document, or under My Documents for an unsaved one.
        /// </summary>
        private static string ResolveFolder(RhinoDoc doc, string folder)
            => !string.IsNullOrWhiteSpace(folder)
                ? folder
                : Path.Combine(
                    !string.IsNullOrEmpty(doc.Path)
                        ? Path.Combine(Path.GetDirectoryName(doc.Path)!, "shadowstudy")
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "shadowstudy"),
                    "live-raster");
    }
}
