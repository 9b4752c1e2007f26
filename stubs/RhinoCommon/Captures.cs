// Stand-in for RhinoCommon (Rhino 8): what the captures touch around the view: letting pending UI work through, the
// document's name, ground plane and redraw switch, the current layer, a display mode's cast-shadows setting with its
// export, a viewport's projection set from a ViewportInfo (kept as an explicit frustum, pushed and popped), and mesh
// lists as arrays. Not the real library. An exported mode file holds only the mode's id and name (what ImportFromFile
// reads back).
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino
{
    public static partial class RhinoApp
    {
        /// <summary>On the UI thread, runs the work waiting for it, as Rhino lets pending messages through; elsewhere
        /// returns at once.</summary>
        public static void Wait()
        {
            if (InvokeRequired) return;
            while (Queue.TryDequeue(out var work))
            {
                try { Run(work.Method, work.Args); }
                catch (Exception ex) { WriteLine(ex.ToString()); }
            }
        }
    }

    public sealed partial class RhinoDoc
    {
        /// <summary>The file name of the document ("" until it has a path).</summary>
        public string Name => System.IO.Path.GetFileName(Path);

        public Render.GroundPlane GroundPlane { get; } = new();
    }
}

namespace Rhino.Render
{
    public sealed class GroundPlane
    {
        public bool Enabled { get; set; }
        public bool ShadowOnly { get; set; }
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A viewport's projection, here its frustum in camera coordinates.</summary>
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport viewport)
        {
            viewport.GetFrustum(out var l, out var r, out var b, out var t, out var n, out var f);
            Frustum = (l, r, b, t, n, f);
        }

        internal (double Left, double Right, double Bottom, double Top, double Near, double Far) Frustum { get; private set; }

        public double FrustumLeft => Frustum.Left;
        public double FrustumRight => Frustum.Right;

        public bool UnlockFrustumSymmetry() => true;

        /// <summary>False (and unchanged) unless left &lt; right, bottom &lt; top and 0 &lt; near &lt; far.</summary>
        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            if (!(left < right && bottom < top && 0 < nearDistance && nearDistance < farDistance)) return false;
            Frustum = (left, right, bottom, top, nearDistance, farDistance);
            return true;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed partial class ViewTable
    {
        public bool RedrawEnabled { get; set; } = true;
    }

    public sealed partial class LayerTable
    {
        public int CurrentLayerIndex { get; set; }
    }
}

namespace Rhino.Display
{
    public partial class RhinoViewport
    {
        private (double, double, double, double, double, double)? _frustum;
        private readonly Stack<(double, double, double, double, double, double)?> _projections = new();

        public bool SetViewProjection(DocObjects.ViewportInfo projection, bool updateTargetLocation)
        {
            _frustum = projection.Frustum;
            return true;
        }

        public void PushViewProjection() => _projections.Push(_frustum);

        public bool PopViewProjection()
        {
            if (!_projections.TryPop(out var f)) return false;
            _frustum = f;
            return true;
        }
    }

    public partial class DisplayModeDescription
    {
        public DisplayPipelineAttributes DisplayAttributes { get; } = new();

        /// <summary>Keeps the mode's changed settings; false when the mode is not in the list.</summary>
        public static bool UpdateDisplayMode(DisplayModeDescription displayMode) => GetDisplayMode(displayMode.Id) is not null;

        public static bool ExportToFile(DisplayModeDescription displayMode, string filename)
        {
            File.WriteAllText(filename, $"[DisplayMode\\{displayMode.Id}]\nName={displayMode.EnglishName}\n");
            return true;
        }
    }

    public class DisplayPipelineAttributes
    {
        public bool CastShadows { get; set; } = true;
    }
}

namespace Rhino.Geometry
{
    public partial class MeshVertexList
    {
        public Point3f[] ToPoint3fArray() => ToArray();
    }

    public partial class MeshFaceList
    {
        /// <summary>A, B, C, D per face; with <paramref name="asTriangles"/>, three per triangle (a quad as two).</summary>
        public int[] ToIntArray(bool asTriangles) => this.SelectMany(f => !asTriangles ? new[] { f.A, f.B, f.C, f.D }
            : f.IsQuad ? new[] { f.A, f.B, f.C, f.A, f.C, f.D } : new[] { f.A, f.B, f.C }).ToArray();
    }
}
