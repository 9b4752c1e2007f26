using System.Runtime.CompilerServices;
using Aperture.Core;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Read-only BVH over a <see cref="SsTraceScene"/>.
///
/// Build is SAH binned on triangle centroids, in-place on an index permutation.
/// Leaves hold up to four triangles. The builder works on double-precision
/// copies of the bounds and converts at the end; node bounds are pre-decoded to
/// float (outward-rounded by BitDecrement/BitIncrement) so traversal never
/// converts.
///
/// <see cref="BuildGrafted"/> builds one subtree per scene part over that part's
/// triangle range and then only the thin top levels over their roots.
///
/// Traversal (<see cref="ClosestHit"/>, <see cref="ScanOccluders"/>) uses a
/// precomputed <see cref="SsTraceRayPre"/>.
/// </summary>
public sealed partial class SsTraceBvh
{
    private const int BinCount = 16;
    private const int LeafSize = 4;
    private const int StackDepth = 128;

    private readonly SsTraceScene _scene;

    // 6 floats per node (lo[3], hi[3]), already decoded and conservatively outward.
    private readonly float[] _nodeBounds;

    // Non-leaf: _nodeLeft is the left child index, the right child is _nodeLeft + 1.
    // Leaf: _nodeCount > 0; _nodeLeft is the start index into _order.
    private readonly int[] _nodeLeft;
    private readonly int[] _nodeCount;

    private readonly int[] _order;
    private readonly int _nodesUsed;

    private SsTraceBvh4? _wide;

    /// <summary>
    /// Widens the binary tree into 4-wide nodes on first use and caches the
    /// result. Collapse only regroups existing nodes.
    /// </summary>
    public SsTraceBvh4 Wide
    {
        get
        {
            if (_wide != null) return _wide;

            using var _ = DiagLog.Time($"[Trace.wide-collapse] {_nodesUsed} nodes");
            return _wide = ToWide();
        }
    }

    private SsTraceBvh(
        SsTraceScene scene,
        float[] nodeBounds,
        int[] nodeLeft,
        int[] nodeCount,
        int[] order,
        int nodesUsed)
    {
        _scene = scene;
        _nodeBounds = nodeBounds;
        _nodeLeft = nodeLeft;
        _nodeCount = nodeCount;
        _order = order;
        _nodesUsed = nodesUsed;
    }

    /// <summary>Node count of this tree (diagnostics and grafting).</summary>
    public int NodeCount => _nodesUsed;

    /// <summary>The scene this tree indexes.</summary>
    public SsTraceScene Scene => _scene;

    /// <summary>A contiguous triangle range belonging to one scene part.</summary>
    public readonly struct Part
    {
        public readonly int Start;
        public readonly int Count;

        public Part(int start, int count) { Start = start; Count = count; }
    }

    /// <summary>
    /// One already-built tree slice with node-local indices: for a leaf
    /// <see cref="Left"/> is the start into <see cref="Order"/>, otherwise the
    /// local index of its left child. <see cref="Order"/> holds the slice's local
    /// triangle ids. <see cref="Bounds"/> is the usual 6 doubles per local node.
    /// </summary>
    public sealed class SubTree
    {
        public required double[] Bounds;
        public required int[] Left;
        public required int[] Count;
        public required int[] Order;
        public required int NodesUsed;

        /// <summary>Triangle count of this slice (its order array, LOCAL ids).</summary>
        public int TriangleCount => Order.Length;
    }

    /// <summary>Builds a full SAH tree over all triangles of the scene.</summary>
    public static SsTraceBvh Build(SsTraceScene scene)
    {
        using var _ = DiagLog.Time($"[Trace.bvh-sah] {scene.TriangleCount} tris");
        return BuildCore(scene);
    }

