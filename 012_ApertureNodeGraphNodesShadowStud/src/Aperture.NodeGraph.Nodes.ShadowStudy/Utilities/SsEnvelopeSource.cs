using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The schedule's shadow-envelope source: per component, the lit faces with their loops, bounds,
/// Newell vectors and optional spatial chunks, built lazily and cached, plus the per-plane ring and
/// clip-result caches derived from them.
/// </summary>
public sealed class SsEnvelopeSource
{
	/// <summary>At or above this many lit faces a component is split into spatial chunks.</summary>
	internal const int ChunkThreshold = 128;

	private readonly Func<int, ComponentData> _buildComponent;

	/// <summary>Splits the lit faces into a grid of spatial chunks by face centroid (4×4×2 cells,
	/// or 8×8×4 from 1024 faces). Each chunk holds its face indices in ascending order and the
	/// bounds of those faces. Null below <see cref="ChunkThreshold"/> or when the bounds are invalid.</summary>
	private static IReadOnlyList<EnvelopeChunk>? _BuildChunks(List<Point3d[]> polys)
	{
		if (polys.Count < ChunkThreshold) return null;
		Rhino.Geometry.BoundingBox all = Rhino.Geometry.BoundingBox.Empty;
		foreach (Point3d[] pl in polys) foreach (Point3d p in pl) all.Union(p);
		if (!all.IsValid) return null;
		int nx = polys.Count < 1024 ? 4 : 8, ny = nx;
		int nz = polys.Count < 1024 ? 2 : 4;
		// The 1e-9 floor keeps a flat extent from giving a zero cell size. If every face lies at
		// one Z, then sz is 5e-10 and every centroid lands in iz 0.
		double sx = Math.Max(all.Max.X - all.Min.X, 1e-9) / nx, sy = Math.Max(all.Max.Y - all.Min.Y, 1e-9) / ny, sz = Math.Max(all.Max.Z - all.Min.Z, 1e-9) / nz;
		Dictionary<int, List<int>> ints = new();
		Dictionary<int, Rhino.Geometry.BoundingBox> chBox = new();
		for (int fi = 0; fi < polys.Count; fi++)
		{
			Point3d[] pl = polys[fi];
			double mx = 0, my = 0, mz = 0;
			foreach (Point3d p in pl) { mx += p.X; my += p.Y; mz += p.Z; }
			mx /= pl.Length; my /= pl.Length; mz /= pl.Length;
			// A centroid on the max edge divides to exactly nx. The clamp puts it in the last
			// cell.
			int ix = Math.Min(nx - 1, (int)((mx - all.Min.X) / sx));
			int iy = Math.Min(ny - 1, (int)((my - all.Min.Y) / sy));
			int iz = Math.Min(nz - 1, (int)((mz - all.Min.Z) / sz));
			// X varies fastest, then Y, then Z. Ordering by this key makes the chunk order
			// deterministic.
			int key = ((iz * ny + iy) * nx + ix);
			// Only occupied cells become chunks. A chunk's index in the list is therefore not its
			// cell key, and there are at most 32 or 256 chunks.
			if (!ints.TryGetValue(key, out List<int>? list)) { ints[key] = list = new(); chBox[key] = Rhino.Geometry.BoundingBox.Empty; }
			list.Add(fi);
			Rhino.Geometry.BoundingBox b = chBox[key];
			foreach (Point3d p in pl) b.Union(p);
			chBox[key] = b;
		}
		List<EnvelopeChunk> chunks = new(ints.Keys.Count);
		foreach (int k in ints.Keys.OrderBy(k => k))
			chunks.Add(new EnvelopeChunk(ints[k].ToArray(), chBox[k]));
		return chunks;
	}

	internal sealed record EnvelopeChunk(int[] FaceIdx, Rhino.Geometry.BoundingBox Bounds);
	private readonly ConcurrentDictionary<int, ComponentData> _components = new();
	// Per-(component, plane) rings.
	private readonly ConcurrentDictionary<long, IReadOnlyList<Ring>> _rings = new();
	// One clip per (component, plane): the first reader claims it.
	private readonly ConcurrentDictionary<long, byte> _claims = new();

	// Clip results, per component and per (component, chunk).
	private readonly ConcurrentDictionary<int, Clipper2Lib.PathsD> _globalRings = new();
	private readonly ConcurrentDictionary<long, Clipper2Lib.PathsD> _chunkRings = new();

	private SsEnvelopeSource(Func<int, ComponentData> buildComponent)
	{
		_buildComponent = buildComponent;
	}

	/// <summary>
	/// Live path: the caster mesh and its per-face component ids. Face normals are computed up
	/// front if missing; component builds are serialized on one gate.
	/// </summary>
	internal static SsEnvelopeSource FromMesh(Rhino.Geometry.Mesh caster, int[] faceComponents, Vector3d sunDir)
	{
		if (caster.FaceNormals.Count != caster.Faces.Count) caster.FaceNormals.ComputeFaceNormals(); // UI thread
		object gate = new();
		// Faces beyond the shorter of the two arrays are ignored, so componentOf never indexes
		// past faceComponents.
		int faceCount = Math.Min(caster.Faces.Count, faceComponents.Length);
		// GetOrAdd can run the factory more than once for the same key under contention. The gate
		// keeps those builds from reading the shared mesh concurrently.
		return new SsEnvelopeSource(comp => { lock (gate) return BuildComponent(
			comp, faceCount,
			fi => faceComponents[fi],
			fi => caster.FaceNormals[fi],
			fi => { MeshFace mf = caster.Faces[fi];
				return mf.IsQuad
					? new Point3d[] { caster.Vertices[mf.A], caster.Vertices[mf.B], caster.Vertices[mf.C], caster.Vertices[mf.D] }
					: new Point3d[] { caster.Vertices[mf.A], caster.Vertices[mf.B], caster.Vertices[mf.C] }; },
			sunDir); });
	}

