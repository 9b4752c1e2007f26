namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Host-side slab tests and Moller-Trumbore ray/triangle intersection.
/// </summary>
public static class SsTraceIntersect
{
    /// <summary>
    /// Absolute threshold, not relative: det scales with the length of D times both edge lengths,
    /// so tiny triangles or short directions can fall under it and miss.
    /// </summary>
    private const double DetEpsilon = 1e-14;

    /// <summary>
    /// Float32 slab test against the box stored at <c>bounds[off..off+6)</c> as min xyz
    /// then max xyz, clipped to <c>[0, tMax]</c>. A NaN slab bound never narrows the
    /// interval.
    /// </summary>
    public static bool RayAabbF(in SsTraceRayPre pre, float[] bounds, int off, float tMax, out float tEnter)
    {
        // Starting at 0 rejects boxes wholly behind the origin and keeps tEnter non-negative; an
        // origin inside the box gives tEnter 0.
        float tMinF = 0f;
        float tMaxF = tMax;
        tEnter = 0f;

        float t1 = (bounds[off    ] - pre.OX) * pre.IX;
        float t2 = (bounds[off + 3] - pre.OX) * pre.IX;
        // A negative inverse direction puts the far plane first, so order the pair before
        // narrowing.
        if (t1 > t2) { float s = t2; t2 = t1; t1 = s; }
        // Comparisons with NaN are false, so a NaN t leaves the bound it would have narrowed as it
        // was.
        if (t1 > tMinF) tMinF = t1;
        if (t2 < tMaxF) tMaxF = t2;
        // Exit as soon as one axis empties the interval; later axes cannot reopen it.
        if (tMinF > tMaxF) return false;

        t1 = (bounds[off + 1] - pre.OY) * pre.IY;
        t2 = (bounds[off + 4] - pre.OY) * pre.IY;
        if (t1 > t2) { float s = t2; t2 = t1; t1 = s; }
        if (t1 > tMinF) tMinF = t1;
        if (t2 < tMaxF) tMaxF = t2;
        if (tMinF > tMaxF) return false;

        t1 = (bounds[off + 2] - pre.OZ) * pre.IZ;
        t2 = (bounds[off + 5] - pre.OZ) * pre.IZ;
        if (t1 > t2) { float s = t2; t2 = t1; t1 = s; }
        if (t1 > tMinF) tMinF = t1;
        if (t2 < tMaxF) tMaxF = t2;
        if (tMinF > tMaxF) return false;

        tEnter = tMinF;
        return true;
    }

    /// <summary>
    /// 9 consecutive doubles per triangle (A then B then C), so the triangle's base is
    /// <c>tri * 9</c>.
    /// </summary>
    public static bool RayTriangle(double[] verts, int tri, in SsTraceRay ray,
        out double t, out double u, out double v)
    {
        // Triangle tri occupies verts[9*tri .. 9*tri+9). The int product overflows past about 238
        // million triangles.
        int b = tri * 9;
        double ax = verts[b + 0], ay = verts[b + 1], az = verts[b + 2];
        double e1x = verts[b + 3] - ax, e1y = verts[b + 4] - ay, e1z = verts[b + 5] - az;
        double e2x = verts[b + 6] - ax, e2y = verts[b + 7] - ay, e2z = verts[b + 8] - az;

        // h = cross(D, e2)
        double hx = ray.DY * e2z - ray.DZ * e2y;
        double hy = ray.DZ * e2x - ray.DX * e2z;
        double hz = ray.DX * e2y - ray.DY * e2x;

        // Only |det| is tested, so triangles are hit from either side regardless of winding.
        double det = e1x * hx + e1y * hy + e1z * hz;
        t = u = v = 0.0;
        // Rays parallel to the triangle plane miss.
        if (det > -DetEpsilon && det < DetEpsilon) return false;

        double inv = 1.0 / det;

        double sx = ray.OX - ax, sy = ray.OY - ay, sz = ray.OZ - az;
        double sumU = sx * hx + sy * hy + sz * hz;
        // u weights vertex B along e1 and v weights C along e2; the hit point is A + u*e1 + v*e2.
        u = sumU * inv;
        // Rejecting on u first skips the second cross product for most misses.
        if (u < 0.0 || u > 1.0) return false;

        // q = cross(s, e1)
        double qx = sy * e1z - sz * e1y;
        double qy = sz * e1x - sx * e1z;
        double qz = sx * e1y - sy * e1x;

        double ww = ray.DX * qx + ray.DY * qy + ray.DZ * qz;
        v = ww * inv;
        // Bounds are inclusive, so a ray through a shared edge (u + v == 1) hits both neighbours.
        if (v < 0.0 || u + v > 1.0) return false;

        // t is in units of the ray's direction length, since D is not normalized here.
        t = (e2x * qx + e2y * qy + e2z * qz) * inv;
        // Strictly positive: a hit at the origin itself is rejected. There is no upper bound;
        // callers clip t.
        return t > 0.0;
    }

    /// <summary>
    /// Double-precision slab test clipped to <c>[0, tMax]</c>; callers apply their own
    /// t-range (primary vs shadow ray).
    /// </summary>
    public static bool RayAabb(in SsTraceRay ray, double[] bounds, int off, double tMax, out double tEnter)
    {
        double t0 = 0.0, t1 = tMax;
        tEnter = 0.0;

        if (!Slab(ray.OX, ray.DX, bounds[off + 0], bounds[off + 3], ref t0, ref t1)) return false;
        if (!Slab(ray.OY, ray.DY, bounds[off + 1], bounds[off + 4], ref t0, ref t1)) return false;
        if (!Slab(ray.OZ, ray.DZ, bounds[off + 2], bounds[off + 5], ref t0, ref t1)) return false;

        tEnter = t0;
        return true;
    }

    /// <summary>
    /// Narrows [t0, t1] by one axis. Returns false once the interval is empty; t0 == t1 still
    /// counts as a hit.
    /// </summary>
    private static bool Slab(double o, double d, double mn, double mx, ref double t0, ref double t1)
    {
        // A ray parallel to the slab hits only if its origin lies within it.
        if (d > -1e-300 && d < 1e-300) return o >= mn && o <= mx;

        // With |d| >= 1e-300 the inverse is finite, at most 1e300; the product may still overflow
        // to infinity, which the min/max below tolerate.
        double t1a = (mn - o) * (1.0 / d);
        double t2a = (mx - o) * (1.0 / d);
        if (t1a > t2a) { double sw = t2a; t2a = t1a; t1a = sw; }
        double tMin = t1a > t0 ? t1a : t0;
        double tMax = t2a < t1 ? t2a : t1;
        t0 = tMin;
        t1 = tMax;
        return t0 <= t1;
    }
}
