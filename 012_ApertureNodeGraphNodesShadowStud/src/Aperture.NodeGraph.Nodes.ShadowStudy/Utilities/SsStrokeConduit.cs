/*
 * Draws outline strokes for lists of document objects on top of the Rhino viewport: Brep edges
 * next to a camera-facing face, mesh silhouette and crease lines, and plain or dashed curves.
 * PostDrawObjects first checks that this instance still owns its generation slot. For the live
 * slot it also checks camera motion. It then fetches a per-viewport list of draw commands, which
 * is rebuilt only when the camera, the bias key or the sheet scale changes. BuildDrawList walks
 * each layer's ids, culls by inflated bounding box, resolves geometry once per id and turns it
 * into line or curve commands. Static counters let viewport shots bypass the motion gate, and let
 * ReleaseIfSettled redraw once a held-back draw can pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Draws edge, mesh-silhouette and (optionally dashed) curve strokes for layers of
    /// document objects, cached per viewport and camera.
    /// </summary>
    public sealed class SsStrokeConduit : DisplayConduit
    {
        // Runtime-resolved viewport-bbox visibility predicates (see BindVisibility). Null when the
        // reflective bind fails; the silhouette is then always computed.
        private static readonly Func<DisplayPipeline, BoundingBox, bool> DisplayIsVisible = BindVisibility<DisplayPipeline>("IsVisible");
        /// <summary>
        /// Both predicates are bound once for the whole process. ShouldComputeSilhouette prefers
        /// the display-pipeline one and falls back to the viewport one.
        /// </summary>
        private static readonly Func<RhinoViewport, BoundingBox, bool> ViewportIsVisible = BindVisibility<RhinoViewport>("IsVisible");
        /// <summary>
        /// A missing or unparseable value gives 250000; a parsed value is clamped to [0,
        /// 200000000]. Zero turns the per-mesh face budget off, because the budget check also
        /// requires a value above zero.
        /// </summary>
        private static readonly int MaxMeshFacesForPreview = ReadIntEnv("SHADOWSTUDY_PREVIEW_MAX_MESH_FACES", 250000, 0, 200000000);
        /// <summary>
        /// Only honoured when performance filters are enabled. When on, it skips every mesh
        /// silhouette.
        /// </summary>
        private static readonly bool SkipAllMeshPreview = ReadBoolEnv("SHADOWSTUDY_PREVIEW_SKIP_MESH_STROKES", false);

        private readonly RhinoDoc _doc;
        // Named slot + generation token. The slot decides whose geometry this conduit draws;
        // the generation token decides whether THIS instance is still the live one for that slot.
        // See SsConduitGeneration.
        private readonly string _slot;
        private readonly object _generation;
        private readonly bool _enablePerformanceFilters;
        // Decided from the slot alone, resolved once at construction.
        private readonly bool _motionGated;
        /// <summary>
        /// Limits the per-layer diagnostic summary in BuildDrawList to the first build of this
        /// instance.
        /// </summary>
        private bool _loggedOnce;
        // Below this |n_prev . n_cur| the two faces form a crease worth stroking even when
        // both are front-facing.
        private const double SeamCosMax = 0.99985; // ~1 degree

        /// <summary>
        /// Keyed by viewport id, so each viewport keeps its own cached draw list and camera key.
        /// </summary>
        private readonly Dictionary<Guid, ViewCache> _viewCaches = new();
        private readonly List<LayerEntry> _layers = new();
        /// <summary>
        /// Object bounding boxes, inflated by 0.5 when valid. Invalid entries are recomputed on the
        /// next lookup.
        /// </summary>
        private readonly Dictionary<Guid, BoundingBox> _bboxCache = new();
        // Resolved geometry per object id; extrusions are converted to Breps once.
        private readonly Dictionary<Guid, GeometryBase> _geoCache = new();

        public const string LivePreviewSlot = "SsStrokeConduit";

        // Set while the motion gate is holding back a draw; cleared once it passes again.
        private static int _suppressed;

        // How many viewport shots are currently in flight. While one is, the motion gate
        // lets the draw through.
        private static int _shotDepth;
        private bool _loggedGate;

        /// <summary>
        /// Per-object edge adjacency and face normals. Only the camera-facing test in
        /// CollectEdgeCurves is redone on each build.
        /// </summary>
        private readonly Dictionary<Guid, EdgeSpan[]> _edgeSpanCache = new();

        public SsStrokeConduit(RhinoDoc doc, IEnumerable<LayerEntry> layers, bool enablePerformanceFilters = true, string generationSlot = null)
        {
            // A null slot defaults to the Live-preview slot.
            _slot = generationSlot ?? LivePreviewSlot;
            // The returned token is compared against the slot on every draw, so constructing a
            // newer conduit for the same slot retires this one.
            _generation = SsConduitGeneration.Claim(_slot);
            _doc = doc;
            _enablePerformanceFilters = enablePerformanceFilters;
            // Only the live-preview slot is motion-gated. Any other slot draws unconditionally and
            // treats its viewport as the sheet for scale purposes.
            _motionGated = IsMotionGatedSlot(_slot);
            _layers.AddRange(layers);
        }

        /// <summary>
        /// Order matters: ledger bookkeeping, then the generation check, then the motion gate. Only
        /// after all of these does it count a draw and touch the display's Z-bias state.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Recorded before the mute check, so a muted conduit is still seen as having been
            // reached.
            SsDrawLedger.Seen("stroke");
            if (SsDrawLedger.IsMuted("stroke"))
                return;

            // A superseded instance stops drawing.
            if (!SsConduitGeneration.IsCurrent(_slot, _generation))
            {
                // Disabling stops Rhino calling this instance again.
                Enabled = false;
                return;
            }

            if (!PassesMotionGate(e))
                return;

            SsDrawLedger.Drew("stroke", 1);

            // Stays Identity unless a geometric bias transform was actually obtained.
            // dedicatedGeomBias then tells the builder whether to apply it.
            var bias = Transform.Identity;
            var dedicatedGeomBias = SsStrokeBias.WantsGeometric
                && SsOverlayDepthBias.TryGetTransform(e.Viewport, SsStrokeBias.Fraction, out bias);
            // Saved so the finally block can restore it, leaving the Z-bias mode unchanged for
            // other conduits even if drawing throws.
            var priorZBias = e.Display.ZBiasMode;
            if (SsStrokeBias.WantsZBias)
                e.Display.ZBiasMode = ZBiasMode.TowardsCamera;
            try
            {
                // The key joins camera pose, the bias settings key and the
                // world-per-sheet-millimetre scale. The scale uses the round-trip format with
                // invariant culture, so any change in scale or bias forces a rebuild and the key
                // text does not depend on the machine's culture.
                var camKey = CameraKey(e.Viewport) + "|" + SsStrokeBias.Key + "|" +
                    SsExportFrameMath.WorldPerSheetMm(e.Viewport, _doc, ViewportIsTheSheet).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                var drawList = GetDrawList(e, camKey, dedicatedGeomBias, bias);
                foreach (var cmd in drawList)
                {
                    if (cmd.Lines.Length > 0)
                        e.Display.DrawLines(cmd.Lines, cmd.Color, cmd.Weight);
                    foreach (var c in cmd.Curves)
                        e.Display.DrawCurve(c, cmd.Color, cmd.Weight);
                }
            }
            finally
            {
                e.Display.ZBiasMode = priorZBias;
            }
        }

        /// <summary>
        /// Returns the cached list for this viewport when its key matches. The returned list is the
        /// cache's own instance, so callers only read it.
        /// </summary>
        private List<DrawCmd> GetDrawList(DrawEventArgs e, string camKey, bool biased, Transform bias)
        {
            var vid = e.Viewport.Id;
            if (!_viewCaches.TryGetValue(vid, out var vc))
                _viewCaches[vid] = vc = new ViewCache();
            // A build that produced no commands is not treated as cached, so such a viewport
            // rebuilds on every draw.
            if (vc.CamKey == camKey && vc.Cmds.Count > 0)
                return vc.Cmds;

            vc.Cmds.Clear();
            BuildDrawList(e, vc.Cmds, biased, bias);
            // Set only after the build completes, so an exception during the build leaves the
            // stale key and the next draw retries.
            vc.CamKey = camKey;
            return vc.Cmds;
        }

        /// <summary>
        /// Emits commands layer by layer in layer order. Within a layer, each curve, mesh or Brep
        /// adds its own command as it is met, and the layer's dashed lines are appended after its
        /// objects as one command.
        /// </summary>
        private void BuildDrawList(DrawEventArgs e, List<DrawCmd> outCmds, bool biased, Transform bias)
        {
            // Shared empty arrays fill whichever half of a DrawCmd is unused, so PostDrawObjects
            // can draw both halves without null checks.
            var noLines = Array.Empty<Line>();
            var noCurves = Array.Empty<Curve>();

            var dimmerMm = SsExportFrameMath.WorldPerSheetMm(e.Viewport, _doc, ViewportIsTheSheet);
            // Zero in perspective views, which makes the third dash argument zero.
            var pixelMm = WorldPerPixel(e.Viewport);
            foreach (var layer in _layers)
            {
                // A zero alpha or non-positive weight switches that stroke kind off for the layer.
                // A layer with both off is skipped before any object lookup.
                var drawOutline = layer.EdgeColor.A != 0 && layer.EdgeWeight > 0;
                var drawTransparent = layer.CurveColor.A != 0 && layer.CurveWeight > 0;
                if (!drawOutline && !drawTransparent) continue;

                int drawn = 0, culled = 0, typeSkip = 0, empty = 0, curveStrokes = 0;
                double[] spans = null;
                // Dash and gap are given in sheet millimetres and scaled to world units. For
                // example, a 2 mm dash at 10 world units per sheet mm becomes 20 units. Spans
                // stays null, and curves draw solid, when the pattern is plain or the scale is
                // unknown.
                if (drawTransparent && SsCurveDash.IsPatterned(layer.CurveDash) && dimmerMm > 0)
                    spans = SsCurveDash.Spans(
                        layer.CurveDash, layer.CurveDashMm * dimmerMm, layer.CurveGapMm * dimmerMm,
                        System.Math.Max(1, layer.CurveWeight) * pixelMm);
                List<Line> dashed = null;
                foreach (var id in layer.Ids)
                {
                    var obj = _doc.Objects.FindId(id);
                    var geom = obj?.Geometry;
                    if (geom == null) continue;

                    // Viewport-bbox cull: an object outside the view draws nothing, so its
                    // silhouette/tessellation work is skipped.
                    if (!ShouldComputeSilhouette(e, id, obj)) { culled++; continue; }

                    var g = ResolveGeometry(id, obj);
                    if (g is Curve c)
                    {
                        if (!drawTransparent) { typeSkip++; continue; }
                        // A duplicate is transformed, so the bias never moves the document's own
                        // curve.
                        var dup = c.DuplicateCurve();
                        if (dup == null) { empty++; continue; }
                        if (biased) dup.Transform(bias);
                        if (spans == null) outCmds.Add(new DrawCmd(noLines, new Curve[] { dup }, layer.CurveColor, layer.CurveWeight));
                        else foreach (var pl in Tessellate(dup))
                                 SsCurveDashGeometry.Append(dashed ??= new List<Line>(), pl, spans, 20000);
                        curveStrokes++;
                        drawn++;
                        continue;
                    }
                    // Anything other than curves, Breps, meshes, surfaces and SubDs is counted as
                    // a type skip. A surface or SubD that did not convert to a Brep passes here
                    // but falls through to the empty count below.
                    if (!(g is Brep) && !(g is Mesh) && !(g is Surface) && !(g is SubD)) { typeSkip++; continue; }
                    if (!drawOutline) { typeSkip++; continue; }

                    if (g is Mesh mesh)
                    {
                        // Silhouette edges (where front/back face toggles). This can cost a lot
                        // on large meshes, so the performance gates skip it above the configured
                        // face budget.
                        bool overInteractiveBudget = _enablePerformanceFilters &&
                                                    MaxMeshFacesForPreview > 0 &&
                                                    mesh.Faces.Count > MaxMeshFacesForPreview;
                        // Either gate counts the mesh as empty, not culled, in the diagnostic
                        // summary.
                        if ((_enablePerformanceFilters && SkipAllMeshPreview) ||
                            overInteractiveBudget)
                        {
                            empty++;
                            continue;
                        }

                        var sil = ComputeMeshSilhouetteLines(mesh, e.Viewport);
                        if (sil.Length == 0) { empty++; continue; }

                        if (biased)
                            for (int si = 0; si < sil.Length; si++)
                                sil[si].Transform(bias);
                        // Silhouette lines are drawn at least one pixel wide, even when the layer
                        // weight is below 1.
                        outCmds.Add(new DrawCmd(sil, noCurves, layer.EdgeColor, System.Math.Max(1, layer.EdgeWeight)));
                        drawn++;
                        continue;
                    }

                    var drawnCur = 0;
                    if (g is Brep brep)
                    {
                        var curvesOut = CollectEdgeCurves(id, brep, e.Viewport, biased, bias);
                        if (curvesOut.Length > 0)
                        {
                            outCmds.Add(new DrawCmd(noLines, curvesOut, layer.EdgeColor, layer.EdgeWeight));
                            drawnCur += curvesOut.Length;
                        }
                    }

                    if (drawnCur > 0) { drawn++; }
                    else empty++;
                }
                if (dashed != null && dashed.Count > 0)
                    outCmds.Add(new DrawCmd(dashed.ToArray(), noCurves, layer.CurveColor, layer.CurveWeight));

                // Per-layer counters are logged only on the first build. On later builds they are
                // computed and discarded.
                if (!_loggedOnce)
                    DiagLog.Info($"[SSStroke] {layer.EdgeColor}@{layer.EdgeWeight} curves@{layer.CurveWeight}" +
                                 $": {layer.Ids.Count} ids → drawn {drawn} (curves {curveStrokes}), culled {culled}, typeSkip {typeSkip}, empty {empty}");
            }
            // Keep this diagnostic line to the first build.
            _loggedOnce = true;
        }

        /// <summary>
        /// Extrusions, surfaces and SubDs become Breps when conversion succeeds, otherwise the
        /// original geometry is kept. The result is cached per id, so the conversion runs once per
        /// object for this instance.
        /// </summary>
        private GeometryBase ResolveGeometry(Guid id, RhinoObject obj)
        {
            if (_geoCache.TryGetValue(id, out var cached))
                return cached;

            var geom = obj.Geometry;
            if (geom is Extrusion ext)
            {
                var asBrep = ext.ToBrep();
                if (asBrep != null)
                    geom = asBrep;
            }
            else if (geom is Surface || geom is SubD)
            {
                var asBrep = Brep.TryConvertBrep(geom);
                if (asBrep != null)
                    geom = asBrep;
            }
            _geoCache[id] = geom;
            return geom;
        }

        /// <summary>
        /// Returns true, meaning draw the object, whenever culling is bypassed, no predicate could
        /// be bound, or the predicate throws. The cull only ever skips objects a bound predicate
        /// reports as outside the view.
        /// </summary>
        private bool ShouldComputeSilhouette(DrawEventArgs e, Guid id, RhinoObject obj)
        {
            var bbox = GetBboxCached(id, obj);
            if (BypassesVisibilityCull(_enablePerformanceFilters, bbox.IsValid))
                return true;
            try
            {
                if (DisplayIsVisible != null)
                    return DisplayIsVisible(e.Display, bbox);
                if (ViewportIsVisible != null)
                    return ViewportIsVisible(e.Viewport, bbox);
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Culling needs both a valid box and enabled filters; either one missing bypasses it.
        /// </summary>
        internal static bool BypassesVisibilityCull(bool enablePerformanceFilters, bool bboxIsValid)
        {
            return !bboxIsValid || !enablePerformanceFilters;
        }

        private BoundingBox GetBboxCached(Guid id, RhinoObject obj)
        {
            if (_bboxCache.TryGetValue(id, out var cached) && cached.IsValid)
                return cached;

            var bbox = obj.Geometry.GetBoundingBox(true);
            // The 0.5 margin keeps objects sitting exactly on the view boundary from being culled
            // by the predicate.
            if (bbox.IsValid)
                bbox.Inflate(0.5);
            _bboxCache[id] = bbox;
            return bbox;
        }

        /// <summary>
        /// Looks for a public instance method with one BoundingBox parameter that returns bool, and
        /// binds it as an open-instance delegate whose first argument is the target. Returns null
        /// if no such method exists or binding fails.
        /// </summary>
        private static Func<T, BoundingBox, bool> BindVisibility<T>(string name)
        {
            MethodInfo method = typeof(T).GetMethod(name, new[] { typeof(BoundingBox) });
            if (method == null || method.ReturnType != typeof(bool))
                return null;
            try
            {
                return (Func<T, BoundingBox, bool>)Delegate.CreateDelegate(typeof(Func<T, BoundingBox, bool>), method);
            }
            catch
            {
                return null;
            }
        }

        private static int ReadIntEnv(string key, int fallback, int min, int max)
        {
            // An unset variable passes null to TryParse, which fails, so the fallback is used.
            if (!int.TryParse(Environment.GetEnvironmentVariable(key), out var value))
                return fallback;
            return System.Math.Clamp(value, min, max);
        }

        private static bool ReadBoolEnv(string key, bool fallback)
        {
            // Matching is case-insensitive and ignores surrounding whitespace. For example, " Yes
            // " reads as true, while unrecognised text such as "maybe" gives the fallback.
            var value = Environment.GetEnvironmentVariable(key)?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(value))
                return fallback;
            if (value is "1" or "yes" or "y" or "on" or "true")
                return true;
            if (value is "0" or "no" or "n" or "off" or "false")
                return false;
            return fallback;
        }

        /// <summary>
        /// Returns at most one polyline, and an empty array when the result has fewer than two
        /// points.
        /// </summary>
        private Polyline[] Tessellate(Curve curve)
        {
            if (curve.TryGetPolyline(out var direct))
            {
                if (direct.Count < 2)
                    return Array.Empty<Polyline>();
                return new[] { direct };
            }

            var tol = _doc?.ModelAbsoluteTolerance ?? 0.01;
            // Converts with a 0.1 radian angle limit and the document's absolute tolerance as
            // chord tolerance, using 0.01 when there is no document. The zero arguments leave
            // those limits off.
            var plc = curve.ToPolyline(0, 0, 0.1, 0d, 0d, tol, 0d, 0d, true);
            if (plc != null && plc.TryGetPolyline(out var pl) && pl.Count >= 2)
                return new[] { pl };
            return Array.Empty<Polyline>();
        }

        private bool ViewportIsTheSheet => !_motionGated;

        /// <summary>
        /// World units covered by one pixel across the frustum width, parallel views only. For
        /// example, a frustum from -50 to 50 on a 1000-pixel-wide viewport gives 0.1. Zero means
        /// unknown.
        /// </summary>
        private static double WorldPerPixel(RhinoViewport vp)
        {
            if (vp == null || !vp.IsParallelProjection)
                return 0d;
            if (!vp.GetFrustum(out var left, out var right, out _, out _, out _, out _))
                return 0d;
            var width = vp.Size.Width;
            if (width <= 0)
                return 0d;
            var span = System.Math.Abs(right - left);
            if (!(span > 0d))
                return 0d;
            return span / width;
        }

        // Brep edges that border at least one face turned toward the camera. Edges whose
        // adjacent faces have no planar normal are always drawn.
        private Curve[] CollectEdgeCurves(Guid id, Brep brep, RhinoViewport vp, bool biased, Transform bias)
        {
            var spans = GetEdgeSpans(id, brep);
            if (spans.Length == 0)
                return Array.Empty<Curve>();

            bool parallel = vp.IsParallelProjection;
            var camDir = vp.CameraDirection;
            var camPos = vp.CameraLocation;
            var result = new List<Curve>(spans.Length);
            foreach (var span in spans)
            {
                // An edge missing a face or next to a non-planar face has a zero normal and skips
                // this test, so it is always drawn.
                if (!span.N0.IsZero && !span.N1.IsZero)
                {
                    // Parallel views use the shared camera direction. Perspective views use the
                    // ray from the camera to the edge midpoint, since facing depends on position.
                    var view = parallel ? camDir : span.Mid - camPos;
                    // Both faces point away from the viewer, so the edge is hidden and skipped.
                    // One front-facing face is enough to keep it.
                    if (span.N0 * view >= 0d && span.N1 * view >= 0d)
                        continue;
                }
                var crv = brep.Edges[span.Index].DuplicateCurve();
                if (crv == null) continue;
                if (biased) crv.Transform(bias);
                result.Add(crv);
            }
            return result.ToArray();
        }

        private EdgeSpan[] GetEdgeSpans(Guid id, Brep brep)
        {
            if (_edgeSpanCache.TryGetValue(id, out var cached))
                return cached;

            // Normals are computed once per face and then shared by every edge that borders it.
            var normals = new Vector3d[brep.Faces.Count];
            for (int f = 0; f < normals.Length; f++)
                normals[f] = OutwardNormal(brep.Faces[f]);

            var spans = new List<EdgeSpan>(brep.Edges.Count);
            foreach (var edge in brep.Edges)
            {
                var adjacent = edge.AdjacentFaces();
                // Only the first two adjacent faces are considered; an edge with no faces gets two
                // zero normals.
                var n0 = adjacent.Length != 0 ? normals[adjacent[0]] : Vector3d.Zero;
                var n1 = adjacent.Length > 1 ? normals[adjacent[1]] : Vector3d.Zero;
                // The midpoint is only needed for the perspective test, which runs only when both
                // normals are non-zero, so it is skipped otherwise.
                var mid = n0.IsZero || n1.IsZero ? Point3d.Origin : edge.PointAtNormalizedLength(0.5);
                spans.Add(new EdgeSpan(edge.EdgeIndex, mid, n0, n1));
            }
            var result = spans.ToArray();
            _edgeSpanCache[id] = result;
            return result;
        }

        /// <summary>
        /// Returns zero for non-planar or degenerate faces. Reversed faces have their plane normal
        /// flipped, so the result follows the face's orientation within the Brep.
        /// </summary>
        private static Vector3d OutwardNormal(BrepFace face)
        {
            if (!face.TryGetPlane(out var plane))
                return Vector3d.Zero;
            var n = plane.Normal;
            if (!n.IsValid || n.IsZero)
                return Vector3d.Zero;
            if (face.OrientationIsReversed)
                n.Reverse();
            return n;
        }

        public static bool IsMotionGatedSlot(string slot)
        {
            // Null is treated as the live-preview slot, matching the constructor's default.
            return (slot ?? LivePreviewSlot) == LivePreviewSlot;
        }

        private static void NoteSuppressed()
        {
            Volatile.Write(ref _suppressed, 1);
        }

        /// <summary>
        /// A counter rather than a flag, so nested or overlapping shots keep the gate open until
        /// every Begin has its matching End.
        /// </summary>
        internal static void BeginViewportShot()
        {
            Interlocked.Increment(ref _shotDepth);
        }

        internal static void EndViewportShot()
        {
            Interlocked.Decrement(ref _shotDepth);
        }

        private static bool ShotInFlight => Volatile.Read(ref _shotDepth) > 0;

        /// <summary>
        /// Checks run in order: ungated slots pass, then an in-flight shot passes, then the
        /// viewport must report a settled state. A failure records the suppression for
        /// ReleaseIfSettled. A pass clears the shared flag.
        /// </summary>
        private bool PassesMotionGate(DrawEventArgs e)
        {
            if (!_motionGated)
            {
                LogGate(true, "ungated");
                return true;
            }
            if (ShotInFlight)
            {
                LogGate(true, "shot");
                return true;
            }
            if (!SsLiveRasterDriver.SharpSettleOnScreen(e.Viewport))
            {
                NoteSuppressed();
                LogGate(false, "motion");
                return false;
            }
            Volatile.Write(ref _suppressed, 0);
            LogGate(true, "settled");
            return true;
        }

        /// <summary>
        /// Logs only the first gate outcome of this instance, whichever way it went.
        /// </summary>
        private void LogGate(bool passed, string why)
        {
            if (_loggedGate)
                return;
            _loggedGate = true;
            DiagLog.Info($"[SSStroke] draw reached slot='{_slot}' gate={(passed ? "PASS" : "BLOCK")} ({why}), {_layers.Count} layers");
        }

        /// <summary>
        /// Acts only when a draw was held back, motion has settled, and the active document's
        /// active viewport reports settled. It then clears the flag and requests a redraw so the
        /// withheld strokes appear. Redraw exceptions are swallowed.
        /// </summary>
        internal static void ReleaseIfSettled()
        {
            if (Volatile.Read(ref _suppressed) == 0) return;
            if (!SsLiveRasterDriver.MotionSettled) return;
            if (!SsLiveRasterDriver.SharpSettleOnScreen(RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport))
                return;
            Volatile.Write(ref _suppressed, 0);
            try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
        }

        /// <summary>
        /// Exactly one of Lines or Curves carries geometry in commands built here; the other is the
        /// shared empty array.
        /// </summary>
        private readonly struct DrawCmd
        {
            public readonly Line[] Lines;
            public readonly Curve[] Curves;
            public readonly Color Color;
            public readonly int Weight;
            public DrawCmd(Line[] lines, Curve[] curves, Color color, int weight) { Lines = lines; Curves = curves; Color = color; Weight = weight; }
        }
        private sealed class ViewCache
        {
            /// <summary>
            /// Starts empty so the first lookup in GetDrawList always builds.
            /// </summary>
            public string CamKey = "";
            public readonly List<DrawCmd> Cmds = new();
        }

        /// <summary>
        /// N0 and N1 are zero when the face is missing or non-planar. Mid is the origin whenever
        /// either normal is zero.
        /// </summary>
        private readonly struct EdgeSpan
        {
            public readonly int Index;
            public readonly Point3d Mid;
            public readonly Vector3d N0;
            public readonly Vector3d N1;
            public EdgeSpan(int index, Point3d mid, Vector3d n0, Vector3d n1) { Index = index; Mid = mid; N0 = n0; N1 = n1; }
        }

        public struct LayerEntry
        {
            public IReadOnlyList<Guid> Ids;
            public Color Color;
            public int Weight;
            /// <summary>
            /// Alpha 0 or a weight of 0 or less disables edge and silhouette strokes for the layer.
            /// The curve pair does the same for curves.
            /// </summary>
            public Color EdgeColor;
            public int EdgeWeight;
            public Color CurveColor;
            public int CurveWeight;
            public string CurveDash;
            /// <summary>
            /// Dash and gap lengths are in sheet millimetres and are only used when CurveDash is a
            /// patterned style.
            /// </summary>
            public double CurveDashMm;
            public double CurveGapMm;
        }

        /// <summary>
        /// Location is rounded to 3 decimals and direction to 6, so camera changes smaller than
        /// that rounding reuse the cached draw list. The projection type is part of the key because
        /// facing tests differ between the two modes.
        /// </summary>
        private static string CameraKey(RhinoViewport vp)
        {
            var p = vp.CameraLocation;
            var d = vp.CameraDirection;
            return $"{p.X:F3},{p.Y:F3},{p.Z:F3}|{d.X:F6},{d.Y:F6},{d.Z:F6}|{vp.IsParallelProjection}";
        }

        /// <summary>
        /// Classifies each face as front-facing when its normal points against the view direction.
        /// For example, with the camera looking along (0,0,-1), a normal of (0,0,1) gives a dot
        /// product of -1 and counts as front. An edge is then drawn when facing changes across it,
        /// at open boundaries, or at creases on visible faces.
        /// </summary>
        private static Line[] ComputeMeshSilhouetteLines(Mesh mesh, RhinoViewport vp)
        {
            // Face normals are computed on the mesh itself when missing or out of step with the
            // face count.
            if (mesh.FaceNormals.Count != mesh.Faces.Count)
                mesh.FaceNormals.ComputeFaceNormals();

            bool persp = vp.IsParallelProjection == false;
            var camPos = vp.CameraLocation;
            var camDir = vp.CameraDirection;
            camDir.Unitize();

            var faces = mesh.Faces;
            var front = new bool[faces.Count];
            for (int f = 0; f < faces.Count; f++)
            {
                var n = mesh.FaceNormals[f];
                if (!persp)
                    front[f] = (n.X * camDir.X + n.Y * camDir.Y + n.Z * camDir.Z) < 0d;
                else
                {
                    var center = faces.GetFaceCenter(f);
                    front[f] = (n.X * (center.X - camPos.X) +
                                n.Y * (center.Y - camPos.Y) +
                                n.Z * (center.Z - camPos.Z)) < 0d;
                }
            }

            var topo = mesh.TopologyEdges;
            var outLines = new List<Line>(System.Math.Max(16, topo.Count / 8));
            for (int te = 0; te < topo.Count; te++)
            {
                var connected = topo.GetConnectedFaces(te);
                bool silhouette;
                if (connected.Length == 1) silhouette = true;
                else if (connected.Length == 2)
                {
                    bool a = front[connected[0]], b = front[connected[1]];
                    // With two faces, a facing change is a silhouette. If at least one face is
                    // front-facing, a crease is also drawn: normals 2 degrees apart have a dot
                    // product of about 0.99939, which is below SeamCosMax and counts as a seam.
                    silhouette = a != b || ((a || b) && IsSeam(mesh, connected[0], connected[1]));
                }
                else
                {
                    // Non-manifold edge (3+ shared faces): draw when any sharing face
                    // front-faces and they aren't all uniformly so.
                    bool any = false, all = true;
                    foreach (var ci in connected) { any |= front[ci]; all &= front[ci]; }
                    silhouette = any && !all;
                }

                if (silhouette) outLines.Add(topo.EdgeLine(te));
            }

            return outLines.ToArray();
        }

        /// <summary>
        /// Compares raw stored face normals, so the threshold assumes they are unit length, as
        /// ComputeFaceNormals produces.
        /// </summary>
        private static bool IsSeam(Mesh mesh, int faceA, int faceB)
        {
            var a = mesh.FaceNormals[faceA];
            var b = mesh.FaceNormals[faceB];
            return (a.X * b.X + a.Y * b.Y + a.Z * b.Z) < SeamCosMax;
        }
    }
}
