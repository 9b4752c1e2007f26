/*
 * Builds a CPU shadow composite for the live preview from per-caster mask bytes.
 * SsLiveRasterMaskCache.Prepare turns each eligible caster's mask into a prepared layer once,
 * recording the caster's index and stroke weight. Blend paints those layers onto a new 32-bpp ARGB
 * bitmap, which is wrapped in an SsLiveRasterFrame. Compose prepares, blends and disposes a cache
 * in one call. ReBlend reuses a held cache only when IsValidFor confirms the same size, the same
 * eligible caster positions and the same stroke weights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Per-caster rasters cached for fast blend when casters stack.
/// </summary>
public sealed class SsLiveRasterMaskCache : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public int PaintedCasters => _layers.Count;

    /// <summary>Total bytes of all cached per-caster raster tiers.</summary>
    public long ByteSize
    {
        get
        {
            long sum = 0;
            // Recomputed on every read by summing each cached layer's size.
            foreach ((SsCompositeLayer layer, _) in _layers) sum += layer.ByteSize;
            return sum;
        }
    }

    /// <summary>
    /// Parallel lists filled together in Prepare, so entry k of one matches entry k of the other.
    /// CasterIndex is the caster's position in the casters list.
    /// </summary>
    private readonly List<(SsCompositeLayer Layer, int CasterIndex)> _layers = new();
    private readonly List<int> _strokeWeights = new();

    private SsLiveRasterMaskCache(int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>Rasterise every caster tier once. Required for fast re-blend when casters stack.</summary>
    public static SsLiveRasterMaskCache Prepare(
        IReadOnlyList<byte[]?> masks,
        IReadOnlyList<SsMassLayer> casters,
        SsLegacyCaptureOptions opts,
        int width,
        int height,
        bool respectPreviewFlags)
    {
        var cache = new SsLiveRasterMaskCache(width, height);
        try
        {
            // Only the shorter list is walked. With 5 masks and 3 casters, just indices 0 to 2 are
            // considered.
            int count = Math.Min(masks.Count, casters.Count);
            for (int i = 0; i < count; i++)
            {
                var caster = casters[i];
                // A skipped caster leaves no layer, so the stored CasterIndex values can have
                // gaps, such as 0 and 2.
                if (respectPreviewFlags && !caster.PreviewShadow) continue;
                var m = masks[i];
                if (m is null) continue;

                // The fill mask for caster i is derived from all masks and casters and passed to
                // PrepareTraceMask as fillMask.
                byte[]? ghostFill = SsLegacyCaptureEngine.GhostFillMask(masks, casters, i);
                var tier = SsLegacyCaptureEngine.PrepareTraceMask(
                    m, caster, opts, width, height, width, height, 1, null, fillMask: ghostFill);
                cache._layers.Add((tier, i));
                cache._strokeWeights.Add(caster.ShadowStrokeWeight);
            }
        }
        catch
        {
            // Layers already added are disposed before rethrowing, so a failed Prepare leaves none
            // behind.
            cache.Dispose();
            throw;
        }
        return cache;
    }

    public bool IsValidFor(IReadOnlyList<SsMassLayer> casters, int width, int height, bool respectPreviewFlags)
    {
        if (width != Width || height != Height) return false;
        int layerIdx = 0;
        for (int i = 0; i < casters.Count; i++)
        {
            if (respectPreviewFlags && !casters[i].PreviewShadow) continue;
            // Eligible casters must match the cached layers in order. With layers for casters 0
            // and 2, turning on PreviewShadow for caster 1 makes i=1 meet CasterIndex 2, which
            // returns false.
            if (layerIdx >= _layers.Count || _layers[layerIdx].CasterIndex != i) return false;
            if (_strokeWeights[layerIdx] != casters[i].ShadowStrokeWeight) return false;
            layerIdx++;
        }
        // Leftover layers mean an eligible caster has gone, so the cache no longer matches.
        return layerIdx == _layers.Count;
    }

    internal SsLiveRasterFrame Blend(IReadOnlyList<SsMassLayer> casters)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Blend indexes casters by each stored CasterIndex, so the list must reach the largest
        // cached index.
        var composite = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        try
        {
            // Fill wash first, then all strong strokes.
            foreach ((SsCompositeLayer layer, int idx) in _layers)
                SsLegacyCaptureEngine.AddFillTraceMask(composite, layer, casters[idx]);
            // Two passes put every fill beneath every stroke, whatever the caster order.
            foreach ((SsCompositeLayer layer, int idx) in _layers)
                SsLegacyCaptureEngine.BlendStrokeTraceMask(composite, layer, casters[idx]);
        }
        catch
        {
            // On success the bitmap passes to the returned frame, which disposes it.
            composite.Dispose();
            throw;
        }
        sw.Stop();
        // The elapsed time covers only bitmap creation and the two blend passes.
        return SsLiveRasterFrame.FromComposite(composite, _layers.Count, sw.Elapsed.TotalMilliseconds);
    }

    public void Dispose()
    {
        foreach ((SsCompositeLayer layer, _) in _layers) layer.Dispose();
        // Clearing means a second Dispose finds no layers to dispose again.
        _layers.Clear();
    }
}

/// <summary>
/// CPU shadow composite for the wireframe live preview.
/// </summary>
public sealed class SsLiveRasterFrame : IDisposable
{
    public Bitmap Image { get; }
    public int Width { get; }
    public int Height { get; }
    public int PaintedCasters { get; }
    public double ComposeMs { get; }

    private SsLiveRasterFrame(Bitmap image, int painted, double composeMs)
    {
        Image = image;
        Width = image.Width;
        Height = image.Height;
        PaintedCasters = painted;
        ComposeMs = composeMs;
    }

    internal static SsLiveRasterFrame FromComposite(Bitmap image, int painted, double ms)
        => new(image, painted, ms);

    /// <summary>Bytes for a 32-bpp ARGB viewport composite.</summary>
    public long ByteSize => (long)Width * Height * 4L;

    public static SsLiveRasterFrame Compose(
        IReadOnlyList<byte[]?> masks,
        IReadOnlyList<SsMassLayer> casters,
        SsLegacyCaptureOptions opts,
        int width,
        int height,
        bool respectPreviewFlags)
    {
        if (masks is null) throw new ArgumentNullException(nameof(masks));
        if (casters is null) throw new ArgumentNullException(nameof(casters));

        // The cache is disposed once blending returns. The frame owns only its own bitmap.
        using var cache = SsLiveRasterMaskCache.Prepare(masks, casters, opts, width, height, respectPreviewFlags);
        return cache.Blend(casters);
    }

    /// <summary>
    /// Re-blend cached tiers. Returns null when the cache no longer matches the casters or size.
    /// </summary>
    public static SsLiveRasterFrame? ReBlend(
        SsLiveRasterMaskCache cache,
        IReadOnlyList<SsMassLayer> casters,
        int width,
        int height,
        bool respectPreviewFlags)
    {
        // Null tells the caller to prepare a fresh cache.
        if (!cache.IsValidFor(casters, width, height, respectPreviewFlags)) return null;
        return cache.Blend(casters);
    }

    /// <summary>Stamp a magenta fiducial so an empty live frame is still visually obvious.</summary>
    public void StampFiducial()
    {
        using var g = Graphics.FromImage(Image);
        using var pen = new Pen(Color.Magenta, 2f);
        // The rectangle is inset so the 2-pixel pen stays inside the image. The diagonal runs from
        // the top-left corner to the bottom-right.
        g.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
        g.DrawLine(pen, 0, 0, Width - 1, Height - 1);

        // The marker is one twentieth of the shorter side, with a minimum of 8. At 400x300 it is
        // 15, giving a bar at x=23 that is 45 wide and 5 tall.
        int marker = Math.Max(8, Math.Min(Width, Height) / 20);
        using var brush = new SolidBrush(Color.Magenta);
        g.FillRectangle(brush, 4, 4, marker, marker);
        g.FillRectangle(brush, 4 + marker + 4, 4, marker * 3, Math.Max(3, marker / 3));
    }

    /// <summary>
    /// Image must not be used after the frame is disposed.
    /// </summary>
    public void Dispose() => Image.Dispose();
}
