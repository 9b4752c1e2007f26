using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Shell.Threading;
using Clipper2Lib;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Shadow solve helpers: caster sweep zones, unlit receiver gating and
/// lifting clipped per-plane shadow regions into world-space mesh geometry.
/// </summary>
public static partial class SsShadowV2
{
	/// <summary>
	/// Keyed weakly by mesh, so a cached entry lives only as long as its mesh does. Each entry is
	/// guarded by locking the entry object itself. Cached facts assume the mesh's faces and
	/// vertices don't change after the first lookup.
	/// </summary>
	static readonly ConditionalWeakTable<Mesh, MeshTopologyFacts> _topoFacts = new();

	/// <summary>Env-gated (APERTURE_UNLIT_VERIFY=1): additionally report the
	/// solve→scene face map mismatch count.</summary>
	internal static readonly bool VerifyUnlitFaceMap =
		Environment.GetEnvironmentVariable("APERTURE_UNLIT_VERIFY") == "1";

	static readonly object _clipNoteLock = new();

	/// <summary>Eager per-time entry for drivers that already hold a baked stack.
	/// Sets sun, solves, returns the raw analytic region.</summary>
	public static SsShadowV2PerTime RunPerTime(
		SsBakedStack                    baked,
		SsLocation                      location,
		DateTime                        localTime,
		IReadOnlyList<SsMassLayer>      layersInOrder,
		bool                            includeHorizontal = true,
		bool                            includeVertical   = true,
		bool                            includeAngled     = true,
		double                          minRingAreaSceneUnits = 0.0,
		INodeProfileReporter?           profile           = null)
	{
		Vector3d sunDir;
		using (ProfileTimer.Start(profile, "batch.sun-apply-ms"))
		{
			// Sets the sun and reads its direction back in one Invoke call, so the direction
			// returned is the one just applied for this time.
			sunDir = RhinoUi.Invoke(() =>
			{
				SsSunControl.ApplySunForLocation(location, localTime);
				return SsSunControl.GetSunDirection(RhinoDoc.ActiveDoc);
			}, $"ShadowV2 sun apply {localTime:yyyy-MM-dd HH:mm}");
		}

		var receiver = baked.SceneReceiverMesh;
		// No receiver still yields a result that carries the sun direction, so callers can tell
		// the time apart from a failed sun apply.
		if (receiver is null) return SsShadowV2PerTime.Empty(sunDir);

		var solved = RunCore(baked, receiver, sunDir, includeHorizontal, includeVertical,
			includeAngled, minRingAreaSceneUnits, pathTag: "batch", profile: profile);
		if (solved is null) return SsShadowV2PerTime.Empty(sunDir);
		return new SsShadowV2PerTime(sunDir, solved.Reported, solved.Areas, solved.Full,
			solved.ScopedLayers, solved.HiddenPlaneMask);
	}

