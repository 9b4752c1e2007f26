using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using ComputeSharp;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// GPU composite of a per-pixel caster attribution plane: rasterised fills, stroke rings and the optional
/// ghost pass are written into one accumulator, packed to BGRA and read straight back into a bitmap.
/// </summary>
public static class SsCompositeGpu
{
    private static readonly object _wsLock = new();

    // ============================================================================================
    //  RETAINED WORKSPACE — the working set is kept across composites instead of being allocated
    //  every time.
    //
    //   • EVERY device-read buffer is sized W×H, so "can it serve w×h" is one comparison.
    //   • The per-caster buffers are reallocated whenever the caster count changes.
    sealed class Workspace : IDisposable
    {
        public required GraphicsDevice Device { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required ReadWriteBuffer<Float4> Acc { get; init; }
        public required ReadWriteBuffer<float> Cond, Scratch, RingA, RingB;
        public required ReadWriteBuffer<int> Packed { get; init; }
        // Per-caster presence: whether a caster owns any pixel of the attribution plane.
        // Sized to the caster count; read back to the CPU mirror.
        public int[] PresenceCpu = Array.Empty<int>();
        public int[] PresenceZero = Array.Empty<int>();
        public ReadWriteBuffer<int>? Presence;
        // Per-caster style for the single-dispatch fill; for the blurred fill, identical
        // (rgb, opacity) styles share a fill GROUP, so there is one fill per DISTINCT style.
        public ReadWriteBuffer<Float4>? Style;
        public ReadWriteBuffer<int>? GroupOf;
        public Float4[] StyleCpu = Array.Empty<Float4>();
        public int[] GroupCpu = Array.Empty<int>();
        public readonly List<FillGroup> Groups = new();
        public required int[] Pixels { get; init; }
        public required Bitmap Image { get; init; }

        public bool Matches(GraphicsDevice d, int w, int h)
            => ReferenceEquals(Device, d) && Width == w && Height == h;

        // Resizes the per-caster buffers to casters.Count (at least one).
        public void EnsurePresence(GraphicsDevice device, int count)
        {
            // At least one entry, so the per-caster buffers exist even when there are no casters.
            // Style and GroupOf always have the same length as Presence.
            count = Math.Max(1, count);
            // These buffers are only reallocated when the caster count changes. The same count
            // reuses them without clearing.
            if (Presence is not null && PresenceCpu.Length == count) return;
            Presence?.Dispose();
            Style?.Dispose();
            GroupOf?.Dispose();
            Presence = device.AllocateReadWriteBuffer<int>(count);
            Style = device.AllocateReadWriteBuffer<Float4>(count);
            GroupOf = device.AllocateReadWriteBuffer<int>(count);
            PresenceCpu = new int[count];
            PresenceZero = new int[count];
            StyleCpu = new Float4[count];
            GroupCpu = new int[count];
        }

        public void Dispose()
        {
            Acc.Dispose(); Cond.Dispose(); Scratch.Dispose(); RingA.Dispose(); RingB.Dispose();
            Packed.Dispose(); Presence?.Dispose(); Style?.Dispose(); GroupOf?.Dispose(); Image.Dispose();
        }
    }

    private static Workspace? _workspace;

    /// <summary>Debug: the raw condition plane of one caster after <paramref name="aaPasses"/> blur passes,
    /// so a test can measure per-cell coverage. Not a render path.</summary>
    internal static float[] DebugConditionPlane(int[] attribution, int width, int height, int caster, int aaPasses)
    {
        var device = SsTraceGpu.SharedDevice ?? throw new InvalidOperationException("No hardware D3D12 device.");
        int n = width * height;
        using var attr = device.AllocateReadWriteBuffer(attribution);
        using var a = device.AllocateReadWriteBuffer<float>(n);
        using var b = device.AllocateReadWriteBuffer<float>(n);
        device.For(width, height, new SsGpuCompositeSeed(attr, a, width, height, caster));
        // After each H then V pair the plane is back in a. With zero passes the raw seed is
        // returned.
        for (int p = 0; p < aaPasses; p++)
        {
            device.For(width, height, new SsGpuCompositeBlurH(a, b, width, height));
            device.For(width, height, new SsGpuCompositeBlurV(b, a, width, height));
        }
        var o = new float[n];
        a.CopyTo(o);
        return o;
    }

