using System;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>Pinhole camera basis taken from a viewport projection. Pixel center (px,py) maps to the world near-plane
/// point L + (l + (r−l)·u)·X + (bot + (t−bot)·v)·Y − near·Z, then ray-dir normalized (perspective) / −Z-dir (ortho).
/// UV at (px,py): u=(px+0.5)/width, v = 1 − (py+0.5)/height.</summary>
public readonly struct SsTraceCamera
{
    public readonly Point3d Location;
    public readonly Vector3d AxisX;     // camera right
    public readonly Vector3d AxisY;     // camera up
    public readonly Vector3d AxisZ;     // backward
    public readonly double FrustumLeft, FrustumRight, FrustumBottom, FrustumTop, FrustumNear;
    public readonly bool IsParallel;
    public readonly int Width, Height;

    public SsTraceCamera(Point3d location, Vector3d axisX, Vector3d axisY, Vector3d axisZ,
        double left, double right, double bottom, double top, double near, bool isParallel, int width, int height)
    {
        Location = location; AxisX = axisX; AxisY = axisY; AxisZ = axisZ;
        FrustumLeft = left; FrustumRight = right; FrustumBottom = bottom; FrustumTop = top; FrustumNear = near;
        IsParallel = isParallel; Width = width; Height = height;
    }

    public SsTraceRay RayAt(int px, int py)
    {
        // Pixel centers are sampled: with Width 100, px 0 gives u 0.005 and px 99 gives u 0.995.
        double u = (px + 0.5) / Width;
        // Rows count downward, so py 0 maps to v near 1, the frustum top.
        double v = 1.0 - (py + 0.5) / Height;
        double s = FrustumLeft + u * (FrustumRight - FrustumLeft);
        double t = FrustumBottom + v * (FrustumTop - FrustumBottom);
        if (IsParallel)
        {
            // Parallel rays start on the near plane at the pixel's offset and all share direction
            // −AxisZ.
            Point3d org = Location + s * AxisX + t * AxisY - FrustumNear * AxisZ;
            return new SsTraceRay(org.X, org.Y, org.Z, -AxisZ.X, -AxisZ.Y, -AxisZ.Z);
        }
        // Perspective rays all leave the eye toward the near-plane point and are normalized to
        // unit length.
        Vector3d d = s * AxisX + t * AxisY - FrustumNear * AxisZ;
        double len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        return new SsTraceRay(Location.X, Location.Y, Location.Z, d.X / len, d.Y / len, d.Z / len);
    }

    /// <summary>World point → fractional pixel (inverse of <see cref="RayAt"/>'s mapping). False when the point
    /// is behind the eye (perspective) or the frustum is degenerate. Does not clip to the frustum.</summary>
    public bool TryProject(Point3d world, out double px, out double py)
    {
        px = py = 0;
        Vector3d d = world - Location;
        double cx, cy;
        if (IsParallel)
        {
            cx = d.X * AxisX.X + d.Y * AxisX.Y + d.Z * AxisX.Z;
            cy = d.X * AxisY.X + d.Y * AxisY.Y + d.Z * AxisY.Z;
        }
        else
        {
            double z = d.X * AxisZ.X + d.Y * AxisZ.Y + d.Z * AxisZ.Z;   // = depth along AxisZ (z-like)
            // AxisZ points backward, so a visible point has negative z; the tolerance also rejects
            // points on the eye plane, where f would blow up.
            if (z >= -1e-12)
                return false;
            // Similar triangles bring the point onto the near plane, matching the plane RayAt
            // samples.
            double f = FrustumNear / -z;                                 // near / depth, depth = −z
            cx = (d.X * AxisX.X + d.Y * AxisX.Y + d.Z * AxisX.Z) * f;
            cy = (d.X * AxisY.X + d.Y * AxisY.Y + d.Z * AxisY.Z) * f;
        }
        double width = FrustumRight - FrustumLeft;
        double height = FrustumTop - FrustumBottom;
        if (Math.Abs(width) < 1e-30 || Math.Abs(height) < 1e-30)
            return false;
        double u = (cx - FrustumLeft) / width;
        double v = (cy - FrustumBottom) / height;
        // Example with Width 100: u 0.005 gives px 0.
        px = u * Width - 0.5;                // inverse: u = (px+0.5)/width
        py = (1.0 - v) * Height - 0.5;       // inverse: v = 1 − (py+0.5)/height
        return true;
    }

    /// <summary>Return a copy with the frustum scaled about its center (orientation/position untouched).</summary>
    public SsTraceCamera Zoomed(double scale)
    {
        // scale below 1 narrows the frustum: 0.5 halves its width and height and doubles the
        // apparent size. Near is kept.
        double cu = 0.5 * (FrustumLeft + FrustumRight);
        double hw = 0.5 * (FrustumRight - FrustumLeft) * scale;
        double cv = 0.5 * (FrustumBottom + FrustumTop);
        double hh = 0.5 * (FrustumTop - FrustumBottom) * scale;
        return new SsTraceCamera(Location, AxisX, AxisY, AxisZ, cu - hw, cu + hw, cv - hh, cv + hh, FrustumNear, IsParallel, Width, Height);
    }

    /// <summary>Re-fit the frustum to the target output aspect: widen X (wider target) or Y (taller target)
    /// about its CENTER until width:height equals the target.</summary>
    public static void FitAspect(ref double left, ref double right, ref double bottom, ref double top, int width, int height)
    {
        // This only ever widens one axis and never crops. Example: a 2×1 frustum with a 900×300
        // target has aspect 2 against 3, so X grows by 1.5 to width 3.
        double vpAspect = (right - left) / (top - bottom);
        double target = (double)width / height;
        if (Math.Abs(vpAspect - target) < 1e-12)
            return;
        if (target > vpAspect)
        {
            double center = 0.5 * (left + right);
            double half = 0.5 * (right - left) * (target / vpAspect);
            left = center - half;
            right = center + half;
        }
        else
        {
            double center = 0.5 * (bottom + top);
            double half = 0.5 * (top - bottom) * (vpAspect / target);
            bottom = center - half;
            top = center + half;
        }
    }
}
