using System.Collections.Generic;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// Per-area projected analysis data: one record per caster mass layer, holding per receiver layer
/// the measured regions of that caster↔receiver pair's shadow, one <see cref="RegionLabels"/> entry
/// per measured region, and the occluder mesh used for the analysis.
/// </summary>
public sealed record SsShadowAreas(
    IReadOnlyList<SsLayerAreas> ByCasterLayer,
    IReadOnlyList<SsRegionLabel> RegionLabels,
    Mesh OccluderMesh);

/// <summary>
/// One measured region's label data: the caster layer name and its stroke color,
/// <see cref="Area"/>, <see cref="Centroid"/>, and <see cref="PlaneNormal"/> (the analysis
/// plane's normal).
/// </summary>
public sealed record SsRegionLabel(
    string CasterName,
    string CasterStrokeHex,
    double Area,
    Point3d Centroid,
    Vector3d PlaneNormal);

/// <summary>
/// A caster layer's grouping: the layer as the shadow's <see cref="Caster"/>, the total area of
/// its regions, and one entry per receiver layer in <see cref="ByReceiver"/>.
/// </summary>
public sealed record SsLayerAreas(
    SsMassLayer Caster,
    double TotalArea,
    IReadOnlyList<SsCasterReceiverEntry> ByReceiver);

/// <summary>
/// One caster↔receiver pair's grouping: the pair's <see cref="Receiver"/>, the total area of its
/// <see cref="Regions"/>, and one entry per measured region.
/// </summary>
public sealed record SsCasterReceiverEntry(
    SsMassLayer Receiver,
    double TotalArea,
    IReadOnlyList<SsRegionEntry> Regions);

/// <summary>
/// A single measured region: its <see cref="Area"/> and <see cref="Centroid"/>,
/// <see cref="PlaneZ"/>, the analysis plane's height, and <see cref="Orientation"/>, a
/// categorical orientation label (e.g. <c>"ccw@0°"</c>). Optionally carries the region's rings in
/// world coordinates and the receiving object's id and label.
/// </summary>
public sealed record SsRegionEntry(
    double Area,
    double PlaneZ,
    Point3d Centroid,
    string Orientation,
    IReadOnlyList<Polyline>? WorldRings = null,
    string? ReceiverObjectId = null,
    string? ReceiverObjectLabel = null);