    /// <summary>Whether the GPU composite is usable — the same device that rasterises. No GPU means no
    /// composite at all (there is no CPU path).</summary>
    public static bool IsAvailable => SsTraceGpu.SharedDevice is not null;

    /// <summary>Last composite's GPU dispatch time (ms).</summary>
    public static double LastDispatchMs { get; private set; }
    /// <summary>Last composite's readback cost (ms).</summary>
    public static double LastReadbackMs { get; private set; }
    /// <summary>Last composite's CPU bitmap write (ms).</summary>
    public static double LastBitmapMs { get; private set; }

    /// <summary>
    /// Composite an ATTRIBUTION plane into an exact-sized PNG.
    /// </summary>
    public static Bitmap Composite(int[] attribution, int width, int height,
        IReadOnlyList<SsMassLayer> casters, SsLegacyCaptureOptions opts,
        bool respectPreviewFlags, bool flipY, out double elapsedMs)
    {
        if (attribution is null) throw new ArgumentNullException(nameof(attribution));
        var device = SsTraceGpu.SharedDevice ?? throw new InvalidOperationException(
            "No hardware D3D12 device for the composite.");
        // The uploaded copy lives only for this call. reuseImage is off, so the caller owns an
        // independent bitmap.
        using var attr = device.AllocateReadWriteBuffer(attribution);
        return CompositeResident(device, attr, width, height, casters, opts, respectPreviewFlags,
            flipY, out elapsedMs, reuseImage: false);
    }

    /// <summary>
    /// DEVICE-RESIDENT composite: the attribution plane is already ON the device, so it is not
    /// re-uploaded. <paramref name="reuseImage"/> keeps one retained image and writes its bytes in
    /// place instead of allocating a new bitmap. Default off: every other caller gets a fresh,
    /// independent bitmap.
    /// </summary>
    internal static Bitmap CompositeResident(
        GraphicsDevice device, ReadWriteBuffer<int> attr, int width, int height,
        IReadOnlyList<SsMassLayer> casters, SsLegacyCaptureOptions opts,
        bool respectPreviewFlags, bool flipY, out double elapsedMs,
        bool reuseImage = false, bool drawStrokes = true,
        // GHOST surface mask, on this device and sized w×h. Null = no Ghost work: the composite is
        // unchanged.
        ReadWriteBuffer<int>? ghostMask = null)
    {
        // The workspace buffers are shared by every composite, so composites run one at a time
        // under _wsLock. DropWorkspace takes the same lock and cannot dispose buffers while a
        // composite is using them.
        lock (_wsLock) return CompositeLocked(device, attr, width, height, casters, opts,
            respectPreviewFlags, flipY, reuseImage, drawStrokes, out elapsedMs, ghostMask);
    }

    /// <summary>Drop the retained workspace. Waits for a running composite to finish.</summary>
    public static void DropWorkspace()
    {
        lock (_wsLock) { _workspace?.Dispose(); _workspace = null; }
    }

    // Device footprint of the retained workspace.
    public static long WorkspaceBytes
    {
        // Per pixel: Acc is one Float4 (16 bytes), Cond, Scratch, RingA and RingB are four floats
        // (16 bytes), and Packed is one int (4 bytes), giving 36. The per-caster buffers are not
        // counted.
        get { lock (_wsLock) { var w = _workspace; return w is null ? 0 : (long)w.Width * w.Height * 36; } }
    }

