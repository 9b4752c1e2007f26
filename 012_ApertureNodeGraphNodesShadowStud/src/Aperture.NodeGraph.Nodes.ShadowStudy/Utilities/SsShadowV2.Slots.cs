using System.Collections.Generic;
using Clipper2Lib;
using Rhino.Geometry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Shadow Engine V2 — geometry-only sun-shadow projection.
/// </summary>
public static partial class SsShadowV2
{
    /// <summary>
    /// One parallel silhouette buffer group: shapes sharing the same buffer
    /// distance offset outward by exactly (<see cref="Du" />,
    /// <see cref="Dv" />) in the receiving plane's UV before they are
    /// Unioned into <see cref="Region" />.
    /// </summary>
    internal readonly struct SsOffsetGroup
    {
        /// <summary>Receiver-plane U (x) offset for this group, world units.</summary>
        public readonly double Du;
        /// <summary>Receiver-plane V (y) offset for this group, world units.</summary>
        public readonly double Dv;
        /// <summary>The group's shapes Unioned in the receiving plane's UV.</summary>
        public readonly PathsD Region;
        /// <summary>
        /// Region is stored by reference. The readonly field stops reassignment, but the caller can
        /// still change the paths inside it.
        /// </summary>
        public SsOffsetGroup(double du, double dv, PathsD region) { Du = du; Dv = dv; Region = region; }
    }

    /// <summary>
    /// Per-layer slots indexed by caster slot, allocated up front so every
    /// caster has stable backing storage.
    /// </summary>
    private sealed class _LayerSlots
    {
        /// <summary>
        /// All nine lists are parallel. Index i in each belongs to caster slot i, and each holds
        /// exactly casterCount entries after construction.
        /// </summary>
        public readonly List<Rhino.Geometry.Mesh> Meshes;
        public readonly List<List<Polyline>> Loops3D;
        public readonly List<List<SsClippedShadow2D>> NetClipped;
        public readonly List<List<Polyline>> Silhouettes;
        public readonly List<List<Polyline>> Projections;
        public readonly List<List<Polyline>> Footprints;
        public readonly List<List<Polyline>> RawUnion;
        public readonly List<List<Polyline>> AfterFootprint;
        public readonly List<List<Polyline>> AfterRegion;

        /// <summary>
        /// A casterCount of zero gives empty lists. A negative count makes the List capacity
        /// constructor throw.
        /// </summary>
        public _LayerSlots(int casterCount)
        {
            Meshes = new List<Rhino.Geometry.Mesh>(casterCount);
            Loops3D = new List<List<Polyline>>(casterCount);
            NetClipped = new List<List<SsClippedShadow2D>>(casterCount);
            Silhouettes = new List<List<Polyline>>(casterCount);
            Projections = new List<List<Polyline>>(casterCount);
            Footprints = new List<List<Polyline>>(casterCount);
            RawUnion = new List<List<Polyline>>(casterCount);
            AfterFootprint = new List<List<Polyline>>(casterCount);
            AfterRegion = new List<List<Polyline>>(casterCount);
            // Every slot is filled up front, so callers can write slot i by index in any order
            // without Add. Casters that produce nothing keep empty entries instead of missing
            // ones.
            for (int i = 0; i < casterCount; i++)
            {
                // Each slot gets its own Mesh and lists. Sharing one instance across slots would
                // mix the geometry of different casters.
                Meshes.Add(new Rhino.Geometry.Mesh());
                Loops3D.Add(new List<Polyline>());
                NetClipped.Add(new List<SsClippedShadow2D>());
                Silhouettes.Add(new List<Polyline>());
                Projections.Add(new List<Polyline>());
                Footprints.Add(new List<Polyline>());
                RawUnion.Add(new List<Polyline>());
                AfterFootprint.Add(new List<Polyline>());
                AfterRegion.Add(new List<Polyline>());
            }
        }
    }

    /// <summary>
    /// The mesh-topology facts of one scene caster, computed once: the
    /// per-face component label plus each component's open verdict and
    /// 3D bbox.
    /// </summary>
    private sealed class MeshTopologyFacts
    {
        /// <summary>Per-face component index.</summary>
        public int[] Labels;
        /// <summary>Number of connected components in <see cref="Labels"/>.</summary>
        public int ComponentCount;
        /// <summary>Per-component open/closed verdict.</summary>
        public bool[] OpenFlags;
        /// <summary>Per-component Rhino 3D bbox.</summary>
        public BoundingBox[] ComponentBoxes;
    }

    /// <summary>
    /// Clip-decision census: how many rings, and how much area, survive each
    /// stage of the filter chain.
    /// </summary>
    internal struct RingFilterCensus {
        /// <summary>Rings entering the filter chain.</summary>
        public long RingsIn;
        /// <summary>Spike vertices found.</summary>
        public long SpikeVerts;
        /// <summary>Rings the spike stripper dropped.</summary>
        public long DespikeDropped;
        /// <summary>Rings lost to the opening step.</summary>
        public long OpeningLost;
        /// <summary>Rings dropped below the area threshold.</summary>
        public long BelowThreshold;
        /// <summary>Rings kept.</summary>
        public long Kept;
        /// <summary>Rings discarded by the opening-erosion clip.</summary>
        public long OpeningRejected;
        /// <summary>Total A of every ring entering the opening-erosion clip.</summary>
        public double AreaIn;
        /// <summary>Total A of the rings the opening-erosion clip discarded.</summary>
        public double AreaOpened;
        /// <summary>Total A of every ring the opening-erosion clip kept.</summary>
        public double AreaKept;
    }
}