    private static SsTraceBvh BuildCore(SsTraceScene scene)
    {
        var n = scene.TriangleCount;
        var order = new int[n];
        for (var i = 0; i < n; i++) order[i] = i;

        var cap = System.Math.Max(1, 2 * n);
        var nodeBounds = new double[6 * cap];
        var nodeLeft = new int[cap];
        var nodeCount = new int[cap];

        if (n == 0)
        {
            return new SsTraceBvh(scene, System.Array.Empty<float>(), nodeLeft, nodeCount, order, 0);
        }

        var prims = TrianglePrimitives(scene);
        var used = 1;
        Subdivide(prims, order, nodeBounds, nodeLeft, nodeCount, ref used,
            0, 0, n, LeafSize);

        return new SsTraceBvh(scene,
            ToConservativeFloats(nodeBounds, used),
            nodeLeft, nodeCount, order, used);
    }

    /// <summary>
    /// Converts double node bounds to float, rounding lo down and hi up so the
    /// float box always contains the double one.
    /// </summary>
    private static float[] ToConservativeFloats(double[] bounds, int nodes)
    {
        var result = new float[6 * nodes];
        for (var i = 0; i < nodes; i++)
        {
            var b = i * 6;
            for (var j = 0; j < 3; j++)
            {
                result[b + j] = System.MathF.BitDecrement((float)bounds[b + j]);
                result[b + 3 + j] = System.MathF.BitIncrement((float)bounds[b + 3 + j]);
            }
        }
        return result;
    }

    /// <summary>Nearest triangle hit along the ray, if any.</summary>
    public bool ClosestHit(
        in SsTraceRay ray, out double t, out int tri, out double u, out double v)
    {
        t = double.PositiveInfinity;
        tri = -1;
        u = v = 0.0;
        if (_nodesUsed == 0) return false;

        var verts = _scene.Vertices;
        var pre = new SsTraceRayPre(in ray);
        var best = float.PositiveInfinity;

        Span<int> stack = stackalloc int[StackDepth];
        var top = 0;
        stack[top++] = 0;

        while (top > 0)
        {
            var node = stack[--top];
            if (!SsTraceIntersect.RayAabbF(in pre, _nodeBounds, node * 6, best, out _)) continue;

            var count = _nodeCount[node];
            if (count > 0)
            {
                var first = _nodeLeft[node];
                for (var k = 0; k < count; k++)
                {
                    var id = _order[first + k];
                    if (SsTraceIntersect.RayTriangle(verts, id, in ray, out var ht, out var hu, out var hv)
                        && ht < t)
                    {
                        t = ht;
                        tri = id;
                        u = hu;
                        v = hv;
                        best = System.MathF.BitIncrement((float)t);
                    }
                }
                continue;
            }

            var left = _nodeLeft[node];
            var right = left + 1;
            var hitL = SsTraceIntersect.RayAabbF(in pre, _nodeBounds, left * 6, best, out var nearL);
            var hitR = SsTraceIntersect.RayAabbF(in pre, _nodeBounds, right * 6, best, out var nearR);

            if (hitL && hitR)
            {
                // Push the farther child first so the nearer one is popped next.
                if (nearL <= nearR)
                {
                    stack[top++] = right;
                    stack[top++] = left;
                }
                else
                {
                    stack[top++] = left;
                    stack[top++] = right;
                }
            }
            else if (hitL)
            {
                stack[top++] = left;
            }
            else if (hitR)
            {
                stack[top++] = right;
            }
        }

        return tri >= 0;
    }

