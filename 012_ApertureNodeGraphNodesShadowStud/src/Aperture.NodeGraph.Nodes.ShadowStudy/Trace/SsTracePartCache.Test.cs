using System.Runtime.CompilerServices;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Per-part triangulation cache.
///
/// Keyed by <see cref="Mesh"/> identity. A part that comes back from the bake as the same
/// mesh instance is triangulated and BVH-built exactly once; a different instance
/// misses and is rebuilt.
///
/// Bounds travel with the entry so the scene can be filled through the bounds-taking
/// <see cref="SsTraceScene.AppendRaw(double[], int, short, bool, bool, double, double,
/// double, double, double, double, bool, bool)"/> overload without recomputing them.
///
/// <see cref="ConditionalWeakTable{TKey,TValue}"/> rather than a plain dictionary: the
/// cache must never be the reason a mesh stays alive.
///
/// Not thread-safe.
/// </summary>
internal static class SsTracePartCache
{
    // Cache hit/miss counters.
    internal static int Hits;
    /// <summary>
    /// Static and never reset by Clear, so the counts run across every build.
    /// </summary>
    internal static int Misses;

    /// <summary>
    /// Keys compare by reference, so an equal but distinct mesh instance is a miss.
    /// </summary>
    private static readonly ConditionalWeakTable<Mesh, Entry> _byMesh = new();

    /// <summary>Entry value: triangulated verts, triangle count, the per-part SubTree and
    /// the exact bounds of the verts.</summary>
    private sealed class Entry
    {
        public required double[] Verts;
        public required int TriangleCount;
        public required SsTraceBvh.SubTree SubTree;
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
    }

    internal static void Clear() => _byMesh.Clear();

    private static Entry Get(Mesh mesh)
    {
        // A hit returns the shared entry; Verts and SubTree must not be mutated, since every later
        // build reuses them.
        if (_byMesh.TryGetValue(mesh, out var hit))
        {
            Hits++;
            return hit;
        }

        // A mesh edited in place after it was cached still returns its old triangles; only a new
        // instance misses.
        Misses++;

        (double[] verts, int count) = Triangulate(mesh);

        // Bounds start inverted; with zero triangles they stay infinite, but AppendRaw returns
        // before using them when the count is 0.
        var e = new Entry
        {
            Verts = verts,
            TriangleCount = count,
            SubTree = SsTraceBvh.BuildSubTree(verts, count),
            MinX = double.PositiveInfinity, MinY = double.PositiveInfinity, MinZ = double.PositiveInfinity,
            MaxX = double.NegativeInfinity, MaxY = double.NegativeInfinity, MaxZ = double.NegativeInfinity
        };
        for (int i = 0; i < count * 9; i += 3)
        {
            if (verts[i    ] < e.MinX) e.MinX = verts[i    ];
            if (verts[i    ] > e.MaxX) e.MaxX = verts[i    ];
            if (verts[i + 1] < e.MinY) e.MinY = verts[i + 1];
            if (verts[i + 1] > e.MaxY) e.MaxY = verts[i + 1];
            if (verts[i + 2] < e.MinZ) e.MinZ = verts[i + 2];
            if (verts[i + 2] > e.MaxZ) e.MaxZ = verts[i + 2];
        }

        // Add throws on an existing key; it is reached only right after a miss, which holds only
        // without concurrent callers.
        _byMesh.Add(mesh, e);
        return e;
    }

