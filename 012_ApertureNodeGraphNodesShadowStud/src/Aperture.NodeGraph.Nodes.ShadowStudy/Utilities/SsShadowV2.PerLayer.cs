/*
 * Builds shadow meshes on a receiver mesh for an ordered list of caster layers and one sun
 * direction. Receiver planes and base regions are resolved first, then narrowed in turn by sun
 * occlusion, an unlit-receiver gate and interior carving. After that, a layer loop accumulates
 * clipped shadow regions per plane, and rings are filtered into meshes and loops. A filter ledger
 * records a verdict per plane at each stage and is flushed once. The file also holds helpers that
 * triangulate 2D rings onto a plane, drop receiver faces of excluded layers with a face map to
 * compose, and find caster faces lying on a receiver plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using ComputeSharp;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
	public static partial class SsShadowV2
	{
		// ── Per-layer orchestrator ───────────────────────────────────────
		public static SsShadowV2Result BuildShadowMeshesPerLayer(
			Mesh receiver,
			IReadOnlyList<Mesh> castersInOrder,
			Vector3d sunDir,
			bool includeHorizontal = true,
			bool includeVertical = true,
			bool includeAngled = true,
			INodeProfileReporter profile = null,
			SsViewportFootprint? viewport = null,
			SsBakedStack bakedKey = null,
			double silhouetteMinLengthSceneUnits = 0.0,
			double minRingAreaSceneUnits = 0.0,
			SsShadowTraceContext trace = null,
			Mesh carveMesh = null,
			// ── Cascade culls ──
			int casterStart = 0,
			IReadOnlyList<int> analyzedIndices = null,
			Func<int, bool> receiverFaceContributes = null,
			IReadOnlyList<int> receiverToCarveFaceMap = null)
		{
			// Later phases call the profile without null checks, so a null reporter becomes the
			// null reporter.
			profile ??= NodeProfileReporter.Null;
			var wall = new SsWallClock(profile);
			// Output lists are sized by caster count and aliased as locals, so every early return
			// still hands back the same, possibly empty, lists.
			var slots = new _LayerSlots(castersInOrder.Count);
			var shadowMeshes = slots.Meshes;
			var shadowLoops = slots.Loops3D;
			var shadowNetClipped = slots.NetClipped;
			var receiverPlanesOut = new List<SsReceiverPlaneV2>();
			var silhouettesOut = slots.Silhouettes;
			var projectionsOut = slots.Projections;
			var footprintsOut = slots.Footprints;
			var rawUnionOut = slots.RawUnion;
			var afterFootprintOut = slots.AfterFootprint;
			var afterRegionOut = slots.AfterRegion;

			// An empty receiver returns the empty slot lists, with every diagnostic output null.
			if (receiver == null || receiver.Faces.Count == 0) return new SsShadowV2Result(shadowMeshes, shadowLoops, shadowNetClipped, receiverPlanesOut,
				null, null, null, null, null, null, null, null, null, null, null);

			// A zero sun vector gives no projection direction, so nothing is cast.
			if (sunDir.IsZero) return new SsShadowV2Result(shadowMeshes, shadowLoops, shadowNetClipped, receiverPlanesOut,
				null, null, null, null, null, null, null, null, null, null, null);

			// Besides the planes, this yields the base regions per plane and the face total that
			// seeds the ledger; if it fails, the result is empty like the guards above.
			if (!_ResolvePlanesAndRegions(receiver, bakedKey, includeHorizontal, includeVertical, includeAngled,
					receiverFaceContributes, wall, profile,
					out var planes, out var baseRegionsPerPlane, out int facesTotal))
			{
				return new SsShadowV2Result(shadowMeshes, shadowLoops, shadowNetClipped, receiverPlanesOut,
					null, null, null, null, null, null, null, null, null, null, null);
			}
			receiverPlanesOut.AddRange(planes);
			SsPlaneStabilityProbe.Report(planes, profile);
			// The ledger starts from every resolved plane so each later stage can record Kept or
			// Dropped against the same plane index.
			var ledger = _SeedLedger(planes, facesTotal);

			using (wall.Phase("sun-occlusion.ms")) using (DiagLog.Time($"[SS-V2.SunOcclusion] {planes.Count} planes"))
			{
				planes = ComputeSunVisibleRegions(
					planes, sunDir,
					receiver.GetBoundingBox(true), profile, ledger);
			}
			CancelSignal.ThrowIfRequested();

			using (wall.Phase("sun-occlusion.unlit-gate-ms"))
			{
				// The gate tests against carveMesh when one is given, and the receiver-to-carve
				// face map is passed only in that case.
				planes = ApplyUnlitReceiverGate(planes, receiver, carveMesh ?? receiver, sunDir, profile, baseRegionsPerPlane, ledger,
					carveMesh == null ? null : receiverToCarveFaceMap);
			}
			trace?.ResolvePlanes(receiver, planes, pad: 0.25);

			using (wall.Phase("core.interior-carve-ms")) using (DiagLog.Time($"[SS-V2.InteriorCarve] {planes.Count} planes"))
			{
				planes = CarveInteriorRegions(
					planes, carveMesh ?? receiver, profile, trace, ledger);
			}
			// The stages above replace the plane list, so the published planes are reset to the
			// carved set.
			receiverPlanesOut.Clear();
			receiverPlanesOut.AddRange(planes);

			// Holds one empty path set per plane, filled by the layer loop; indices match planes.
			var regionsPerPlane = new Clipper2Lib.PathsD[planes.Count];
			for (int i = 0; i < regionsPerPlane.Length; i++) regionsPerPlane[i] = new Clipper2Lib.PathsD();

			// Face-snap index — built once per receiver.
			SsFaceSnapIndex faceSnap;
			// Built from the base regions rather than the narrowed planes, and passed on to ring
			// geometry.
			using (wall.Phase("core.face-snap-ms")) faceSnap = new SsFaceSnapIndex(receiver, baseRegionsPerPlane, sunDir);

			// Offset groups, built once and indexed by plane for the whole layer loop.
			SsOffsetGroup[][] offsetGroupsByPlane;
			using (wall.Phase("offset-groups.build-ms"))
				offsetGroupsByPlane = _BuildOffsetGroups(planes, receiver, baseRegionsPerPlane, sunDir, profile);

			SsInteractionExtent extent;
			using (wall.Phase("core.layer-loop-ms")) using (DiagLog.Time($"[SS-V2.PerLayer] {castersInOrder.Count} casters x {planes.Count} planes"))
			{
				// A null analyzedIndices becomes an empty array, so the loop never sees null.
				_RunLayerLoop(castersInOrder, casterStart, analyzedIndices ?? Array.Empty<int>(), sunDir, silhouetteMinLengthSceneUnits, planes, regionsPerPlane,
				viewport, trace, profile,
				shadowNetClipped, silhouettesOut, projectionsOut, footprintsOut,
				rawUnionOut, afterFootprintOut, afterRegionOut,
				out extent, offsetGroupsByPlane, ledger);
			}
			// Per-plane ExtentActive verdicts exist only when the loop produced an extent, and
			// they must be recorded before the ledger is flushed.
			ledger.ExtentBuilt = extent != null;
			if (extent != null)
				for (int i = 0; i < planes.Count; i++)
					ledger.Record(SsFilterLedger.Stage.ExtentActive, i,
						extent.IsPlaneActive(i) ? SsFilterLedger.Verdict.Kept : SsFilterLedger.Verdict.Dropped);
			SsFilterLedgerReport.Flush(ledger, profile);

			// This stage consumes shadowNetClipped as filled by the layer loop and writes the
			// final meshes and loops.
			using (wall.Phase("core.ring-geometry-ms"))
				FilterRingsAndBuildGeometry(planes, shadowNetClipped, shadowMeshes, shadowLoops, sunDir, faceSnap, minRingAreaSceneUnits, profile, trace);

			List<Polyline> faceBoundaryOut;
			List<Polyline> regionAreaOut;
			using (wall.Phase("core.debug-curves-ms"))
				(faceBoundaryOut, regionAreaOut) = _BuildRegionDebugCurves(planes, sunDir);

			// Flushed after the last phase so every timed section is reported.
			wall.Flush();

			return new SsShadowV2Result(
				shadowMeshes, shadowLoops, shadowNetClipped,
				receiverPlanesOut, baseRegionsPerPlane,
				silhouettesOut, projectionsOut, footprintsOut, faceBoundaryOut, regionAreaOut,
				rawUnionOut, afterFootprintOut, afterRegionOut,
				faceSnap,
				BuildExtentOutline(extent, planes));
		}

		// ── Earcut projection (per-vertex) ───────────────────────────────

		private static void TriangulateOuter(
			IReadOnlyList<Point2d> outer, IReadOnlyList<IReadOnlyList<Point2d>> holes,
			Plane plane, Mesh mesh, Vector3d lift,
			SsFaceSnapIndex faceSnap, int planeIdx,
			Vector3d visSide = default, bool traced = false)
		{
			// The flat coordinate array and the vertex array share one index order, outer ring
			// first and then each hole, which is what the Earcut indices refer to.
			int total = outer.Count;
			foreach (var h in holes) total += h.Count;

			// Per-plane snap extent along the plane normal; only computed when tracing.
			double snapMin = double.MaxValue, snapMax = double.MinValue;

			// Maps a plane-local point to world through the plane axes plus the lift offset, then
			// snaps it. When traced, it records the snap's signed shift along the plane normal: a
			// point snapped 0.02 toward ZAxis gives d = 0.02.
			Point3d Lift(Point2d x)
			{
				var raw = plane.Origin + plane.XAxis * x.X + plane.YAxis * x.Y + lift;
				var snapped = faceSnap?.Snap(planeIdx, plane, x.X, x.Y, raw) ?? raw;
				if (traced)
				{
					double d = (snapped.X - raw.X) * plane.ZAxis.X + (snapped.Y - raw.Y) * plane.ZAxis.Y
							 + (snapped.Z - raw.Z) * plane.ZAxis.Z;
					if (d < snapMin) snapMin = d;
					if (d > snapMax) snapMax = d;
				}
				return snapped;
			}

			var xy = new double[total * 2];
			var verts = new Point3d[total];
			int n = 0;
			for (int i = 0; i < outer.Count; i++)
			{
				xy[n * 2] = outer[i].X; xy[n * 2 + 1] = outer[i].Y;
				verts[n] = Lift(outer[i]);
				n++;
			}
			// In Earcut's format, each hole entry is its starting vertex index in the flat array.
			// With a 4-point outer ring and a 3-point hole, hole[0] = 4 and total = 7.
			var hole = holes.Count == 0 ? Array.Empty<int>() : new int[holes.Count];
			for (int h = 0; h < holes.Count; h++)
			{
				hole[h] = n;
				for (int i = 0; i < holes[h].Count; i++)
				{
					xy[n * 2] = holes[h][i].X; xy[n * 2 + 1] = holes[h][i].Y;
					verts[n] = Lift(holes[h][i]);
					n++;
				}
			}

			// Returns a flat list of index triples into verts; an empty list means triangulation
			// produced nothing.
			var tris = Earcut.earcut(xy, hole, 2);

			// A failed triangulation is otherwise silent: count each failed attempt.
			if (traced) _NoteFill(planeIdx, outer.Count, tris.Count / 3, snapMin, snapMax,
				verts.Length > 0 ? verts[0] : Rhino.Geometry.Point3d.Origin, plane.ZAxis);

			// A failed ring adds no vertices or faces, and only the shared counter shows it.
			if (tris.Count == 0)
			{
				System.Threading.Interlocked.Increment(ref LastEarcutFailureCount);
				return;
			}

			System.Threading.Interlocked.Add(ref LastTrianglesEmitted, tris.Count / 3);

			// Detect the triangle winding from the first non-degenerate triangle and
			// reverse it when its normal points away from visSide.
			bool reverseWinding = false;
			// A zero visSide, the default, keeps Earcut's winding unchanged.
			if (visSide.X != 0 || visSide.Y != 0 || visSide.Z != 0)
			{
				for (int i = 0; i < tris.Count; i += 3)
				{
					var a = verts[tris[i]];
					var c1 = verts[tris[i + 1]] - a;
					var c2 = verts[tris[i + 2]] - a;
					var fn = Vector3d.CrossProduct(c1, c2);
					if (fn.SquareLength < 1e-18) continue; // degenerate, try next
					// A negative dot product means the first usable triangle faces away from
					// visSide, and all triangles of this ring are then flipped together.
					reverseWinding = (fn * visSide) < 0; // dot product with visSide
					break;
				}
			}

			// The mesh may already hold earlier rings, so the triangle indices are offset by the
			// current vertex count.
			int baseIdx = mesh.Vertices.Count;
			for (int i = 0; i < verts.Length; i++)
				mesh.Vertices.Add(verts[i]);

			for (int i = 0; i < tris.Count; i += 3)
			{
				if (reverseWinding)
					mesh.Faces.AddFace(baseIdx + tris[i + 2], baseIdx + tris[i + 1], baseIdx + tris[i]);
				else
					mesh.Faces.AddFace(baseIdx + tris[i], baseIdx + tris[i + 1], baseIdx + tris[i + 2]);
			}
		}

		// ── Receiver face filtering ─────────────────────────────────────
		//
		// Returns a new receiver mesh without the faces of cut-away layers and of
		// layers that neither receive shadow nor occlude (unused vertices compacted),
		// plus a rebaked SsBakedStack. Returns the input unchanged when nothing is
		// excluded or the receiver has fewer faces than BuildingFaceCount.

		public static Mesh FilterNonReceivingFaces(
			Mesh receiver, SsBakedStack baked,
			out SsBakedStack rebaked)
			=> FilterNonReceivingFaces(receiver, baked, out rebaked, out _);

		// Same filter, plus the compaction map: faceMap[newIndex] = original face
		// index. faceMap stays null when the input is returned unchanged.
		public static Mesh FilterNonReceivingFaces(
			Mesh receiver, SsBakedStack baked,
			out SsBakedStack rebaked,
			out int[] faceMap)
		{
			rebaked = baked;
			faceMap = null;

			bool any = false;
			// Quick scan: if no layer is cut away or both non-receiving and non-occluding, the
			// receiver is returned unchanged.
			foreach (var (layer, _) in baked.CasterMeshes)
				if (layer.IsCutaway || (!layer.ReceivesShadow && !layer.Occludes)) { any = true; break; }
			if (!any) return receiver;

			// Faces below BuildingFaceCount belong to the per-layer offsets; a smaller receiver
			// cannot be indexed by them.
			if (receiver.Faces.Count < baked.BuildingFaceCount) return receiver;

			var exclude = new HashSet<int>();
			int n = baked.CasterMeshes.Count;
			for (int i = 0; i < n; i++)
			{
				var layer = baked.CasterMeshes[i].Layer;
				if (!(layer.IsCutaway || (!layer.ReceivesShadow && !layer.Occludes))) continue;
				int start = baked.CasterFaceOffsets[i];
				// A layer's faces run to the next layer's offset, and for the last layer to
				// BuildingFaceCount. Faces at or past BuildingFaceCount are never excluded.
				int end = (i + 1 < n) ? baked.CasterFaceOffsets[i + 1] : baked.BuildingFaceCount;
				for (int f = start; f < end; f++) exclude.Add(f);
			}
			if (exclude.Count == 0) return receiver;

			var filtered = new Mesh();
			var vmap = new Dictionary<int, int>();

			// Prefix counts. Five faces with {1, 2} excluded give [0, 1, 1, 1, 2, 3], so original
			// face 3 becomes new face 1.
			var keptBefore = new int[receiver.Faces.Count + 1]; // keptBefore[i] = #kept faces with index < i

			// A vertex is copied on first use only, so unreferenced vertices are dropped and new
			// vertex order follows face order.
			int MapVert(int vi)
			{
				if (vmap.TryGetValue(vi, out int mapped)) return mapped;
				mapped = filtered.Vertices.Add((Point3d)receiver.Vertices[vi]);
				vmap[vi] = mapped;
				return mapped;
			}

			// The clamp lets an offset equal to the face count map to the total number of kept
			// faces.
			int NewIndexOf(int originalFace)
				=> keptBefore[Math.Min(originalFace, receiver.Faces.Count)];

			var kept = new List<int>(receiver.Faces.Count);
			for (int i = 0; i < receiver.Faces.Count; i++)
			{
				bool cull = exclude.Contains(i);
				keptBefore[i + 1] = keptBefore[i] + (cull ? 0 : 1);
				if (cull) continue;
				kept.Add(i);
				var f = receiver.Faces[i];
				if (f.IsQuad) filtered.Faces.AddFace(MapVert(f.A), MapVert(f.B), MapVert(f.C), MapVert(f.D));
				else filtered.Faces.AddFace(MapVert(f.A), MapVert(f.B), MapVert(f.C));
			}
			filtered.FaceNormals.ComputeFaceNormals();

			// Rebase caster face offsets onto the compacted face indices.
			var rebasedOffsets = new int[n];
			for (int i = 0; i < n; i++) rebasedOffsets[i] = NewIndexOf(baked.CasterFaceOffsets[i]);

			// Caster meshes pass through unchanged; only the receiver mesh and its face offsets
			// are rebased onto the compacted indices.
			rebaked = new SsBakedStack(
				baked.Source,
				baked.BuildingMesh,
				baked.CasterMeshes,
				baked.GroundZ,
				filtered,
				rebasedOffsets,
				NewIndexOf(baked.BuildingFaceCount),
				null,
				false);

			// faceMap[newIndex] is the original face index, in ascending original order.
			faceMap = kept.ToArray();
			return filtered;
		}

		// Composes two face maps: composed[i] = filterMap[cullMap[i]], or -1 when
		// cullMap[i] is outside filterMap. A null map means that step did nothing.
		internal static int[] ComposeReceiverFaceMap(int[] filterMap, int[] cullMap)
		{
			if (cullMap == null) return filterMap;      // no cull → unchanged
			if (filterMap == null) return cullMap;      // cull-only → cull map alone
			var composed = new int[cullMap.Length];
			for (int i = 0; i < cullMap.Length; i++)
			{
				int fi = cullMap[i];
				// With filterMap = [0, 3, 4] and cullMap = [2, 0], this gives [4, 0]; a cull index
				// of 5 would give -1.
				composed[i] = (fi >= 0 && fi < filterMap.Length) ? filterMap[fi] : -1;
			}
			return composed;
		}

		// For each receiver plane, the caster faces facing against the sun whose
		// vertices all lie within planeTol of the plane.
		private static IReadOnlyList<HashSet<int>> ComputePlaneCoplanarCasterFaces(
		Mesh casterMesh, IReadOnlyList<SsReceiverPlaneV2> planes, Vector3d sunDir,
		double planeTol = 0.1,
		// Null = all planes are tested; otherwise only planes the extent marks active.
		SsInteractionExtent extent = null)
		{
			// An entry stays null unless at least one face lies on that plane.
			var result = new HashSet<int>[planes.Count]; // null = plane touches nothing
			if (casterMesh.Faces.Count == 0) return result;
			// Normals are recomputed only when their count disagrees with the face count, which
			// mutates the caller's mesh.
			if (casterMesh.FaceNormals.Count != casterMesh.Faces.Count)
				casterMesh.FaceNormals.ComputeFaceNormals();

			// ── Per-plane prefilter: inflated world AABB ────────────────
			var tree = new RTree();
			int treeCount = 0;
			for (int pi = 0; pi < planes.Count; pi++)
			{
				if (extent != null && !extent.IsPlaneActive(pi)) continue;
				var pb = planes[pi].WorldBbox;
				if (pb == null || !pb.Value.IsValid) continue;
				var inf = pb.Value;
				// Inflating by the tolerance keeps faces that lie within planeTol of the plane but
				// just outside its tight box.
				inf.Inflate(planeTol);
				tree.Insert(inf, pi);
				treeCount++;
			}
			// When no plane has a valid box, every active plane is tested directly instead of
			// through the tree.
			bool hasTree = treeCount > 0;

			for (int fi = 0; fi < casterMesh.Faces.Count; fi++)
			{
				Vector3d n = casterMesh.FaceNormals[fi];
				// A zero normal cannot be unitized, so a degenerate face is skipped.
				if (!n.Unitize()) continue;
				// Faces whose normal has a zero or positive dot product with sunDir are skipped,
				// so only faces facing against the sun direction remain.
				if (n.X * sunDir.X + n.Y * sunDir.Y + n.Z * sunDir.Z >= 0) continue;

				var face = casterMesh.Faces[fi];
				Point3d vA = casterMesh.Vertices[face.A];
				Point3d vB = casterMesh.Vertices[face.B];
				Point3d vC = casterMesh.Vertices[face.C];
				bool hasD = face.IsQuad;
				Point3d vD = hasD ? casterMesh.Vertices[face.D] : default(Point3d);

				void TestPlane(int pi)
				{
					var plane = planes[pi].Frame;
					// A face counts for a plane only if all three or four of its vertices are
					// within planeTol, as DistFromPlane measures it.
					if (DistFromPlane(vA, plane) > planeTol) return;
					if (DistFromPlane(vB, plane) > planeTol) return;
					if (DistFromPlane(vC, plane) > planeTol) return;
					if (hasD && DistFromPlane(vD, plane) > planeTol) return;
					(result[pi] ??= new HashSet<int>()).Add(fi);
				}

				if (hasTree)
				{
					// Query facet's bbox against the inflated plane bboxes only.
					var fb = BoundingBox.Empty;
					fb.Union(vA); fb.Union(vB); fb.Union(vC);
					if (hasD) fb.Union(vD);
					var candidates = new List<int>(8);
					// Candidates are collected first and tested after the search returns, so the
					// tree callback only gathers plane indices.
					tree.Search(fb, (_, a) => { candidates.Add(a.Id); });
					foreach (int pi in candidates) TestPlane(pi);
				}
				else
				{
					for (int pi = 0; pi < planes.Count; pi++)
						if (extent == null || extent.IsPlaneActive(pi)) TestPlane(pi);
				}
			}
			return result;
		}
	}
}