    /// <summary>
    /// Builds a separate SAH subtree for every non-empty part over its triangle
    /// range, then builds the top levels over the part roots.
    /// </summary>
    public static SsTraceBvh BuildGrafted(SsTraceScene scene, IReadOnlyList<Part> parts)
    {
        using var _ = DiagLog.Time($"[Trace.bvh-graft] {scene.TriangleCount} tris, {parts.Count} parts");

        var n = scene.TriangleCount;
        var order = new int[n];
        for (var i = 0; i < n; i++) order[i] = i;

        var nonEmpty = new List<Part>(parts.Count);
        foreach (var p in parts)
        {
            if (p.Count > 0) nonEmpty.Add(p);
        }

        var cap = System.Math.Max(1, 2 * n + 2 * System.Math.Max(1, nonEmpty.Count));
        var nodeBounds = new double[6 * cap];
        var nodeLeft = new int[cap];
        var nodeCount = new int[cap];

        if (n == 0 || nonEmpty.Count == 0)
        {
            return new SsTraceBvh(scene, System.Array.Empty<float>(), nodeLeft, nodeCount, order, 0);
        }

        // Slots below 2 * parts are reserved for the top levels.
        var used = 2 * nonEmpty.Count;

        var subTrees = TrianglePrimitives(scene);

        var roots = new int[nonEmpty.Count];
        for (var k = 0; k < nonEmpty.Count; k++)
        {
            roots[k] = used++;
            Subdivide(subTrees, order, nodeBounds, nodeLeft, nodeCount, ref used,
                roots[k], nonEmpty[k].Start, nonEmpty[k].Count, LeafSize);
        }

        SpliceTop(nodeBounds, nodeLeft, nodeCount, roots);

        return new SsTraceBvh(scene,
            ToConservativeFloats(nodeBounds, used),
            nodeLeft, nodeCount, order, used);
    }

    private static Primitives PartPrimitives(double[] nodeBounds, int[] roots)
    {
        var n = roots.Length;
        var tb = new double[6 * n];
        var cx = new double[n];
        var cy = new double[n];
        var cz = new double[n];

        for (var i = 0; i < n; i++)
        {
            var src = roots[i] * 6;
            var b = i * 6;
            System.Array.Copy(nodeBounds, src, tb, b, 6);
            cx[i] = 0.5 * (tb[b + 0] + tb[b + 3]);
            cy[i] = 0.5 * (tb[b + 1] + tb[b + 4]);
            cz[i] = 0.5 * (tb[b + 2] + tb[b + 5]);
        }

        return new Primitives(tb, cx, cy, cz);
    }

    /// <summary>
    /// True as soon as an occluding triangle with a negative tag is hit;
    /// otherwise reports the smallest caster and ghost tags hit along the ray.
    /// </summary>
    public bool ScanOccluders(in SsTraceRay ray, int selfTri,
        out int firstCaster, out int firstGhost)
    {
        firstCaster = -1;
        firstGhost = -1;
        if (_nodesUsed == 0) return false;

        var verts = _scene.Vertices;
        var tags = _scene.Tags;
        var occludes = _scene.Occludes;
        var ghosts = _scene.Ghost;
        var pre = new SsTraceRayPre(in ray);

        Span<int> stack = stackalloc int[StackDepth];
        var top = 0;
        var node = 0;

        if (!SsTraceIntersect.RayAabbF(in pre, _nodeBounds, 0, float.PositiveInfinity, out _))
            return false;

        while (true)
        {
            var count = _nodeCount[node];
            if (count > 0)
            {
                var first = _nodeLeft[node];
                for (var k = 0; k < count; k++)
                {
                    var id = _order[first + k];
                    if (id == selfTri || occludes[id] == 0) continue;
                    if (!SsTraceIntersect.RayTriangle(verts, id, in ray, out _, out _, out _)) continue;

                    var tag = tags[id];
                    if (ghosts[id] == 2)
                    {
                        if (firstGhost < 0 || tag < firstGhost) firstGhost = tag;
                    }
                    else
                    {
                        if (tag < 0) return true;
                        if (firstCaster < 0 || tag < firstCaster) firstCaster = tag;
                    }
                }

                if (top == 0) break;
                node = stack[--top];
                continue;
            }

            var left = _nodeLeft[node];
            var right = left + 1;
            var hitL = SsTraceIntersect.RayAabbF(in pre, _nodeBounds, left * 6, float.PositiveInfinity, out var nearL);
            var hitR = SsTraceIntersect.RayAabbF(in pre, _nodeBounds, right * 6, float.PositiveInfinity, out var nearR);

            if (hitL && hitR)
            {
                // Descend into the nearer child, keep the other for later.
                if (nearL <= nearR)
                {
                    node = left;
                    stack[top++] = right;
                }
                else
                {
                    node = right;
                    stack[top++] = left;
                }
            }
            else if (hitL)
            {
                node = left;
            }
            else if (hitR)
            {
                node = right;
            }
            else
            {
                if (top == 0) break;
                node = stack[--top];
            }
        }

        return false;
    }

