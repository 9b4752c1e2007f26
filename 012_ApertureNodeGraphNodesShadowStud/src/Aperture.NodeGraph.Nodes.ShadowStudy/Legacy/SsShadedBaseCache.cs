using System.Drawing;
using System.Linq;
using System.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// One-slot cache for the shaded base — the rendered shaded view and its optional overlay.
///
/// Anything the render depends on that isn't covered by the document stamp lands in the key — a mismatch
/// rebuilds rather than serving a stale copy.
///
/// Single slot, by design — switching views trades the cache.
/// </summary>
internal static class SsShadedBaseCache
{
    private static Bitmap? _shaded;
    private static Bitmap? _overlay;
    private static string? _key;
    private static uint _docSerial;
    /// <summary>
    /// -1 means no commit yet. A stored slot misses until Commit stamps it.
    /// </summary>
    private static long _stamp = -1;

    /// <summary>
    /// The cache key: display mode, capture size, stroke scale, view-pipeline switch, viewport camera +
    /// geometry, and per layer its name, fill, line style and caster/receiver flags.
    /// </summary>
    public static string BuildKey(RhinoDoc doc, SsMassStack stack, string shadedMode,
        int captureW, int captureH, int strokeScale)
    {
        // Reads the view-pipeline switch as it stands now. A key built inside an
        // SsViewPipelineScope differs from one built outside it.
        var sb = new StringBuilder(256);
        sb.Append(shadedMode).Append('|').Append(captureW).Append('x').Append(captureH)
          .Append('|').Append(strokeScale)
          .Append('|').Append(Utilities.SsViewStyles.UseViewPipelineForOpaque ? "vp" : "vc")
          .Append(ViewportKey(doc));
        foreach (var l in stack.Layers)
        {
            sb.Append('|').Append(l.Name).Append(';').Append(l.MassFill);
            Utilities.SsMassLineStyle.AppendKey(sb, l);
            sb.Append(';').Append(l.IsCaster).Append(';').Append(l.ReceivesShadow);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The shaded base's viewport identity: the id plus the camera, the perspective/orthographic flag, the
    /// 35 mm-equivalent lens, the frustum extents and the screen-port size.
    /// </summary>
    internal static string ViewportKey(RhinoDoc doc)
    {
        var vp = doc.Views.ActiveView?.ActiveViewport;
        if (vp is null) return "|noview";
        // Near and far are discarded, so changing only the clipping depth still hits.
        vp.GetFrustum(out double l, out double r, out double b, out double t, out _, out _);
        // "R" formatting keeps the doubles round-trippable, so even tiny camera or frustum changes
        // give a new key.
        return new StringBuilder(160).Append('|').Append(vp.Id).Append('|')
            .Append(vp.CameraLocation).Append('|').Append(vp.CameraDirection).Append('|')
            .Append(vp.CameraUp).Append('|').Append(vp.IsParallelProjection).Append('|')
            .Append(vp.Camera35mmLensLength.ToString("R")).Append('|')
            .Append(l.ToString("R")).Append(',').Append(r.ToString("R")).Append(',')
            .Append(b.ToString("R")).Append(',').Append(t.ToString("R")).Append('|')
            .Append(vp.Size.Width).Append('x').Append(vp.Size.Height).ToString();
    }

    /// <summary>
    /// The cached pair of bitmaps on a hit (hand the caller a clone if it mutates them). The hit test is the
    /// full key + document identity + the change stamp equal to the commit stamp; a document switch clears
    /// the slot.
    /// </summary>
    public static bool TryGet(RhinoDoc doc, string key,
        out Bitmap? shaded, out Bitmap? overlay)
    {
        shaded = null;
        overlay = null;
        if (_shaded is null) return false;
        // A different document disposes the cached bitmaps rather than just missing.
        if (_docSerial != doc.RuntimeSerialNumber) { Clear(); return false; }
        if (_key != key || _stamp < 0 || _stamp != SsDocChangeStamp.Value) return false;   // edits or stale key → rebuild
        // These are the cached instances themselves. A later Store or Clear disposes them under
        // the caller.
        shaded = _shaded; overlay = _overlay;
        return true;
    }

    /// <summary>
    /// Replace the slot — memory-guarded; a base that would take more than a quarter of the available memory
    /// is disposed and the slot cleared rather than stored. Disposes whatever it replaces.
    /// </summary>
    public static void Store(RhinoDoc doc, string key, Bitmap shaded, Bitmap? overlay)
    {
        // Four bytes per pixel, doubled with an overlay. For 4000×3000 with overlay that is
        // 96,000,000 bytes, so it is cached only if at least 384,000,000 bytes are free.
        long bytes = (long)shaded.Width * shaded.Height * 4 * (overlay is null ? 1 : 2);
        var mem = System.GC.GetGCMemoryInfo();
        long free = mem.TotalAvailableMemoryBytes - mem.MemoryLoadBytes;     // heap + process headroom, as allocatable bytes
        // On rejection the passed bitmaps are disposed, so the caller must not use them
        // afterwards. If free is zero or negative, the guard is skipped and the base is stored.
        if (free > 0 && bytes * 4 > free) { shaded.Dispose(); overlay?.Dispose(); Clear(); return; }   // would take > ¼ free → don't cache
        // Disposes the previous pair before the new one takes the slot.
        Clear();
        _shaded = shaded; _overlay = overlay; _key = key; _docSerial = doc.RuntimeSerialNumber; _stamp = -1;
    }

    /// <summary>Re-stamp after a commit, so an edit made during the long render takes effect on the next snapshot.</summary>
    public static void Commit(RhinoDoc doc)
    {
        // A no-op when the slot is empty or belongs to another document.
        if (_shaded is not null && _docSerial == doc.RuntimeSerialNumber) _stamp = SsDocChangeStamp.Value;
    }

    public static void Clear()
    {
        // Dispose failures are swallowed so the fields below are always reset.
        try { _shaded?.Dispose(); } catch { }
        try { _overlay?.Dispose(); } catch { }
        _shaded = null; _overlay = null; _key = null; _stamp = -1;
    }
}
