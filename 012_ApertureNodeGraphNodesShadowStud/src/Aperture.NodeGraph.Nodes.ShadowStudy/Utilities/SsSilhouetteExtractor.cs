using System.Collections.Generic;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsSilhouetteExtractor
{
    /// <summary>
    /// This is in dot-product units. With unit vectors, |n · sun| ≤ 0.005 is within about 0.29° of
    /// perpendicular to the sun. If sunDir is not unit length, the band scales with it.
    /// </summary>
    private const double GrazingEps = 0.005;
    /// <summary>
    /// cos 15° ≈ 0.9659, so normals more than about 15° apart mark a crease.
    /// </summary>
    private const double CreaseCosMax = 0.966;

    /// <summary>
    /// Extract silhouette polylines from a closed mesh.
    /// </summary>
    public static List<Polyline> Extract(Mesh mesh, Vector3d sunDir)
    {
        // Normals already present with a matching count are used as they are. Only a count
        // mismatch triggers a recompute.
        if (mesh.FaceNormals.Count != mesh.Faces.Count)
            mesh.FaceNormals.ComputeFaceNormals();

        // The face map is discarded; only the edge set feeds the walk.
        var (silEdges, _) = CollectSilhouetteEdgesWithFaces(mesh, sunDir);
        return WalkLoops(mesh, silEdges);
    }

    /// <summary>
    /// Variant of <see cref="Extract"/> that also returns the set
    /// of caster face indices contributing to each walked chain. Means the
    /// HLR pipeline can compute a per-chain projected area directly from the
    /// chain's own caster faces (no AABB-of-chain approximation), so the
    /// receiver-carrier sizing stops over-
    /// providing on irregular casters.
    /// <para>
    /// The face contribution per chain is the set of caster faces whose edges
    /// belong to that chain — for simple closed silhouettes, that's exactly
    /// the chain's enclosing faces; for chains with branch points (e.g. shared
    /// vertices between two components walked as a single loop), the
    /// contributed faces are a superset that may cover the chain's bbox and
    /// then some. The HLR post-condition + V50 cap still bound the carrier
    /// downstream.
    /// </para>
    /// </summary>
    public static List<(Polyline Loop, HashSet<int> SourceFaces)> ExtractWithSources(
        Mesh mesh, Vector3d sunDir)
    {
        if (mesh.FaceNormals.Count != mesh.Faces.Count)
            mesh.FaceNormals.ComputeFaceNormals();

        var (silEdges, edgeToFaces) = CollectSilhouetteEdgesWithFaces(mesh, sunDir);
        return WalkLoopsWithSources(mesh, silEdges, edgeToFaces);
    }

    /// <summary>
    /// 4-class face classifier + open-mesh emission + crease handling.
    /// <para>
    /// Each face is classified once into one of:
    /// </para>
    /// <list type="bullet">
    /// <item>LIT — <c>n · sun &lt; -GrazingEps</c></item>
    /// <item>SHADOW — <c>n · sun &gt; +GrazingEps</c></item>
    /// <item>GRAZING — <c>|n · sun| ≤ GrazingEps</c></item>
    /// <item>BOUNDARY — face has only ONE connected edge (open mesh rim)</item>
    /// </list>
    /// <para>
    /// For 2-face edges, emits when:
    /// </para>
    /// <list type="bullet">
    /// <item>LIT ↔ SHADOW (the classic silhouette transition), OR</item>
    /// <item>(GRAZING on exactly one side) AND (LIT on the other side)
    ///       AND (faces meet at a CREASE — angle &gt; 15°). This fires the
    ///       creased-edge emission for boxes/drapes/stepped facades so each
    ///       ground edge becomes a line at low-sun.</item>
    /// </list>
    /// <para>
    /// For 1-face (boundary) edges: any boundary edge whose adjacent face is
    /// LIT or GRAZING emits — these are open-mesh rim edges that previously
    /// dropped the silhouette on Breps with exposed edges (the "open-mesh
    /// silhouette drop".)
    /// </para>
    /// </summary>
    private static (HashSet<int>, Dictionary<int, int[]>) CollectSilhouetteEdgesWithFaces(
        Mesh mesh, Vector3d sunDir)
    {
        var edges = mesh.TopologyEdges;
        var silEdges = new HashSet<int>();
        var edgeToFaces = new Dictionary<int, int[]>();

        for (int i = 0; i < edges.Count; i++)
        {
            // On a non-manifold edge, faces past the first two are ignored.
            var connectedFaces = edges.GetConnectedFaces(i);

            // Open-mesh rim: only one adjacent face. It's silhouette if that
            // face is not SHADOW (i.e. LIT or GRAZING) — the missing partner
            // is conceptually a SHADOW face beyond the rim.
            if (connectedFaces.Length == 1)
            {
                if (LightSide(mesh, connectedFaces[0], sunDir) >= 0)
                {
                    silEdges.Add(i);
                    edgeToFaces[i] = connectedFaces;
                }
                continue;
            }

            int faceA = connectedFaces[0];
            int faceB = connectedFaces[1];
            int sideA = LightSide(mesh, faceA, sunDir);
            int sideB = LightSide(mesh, faceB, sunDir);

            // Classic LIT↔SHADOW transition.
            bool classic = (sideA == 1 && sideB == -1) || (sideA == -1 && sideB == 1);

            // Creased-edge transition: exactly one side is GRAZING (so the
            // edge is on the sun/shadow boundary of one face), the other is
            // LIT, AND the dihedral between the two
            // faces is non-trivial (CREASE). This catches box bottom edges
            // seen from low-sun, eave top edges, etc. Without this branch
            // those edges never triggered LIT↔SHADOW because the side without
            // the GRAZING flag was always LIT.
            bool oneGrazing = (sideA == 0) ^ (sideB == 0);
            // With exactly one side GRAZING, this test requires the other side to be LIT, so a
            // GRAZING–SHADOW pair never emits.
            bool hasLitOrGrazing = (sideA == 1 || sideB == 1);
            // IsCrease is evaluated only after the cheaper side tests pass.
            bool creased = oneGrazing && hasLitOrGrazing && IsCrease(mesh, faceA, faceB);

            if (classic || creased)
            {
                silEdges.Add(i);
                // Both faces are recorded, so a chain's face set also contains faces on the shadow
                // side.
                edgeToFaces[i] = connectedFaces;
            }
        }

        return (silEdges, edgeToFaces);
    }

    /// <summary>
    /// Classify a face relative to the sun direction.
    /// <para>
    /// Returns:
    /// </para>
    /// <list type="bullet">
    /// <item>+1 — LIT (<c>n · sun &lt; -GrazingEps</c>, face normal opposed to sun travel)</item>
    /// <item>-1 — SHADOW (<c>n · sun &gt; +GrazingEps</c>, face normal aligned with sun travel)</item>
    /// <item> 0 — GRAZING (<c>|n · sun| ≤ GrazingEps</c>)</item>
    /// </list>
    /// <para>BOUNDARY classification is implicit at the caller — it's
    /// detected by <c>connectedFaces.Length == 1</c>.</para>
    /// </summary>
    private static int LightSide(Mesh mesh, int faceIndex, Vector3d sunDir)
    {
        // sunDir is the direction the light travels, so a normal pointing back toward the sun
        // gives a negative dot. For example, n = (0,0,1) and sun = (0,0,-1) give dot -1, which is
        // LIT.
        Vector3d n = (Vector3d)mesh.FaceNormals[faceIndex];
        double dot = n.X * sunDir.X + n.Y * sunDir.Y + n.Z * sunDir.Z;
        if (dot < -GrazingEps) return 1;
        if (dot > GrazingEps) return -1;
        return 0;
    }

    /// <summary>
    /// Detect a "crease" between two adjacent faces — a fold angle big enough
    /// that the silhouette should be drawn there even when one side is grazing.
    /// <para>
    /// Uses the cosine of the angle between the two face normals: a cos below
    /// <see cref="CreaseCosMax"/> (≈0.966 ≈ 15°) marks the edge as a crease.
    /// Smooth surfaces tessellated as quad strips typically stay below this
    /// threshold; intentional creases (stepped facades, faceted roofs) exceed
    /// it.
    /// </para>
    /// </summary>
    private static bool IsCrease(Mesh mesh, int faceA, int faceB)
    {
        Vector3d nA = (Vector3d)mesh.FaceNormals[faceA];
        Vector3d nB = (Vector3d)mesh.FaceNormals[faceB];
        // For unit normals this is the cosine of the angle between them.
        double cos = nA.X * nB.X + nA.Y * nB.Y + nA.Z * nB.Z;
        return cos < CreaseCosMax;
    }

    private static bool IsLit(Mesh mesh, int faceIndex, Vector3d sunDir)
    {
        Vector3d normal = (Vector3d)mesh.FaceNormals[faceIndex];
        double dot = normal.X * sunDir.X + normal.Y * sunDir.Y + normal.Z * sunDir.Z;
        return dot < 0;
    }
    /// <summary>
    /// Variant of <see cref="WalkLoops"/> that also returns the set of caster
    /// face indices adjacent to each walked chain. The face set is the union
    /// of every silhouette edge walked within a chain — for a closed silhouette
    /// loop bounding a connected region of the caster, that's typically the
    /// faces that enclose the silhouette boundary, which downstream callers
    /// can use to compute a per-chain world AABB by reducing over only those
    /// faces' vertex coordinates rather than the whole caster mesh.
    /// </summary>
    private static List<(Polyline Loop, HashSet<int> SourceFaces)> WalkLoopsWithSources(
        Mesh mesh,
        HashSet<int> edgeIndices,
        Dictionary<int, int[]> edgeToFaces)
    {
        var edges = mesh.TopologyEdges;
        // Each silhouette edge is entered at both endpoints, keyed by topology vertex index.
        var adjList = new Dictionary<int, List<(int neighbor, int edgeIdx)>>();

        foreach (var edgeIdx in edgeIndices)
        {
            var verts = edges.GetTopologyVertices(edgeIdx);
            int v1 = verts.I;
            int v2 = verts.J;

            if (!adjList.TryGetValue(v1, out var list1))
                adjList[v1] = list1 = new List<(int, int)>();
            if (!adjList.TryGetValue(v2, out var list2))
                adjList[v2] = list2 = new List<(int, int)>();

            list1.Add((v2, edgeIdx));
            list2.Add((v1, edgeIdx));
        }

        var visited = new HashSet<int>();
        var result = new List<(Polyline, HashSet<int>)>();

        // Degree-1 vertices come first so open chains start at a free end; starting midway would
        // split one chain into two polylines. Closed loops then start from whichever of their
        // vertices comes first.
        var endpoints = new List<int>();
        foreach (var kvp in adjList)
            if (kvp.Value.Count == 1) endpoints.Add(kvp.Key);
        foreach (var kvp in adjList)
            if (kvp.Value.Count != 1) endpoints.Add(kvp.Key);

        var vertices = mesh.TopologyVertices;

        foreach (int startKey in endpoints)
        {
            if (!adjList.TryGetValue(startKey, out var neighbors)) continue;

            int nextNode = -1;
            int startEdge = -1;
            foreach (var (nbr, eIdx) in neighbors)
            {
                if (!visited.Contains(eIdx))
                {
                    nextNode = nbr;
                    startEdge = eIdx;
                    break;
                }
            }

            // Every edge at this vertex has already been walked.
            if (nextNode == -1) continue;

            var pts = new List<Point3d>();
            var faceSet = new HashSet<int>();
            int currentKey = startKey;
            int currentNext = nextNode;
            int currentEdge = startEdge;

            pts.Add(vertices[currentKey]);

            while (currentNext != -1)
            {
                // Marking each edge as it is walked keeps every edge in at most one polyline.
                visited.Add(currentEdge);
                pts.Add(vertices[currentNext]);
                // Adds both faces of the edge just walked, or the single rim face.
                if (edgeToFaces.TryGetValue(currentEdge, out var adjFaces))
                    foreach (var f in adjFaces) faceSet.Add(f);

                int prevKey = currentKey;
                currentKey = currentNext;
                currentNext = -1;
                currentEdge = -1;

                if (!adjList.TryGetValue(currentKey, out var nextNeighbors)) break;

                foreach (var (nbr, eIdx) in nextNeighbors)
                {
                    // At a branch vertex, the first unwalked edge in insertion order wins, and
                    // later start vertices pick up the others. The prevKey test also refuses a
                    // second edge leading straight back to the vertex just left.
                    if (!visited.Contains(eIdx) && nbr != prevKey)
                    {
                        currentNext = nbr;
                        currentEdge = eIdx;
                        break;
                    }
                }

                // Back at the start, the first point is repeated as the last, giving a closed
                // polyline.
                if (currentKey == startKey) break;
            }

            if (pts.Count < 2) continue;

            result.Add((new Polyline(pts), faceSet));
        }

        return result;
    }
    /// <summary>
    /// Same walk as WalkLoopsWithSources, without collecting faces.
    /// </summary>
    private static List<Polyline> WalkLoops(Mesh mesh, HashSet<int> edgeIndices)
    {
        var edges = mesh.TopologyEdges;
        var adjList = new Dictionary<int, List<(int neighbor, int edgeIdx)>>();

        foreach (var edgeIdx in edgeIndices)
        {
            var verts = edges.GetTopologyVertices(edgeIdx);
            int v1 = verts.I;
            int v2 = verts.J;

            if (!adjList.TryGetValue(v1, out var list1))
                adjList[v1] = list1 = new List<(int, int)>();
            if (!adjList.TryGetValue(v2, out var list2))
                adjList[v2] = list2 = new List<(int, int)>();

            list1.Add((v2, edgeIdx));
            list2.Add((v1, edgeIdx));
        }

        var visited = new HashSet<int>();
        var result = new List<Polyline>();

        var endpoints = new List<int>();

        foreach (var kvp in adjList)
        {
            if (kvp.Value.Count == 1)
            {
                endpoints.Add(kvp.Key);
            }
        }

        foreach (var kvp in adjList)
        {
            if (kvp.Value.Count != 1)
            {
                endpoints.Add(kvp.Key);
            }
        }

        var vertices = mesh.TopologyVertices;

        foreach (int startKey in endpoints)
        {
            if (!adjList.TryGetValue(startKey, out var neighbors)) continue;

            int nextNode = -1;
            int startEdge = -1;
            foreach (var (nbr, eIdx) in neighbors)
            {
                if (!visited.Contains(eIdx))
                {
                    nextNode = nbr;
                    startEdge = eIdx;
                    break;
                }
            }

            if (nextNode == -1) continue;

            var pts = new List<Point3d>();
            int currentKey = startKey;
            int currentNext = nextNode;
            int currentEdge = startEdge;

            pts.Add(vertices[currentKey]);

            while (currentNext != -1)
            {
                visited.Add(currentEdge);
                pts.Add(vertices[currentNext]);

                int prevKey = currentKey;
                currentKey = currentNext;
                currentNext = -1;
                currentEdge = -1;

                if (!adjList.TryGetValue(currentKey, out var nextNeighbors)) break;

                foreach (var (nbr, eIdx) in nextNeighbors)
                {
                    if (!visited.Contains(eIdx) && nbr != prevKey)
                    {
                        currentNext = nbr;
                        currentEdge = eIdx;
                        break;
                    }
                }

                if (currentKey == startKey) break;
            }

            if (pts.Count < 2) continue;

            result.Add(new Polyline(pts));
        }

        return result;
    }
}
