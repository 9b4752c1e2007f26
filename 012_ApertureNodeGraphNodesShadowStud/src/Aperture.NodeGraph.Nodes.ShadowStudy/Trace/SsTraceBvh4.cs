/*
 * Builds nothing itself: it holds a four-wide bounding volume hierarchy over an SsTraceScene's
 * triangles and answers ray queries against it. Each node stores four child boxes in
 * structure-of-arrays form, so TestFour can slab-test all four with one set of 128-bit vector
 * operations and return the hit children sorted near-first. ClosestHit walks the tree depth-first
 * with an explicit stack and tightens its cutoff as closer hits appear. ScanOccluders visits every
 * box the ray touches and sorts hits using the scene's occlusion, ghost and tag arrays. Leaves
 * address runs of the triangle permutation, not triangle indices directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>4-wide BVH with one-ray-many-box SIMD traversal and per-leaf Ghost filter.</summary>
public sealed class SsTraceBvh4
{
    /// <summary>
    /// Child code for an unused slot; TestFour drops it even when its box is hit.
    /// </summary>
    internal const int Empty = int.MinValue;
    /// <summary>
    /// Capacity of the stackalloc'd traversal stacks; each pop removes one entry and pushes at most
    /// four internal children.
    /// </summary>
    const int StackDepth = 192;

    readonly SsTraceScene _scene;
    readonly float[] _bounds; // [nodesUsed*24] batch SoA: MinX[4],MinY[4],MinZ[4],MaxX[4],MaxY[4],MaxZ[4]
    readonly int[] _child;    // [nodesUsed*4] child node idx | Empty | -(1 + start<<4 | count)
    readonly int[] _order;    // triangle index permutation
    readonly int _nodesUsed;

    internal SsTraceBvh4(SsTraceScene scene, float[] bounds, int[] child, int[] order, int nodesUsed)
    {
        _scene = scene; _bounds = bounds; _child = child; _order = order; _nodesUsed = nodesUsed;
    }

    /// <summary>Number of nodes in use.</summary>
    public int NodeCount => _nodesUsed;

    /// <summary>
    /// Packs a leaf into a negative code, with count in the low four bits (so at most 15) and start
    /// in the rest. Example: start 3, count 2 gives 3&lt;&lt;4|2 = 50 and code −51; DecodeLeaf
    /// reverses it as 51−1 = 50, 50&amp;15 = 2, 50&gt;&gt;4 = 3.
    /// </summary>
    internal static int EncodeLeaf(int start, int count) => -(1 + (start << 4 | count));

    static void DecodeLeaf(int code, out int start, out int count)
    {
        int v = -code - 1;
        count = v & 15;
        start = v >> 4;
    }

    /// <summary>Closest-hit traversal. skipGhosts skips Ghost triangles.</summary>
    public bool ClosestHit(in SsTraceRay ray, out double t, out int tri, out double u, out double v, bool skipGhosts = false)
    {
        t = double.PositiveInfinity;
        tri = -1; u = v = 0;
        if (_nodesUsed == 0)
            return false;

        var verts = _scene.Vertices;
        var ghost = _scene.Ghost;
        var pre = new SsTraceRayPre(in ray);
        var ox = Vector128.Create(pre.OX); var ixv = Vector128.Create(pre.IX);
        var oy = Vector128.Create(pre.OY); var iyv = Vector128.Create(pre.IY);
        var oz = Vector128.Create(pre.OZ); var izv = Vector128.Create(pre.IZ);
        // Float copy of the best hit distance, used only to cull boxes; it starts unbounded.
        float tMax = float.PositiveInfinity;

        Span<int> stack = stackalloc int[StackDepth];
        Span<float> stackT = stackalloc float[StackDepth];
        int sp = 0;
        stack[sp] = 0; stackT[sp++] = 0f;
        Span<int> lane = stackalloc int[4];
        Span<float> laneT = stackalloc float[4];
        while (sp > 0)
        {
            --sp;
            // An entry pushed before a closer hit was found is dropped here once its box entry
            // lies beyond that hit.
            if (stackT[sp] > tMax) continue;
            int node = stack[sp];
            int n = TestFour(node, ox, ixv, oy, iyv, oz, izv, tMax, lane, laneT);
            // Children arrive near-first, so walking them backwards pushes the nearest last and
            // pops it first. Leaves are intersected at once instead of being pushed.
            for (int i = n - 1; i >= 0; --i)
            {
                int code = lane[i];
                if (code >= 0)
                {
                    stack[sp] = code; stackT[sp++] = laneT[i];
                    continue;
                }
                DecodeLeaf(code, out int start, out int count);
                for (int k = 0; k < count; ++k)
                {
                    int tix = _order[start + k];
                    // With skipGhosts set, any triangle whose ghost value is 1 or more is ignored.
                    if (skipGhosts && ghost[tix] >= 1)
                        continue;
                    if (!SsTraceIntersect.RayTriangle(verts, tix, in ray, out double tt, out double uu, out double vv))
                        continue;
                    if (tt < t)
                    {
                        t = tt; tri = tix; u = uu; v = vv;
                        // The double distance may round down when cast to float. Stepping to the
                        // next float up keeps tMax at or above t, so a box touching the current
                        // hit is not culled early.
                        tMax = MathF.BitIncrement((float)t);
                    }
                }
            }
        }
        return tri >= 0;
    }

    /// <summary>Test 4 AABBs; write surviving child codes pre-sorted near-first (insertion sort).</summary>
    int TestFour(int node, Vector128<float> ox, Vector128<float> ix, Vector128<float> oy, Vector128<float> iy,
        Vector128<float> oz, Vector128<float> iz, float tMax, Span<int> lane, Span<float> laneT)
    {
        // The loads skip bounds checks, so node must be below the node count for them to stay
        // inside _bounds.
        ref float b = ref MemoryMarshal.GetArrayDataReference(_bounds);
        nuint off = (uint)node * 24u;
        var minX = Vector128.LoadUnsafe(ref b, off);      var maxX = Vector128.LoadUnsafe(ref b, off + 12);
        var minY = Vector128.LoadUnsafe(ref b, off + 4);  var maxY = Vector128.LoadUnsafe(ref b, off + 16);
        var minZ = Vector128.LoadUnsafe(ref b, off + 8);  var maxZ = Vector128.LoadUnsafe(ref b, off + 20);

        // Slab test per axis using the precomputed inverse direction instead of a division. Entry
        // is the max of the per-axis minima and exit is the min of the per-axis maxima.
        var t1 = (minX - ox) * ix; var t2 = (maxX - ox) * ix;
        var tNear = Vector128.Min(t1, t2); var tFar = Vector128.Max(t1, t2);
        t1 = (minY - oy) * iy; t2 = (maxY - oy) * iy;
        tNear = Vector128.Max(tNear, Vector128.Min(t1, t2)); tFar = Vector128.Min(tFar, Vector128.Max(t1, t2));
        t1 = (minZ - oz) * iz; t2 = (maxZ - oz) * iz;
        tNear = Vector128.Max(tNear, Vector128.Min(t1, t2)); tFar = Vector128.Min(tFar, Vector128.Max(t1, t2));
        // Clamping to 0 rejects boxes wholly behind the origin. Clamping to tMax rejects boxes
        // entered after the current best hit.
        tNear = Vector128.Max(tNear, Vector128<float>.Zero);
        tFar = Vector128.Min(tFar, Vector128.Create(tMax));
        // Bit i is set when lane i's interval is non-empty; a NaN in a lane fails the compare and
        // drops that lane.
        uint mask = Vector128.ExtractMostSignificantBits(Vector128.LessThanOrEqual(tNear, tFar));

        int n = 0;
        ref int cb = ref _child[node * 4];
        for (int i = 0; i < 4; ++i)
        {
            if ((mask & (1u << i)) == 0) continue;
            int c = Unsafe.Add(ref cb, i);
            if (c == Empty) continue;
            float nearT = tNear.GetElement(i);
            // Insertion sort by entry distance; a lane with equal nearT stays after those already
            // placed. Example: lanes with nearT 5, 2, 7 end up ordered 2, 5, 7.
            int j = n++;
            while (j > 0 && laneT[j - 1] > nearT)
            {
                lane[j] = lane[j - 1]; laneT[j] = laneT[j - 1];
                --j;
            }
            lane[j] = c; laneT[j] = nearT;
        }
        return n;
    }

    // Internal introspection (caller only reads).
    internal float[] BoundsArray => _bounds;
    internal int[] ChildArray => _child;
    internal int[] OrderArray => _order;
    internal SsTraceScene SceneRef => _scene;

    /// <summary>
    /// Depth-first walk from the root at depth 1. Only internal children (code ≥ 0) add a level, so
    /// leaves do not count. An empty tree gives 0.
    /// </summary>
    internal int MaxDepth()
    {
        if (_nodesUsed == 0)
            return 0;
        int maxDepth = 1;
        var st = new Stack<(int node, int depth)>();
        st.Push((0, 1));
        while (st.Count > 0)
        {
            var (node, depth) = st.Pop();
            if (depth > maxDepth)
                maxDepth = depth;
            for (int i = 0; i < 4; ++i)
            {
                int c = _child[node * 4 + i];
                if (c >= 0)
                    st.Push((c, depth + 1));
            }
        }
        return maxDepth;
    }

    /// <summary>Full-ray any-hit for shadow probes. Returns true at the first non-Ghost occluder with a negative tag.
    /// Otherwise reports the lowest caster tag / lowest Ghost tag hit along the ray.</summary>
    public bool ScanOccluders(in SsTraceRay ray, int selfTri, out int firstCaster, out int firstGhost)
    {
        firstCaster = -1; firstGhost = -1;
        if (_nodesUsed == 0)
            return false;

        var verts = _scene.Vertices;
        var tags = _scene.Tags;
        var occludes = _scene.Occludes;
        var ghost = _scene.Ghost;
        var pre = new SsTraceRayPre(in ray);
        var ox = Vector128.Create(pre.OX); var ixv = Vector128.Create(pre.IX);
        var oy = Vector128.Create(pre.OY); var iyv = Vector128.Create(pre.IY);
        var oz = Vector128.Create(pre.OZ); var izv = Vector128.Create(pre.IZ);

        Span<int> stack = stackalloc int[StackDepth];
        int sp = 0;
        stack[sp++] = 0;
        Span<int> lane = stackalloc int[4];
        Span<float> laneT = stackalloc float[4];
        while (sp > 0)
        {
            int node = stack[--sp];
            // No distance cutoff is used, because every hit along the whole ray must be
            // classified, not just the nearest.
            int n = TestFour(node, ox, ixv, oy, iyv, oz, izv, float.PositiveInfinity, lane, laneT);
            for (int i = n - 1; i >= 0; --i)
            {
                int code = lane[i];
                if (code >= 0)
                {
                    stack[sp++] = code;
                    continue;
                }
                DecodeLeaf(code, out int start, out int count);
                for (int k = 0; k < count; ++k)
                {
                    int tix = _order[start + k];
                    // The probe's own triangle and triangles whose occludes flag is 0 never count
                    // as hits.
                    if (tix == selfTri || occludes[tix] == 0)
                        continue;
                    if (!SsTraceIntersect.RayTriangle(verts, tix, in ray, out _, out _, out _))
                        continue;
                    short tag = tags[tix];
                    // Only ghost value 2 is recorded as a Ghost hit; other values fall through to
                    // the caster branch.
                    if (ghost[tix] == 2)
                    {
                        if (firstGhost < 0 || tag < firstGhost) firstGhost = tag;
                    }
                    else
                    {
                        // A negative tag on a non-Ghost occluder ends the scan at once.
                        // Nonnegative tags only lower firstCaster, which stays −1 when no caster
                        // is hit.
                        if (tag < 0)
                            return true;
                        if (firstCaster < 0 || tag < firstCaster) firstCaster = tag;
                    }
                }
            }
        }
        return false;
    }
}
