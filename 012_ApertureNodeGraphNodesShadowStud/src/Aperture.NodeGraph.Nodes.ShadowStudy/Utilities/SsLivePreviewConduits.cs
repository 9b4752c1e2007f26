using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Pushes shadow results into the in-viewport conduits. One entry point so
/// consumers don't have to know the conduit types. Context filtering and
/// hidden receiver planes are applied HERE, for draw only.
/// </summary>
internal static class SsLivePreviewConduits
{
    private static bool _drawOrderApplied;
    private static bool _holdAttached;

    /// <summary>
    /// Turns off every conduit (except the capture-exempt ones) for the
    /// duration of a capture and returns what each one was, for
    /// <see cref="RestoreAfterCapture"/>.
    /// </summary>
    internal static IReadOnlyList<ConduitState> SuspendForCapture()
    {
        var saved = new List<ConduitState>(8);
        foreach (var conduit in AllConduits())
        {
            // Exemption is matched by type name. Exempt conduits are neither saved nor disabled,
            // so the restore leaves them alone.
            if (conduit != null && System.Array.IndexOf(CaptureExempt, conduit.GetType().Name) < 0)
            {
                try
                {
                    saved.Add(new ConduitState(conduit, conduit.Enabled));
                    conduit.Enabled = false;
                }
                catch { }
            }
        }
        return saved;
    }

    /// <summary>Puts back what <see cref="SuspendForCapture"/> saved and re-pins the draw order.</summary>
    internal static void RestoreAfterCapture(IReadOnlyList<ConduitState> saved)
    {
        if (saved == null)
        {
            return;
        }
        foreach (var state in saved)
        {
            try { state.Conduit.Enabled = state.Was; }
            catch { }
        }
        // Re-enabling conduits changes the order they draw in, so the pinned order is applied
        // again.
        try { RepinDrawOrder(); }
        catch { }
    }

    /// <summary>
    /// Builds the fill meshes and stroke outlines per mass layer and hands
    /// them to the mesh and silhouette conduits.
    /// </summary>
    public static void Update(
        SsShadowV2Result result,
        IReadOnlyList<SsMassLayer> layersInOrder,
        Vector3d sunDir = default,
        INodeProfileReporter profile = null,
        bool[] hiddenPlanes = null,
        bool respectPreviewFlags = true)
    {
        EnsureDrawOrder();
        var doc = RhinoDoc.ActiveDoc;
        double metersPerUnit = doc == null ? 1.0 : RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        // 5 cm in model units.
        double tolerance = metersPerUnit > 0.0 ? 0.05 / metersPerUnit : 0.05;

        IReadOnlyList<Mesh> drawMeshes;
        IReadOnlyList<List<Polyline>> outlines;
        SsContextShadowFilter.Apply(result, layersInOrder, sunDir, profile, out drawMeshes, out outlines, tolerance);
        if (hiddenPlanes != null)
        {
            SsShadowV2.ExcludeHiddenReceiverPlanes(result, hiddenPlanes, sunDir, profile, ref drawMeshes, ref outlines);
        }

        var strokes = new List<(IReadOnlyList<Polyline>, Color, int, (Vector3d, Point3d)[])>(drawMeshes.Count);
        var fills = new List<(Mesh, Color, double, SsOverlayFacing)>(drawMeshes.Count);
        // drawMeshes, outlines and layersInOrder are read in parallel by index i, so the filters
        // must keep one entry per layer in the same order.
        for (int i = 0; i < drawMeshes.Count; i++)
        {
            var mesh = drawMeshes[i];
            var layer = layersInOrder[i];
            // Layers that only occlude are skipped: they occlude but neither cast nor are
            // analyzed, so they produce no fill or stroke.
            if (layer.Occludes && !layer.IsCaster && !layer.AnalyzeGeometric)
            {
                continue;
            }
            if (respectPreviewFlags && !layer.PreviewShadow)
            {
                continue;
            }

            var fill = ColorHelper.FromHex(layer.ShadowFill, Color.Black);
            double opacity = System.Math.Clamp(layer.ShadowOpacity / 100.0, 0.0, 1.0);
            // Vertex colors are forced opaque; the layer opacity travels separately as the double
            // in the fill tuple.
            var opaqueFill = Color.FromArgb(255, fill.R, fill.G, fill.B);
            var facing = SsOverlayFacing.Build(mesh);
            // An empty mesh adds no fill, but its outline may still produce a stroke below.
            if (mesh.Vertices.Count > 0)
            {
                mesh.VertexColors.Clear();
                for (int v = 0; v < mesh.Vertices.Count; v++)
                {
                    mesh.VertexColors.Add(opaqueFill);
                }
                fills.Add((mesh, opaqueFill, opacity, facing));
            }

            var stroke = ColorHelper.FromHex(layer.ShadowStroke, Color.Black);
            // Percent is clamped to 0..100 and scaled to 0..255. Example: 100 gives 255, and 50
            // gives 127.5, which Math.Round rounds to even as 128.
            int strokeAlpha = (int)System.Math.Round(System.Math.Clamp(layer.ShadowStrokeOpacity, 0, 100) * 2.55);
            var strokeColor = Color.FromArgb(strokeAlpha, stroke.R, stroke.G, stroke.B);
            int strokeWeight = System.Math.Max(0, layer.ShadowStrokeWeight);
            var loops = outlines[i];
            // A stroke is queued only when there are loops, a positive weight and a non-zero
            // alpha.
            if (loops.Count > 0 && strokeWeight > 0 && strokeAlpha > 0)
            {
                strokes.Add((loops, strokeColor, strokeWeight, facing?.OrientLoops(loops)));
            }
        }

        // The analysis extent is cleared on every update before the new fills and strokes are set.
        SsAnalysisExtentConduit.Instance.Clear();
        SsShadowSilhouetteConduit.Instance.Set(strokes);
        SsShadowMeshConduit.Instance.Set(fills);
        _DumpDrawList(layersInOrder, drawMeshes, result);
        // With no raster wanted, this solve is what satisfies the preview hold.
        if (!SsLiveRasterDriver.IsWantedByGraph)
        {
            SsPreviewHold.Satisfied("solve landed and no raster is wanted");
        }
    }