	/// <summary>Union of per-caster-component 2D sweep footprints projected
	/// along sun, restricted to the receiver band Z range.</summary>
	internal static PathsD? _BuildCasterSweepZone(
		IReadOnlyList<Mesh>                 castersInOrder,
		IReadOnlyList<int>                  analyzedIndices,
		IReadOnlyList<SsReceiverPlaneV2>    planes,
		Vector3d                            sunDir,
		INodeProfileReporter?               profile)
	{
		// Null, rather than an empty path set, means there is no sweep zone at all.
		if (analyzedIndices.Count == 0) return null;
		using var _sm = ProfileTimer.Start(profile, "zone.sweep.build-ms");
		double recvMinZ = double.MaxValue;
		double recvMaxZ = double.MinValue;
		foreach (var pl in planes)
		{
			var bb = pl.WorldBbox;
			if (bb is not { IsValid: true } bbv) continue;
			if (bbv.Min.Z < recvMinZ) recvMinZ = bbv.Min.Z;
			if (bbv.Max.Z > recvMaxZ) recvMaxZ = bbv.Max.Z;
		}
		// No plane had a valid box, so the Z band never narrowed (min is still MaxValue, max is
		// still MinValue) and there is nothing to sweep into.
		if (recvMinZ > recvMaxZ) return null;

		var acc = new PathsD();
		int nComponents = 0, nTight = 0;
		foreach (int ai in analyzedIndices)
		{
			// Indices outside the caster list are skipped silently.
			if (ai < 0 || ai >= castersInOrder.Count) continue;
			var caster = castersInOrder[ai];
			if (caster is null || caster.Faces.Count == 0) continue;
			var labels = GetFaceComponentLabelsCached(caster, out int ncomp);
			var boxes = GetComponentBoxesCached(caster);
			// boxes.Length equals the label count (max label + 1). Components that received no
			// faces keep an empty, invalid box and are skipped.
			for (int ci = 0; ci < boxes.Length; ci++)
			{
				var b = boxes[ci];
				if (!b.IsValid) continue;
				nComponents++;

				// Per-face swept-plan corridor of this component.
				var tight = SsInteractionExtent.ComponentPlanCorridor(
					caster, labels, ci, b, sunDir, recvMinZ, recvMaxZ);
				// The per-face corridor takes precedence, and continue skips the bounding-box
				// fallback for this component.
				if (tight.Count > 0)
				{
					acc.AddRange(tight);
					nTight++;
					continue;
				}

				// Fallback: swept footprint of the component's bounding box.
				var pts = SsInteractionExtent.SweptPlanFootprint(
					b, sunDir, recvMinZ, recvMaxZ, 1e6);
				if (pts.Length < 3) continue;
				var path = new PathD(pts.Length);
				foreach (var p in pts) path.Add(new PointD(p.X, p.Y));
				// Negative-area paths are reversed so every fallback footprint has positive
				// orientation before the union.
				if (Clipper.Area(path) < 0) path.Reverse();
				acc.Add(path);
			}
		}
		profile?.Counter("zone.sweep.components", nComponents);
		profile?.Counter("zone.sweep.components-tight", nTight);
		if (acc.Count == 0) return null;
		var zone = SsInteractionExtent.BuildSweepZone(acc, 1.0, profile);
		// An empty union collapses to null, so callers check for only one "no zone" value.
		return zone.Count > 0 ? zone : null;
	}

	private static void _LogFaceMapMismatch(Mesh solve, Mesh scene, int[] labels,
		bool[] open, int fi, int mapped, int probe)
	{
		string Cls(int f)
		{
			if (f < 0 || f >= scene.Faces.Count) return $"f{f}: invalid";
			int n = scene.Faces[f].IsQuad ? 4 : 3;
			string lbl = labels[f] < open.Length && open[labels[f]] ? "OPEN" : "closed";
			return $"f{f} comp{labels[f]} {lbl} nv={n} c=({_FaceCenter(scene, f)})";
		}
		// sep is NaN when either face index lies outside the scene mesh.
		double sep = (mapped >= 0 && mapped < scene.Faces.Count && probe >= 0 && probe < scene.Faces.Count)
			? _FaceCenter(scene, mapped).DistanceTo(_FaceCenter(scene, probe))
			: double.NaN;
		DiagLog.Info($"[SS-V2.UnlitGate] map/probe disagree on solve f{fi}: map {Cls(mapped)} | " +
			$"probe {Cls(probe)} | sep={sep:F6}");
	}

	/// <summary>
	/// Plain vertex average. For example, the triangle (0,0,0),(3,0,0),(0,3,0) gives (1,1,0). A
	/// quad also averages its D vertex.
	/// </summary>
	private static Point3d _FaceCenter(Mesh m, int fi)
	{
		var f = m.Faces[fi];
		var a = (Point3d)m.Vertices[f.A];
		var b = (Point3d)m.Vertices[f.B];
		var c = (Point3d)m.Vertices[f.C];
		if (!f.IsQuad) return new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
		var d = (Point3d)m.Vertices[f.D];
		return new Point3d((a.X + b.X + c.X + d.X) * 0.25, (a.Y + b.Y + c.Y + d.Y) * 0.25, (a.Z + b.Z + c.Z + d.Z) * 0.25);
	}

	/// <summary>
	/// ncomp is the max label + 1 and negative labels are ignored. For example, labels {0,2,1} give
	/// 3 flags.
	/// </summary>
	private static bool[] _OpenComponents(Mesh receiver, int[] faceComponent)
	{
		int ncomp = 0;
		foreach (int c in faceComponent) if (c >= ncomp) ncomp = c + 1;
		var open = new bool[ncomp];
		// An edge with exactly one connected face is a component boundary. Sealed
		// components (boxes, closed meshes) have none.
		var edges = receiver.TopologyEdges;
		for (int e = 0; e < edges.Count; e++)
		{
			var cf = edges.GetConnectedFaces(e);
			// Only naked edges, which have exactly one face, mark a component open. Edges shared
			// by two or more faces never do.
			if (cf is { Length: 1 })
			{
				int c = faceComponent[cf[0]];
				if (c >= 0 && c < ncomp) open[c] = true;
			}
		}
		return open;
	}