    private static Bitmap CompositeLocked(
        GraphicsDevice device, ReadWriteBuffer<int> attr, int width, int height,
        IReadOnlyList<SsMassLayer> casters, SsLegacyCaptureOptions opts,
        bool respectPreviewFlags, bool flipY, bool reuseImage, bool drawStrokes,
        out double elapsedMs, ReadWriteBuffer<int>? ghostMask = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The mask softness, and the stroke anti-aliasing passes.
        int maskPasses = System.Math.Clamp(opts.ShadowMaskSoftness / 16, 0, 4);  // 64 -> 4
        int strokeAa = System.Math.Max(0, opts.StrokeAaPasses);
        // This is 128/255, so a float at or above it matches a byte of at least 128.
        const float threshold = 0.5019608f;                                       // byte >= 128 == float >= 128/255
        var ws = RentLocked(device, width, height);
        var acc = ws.Acc;
        // One shared condition plane; the shrink and the ring are derived from it.
        var cond = ws.Cond;
        var scratch = ws.Scratch;
        var ringA = ws.RingA; // the built (eroded) cluster stroke home
        var ringB = ws.RingB;

        // -- clear --
        device.For(width, height, new SsGpuCompositeClear(acc, width, height));

        bool active = drawStrokes && AnyStroke(casters, respectPreviewFlags);
        // The single-dispatch fill only applies when nothing is blurred. That means no mask
        // softness, and either no strokes or no stroke AA. Otherwise fills go through the grouped,
        // blurred path.
        bool useSeparableTail = maskPasses == 0 && (!drawStrokes || strokeAa == 0);
        ws.EnsurePresence(device, casters.Count);
        if (active)
        {
            var presence = ws.Presence!;
            // The presence buffer is retained, so it is zeroed before every dispatch. Otherwise
            // flags from an earlier composite would carry over.
            presence.CopyFrom(ws.PresenceZero);
            device.For(width, height, new SsGpuCasterPresence(attr, presence, width, height, casters.Count));
            presence.CopyTo(ws.PresenceCpu);
        }
        else if (ws.PresenceCpu.Length > 0)
        {
            // full-presence placeholders so the unchanged fill/stroke per-caster loops draw every caster + ring.
            for (int i = 0; i < ws.PresenceCpu.Length; i++) ws.PresenceCpu[i] = 1;
        }

        // -- FILL --
        if (useSeparableTail)
        {
            // No mask blur: every caster fills from its own style in ONE dispatch; hidden or absent casters get none.
            for (int si = 0; si < casters.Count; si++)
            {
                var l = casters[si];
                bool shown = (!respectPreviewFlags || l.PreviewShadow)
                    && (si >= ws.PresenceCpu.Length || ws.PresenceCpu[si] != 0);
                var rgb = Rgb(l.ShadowFill);
                ws.StyleCpu[si] = shown ? new Float4(rgb.X, rgb.Y, rgb.Z, Opacity(l.ShadowOpacity)) : new Float4(0f, 0f, 0f, 0f);
            }
            ws.Style!.CopyFrom(ws.StyleCpu);
            device.For(width, height, new SsGpuCompositeFillAll(attr, ws.Style!, acc, width, height, casters.Count));
        }

        LastFillGroupCount = 0;
        LastFillDispatches = 0;
        if (!useSeparableTail)
        {
            // BUCKET GROUPS: identical (rgb, opacity) styles share one seeded, blurred fill.
            BuildFillGroups(casters, respectPreviewFlags, ws.GroupCpu, ws.Groups);
            ws.GroupOf!.CopyFrom(ws.GroupCpu);
            LastFillGroupCount = ws.Groups.Count;
            // Each group costs one seed, one add, and an H plus V blur per mask pass. For example,
            // 3 groups with 2 mask passes gives 3 × (2 + 4) = 18 dispatches.
            LastFillDispatches = ws.Groups.Count * (2 + 2 * maskPasses);
            for (int g = 0; g < ws.Groups.Count; g++)
            {
                device.For(width, height, new SsGpuCompositeSeedGroup(attr, ws.GroupOf!, cond, width, height, casters.Count, g));
                for (int p = 0; p < maskPasses; p++)
                {
                    device.For(width, height, new SsGpuCompositeBlurH(cond, scratch, width, height));
                    device.For(width, height, new SsGpuCompositeBlurV(scratch, cond, width, height));
                }
                var group = ws.Groups[g];
                device.For(width, height, new SsGpuCompositeAddFill(acc, cond, width, height, group.Rgb, group.Opacity));
            }
        }

        // Because active is tested in the loop condition, the whole stroke loop is skipped when
        // strokes are off or no caster has one.
        for (int ci = 0; active && ci < casters.Count; ci++)
        {
            var l = casters[ci];
            if (respectPreviewFlags && !l.PreviewShadow) continue;
            if (l.ShadowStrokeWeight <= 0) continue;
            if (ci < ws.PresenceCpu.Length && ws.PresenceCpu[ci] == 0) continue;

            device.For(width, height, new SsGpuCompositeSeed(attr, cond, width, height, ci));
            for (int pass = 0; pass < maskPasses; pass++)
            {
                device.For(width, height, new SsGpuCompositeBlurH(cond, scratch, width, height));
                device.For(width, height, new SsGpuCompositeBlurV(scratch, cond, width, height));
            }
            int build = Math.Max(1, l.ShadowStrokeWeight);
            // The condition is thresholded at 128/255 and eroded by the stroke weight,
            // horizontally and then vertically. The ring is what the condition covers minus the
            // eroded core.
            device.For(width, height, new SsGpuCompositeErodeH(cond, scratch, width, height, build, threshold));
            device.For(width, height, new SsGpuCompositeErodeV(scratch, ringB, width, height, build));
            device.For(width, height, new SsGpuCompositeRing(cond, ringB, ringA, width, height, threshold));
            // Stroke AA: 3x3 ring blurs, ping-ponging between the two ring buffers.
            var p0 = ringA; var p1 = ringB;
            for (int pass = 0; pass < strokeAa; pass++)
            {
                // Each pass swaps the buffers, so the result ends up in p0: ringA after an even
                // number of passes, ringB after an odd number.
                device.For(width, height, new SsGpuCompositeAa3x3(p0, p1, width, height));
                (p0, p1) = (p1, p0);
            }
            device.For(width, height, new SsGpuCompositeBlend(acc, cond,
                p0, width, height, Rgb(l.ShadowFill), 0f, Rgb(l.ShadowStroke),
                Opacity(l.ShadowStrokeOpacity), 1));
        }

        // GHOST surface mask. Runs AFTER the normal caster loop so it lands ON TOP. With no ghost mask
        // there are no extra passes.
        if (ghostMask is not null) DrawGhost(device, ws, width, height, casters, ghostMask,
            attr, maskPasses, strokeAa, threshold, respectPreviewFlags, drawStrokes);

        // -- pack, read back --
        device.For(width, height, new SsGpuCompositePack(acc, ws.Packed, width, height, flipY ? 1 : 0));
        LastDispatchMs = sw.Elapsed.TotalMilliseconds;
        var rb = System.Diagnostics.Stopwatch.StartNew();
        ws.Packed.CopyTo(ws.Pixels);
        LastReadbackMs = rb.Elapsed.TotalMilliseconds;

        // -- decode BGRA --
        rb.Restart();
        Bitmap bmp;
        if (reuseImage)
        {
            // The retained image is handed out as is. The next reuseImage composite overwrites it,
            // and a rebuild or DropWorkspace disposes it, so the caller must not keep it beyond
            // that.
            bmp = ws.Image;
            WriteInto(bmp, ws.Pixels, width, height);
        }
        else
        {
            bmp = ToBitmap(ws.Pixels, width, height);
        }
        LastBitmapMs = rb.Elapsed.TotalMilliseconds;

        sw.Stop();
        elapsedMs = sw.Elapsed.TotalMilliseconds;
        return bmp;
    }

