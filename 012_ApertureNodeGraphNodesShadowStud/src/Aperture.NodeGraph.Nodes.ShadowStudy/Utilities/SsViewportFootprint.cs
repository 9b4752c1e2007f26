using System;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// A world-space XY footprint projected from the active Rhino viewport's own
/// visible frustum, for the "Frame the active viewport" quick-fill affordance
/// on the batch's own Boundary tab — an explicit user action, never silently
/// applied.
/// </summary>
/// <remarks>
/// Approximates the viewport's own projection as its four window corners each
/// ray-cast (via <see cref="Rhino.Display.RhinoViewport.ClientToWorld(Point2d)"/>'s
/// own reference line) down to the supplied <c>groundZ</c> plane, then taking
/// the AABB of those four X/Y intersection points padded by
/// <c>padMeters</c> — an AABB rather than the exact projected frustum quad,
/// because the batch's own footprint is a single axis-aligned XY rectangle.
/// When <c>topZ</c> is above <c>groundZ</c>, the same ray cast is also run to
/// that plane and folded into the same AABB, so a perspective view's far
/// corners don't silently clip.
///
/// A corner that produces a degenerate ray (parallel to the plane — a
/// viewport looking exactly along XY) makes the whole attempt fail with
/// <see langword="null"/> rather than dividing by zero, and the caller's
/// caption says so plainly.
/// </remarks>
public readonly struct SsViewportFootprint
{
    /// <summary>
    /// No ordering check here; callers must pass min values no larger than the matching max values.
    /// </summary>
    public SsViewportFootprint(double minX, double minY, double maxX, double maxY, double groundZ)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        GroundZ = groundZ;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double GroundZ { get; }

    /// <summary>
    /// The silhouette (world XY) footprint of the active Rhino viewport's
    /// own visible frustum, projected down to <paramref name="groundZ"/>,
    /// optionally also up to <paramref name="topZ"/> (when
    /// <paramref name="topZ"/> &gt; <paramref name="groundZ"/>), padded by
    /// <paramref name="padMeters"/> in X and Y. <see langword="null"/> when
    /// there is no active Rhino document/view, or when a viewport corner
    /// produced a degenerate ray (see this type's own doc note).
    /// </summary>
    public static SsViewportFootprint? TryFromActiveView(
        double groundZ, double topZ, double padMeters = 5.0)
    {
        var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
        var viewport = view?.ActiveViewport;
        if (viewport is null) return null;

        var size = viewport.Size;
        // A zero-sized client area has no usable corners, so it fails before any ray is built.
        if (size.Width <= 0 || size.Height <= 0) return null;

        // Four window corners (client coordinates), inset 0 — the visible
        // frustum's own silhouette (see doc note above).
        double w = size.Width, h = size.Height;
        Span<Point2d> corners = stackalloc Point2d[]
        {
            new(0, 0), new(w, 0), new(w, h), new(0, h)
        };

        // Ground plane always; top plane too when caller asked
        // (topZ > groundZ). A far corner of a perspective view projects
        // BEHIND the silhouette's own bounding footprint at the ground
        // plane — checking it at both planes keeps the AABB honest.
        Span<double> planesZ = stackalloc double[2];
        planesZ[0] = groundZ;
        // When topZ is not above groundZ, this slot repeats groundZ, so planeCount drops to 1 and
        // only the ground plane is sampled.
        planesZ[1] = topZ > groundZ ? topZ : groundZ;
        // De-dup when both are equal (no meaningful top plane) rather than
        // computing the same intersection twice per corner.
        int planeCount = Math.Abs(planesZ[1] - planesZ[0]) > 1e-6 ? 2 : 1;

        // Infinite seeds let the first intersection set both min and max in X and Y.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        bool any = false;

        for (int c = 0; c < 4; c++)
        {
            Line world;
            try
            {
                world = viewport.ClientToWorld(corners[c]);
            }
            catch
            {
                // A viewport mid-resize can throw here once; treat as the
                // whole call having nothing trustworthy to report.
                return null;
            }

            // Ray direction; if the viewport is looking exactly along a
            // plane (vertical-axis view, etc.) the corner-to-plane ray
            // never crosses it in a finite, useful t — give up on the whole
            // footprint rather than project to infinity.
            double dz = world.To.Z - world.From.Z;
            if (System.Math.Abs(dz) < 1e-9)
            {
                return null;
            }

            for (int p = 0; p < planeCount; p++)
            {
                // t is the fraction along From→To: with From.Z = 10 and To.Z = 0, dz is -10, so
                // ground 0 gives t = 1 (To itself) and a top plane at 5 gives t = 0.5 (the
                // midpoint).
                double t = (planesZ[p] - world.From.Z) / dz;
                // A plane behind the line's From point (t below zero) fails the whole footprint
                // rather than skipping that corner, so a partial AABB is never returned.
                if (t < 0.0) return null;
                double x = world.From.X + (world.To.X - world.From.X) * t;
                double y = world.From.Y + (world.To.Y - world.From.Y) * t;

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                any = true;
            }
        }

        if (!any) return null;

        // Padding grows every side by padMeters, for example X 0..20 with the default 5 becomes
        // -5..25. GroundZ keeps the ground plane even when a top plane widened the box.
        return new SsViewportFootprint(
            minX - padMeters, minY - padMeters, maxX + padMeters, maxY + padMeters, groundZ);
    }

    /// <summary>
    /// True when <paramref name="bbox"/>'s own XY extent overlaps this
    /// footprint's own rectangle — the viewport quick-fill's
    /// "already in view" verdict. A point-sized bbox (e.g. a ground point)
    /// overlaps when its single point lies inside the rectangle (min/max
    /// collapse to one point and the normal interval-overlap rule still
    /// applies). An invalid bbox answers true: this type does not judge it,
    /// and the caller's own logic decides what to do with it.
    /// </summary>
    public bool OverlapsXY(BoundingBox bbox)
    {
        if (!bbox.IsValid) return true; // caller's own floor decides; this type never guesses

        // Standard axis-aligned interval overlap: empty only when one
        // rectangle lies entirely outside the other along X or Y.
        if (bbox.Max.X < MinX || bbox.Min.X > MaxX) return false;
        // The comparisons are strict, so a bbox that only touches an edge counts as overlapping.
        if (bbox.Max.Y < MinY || bbox.Min.Y > MaxY) return false;
        return true;
    }
}
