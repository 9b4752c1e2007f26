using System.Diagnostics;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>Options for <see cref="SsShadowTracer"/>.</summary>
public sealed class SsShadowTraceOptions
{
    /// <summary>Default for <see cref="AttachedShadows"/>.</summary>
    public const bool DefaultAttachedShadows = true;

    /// <summary>A surface whose shading normal's cosine against the to-sun direction is at or below
    /// this is in attached shadow; no shadow ray is cast from it.</summary>
    public double GrazingCosThreshold { get; set; }
    /// <summary>Shadow-ray origin offset along the to-sun direction. Values ≤ <c>0</c> derive
    /// <c>1e-5 × scene content diagonal</c>.</summary>
    public double Epsilon { get; set; }
    /// <summary>Degrees of parallelism. ≤ <c>0</c> = <c>CPU count − 1</c> (at least 1) for both passes.</summary>
    public int ThreadCount { get; set; }
    /// <summary>How attached surfaces behave. <c>true</c> (default): a tagged surface in
    /// attached shadow is painted into its own tag's caster mask. <c>false</c>: tagged surfaces in
    /// attached shadow paint nothing. Untagged surfaces in attached shadow always go to the baseline
    /// mask.</summary>
    public bool AttachedShadows { get; set; } = DefaultAttachedShadows;
}

/// <summary>Per-caster shadow masks of one <see cref="SsShadowTracer.Trace"/> run, together with the
/// primary-hit G-buffer, which depends on camera + content only and can be reused for another sun
/// direction.</summary>
public sealed class SsShadowTraceResult
{
    /// <summary>Per-caster-tag masks, indexed by tag id (0..<c>casterCount − 1</c>), 255 =
    /// shadowed.</summary>
    public required byte[][] CasterMasks { get; init; }
    /// <summary>Shadow from an untagged occluder, plus attached shadow on untagged surfaces; 255 =
    /// shadowed.</summary>
    public required byte[] BaselineShadowMask { get; init; }
    /// <summary>Pels whose shadow ray was not occluded by an untagged occluder but met a ghost occluder
    /// ahead of any tagged one. Kept separate from <see cref="CasterMasks"/> and
    /// <see cref="BaselineShadowMask"/>; <c>null</c> when the scene has no ghost geometry.</summary>
    public byte[]? GhostMask { get; init; }
    /// <summary>Raster width in px (the camera's).</summary>
    public required int Width { get; init; }
    /// <summary>Raster height in px (the camera's).</summary>
    public required int Height { get; init; }
    /// <summary>Primary pass: pels whose primary ray hit geometry.</summary>
    public long PrimaryHits { get; init; }
    /// <summary>Primary hit attribution, retained so repeated shadow-condition evaluations can reuse
    /// ray construction and closest-hit work. <c>null</c> on paths that have not produced attribution.</summary>
    public SsTraceGBuffer? GBuffer { get; init; }
    /// <summary>Shadow pass: shadow-ray traversals started.</summary>
    public long ShadowRays { get; init; }
    /// <summary>Wall-clock milliseconds, whole pass (including the primary pass when it was traced
    /// here).</summary>
    public double TraceMs { get; init; }
    /// <summary>Wall-clock milliseconds, primary pass alone (0 when reused).</summary>
    public double PrimaryMs { get; init; }
    /// <summary>Wall-clock milliseconds, shadow pass alone.</summary>
    public double ShadowMs { get; init; }
}