    /// <summary>Bucket the casters into the fewest fill groups that still reproduce reference output per caster.</summary>
    internal static void BuildFillGroups(IReadOnlyList<SsMassLayer> casters, bool respectPreviewFlags, int[] groupOf, List<FillGroup> groups)
    {
        groups.Clear();
        // groupOf must hold at least casters.Count entries. Groups are numbered in order of first
        // appearance.
        for (int i = 0; i < casters.Count; i++)
        {
            var l = casters[i];
            // Hidden casters and casters whose opacity rounds to zero get group -1 and receive no
            // fill.
            if (respectPreviewFlags && !l.PreviewShadow) { groupOf[i] = -1; continue; }
            var o = Opacity(l.ShadowOpacity);
            if (o <= 0f) { groupOf[i] = -1; continue; }
            var rgb = Rgb(l.ShadowFill);
            int g = -1;
            // Exact float equality is reliable here, because colour and opacity both come from
            // whole bytes divided by 255. Equal inputs always give equal floats.
            for (int k = 0; k < groups.Count; k++)
                if (groups[k].Opacity == o && groups[k].Rgb.X == rgb.X && groups[k].Rgb.Y == rgb.Y && groups[k].Rgb.Z == rgb.Z) { g = k; break; }
            if (g < 0) { g = groups.Count; groups.Add(new FillGroup(rgb, o)); }
            groupOf[i] = g;
        }
    }

