using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Converts host RhinoCommon meshes into an <see cref="SsTraceScene"/>,
/// triangulating as it goes.
/// </summary>
public static class SsTraceSceneBuilder
{
    /// <summary>
    /// How far the implicit ground quad overshoots the combined content
    /// bounds, as a multiple of the content diagonal.
    /// </summary>
    private const double GroundMarginFactor = 4.0;

    public static SsTraceScene Build(
        IEnumerable<(Mesh Mesh, int Tag)> parts,
        double? groundZ = null)
        => Build(
            // Tuple overload: every mesh receives, occludes and is neither a
            // ghost nor a cutaway.
            parts.Select(p => (p.Mesh, p.Tag, true, true, false, false)),
            groundZ);

    /// <summary>
    /// This overload discards the per-part ranges.
    /// </summary>
    public static SsTraceScene Build(
        IEnumerable<(Mesh Mesh, int Tag, bool Receives, bool Occludes, bool Ghost, bool Cutaway)> parts,
        double? groundZ = null)
        => Build(parts, out _, groundZ);

    /// <summary>
    /// As above, but also reports where each input part's triangles landed —
    /// <paramref name="ranges"/>[i] is the contiguous
    /// <c>[First, First + Count)</c> slice of the returned scene's triangle
    /// arrays that mesh <paramref name="parts"/>[i] became. When a ground
    /// plane is requested, its range is appended last.
    /// </summary>
    public static SsTraceScene Build(
        IEnumerable<(Mesh Mesh, int Tag, bool Receives, bool Occludes, bool Ghost, bool Cutaway)> parts,
        out List<SsTraceBvh.Part> ranges,
        double? groundZ = null)
    {
        var scene = new SsTraceScene(4096);
        ranges = new List<SsTraceBvh.Part>();
        foreach (var (mesh, tag, receives, occludes, ghost, cutaway) in parts)
        {
            // The checked cast below throws OverflowException for a tag outside the short range,
            // rather than silently wrapping it into a different receiver id.
            int first = scene.TriangleCount;
            // A null part adds no geometry but still records an (empty) range,
            // so the ranges stay aligned with the input parts.
            if (mesh != null) Append(scene, mesh, checked((short)tag),
                receives, occludes, ghost, cutaway);
            ranges.Add(new SsTraceBvh.Part(first, scene.TriangleCount - first));
        }

        // Record the content bounds before the ground quad is added, so they
        // cover only the supplied meshes.
        scene.MarkContentBounds();

        if (groundZ != null)
        {
            int first = scene.TriangleCount;
            AddGroundQuad(scene, groundZ.Value);
            ranges.Add(new SsTraceBvh.Part(first, scene.TriangleCount - first));
        }
        return scene;
    }

    /// <summary>
    /// Appends one mesh's triangles to a scene, tagging each with its receiver
    /// id. Quad faces are split into two triangles.
    /// </summary>
    public static void Append(
        SsTraceScene scene,
        Mesh mesh,
        short tag,
        bool receives = true,
        bool occludes = true,
        bool ghost = false,
        bool cutaway = false)
    {
        var verts = mesh.Vertices;
        var faces = mesh.Faces;
        for (int i = 0; i < faces.Count; i++)
        {
            var f = faces[i];
            var pa = verts[f.A];
            var pb = verts[f.B];
            var pc = verts[f.C];
            scene.AddTriangle(
                pa.X, pa.Y, pa.Z,
                pb.X, pb.Y, pb.Z,
                pc.X, pc.Y, pc.Z,
                tag, receives, occludes, ghost, cutaway);

            // The quad is split along the A–C diagonal into ABC and ACD, so both triangles keep
            // the face's vertex order.
            if (f.IsQuad)
            {
                var pd = verts[f.D];
                scene.AddTriangle(
                    pa.X, pa.Y, pa.Z,
                    pc.X, pc.Y, pc.Z,
                    pd.X, pd.Y, pd.Z,
                    tag, receives, occludes, ghost, cutaway);
            }
        }
    }

    /// <summary>
    /// A large horizontal quad (two triangles) at <paramref name="z"/>,
    /// padded beyond the scene bounds by <see cref="GroundMarginFactor"/>
    /// times the scene diagonal and tagged <c>-1</c>. Does nothing for an
    /// empty scene.
    /// </summary>
    internal static void AddGroundQuad(SsTraceScene scene, double z)
    {
        // With no triangles there are no bounds to size the ground from. The ground range recorded
        // by Build then has a Count of zero.
        if (scene.TriangleCount == 0) return;

        // For example, with a Diagonal of 10 the pad is 40, so an X extent of 0..10 becomes
        // -40..50.
        double pad = GroundMarginFactor * scene.Diagonal;
        double x0 = scene.MinX - pad, x1 = scene.MaxX + pad;
        double y0 = scene.MinY - pad, y1 = scene.MaxY + pad;

        // Both triangles share the (x0,y0)–(x1,y1) diagonal and wind counter-clockwise seen from
        // +Z. Tag -1 marks the ground as a receiver and occluder, never a ghost or cutaway.
        scene.AddTriangle(x0, y0, z, x1, y0, z, x1, y1, z, -1, true, true, false, false);
        scene.AddTriangle(x0, y0, z, x1, y1, z, x0, y1, z, -1, true, true, false, false);
    }
}