	/// <summary>
	/// Labels are built once per mesh under the entry lock, so concurrent callers share a single
	/// computation. If every label is -1, componentCount is 0.
	/// </summary>
	internal static int[] GetFaceComponentLabelsCached(Mesh mesh, out int componentCount)
	{
		var facts = _topoFacts.GetOrCreateValue(mesh);
		lock (facts)
		{
			if (facts.Labels is null)
			{
				facts.Labels = BuildFaceComponentLabels(mesh);
				int mx = -1;
				foreach (int c in facts.Labels) if (c > mx) mx = c;
				facts.ComponentCount = mx + 1;
			}
			componentCount = facts.ComponentCount;
			return facts.Labels;
		}
	}

	internal static bool[] GetOpenComponentFlagsCached(Mesh mesh)
	{
		// Labels are fetched before taking the lock. The label getter locks the same entry itself.
		var labels = GetFaceComponentLabelsCached(mesh, out _);
		var facts = _topoFacts.GetOrCreateValue(mesh);
		lock (facts)
			return facts.OpenFlags ??= _OpenComponents(mesh, labels);
	}

	internal static Rhino.Geometry.BoundingBox[] GetComponentBoxesCached(Mesh mesh)
	{
		var labels = GetFaceComponentLabelsCached(mesh, out int n);
		var facts = _topoFacts.GetOrCreateValue(mesh);
		lock (facts)
		{
			if (facts.ComponentBoxes is null)
			{
				// Boxes start Empty so the first Union sets them. Faces past the label array, or
				// labelled negative, belong to no box.
				var boxes = new Rhino.Geometry.BoundingBox[n];
				for (int i = 0; i < n; i++) boxes[i] = Rhino.Geometry.BoundingBox.Empty;
				for (int fi = 0; fi < mesh.Faces.Count; fi++)
				{
					int comp = fi < labels.Length ? labels[fi] : -1;
					if (comp < 0) continue;
					var f = mesh.Faces[fi];
					boxes[comp].Union((Point3d)mesh.Vertices[f.A]);
					boxes[comp].Union((Point3d)mesh.Vertices[f.B]);
					boxes[comp].Union((Point3d)mesh.Vertices[f.C]);
					if (f.IsQuad) boxes[comp].Union((Point3d)mesh.Vertices[f.D]);
				}
				facts.ComponentBoxes = boxes;
			}
			return facts.ComponentBoxes;
		}
	}

	/// <summary>Smallest outer ring containing the hole's first vertex, or null.</summary>
	private static IReadOnlyList<Point2d>? _InnermostOuter(IReadOnlyList<Point2d> hole,
		List<IReadOnlyList<Point2d>> outers)
	{
		IReadOnlyList<Point2d>? best = null;
		double bestArea = double.MaxValue;
		foreach (var o in outers)
		{
			// Only the hole's first vertex is tested. Among containing outers, the smallest
			// absolute area wins, so nested outers resolve to the innermost. Ties keep the first.
			if (!PointInRing(hole[0], o)) continue;
			double a = Math.Abs(SignedArea(o));
			if (a < bestArea) { bestArea = a; best = o; }
		}
		return best;
	}

	/// <summary>2D bbox of a path set as (xMin, yMin, xMax, yMax).</summary>
	internal static (double xMin, double yMin, double xMax, double yMax) _PathsBboxXY(PathsD ps)
	{
		// An empty path set returns the inverted box (MaxValue, MaxValue, MinValue, MinValue).
		double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue;
		foreach (var pp in ps)
		foreach (var pt in pp)
		{
			if (pt.x < xMin) xMin = pt.x;
			if (pt.x > xMax) xMax = pt.x;
			if (pt.y < yMin) yMin = pt.y;
			if (pt.y > yMax) yMax = pt.y;
		}
		return (xMin, yMin, xMax, yMax);
	}

