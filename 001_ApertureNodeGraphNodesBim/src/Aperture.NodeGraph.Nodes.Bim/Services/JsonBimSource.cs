using Aperture.Bim;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// An export the user chose: a scene file (<see cref="BimSceneFile"/>) read in place of the host.
/// </summary>
internal sealed class JsonBimSource(string path) : IBimSource
{
    public BimProbe Probe() => BimSceneFile.Probe(path, "Scene file", "");

    public BimScene ReadScene(BimReadOptions options, CancellationToken ct = default) => BimSceneFile.Read(path).SceneFor(options);

    public IReadOnlyList<BimSourceInfo> ListSources(BimReadOptions options, CancellationToken ct = default) => BimSceneFile.Read(path).Sources;

    public IReadOnlyDictionary<BimFilterKind, IReadOnlyList<string>> ListFilterValues(BimReadOptions options, CancellationToken ct = default) =>
        BimSceneFile.Read(path).FilterValues;
}