    internal static void SpliceTop(double[] nodeBounds, int[] nodeLeft, int[] nodeCount, int[] roots)
    {
        var forestSub = PartPrimitives(nodeBounds, roots);
        var forestOrder = new int[roots.Length];
        for (var i = 0; i < roots.Length; i++) forestOrder[i] = i;

        var top = 1;
        Subdivide(forestSub, forestOrder, nodeBounds, nodeLeft, nodeCount, ref top,
            0, 0, roots.Length, 1);

        // Each top-level leaf holds one part: replace it with that part's root node.
        for (var i = 0; i < top; i++)
        {
            if (nodeCount[i] <= 0) continue;
            var nest = roots[forestOrder[nodeLeft[i]]];
            System.Array.Copy(nodeBounds, nest * 6, nodeBounds, i * 6, 6);
            nodeLeft[i] = nodeLeft[nest];
            nodeCount[i] = nodeCount[nest];
        }
    }

    internal static Primitives TrianglePrimitivesFrom(double[] verts, int n)
    {
        var tb = new double[6 * n];
        var cx = new double[n];
        var cy = new double[n];
        var cz = new double[n];

        for (var i = 0; i < n; i++)
        {
            var v = i * 9;
            var b = i * 6;

            var loX = Min3(verts[v + 0], verts[v + 3], verts[v + 6]);
            var loY = Min3(verts[v + 1], verts[v + 4], verts[v + 7]);
            var loZ = Min3(verts[v + 2], verts[v + 5], verts[v + 8]);
            var hiX = Max3(verts[v + 0], verts[v + 3], verts[v + 6]);
            var hiY = Max3(verts[v + 1], verts[v + 4], verts[v + 7]);
            var hiZ = Max3(verts[v + 2], verts[v + 5], verts[v + 8]);

            tb[b + 0] = loX; tb[b + 1] = loY; tb[b + 2] = loZ;
            tb[b + 3] = hiX; tb[b + 4] = hiY; tb[b + 5] = hiZ;

            cx[i] = 0.5 * (loX + hiX);
            cy[i] = 0.5 * (loY + hiY);
            cz[i] = 0.5 * (loZ + hiZ);
        }

        return new Primitives(tb, cx, cy, cz);
    }

    internal static Primitives TrianglePrimitives(SsTraceScene scene)
    {
        var n = scene.TriangleCount;
        var tb = new double[6 * n];
        var cx = new double[n];
        var cy = new double[n];
        var cz = new double[n];

        var verts = scene.Vertices;

        for (var i = 0; i < n; i++)
        {
            var v = i * 9;
            var b = i * 6;

            var loX = Min3(verts[v + 0], verts[v + 3], verts[v + 6]);
            var loY = Min3(verts[v + 1], verts[v + 4], verts[v + 7]);
            var loZ = Min3(verts[v + 2], verts[v + 5], verts[v + 8]);
            var hiX = Max3(verts[v + 0], verts[v + 3], verts[v + 6]);
            var hiY = Max3(verts[v + 1], verts[v + 4], verts[v + 7]);
            var hiZ = Max3(verts[v + 2], verts[v + 5], verts[v + 8]);

            tb[b + 0] = loX; tb[b + 1] = loY; tb[b + 2] = loZ;
            tb[b + 3] = hiX; tb[b + 4] = hiY; tb[b + 5] = hiZ;

            cx[i] = 0.5 * (loX + hiX);
            cy[i] = 0.5 * (loY + hiY);
            cz[i] = 0.5 * (loZ + hiZ);
        }

        return new Primitives(tb, cx, cy, cz);
    }

    internal readonly struct Primitives
    {
        public readonly double[] Tb, Cx, Cy, Cz;
        public Primitives(double[] tb, double[] cx, double[] cy, double[] cz)
            { Tb = tb; Cx = cx; Cy = cy; Cz = cz; }
    }

