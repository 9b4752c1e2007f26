using System.Collections.Concurrent;
using System.Drawing;
using Aperture.NodeGraph.Core;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Session-level cache for tessellated shadow meshes, keyed by object id and
/// geometry hash, plus a single cached RTree over the last mesh bundle.
/// </summary>
public static class SsShadowMeshCache
{
    private static readonly ConcurrentDictionary<MeshKey, Mesh> _meshes = new();

    public static (Mesh Mesh, MeshKey Key) GetOrBuildMesh(Guid objectId, GeometryBase geometry)
    {
        // The key changes only when the bounding box or the per-type counts and domains below
        // change.
        long h = ComputeGeometryHash(geometry);
        var key = new MeshKey(objectId, h);
        // Under contention the factory may run more than once for a key, but only one result is
        // stored and returned.
        var mesh = _meshes.GetOrAdd(key, _ =>
        {
            var m = SsSilhouette.ToMesh(geometry, 0);
            // Face normals are computed only for a valid mesh that has faces.
            if (m is not null && m.IsValid && m.Faces.Count > 0)
                m.FaceNormals.ComputeFaceNormals();
            return m!;
        });
        return (mesh, key);
    }

    public readonly record struct MeshKey(Guid ObjectId, long GeometryHash);

    // RTree must stay thread-serial across concurrent compute.
    private static readonly object _rtreeLock = new();
    private static RTreeCacheEntry? _rtreeEntry;

    public static (RTree Tree, BoundingBox SceneBbox, double Diameter) GetOrBuildRTree(
        IReadOnlyList<(MeshKey Key, Mesh Mesh)> meshes)
    {
        // The hash depends on order, so the same keys in a different order rebuild the tree. This
        // matters because the tree stores list positions.
        long bundleHash = ComputeBundleHash(meshes);
        lock (_rtreeLock)
        {
            if (_rtreeEntry is not null && _rtreeEntry.BundleHash == bundleHash)
                return (_rtreeEntry.Tree, _rtreeEntry.SceneBbox, _rtreeEntry.Diameter);

            var tree = new RTree();
            var sceneBbox = BoundingBox.Empty;
            for (int i = 0; i < meshes.Count; i++)
            {
                var bb = meshes[i].Mesh.GetBoundingBox(accurate: true);
                // Items are stored by their index in this list, so search hits only mean something
                // against the same list that was passed in.
                tree.Insert(bb, i);
                sceneBbox.Union(bb);
            }
            double diameter = sceneBbox.Diagonal.Length;
            // A non-positive diagonal falls back to 1.0, so callers never see a zero diameter.
            if (diameter <= 0) diameter = 1.0;

            // Only one bundle is kept; a different bundle replaces it.
            _rtreeEntry = new RTreeCacheEntry(bundleHash, tree, sceneBbox, diameter);
            return (tree, sceneBbox, diameter);
        }
    }

    /// <summary>Drops all cache entries.</summary>
    public static void Clear()
    {
        _meshes.Clear();
        lock (_rtreeLock) _rtreeEntry = null;
    }

    public static int CachedMeshCount => _meshes.Count;
    public static bool HasRTreeCached { get { lock (_rtreeLock) return _rtreeEntry is not null; } }

    private static long ComputeBundleHash(IReadOnlyList<(MeshKey Key, Mesh Mesh)> meshes)
    {
        long h = 17;
        for (int i = 0; i < meshes.Count; i++)
            unchecked { h = h * 31 + meshes[i].Key.GetHashCode(); }
        return h;
    }

    private static long ComputeGeometryHash(GeometryBase geom)
    {
        // Fast path: bbox + vertex/face/edge counts.
        long h = 17;
        var bb = geom.GetBoundingBox(accurate: true);
        unchecked
        {
            h = h * 31 + bb.Min.X.GetHashCode();
            h = h * 31 + bb.Min.Y.GetHashCode();
            h = h * 31 + bb.Min.Z.GetHashCode();
            h = h * 31 + bb.Max.X.GetHashCode();
            h = h * 31 + bb.Max.Y.GetHashCode();
            h = h * 31 + bb.Max.Z.GetHashCode();

            // Geometry types not listed here hash by bounding box alone.
            switch (geom)
            {
                case Mesh me:
                    h = h * 31 + me.Vertices.Count;
                    h = h * 31 + me.Faces.Count;
                    break;
                case Brep br:
                    h = h * 31 + br.Vertices.Count;
                    h = h * 31 + br.Faces.Count;
                    h = h * 31 + br.Edges.Count;
                    break;
                case Extrusion ext:
                    h = h * 31 + ext.ProfileCount;
                    break;
                case Surface srf:
                    h = h * 31 + srf.Domain(0).T0.GetHashCode();
                    h = h * 31 + srf.Domain(0).T1.GetHashCode();
                    h = h * 31 + srf.Domain(1).T0.GetHashCode();
                    h = h * 31 + srf.Domain(1).T1.GetHashCode();
                    break;
            }
        }
        return h;
    }

    private sealed record RTreeCacheEntry(long BundleHash, RTree Tree, BoundingBox SceneBbox, double Diameter);
}

/// <summary>
/// Mesh counterpart of <see cref="SsShadowLineConduit"/>. Carries one visible
/// mesh per sweep instant and shades them into the viewport. A single shared
/// conduit draws only what the latest compute last handed it.
/// </summary>
internal sealed class SsShadowMeshConduit : DisplayConduit
{
    /// <summary>The one process-wide conduit.</summary>
    public static readonly SsShadowMeshConduit Instance = new();

    private readonly object _lock = new();
    private List<LayerMesh> _layers = new();