    /// <summary>Forces the draw order to be re-applied.</summary>
    public static void RepinDrawOrder()
    {
        _drawOrderApplied = false;
        EnsureDrawOrder();
    }

    /// <summary>
    /// Re-installs the enabled conduits in a fixed order (off, then on) so
    /// they draw in that order. Done once until re-pinned.
    /// </summary>
    private static void EnsureDrawOrder()
    {
        if (_drawOrderApplied)
        {
            return;
        }
        // The flag is set before the loop, so the order is applied only once until RepinDrawOrder
        // clears it.
        _drawOrderApplied = true;
        var ordered = new DisplayConduit[]
        {
            SsLiveRasterConduit.Instance,
            SsShadowMeshConduit.Instance,
            SsAnalysisExtentConduit.Instance,
            SsShadowSilhouetteConduit.Instance,
            SsAreasHoverConduit.Instance,
            StrokePreviewNode.CurrentConduit,
        };
        foreach (var conduit in ordered)
        {
            // Only conduits that are already enabled are toggled, so pinning the order never
            // switches a conduit on. The off-then-on toggle re-installs each one, and the draw
            // order follows this array.
            if (conduit != null && conduit.Enabled)
            {
                conduit.Enabled = false;
                conduit.Enabled = true;
            }
        }
    }

    public static void Clear()
    {
        SsShadowSilhouetteConduit.Instance.Clear();
        SsShadowMeshConduit.Instance.Clear();
        SsAreasHoverConduit.Instance.Clear();
        SsAnalysisExtentConduit.Instance.Clear();
    }