	/// <summary>
	/// Turns per-plane 2D clip polygons into 3D mesh geometry: each plane's
	/// outer rings, with the holes they contain, are triangulated and lifted
	/// off the plane into world space by the signed normal lift. Lift and
	/// orientation diagnostics go to the profile.
	/// </summary>
	public static void TriangulateAndLift(
		IReadOnlyList<SsReceiverPlaneV2>    planes,
		IReadOnlyList<SsClippedShadow2D>    clipped,
		Mesh                                mesh,
		double                              liftAlongNormal = 0.0,
		Vector3d                            sunDir = default,
		INodeProfileReporter?               profile = null,
		string                              profileTag = "lift",
		SsFaceSnapIndex?                    faceSnap = null,
		SsShadowTraceContext?               trace = null)
	{
		int diag_planesLifted = 0, diag_litSignFlipped = 0, diag_litNoSignFlip = 0;
		double diag_sumLiftZSigned = 0.0;
		double diag_minLiftZ = double.PositiveInfinity;
		double diag_maxLiftZ = double.NegativeInfinity;
		int diag_orientH = 0, diag_orientV = 0, diag_orientA = 0;
		int diag_liftMostlyZ = 0, diag_liftMostlyXY = 0, diag_liftMixed = 0;
		int diag_hOrientButXYLift = 0;
		// Baselines of the running earcut and triangle totals. The counters below report only this
		// call's delta.
		int diag_baseEarcut = LastEarcutFailureCount;
		int diag_baseTris = LastTrianglesEmitted;
		foreach (var cs in clipped)
		{
			if (cs.PlaneIndex < 0 || cs.PlaneIndex >= planes.Count) continue;
			if (cs.Rings.Count == 0) continue;
			var plane = planes[cs.PlaneIndex].Frame;
			// Plain dot of plane normal and sun. Its sign selects both the lift sign and
			// eyeSunDir.
			var rawDot = plane.ZAxis.X * sunDir.X + plane.ZAxis.Y * sunDir.Y + plane.ZAxis.Z * sunDir.Z;
			var liftVec = SignedNormalLift(plane.ZAxis, sunDir, liftAlongNormal);
			diag_planesLifted++;
			// Diagnostic: count planes where the sign flip fires (rawDot > 0)
			// vs where it doesn't (rawDot <= 0).
			if (rawDot > 0) diag_litSignFlipped++; else diag_litNoSignFlip++;
			diag_sumLiftZSigned += liftVec.Z;
			if (liftVec.Z < diag_minLiftZ) diag_minLiftZ = liftVec.Z;
			if (liftVec.Z > diag_maxLiftZ) diag_maxLiftZ = liftVec.Z;
			var orient = OrientationClassifier.Classify(plane.ZAxis);
			if (orient == "horizontal") diag_orientH++;
			else if (orient == "vertical") diag_orientV++;
			else diag_orientA++;
			double absLiftZ = Math.Abs(liftVec.Z);
			double absLiftXY = Math.Sqrt(liftVec.X * liftVec.X + liftVec.Y * liftVec.Y);
			// The 4× ratio splits lift into classes. For example, lift (0.1, 0, 0.5) has |z| = 0.5
			// > 4 × 0.1, so it counts as mostly Z.
			if (absLiftZ > 4.0 * absLiftXY) diag_liftMostlyZ++;
			else if (absLiftXY > 4.0 * absLiftZ) diag_liftMostlyXY++;
			else diag_liftMixed++;
			// Horizontal plane with lift mostly in plane XY.
			if (orient == "horizontal" && absLiftXY > absLiftZ)
			{
				diag_hOrientButXYLift++;
				if (profile is not null)
				{
					int capturedIdx = cs.PlaneIndex;
					var capturedN = plane.ZAxis;
					var capturedLift = liftVec;
					profile.Sample($"{profileTag}.h-orient-xy-lift", () => new
					{
						plane_idx = capturedIdx,
						normal    = new[] { capturedN.X, capturedN.Y, capturedN.Z },
						lift_vec  = new[] { capturedLift.X, capturedLift.Y, capturedLift.Z },
						abs_xy    = absLiftXY,
						abs_z     = absLiftZ,
					});
				}
			}
			if (profile is not null)
			{
				int capturedIdx = cs.PlaneIndex;
				var capturedN = plane.ZAxis;
				var capturedLift = liftVec;
				var capturedOrigin = plane.Origin;
				var capturedSun = sunDir;
				int capturedRings = cs.Rings.Count;
				// Compute per-plane zmin/zmax of the clipped region (plane-local
				// 2D rings transformed to world via plane frame, plus the lift).
				double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;
				foreach (var ring in cs.Rings)
				foreach (var p in ring)
				{
					// World Z of a plane-local point. For example, with origin Z 2, XAxis.Z 0,
					// YAxis.Z 1, p.Y 3 and lift Z 0.01, wz is 5.01.
					double wz = capturedOrigin.Z
						+ plane.XAxis.Z * p.X
						+ plane.YAxis.Z * p.Y
						+ capturedLift.Z;
					if (wz < minZ) minZ = wz;
					if (wz > maxZ) maxZ = wz;
				}
				profile.Sample($"{profileTag}.plane", () => new
				{
					plane_idx       = capturedIdx,
					rings           = capturedRings,
					normal          = new[] { capturedN.X, capturedN.Y, capturedN.Z },
					sun             = new[] { capturedSun.X, capturedSun.Y, capturedSun.Z },
					dot             = rawDot,
					sign_flip_fired = rawDot > 0.0,
					lift            = new[] { capturedLift.X, capturedLift.Y, capturedLift.Z },
					plane_origin_z  = capturedOrigin.Z,
					z_world         = new[] { minZ, maxZ },
					zrange          = minZ - capturedOrigin.Z,
				});
			}
			// Even-odd nesting: positive area (CCW) = outer, negative area
			// (CW) = hole. Pair holes with their containing outer.
			var outers = new List<IReadOnlyList<Point2d>>();
			var holes  = new List<IReadOnlyList<Point2d>>();
			foreach (var ring in cs.Rings)
			{
				// Rings with fewer than 3 points are dropped. Zero-area rings count as outers.
				if (ring.Count < 3) continue;
				double signedArea = SignedArea(ring);
				if (signedArea >= 0) outers.Add(ring);
				else holes.Add(ring);
			}
			// Per-plane trace flag: is this plane in the trace filter?
			bool traceThisPlane = trace is not null && trace.Planes.Contains(cs.PlaneIndex);
			// Planes with rawDot > 0 face along -normal, the others along +normal.
			Vector3d eyeSunDir = rawDot > 0 ? -plane.ZAxis : plane.ZAxis;
			foreach (var ring in outers)
			{
				var localHoles = new List<IReadOnlyList<Point2d>>();
				// Each hole goes to exactly one outer, the innermost containing its first vertex.
				// A hole that no outer contains is never triangulated.
				foreach (var h in holes) if (ReferenceEquals(_InnermostOuter(h, outers), ring)) localHoles.Add(h);
				TriangulateOuter(ring, localHoles, plane, mesh, liftVec, faceSnap,
					cs.PlaneIndex, eyeSunDir, traceThisPlane);
			}
		}
		// The average divides by diag_planesLifted, which this guard keeps above zero.
		if (profile is not null && diag_planesLifted > 0)
		{
			profile.Counter($"{profileTag}.planes-with-rings", diag_planesLifted);
			profile.Counter($"{profileTag}.planes-sign-flipped", diag_litSignFlipped);
			profile.Counter($"{profileTag}.planes-sign-unflipped", diag_litNoSignFlip);
			profile.Add($"{profileTag}.avg-lift-z", diag_sumLiftZSigned / diag_planesLifted);
			profile.Add($"{profileTag}.min-lift-z", diag_minLiftZ);
			profile.Add($"{profileTag}.max-lift-z", diag_maxLiftZ);
			// Per-call earcut failures and emitted triangles.
			profile.Counter($"{profileTag}.earcut-failures",
				LastEarcutFailureCount - diag_baseEarcut);
			profile.Counter($"{profileTag}.tris-emitted",
				LastTrianglesEmitted - diag_baseTris);
			// Orientation and lift-direction breakdown.
			profile.Counter($"{profileTag}.orient-horizontal", diag_orientH);
			profile.Counter($"{profileTag}.orient-vertical",   diag_orientV);
			profile.Counter($"{profileTag}.orient-angled",     diag_orientA);
			profile.Counter($"{profileTag}.lift-mostly-z",     diag_liftMostlyZ);
			profile.Counter($"{profileTag}.lift-mostly-xy",    diag_liftMostlyXY);
			profile.Counter($"{profileTag}.lift-mixed",        diag_liftMixed);
			profile.Counter($"{profileTag}.h-orient-but-xy-lift", diag_hOrientButXYLift);
		}
	}

