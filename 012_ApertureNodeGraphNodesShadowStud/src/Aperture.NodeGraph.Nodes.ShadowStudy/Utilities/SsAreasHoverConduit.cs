/*
 * Draws a highlight over the rings of the hovered shadow area in Rhino viewports through one
 * shared instance, which enables itself the first time the type is used. Callers pass rings, color
 * and weight through Set and remove them through Clear. Both swap the stored values under a lock
 * and ask the active document to redraw. Each draw pass copies the list, color and weight
 * references under that lock and then draws outside it, so a list already passed in should not be
 * edited afterwards. The instance turns itself off when its generation token stops being current
 * or when its assembly unloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Loader;
using Aperture.NodeGraph.Core;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

internal sealed class SsAreasHoverConduit : DisplayConduit
{
    public static readonly SsAreasHoverConduit Instance;

    private readonly object _lock = new();

    private List<Polyline> _rings = new();

    private Color _color = Color.White;

    private int _weight = 2;

    private static readonly object _generation;

    private const double BiasFraction = 0.005;

    private const int MinWeight = 2;

    private const int HaloExtraWeight = 4;

    private const int HaloAlpha = 90;

    /// <summary>
    /// The generation token is claimed right after the instance is created, so PostDrawObjects can
    /// later tell whether a newer claim has replaced it. Both the registered teardown and assembly
    /// unload clear the rings.
    /// </summary>
    static SsAreasHoverConduit()
    {
        Instance = new SsAreasHoverConduit();
        _generation = SsConduitGeneration.Claim(nameof(SsAreasHoverConduit));
        Instance.Enabled = true;
        NodeConduitRegistry.RegisterTeardown(Instance.Clear);
        AssemblyLoadContext? assemblyLoadContext = AssemblyLoadContext.GetLoadContext(typeof(SsAreasHoverConduit).Assembly);
        if (assemblyLoadContext != null)
        {
            // Disabling may throw during shutdown, so it has its own guard and Clear still runs
            // afterwards.
            assemblyLoadContext.Unloading += delegate
            {
                try
                {
                    Instance.Enabled = false;
                }
                catch
                {
                }
                Instance.Clear();
            };
        }
    }

    /// <summary>
    /// A weight below MinWeight is raised, so 1 becomes 2. The list is stored by reference, and
    /// redraw failures are swallowed.
    /// </summary>
    public void Set(List<Polyline> rings, Color color, int weight)
    {
        lock (_lock)
        {
            _rings = rings;
            _color = color;
            _weight = Math.Max(MinWeight, weight);
        }

        try
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The redraw is skipped when nothing was shown, so repeated clears on hover-out do not repaint
    /// the views.
    /// </summary>
    public void Clear()
    {
        bool flag;
        lock (_lock)
        {
            flag = _rings.Count > 0;
            _rings = new List<Polyline>();
        }
        if (!flag)
        {
            return;
        }
        try
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each non-empty ring's box is added so the viewport's extents take the overlay into account.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        List<Polyline> list;
        lock (_lock)
        {
            list = _rings;
        }
        foreach (Polyline item in list)
        {
            if (item.Count > 0)
            {
                e.IncludeBoundingBox(item.BoundingBox);
            }
        }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        SsDrawLedger.Seen("hover");
        if (SsDrawLedger.IsMuted("hover"))
        {
            return;
        }
        // When the generation is stale, the conduit disables itself and drops its rings instead of
        // drawing.
        if (!SsConduitGeneration.IsCurrent("SsAreasHoverConduit", _generation))
        {
            base.Enabled = false;
            Clear();
            return;
        }
        List<Polyline> list;
        Color color;
        int num;
        lock (_lock)
        {
            list = _rings;
            color = _color;
            num = _weight;
        }
        if (list.Count == 0)
        {
            return;
        }
        SsDrawLedger.Drew("hover", list.Count);
        bool flag;
        Transform xform;
        // The literal has the same value as BiasFraction. The model transform is pushed only when
        // one is obtained, and it is popped under the same flag.
        flag = SsOverlayDepthBias.TryGetTransform(e.Display.Viewport, 0.005, out xform);
        if (flag)
        {
            e.Display.PushModelTransform(xform);
        }
        // Depth testing stays on so nearer geometry hides the overlay. Depth writing is off so the
        // overlay leaves the depth buffer unchanged for later drawing.
        e.Display.PushDepthTesting(true);
        e.Display.PushDepthWriting(false);
        try
        {
            Color color2 = Color.FromArgb(90, color.R, color.G, color.B);
            foreach (Polyline item in list)
            {
                if (item.Count > 1)
                {
                    e.Display.DrawPolyline(item, color2, num + 4);
                }
            }
            foreach (Polyline item2 in list)
            {
                if (item2.Count > 1)
                {
                    e.Display.DrawPolyline(item2, color, num);
                }
            }
        }
        finally
        {
            e.Display.PopDepthWriting();
            e.Display.PopDepthTesting();
            if (flag)
            {
                e.Display.PopModelTransform();
            }
        }
    }
}
