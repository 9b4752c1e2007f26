using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Last-build memo of the per-plane face partition that <see cref="Compute.SsShadowComputeV2"/>
/// produces. Several viewport overlays need the same partition: the PBR
/// overlay tints whole pixels per region, while the abstract (Heat / Voxel /
/// Planes) coloring rules tint the *sub-face* tiles inside aperture panels by
/// classifying their centroids against the same clip list. Caching avoids
/// re-walking K faces × ~10 tiles per face on every viewport invalidate; it's
/// a single entry keyed by Baked instance + mode flags, the same invariant
/// <c>SsShadowPlaneCache</c> uses.
/// </summary>
internal static class SsShadowV2Cache
{
    private static readonly object _lock = new();
    private static CacheEntry? _entry;

    public static bool TryGet(
        SsBakedStack baked,
        bool includeHorizontal, bool includeVertical, bool includeAngled,
        out IReadOnlyList<SsReceiverPlaneV2>? planesWithRegions,
        out IReadOnlyList<List<(int Cluster, Clipper2Lib.PathD Poly)>>? perPlaneFacePolys)
    {
        lock (_lock)
        {
            // The key compares the baked stack by reference, so a rebuilt stack with identical
            // content still misses, and the three flags must all match.
            if (_entry is not null
                && ReferenceEquals(_entry.Baked, baked)
                && _entry.IncludeH == includeHorizontal
                && _entry.IncludeV == includeVertical
                && _entry.IncludeA == includeAngled)
            {
                // On a hit, callers receive the stored list instances themselves, shared with
                // every other caller.
                planesWithRegions = _entry.PlanesWithRegions;
                perPlaneFacePolys = _entry.PerPlaneFacePolys;
                return true;
            }
        }
        // A miss always yields null for both outputs.
        planesWithRegions = null;
        perPlaneFacePolys = null;
        return false;
    }

    public static void Set(
        SsBakedStack baked,
        bool includeHorizontal, bool includeVertical, bool includeAngled,
        IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        IReadOnlyList<List<(int Cluster, Clipper2Lib.PathD Poly)>> perPlaneFacePolys)
    {
        lock (_lock)
        {
            // One immutable record replaces the whole entry, so a reader never pairs one build's
            // key with another's data. Each Set evicts the previous entry.
            _entry = new CacheEntry(baked, includeHorizontal, includeVertical, includeAngled,
                                    planesWithRegions, perPlaneFacePolys);
        }
    }

    public static void Clear()
    {
        lock (_lock) { _entry = null; }
    }

    public static bool HasEntry
    {
        // The answer can be stale as soon as the lock is released.
        get { lock (_lock) return _entry is not null; }
    }

    private sealed record CacheEntry(
        SsBakedStack Baked,
        bool IncludeH, bool IncludeV, bool IncludeA,
        IReadOnlyList<SsReceiverPlaneV2> PlanesWithRegions,
        IReadOnlyList<List<(int Cluster, Clipper2Lib.PathD Poly)>> PerPlaneFacePolys);
}