    // Fill-group figures of the last composite: groups made and fill dispatches spent (zero on the single-dispatch fill).
    public static int LastFillGroupCount { get; private set; }
    public static int LastFillDispatches { get; private set; }

    /// <summary>
    /// COMPOSITE-TIME ghost pass: the first Ghost caster's stroke ring is built from the ghost mask, and its
    /// fill from the mask's pixels that no caster owns in the attribution plane.
    /// </summary>
    private static void DrawGhost(
        GraphicsDevice device, Workspace ws, int width, int height,
        IReadOnlyList<SsMassLayer> casters, ReadWriteBuffer<int>? ghostMask, ReadWriteBuffer<int> attr,
        int aaPasses, int strokeAa, float threshold,
        bool respectPreviewFlags, bool drawStrokes)
    {
        SsMassLayer? ghost = null;
        // Only casters flagged Ghost qualify, and the search stops at the first one.
        for (int i = 0; i < casters.Count; i++) if (casters[i].Ghost) { ghost = casters[i]; break; }
        if (ghost == null) return;

        bool hasStroke = drawStrokes && ghost.ShadowStrokeWeight > 0;
        SsGhostInvariant.Check(ghost, "gpu composite");

        bool hasFill = ghost.ShadowOpacity > 0;
        if (!hasStroke && !hasFill) return;
        if (respectPreviewFlags && !ghost.PreviewShadow) return;

        var acc = ws.Acc;
        var cond = ws.Cond;
        var scratch = ws.Scratch;

        // Blur the seeded condition plane aaPasses times.
        void Condition()
        {
            for (int p = 0; p < aaPasses; p++)
            {
                device.For(width, height, new SsGpuCompositeBlurH(cond, scratch, width, height));
                device.For(width, height, new SsGpuCompositeBlurV(scratch, cond, width, height));
            }
        }

        var ringA = ws.RingA; var ringB = ws.RingB;
        var built = ringA;

        if (hasStroke)
        {
            // THE BUILT SILHOUETTE: seed from the ghost mask, condition, erode by the stroke weight, derive the ring.
            device.For(width, height, new SsGpuCompositeSeedMask(ghostMask!, cond, width, height));
            Condition();
            int build = Math.Max(1, ghost.ShadowStrokeWeight);
            device.For(width, height, new SsGpuCompositeErodeH(cond, scratch, width, height, build, threshold));
            device.For(width, height, new SsGpuCompositeErodeV(scratch, ringB, width, height, build));
            device.For(width, height, new SsGpuCompositeRing(cond, ringB, ringA, width, height, threshold));
            // AA THE RING ITSELF, the same 3x3 pass the caster pass runs. The result may end in ringA or ringB.
            var cur = ringA; var nxt = ringB;
            for (int p = 0; p < strokeAa; p++)
            {
                device.For(width, height, new SsGpuCompositeAa3x3(cur, nxt, width, height));
                (cur, nxt) = (nxt, cur);
            }
            // After the swaps, cur holds the last AA output, which is ringA after an even number
            // of passes and ringB after an odd number.
            built = cur;
        }

        // The fill mask: ghost-mask pixels that no caster owns.
        if (hasFill)
        {
            // The fill covers only ghost-mask pixels that no caster owns in the attribution plane,
            // so it does not double up on caster fills.
            device.For(width, height, new SsGpuCompositeSeedMaskUnowned(ghostMask!, attr, cond, width, height));
            Condition();
        }

        if (hasFill)
        {
            device.For(width, height, new SsGpuCompositeAddFill(acc, cond, width, height,
                Rgb(ghost.ShadowFill), Opacity(ghost.ShadowOpacity)));
        }

        if (hasStroke)
        {
            // THE STROKE, blended once over the fill from the anti-aliased ring.
            var curS = built;
            device.For(width, height, new SsGpuCompositeBlend(acc, cond,
                curS, width, height, Rgb(ghost.ShadowFill), 0f, Rgb(ghost.ShadowStroke),
                Opacity(ghost.ShadowStrokeOpacity), 1));
        }
    }