	/// <summary>
	/// Unlit receiver gate: per receiver plane, classify its faces against the
	/// sun. Planes with lit faces are kept; mixed planes are clipped to their
	/// lit faces when per-face polygons are given. Planes without lit faces
	/// that <see cref="PlaneIsUnlit"/> confirms get an empty sun-visible
	/// region; all others are kept as they are.
	/// </summary>
	internal static IReadOnlyList<SsReceiverPlaneV2> ApplyUnlitReceiverGate(
		IReadOnlyList<SsReceiverPlaneV2>     planes,
		Mesh                                 solveReceiver,
		Mesh                                 fullScene,
		Vector3d                             sunDir,
		INodeProfileReporter?                profile,
		IReadOnlyList<List<(int fi, PathD path)>>? perPlaneFacePolys = null,
		SsFilterLedger?                      ledger = null,
		IReadOnlyList<int>?                  solveToScene = null)
	{
		// This early return hands back the input list itself, not a copy.
		if (planes.Count == 0 || sunDir.IsZero) return planes;

		// Face normals are recomputed in place on the passed meshes, and only when their count
		// doesn't match the face count.
		if (fullScene.FaceNormals.Count != fullScene.Faces.Count)
			fullScene.FaceNormals.ComputeFaceNormals();
		if (solveReceiver.FaceNormals.Count != solveReceiver.Faces.Count)
			solveReceiver.FaceNormals.ComputeFaceNormals();

		var faceComponent = GetFaceComponentLabelsCached(fullScene, out int ncomp);
		var componentOpen = GetOpenComponentFlagsCached(fullScene);

		// The map tolerance is 1e-4 of the scene diagonal. For example, a 500-unit diagonal gives
		// 0.05.
		double mapTol = fullScene.GetBoundingBox(true).Diagonal.Length * 1e-4;
		var result = new SsReceiverPlaneV2[planes.Count];
		int gated = 0, mixedSubset = 0, mixedEmpty = 0;
		int diag_mapQueries = 0, diag_mapMismatch = 0;
		var emptyRegion = new List<Polyline>(0);

		// The face map is exact when solve and scene are the same mesh or a
		// solve→scene map is given; otherwise prime the scene's closest-point
		// search once up front.
		bool identity = ReferenceEquals(solveReceiver, fullScene);
		bool exact = identity || solveToScene is not null;
		profile?.Counter("sun-occlusion.unlit-map-exact", exact ? 1 : 0);
		using (ProfileTimer.Start(profile, "sun-occlusion.unlit-prime-ms"))
			if (!exact && fullScene.Faces.Count > 0)
				fullScene.ClosestMeshPoint(_FaceCenter(fullScene, 0), mapTol);

		// A solve face's normal; null when the index is outside the solve mesh.
		Vector3d? FaceNormal(int fi) =>
			(uint)fi < (uint)solveReceiver.FaceNormals.Count ? solveReceiver.FaceNormals[fi] : null;

		// A solve face's scene face (exact through the map, else the closest scene face to its centre), with
		// whether that face's component is open and the scene face's normal; null when it cannot be mapped.
		(bool mapped, Vector3d n)? FaceOutward(int fi)
		{
			// sf = -2 means no map is available, so a closest-point probe is used. sf = -1 means
			// the map has no entry for this face, which makes the face unmappable.
			int sf = identity ? fi : solveToScene is not null ? ((uint)fi < (uint)solveToScene.Count ? solveToScene[fi] : -1) : -2;
			// Verify mode probes even when the map is exact. A mismatch is counted and logged, but
			// the mapped face still wins.
			if (sf == -2 || (VerifyUnlitFaceMap && !identity))
			{
				diag_mapQueries++;
				int probe = (uint)fi < (uint)solveReceiver.Faces.Count
					? fullScene.ClosestMeshPoint(_FaceCenter(solveReceiver, fi), mapTol)?.FaceIndex ?? -1 : -1;
				if (sf != -2 && sf != probe) { diag_mapMismatch++; _LogFaceMapMismatch(solveReceiver, fullScene, faceComponent, componentOpen, fi, sf, probe); }
				if (sf == -2) sf = probe;
			}
			if (sf < 0 || sf >= fullScene.Faces.Count) return null;
			int c = faceComponent[sf];
			// The first element is true when the scene face's component is open, meaning it has a
			// naked edge.
			return (c >= 0 && c < componentOpen.Length && componentOpen[c], fullScene.FaceNormals[sf]);
		}

		for (int pi = 0; pi < planes.Count; pi++)
		{
			// Cancellation is checked every 32 planes (pi = 0, 32, 64, …).
			if ((pi & 31) == 0) CancelSignal.ThrowIfRequested();
			var plane = planes[pi];
			// Lit classification uses solve-mesh normals. The unlit confirmation below uses the
			// mapped scene normals.
			var (anyLit, keptFaces) = ClassifyLitFaces(plane.FaceIndices, sunDir, FaceNormal);
			if (anyLit)
			{
				// Mixed plane: clip to its lit faces. Without per-face polygons
				// the plane stays unchanged.
				if (keptFaces is not null && perPlaneFacePolys is not null &&
				    pi < perPlaneFacePolys.Count)
				{
					var subset = LitSubsetRegion(plane, keptFaces, perPlaneFacePolys[pi]);
					result[pi] = plane.WithSunVisible(subset);
					mixedSubset++;
					// An empty lit subset is recorded as Dropped, a non-empty one as Reduced.
					if (subset.Count == 0) { mixedEmpty++; ledger?.Record(SsFilterLedger.Stage.Unlit, pi, SsFilterLedger.Verdict.Dropped); }
					else ledger?.Record(SsFilterLedger.Stage.Unlit, pi, SsFilterLedger.Verdict.Reduced);
				}
				else { result[pi] = plane; ledger?.Record(SsFilterLedger.Stage.Unlit, pi, SsFilterLedger.Verdict.Kept); }
				continue;
			}
			// True confirms the plane unlit, and it gets an empty sun-visible region.
			bool litProbe = PlaneIsUnlit(plane.FaceIndices, sunDir, FaceOutward);
			if (litProbe)
			{
				result[pi] = plane.WithSunVisible(emptyRegion);
				gated++;
				ledger?.Record(SsFilterLedger.Stage.Unlit, pi, SsFilterLedger.Verdict.Dropped);
			}
			else { result[pi] = plane; ledger?.Record(SsFilterLedger.Stage.Unlit, pi, SsFilterLedger.Verdict.Kept); }
		}
		profile?.Counter("sun-occlusion.unlit-map-queries", diag_mapQueries);
		if (VerifyUnlitFaceMap)
			profile?.Counter("sun-occlusion.unlit-map-mismatch", diag_mapMismatch);
		profile?.Counter("sun-occlusion.unlit-planes-gated", gated);
		profile?.Counter("sun-occlusion.mixed-planes-lit-subset", mixedSubset);
		profile?.Counter("sun-occlusion.mixed-subset-empty", mixedEmpty);
		DiagLog.Info($"[SS-V2.UnlitGate] {gated}/{planes.Count} plane(s) unlit-gated, {mixedSubset} mixed lit-subset");
		return result;
	}