    /// <summary>Writes a diagnostic summary of the current draw list to the temp folder.</summary>
    private static void _DumpDrawList(IReadOnlyList<SsMassLayer> layers, IReadOnlyList<Mesh> drawMeshes, SsShadowV2Result result)
    {
        try
        {
            var sb = new StringBuilder();
            // The file is overwritten on every update, so it holds only the latest draw list.
            sb.AppendLine($"drawlist {System.DateTime.Now:HH:mm:ss} layers={drawMeshes.Count} mode={SsContextShadowFilter.Mode}");
            for (int i = 0; i < drawMeshes.Count; i++)
            {
                var mesh = drawMeshes[i];
                // layers may be shorter than drawMeshes, so the layer fields print empty when it
                // is.
                var layer = i < layers.Count ? layers[i] : null;
                var bb = mesh.GetBoundingBox(false);
                string head = $"layer[{i}] name={layer?.Name} analyze={layer?.AnalyzeGeometric} fill={layer?.ShadowFill}@{layer?.ShadowOpacity} "
                    + $"verts={mesh.Vertices.Count} faces={mesh.Faces.Count} ";
                string bounds = bb.IsValid
                    ? $"bb=[{bb.Min.X:F1},{bb.Min.Y:F1},{bb.Min.Z:F1}..{bb.Max.X:F1},{bb.Max.Y:F1},{bb.Max.Z:F1}]"
                    : "bb=empty";
                sb.AppendLine(head + bounds);

                if (i < result.PerLayerNetClipped.Count)
                {
                    // Ring counts are summed per plane index across clipped entries. The sorted
                    // dictionary prints the planes in ascending order.
                    var ringsByPlane = new SortedDictionary<int, int>();
                    foreach (var clipped in result.PerLayerNetClipped[i])
                    {
                        if (clipped.Rings.Count > 0)
                        {
                            ringsByPlane[clipped.PlaneIndex] =
                                (ringsByPlane.TryGetValue(clipped.PlaneIndex, out var count) ? count : 0) + clipped.Rings.Count;
                        }
                    }
                    if (ringsByPlane.Count > 0)
                    {
                        sb.Append($"  rings[{i}]:");
                        foreach (var pair in ringsByPlane)
                        {
                            sb.Append($" {pair.Key}:{pair.Value}");
                        }
                        sb.AppendLine();
                    }
                }
            }
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shadow-drawlist.txt"),
                sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// The user's preview bulb: whether the solar previews are meant to draw.
    /// </summary>
    public static bool DrawEnabled
        => System.Threading.Volatile.Read(ref _drawEnabled) != 0;

    /// <summary>
    /// Sets the flag directly, without the frame clock, hold or conduit side effects of
    /// SetDrawEnabled.
    /// </summary>
    internal static void SetDrawEnabledForTests(bool on) =>
        System.Threading.Volatile.Write(ref _drawEnabled, on ? 1 : 0);

    /// <summary>
    /// Every conduit this panel owns, in one list.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Rhino.Display.DisplayConduit> AllConduits()
    {
        yield return SsLiveRasterConduit.Instance;
        yield return SsShadowMeshConduit.Instance;
        yield return SsShadowSilhouetteConduit.Instance;
        yield return SsShadowTraceConduit.Instance;
        yield return SsShadowAreasConduit.Instance;
        yield return SsAreasHoverConduit.Instance;
        yield return SsAnalysisExtentConduit.Instance;
        yield return SsExportFrameConduit.Instance;
        yield return StrokePreviewNode.CurrentConduit;
        yield return SsGhostCullConduit.Instance;
    }

    /// <summary>The stale hold counts as a dark bulb for every reader — one answer,
    /// not two flags.</summary>
    internal static bool EffectiveDraw => DrawEnabled && !StaleHeld;

    /// <summary>
    /// The master switch of the solar-conduit group, set by the user's bulb.
    /// </summary>
    public static void SetDrawEnabled(bool on)
    {
        // The frame clock is ensured even when the switch is unchanged and the method returns
        // early.
        SsFrameClockConduit.Ensure();
        // An unchanged value does nothing, so the frame clock does not rotate and the conduits are
        // not rewritten.
        if (DrawEnabled == on)
        {
            return;
        }
        System.Threading.Volatile.Write(ref _drawEnabled, on ? 1 : 0);
        if (on)
        {
            // Turning the bulb on releases any pending hold, so the hold cannot keep the preview
            // dark afterwards.
            SsPreviewHold.Satisfied("preview bulb pressed — user outranks the hold");
        }
        SsFrameClockConduit.Rotate(on ? "lit" : "dark");
        // The effective draw is re-derived, never accumulated.
        _ApplyEffectiveDraw();
    }

    /// <summary>
    /// Writes the conduits and the raster master from the EFFECTIVE draw and
    /// nothing else, on the UI thread.
    /// </summary>
    private static void _ApplyEffectiveDraw()
    {
        // Re-posts itself to the UI thread; EffectiveDraw is read when the call runs, not when it
        // was queued.
        if (RhinoApp.InvokeRequired)
        {
            RhinoApp.InvokeOnUiThread(_ApplyEffectiveDraw);
            return;
        }
        bool lit = EffectiveDraw;
        if (lit)
        {
            // ONE switch turns the whole solar stack on — not per entry.
            foreach (var conduit in AllConduits())
            {
                // The raster and the export frame are not switched on here. The raster follows
                // SetMasterEnabled below instead.
                if (conduit != null && System.Array.IndexOf(RestoreExempt, conduit.GetType().Name) < 0)
                {
                    try { conduit.Enabled = true; } catch { }
                }
            }
            RepinDrawOrder();
        }
        else
        {
            // Going dark turns off every conduit, including the restore-exempt ones.
            foreach (var conduit in AllConduits())
            {
                if (conduit != null)
                {
                    try { conduit.Enabled = false; } catch { }
                }
            }
        }

        SsLiveRasterDriver.SetMasterEnabled(lit);
        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    /// <summary>
    /// An apply was SKIPPED, which would leave the previous shadow on screen.
    /// This only clears what the conduits are TOLD to draw: the raster scene
    /// is invalidated and the mesh, silhouette, trace, areas and hover
    /// conduits are cleared. Each step is guarded on its own.
    /// </summary>
    public static void ClearStaleShadow()
    {
        bool offUiThread;
        // InvokeRequired throws when there is no Rhino host, and then there is nothing drawn to
        // clear.
        try { offUiThread = RhinoApp.InvokeRequired; }
        catch { return; }   // no host (unit tests) — nothing drawn to clear
        if (offUiThread)
        {
            RhinoApp.InvokeOnUiThread(ClearStaleShadow);
            return;
        }
        try { SsLiveRasterDriver.InvalidateScene(); }
        catch (System.Exception ex) { DiagLog.Warn("[Stale] raster invalidate failed: " + ex.Message); }

        // Each clear is guarded on its own, so one failing conduit does not stop the rest from
        // clearing.
        void Safe(System.Action act, string what)
        {
            try { act(); }
            catch (System.Exception ex) { DiagLog.Warn($"[Stale] {what}.Clear failed: " + ex.Message); }
        }

        Safe(() => SsShadowMeshConduit.Instance.Clear(), nameof(SsShadowMeshConduit));
        Safe(() => SsShadowSilhouetteConduit.Instance.Clear(), nameof(SsShadowSilhouetteConduit));
        Safe(() => SsShadowTraceConduit.Instance.Clear(), nameof(SsShadowTraceConduit));
        Safe(() => SsShadowAreasConduit.Instance.Clear(), nameof(SsShadowAreasConduit));
        Safe(() => SsAreasHoverConduit.Instance.Clear(), nameof(SsAreasHoverConduit));
    }

    /// <summary>
    /// Whether the stale hold — not the user's bulb — is what is hiding the
    /// shadow right now. <see cref="DrawEnabled"/> alone cannot tell the two
    /// apart.
    /// </summary>
    internal static bool StaleHeld => SsPreviewHold.IsHeld;

    /// <summary>
    /// The shadow is on screen — a raster frame is out. Satisfies the
    /// preview hold.
    /// </summary>
    internal static void NotifyRasterOnScreen() => SsPreviewHold.Satisfied("raster on screen");

    /// <summary>
    /// Subscribes the stale hold to <see cref="SsPreviewHold"/> — once. The
    /// hold's STATE is <see cref="SsPreviewHold"/>'s business; this side
    /// merely hides on held and restores on release.
    /// </summary>
    internal static void AttachPreviewHold()
    {
        // Subscribes only once, so _ApplyStaleHold is never invoked twice per change.
        if (_holdAttached)
        {
            return;
        }
        _holdAttached = true;
        SsPreviewHold.Changed += _ApplyStaleHold;
    }

    /// <summary>
    /// Hides the frozen shadow on held and restores it on release — what
    /// <see cref="SsPreviewHold.Changed"/> reports. While held, every conduit
    /// except the raster is turned off; on release with the bulb on, the
    /// effective draw is re-applied. With the bulb off nothing is restored.
    /// </summary>
    private static void _ApplyStaleHold(bool held)
    {
        bool offUiThread;
        try
        {
            offUiThread = RhinoApp.InvokeRequired;
        }
        catch
        {
            return; // no host (unit tests) — there is nothing to hide
        }
        if (offUiThread)
        {
            RhinoApp.InvokeOnUiThread(() => _ApplyStaleHold(held));
            return;
        }

        if (held)
        {
            // Every available conduit except the raster, nothing else.
            foreach (var conduit in AllConduits())
            {
                // The raster stays on while held; every other conduit is turned off.
                if (conduit == null || conduit == SsLiveRasterConduit.Instance)
                {
                    continue;
                }
                try { conduit.Enabled = false; }
                catch { }
            }
        }

        // The user bulb outranks the hold: off-bulb must show ZERO solar
        // primitives — never hold-restore content.
        if (!held && DrawEnabled)
        {
            _ApplyEffectiveDraw();
            return;
        }
        try { RhinoDoc.ActiveDoc?.Views.Redraw(); }
        catch { }
    }

    /// <summary>
    /// Stored as 0/1 for Volatile access; 1 means the bulb starts on.
    /// </summary>
    private static int _drawEnabled = 1;

    internal static readonly string[] MasterExempt = { "SsFrameClockConduit" };

    internal static readonly string[] CaptureExempt = { "SsGhostCullConduit" };

    /// <summary>Conduits that a restore must not switch on by itself.</summary>
    internal static readonly string[] RestoreExempt = { "SsLiveRasterConduit", "SsExportFrameConduit" };

    /// <summary>A conduit and whether it was enabled before a capture.</summary>
    internal readonly struct ConduitState
    {
        public readonly DisplayConduit Conduit;
        public readonly bool Was;

        public ConduitState(DisplayConduit conduit, bool was)
        {
            Conduit = conduit;
            Was = was;
        }
    }

    internal static class HoldReason
    {
        internal const string NoRasterYet = "no raster frame yet";
        internal const string ChainReordered = "caster chain reordered";
    }
}