    /// <summary>
    /// In-place top-down binned SAH build over order[start, start + count).
    /// Iterative with an explicit stack so deep trees do not overflow the call
    /// stack.
    /// </summary>
    internal static void Subdivide(
        in Primitives prims,
        int[] order,
        double[] nodeBounds,
        int[] nodeLeft,
        int[] nodeCount,
        ref int used,
        int rootNode,
        int start,
        int count,
        int leafSize)
    {
        var tb = prims.Tb;
        var cxA = prims.Cx;
        var cyA = prims.Cy;
        var czA = prims.Cz;

        var stack = new Stack<(int node, int start, int count)>();
        stack.Push((rootNode, start, count));

        while (stack.Count > 0)
        {
            var (node, s, c) = stack.Pop();

            var loX = double.PositiveInfinity;
            var loY = double.PositiveInfinity;
            var loZ = double.PositiveInfinity;
            var hiX = double.NegativeInfinity;
            var hiY = double.NegativeInfinity;
            var hiZ = double.NegativeInfinity;

            for (var k = s; k < s + c; k++)
            {
                var t = order[k] * 6;
                if (tb[t + 0] < loX) loX = tb[t + 0];
                if (tb[t + 1] < loY) loY = tb[t + 1];
                if (tb[t + 2] < loZ) loZ = tb[t + 2];
                if (tb[t + 3] > hiX) hiX = tb[t + 3];
                if (tb[t + 4] > hiY) hiY = tb[t + 4];
                if (tb[t + 5] > hiZ) hiZ = tb[t + 5];
            }

            var nb = node * 6;
            nodeBounds[nb + 0] = loX; nodeBounds[nb + 1] = loY; nodeBounds[nb + 2] = loZ;
            nodeBounds[nb + 3] = hiX; nodeBounds[nb + 4] = hiY; nodeBounds[nb + 5] = hiZ;

            if (c <= leafSize)
            {
                nodeLeft[node] = s;
                nodeCount[node] = c;
                continue;
            }

            // Pick the split axis and its centroid range.
            var cmin = double.PositiveInfinity;
            var cmax = double.NegativeInfinity;
            var axisC = PickAxis(order, s, c, cxA, cyA, czA, ref cmin, ref cmax);

            var extent = cmax - cmin;
            if (extent <= 1e-12)
            {
                // Degenerate centroids — split in half.
                var mid = s + c / 2;
                var l = used++;
                var r = used++;
                nodeLeft[node] = l;
                nodeCount[node] = 0;
                stack.Push((r, mid, s + c - mid));
                stack.Push((l, s, mid - s));
                continue;
            }

            var splitBin = BestSahBin(order, s, c, axisC, cmin, extent, tb);
            var splitPos = Partition(order, s, c, axisC, cmin, extent, splitBin);

            if (splitPos <= s || splitPos >= s + c)
            {
                // One side ended up empty — sort and halve.
                System.Array.Sort(
                    order, s, c,
                    System.Collections.Generic.Comparer<int>.Create((a, b) =>
                        axisC[a].CompareTo(axisC[b])));
                splitPos = s + c / 2;
            }

            var li = used++;
            var ri = used++;

            nodeLeft[node] = li;
            nodeCount[node] = 0;

            stack.Push((ri, splitPos, s + c - splitPos));
            stack.Push((li, s, splitPos - s));
        }
    }

    private static int Partition(
        int[] order, int s, int c, double[] axisC, double cmin, double extent, int splitBin)
    {
        var scale = BinCount / extent;
        var i = s;
        var j = s + c - 1;

        while (i <= j)
        {
            var bin = System.Math.Min(BinCount - 1, (int)((axisC[order[i]] - cmin) * scale));
            if (bin > splitBin) (order[i], order[j], j) = (order[j], order[i], j - 1);
            else i++;
        }

        return i;
    }

    private static void Merge(Span<double> acc, Span<double> src, int off)
    {
        for (var j = 0; j < 3; j++)
        {
            if (src[off + j] < acc[j]) acc[j] = src[off + j];
            if (src[off + 3 + j] > acc[3 + j]) acc[3 + j] = src[off + 3 + j];
        }
    }