	/// <summary>Per-plane gate body: false for an empty plane, as soon as a
	/// face can't be classified, or as soon as a face has n{dot}sun &lt; -1e-6;
	/// otherwise true when at least one face's info carries a false flag.</summary>
	internal static bool PlaneIsUnlit(IReadOnlyList<int> faceIndices,
	    Vector3d sunDir, Func<int, (bool mapped, Vector3d n)?> faceInfo)
	{
		if (faceIndices.Count == 0) return false;
		bool any = false;
		for (int i = 0; i < faceIndices.Count; i++)
		{
			var info = faceInfo(faceIndices[i]);
			if (info is null) return false;
			var (mapped, n) = info.Value;
			double nd = sunDir.X * n.X + sunDir.Y * n.Y + sunDir.Z * n.Z;
			// Lit means n·sun < -1e-6. Edge-on faces and faces within the tolerance count as not
			// lit.
			if (nd < -1e-6) return false;
			// At least one face in a closed component is required before the plane is confirmed
			// unlit.
			if (!mapped) any = true;
		}
		return any;
	}

	/// <summary>
	/// Returns true if any face of the plane has n{dot}sun &lt; -1e-6, i.e.
	/// its normal opposes the sun direction and the face is lit.
	/// </summary>
	internal static bool AnyFaceLit(IReadOnlyList<int> faceIndices, Vector3d sunDir,
	    Func<int, Vector3d?> faceNormal)
	{
		return ClassifyLitFaces(faceIndices, sunDir, faceNormal).anyLit;
	}