/// <summary>Per-caster shadow-footprint masks computed by closest-hit BVH ray traversal.</summary>
public static class SsShadowTracer
{
    /// <summary>
    /// Traces the two passes of the shadow operator as a deterministic analytic raster.
    /// </summary>
    /// <param name="bvh">The caster/receiver scene (<see cref="SsTraceBvh"/>), tags from <see cref="SsTraceScene.Build"/>.</param>
    /// <param name="camera">The raster camera (<see cref="SsTraceCamera.BuildPerspective"/>) — the study collector's camera.</param>
    /// <param name="sunDir">The pipeline's outbound <c>sa.solar.sunDir</c> (vexel's <c>suntoward</c>).</param>
    /// <param name="casterCount">Number of shadow-caster tags; see <see cref="SsTraceScene.Build"/>.</param>
    /// <param name="options">Nullable-clean defaults; see <see cref="SsShadowTraceOptions"/>.</param>
    /// <param name="gbuffer">An existing primary pass (same camera + scene) to reuse. Its mask must be
    /// this camera's raster size; consumers that perform per-capture overrides on its tags must not
    /// pass it (the pass cannot see those overrides).</param>
    public static SsShadowTraceResult Trace(SsTraceBvh bvh, in SsTraceCamera camera,
        Vector3d sunDir, int casterCount, SsShadowTraceOptions? options = null,
        SsTraceGBuffer? gbuffer = null)
    {
        options ??= new SsShadowTraceOptions();
        SsTraceScene scene = bvh.Scene;
        int width = camera.Width, height = camera.Height;
        // Pels are indexed y * width + x in both buffers, so a G-buffer of any other size would
        // misaddress every pel.
        if (gbuffer is not null && (gbuffer.Width != width || gbuffer.Height != height))
            throw new ArgumentException("G-buffer size does not match the camera raster.");

        // Per-tag masks: every shadowed pel is attributed to its caster.
        var casterMasks = new byte[casterCount][];
        for (int g = 0; g < casterCount; g++)
            casterMasks[g] = new byte[width * height];
        byte[] baseline = new byte[width * height];
        byte[]? ghostMask = scene.AnyGhost ? new byte[width * height] : null;
        // A zero sun or an empty scene returns all-zero masks with no primary pass. GBuffer and
        // GhostMask are null and every count and timing is 0.
        if (sunDir.IsZero || scene.TriangleCount == 0)
            return new SsShadowTraceResult { CasterMasks = casterMasks, BaselineShadowMask = baseline, Width = width, Height = height };

        // sunDir points outbound from the sun, so it is negated and normalized into the to-sun
        // direction. Example: sunDir (0, 0, -2) gives toSun (0, 0, 1).
        double sLen = Math.Sqrt(sunDir.X * sunDir.X + sunDir.Y * sunDir.Y + sunDir.Z * sunDir.Z);
        var toSun = new Vector3d(-sunDir.X / sLen, -sunDir.Y / sLen, -sunDir.Z / sLen);
        // Example: a content diagonal of 1000 gives eps = 0.01.
        double eps = options.Epsilon > 0 ? options.Epsilon : 1e-5 * scene.ContentDiagonal;
        // Example: 8 logical CPUs gives 7 workers, and 1 CPU still gives 1.
        int threads = options.ThreadCount > 0 ? options.ThreadCount : Math.Max(1, Environment.ProcessorCount - 1);
        long shadowRays = 0;

        var sw = Stopwatch.StartNew();
        SsTraceCamera cameraCopy = camera;          // in-parameters cannot be captured by lambdas
        SsTraceBvh4 wide = bvh.Wide;
        var opts = new ParallelOptions { MaxDegreeOfParallelism = threads };
        // When the primary pass runs here, its time falls inside sw, so TraceMs includes it.
        SsTraceGBuffer primary = gbuffer ?? TracePrimary(bvh, in camera, options);
        int[] hitTri = primary.HitTri;
        double[] hitT = primary.HitT;

        // Pass 2 — per-pel sun occlusion from the hit point.
        var swShadow = Stopwatch.StartNew();
        // Each row writes only its own rowBase..rowBase+width-1 slice of every mask, so the shared
        // arrays need no locking. The per-worker ray count is summed once through Interlocked when
        // the worker finishes.
        Parallel.For(0, height, opts, () => 0L, (y, state, shadow) =>
        {
            short[] tags = scene.Tags;
            byte[] receives = scene.Receives;
            int rowBase = y * width;
            for (int x = 0; x < width; x++)
            {
                int t = hitTri[rowBase + x];
                if (t < 0 || receives[t] == 0) continue;  // sky or non-receiving geometry
                SsTraceRay primaryRay = cameraCopy.RayAt(x, y);
                double tHit = hitT[rowBase + x];
                short tag = tags[t];
                // Shading normal, flipped to face the camera and normalized, against vexel's grazing threshold.
                scene.GetNormal(t, out double nx, out double ny, out double nz);
                // A normal facing away from the camera is flipped, so back faces are lit by the
                // side the camera actually sees.
                if (nx * primaryRay.DX + ny * primaryRay.DY + nz * primaryRay.DZ > 0) { nx = -nx; ny = -ny; nz = -nz; }
                double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // A degenerate normal paints nothing in any mask.
                if (nl < 1e-30) continue;   // degenerate normal
                nx /= nl; ny /= nl; nz /= nl;
                double sunCos = nx * toSun.X + ny * toSun.Y + nz * toSun.Z;

                // Attached shadow casts no ray, so these pels are not counted in ShadowRays.
                if (sunCos <= options.GrazingCosThreshold)
                {
                    // Attached sun-variant shadow: tagged pels go to their own mask when enabled;
                    // untagged attached facets ride the baseline.
                    if (tag >= 0 && options.AttachedShadows)
                        casterMasks[tag][rowBase + x] = 255;
                    else if (tag < 0)
                        baseline[rowBase + x] = 255;
                    // else: tagged attached facets paint nothing when AttachedShadows is off.
                    continue;
                }

                // The hit point is rebuilt from the camera ray and the stored distance. A reused
                // G-buffer therefore only lines up when RayAt gives the same rays as the camera
                // that filled it.
                double px = primaryRay.OX + tHit * primaryRay.DX;
                double py = primaryRay.OY + tHit * primaryRay.DY;
                double pz = primaryRay.OZ + tHit * primaryRay.DZ;
                // The origin is lifted eps toward the sun, and the hit triangle t is passed to
                // ScanOccluders, so the receiving surface does not shadow itself.
                var shadowRay = new SsTraceRay(px + toSun.X * eps, py + toSun.Y * eps, pz + toSun.Z * eps,
                    toSun.X, toSun.Y, toSun.Z);
                shadow++;
                // An untagged occluder (occluded) sends the pel to the baseline and never to a
                // caster mask, even when a tagged caster was also met. So the shadow pass sets
                // each pel in at most one of the baseline or caster masks.
                bool occluded = wide.ScanOccluders(in shadowRay, t, out int tag2, out int ghostTag);
                // The ghost mask is written separately from the lines below, so a pel can be set
                // both here and in the tag2 caster mask.
                if (ghostMask is not null && !occluded && ghostTag >= 0 && (tag2 < 0 || ghostTag < tag2))
                    ghostMask[rowBase + x] = 255;
                if (occluded)
                    baseline[rowBase + x] = 255;
                else if (tag2 >= 0)
                    casterMasks[tag2][rowBase + x] = 255;
            }
            return shadow;
        }, shadow => Interlocked.Add(ref shadowRays, shadow));
        swShadow.Stop();
        sw.Stop();

        return new SsShadowTraceResult
        {
            CasterMasks = casterMasks,
            BaselineShadowMask = baseline,
            GhostMask = ghostMask,
            Width = width, Height = height,
            PrimaryHits = primary.PrimaryHits, ShadowRays = shadowRays,
            TraceMs = sw.Elapsed.TotalMilliseconds,
            PrimaryMs = gbuffer is null ? primary.PrimaryMs : 0,
            ShadowMs = swShadow.Elapsed.TotalMilliseconds,
            GBuffer = primary,
        };
    }