	/// <summary>
	/// Trim path: host faces as independent planar polylines with their normals and component ids.
	/// </summary>
	internal static SsEnvelopeSource FromFaces(Point3d[][] facePolys, Vector3d[] faceNormals, int[] faceComponents, Vector3d sunDir)
		=> new(comp => BuildComponent(comp, facePolys.Length, fi => faceComponents[fi], fi => faceNormals[fi], fi => facePolys[fi], sunDir));

	private static ComponentData BuildComponent(int comp, int faceCount, Func<int, int> componentOf,
		Func<int, Vector3d?> normalOf, Func<int, Point3d[]> polyOf, Vector3d sunDir)
	{
		List<int> obs = new();
		for (int i = 0; i < faceCount; i++) if (componentOf(i) == comp) obs.Add(i);
		(bool haveLit, List<int>? litIdx) = SsShadowV2.ClassifyLitFaces(obs, sunDir, normalOf);
		// When haveLit is set and the list is null, every face of the component is used.
		List<int> contrib = haveLit
			? (litIdx ?? obs)
			: new List<int>(0);                  // all faces back-lit/edge-on
		double maxZ = double.NegativeInfinity;
		Rhino.Geometry.BoundingBox all = Rhino.Geometry.BoundingBox.Empty;
		List<Point3d[]> litPolys = new(contrib.Count);
		// MaxZ and Bounds span every face of the component, including unlit ones. With no faces,
		// MaxZ stays negative infinity and Bounds stays Empty.
		foreach (int fi in obs)
			foreach (Point3d p in polyOf(fi))
			{
				if (p.Z > maxZ) maxZ = p.Z;
				all.Union(p);
			}
		foreach (int fi in contrib) litPolys.Add(polyOf(fi));
		// Polygon Newell vectors, once per build.
		List<Vector3d> litNewells = new(litPolys.Count);
		foreach (Point3d[] v in litPolys)
		{
			double nx = 0, ny = 0, nz = 0;
			for (int j = 0; j < v.Length; j++)
			{
				// The last vertex wraps to the first. The result is twice the polygon area and
				// follows the winding. For example, the CCW unit square in XY gives (0,0,2).
				Point3d a = v[j], b = v[(j + 1) % v.Length];
				nx += (a.Y - b.Y) * (a.Z + b.Z);
				ny += (a.Z - b.Z) * (a.X + b.X);
				nz += (a.X - b.X) * (a.Y + b.Y);
			}
			litNewells.Add(new Vector3d(nx, ny, nz));
		}
		return new ComponentData(litPolys, maxZ, litNewells, all, _BuildChunks(litPolys));
	}

	internal ComponentData GetComponent(int comp) => _components.GetOrAdd(comp, _buildComponent);

	// First reader wins the per-(comp, plane) claim.
	internal bool TryClaim(int comp, int planeIndex) => _claims.TryAdd(Key(comp, planeIndex), 1);

	internal IReadOnlyList<Ring> GetOrBuildRings(int comp, int planeIndex, Func<IReadOnlyList<Ring>> build)
		=> _rings.GetOrAdd(Key(comp, planeIndex), _ => build());

	internal Clipper2Lib.PathsD GetOrBuildGlobalRings(int comp, Func<Clipper2Lib.PathsD> build)
		=> _globalRings.GetOrAdd(comp, _ => build());

	internal Clipper2Lib.PathsD GetOrBuildChunkRings(int comp, int chunkIdx, Func<Clipper2Lib.PathsD> build)
		=> _chunkRings.GetOrAdd(((long)comp << 12) | (uint)chunkIdx, _ => build());

	/// <summary>
	/// The uint cast stops a negative planeIndex from sign-extending into the component half. For
	/// example, comp 3 with plane 5 gives 0x0000_0003_0000_0005.
	/// </summary>
	private static long Key(int comp, int planeIndex) => ((long)comp << 32) | (uint)planeIndex;

	// A clipped loop: its 2D coordinates and the point-for-point 3D lift of the same loop.
	internal readonly record struct Ring(IReadOnlyList<Point2d> UV, Polyline Lifted3D);

	internal sealed record ComponentData(
		IReadOnlyList<Point3d[]> LitFacePolys,
		double MaxZ,                                   // highest vertex of the component
		IReadOnlyList<Vector3d> LitFaceNewells,        // parallel to LitFacePolys
		Rhino.Geometry.BoundingBox Bounds,             // 3D bbox of every vertex of the component
		IReadOnlyList<EnvelopeChunk>? Chunks = null    // spatial chunks — null below ChunkThreshold
	);
}