	/// <summary>
	/// Any-lit test (<see cref="AnyFaceLit"/>) that also returns the kept
	/// face subset for MIXED planes (both lit and unlit faces). Faces whose
	/// normal can't be resolved are kept. For a purely lit or purely unlit
	/// plane the subset is null and the plane keeps its full region.
	/// </summary>
	internal static (bool anyLit, List<int>? keptFaces) ClassifyLitFaces(
		IReadOnlyList<int> faceIndices, Vector3d sunDir, Func<int, Vector3d?> faceNormal)
	{
		var kept = new List<int>(faceIndices.Count);
		bool any = false, anyUnlit = false;
		for (int i = 0; i < faceIndices.Count; i++)
		{
			int fi = faceIndices[i];
			var n = faceNormal(fi);
			// Unresolved faces are kept but count as neither lit nor unlit. A plane whose faces
			// are all unresolved returns (false, null).
			if (n is null) { kept.Add(fi); continue; }
			double nd = sunDir.X * n.Value.X + sunDir.Y * n.Value.Y + sunDir.Z * n.Value.Z;
			if (nd < -1e-6) { any = true; kept.Add(fi); }
			else            { anyUnlit = true; }
		}
		// A subset is returned only when the plane has both lit and unlit faces.
		return (any, (any && anyUnlit) ? kept : null);
	}

