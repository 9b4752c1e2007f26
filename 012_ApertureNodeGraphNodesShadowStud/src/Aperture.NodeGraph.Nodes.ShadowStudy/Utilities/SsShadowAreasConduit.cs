using System.Collections.Generic;
using System.Drawing;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Globalization;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// DisplayConduit that renders the Shadow Study <b>area-labels</b> overlay in the live 3D scene: one text label per
/// shadow region, placed at the region's centroid.
/// <list type="bullet">
/// <item>each <see cref="SsRegionLabel"/> is drawn in its caster's stroke <see cref="Color"/> at a <b>constant screen
/// height</b> (derived from <see cref="LabelSize"/>, capped to a share of the viewport) via
/// <see cref="DisplayPipeline.Draw2dText"/>, showing the area in the session unit;</item>
/// <item>labels hidden by the occluder <see cref="Rhino.Geometry.Mesh"/>, seen nearly edge-on, or whose region spans
/// too few screen pixels are skipped;</item>
/// <item>the per-node enable / graph-global mute (<see cref="SsDrawLedger"/>) stops drawing; nothing is drawn while
/// muted or empty.</item>
/// </list>
/// <para>
/// The geometry is fed by <see cref="Set"/>; drawing happens in <see cref="DisplayPipeline.PostDrawObjects"/> so it
/// shows in the live 3D viewport.
/// </para>
/// </summary>
internal sealed class SsShadowAreasConduit : DisplayConduit
{
    public static readonly SsShadowAreasConduit Instance = new();
    private static readonly object _generation = SsConduitGeneration.Claim(nameof(SsShadowAreasConduit));

    /// <summary>Lock guarding the published label state and the visibility cache.</summary>
    private readonly object _lock = new();
    private List<SsShadowAreasConduit.LabelEntry> _labels = new();
    private string _unitSuffix = "m²";
    private Mesh _occluder;
    /// <summary>User label size, as last passed to <see cref="Set"/> (never below 0.1).</summary>
    private double _labelSize = 1.0;
    /// <summary>
    /// World label height: the label size divided by the linear factor of the area-to-display scale.
    /// </summary>
    private double _labelWorldH = 1.0;
    /// <summary>Cached per-label visibility, valid for <see cref="_visFor"/> and the camera it was computed with.</summary>
    private bool[] _visible;
    private List<SsShadowAreasConduit.LabelEntry> _visFor;
    private Point3d _visCamLoc;
    private Vector3d _visCamDir;
    private bool _visParallel;

    public double LabelSize { get { lock (_lock) return _labelSize; } }

