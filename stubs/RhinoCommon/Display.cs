// Stand-in for RhinoCommon (Rhino 8): display modes, views, display conduits and the display pipeline. Not the real
// library. Nothing is drawn: the pipeline records each draw call it is given (read back from
// doc.Views.ActiveView.DisplayPipeline.Calls after doc.Views.Redraw()), and a redraw runs the enabled conduits.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public partial class DisplayModeDescription
{
    // The modes a fresh Rhino 8 install registers.
    private static readonly string[] BuiltIn =
        ["Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced", "Monochrome"];

    private DisplayModeDescription(string englishName) => EnglishName = englishName;

    public string EnglishName { get; }

    public static DisplayModeDescription[] GetDisplayModes() => Registry.ToArray();
}

public partial class RhinoView
{
    public RhinoViewport ActiveViewport { get; } = new();

    /// <summary>The pipeline of the last redraw, holding what was drawn in it.</summary>
    public DisplayPipeline DisplayPipeline { get; private set; } = new();

    internal void Draw()
    {
        var pipeline = new DisplayPipeline { Viewport = ActiveViewport };
        DisplayConduit.DrawEnabled(pipeline);
        DisplayPipeline = pipeline;
    }
}

public partial class RhinoViewport
{
    public Point3d CameraTarget { get; private set; }

    /// <summary>Aims the camera at the box's centre; false for an invalid box.</summary>
    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid) return false;
        // Only the target moves in this stub. Rhino also moves the camera so that the whole box
        // fits in the view.
        CameraTarget = box.Min + box.Diagonal * 0.5;
        return true;
    }
}

/// <summary>Draws into every view while enabled.</summary>
public partial class DisplayConduit
{
    private static readonly List<DisplayConduit> EnabledConduits = new();

    public bool Enabled
    {
        get { lock (EnabledConduits) return EnabledConduits.Contains(this); }
        set
        {
            lock (EnabledConduits)
            {
                EnabledConduits.Remove(this);
                if (value) EnabledConduits.Add(this);
            }
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }

    /// <summary>One frame: every enabled conduit's bounds, then shaded objects, then the foreground.</summary>
    internal static void DrawEnabled(DisplayPipeline pipeline)
    {
        DisplayConduit[] conduits;
        lock (EnabledConduits) conduits = EnabledConduits.ToArray();
        // The bounds gathered here are then dropped. In Rhino they set how deep the view is
        // clipped, and Rhino also calls CalculateBoundingBoxZoomExtents for zoom extents, which
        // this stub never does.
        var bounds = new CalculateBoundingBoxEventArgs(pipeline);
        foreach (var c in conduits) c.CalculateBoundingBox(bounds);
        var e = new DrawEventArgs(pipeline);
        foreach (var c in conduits) c.PostDrawObjects(e);
        foreach (var c in conduits) c.DrawForeground(e);
    }
}

public partial class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(DisplayPipeline display) => Display = display;
    public DisplayPipeline Display { get; }
}

public class CalculateBoundingBoxEventArgs : DrawEventArgs
{
    private BoundingBox _box = BoundingBox.Empty;

    internal CalculateBoundingBoxEventArgs(DisplayPipeline display) : base(display) { }

    public BoundingBox BoundingBox => _box;

    public void IncludeBoundingBox(BoundingBox box) => _box.Union(box);
}

public enum PointStyle { Simple }

public partial class DisplayMaterial
{
    public Color Diffuse { get; set; }
    public Color Specular { get; set; }
    public double Shine { get; set; }
    public double Transparency { get; set; }
    public bool IsTwoSided { get; set; }
    public Color BackDiffuse { get; set; }
    public Color BackSpecular { get; set; }
    public double BackShine { get; set; }
    public double BackTransparency { get; set; }
}

/// <summary>One call made on a pipeline: the method's name and the arguments it was given.</summary>
public sealed record DrawCall(string Method, params object?[] Args);

public partial class DisplayPipeline
{
    private readonly List<DrawCall> _calls = new();

    /// <summary>Every draw call made on this pipeline, in order.</summary>
    public IReadOnlyList<DrawCall> Calls => _calls;

    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => _calls.Add(new(nameof(DrawPoint), point, style, radius, color));
    public void DrawLine(Line line, Color color, int thickness) => _calls.Add(new(nameof(DrawLine), line, color, thickness));
    public void DrawCurve(Curve curve, Color color, int thickness) => _calls.Add(new(nameof(DrawCurve), curve, color, thickness));
    public void DrawMeshWires(Mesh mesh, Color color) => _calls.Add(new(nameof(DrawMeshWires), mesh, color));
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => _calls.Add(new(nameof(DrawMeshShaded), mesh, material));
    public void DrawMeshFalseColors(Mesh mesh) => _calls.Add(new(nameof(DrawMeshFalseColors), mesh));
    public void DrawBrepShaded(Brep brep, DisplayMaterial material) => _calls.Add(new(nameof(DrawBrepShaded), brep, material));
    public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) => _calls.Add(new(nameof(DrawDot), worldPosition, text, dotColor, textColor));
    public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor) => _calls.Add(new(nameof(DrawHatch), hatch, hatchColor, boundaryColor));
    public void DrawAnnotation(AnnotationBase annotation, Color color) => _calls.Add(new(nameof(DrawAnnotation), annotation, color));
    public void PushDepthTesting(bool enable) => _calls.Add(new(nameof(PushDepthTesting), enable));
    public void PopDepthTesting() => _calls.Add(new(nameof(PopDepthTesting)));
    public void PushDepthWriting(bool enable) => _calls.Add(new(nameof(PushDepthWriting), enable));
    public void PopDepthWriting() => _calls.Add(new(nameof(PopDepthWriting)));
}
