namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>One contributing layer in the per-plane union — where the region's area accrued.</summary>
/// <param name="LayerIndex">Zero-based index in shadow-cast order.</param>
/// <param name="LayerName">Host-supplied layer name; empty when the host did not name it.</param>
/// <param name="RawUnionM2">This layer's own silhouette-footprint area, <i>before</i> intersecting with the perimeter region.</param>
/// <param name="AfterFootprintM2">Region area after intersecting with this layer's footprint.</param>
/// <param name="AfterRegionM2">Region area after this layer's subtraction step.</param>
/// <param name="NetAddedM2">This layer's net contribution to <see cref="ShadowTracePlane.NetShadowAreaM2"/>.</param>
public sealed record ShadowTraceLayerStage(
    int LayerIndex,
    string LayerName,
    double RawUnionM2,
    double AfterFootprintM2,
    double AfterRegionM2,
    double NetAddedM2);

/// <summary>One supporting silhouette examined against one perimeter plane in the self-cast pre-pass, including silhouettes the gates rejected.</summary>
/// <param name="LayerIndex">Zero-based cast-layer index the silhouette came from.</param>
/// <param name="PlaneIndex">Perimeter plane index.</param>
/// <param name="SilhouetteIndex">Z-range index within that layer's silhouette output.</param>
/// <param name="ComponentId">Host-supplied component id; −1 when none was given.</param>
/// <param name="SilhouetteMaxZ">Silhouette's max Z.</param>
/// <param name="SilhouetteMinZ">Silhouette's min Z.</param>
/// <param name="PlaneZ">The perimeter plane's world Z.</param>
/// <param name="RoofBandSatisfied">Whether the roof-band gate passed.</param>
/// <param name="ComponentMatchesPlane">Whether the component gate passed.</param>
/// <param name="Decision">The recorded decision text for this pair.</param>
public sealed record ShadowTracePair(
    int LayerIndex,
    int PlaneIndex,
    int SilhouetteIndex,
    int ComponentId,
    double SilhouetteMaxZ,
    double SilhouetteMinZ,
    double PlaneZ,
    bool RoofBandSatisfied,
    bool ComponentMatchesPlane,
    string Decision);

/// <summary>One perimeter plane's own region + net-shadow story: the ordered per-layer stage list plus the self-cast candidate pairs the pre-pass examined against this plane (including ones the gates rejected).</summary>
/// <param name="PlaneIndex">Zero-based perimeter plane index.</param>
/// <param name="Orientation">Host label for this plane, shown verbatim. May be empty.</param>
/// <param name="PlaneZ">World Z of this perimeter plane.</param>
/// <param name="FaceCount">Sub-polygon count contributed to this plane's face.</param>
/// <param name="RegionAreaM2">Total area of this plane's region.</param>
/// <param name="SunVisibleAreaM2">This plane's sun-visible area.</param>
/// <param name="NetShadowAreaM2">This plane's net shadow area.</param>
/// <param name="NetRingCount">Ring count of the net shadow region.</param>
/// <param name="Stages">Ordered per-layer stages.</param>
/// <param name="SelfCastCandidates">Self-cast candidate pairs examined against this plane.</param>
public sealed record ShadowTracePlane(
    int PlaneIndex,
    string Orientation,
    double PlaneZ,
    int FaceCount,
    double RegionAreaM2,
    double SunVisibleAreaM2,
    double NetShadowAreaM2,
    int NetRingCount,
    IReadOnlyList<ShadowTraceLayerStage> Stages,
    IReadOnlyList<ShadowTracePair> SelfCastCandidates);

public sealed record ShadowTraceReport(string ObjectId, string Summary, int PlaneCount, IReadOnlyList<ShadowTracePlane> Planes);
