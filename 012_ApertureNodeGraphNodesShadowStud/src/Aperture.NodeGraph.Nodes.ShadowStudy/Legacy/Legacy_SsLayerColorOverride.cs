using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// RAII color override: each caster's backing layer (and the caster's known ObjectIds that carry
/// their own color) is colored to the caster fill. Restored on dispose.
///
/// The stray id lists memoize across captures at one (doc, stamp). The owner calls
/// <see cref="Commit"/> to arm the memo with the current <see cref="SsDocChangeStamp"/> value.
/// </summary>
internal sealed class SsLayerColorOverride : IDisposable
{
    private readonly RhinoDoc _doc;
    private readonly List<(Layer Layer, Color Original)> _layers = new();
    private readonly Dictionary<Guid, (ObjectColorSource Source, Color Color)> _straySnapshot = new();

    // Memo of the per-doc caster walk — see Apply()/GetStrayLists(). No lock.
    private static uint s_serial;
    private static long s_stamp = -1;
    private static string? s_names;
    private static List<Guid>[]? s_strays;

    private SsLayerColorOverride(RhinoDoc doc) { _doc = doc; }

    public static SsLayerColorOverride Apply(
        RhinoDoc doc, IReadOnlyList<SsMassLayer> casters,
        IReadOnlyList<List<Guid>> casterIds, long docStampAtStart)
    {
        var scope = new SsLayerColorOverride(doc);
        var strays = GetStrayLists(doc, casters, casterIds, docStampAtStart);
        for (int i = 0; i < casters.Count; i++)
        {
            var fill = ColorHelper.FromHex(casters[i].MassFill, Color.White);
            var layer = SsCaptureEngine.FindLayer(doc, casters[i].Name);
            if (layer is not null && layer.Color.ToArgb() != fill.ToArgb())
            {
                scope._layers.Add((layer, layer.Color));
                layer.Color = fill;
            }

            // Without a backing layer every caster object is recolored; otherwise only the
            // (memoized) strays that carry their own color.
            var ids = layer is null ? casterIds[i] : strays[i];
            if (ids.Count > 0)
            {
                foreach (var kv in SsViewStyles.TakeColorSnapshot(doc, ids))
                    scope._straySnapshot.TryAdd(kv.Key, kv.Value);
                SsViewStyles.SetObjectColor(doc, ids, fill, suppressRedraw: true);
            }
        }
        return scope;
    }

    /// <summary>
    /// Per caster, the ObjectIds whose color does not come from their layer and differs from the
    /// caster fill. Reused while the doc, stamp and caster set are unchanged.
    /// </summary>
    private static List<Guid>[] GetStrayLists(
        RhinoDoc doc, IReadOnlyList<SsMassLayer> casters, IReadOnlyList<List<Guid>> casterIds, long stampAtStart)
    {
        string names = string.Join("|", casters.Select(c => c.Name + ";" + c.MassFill));
        if (s_strays is not null && s_serial == doc.RuntimeSerialNumber
            && s_stamp >= 0 && s_stamp == stampAtStart && s_names == names && s_strays.Length == casters.Count)
            return s_strays;

        var strays = new List<Guid>[casters.Count];
        for (int i = 0; i < casters.Count; i++)
        {
            int fillArgb = ColorHelper.FromHex(casters[i].MassFill, Color.White).ToArgb();
            strays[i] = new List<Guid>();
            foreach (var id in casterIds[i])
            {
                var r = doc.Objects.FindId(id);
                if (r is not null && r.Attributes.ColorSource != ObjectColorSource.ColorFromLayer)
                {
                    // A stray already at the caster fill needs no recolor.
                    if (r.Attributes.ObjectColor.ToArgb() != fillArgb)
                        strays[i].Add(id);
                }
            }
        }
        s_strays = strays;
        s_serial = doc.RuntimeSerialNumber;
        s_names = names;
        s_stamp = -1;  // armed at the next Commit
        return strays;
    }

    /// <summary>
    /// Arms the memo with the current <see cref="SsDocChangeStamp"/> value when it belongs to this doc.
    /// </summary>
    public static void Commit(RhinoDoc doc)
    {
        if (s_strays is not null && s_serial == doc.RuntimeSerialNumber)
            s_stamp = SsDocChangeStamp.Value;
    }

    public void Dispose()
    {
        for (int i = _layers.Count - 1; i >= 0; i--)
            try { _layers[i].Layer.Color = _layers[i].Original; } catch { }
        try { SsViewStyles.RestoreColors(_doc, _straySnapshot, suppressRedraw: true); }
        catch (Exception e) { DiagLog.Warn($"[SS] stray color restore: {e.Message}"); }
    }
}