    /// <summary>Match device and both dimensions or rebuild.</summary>
    private static Workspace RentLocked(GraphicsDevice device, int width, int height)
    {
        var w = _workspace;
        if (w is not null && w.Matches(device, width, height)) return w;

        // The old workspace is disposed and the field nulled before the new buffers are allocated.
        // If an allocation throws, _workspace is left null, never pointing at disposed buffers.
        w?.Dispose();
        _workspace = null;
        int n = width * height;
        _workspace = new Workspace
        {
            Device = device, Width = width, Height = height,
            Acc = device.AllocateReadWriteBuffer<Float4>(n),
            Cond = device.AllocateReadWriteBuffer<float>(n),
            Scratch = device.AllocateReadWriteBuffer<float>(n),
            RingA = device.AllocateReadWriteBuffer<float>(n),
            RingB = device.AllocateReadWriteBuffer<float>(n),
            Packed = device.AllocateReadWriteBuffer<int>(n),
            Pixels = new int[n],
            Image = new Bitmap(width, height, PixelFormat.Format32bppPArgb),
        };
        return _workspace;
    }

    /// <summary>BGRA readback → Bitmap in place — same bytes ToBitmap copies, no new allocation.</summary>
    private static void WriteInto(Bitmap bmp, int[] px, int w, int h)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
        }
        finally { bmp.UnlockBits(data); }
    }

    // ---- helpers ----------------------------------------------------------------------------

    internal readonly record struct FillGroup(Float3 Rgb, float Opacity);

    /// <summary>Any caster with a stroke, honouring the preview flags.</summary>
    private static bool AnyStroke(IReadOnlyList<SsMassLayer> casters, bool respectPreviewFlags)
    {
        foreach (var l in casters)
            if (l.ShadowStrokeWeight > 0 && (!respectPreviewFlags || l.PreviewShadow)) return true;
        return false;
    }

    /// <summary>Hex colour as 0..1 RGB; black when it does not parse.</summary>
    private static Float3 Rgb(string hex)
    {
        var c = ColorHelper.FromHex(hex, Color.Black);
        // Each channel byte maps to 0..1. For example, 255 gives 1.0 and 128 gives about 0.502.
        return new Float3(c.R / 255f, c.G / 255f, c.B / 255f);
    }

    private static float Opacity(int percent)
    {
        // Integer division truncates toward zero. For example, 50 gives 12750 / 100 = 127, which
        // is about 0.498, and 100 gives 255, which is 1.0. Values below 0 or above 100 clamp to 0
        // or 255.
        var b = Math.Clamp(percent * 255 / 100, 0, 255);    // (float)byte / 255f, exactly
        return b / 255f;
    }

    /// <summary>Exact-sized Format32bppPArgb bitmap from the packed BGRA ints.</summary>
    private static Bitmap ToBitmap(int[] px, int w, int h)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
        }
        catch { bmp.Dispose(); throw; }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }
}
