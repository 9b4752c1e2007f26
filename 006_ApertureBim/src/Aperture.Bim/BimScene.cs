using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Aperture.Bim;

/// <summary>
/// A BIM scene reduced to Rhino geometry, ready to become layers.
///
/// A source with a genuinely empty scene says so in Warnings rather than
/// returning an empty layer.
/// </summary>
public sealed class BimScene
{
    public IReadOnlyList<BimLayer> Layers { get; }
    public BimSiteInfo Site { get; }
    public BimStamp Stamp { get; }
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>What was seen end to end. Null for Empty and callers that pass none.</summary>
    public BimSceneTally Tally { get; }

    public BimScene(IReadOnlyList<BimLayer> layers, BimSiteInfo site, BimStamp stamp,
                    IReadOnlyList<string> warnings = null, BimSceneTally tally = null)
    {
        Layers = layers ?? System.Array.Empty<BimLayer>();
        Site = site;
        Stamp = stamp;
        Warnings = warnings ?? System.Array.Empty<string>();
        Tally = tally;
    }

    public static BimScene Empty(string reason) =>
        new(System.Array.Empty<BimLayer>(), null, BimStamp.None, new[] { reason });

    public int MeshCount => Layers.Sum(l => l.Meshes.Count);
    public int CurveCount => Layers.Sum(l => l.Curves.Count);
}

public sealed class BimLayer
{
    public string Name { get; }
    public IReadOnlyList<Mesh> Meshes { get; }
    public IReadOnlyList<Curve> Curves { get; }

    /// <summary>The unprefixed name this layer came from, for per-layer replace matching.</summary>
    public string SourceKey { get; }

    /// <summary>What fed this layer. Falls back to SourceKey when not given.</summary>
    public string Origin { get; }

    /// <summary>
    /// The element id behind each burnt object, parallel to Meshes and Curves.
    /// Empty where the source has no element, so ElementIdAt is how a reader asks without
    /// caring whether the list happens to be long enough.
    /// </summary>
    public IReadOnlyList<long> ElementIds { get; }

    public BimLayer(string name, IReadOnlyList<Mesh> meshes = null, IReadOnlyList<Curve> curves = null,
                    string sourceKey = null, string origin = null, IReadOnlyList<long> elementIds = null)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "BIM" : name;
        Meshes = meshes ?? System.Array.Empty<Mesh>();
        Curves = curves ?? System.Array.Empty<Curve>();
        SourceKey = string.IsNullOrWhiteSpace(sourceKey) ? Name : sourceKey;
        Origin = string.IsNullOrWhiteSpace(origin) ? SourceKey : origin;
        ElementIds = elementIds ?? System.Array.Empty<long>();
    }

    /// <summary>The element a burnt object at this index came from, or null where the source had no
    /// element to attribute it to.</summary>
    public long? ElementIdAt(int index) =>
        index < 0 || index >= ElementIds.Count ? null : ElementIds[index];

    public bool IsEmpty => Meshes.Count == 0 && Curves.Count == 0;
}
