// Stand-in for RhinoCommon (Rhino 8): the display members the shadow previews use. Not the real library. Nothing is
// drawn; the pipeline records each call. A frame here has no per-object pass, so PreDrawObject is never raised.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public partial class DisplayConduit
{
    protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
}

public class DrawObjectEventArgs : DrawEventArgs
{
    internal DrawObjectEventArgs(DisplayPipeline display, RhinoObject rhinoObject) : base(display) => RhinoObject = rhinoObject;
    public RhinoObject RhinoObject { get; }
    public bool DrawObject { get; set; } = true;
}

public enum ZBiasMode { Normal = 0, TowardsCamera = 1, AwayFromCamera = 2 }

public partial class DisplayPipeline
{
    private readonly Stack<Transform> _modelTransforms = new();

    public double DpiScale => 1.0;
    public Size FrameSize => Viewport.Size;
    public ZBiasMode ZBiasMode { get; set; }

    /// <summary>The model transform the draw calls are under (identity when none is pushed).</summary>
    public Transform ModelTransform => _modelTransforms.Count > 0 ? _modelTransforms.Peek() : Transform.Identity;

    public void PushModelTransform(Transform xform) { _modelTransforms.Push(ModelTransform * xform); _calls.Add(new(nameof(PushModelTransform), xform)); }
    public void PopModelTransform() { if (_modelTransforms.Count > 0) _modelTransforms.Pop(); _calls.Add(new(nameof(PopModelTransform))); }

    public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) =>
        _calls.Add(new(nameof(DrawPolyline), polyline, color, thickness));
    public void DrawPatternedPolyline(IEnumerable<Point3d> points, Color color, int pattern, int thickness, bool close) =>
        _calls.Add(new(nameof(DrawPatternedPolyline), points, color, pattern, thickness, close));
    public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) => _calls.Add(new(nameof(DrawLines), lines, color, thickness));
    public void DrawArrow(Line line, Color color) => _calls.Add(new(nameof(DrawArrow), line, color));
    public void DrawBitmap(DisplayBitmap bitmap, int left, int top) => _calls.Add(new(nameof(DrawBitmap), bitmap, left, top));
    public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) =>
        _calls.Add(new(nameof(Draw2dText), text, color, worldPosition, middleJustified, height));
}

public partial class RhinoViewport
{
    /// <summary>The camera frame: X to the right, Y up, Z backwards (away from where it looks).</summary>
    public Vector3d CameraX => Vector3d.CrossProduct(CameraY, CameraZ);
    public Vector3d CameraY => CameraUp;
    public Vector3d CameraZ { get { var z = -CameraDirection; z.Unitize(); return z; } }

    /// <summary>The world line under a client pixel (from the top left), from the near to the far plane.</summary>
    public Line ClientToWorld(Point2d clientPoint)
    {
        if (!GetFrustum(out var l, out var r, out var b, out var t, out var near, out var far))
            throw new InvalidOperationException("The viewport has no frustum.");
        double s = l + (r - l) * clientPoint.X / Size.Width, u = t - (t - b) * clientPoint.Y / Size.Height;
        var onNear = CameraLocation + CameraX * s + CameraY * u - CameraZ * near;
        return IsParallelProjection
            ? new Line(onNear, onNear - CameraZ * (far - near))
            : new Line(onNear, CameraLocation + (onNear - CameraLocation) * (far / near));
    }

    /// <summary>Pixels per world unit at the point; false when the point is not in front of the camera.</summary>
    public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
    {
        pixelsPerUnit = 0;
        if (!GetFrustum(out var l, out var r, out _, out _, out var near, out _)) return false;
        double depth = (CameraLocation - pointInFrustum) * CameraZ;
        if (!IsParallelProjection && depth <= 0) return false;
        pixelsPerUnit = Size.Width / (r - l) * (IsParallelProjection ? 1 : near / depth);
        return true;
    }
}

/// <summary>A bitmap made ready for drawing; here it keeps the image it was made from.</summary>
public class DisplayBitmap : IDisposable
{
    public DisplayBitmap(Bitmap bitmap) => Bitmap = bitmap;
    public Bitmap Bitmap { get; }
    public Size Size => Bitmap.Size;
    public static DisplayBitmap Load(string path)
    {
        using var file = new Bitmap(path);
        return new DisplayBitmap(new Bitmap(file));
    }
    public void Dispose() { }
}