    private static double HalfArea(Span<double> b)
    {
        var dx = b[3] - b[0];
        var dy = b[4] - b[1];
        var dz = b[5] - b[2];
        if (dx < 0 || dy < 0 || dz < 0) return 0.0;
        return dx * dy + dy * dz + dz * dx;
    }

    private static double Min3(double a, double b, double c)
    {
        return System.Math.Min(a, System.Math.Min(b, c));
    }

    private static double Max3(double a, double b, double c)
    {
        return System.Math.Max(a, System.Math.Max(b, c));
    }

    /// <summary>
    /// Builds a standalone tree over one object's triangles (9 doubles each) with
    /// node-local indices. Zero triangles give an empty slice.
    /// </summary>
    public static SubTree BuildSubTree(double[] verts, int triangleCount)
    {
        var tripleCount = System.Math.Max(1, 2 * triangleCount);
        var order = new int[triangleCount];
        for (var i = 0; i < triangleCount; i++) order[i] = i;
        var nodeBounds = new double[6 * tripleCount];
        var nodeLeft = new int[tripleCount];
        var nodeCount = new int[tripleCount];

        if (triangleCount == 0)
        {
            return new SubTree
            {
                Bounds = nodeBounds, Left = nodeLeft, Count = nodeCount,
                Order = order, NodesUsed = 0,
            };
        }

        var subA = TrianglePrimitivesFrom(verts, triangleCount);
        var used = 1;
        Subdivide(subA, order, nodeBounds, nodeLeft, nodeCount, ref used,
            0, 0, triangleCount, LeafSize);

        return new SubTree
        {
            Bounds = nodeBounds, Left = nodeLeft, Count = nodeCount,
            Order = order, NodesUsed = used,
        };
    }

    /// <summary>
    /// Packs prebuilt per-object subtrees into one node array, offsetting their
    /// node and triangle indices, and builds only the top levels over their roots.
    /// Node bounds are copied as they are.
    /// </summary>
    public static SsTraceBvh Assemble(
        SsTraceScene scene,
        IReadOnlyList<SubTree> subTrees,
        IReadOnlyList<int> triOffsets)
    {
        using var _ = DiagLog.Time($"[Trace.bvh-assemble] {scene.TriangleCount} tris, {subTrees.Count} parts");

        var liveIdx = new List<int>(subTrees.Count);
        for (var k = 0; k < subTrees.Count; k++)
        {
            if (subTrees[k].NodesUsed > 0) liveIdx.Add(k);
        }

        var order = new int[scene.TriangleCount];
        if (liveIdx.Count == 0)
        {
            return new SsTraceBvh(scene, System.Array.Empty<float>(),
                new int[] { 0 }, new int[] { 0 }, order, 0);
        }

        var treeNodeCount = 0;
        foreach (var k in liveIdx) treeNodeCount += subTrees[k].NodesUsed;

        var forestCap = 2 * liveIdx.Count;
        var totalNodes = forestCap + treeNodeCount;
        var nodeBounds = new double[6 * totalNodes];
        var nodeLeft = new int[totalNodes];
        var nodeCount = new int[totalNodes];

        var offset = forestCap;
        var roots = new int[liveIdx.Count];

        for (var k = 0; k < liveIdx.Count; k++)
        {
            var tree = subTrees[liveIdx[k]];
            var off = offset;
            var trioff = triOffsets[liveIdx[k]];

            roots[k] = off;
            System.Array.Copy(tree.Bounds, 0, nodeBounds, off * 6, tree.NodesUsed * 6);
            for (var j = 0; j < tree.NodesUsed; j++)
            {
                var cnt = tree.Count[j];
                nodeCount[off + j] = cnt;
                nodeLeft[off + j] = cnt > 0
                    ? tree.Left[j] + trioff
                    : tree.Left[j] + off;
            }

            for (var j = 0; j < tree.Order.Length; j++)
            {
                order[trioff + j] = tree.Order[j] + trioff;
            }

            offset += tree.NodesUsed;
        }

        SpliceTop(nodeBounds, nodeLeft, nodeCount, roots);

        return new SsTraceBvh(scene,
            ToConservativeFloats(nodeBounds, offset),
            nodeLeft, nodeCount, order, offset);
    }

