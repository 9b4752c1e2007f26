// Stand-in for RhinoCommon (Rhino 8): a viewport's camera, size and frustum, and what a conduit is told about the
// view it draws in. Not the real library. The camera looks from CameraLocation at CameraTarget with a 35 mm lens
// (36 mm film width); the frustum is worked out from them at a near distance of 1 (perspective), or at the target
// distance (parallel). Draw2dRectangle is recorded like every other draw call.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public partial class RhinoViewport
{
    public Guid Id { get; } = Guid.NewGuid();
    public Size Size { get; set; } = new(1200, 800);
    public bool IsParallelProjection { get; set; }
    public Point3d CameraLocation { get; set; } = new(0, -100, 50);
    public double Camera35mmLensLength { get; set; } = 50;
    public Vector3d CameraDirection => CameraTarget - CameraLocation;

    /// <summary>Up, square to the direction, on the side of world Z.</summary>
    public Vector3d CameraUp
    {
        get
        {
            var d = CameraDirection;
            var up = Vector3d.CrossProduct(Vector3d.CrossProduct(d, Vector3d.ZAxis), d);
            return up.Unitize() ? up : Vector3d.YAxis;
        }
    }

    /// <summary>The view frustum in camera coordinates; false when the camera has no direction or the view no size.</summary>
    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
    {
        if (_frustum is { } f) { (left, right, bottom, top, nearDistance, farDistance) = f; return true; }
        var distance = CameraDirection.Length;
        nearDistance = IsParallelProjection ? Math.Max(distance * 1e-3, 1e-3) : 1;
        farDistance = Math.Max(distance * 10, nearDistance * 10);
        var halfWidth = (IsParallelProjection ? distance : nearDistance) * 18 / Camera35mmLensLength;
        var halfHeight = Size.Width > 0 ? halfWidth * Size.Height / Size.Width : 0;
        (left, right, bottom, top) = (-halfWidth, halfWidth, -halfHeight, halfHeight);
        return distance > 0 && halfHeight > 0;
    }
}

public partial class DrawEventArgs
{
    public RhinoViewport Viewport => Display.Viewport;
    public RhinoDoc? RhinoDoc => Rhino.RhinoDoc.ActiveDoc;
}

public partial class DisplayPipeline
{
    /// <summary>The viewport being drawn.</summary>
    public RhinoViewport Viewport { get; internal init; } = new();

    public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
        _calls.Add(new(nameof(Draw2dRectangle), rectangle, strokeColor, thickness, fillColor));
}