    static SsShadowAreasConduit()
    {
        // The conduit stays enabled for the whole session; visibility is decided by the label list
        // and the ledger mute.
        Instance.Enabled = true; // geometry-driven: set by the painter; empty ⇒ PostDrawObjects returns early
        NodeConduitRegistry.RegisterTeardown(Instance.Clear);
        // Disable and clear the conduit when the plugin's load context unloads.
        var context = AssemblyLoadContext.GetLoadContext(typeof(SsShadowAreasConduit).Assembly);
        if (context != null)
        {
            // Setting Enabled can throw during shutdown, so it is guarded separately to make sure
            // Clear still runs.
            context.Unloading += _ =>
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
    /// Feeds the prepared labels for the conduit to draw on the next redraw and redraws the
    /// active view so the new overlay appears.
    /// </summary>
    /// <param name="areas">The shadow areas whose region labels are drawn; null ⇒ no labels.</param>
    /// <param name="unitSuffix">Unit text appended to each area.</param>
    /// <param name="areaToDisplay">Factor converting model area into the display unit.</param>
    /// <param name="occluder">Visibility mesh (world space); null ⇒ labels unoccluded.</param>
    /// <param name="labelSize">User label size; clamped to at least 0.1.</param>
    public void Set(SsShadowAreas areas, string unitSuffix, double areaToDisplay,
        Mesh occluder = null, double labelSize = 1.0)
    {
        var labels = new List<SsShadowAreasConduit.LabelEntry>();
        // Square root turns the area factor into a length factor: areaToDisplay 4 gives
        // lengthScale 2, so labelSize 1 becomes a world height of 0.5. A zero or negative factor
        // leaves the size unscaled.
        var lengthScale = areaToDisplay > 0 ? Math.Sqrt(areaToDisplay) : 1.0;
        if (areas != null)
        {
            foreach (var region in areas.RegionLabels)
            {
                // A caster colour that can't be read falls back to black.
                var color = ColorHelper.FromHex(region.CasterStrokeHex, Color.Black);
                labels.Add(new SsShadowAreasConduit.LabelEntry(
                    region.Centroid,
                    region.PlaneNormal,
                    FormatArea(region.Area * areaToDisplay, unitSuffix),
                    color,
                    Math.Sqrt(Math.Max(0, region.Area)))); // child-region extent for the significance cull
            }
        }

        lock (_lock)
        {
            // A fresh list is published rather than the old one being mutated, so a draw pass
            // already holding a snapshot keeps iterating a list that never changes. The new
            // reference also invalidates the visibility cache, which compares by reference.
            _labels = labels;
            _unitSuffix = unitSuffix ?? "";
            _occluder = occluder;
            // With the 0.1 floor, a zero or negative size still yields a visible label.
            _labelSize = Math.Max(0.1, labelSize);
            _labelWorldH = _labelSize / lengthScale;
            // Dropping the cache forces a new visibility pass against the new occluder even when
            // the camera hasn't moved.
            _visible = null;
            _visFor = null;
        }

        // Redraw failures are swallowed so Set still succeeds when no document or view is
        // available.
        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { /* no doc around */ }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _labels = new List<SsShadowAreasConduit.LabelEntry>();
            _occluder = null;
            _visible = null;
            _visFor = null;
        }

        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        List<LabelEntry> labels;
        // Only the reference is read under the lock. Iterating outside it is possible because a
        // published list is never modified.
        lock (_lock) labels = _labels;

        foreach (var label in labels)
            e.IncludeBoundingBox(new BoundingBox(label.Pos, label.Pos));
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // The pass is reported to the ledger before the mute check, so a muted conduit still
        // counts as seen.
        SsDrawLedger.Seen("areas");
        if (SsDrawLedger.IsMuted("areas")) return;
        // Another load of this type has claimed the generation since this instance was created.
        // The stale instance switches itself off and drops its labels instead of drawing
        // duplicates.
        if (!SsConduitGeneration.IsCurrent(nameof(SsShadowAreasConduit), _generation))
        {
            Enabled = false;
            Clear();
            return;
        }

        List<LabelEntry> snapshot;
        double heightWorld;
        lock (_lock)
        {
            snapshot = _labels;
            heightWorld = _labelWorldH;
        }
        // An empty snapshot returns before Drew, so the ledger only records passes that actually
        // drew.
        if (snapshot.Count == 0) return;
        SsDrawLedger.Drew("areas", snapshot.Count);

        var cameraDir = e.Viewport.CameraDirection;
        var cameraLocation = e.Viewport.CameraLocation;
        var isParallel = e.Viewport.IsParallelProjection;
        Mesh occluder;
        bool[] visible;
        lock (_lock)
        {
            occluder = _occluder;
            // Reuse the cached visibility only while the labels and the camera still match.
            visible = _visFor == snapshot && _visCamLoc == cameraLocation && _visCamDir == cameraDir && _visParallel == isParallel
                ? _visible
                : null;
        }
        // Ray casting runs outside the lock. Two overlapping passes may both compute, but for the
        // same snapshot and camera they store the same result.
        if (visible == null)
        {
            visible = ComputeVisibility(snapshot, occluder, cameraLocation, cameraDir, isParallel);
            lock (_lock)
            {
                _visible = visible;
                _visFor = snapshot;
                _visCamLoc = cameraLocation;
                _visCamDir = cameraDir;
                _visParallel = isParallel;
            }
        }

        // The cap is a quarter of the viewport height, e.g. 800 px tall gives at most 200 px.
        var maxPx = e.Viewport.Size.Height * MaxViewportFraction;
        for (var i = 0; i < snapshot.Count; i++)
        {
            var label = snapshot[i];
            if (!visible[i] || !IsFacingCamera(label.Normal, cameraDir)) continue; // occluded or edge-on ⇒ not drawn
            if (!e.Viewport.GetWorldToScreenScale(label.Pos, out var worldToScreen) || worldToScreen <= 0) continue;

            // Regions spanning too few screen pixels get no label.
            if (label.RegionExtent * worldToScreen < RegionSignificancePx) continue;

            // Constant screen height, floored at 1 px, capped to a share of the viewport so a zoom change
            // can't balloon a label.
            var screenHeight = (int)Math.Round(Math.Min(heightWorld * worldToScreen, maxPx));
            if (screenHeight < 1) continue;

            e.Display.Draw2dText(label.Text, label.Color, label.Pos, true, screenHeight);
        }
    }

    /// <summary>
    /// A label is occluded when a ray <b>from the camera</b> (in parallel projection: along the view direction)
    /// meets the occluder before the label point. Without an occluder every label is visible.
    /// </summary>
    private static bool[] ComputeVisibility(List<SsShadowAreasConduit.LabelEntry> labels, Mesh occluder,
        Point3d camLoc, Vector3d camDir, bool parallel)
    {
        var visible = new bool[labels.Count];
        if (occluder == null || occluder.Faces.Count == 0) { Array.Fill(visible, true); return visible; }

        // The added 1.0 keeps the span positive when the occluder's box is flat or a point.
        var span = occluder.GetBoundingBox(false).Diagonal.Length + 1.0;
        var aimDir = camDir; // the view direction, used for parallel projection
        // A zero view direction can't be unitized, so rays fall back to running from the camera
        // location.
        if (!aimDir.Unitize()) parallel = false;
        for (var i = 0; i < labels.Count; i++)
        {
            Point3d origin;
            Vector3d dir;
            double maxT, hitT;
            if (parallel)
            {
                dir = aimDir;
                // The ray starts span units behind the label, so the label sits at t = span.
                origin = labels[i].Pos - dir * span; // a point behind the label...
                maxT = span; // ...and not past it — an occluder beyond can't hide it
                hitT = Intersection.MeshRay(occluder, new Ray3d(origin, dir));
                // A hit within max(0.01, 0.1%) of the label counts as the label's own surface, not
                // an occluder. For example, at 50 units the tolerance is 0.05. A negative result
                // means no hit.
                visible[i] = hitT < 0 || hitT >= maxT - Math.Max(0.01, maxT * 0.001);
                continue;
            }

            origin = camLoc;
            var toLabel = labels[i].Pos - camLoc;
            maxT = toLabel.Length;
            // A label at the camera position can't be aimed at; treating it as visible also avoids
            // dividing by zero.
            if (maxT < 1e-9) { visible[i] = true; continue; }

            dir = toLabel / maxT;
            hitT = Intersection.MeshRay(occluder, new Ray3d(origin, dir));
            visible[i] = hitT < 0 || hitT >= maxT - Math.Max(0.01, maxT * 0.001);
        }
        return visible;
    }

    /// <summary>Minimum absolute cosine between a label's normal and the view direction for it to be drawn.</summary>
    private const double FacingThreshold = 0.17;
    /// <summary>Minimum on-screen extent, in pixels, of a region for its label to be drawn.</summary>
    private const double RegionSignificancePx = 12.0;
    /// <summary>Label height cap as a fraction of the viewport height.</summary>
    private const double MaxViewportFraction = 0.25;

    /// <summary>One projected region label, pre-formatted for the draw pass.</summary>
    private readonly record struct LabelEntry(Point3d Pos, Vector3d Normal, string Text, Color Color,
        double RegionExtent);

    /// <summary>
    /// Whether a label with plane normal <paramref name="normal"/> is seen steeply enough from the look
    /// direction <paramref name="cameraDir"/>: the absolute cosine between them must reach
    /// <see cref="FacingThreshold"/>, so labels seen nearly edge-on are skipped. A zero or degenerate vector
    /// counts as facing.
    /// </summary>
    private static bool IsFacingCamera(Vector3d normal, Vector3d cameraDir)
    {
        if (normal.IsZero) return true;
        var normalLength = normal.Length; // sqrt once per label (not twice across the guard + cos division)
        var cameraLength = cameraDir.Length;
        if (normalLength <= 0 || cameraLength <= 0) return true;
        var cos = Math.Abs(normal.X * cameraDir.X + normal.Y * cameraDir.Y + normal.Z * cameraDir.Z)
            / (normalLength * cameraLength);
        // 0.17 is about cos 80°, so labels within roughly 10° of edge-on are skipped.
        return cos >= FacingThreshold;
    }

    /// <summary>
    /// Formats an area with precision decreasing as it grows, followed by the unit suffix. Values below 0.01
    /// collapse to "&lt;0.01" rather than a misleading "0.00".
    /// </summary>
    private static string FormatArea(double area, string suffix)
    {
        // Examples: 1234.6 gives "1235", 12.34 gives "12.3", 0.456 gives "0.46", 0.0456 gives
        // "0.046". NaN and negative areas match no range and print "<0.01".
        var body = area switch
        {
            >= 100 =>
    ((int)Math.Round(area))
                .ToString(CultureInfo.InvariantCulture),
            >= 1 =>
    area.ToString("F1", CultureInfo.InvariantCulture),
            >= 0.1 =>
    area.ToString("F2", CultureInfo.InvariantCulture),
            >= 0.01 =>
    area.ToString("F3", CultureInfo.InvariantCulture),
            _ =>
    "<0.01",
        };
        return $"{body} {suffix}";
    }
}
