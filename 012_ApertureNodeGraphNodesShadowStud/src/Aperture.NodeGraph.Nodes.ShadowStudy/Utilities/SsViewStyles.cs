/*
 * Static helpers that work on the Rhino document's active view for renders. They capture the view
 * to a 32-bit ARGB bitmap, switch and restore display modes, and temporarily change object
 * visibility, object colours, layer render materials and object material sources. Most changes
 * come as take-snapshot, change and restore groups: a caller records state, applies the change,
 * captures, then passes the snapshot back to undo it. Each touched object is committed, and most
 * mutators redraw once at the end unless suppressRedraw is set, so callers can batch several edits
 * behind a single redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsViewStyles {
    /// <summary>
    /// Filled on the first name lookup and never reset, so display modes added after that point are
    /// not found by FindModeByName.
    /// </summary>
    private static DisplayModeDescription[]? s_modeCache;

    /// <summary>
    /// When true, opaque captures first try the view's own CaptureToBitmap and fall back to
    /// ViewCapture only if that returns null; transparent captures always go through ViewCapture.
    /// </summary>
    public static bool UseViewPipelineForOpaque { get; set; }

    /// <summary>
    /// Returns null when doc, the active view or the capture is missing; width and height are
    /// clamped to at least 1 (a 0x600 request becomes 1x600), and any bitmap returned has passed
    /// through Normalize32.
    /// </summary>
    public static Bitmap? CaptureBitmap(RhinoDoc doc, int width, int height, bool transparent = false) {
        if (doc == null!) return null;
        RhinoView view = doc.Views.ActiveView;
        if (view == null!) return null;

        if (!transparent && UseViewPipelineForOpaque) {
            // The three false flags leave grid and axes out, matching the ViewCapture settings
            // used on the fallback path.
            Bitmap? viaView = view.CaptureToBitmap(new System.Drawing.Size(Math.Max(1, width), Math.Max(1, height)),
                false,
                false,
                false);
            // Logs which path the opaque pass took; a null result falls through to ViewCapture
            // below.
            DiagLog.Info(viaView != null!
                ? $"[SS] opaque pass: VIEW PIPELINE (CaptureToBitmap) {width}x{height}"
                : $"[SS] opaque pass: view pipeline REFUSED {width}x{height} — falling back to ViewCapture");
            if (viaView != null!) return Normalize32(viaView);
        }
        else if (!transparent) {
            DiagLog.Info($"[SS] opaque pass: ViewCapture {width}x{height}");
        }

        // ScaleScreenItems is false, so screen-space items are not scaled to the output size;
        // TransparentBackground follows the argument.
        Bitmap? bmp = new ViewCapture {
                Width = Math.Max(1, width)
                , Height = Math.Max(1, height)
                , DrawGrid = false
                , DrawAxes = false
                , DrawGridAxes = false
                , TransparentBackground = transparent
                , ScaleScreenItems = false
            }
            .CaptureToBitmap(view);

        if (bmp == null!) return null;
        return Normalize32(bmp);
    }

    /// <summary>
    /// Returns the input unchanged when it is already 32bpp ARGB or premultiplied ARGB; otherwise
    /// it copies the pixels into a new Format32bppArgb bitmap and disposes the input, so callers
    /// must only use the returned bitmap.
    /// </summary>
    private static Bitmap Normalize32(Bitmap bmp) {
        if (bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb
            || bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb) {
            return bmp;
        }

        Bitmap n = new(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(n)) g.DrawImageUnscaled(bmp, 0, 0);

        bmp.Dispose();
        return n;
    }

    /// <summary>
    /// GetDisplayModes is queried once per process; later calls reuse the cached array.
    /// </summary>
    private static DisplayModeDescription[] GetCachedModes() {
        return s_modeCache ??= DisplayModeDescription.GetDisplayModes();
    }

    /// <summary>
    /// Blank names give null; otherwise the trimmed name is matched case-insensitively against the
    /// English or local name, and the first hit wins, so " shaded " finds a mode named "Shaded".
    /// </summary>
    private static DisplayModeDescription? FindModeByName(string name) {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string n = name.Trim();
        return GetCachedModes().FirstOrDefault(m => string.Equals(m.EnglishName, n, StringComparison.OrdinalIgnoreCase)
                                                    || string.Equals(m.LocalName, n, StringComparison.OrdinalIgnoreCase));
    }

    public static bool ModeExists(string modeName) {
        return FindModeByName(modeName) != null!;
    }

    /// <summary>
    /// Only the requested name is checked; the fallback is returned as given, even if no such mode
    /// exists.
    /// </summary>
    public static string EnsureMode(string requested, string fallback) {
        return !ModeExists(requested) ? fallback : requested;
    }

    /// <summary>
    /// Fails (false) when doc is null, no mode matches, or there is no active view; on success it
    /// sets the active viewport's mode and redraws at once.
    /// </summary>
    public static bool ApplyMode(RhinoDoc doc, string modeName) {
        if (doc == null!) return false;
        DisplayModeDescription? mode = FindModeByName(modeName);
        if (mode == null!) return false;
        RhinoView view = doc.Views.ActiveView;
        if (view == null!) return false;
        view.ActiveViewport.DisplayMode = mode;
        doc.Views.Redraw();
        return true;
    }

    /// <summary>
    /// Any missing link in the chain yields Guid.Empty, which RestoreMode rejects, so a capture
    /// taken with no view restores nothing.
    /// </summary>
    public static Guid GetCurrentModeId(RhinoDoc doc) {
        return doc?.Views?.ActiveView?.ActiveViewport?.DisplayMode?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Gives an empty string when any link is missing; RestoreModeByName skips the name path for an
    /// empty name.
    /// </summary>
    public static string GetCurrentModeName(RhinoDoc doc) {
        return doc?.Views?.ActiveView?.ActiveViewport?.DisplayMode?.EnglishName ?? "";
    }

    /// <summary>
    /// Tries the name first and falls back to the id; with name "" and a valid id only RestoreMode
    /// runs.
    /// </summary>
    public static bool RestoreModeByName(RhinoDoc doc, string modeName, Guid fallbackId) {
        if (doc == null!) return false;
        if (!string.IsNullOrEmpty(modeName) && ApplyMode(doc, modeName)) return true;
        return RestoreMode(doc, fallbackId);
    }

    public static bool RestoreMode(RhinoDoc doc, Guid modeId) {
        if (doc == null! || modeId == Guid.Empty) return false;
        DisplayModeDescription original = DisplayModeDescription.GetDisplayMode(modeId);
        if (original == null!) return false;
        RhinoView view = doc.Views.ActiveView;
        if (view == null!) return false;
        view.ActiveViewport.DisplayMode = original;
        doc.Views.Redraw();
        return true;
    }

    /// <summary>
    /// Unknown ids are skipped and objects already in the wanted state are not committed; the
    /// redraw happens only if at least one object changed.
    /// </summary>
    public static void SetVisible(RhinoDoc doc, IEnumerable<Guid> ids, bool visible, bool suppressRedraw = false) {
        if (doc == null! || ids == null!) return;

        bool modified = false;
        foreach (Guid id in ids) {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null! || obj.Attributes.Visible == visible) continue;

            obj.Attributes.Visible = visible;
            obj.CommitChanges();
            modified = true;
        }

        if (modified && !suppressRedraw)
            doc.Views.Redraw();
    }

    /// <summary>
    /// Records only model-space objects, so layout objects never appear in the snapshot.
    /// </summary>
    public static Dictionary<Guid, bool> TakeVisibilitySnapshot(RhinoDoc doc) {
        Dictionary<Guid, bool> snap = new();
        if (doc == null!) return snap;
        foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.AnyObject))
            if (obj.Attributes.Space == ActiveSpace.ModelSpace)
                snap[obj.Id] = obj.Attributes.Visible;
        return snap;
    }

    /// <summary>
    /// Objects missing from the document, no longer in model space, or already matching are
    /// skipped; objects absent from the snapshot are left as they are.
    /// </summary>
    public static void RestoreVisibility(RhinoDoc doc, Dictionary<Guid, bool> snapshot, bool suppressRedraw = false) {
        if (doc == null! || snapshot == null!) return;

        bool modified = false;
        foreach (KeyValuePair<Guid, bool> kvp in snapshot) {
            RhinoObject? obj = doc.Objects.FindId(kvp.Key);
            if (obj == null! || obj.Attributes.Space != ActiveSpace.ModelSpace) continue;
            if (obj.Attributes.Visible == kvp.Value) continue;

            obj.Attributes.Visible = kvp.Value;
            obj.CommitChanges();
            modified = true;
        }

        if (modified && !suppressRedraw)
            doc.Views.Redraw();
    }

    // Show ONLY these object ids; hide every other object in the document for the render.
    public static void Isolate(RhinoDoc doc, IEnumerable<Guid>? idsToShow, bool suppressRedraw = false) {
        if (doc == null!) return;
        // A null list gives an empty set, which hides every object the loop visits; duplicate ids
        // collapse in the set.
        HashSet<Guid> keep = new(idsToShow ?? Enumerable.Empty<Guid>());

        bool modifiedAny = false;
        // This loop does not filter by space, unlike TakeVisibilitySnapshot.
        foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.AnyObject)) {
            bool shouldShow = keep.Contains(obj.Id);
            if (obj.Attributes.Visible == shouldShow) continue;

            obj.Attributes.Visible = shouldShow;
            obj.CommitChanges();
            modifiedAny = true;
        }

        if (modifiedAny && !suppressRedraw)
            doc.Views.Redraw();
    }

    /// <summary>
    /// The colour source is switched to ColorFromObject so the new colour shows even where the
    /// colour came from the layer; found objects are committed even if already that colour.
    /// </summary>
    public static void SetObjectColor(RhinoDoc doc, IEnumerable<Guid> ids, Color color, bool suppressRedraw = false) {
        if (doc == null! || ids == null!) return;
        bool modified = false;
        foreach (Guid id in ids) {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null!) continue;
            obj.Attributes.ObjectColor = color;
            obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
            obj.CommitChanges();
            modified = true;
        }

        if (modified && !suppressRedraw) doc.Views.Redraw();
    }

    /// <summary>
    /// Stores the colour source together with the colour so RestoreColors can put back a
    /// layer-driven source as well as the value; ids not found are skipped.
    /// </summary>
    public static Dictionary<Guid, (ObjectColorSource Source, Color Color)> TakeColorSnapshot(RhinoDoc doc, IEnumerable<Guid> ids) {
        Dictionary<Guid, (ObjectColorSource, Color)> snap = new();
        foreach (Guid id in ids) {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null!) continue;
            snap[id] = (obj.Attributes.ColorSource, obj.Attributes.ObjectColor);
        }

        return snap;
    }

    /// <summary>
    /// Writes both fields back and commits every found object without comparing against the current
    /// state.
    /// </summary>
    public static void RestoreColors(RhinoDoc doc, Dictionary<Guid, (ObjectColorSource Source, Color Color)> snapshot,
        bool suppressRedraw = false) {
        if (doc == null! || snapshot == null!) return;
        bool modified = false;
        foreach (KeyValuePair<Guid, (ObjectColorSource Source, Color Color)> kvp in snapshot) {
            RhinoObject? obj = doc.Objects.FindId(kvp.Key);
            if (obj == null!) continue;
            obj.Attributes.ColorSource = kvp.Value.Source;
            obj.Attributes.ObjectColor = kvp.Value.Color;
            obj.CommitChanges();
            modified = true;
        }

        if (modified && !suppressRedraw) doc.Views.Redraw();
    }

    /// <summary>
    /// Maps layer index to its RenderMaterialIndex; indices with no layer are left out.
    /// </summary>
    public static Dictionary<int, int> TakeLayerMaterialSnapshot(RhinoDoc doc, IEnumerable<int> layerIndices) {
        Dictionary<int, int> snap = new();
        if (doc == null! || layerIndices == null!) return snap;
        foreach (int li in layerIndices) {
            Layer layer = doc.Layers.FindIndex(li);
            if (layer == null!) continue;
            snap[li] = layer.RenderMaterialIndex;
        }

        return snap;
    }

    /// <summary>
    /// Sets the render material index to -1 on each layer that has one; layers already below zero
    /// are skipped. The last argument to Modify is the quiet flag, and no redraw is issued here.
    /// </summary>
    public static void ForceLayerDefaultMaterial(RhinoDoc doc, IEnumerable<int> layerIndices) {
        if (doc == null! || layerIndices == null!) return;
        foreach (int li in layerIndices) {
            Layer layer = doc.Layers.FindIndex(li);
            if (layer == null! || layer.RenderMaterialIndex < 0) continue;

            layer.RenderMaterialIndex = -1;
            doc.Layers.Modify(layer, li, true);
        }
    }

    /// <summary>
    /// Layers whose index already matches the snapshot are not modified.
    /// </summary>
    public static void RestoreLayerMaterial(RhinoDoc doc, Dictionary<int, int> snapshot) {
        if (doc == null! || snapshot == null!) return;
        foreach ((int li, int mat) in snapshot) {
            Layer layer = doc.Layers.FindIndex(li);
            if (layer == null!) continue;
            if (layer.RenderMaterialIndex == mat) continue;
            layer.RenderMaterialIndex = mat;
            doc.Layers.Modify(layer, li, true);
        }
    }

    /// <summary>
    /// Records each found object's material source so ForceMaterialFromLayer can be undone.
    /// </summary>
    public static Dictionary<Guid, ObjectMaterialSource> TakeMaterialSourceSnapshot(RhinoDoc doc, IEnumerable<Guid> ids) {
        Dictionary<Guid, ObjectMaterialSource> snap = new();
        if (doc == null! || ids == null!) return snap;
        foreach (Guid id in ids) {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null!) continue;
            snap[id] = obj.Attributes.MaterialSource;
        }

        return snap;
    }

    /// <summary>
    /// Points objects at their layer's material, which combined with ForceLayerDefaultMaterial
    /// leaves them on the default material; unlike the other mutators it always redraws when
    /// something changed.
    /// </summary>
    public static void ForceMaterialFromLayer(RhinoDoc doc, IEnumerable<Guid> ids) {
        if (doc == null! || ids == null!) return;
        bool modified = false;
        foreach (Guid id in ids) {
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null! || obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer) continue;
            obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
            obj.CommitChanges();
            modified = true;
        }

        if (modified) doc.Views.Redraw();
    }

    /// <summary>
    /// Puts back each stored source, skipping missing objects and ones already matching, and
    /// redraws if any changed.
    /// </summary>
    public static void RestoreMaterialSource(RhinoDoc doc, Dictionary<Guid, ObjectMaterialSource> snapshot) {
        if (doc == null! || snapshot == null!) return;
        bool modified = false;
        foreach (KeyValuePair<Guid, ObjectMaterialSource> kvp in snapshot) {
            RhinoObject? obj = doc.Objects.FindId(kvp.Key);
            if (obj == null! || obj.Attributes.MaterialSource == kvp.Value) continue;
            obj.Attributes.MaterialSource = kvp.Value;
            obj.CommitChanges();
            modified = true;
        }

        if (modified) doc.Views.Redraw();
    }
}