    /// <summary>
    /// Collapses the binary tree into 4-wide nodes: each wide node starts with a
    /// binary node's two children and keeps opening the internal child with the
    /// most leaf triangles until four lanes are filled.
    /// </summary>
    private SsTraceBvh4 ToWide()
    {
        if (_nodesUsed == 0)
        {
            return new SsTraceBvh4(_scene, System.Array.Empty<float>(), System.Array.Empty<int>(), _order, 0);
        }

        var bounds = new List<float>(_nodesUsed * 12);
        var child = new List<int>(_nodesUsed * 2);
        Span<int> lanes = stackalloc int[4];

        if (_nodeCount[0] > 0)
        {
            // The root itself is a leaf: one wide node with a single lane.
            AllocNode(bounds, child);
            FillLane(bounds, child, 0, 0, 0, -1);
            for (var lane = 1; lane < 4; lane++) FillEmpty(bounds, child, 0, lane);
            return new SsTraceBvh4(_scene, bounds.ToArray(), child.ToArray(), _order, 1);
        }

        // Binary internal nodes, one per wide node, in wide-node order.
        var queue = new List<int> { 0 };
        for (var w = 0; w < queue.Count; w++)
        {
            var node = queue[w];
            AllocNode(bounds, child);

            var used = 0;
            lanes[used++] = _nodeLeft[node];
            lanes[used++] = _nodeLeft[node] + 1;

            while (used < 4)
            {
                var pick = -1;
                var pickCount = -1;
                for (var i = 0; i < used; i++)
                {
                    if (_nodeCount[lanes[i]] != 0) continue;
                    var leafCount = SubtreeLeafCount(lanes[i]);
                    if (leafCount > pickCount)
                    {
                        pickCount = leafCount;
                        pick = i;
                    }
                }

                if (pick < 0) break;

                var open = lanes[pick];
                lanes[pick] = _nodeLeft[open];
                lanes[used++] = _nodeLeft[open] + 1;
            }

            for (var lane = 0; lane < 4; lane++)
            {
                if (lane >= used)
                {
                    FillEmpty(bounds, child, w, lane);
                }
                else if (_nodeCount[lanes[lane]] > 0)
                {
                    FillLane(bounds, child, w, lane, lanes[lane], -1);
                }
                else
                {
                    queue.Add(lanes[lane]);
                    FillLane(bounds, child, w, lane, lanes[lane], queue.Count - 1);
                }
            }
        }

        return new SsTraceBvh4(_scene, bounds.ToArray(), child.ToArray(), _order, queue.Count);
    }

    private int SubtreeLeafCount(int node)
    {
        if (_nodeCount[node] <= 0)
        {
            return SubtreeLeafCount(_nodeLeft[node]) + SubtreeLeafCount(_nodeLeft[node] + 1);
        }
        return _nodeCount[node];
    }

    private static void AllocNode(List<float> bounds, List<int> child)
    {
        for (var i = 0; i < 24; i++) bounds.Add(float.NaN);
        for (var i = 0; i < 4; i++) child.Add(int.MinValue);
    }

    private void FillLane(List<float> bounds, List<int> child, int w, int lane, int node, int wideIndex = -1)
    {
        var src = node * 6;
        var dst = w * 24;
        for (var j = 0; j < 6; j++)
        {
            bounds[dst + j * 4 + lane] = _nodeBounds[src + j];
        }

        child[w * 4 + lane] = _nodeCount[node] > 0
            ? SsTraceBvh4.EncodeLeaf(_nodeLeft[node], _nodeCount[node])
            : wideIndex;
    }

    private static void FillEmpty(List<float> bounds, List<int> child, int w, int lane)
    {
        child[w * 4 + lane] = int.MinValue;
    }
}
