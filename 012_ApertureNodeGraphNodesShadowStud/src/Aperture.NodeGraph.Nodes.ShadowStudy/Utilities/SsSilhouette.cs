using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Utilities for extracting and processing shadow silhouettes.
/// </summary>
public static class SsSilhouette
{
    /// <summary>
    /// Lit faces are those whose normal points against sunDirection. Each returned curve joins the
    /// edges where a lit face meets an unlit one.
    /// </summary>
    public static Rhino.Geometry.Curve[] ExtractSilhouette(
        Rhino.Geometry.Mesh mesh, Rhino.Geometry.Vector3d sunDirection, double tolerance = 0.01)
    {
        if (mesh == null || !mesh.IsValid)
            return Array.Empty<Rhino.Geometry.Curve>();

        // Normals are recomputed on every call, so the input mesh's face normals are overwritten.
        mesh.FaceNormals.ComputeFaceNormals();
        var edges = mesh.TopologyEdges;
        int fc = mesh.Faces.Count;
        var isLit = new bool[fc];
        for (int i = 0; i < fc; i++)
        {
            var n = mesh.FaceNormals[i];
            // A dot product of exactly zero counts as unlit; there is no grazing band here.
            isLit[i] = Rhino.Geometry.Vector3d.Multiply(n, sunDirection) < 0;
        }

        var lines = new List<Rhino.Geometry.LineCurve>();
        for (int ei = 0; ei < edges.Count; ei++)
        {
            int[] faces = edges.GetConnectedFaces(ei);
            // Only edges with exactly two faces can emit, so open rims and non-manifold edges
            // never reach the result.
            if (faces.Length == 2 && isLit[faces[0]] != isLit[faces[1]])
            {
                var line = edges.EdgeLine(ei);
                lines.Add(new Rhino.Geometry.LineCurve(line));
            }
        }

        if (lines.Count == 0)
            return Array.Empty<Rhino.Geometry.Curve>();

        // Segments whose ends lie within tolerance are joined into polylines; the rest stay
        // separate curves.
        var joined = Rhino.Geometry.Curve.JoinCurves(lines, tolerance);
        return joined ?? Array.Empty<Rhino.Geometry.Curve>();
    }

    /// <summary>
    /// Tessellates any Rhino geometry into a <see cref="Rhino.Geometry.Mesh"/> using
    /// adaptive per-object quality (see <see cref="SsCasterMeshParams"/>).
    /// Brep, Extrusion, Surface, and SubD inputs get tessellated at the same
    /// density — the raw ray caster needs a mesh, not an analytic surface,
    /// so giving curved non-Brep geometry a coarse mesh produces caster-faceting
    /// shadows even when the visible geometry tessellates finely.
    /// Mesh inputs pass through unchanged (still duplicated if document-controlled).
    /// Returns <c>null</c> for inputs that can't be meshed.
    /// </summary>
    public static Rhino.Geometry.Mesh? ToMesh(
        Rhino.Geometry.GeometryBase? geometry, double maxEdgeLength = 0.0)
    {
        if (geometry is Rhino.Geometry.Mesh mesh)
        {
            // A mesh that is not document-controlled is returned as the same instance, so changes
            // the caller makes reach the input.
            if (!mesh.IsDocumentControlled) return mesh;
            return (Rhino.Geometry.Mesh)mesh.Duplicate();
        }

        var mp = SsCasterMeshParams.For(geometry);
        // Zero or a negative value keeps the per-object edge length.
        if (maxEdgeLength > 0) mp.MaximumEdgeLength = maxEdgeLength;

        // Brep keeps its own face-level CreateFromBrep, which is denser and
        // preserves face boundaries better than going through ToBrep.
        if (geometry is Rhino.Geometry.Brep brepIn)
        {
            var b = brepIn.IsDocumentControlled ? brepIn.DuplicateBrep() : brepIn;
            var meshes = Rhino.Geometry.Mesh.CreateFromBrep(b, mp);
            if (meshes is null || meshes.Length == 0) return null;
            // Per-face meshes are merged into one; Compact then drops entries left unreferenced.
            var combined = new Rhino.Geometry.Mesh();
            foreach (var m in meshes) combined.Append(m);
            combined.Compact();
            return combined;
        }

        if (geometry is Rhino.Geometry.Surface surface)
        {
            var brepOfSurface = surface.ToBrep();
            return brepOfSurface is null ? null : ToMesh(brepOfSurface, maxEdgeLength);
        }

        if (geometry is Rhino.Geometry.Extrusion ext)
        {
            var brepOfExt = ext.ToBrep();
            return brepOfExt is null ? null : ToMesh(brepOfExt, maxEdgeLength);
        }

        if (geometry is Rhino.Geometry.SubD subD)
        {
            var sub = subD.IsDocumentControlled
                ? (Rhino.Geometry.SubD)subD.Duplicate()
                : subD;
            var brepOfSubD = sub.ToBrep(Rhino.Geometry.SubDToBrepOptions.Default);
            return brepOfSubD is null ? null : ToMesh(brepOfSubD, maxEdgeLength);
        }

        // Curves, points and any other type yield null.
        return null;
    }
}