	/// <summary>
	/// Clip a mixed plane's region to the union of the per-face polygons of
	/// its kept faces. Returns the original region when there are no per-face
	/// polygons or none of them belongs to a kept face.
	/// </summary>
	internal static IReadOnlyList<Polyline> LitSubsetRegion(
		SsReceiverPlaneV2 plane, List<int> keptFaces,
		List<(int fi, PathD path)> facePolys)
	{
		// A previously narrowed sun-visible region is clipped further, so the gates compound
		// rather than restart from Region2D.
		var region = plane.Region2DSunVisible ?? plane.Region2D;
		// A null region comes back as an empty list, never as null.
		if (region is null || region.Count == 0) return region ?? (IReadOnlyList<Polyline>)new List<Polyline>(0);
		if (facePolys is null || facePolys.Count == 0) return region;
		var keep = new HashSet<int>(keptFaces);
		var subject = new PathsD(keptFaces.Count);
		foreach (var (fi, path) in facePolys)
			if (keep.Contains(fi)) subject.Add(path);
		if (subject.Count == 0) return region;
		// The region is intersected with the union of the kept faces' polygons, so overlapping
		// face polygons don't double-count.
		var clipped = SsClipper2Ops.Intersect(SsShadowV2.RegionToPathsD(region), SsClipper2Ops.Union(subject));
		return SsShadowV2.PathsDToPolylines(clipped);
	}

	/// <summary>
	/// Seeds the filter ledger with the stages that ran before the shadow
	/// solve: every plane is kept at orientation, its orientation class is
	/// recorded (1 horizontal, 2 vertical, 3 angled), and extraction is kept
	/// only where the plane has a region.
	/// </summary>
	private static SsFilterLedger _SeedLedger(IReadOnlyList<SsReceiverPlaneV2> planesWithRegions, int orientationDropped)
	{
		// Every listed plane is Kept at orientation. Planes dropped there are absent from the list
		// and appear only in OrientationDropped.
		var ledger = new SsFilterLedger(planesWithRegions.Count) { OrientationDropped = orientationDropped };
		ledger.RecordAll(SsFilterLedger.Stage.Orientation, SsFilterLedger.Verdict.Kept);
		for (int pi = 0; pi < planesWithRegions.Count; pi++)
		{
			var plane = planesWithRegions[pi];
			ledger.RecordOrientation(pi, OrientationClassifier.Classify(plane.Frame.ZAxis) switch
			{
				"horizontal" => 1,
				"vertical" => 2,
				_ => 3,
			});
			ledger.Record(SsFilterLedger.Stage.Extraction, pi,
				plane.Region2D is { Count: > 0 } ? SsFilterLedger.Verdict.Kept : SsFilterLedger.Verdict.Dropped);
		}
		return ledger;
	}
}
