using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Loader;
using Rhino.Display;
using Rhino.Geometry;
using Aperture.NodeGraph.Core;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Draws the shadow silhouette outlines as model-space polylines in each
    /// layer's color and weight, pushed toward the camera by a small depth
    /// bias. A loop is skipped when its representative plane does not face
    /// the viewport; without a plane, the loop's own normal decides.
    /// </summary>
    internal sealed class SsShadowSilhouetteConduit : DisplayConduit
    {
        public static readonly SsShadowSilhouetteConduit Instance = new SsShadowSilhouetteConduit();

        /// <summary>
        /// Generation token. A conduit from a stale generation disables and
        /// clears itself on its next draw.
        /// </summary>
        private static readonly object _generation =
            SsConduitGeneration.Claim("SsShadowSilhouetteConduit");

        static SsShadowSilhouetteConduit()
        {
            Instance.Enabled = true;
            NodeConduitRegistry.RegisterTeardown(Instance.Clear);
            // When the assembly's load context unloads, the conduit is handed
            // back disabled and cleared.
            var alc = AssemblyLoadContext.GetLoadContext(typeof(SsShadowSilhouetteConduit).Assembly);
            if (alc != null) alc.Unloading += _ =>
            {
                try { Instance.Enabled = false; } catch { }
                Instance.Clear();
            };
        }
        // Publishes all layers at once under the lock. Entries without loops or
        // with a non-positive weight are dropped. A null Planes array means each
        // loop falls back to its own facing test.
        public void Set(IEnumerable<(IReadOnlyList<Polyline> Loops, Color Color, int Weight, (Vector3d Dir, Point3d Pt)[]? Planes)> entries)
        {
            var layers = new List<LayerStroke>();
            foreach (var (loops, color, weight, planes) in entries)
            {
                if (loops == null || loops.Count == 0 || weight <= 0) continue;
                layers.Add(new LayerStroke(loops, color, weight, planes));
            }

            lock (_lock) { _layers = layers; }

            try { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
        }

        public void Clear()
        {
            lock (_lock) { _layers = new List<LayerStroke>(); }

            try { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
        }

        protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
        {
            List<LayerStroke> snap;
            lock (_lock) { snap = _layers; }
            foreach (var stroke in snap)
                foreach (var loop in stroke.Loops)
                    if (loop.Count > 0) e.IncludeBoundingBox(loop.BoundingBox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            SsDrawLedger.Seen("silhouette");
            if (SsDrawLedger.IsMuted("silhouette")) return;
            if (!SsConduitGeneration.IsCurrent("SsShadowSilhouetteConduit", _generation))
            {
                Enabled = false;
                Clear();
                return;
            }

            // The live raster conduit draws the shadow instead.
            if (SsLiveRasterConduit.OwnsTheShadow) return;

            List<LayerStroke> snap;
            lock (_lock) { snap = _layers; }
            if (snap.Count == 0) return;
            SsDrawLedger.Drew("silhouette", snap.Count);

            var vp = e.Display.Viewport;
            Vector3d cameraDir = e.Viewport.CameraDirection;

            var biased = SsOverlayDepthBias.TryGetTransform(e.Display.Viewport, 0.004, out var viewBias);
            if (biased) e.Display.PushModelTransform(viewBias);
            e.Display.PushDepthTesting(true);
            e.Display.PushDepthWriting(false);
            try
            {
                foreach (var st in snap)
                {
                    var w = System.Math.Max(1, st.Weight);
                    for (int li = 0; li < st.Loops.Count; li++)
                    {
                        var pl = st.Loops[li];
                        if (pl.Count <= 1) continue;
                        // Per-loop representative plane decides facing; with no
                        // plane for this loop, the loop's own normal does.
                        var planeE = li < (st.Planes?.Length ?? 0)
                            ? st.Planes![li] : default;
                        if (!planeE.Dir.IsZero
                            ? !SsOverlayFacing.IsFacing(planeE.Dir, planeE.Pt, vp)
                            : !IsLoopFacingCamera(pl, cameraDir)) continue;
                        e.Display.DrawPolyline(pl, st.Color, w);
                    }
                }
            }
            finally
            {
                e.Display.PopDepthWriting();
                e.Display.PopDepthTesting();
                if (biased) e.Display.PopModelTransform();
            }
        }

        // A polyline ring faces the camera when the cosine between its Newell
        // normal and CameraDirection is at least this value.
        private const double FacingThreshold = 0.17;

        private static bool IsLoopFacingCamera(Polyline pl, Vector3d cameraDir)
        {
            // Newell's formula.
            double nx = 0, ny = 0, nz = 0;
            int n = pl.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var p = pl[i]; var q = pl[j];
                nx += (p.Y - q.Y) * (p.Z + q.Z);
                ny += (p.Z - q.Z) * (p.X + q.X);
                nz += (p.X - q.X) * (p.Y + q.Y);
            }
            var len = System.Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len <= 1e-12) return true; // degenerate
            var camLen = cameraDir.Length;
            if (camLen <= 0) return true;
            return (System.Math.Abs(nx * cameraDir.X + ny * cameraDir.Y + nz * cameraDir.Z)
                    / (len * camLen)) >= FacingThreshold;
        }

        private readonly object _lock = new object();
        private List<LayerStroke> _layers = new List<LayerStroke>();

        // Planes holds one representative plane per loop; a missing entry
        // leaves that loop to its own facing test.
        private readonly record struct LayerStroke(
            IReadOnlyList<Polyline> Loops, Color Color,
            int Weight, (Vector3d Dir, Point3d Pt)[]? Planes);
    }
}