    /// <summary>Primary pass only: closest-hit attribution for every pel (the tracer's half 1,
    /// factored out so the density fixture's attribution view shares the exact traversal).</summary>
    public static SsTraceGBuffer TracePrimary(SsTraceBvh bvh, in SsTraceCamera camera,
        SsShadowTraceOptions? options = null)
    {
        options ??= new SsShadowTraceOptions();
        int width = camera.Width, height = camera.Height;
        int threads = options.ThreadCount > 0 ? options.ThreadCount : Math.Max(1, Environment.ProcessorCount - 1);
        SsTraceCamera cameraCopy = camera;
        SsTraceBvh4 wide = bvh.Wide;

        // hitT is left at 0 for misses; only hitTri = -1 marks a miss.
        var hitTri = new int[width * height];
        var hitT = new double[width * height];
        long primaryHits = 0;

        var swPrimary = Stopwatch.StartNew();
        Parallel.For(0, height, new ParallelOptions { MaxDegreeOfParallelism = threads }, () => 0L, (y, state, hits) =>
        {
            int rowBase = y * width;
            for (int x = 0; x < width; x++)
            {
                SsTraceRay ray = cameraCopy.RayAt(x, y);
                if (wide.ClosestHit(in ray, out double t, out int tri, out _, out _, true))
                {
                    hitTri[rowBase + x] = tri;
                    hitT[rowBase + x] = t;
                    hits++;
                }
                else hitTri[rowBase + x] = -1;
            }
            return hits;
        }, hits => Interlocked.Add(ref primaryHits, hits));
        swPrimary.Stop();

        return new SsTraceGBuffer
        {
            HitTri = hitTri, HitT = hitT, Width = width, Height = height,
            PrimaryHits = primaryHits, PrimaryMs = swPrimary.Elapsed.TotalMilliseconds,
        };
    }

}