    /// <summary>
    /// Builds the scene and its BVH from baked parts, consulting the cache per part.
    /// Non-caster ownership is carried in the tuple's <c>ordinal == -1</c>, matching
    /// <see cref="SsTraceScene.NonCasterTag"/>.
    ///
    /// Ground is not cached: it is added fresh via <see cref="SsTraceSceneBuilder.AddGroundQuad"/>
    /// on every build.
    /// </summary>
    internal static (SsTraceScene, SsTraceBvh) Build(
        IReadOnlyList<(Mesh Mesh, int OwnerOrdinal, bool Receives, bool Occludes, bool Ghost, bool Cutaway)> parts,
        double? groundZ)
    {
        // Initial capacity of 4096 triangles; the scene doubles from there as parts are appended.
        var scene = new SsTraceScene(4096);
        var subTrees = new List<SsTraceBvh.SubTree>(parts.Count + 1);
        var triCounts = new List<int>(parts.Count + 1);

        var sw = new System.Diagnostics.Stopwatch();
        var swCopy = new System.Diagnostics.Stopwatch();
        foreach (var (mesh, ownerOrdinal, receives, occludes, ghost, cutaway) in parts)
        {
            // triCounts holds each run's first scene triangle, recorded before appending,
            // index-for-index with subTrees.
            triCounts.Add(scene.TriangleCount);

            if (mesh is null)
            {
                // A part without geometry still gets an empty run so the roots stay
                // aligned with the triangle counts.
                subTrees.Add(SsTraceBvh.BuildSubTree(System.Array.Empty<double>(), 0));
                continue;
            }

            // Time only the rebuilds on a cache miss, not the lookups on a hit.
            bool hit = _byMesh.TryGetValue(mesh, out _);
            if (!hit) sw.Start();
            var entry = Get(mesh);
            if (!hit) sw.Stop();

            swCopy.Start();
            // checked throws OverflowException for ordinals outside -32768..32767; -1 becomes
            // NonCasterTag.
            scene.AppendRaw(entry.Verts, entry.TriangleCount, checked((short)ownerOrdinal),
                receives, occludes, entry.MinX, entry.MinY, entry.MinZ,
                entry.MaxX, entry.MaxY, entry.MaxZ, ghost, cutaway);
            swCopy.Stop();

            subTrees.Add(entry.SubTree);
        }

        DiagLog.Info($"[Trace.parts-split] rebuild {sw.ElapsedMilliseconds}ms, " +
                     $"scene-copy {swCopy.ElapsedMilliseconds}ms");

        // Frozen before the ground is added, so ContentDiagonal covers the parts but not the
        // ground quad.
        scene.MarkContentBounds();

        if (groundZ is { } gz)
        {
            // The ground run is appended last, so it is the final entry in both lists.
            int groundFirst = scene.TriangleCount;
            SsTraceSceneBuilder.AddGroundQuad(scene, gz);
            int groundCount = scene.TriangleCount - groundFirst;

            triCounts.Add(groundFirst);
            subTrees.Add(SsTraceBvh.BuildSubTree(GroundVerts(scene, groundFirst, groundCount), groundCount));
        }

        return (scene, SsTraceBvh.Assemble(scene, subTrees, triCounts));
    }

    // Copies the ground triangles out of the scene so they get a SubTree of their own.
    private static double[] GroundVerts(SsTraceScene scene, int start, int count)
    {
        var v = new double[count * 9];
        System.Array.Copy(scene.Vertices, start * 9, v, 0, count * 9);
        return v;
    }

    /// <summary>
    /// Flattens <paramref name="mesh"/> into 9 doubles per triangle; quads are fan split
    /// into (v0,v1,v2) and (v0,v2,v3).
    /// </summary>
    private static (double[] verts, int count) Triangulate(Mesh mesh)
    {
        var vertices = mesh.Vertices;
        var faces = mesh.Faces;

        int triangleCount = 0;
        // Counting first lets the array be allocated once. Example: 10 quads and 4 triangles give
        // 24 triangles, 216 doubles.
        for (int f = 0; f < faces.Count; f++)
            triangleCount += faces[f].IsQuad ? 2 : 1;

        var verts = new double[triangleCount * 9];
        int o = 0;
        for (int f = 0; f < faces.Count; f++)
        {
            var face = faces[f];
            // Mesh vertices are single precision; they are widened to double here.
            var p0 = vertices[face.A];
            var p1 = vertices[face.B];
            var p2 = vertices[face.C];

            verts[o++] = p0.X; verts[o++] = p0.Y; verts[o++] = p0.Z;
            verts[o++] = p1.X; verts[o++] = p1.Y; verts[o++] = p1.Z;
            verts[o++] = p2.X; verts[o++] = p2.Y; verts[o++] = p2.Z;

            // The second triangle (v0, v2, v3) keeps the quad's winding, so both halves face the
            // same way.
            if (face.IsQuad)
            {
                var p3 = vertices[face.D];
                verts[o++] = p0.X; verts[o++] = p0.Y; verts[o++] = p0.Z;
                verts[o++] = p2.X; verts[o++] = p2.Y; verts[o++] = p2.Z;
                verts[o++] = p3.X; verts[o++] = p3.Y; verts[o++] = p3.Z;
            }
        }

        return (verts, triangleCount);
    }
}
