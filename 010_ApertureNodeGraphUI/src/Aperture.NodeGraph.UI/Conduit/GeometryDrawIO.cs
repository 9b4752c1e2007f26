using System;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections;
using System.Drawing;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Geometry → conduit draw primitives. Stateless static helpers reused by per-node
/// geometry conduits. Static so the per-node conduit doesn't have to juggle a shared
/// instance or hold its own state for this layer.
/// </summary>
internal static class GeometryDrawer {
    /// <summary>
    /// Per-type wire style. Breps, surfaces and boxes draw only their edges; annotations are
    /// skipped here, and meshes with vertex colors are left to the shaded pass.
    /// </summary>
    public static void DrawWires(DisplayPipeline dp, object? value, Color color) {
        if (value is null) return;
        if (value is IList list) { foreach (var item in list) DrawWires(dp, item, color); return; }
        switch (value) {
            case Point3d p: dp.DrawPoint(p, PointStyle.Simple, 5, color); break;
            case Line ln: dp.DrawLine(ln, color, 2); break;
            case Curve c: dp.DrawCurve(c, color, 2); break;
            case Brep br: DrawBrepEdgesOnly(dp, br, color); break;
            case Mesh m: if (m.VertexColors.Count == 0) dp.DrawMeshWires(m, color); break;
            case Surface su: DrawBrepEdgesOnly(dp, su.ToBrep(), color); break;
            case Box bx: DrawBrepEdgesOnly(dp, bx.ToBrep(), color); break;
            case TextDot: case Hatch: case AnnotationBase:
                break;
            case GeometryBase gb:
                switch (gb) {
                    case Curve c: DrawWires(dp, c, color); break;
                    case Brep br: DrawWires(dp, br, color); break;
                    case Mesh m: DrawWires(dp, m, color); break;
                    case Surface su: DrawWires(dp, su, color); break;
                }
                break;
        }
    }

    public static void DrawAnnotations(DisplayPipeline dp, object? value, Color color) {
        if (value is null) return;
        // Annotations (text dots, hatches) need depth testing and writing disabled so they always
        // render on top.
        dp.PushDepthTesting(false);
        dp.PushDepthWriting(false);
        try { DrawAnnotationsInternal(dp, value, color); }
        finally { dp.PopDepthWriting(); dp.PopDepthTesting(); }
    }

    private static void DrawAnnotationsInternal(DisplayPipeline dp, object? value, Color color) {
        if (value is null) return;
        if (value is IList list) { foreach (var item in list) DrawAnnotationsInternal(dp, item, color); return; }
        switch (value) {
            case TextDot td: dp.DrawDot(td.Point, td.Text, color, Color.Black); break;
            case Hatch hc: dp.DrawHatch(hc, color, color); break;
            case AnnotationBase ab: dp.DrawAnnotation(ab, color); break;
        }
    }

    public static void DrawShaded(DisplayPipeline dp, object? value, Color color, double opacity) {
        if (value is null) return;
        if (value is IList list) { foreach (var item in list) DrawShaded(dp, item, color, opacity); return; }
        // DisplayMaterial.Transparency is inverted: 0.0 = fully opaque, 1.0 = fully
        // transparent. The downstream `Opacity` value uses the more intuitive
        // "1.0 = solid". Convert at the call site so DrawMeshShaded / DrawBrepShaded
        // get the right value.
        var transparency = 1.0 - Math.Max(0.0, Math.Min(1.0, opacity));
        var mat = new DisplayMaterial();
        mat.Diffuse = color;
        mat.Specular = Color.FromArgb(60, 60, 60);
        mat.Shine = 0.3;
        mat.Transparency = transparency;
        mat.IsTwoSided = true;
        mat.BackDiffuse = color;
        mat.BackSpecular = Color.FromArgb(60, 60, 60);
        mat.BackShine = 0.3;
        mat.BackTransparency = transparency;
        switch (value) {
            case Brep br: dp.DrawBrepShaded(br, mat); break;
            case Mesh m:
                if (m.VertexColors.Count > 0) dp.DrawMeshFalseColors(m);
                else dp.DrawMeshShaded(m, mat);
                break;
            case Surface su: dp.DrawBrepShaded(su.ToBrep(), mat); break;
            case Box bx: dp.DrawBrepShaded(bx.ToBrep(), mat); break;
            case GeometryBase gb:
                switch (gb) {
                    case Brep br: DrawShaded(dp, br, color, opacity); break;
                    case Mesh m: DrawShaded(dp, m, color, opacity); break;
                    case Surface su: DrawShaded(dp, su, color, opacity); break;
                }
                break;
        }
    }

    /// <summary>
    /// Draw a Brep's interior and naked edges without surface shading; naked edges draw heavier.
    /// </summary>
    private static void DrawBrepEdgesOnly(DisplayPipeline dp, Brep brep, Color color) {
        foreach (var e in brep.Edges) {
            if (e.Valence == EdgeAdjacency.Interior) dp.DrawCurve(e, color, 1);
            else if (e.Valence == EdgeAdjacency.Naked) dp.DrawCurve(e, color, 2);
        }
    }

    /// <summary>Return the union bounding box of every drawable item inside <paramref name="value"/>.</summary>
    public static BoundingBox GetBounds(object? value) {
        if (value is null) return BoundingBox.Empty;
        if (value is IList list) {
            var u = BoundingBox.Empty;
            foreach (var item in list) u.Union(GetBounds(item));
            return u;
        }
        switch (value) {
            case Point3d p: return new BoundingBox(p, p);
            case Line ln: return ln.BoundingBox;
            case Box bx: return bx.BoundingBox;
            case GeometryBase gb: return gb.GetBoundingBox(false);
            default: return BoundingBox.Empty;
        }
    }
}
