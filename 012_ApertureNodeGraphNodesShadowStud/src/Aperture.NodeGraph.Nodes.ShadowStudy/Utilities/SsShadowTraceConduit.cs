using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Loader;
using System.Text;
using Rhino.Display;
using Rhino.Geometry;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Diagnostics;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Draws a shadow trace's four layers — receiver-plane outlines,
    /// silhouettes, shadow rings and sun rays — as a display conduit.
    /// <see cref="Set"/> replaces the published buffers and redraws;
    /// <see cref="Clear"/> empties them.
    /// </summary>
    internal sealed class SsShadowTraceConduit : DisplayConduit
    {
        /// <summary>
        /// Process-wide singleton. Its Clear is registered as a teardown and
        /// also runs when the assembly's load context unloads.
        /// </summary>
        public static readonly SsShadowTraceConduit Instance;

        private readonly object _lock = new object();

        private List<Polyline> _planeOutlines = new List<Polyline>();
        private List<Polyline> _shadowRings = new List<Polyline>();
        private List<Polyline> _silhouettes = new List<Polyline>();
        private List<Line> _sunRays = new List<Line>();

        // Trace-layer draw colors.
        private static readonly Color PlaneColor = Color.FromArgb(0, 200, 255);
        private static readonly Color RingColor = Color.FromArgb(255, 40, 40);
        private static readonly Color SilColor = Color.FromArgb(255, 215, 0);
        private static readonly Color SunColor = Color.FromArgb(255, 255, 255);

        static SsShadowTraceConduit()
        {
            Instance = new SsShadowTraceConduit();
            Instance.Enabled = true;

            NodeConduitRegistry.RegisterTeardown(Instance.Clear);

            var alc = AssemblyLoadContext.GetLoadContext(typeof(SsShadowTraceConduit).Assembly);
            if (alc != null) alc.Unloading += _ =>
            {
                try { Instance.Enabled = false; } catch { }
                Instance.Clear();
            };
        }

        /// <summary>
        /// Replace the published buffers atomically under the conduit's own
        /// lock, then request a viewport redraw.
        /// </summary>
        public void Set(
            IReadOnlyList<Polyline> planeOutlines,
            IReadOnlyList<Polyline> shadowRings,
            IReadOnlyList<Polyline> silhouettes,
            IReadOnlyList<Line> sunRays)
        {
            lock (_lock)
            {
                _planeOutlines = new List<Polyline>(planeOutlines);
                _shadowRings = new List<Polyline>(shadowRings);
                _silhouettes = new List<Polyline>(silhouettes);
                _sunRays = new List<Line>(sunRays);
            }

            try { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
        }

        /// <summary>
        /// Empty all buffers and request one redraw so the last trace stops
        /// drawing. Does nothing when the buffers are already empty.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                if (_planeOutlines.Count == 0 && _shadowRings.Count == 0
                    && _silhouettes.Count == 0 && _sunRays.Count == 0) return;
                _planeOutlines = new List<Polyline>();
                _shadowRings = new List<Polyline>();
                _silhouettes = new List<Polyline>();
                _sunRays = new List<Line>();
            }

            try { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            List<Polyline> rings, planes, sils;
            List<Line> rays;
            lock (_lock)
            {
                rings = _shadowRings;
                planes = _planeOutlines;
                sils = _silhouettes;
                rays = _sunRays;
            }

            foreach (var pl in planes)
                if (pl.Count > 0) e.IncludeBoundingBox(pl.BoundingBox);
            foreach (var pl in rings)
                if (pl.Count > 0) e.IncludeBoundingBox(pl.BoundingBox);
            foreach (var pl in sils)
                if (pl.Count > 0) e.IncludeBoundingBox(pl.BoundingBox);
            foreach (var ln in rays)
                e.IncludeBoundingBox(new BoundingBox(ln.From, ln.To));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            SsDrawLedger.Seen("trace");
            if (SsDrawLedger.IsMuted("trace")) return;
            List<Polyline> rings, planes, sils;
            List<Line> rays;
            lock (_lock)
            {
                rings = _shadowRings;
                planes = _planeOutlines;
                sils = _silhouettes;
                rays = _sunRays;
            }

            if (rings.Count == 0 && planes.Count == 0 && sils.Count == 0 && rays.Count == 0) return;
            SsDrawLedger.Drew("trace", rings.Count + planes.Count + sils.Count + rays.Count);

            // Receiver-plane outlines first, then silhouettes, then rings on top.
            foreach (var pl in planes)
            {
                if (pl.Count <= 1) continue;
                e.Display.DrawPolyline(pl, PlaneColor, 2);
            }

            foreach (var pl in sils)
            {
                if (pl.Count <= 1) continue;
                e.Display.DrawPolyline(pl, SilColor, 2);
            }
            foreach (var pl in rings)
            {
                if (pl.Count <= 1) continue;
                e.Display.DrawPolyline(pl, RingColor, 3);
            }
            foreach (var ln in rays)
                e.Display.DrawArrow(ln, SunColor);
        }
    }

    /// <summary>
    /// Runtime context of a shadow trace request: the source bounding box,
    /// the receiver planes resolved inside it, and the collections the traced
    /// path fills for display and dumping.
    /// </summary>
    public sealed class SsShadowTraceContext
    {
        /// <summary>
        /// Indices of receiver planes with at least one face center inside the
        /// padded source bounding box.
        /// </summary>
        public HashSet<int> Planes { get; } = new HashSet<int>();

        /// <summary>Recorded trace pairs.</summary>
        public ConcurrentQueue<ShadowTracePair> Pairs { get; } = new ConcurrentQueue<ShadowTracePair>();

        /// <summary>Per-stage area records.</summary>
        public ConcurrentQueue<StageArea> StageAreas { get; } = new ConcurrentQueue<StageArea>();

        /// <summary>Projection loops queued by the traced path.</summary>
        public ConcurrentQueue<Polyline> ProjectionLoops { get; } = new ConcurrentQueue<Polyline>();

        /// <summary>Receiver-plane outlines to draw.</summary>
        public List<Polyline> PlaneOutlines { get; } = new List<Polyline>();

        /// <summary>Shadow rings to draw.</summary>
        public List<Polyline> ShadowRings { get; } = new List<Polyline>();

        /// <summary>Silhouette loops to draw.</summary>
        public List<Polyline> Silhouettes { get; } = new List<Polyline>();

        /// <summary>Sun rays to draw.</summary>
        public List<Line> SunRays { get; } = new List<Line>();

        private readonly ShadowTraceRequest _request;

        public SsShadowTraceContext(ShadowTraceRequest request)
        {
            _request = request;
            Min = new Point3d(request.BboxMin[0], request.BboxMin[1], request.BboxMin[2]);
            Max = new Point3d(request.BboxMax[0], request.BboxMax[1], request.BboxMax[2]);
        }

        /// <summary>The request this trace answers.</summary>
        public ShadowTraceRequest Request => _request;

        public Point3d Min { get; }
        public Point3d Max { get; }

        /// <summary>
        /// Area record of one accumulate stage.
        /// </summary>
        public readonly record struct StageArea(
            int LayerIndex, int PlaneIndex, double RawUnion,
            double AfterFootprint, double AfterRegion, double NetAdded);

        /// <summary>
        /// Adds to <see cref="Planes"/> every receiver plane with a face center
        /// inside the source bounding box inflated by <paramref name="pad"/>,
        /// then writes each receiver face inside that box — center, normal and
        /// plane index — to shadow-face-trace.txt in the temp folder.
        /// </summary>
        public void ResolvePlanes(Mesh receiver, IReadOnlyList<Models.SsReceiverPlaneV2> planes, double pad = 0.25)
        {
            var padded = new BoundingBox(Min, Max);
            padded.Inflate(pad, pad, pad);
            var faceToPlane = new Dictionary<int, int>();
            for (int pi = 0; pi < planes.Count; pi++)
            {
                foreach (int fi in planes[pi].FaceIndices)
                {
                    if (fi < 0 || fi >= receiver.Faces.Count) continue;
                    faceToPlane[fi] = pi; // last writer wins
                    var fc = receiver.Faces.GetFaceCenter(fi);
                    if (padded.Contains(fc)) Planes.Add(pi);
                }
            }
            try
            {
                if (receiver.FaceNormals.Count != receiver.Faces.Count)
                    receiver.FaceNormals.ComputeFaceNormals();
                var sb = new StringBuilder();
                for (int fi = 0; fi < receiver.Faces.Count; fi++)
                {
                    var fc = receiver.Faces.GetFaceCenter(fi);
                    if (!padded.Contains(fc)) continue;
                    var nz = receiver.FaceNormals[fi].Z;
                    sb.Append($"face {fi}: c=({fc.X:F2},{fc.Y:F2},{fc.Z:F2}) n=({receiver.FaceNormals[fi].X:F2},{receiver.FaceNormals[fi].Y:F2},{nz:F2}) ");
                    if (faceToPlane.TryGetValue(fi, out var pi)) sb.Append($"plane={pi}\n");
                    else sb.Append("plane=NONE\n");
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shadow-face-trace.txt"), sb.ToString());
            }
            catch { /* diagnostic-only · never fail production */ }
        }
    }
}
