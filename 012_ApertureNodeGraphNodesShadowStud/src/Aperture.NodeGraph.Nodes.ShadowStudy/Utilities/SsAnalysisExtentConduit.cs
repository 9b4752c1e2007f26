/*
 * Draws a list of polylines as grey dashed lines over the viewport, with depth testing and writing
 * turned off. Set replaces the list and Clear empties it; the draw and bounding-box passes copy
 * the list reference under the lock, so a swap from another thread is seen whole. The static
 * constructor enables the single instance and hooks Clear into the registry teardown and the
 * assembly's unload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Loader;
using Aperture.NodeGraph.Core;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Draws the analysis region's footprint outlines as a grey dashed line.
/// Separate from the main shadow-areas conduit because the geometry (the aggregated footprint
/// outlines, in model units) and its look differ. Inert while empty.
/// </summary>
internal sealed class SsAnalysisExtentConduit : DisplayConduit
{
    public static readonly SsAnalysisExtentConduit Instance = new();
    private static readonly object _generation = SsConduitGeneration.Claim(nameof(SsAnalysisExtentConduit));

    /// <summary>Dash pattern.</summary>
    private const int DashPattern = 0x0F0F;
    private static readonly Color LineColor = Color.FromArgb(150, 110, 110, 110);

    static SsAnalysisExtentConduit()
    {
        Instance.Enabled = true;                    // inert while empty
        NodeConduitRegistry.RegisterTeardown(Instance.Clear);
        var ctx = AssemblyLoadContext.GetLoadContext(typeof(SsAnalysisExtentConduit).Assembly);
        if (ctx is not null)
        {
            ctx.Unloading += _ =>
            {
                try { Instance.Enabled = false; } catch { }
                Instance.Clear();
            };
        }
    }

    private readonly object _lock = new();
    private IReadOnlyList<Polyline> _outlines = new List<Polyline>();

    /// <summary>Replaces the outlines (in model units).</summary>
    public void Set(IReadOnlyList<Polyline> outlines)
    {
        // A null argument becomes an empty list, so readers never see null.
        lock (_lock) _outlines = outlines ?? new List<Polyline>();
    }

    /// <summary>Clears the outlines.</summary>
    public void Clear()
    {
        lock (_lock) _outlines = new List<Polyline>();
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        IReadOnlyList<Polyline> outlines;
        // The list is replaced, never mutated, so iterating this copy outside the lock stays
        // stable.
        lock (_lock) outlines = _outlines;
        foreach (var outline in outlines)
            if (outline.Count > 0) e.IncludeBoundingBox(outline.BoundingBox);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        SsDrawLedger.Seen("extent");
        if (SsDrawLedger.IsMuted("extent")) return;
        // When the claim taken at type load is no longer current for this name, the instance turns
        // itself off and empties its list instead of drawing.
        if (!SsConduitGeneration.IsCurrent(nameof(SsAnalysisExtentConduit), _generation))
        {
            Enabled = false;
            Clear();
            return;
        }
        IReadOnlyList<Polyline> outlines;
        lock (_lock) outlines = _outlines;
        if (outlines.Count == 0) return;
        SsDrawLedger.Drew("extent", outlines.Count);
        // The pops in finally keep the display stack balanced even if a draw throws.
        e.Display.PushDepthTesting(false);
        e.Display.PushDepthWriting(false);
        try
        {
            foreach (var outline in outlines)
            {
                // A polyline needs at least two points to form a segment.
                if (outline.Count < 2) continue;
                e.Display.DrawPatternedPolyline(outline, LineColor, DashPattern, 1, false);
            }
        }
        finally
        {
            e.Display.PopDepthWriting();
            e.Display.PopDepthTesting();
        }
    }
}
