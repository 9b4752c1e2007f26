/*
 * Clips each caster layer's projected shadow silhouettes against receiver planes, and prepares the
 * per-plane receiver data that clipping needs: regions, occluding regions and face offset groups.
 * Caster mesh faces can be labelled by edge-connected component, and components whose XY bounding
 * boxes overlap or touch are then merged under one label. Per layer, projections and caster
 * footprints are bucketed by plane index. The planes are clipped in parallel, each writing only
 * its own array slot, and the slots are merged serially afterwards. Trace helpers append lines to
 * one temp file under a shared lock.
 */
using System.Collections.Concurrent;
using System.Text;
using Clipper2Lib;
using ComputeSharp;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Display;
using Rhino.Geometry;

using Aperture.NodeGraph.Core;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static partial class SsShadowV2
{
	/// <summary>
	/// Finds the ranges of the ray parameter t, along ldir from (ox, oy), over which qPlan covers a
	/// strip beside the ray between tMin and tMax. The strip lies on the side picked by the sign of
	/// side. If the normal has almost no horizontal part, the list is empty.
	/// </summary>
	private static List<(double TMin, double TMax)> _CoverageIntervals(PathsD qPlan, double ox, double oy, Vector3d ldir, Vector3d nrm, double tMin, double tMax, int side)
	{
		double nx = nrm.X;
		double ny = nrm.Y;
		double len = Math.Sqrt(nx * nx + ny * ny);
		List<(double, double)> intervals = new List<(double, double)>();
		if (len < 1E-09)
		{
			return intervals;
		}
		// Dividing by the normal's XY length makes nx*inner, ny*inner a horizontal offset of
		// exactly side*PassThroughMargin. For example, nrm=(0,2,5) gives len=2 and an offset of
		// (0, PassThroughMargin), so the strip spans one to two margins from the ray.
		double inner = (double)side * PassThroughMargin / len;
		double outer = 2.0 * inner;
		PathD strip = new PathD(4)
		{
			new PointD(ox + ldir.X * tMin + nx * inner, oy + ldir.Y * tMin + ny * inner),
			new PointD(ox + ldir.X * tMax + nx * inner, oy + ldir.Y * tMax + ny * inner),
			new PointD(ox + ldir.X * tMax + nx * outer, oy + ldir.Y * tMax + ny * outer),
			new PointD(ox + ldir.X * tMin + nx * outer, oy + ldir.Y * tMin + ny * outer)
		};
		PathsD subject = new PathsD { strip };
		// Each intersection piece is one covered stretch of the strip, and overlapping pieces are
		// not merged here.
		foreach (PathD piece in Clipper.Intersect(subject, qPlan, FillRule.NonZero))
		{
			double lo = double.MaxValue;
			double hi = double.MinValue;
			foreach (PointD pt in piece)
			{
				// Projects the vertex onto ldir's XY components relative to the ray origin, so the
				// piece's t extent is its min and max over all vertices.
				double t = (pt.x - ox) * ldir.X + (pt.y - oy) * ldir.Y;
				if (t < lo)
				{
					lo = t;
				}
				if (t > hi)
				{
					hi = t;
				}
			}
			// Pieces that collapse to a single t value add no interval.
			if (hi > lo)
			{
				intervals.Add((lo, hi));
			}
		}
		return intervals;
	}

	/// <summary>
	/// Builds a rectangle spanned by t0..t1 along the ray from (ox, oy) and world heights z0..z1,
	/// expressed in pf's local 2D coordinates. The ring is reoriented so Clipper.Area is
	/// non-negative, whichever way ldir and the plane axes point.
	/// </summary>
	private static PathD _RectUV(Plane pf, double ox, double oy, Vector3d ldir, double t0, double t1, double z0, double z1)
	{
		PathD rect = new PathD(4)
		{
			Map(t0, z0),
			Map(t1, z0),
			Map(t1, z1),
			Map(t0, z1)
		};
		if (Clipper.Area(rect) < 0.0)
		{
			rect.Reverse();
		}
		return rect;
		// Maps (t, z) to a world point on the ray at height z. It then takes dot products of its
		// offset from pf.Origin with the plane's X and Y axes.
		PointD Map(double t, double z)
		{
			double px = ox + ldir.X * t;
			double py = oy + ldir.Y * t;
			double dx = px - pf.Origin.X;
			double dy = py - pf.Origin.Y;
			double dz = z - pf.Origin.Z;
			return new PointD(dx * pf.XAxis.X + dy * pf.XAxis.Y + dz * pf.XAxis.Z, dx * pf.YAxis.X + dy * pf.YAxis.Y + dz * pf.YAxis.Z);
		}
	}

	/// <summary>
	/// Appends one line with the XY bounds and ring counts of the union and the region for a layer
	/// and plane. The lock serialises writes from parallel plane workers, and an exception from the
	/// write is discarded so tracing cannot stop clipping.
	/// </summary>
	internal static void _NoteClipBboxes(int li, int pi, PathsD union, PathsD region)
	{
		(double, double, double, double) unionBounds = _PathsBboxXY(union);
		double uMinX = unionBounds.Item1;
		double uMinY = unionBounds.Item2;
		double uMaxX = unionBounds.Item3;
		double uMaxY = unionBounds.Item4;
		(double, double, double, double) regionBounds = _PathsBboxXY(region);
		double rMinX = regionBounds.Item1;
		double rMinY = regionBounds.Item2;
		double rMaxX = regionBounds.Item3;
		double rMaxY = regionBounds.Item4;
		string text = $"layer {li} plane {pi}: unionUV=({uMinX:F1},{uMinY:F1})-({uMaxX:F1},{uMaxY:F1}) n={union.Count} regionUV=({rMinX:F1},{rMinY:F1})-({rMaxX:F1},{rMaxY:F1}) n={region.Count}\n";
		lock (_clipNoteLock)
		{
			try
			{
				File.AppendAllText(Path.Combine(Path.GetTempPath(), "shadow-clip-trace.txt"), text);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Appends a line listing every net ring's signed area and vertex count. The sign of each area
	/// shows the ring's orientation under Clipper's convention.
	/// </summary>
	internal static void _NoteNetRings(int li, int pi, PathsD net)
	{
		StringBuilder stringBuilder = new StringBuilder($"layer {li} plane {pi} netRings:");
		foreach (PathD ring in net)
		{
			stringBuilder.Append($" (area={Clipper.Area(ring):F2},n={ring.Count})");
		}
		stringBuilder.Append('\n');
		lock (_clipNoteLock)
		{
			try
			{
				File.AppendAllText(Path.Combine(Path.GetTempPath(), "shadow-clip-trace.txt"), stringBuilder.ToString());
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// An inverted snap range (snapMin &gt; snapMax) is printed as [0.000,0.000] rather than as its
	/// raw bounds.
	/// </summary>
	internal static void _NoteFill(int pi, int verts, int tris, double snapMin, double snapMax, Point3d v0, Vector3d np)
	{
		double lo = ((snapMin > snapMax) ? 0.0 : snapMin);
		double hi = ((snapMin > snapMax) ? 0.0 : snapMax);
		string text = $"fill plane {pi}: verts={verts} tris={tris} " + $"snap=[{lo:F3},{hi:F3}] v0=({v0.X:F2},{v0.Y:F2},{v0.Z:F2}) n=({np.X:F2},{np.Y:F2},{np.Z:F2})\n";
		lock (_clipNoteLock)
		{
			try
			{
				File.AppendAllText(Path.Combine(Path.GetTempPath(), "shadow-clip-trace.txt"), text);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Adds a note for each qPlan polygon whose bounding box overlaps the square of half-size 25
	/// centred on (ox, oy); at most the first 40 points are listed. For example, with ox=100, a box
	/// spanning x 120..130 is kept because minX 120 ≤ 125, while 126..130 is skipped.
	/// </summary>
	private static void _DumpRoofPolysNear(ConcurrentBag<string> notes, int pi, int qi, PathsD qPlan, double ox, double oy)
	{
		foreach (PathD poly in qPlan)
		{
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			foreach (PointD pt in poly)
			{
				if (pt.x < minX)
				{
					minX = pt.x;
				}
				if (pt.x > maxX)
				{
					maxX = pt.x;
				}
				if (pt.y < minY)
				{
					minY = pt.y;
				}
				if (pt.y > maxY)
				{
					maxY = pt.y;
				}
			}
			if (!(maxX < ox - 25.0) && !(minX > ox + 25.0) && !(maxY < oy - 25.0) && !(minY > oy + 25.0))
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append($"plane {pi}: roof q{qi} poly n={poly.Count} ").Append($"bbox=({minX:F1},{minY:F1})-({maxX:F1},{maxY:F1}) pts:");
				for (int i = 0; i < poly.Count && i < 40; i++)
				{
					stringBuilder.Append($" ({poly[i].x:F1},{poly[i].y:F1})");
				}
				notes.Add(stringBuilder.ToString());
			}
		}
	}

	/// <summary>
	/// Clips one caster layer against every receiver plane. Projections whose plane index is out of
	/// range are dropped. Footprints are converted to world polylines for debugging.
	/// _ClipLayerPlane then runs per plane in parallel, and its per-plane outputs are appended to
	/// the layer-indexed lists at index li.
	/// </summary>
	private static void _ClipAndAccumulate(int li, Mesh caster, List<SsSilhouetteProjector2D.Projection2D> projections, Vector3d sunDir, IReadOnlyList<SsReceiverPlaneV2> planesWithRegions, PathsD[] accumulated, SsInteractionExtent extent, SsShadowTraceContext trace, INodeProfileReporter profile, List<List<SsClippedShadow2D>> perLayerNetClipped, List<List<Polyline>> debugFootprints, List<List<Polyline>> debugRawUnion, List<List<Polyline>> debugAfterFootprint, List<List<Polyline>> debugAfterRegion, SsOffsetGroup[][] offsetGroups = null, SsFilterLedger ledger = null)
	{
		List<List<IReadOnlyList<Point2d>>> uvByPlane = new List<List<IReadOnlyList<Point2d>>>(planesWithRegions.Count);
		for (int i = 0; i < planesWithRegions.Count; i++)
		{
			uvByPlane.Add(new List<IReadOnlyList<Point2d>>());
		}
		foreach (SsSilhouetteProjector2D.Projection2D projection in projections)
		{
			if (projection.PlaneIndex >= 0 && projection.PlaneIndex < planesWithRegions.Count)
			{
				uvByPlane[projection.PlaneIndex].Add(projection.UV);
			}
		}
		Dictionary<int, PathsD> footprintByPlane;
		using (ProfileTimer.Start(profile, $"fp.layer-{li}.extract-ms"))
		{
			using (DiagLog.Time($"[SS-V2.Layer.Footprint {li}] {caster.Faces.Count} faces x {planesWithRegions.Count} planes"))
			{
				footprintByPlane = ExtractCasterFootprintsByPlane(caster, planesWithRegions, sunDir, 0.5, extent);
			}
		}
		foreach (KeyValuePair<int, PathsD> entry in footprintByPlane)
		{
			int planeIndex = entry.Key;
			PathsD footprint = entry.Value;
			if (planeIndex < 0 || planeIndex >= planesWithRegions.Count)
			{
				continue;
			}
			Plane frame = planesWithRegions[planeIndex].Frame;
			// Footprint debug curves are shifted by SignedNormalLift so they are drawn on the sun
			// side of the plane rather than coincident with it.
			Vector3d lift = SignedNormalLift(frame.ZAxis, sunDir, 0.0);
			foreach (PathD path in footprint)
			{
				if (path.Count < 3)
				{
					continue;
				}
				Polyline polyline = new Polyline(path.Count + 1);
				foreach (PointD pt in path)
				{
					polyline.Add(frame.Origin + frame.XAxis * pt.x + frame.YAxis * pt.y + lift);
				}
				// Repeats the first point so the polyline is closed.
				polyline.Add(polyline[0]);
				debugFootprints[li].Add(polyline);
			}
		}
		using (DiagLog.Time($"[SS-V2.Layer.PerPlane {li}] {planesWithRegions.Count} planes"))
		{
			using (ProfileTimer.Start(profile, $"pp.layer-{li}.total-ms"))
			{
				// One slot per plane, so parallel workers never share a list; a slot left null
				// means that plane produced nothing of that kind.
				SsClippedShadow2D[] netClippedArr = new SsClippedShadow2D[planesWithRegions.Count];
				List<Polyline>[] rawUnionArr = new List<Polyline>[planesWithRegions.Count];
				List<Polyline>[] afterFootprintArr = new List<Polyline>[planesWithRegions.Count];
				List<Polyline>[] afterRegionArr = new List<Polyline>[planesWithRegions.Count];
				// A one-element array gives the parallel workers a shared counter they can update
				// by reference.
				int[] nonEmptyHolder = new int[1];
				Parallel.For(0, planesWithRegions.Count, delegate(int pi, ParallelLoopState state)
				{
					// Once cancellation is seen, no further iterations start; iterations already
					// running are not interrupted here.
					if (CancelSignal.Requested)
					{
						state.Stop();
					}
					else
					{
						_ClipLayerPlane(pi, planesWithRegions, uvByPlane, trace, footprintByPlane, accumulated, profile, li, sunDir, nonEmptyHolder, netClippedArr, rawUnionArr, afterFootprintArr, afterRegionArr, extent, offsetGroups, ledger);
					}
				});
				profile.Counter($"pp.layer-{li}.non-empty-planes", nonEmptyHolder[0]);
				List<SsClippedShadow2D> netClipped = new List<SsClippedShadow2D>(netClippedArr);
				// Merging in plane-index order keeps the debug output independent of thread
				// scheduling.
				for (int j = 0; j < planesWithRegions.Count; j++)
				{
					List<Polyline> rawUnion = rawUnionArr[j];
					if (rawUnion != null)
					{
						debugRawUnion[li].AddRange(rawUnion);
					}
					List<Polyline> afterFootprint = afterFootprintArr[j];
					if (afterFootprint != null)
					{
						debugAfterFootprint[li].AddRange(afterFootprint);
					}
					List<Polyline> afterRegion = afterRegionArr[j];
					if (afterRegion != null)
					{
						debugAfterRegion[li].AddRange(afterRegion);
					}
				}
				perLayerNetClipped[li].AddRange(netClipped);
				profile.Flush();
			}
		}
	}

	/// <summary>
	/// Relabels faces so that components whose XY bounding boxes overlap or touch share one label,
	/// including chains of overlaps. labels must have one entry per mesh face. Resulting labels are
	/// union-find roots and may not be contiguous. For example, if boxes 0 (x 0..5), 1 (x 5..8) and
	/// 2 (x 10..12) all overlap in y, 0 and 1 merge under label 1 and 2 stays 2.
	/// </summary>
	private static void MergeComponentsByXyOverlap(Mesh mesh, int[] labels)
	{
		if (labels.Length == 0)
		{
			return;
		}
		int maxLabel = -1;
		for (int i = 0; i < labels.Length; i++)
		{
			if (labels[i] > maxLabel)
			{
				maxLabel = labels[i];
			}
		}
		int componentCount = maxLabel + 1;
		// With zero or one component there is nothing to merge.
		if (componentCount <= 1)
		{
			return;
		}
		double[] minX = new double[componentCount];
		double[] maxX = new double[componentCount];
		double[] minY = new double[componentCount];
		double[] maxY = new double[componentCount];
		for (int j = 0; j < componentCount; j++)
		{
			minX[j] = double.PositiveInfinity;
			minY[j] = double.PositiveInfinity;
			maxX[j] = double.NegativeInfinity;
			maxY[j] = double.NegativeInfinity;
		}
		for (int k = 0; k < mesh.Faces.Count; k++)
		{
			int label = labels[k];
			// Faces labelled negative are unassigned and contribute to no box.
			if (label < 0)
			{
				continue;
			}
			MeshFace face = mesh.Faces[k];
			AccVert(face.A);
			AccVert(face.B);
			AccVert(face.C);
			if (face.IsQuad)
			{
				AccVert(face.D);
			}
			void AccVert(int vi)
			{
				Point3d v = (Point3d)mesh.Vertices[vi];
				if (v.X < minX[label])
				{
					minX[label] = v.X;
				}
				if (v.X > maxX[label])
				{
					maxX[label] = v.X;
				}
				if (v.Y < minY[label])
				{
					minY[label] = v.Y;
				}
				if (v.Y > maxY[label])
				{
					maxY[label] = v.Y;
				}
			}
		}
		int[] parent = new int[componentCount];
		for (int l = 0; l < componentCount; l++)
		{
			parent[l] = l;
		}
		for (int m = 0; m < componentCount; m++)
		{
			// A box still at +infinity belongs to a label with no faces, so it never merges.
			if (double.IsPositiveInfinity(minX[m]))
			{
				continue;
			}
			for (int n = m + 1; n < componentCount; n++)
			{
				// The comparisons are inclusive, so boxes that only share an edge still merge.
				if (!double.IsPositiveInfinity(minX[n]) && maxX[m] >= minX[n] && minX[m] <= maxX[n] && maxY[m] >= minY[n] && minY[m] <= maxY[n])
				{
					Union(m, n);
				}
			}
		}
		for (int fi = 0; fi < labels.Length; fi++)
		{
			if (labels[fi] >= 0)
			{
				labels[fi] = Find(labels[fi]);
			}
		}
		// Path halving shortens the chain on each lookup.
		int Find(int x)
		{
			while (parent[x] != x)
			{
				parent[x] = parent[parent[x]];
				x = parent[x];
			}
			return x;
		}
		void Union(int a, int p)
		{
			int rootA = Find(a);
			int rootB = Find(p);
			if (rootA != rootB)
			{
				parent[rootA] = rootB;
			}
		}
	}

	/// <summary>
	/// Labels faces by flood fill over shared topology edges, numbering components 0, 1, 2… in
	/// order of their lowest face index. For example, faces 0 and 1 sharing an edge with face 2
	/// isolated give [0,0,1]. An empty mesh returns an empty array.
	/// </summary>
	private static int[] BuildFaceComponentLabels(Mesh mesh)
	{
		int count = mesh.Faces.Count;
		int[] labels = new int[count];
		for (int i = 0; i < count; i++)
		{
			labels[i] = -1;
		}
		if (count == 0)
		{
			return labels;
		}
		Rhino.Geometry.Collections.MeshTopologyEdgeList topologyEdges = mesh.TopologyEdges;
		Stack<int> stack = new Stack<int>();
		int component = 0;
		for (int j = 0; j < count; j++)
		{
			// The mask checks for cancellation once every 8192 faces.
			if ((j & 0x1FFF) == 0)
			{
				CancelSignal.ThrowIfRequested();
			}
			if (labels[j] >= 0)
			{
				continue;
			}
			stack.Clear();
			stack.Push(j);
			// A face is labelled when it is pushed, so no face enters the stack twice.
			labels[j] = component;
			while (stack.Count > 0)
			{
				int face = stack.Pop();
				int edgeCount = topologyEdges.GetEdgesForFace(face).Length;
				for (int k = 0; k < edgeCount; k++)
				{
					int edge = topologyEdges.GetEdgesForFace(face)[k];
					int faceCount = topologyEdges.GetConnectedFaces(edge).Length;
					for (int l = 0; l < faceCount; l++)
					{
						int neighbor = topologyEdges.GetConnectedFaces(edge)[l];
						if (neighbor >= 0 && neighbor < count && labels[neighbor] < 0)
						{
							labels[neighbor] = component;
							stack.Push(neighbor);
						}
					}
				}
			}
			component++;
		}
		return labels;
	}

	/// <summary>
	/// When includeFace filters faces, occluding regions built from all faces are attached to the
	/// planes the filter changed.
	/// </summary>
	private static List<SsReceiverPlaneV2> _BuildRegions(IReadOnlyList<SsReceiverPlaneV2> planes, Mesh mesh, out List<List<(int FaceIndex, PathD Poly)>> perPlaneFacePolys, Func<int, bool> includeFace, INodeProfileReporter profile)
	{
		List<SsReceiverPlaneV2> regions = BuildPlaneRegions(planes, mesh, out perPlaneFacePolys, includeFace);
		if (includeFace != null)
		{
			return _AttachOccludingRegions(planes, regions, mesh, includeFace, profile);
		}
		return regions;
	}

	/// <summary>
	/// Collects indices of planes with at least one face rejected by includeFace, and rebuilds
	/// those planes' regions with no filter. Each rebuilt non-null region is attached to the
	/// matching entry of a copy of withRegions. The j-th rebuilt plane is paired by position with
	/// differing[j].
	/// </summary>
	private static List<SsReceiverPlaneV2> _AttachOccludingRegions(IReadOnlyList<SsReceiverPlaneV2> clustered, IReadOnlyList<SsReceiverPlaneV2> withRegions, Mesh mesh, Func<int, bool> includeFace, INodeProfileReporter profile)
	{
		List<int> differing = new List<int>();
		int count = Math.Min(clustered.Count, withRegions.Count);
		for (int i = 0; i < count; i++)
		{
			foreach (int faceIndex in clustered[i].FaceIndices)
			{
				if (!includeFace(faceIndex))
				{
					differing.Add(i);
					// One rejected face is enough, and the break keeps each plane from being
					// listed twice.
					break;
				}
			}
		}
		List<SsReceiverPlaneV2> result = new List<SsReceiverPlaneV2>(withRegions);
		profile.Counter("occluding-regions.planes-differing", differing.Count);
		if (differing.Count == 0)
		{
			return result;
		}
		List<SsReceiverPlaneV2> subset = new List<SsReceiverPlaneV2>(differing.Count);
		foreach (int planeIndex in differing)
		{
			subset.Add(clustered[planeIndex]);
		}
		using (ProfileTimer.Start(profile, "occluding-regions.build-ms"))
		{
			List<List<(int, PathD)>> perPlaneFacePolys;
			List<SsReceiverPlaneV2> occluding = BuildPlaneRegions(subset, mesh, out perPlaneFacePolys, null);
			for (int j = 0; j < differing.Count && j < occluding.Count; j++)
			{
				if (occluding[j].Region2D != null)
				{
					result[differing[j]] = result[differing[j]].WithOccluding(occluding[j].Region2D, occluding[j].WorldBbox);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Groups each plane's face polygons by signed offset along the plane normal, for use by the
	/// clipper. Returns null if sunDir cannot be unitised or if no plane yields groups. Otherwise
	/// entries for skipped planes are null.
	/// </summary>
	internal static SsOffsetGroup[][] _BuildOffsetGroups(IReadOnlyList<SsReceiverPlaneV2> planes, Mesh receiver, IReadOnlyList<List<(int FaceIndex, PathD Poly)>> perPlaneFacePolys, Vector3d sunDir, INodeProfileReporter profile)
	{
		Vector3d sun = sunDir;
		if (!sun.Unitize())
		{
			return null;
		}
		SsOffsetGroup[][] groups = null;
		int planeCount = 0;
		int groupCount = 0;
		List<(PathD Poly, double Offset)> offsetPolys = new List<(PathD, double)>();
		for (int i = 0; i < planes.Count; i++)
		{
			SsReceiverPlaneV2 plane = planes[i];
			// The sun-visible region is used when present, otherwise the full region.
			IReadOnlyList<Polyline> region = plane.Region2DSunVisible ?? plane.Region2D;
			List<(int FaceIndex, PathD Poly)> facePolys = ((i < perPlaneFacePolys.Count) ? perPlaneFacePolys[i] : null);
			// Planes with fewer than two face polygons cannot have differing offsets, so they are
			// skipped.
			if (region == null || region.Count == 0 || facePolys == null || facePolys.Count < 2)
			{
				continue;
			}
			offsetPolys.Clear();
			Plane frame = plane.Frame;
			Vector3d zAxis = frame.ZAxis;
			Point3d origin = frame.Origin;
			foreach (var facePoly in facePolys)
			{
				var (faceIndex, poly) = facePoly;
				MeshFace face = receiver.Faces[faceIndex];
				Point3d v = (Point3d)receiver.Vertices[face.A];
				// Signed distance of the face's first vertex from the plane along its unit Z axis.
				// For example, origin z=0, Z axis (0,0,1) and vertex z=3 give an offset of 3.
				double offset = zAxis.X * (v.X - origin.X) + zAxis.Y * (v.Y - origin.Y) + zAxis.Z * (v.Z - origin.Z);
				offsetPolys.Add((poly, offset));
			}
			SsOffsetGroup[] planeGroups = _BuildPlaneOffsetGroups(frame, region, offsetPolys, sun);
			if (planeGroups != null)
			{
				// The result array is allocated only when the first plane produces groups.
				if (groups == null)
				{
					groups = new SsOffsetGroup[planes.Count][];
				}
				groups[i] = planeGroups;
				planeCount++;
				groupCount += planeGroups.Length;
			}
		}
		profile.Counter("offset-groups.planes", planeCount);
		profile.Counter("offset-groups.total", groupCount);
		return groups;
	}
}