    private static readonly object _generation =
        SsConduitGeneration.Claim("SsShadowMeshConduit");

    /// <summary>
    /// Runs once per load context. On unload, drawing is switched off and the layers are emptied so
    /// an unloaded copy stops drawing.
    /// </summary>
    static SsShadowMeshConduit()
    {
        Instance.Enabled = true;
        NodeConduitRegistry.RegisterTeardown(Instance.Clear);
        var load_context = System.Runtime.Loader.AssemblyLoadContext
            .GetLoadContext(typeof(SsShadowMeshConduit).Assembly);
        if (load_context is not null)
            load_context.Unloading += _ =>
            {
                // A failure while disabling is ignored so that Clear still runs.
                try { Instance.Enabled = false; } catch { }
                Instance.Clear();
            };
    }

    /// <summary>
    /// Replaces the displayed meshes — one <c>(mesh, fill, opacity, facing)</c>
    /// per sweep instant. Entries without a mesh, without faces or without
    /// opacity are skipped. The call redraws the active view so the change
    /// shows without another pass through the pipeline.
    /// </summary>
    public void Set(IEnumerable<(Mesh Mesh, Color Fill, double Opacity, SsOverlayFacing Facing)> entries)
    {
        var list = new List<LayerMesh>();
        foreach (var (mesh, fill, opacity, facing) in entries)
        {
            if (mesh is null || mesh.Faces.Count == 0 || opacity <= 0) continue;
            list.Add(new LayerMesh(mesh, fill, opacity, facing));
        }
        // The whole list is swapped under the lock and never mutated afterwards. Readers copy the
        // reference and iterate outside the lock, which relies on that.
        lock (_lock) _layers = list;
        // Redraw failures are ignored, including when there is no active document; the new layers
        // are already stored.
        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    /// <summary>Empties the conduit so nothing draws.</summary>
    public void Clear()
    {
        lock (_lock) _layers = new List<LayerMesh>();
        try { RhinoDoc.ActiveDoc?.Views.Redraw(); } catch { }
    }

    private readonly record struct LayerMesh(Mesh Front, Color Fill, double Opacity, SsOverlayFacing Facing);

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Extents so a zoom-extents frame includes the overlay even though it
        // sits outside the document's own geometry.
        List<LayerMesh> layers;
        // This is a snapshot of the current list; Set and Clear replace it rather than editing it.
        lock (_lock) layers = _layers;
        foreach (var layer in layers)
            if (layer.Front.Vertices.Count > 0)
                e.IncludeBoundingBox(layer.Front.GetBoundingBox(accurate: false));
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        SsDrawLedger.Seen("mesh");
        if (SsDrawLedger.IsMuted("mesh")) return;
        // A conduit from an older generation disables and empties itself.
        if (!SsConduitGeneration.IsCurrent("SsShadowMeshConduit", _generation))
        {
            Enabled = false;        // stale generation: stop drawing
            Clear();
            return;
        }
        // When the live raster owns the shadow draw, this overlay yields so
        // the same shadow is never composited twice.
        if (SsLiveRasterConduit.OwnsTheShadow)
            return;
        List<LayerMesh> layers;
        lock (_lock) layers = _layers;
        if (layers.Count == 0) return;
        SsDrawLedger.Drew("mesh", layers.Count);

        e.Display.PushDepthTesting(true);
        // Write depth so each overlay wins the terrain depth test; successive
        // overlays get a graduated pull-back so they don't nick through each other.
        e.Display.PushDepthWriting(true);
        try
        {
            for (int li = 0; li < layers.Count; li++)
            {
                var layer = layers[li];
                // A layer with a facing set draws what that set shows for the
                // live view; a layer without one draws its full mesh.
                var drawn = layer.Facing is not null ? layer.Facing.VisibleMesh(e.Display.Viewport) : layer.Front;
                // The facing set may show nothing for this view, so such a layer is skipped.
                if (drawn is null || drawn.Faces.Count == 0) continue;
                // With one layer order_t is 0, which avoids dividing by zero. With three layers
                // order_t is 0, 0.5 and 1, giving pull-back distances of 0.0036, 0.0033 and 0.003,
                // so earlier layers sit slightly nearer.
                double order_t = layers.Count <= 1 ? 0 : (double)li / (layers.Count - 1);
                double distance = 0.0036 - order_t * (0.0036 - 0.003);
                bool bias = SsOverlayDepthBias.TryGetTransform(
                    e.Display.Viewport, distance, out var transform);
                // Displayed transparency is the complement of the layer's
                // opacity. Keep both faces matched so non-culled viewports
                // use one predictable value.
                double display_transparency = Math.Clamp(1 - layer.Opacity, 0, 1);
                // Colour comes only from emission; diffuse and specular are black on both sides.
                var material = new DisplayMaterial
                {
                    Diffuse = Color.Black,
                    Emission = layer.Fill,
                    Specular = Color.Black,
                    Transparency = display_transparency,
                    IsTwoSided = true,
                    BackDiffuse = Color.Black,
                    BackEmission = layer.Fill,
                    BackSpecular = Color.Black,
                    BackTransparency = display_transparency
                };
                // Pop only when a transform was pushed, so the model-transform stack stays
                // balanced.
                if (bias) e.Display.PushModelTransform(transform);
                e.Display.DrawMeshShaded(drawn, material);
                if (bias) e.Display.PopModelTransform();
            }
        }
        finally
        {
            // Pops run in reverse push order and sit in finally, so a failed draw still restores
            // depth state.
            e.Display.PopDepthWriting();
            e.Display.PopDepthTesting();
        }
    }
}
