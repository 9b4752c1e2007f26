using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// A finished, immutable set of meshes representing the study scene: the building mesh, the
/// per-layer caster meshes and, optionally, the receiver mesh the stack was baked against.
/// <para>
/// Either the caster face offsets and the building-face count are computed from the caster meshes,
/// or the caller supplies them precomputed.
/// </para>
/// </summary>
public sealed class SsBakedStack
{
    private Mesh? _groundMesh;
    private bool _groundMeshOverridden;

    public SsMassStack Source { get; }

    public Mesh BuildingMesh { get; }

    public IReadOnlyList<(SsMassLayer Layer, Mesh Mesh)> CasterMeshes { get; }

    public double GroundZ { get; }

    /// <summary>The receiver mesh this stack was baked against; its leading
    /// <see cref="BuildingFaceCount"/> faces belong to the casters, the remainder is ground.
    /// Null when the stack was baked with no receiver.</summary>
    public Mesh? SceneReceiverMesh { get; }

    /// <summary>Leading faces of <see cref="SceneReceiverMesh"/> that are caster faces.</summary>
    public int BuildingFaceCount { get; }

    /// <summary>Start face of each <see cref="CasterMeshes"/> entry, in the same order.</summary>
    public IReadOnlyList<int> CasterFaceOffsets { get; }

    public SsBakedStack(SsMassStack source, Mesh buildingMesh,
        IReadOnlyList<(SsMassLayer Layer, Mesh Mesh)> casterMeshes, double groundZ,
        Mesh? sceneReceiverMesh = null)
    {
        Source = source;
        BuildingMesh = buildingMesh;
        CasterMeshes = casterMeshes;
        GroundZ = groundZ;
        SceneReceiverMesh = sceneReceiverMesh;
        var offset = 0;
        var casterOffsets = new int[casterMeshes.Count];
        for (var i = 0; i < casterMeshes.Count; i++)
        {
            casterOffsets[i] = offset;
            offset += casterMeshes[i].Mesh?.Faces.Count ?? 0;
        }
        BuildingFaceCount = offset;
        CasterFaceOffsets = casterOffsets;
    }

    public SsBakedStack(SsMassStack source, Mesh buildingMesh,
        IReadOnlyList<(SsMassLayer Layer, Mesh Mesh)> casterMeshes, double groundZ,
        Mesh? sceneReceiverMesh,
        Mesh? explicitGroundMesh,
        bool overrideGround)
        : this(source, buildingMesh, casterMeshes, groundZ, sceneReceiverMesh)
    {
        if (overrideGround)
        {
            _groundMesh = explicitGroundMesh;
            _groundMeshOverridden = true;
        }
    }

    /// <summary>
    /// The ground patch: the faces of <see cref="SceneReceiverMesh"/> past
    /// <see cref="BuildingFaceCount"/>, as a separate mesh. An explicitly supplied ground mesh wins.
    /// Null when no receiver was supplied or no faces remain after the caster faces.
    /// </summary>
    public Mesh? GroundMesh
    {
        get
        {
            if (_groundMeshOverridden) return _groundMesh;
            if (_groundMesh != null) return _groundMesh;
            if (SceneReceiverMesh == null) return null;
            var total = SceneReceiverMesh.Faces.Count;
            if (BuildingFaceCount >= total) return null;

            var ground = new Mesh();
            var map = new Dictionary<int, int>();
            int Mirror(int vi)
            {
                if (map.TryGetValue(vi, out var m)) return m;
                m = ground.Vertices.Add(SceneReceiverMesh.Vertices[vi]);
                map[vi] = m;
                return m;
            }

            for (var i = BuildingFaceCount; i < total; i++)
            {
                var f = SceneReceiverMesh.Faces[i];
                if (f.IsQuad)
                    ground.Faces.AddFace(Mirror(f.A), Mirror(f.B), Mirror(f.C), Mirror(f.D));
                else
                    ground.Faces.AddFace(Mirror(f.A), Mirror(f.B), Mirror(f.C));
            }
            ground.FaceNormals.ComputeFaceNormals();
            ground.Compact();
            _groundMesh = ground;
            return _groundMesh;
        }
    }

    /// <param name="casterFaceOffsets">Caller-supplied start face of each <see cref="CasterMeshes"/>
    ///   entry; must have one entry per caster mesh.</param>
    /// <param name="buildingFaceCount">Caller-supplied count of leading caster faces.</param>
    public SsBakedStack(SsMassStack source, Mesh buildingMesh,
        IReadOnlyList<(SsMassLayer Layer, Mesh Mesh)> casterMeshes, double groundZ,
        Mesh? sceneReceiverMesh,
        IReadOnlyList<int> casterFaceOffsets,
        int buildingFaceCount,
        Mesh? explicitGroundMesh = null,
        bool overrideGround = false)
    {
        if (casterFaceOffsets.Count != casterMeshes.Count)
            throw new ArgumentException(
                $"casterFaceOffsets.Count ({casterFaceOffsets.Count}) must match casterMeshes.Count ({casterMeshes.Count}).",
                nameof(casterFaceOffsets));
        Source = source;
        BuildingMesh = buildingMesh;
        CasterMeshes = casterMeshes;
        GroundZ = groundZ;
        SceneReceiverMesh = sceneReceiverMesh;
        CasterFaceOffsets = casterFaceOffsets;
        BuildingFaceCount = buildingFaceCount;
        if (overrideGround)
        {
            _groundMesh = explicitGroundMesh;
            _groundMeshOverridden = true;
        }
    }
}
