using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// RAII wrapper around capture-time Rhino visibility changes. Layers and objects are reverted on
/// dispose by restoring their prior visible value from per-layer/per-object snapshots.
/// </summary>
internal sealed class SsLayerVisibilityScope : IDisposable
{
    private readonly RhinoDoc _doc;
    private readonly List<(Layer Layer, bool Prior)> _layers = new();
    private readonly List<Guid> _hiddenObjects = new();
    private readonly HashSet<Guid> _hiddenSet = new();
    // Capture scope held for the lifetime of this object; released in Dispose.
    private readonly IDisposable _captureScope = SsCaptureScope.Enter();

    public SsLayerVisibilityScope(RhinoDoc doc) => _doc = doc;

    /// <summary>
    /// Snapshots <paramref name="layer"/>.IsVisible and applies <paramref name="visible"/>, recording the
    /// pre-toggle value for restore on Dispose. No-op when already in the requested state.
    /// </summary>
    public bool TrySetLayerVisible(Layer layer, bool visible)
    {
        bool prior = layer.IsVisible;
        // An unchanged layer is not recorded, so Dispose leaves it alone.
        if (prior == visible) return true;
        // Hiding the document's current layer is refused by Rhino, so it is not attempted.
        if (!visible && _doc.Layers.CurrentLayerIndex == layer.Index) return false;
        layer.IsVisible = visible;
        // The value is read back to confirm the change took; if it was refused, nothing is
        // recorded.
        if (layer.IsVisible != visible) return false;
        _layers.Add((layer, prior));
        return true;
    }

    /// <summary>
    /// Iterates <paramref name="ids"/>, hiding each visible object and recording its id for restore.
    /// Already-hidden objects are skipped (no record, no restore attempt at <see cref="Dispose"/>).
    /// </summary>
    public void HideObjects(IEnumerable<Guid> ids)
    {
        foreach (var id in ids)
        {
            var obj = _doc.Objects.FindId(id);
            if (obj is null || !obj.Attributes.Visible) continue;
            obj.Attributes.Visible = false;
            obj.CommitChanges();
            // The set keeps an object that is hidden, shown and hidden again from being recorded
            // twice.
            if (_hiddenSet.Add(id)) _hiddenObjects.Add(id);
        }
    }

    /// <summary>
    /// Hides every visible object on the given Rhino layer (lights and grips excluded), recording each
    /// for restore in <see cref="Dispose"/>.
    /// </summary>
    public void HideLayerObjects(int layerIndex)
    {
        var settings = new ObjectEnumeratorSettings
        {
            LayerIndexFilter = layerIndex,
            IncludeLights = false,
            IncludeGrips = false,
        };
        foreach (var obj in _doc.Objects.GetObjectList(settings))
        {
            if (!obj.Attributes.Visible) continue;
            obj.Attributes.Visible = false;
            obj.CommitChanges();
            if (_hiddenSet.Add(obj.Id)) _hiddenObjects.Add(obj.Id);
        }
    }

    /// <summary>
    /// Shows again the given ObjectIds that this scope hid. Companion to <see cref="HideObjects"/>.
    /// </summary>
    public void ShowObjects(IEnumerable<Guid> ids)
    {
        foreach (var id in ids)
        {
            // Only ids this scope hid are shown again; they stay recorded, and Dispose skips any
            // that are already visible.
            if (!_hiddenSet.Contains(id)) continue;
            var obj = _doc.Objects.FindId(id);
            if (obj is null || obj.Attributes.Visible) continue;
            obj.Attributes.Visible = true;
            obj.CommitChanges();
        }
    }

    public void Dispose()
    {
        // Layers are restored in reverse, so a layer toggled twice ends at its first prior value.
        for (int i = _layers.Count - 1; i >= 0; i--)
        {
            try { _layers[i].Layer.IsVisible = _layers[i].Prior; } catch { }
        }
        foreach (var id in _hiddenObjects)
        {
            try
            {
                var obj = _doc.Objects.FindId(id);
                // Objects deleted in the meantime, or already visible, are skipped.
                if (obj is null || obj.Attributes.Visible) continue;
                obj.Attributes.Visible = true;
                obj.CommitChanges();
            }
            catch { }
        }
        _captureScope.Dispose();
    }
}
