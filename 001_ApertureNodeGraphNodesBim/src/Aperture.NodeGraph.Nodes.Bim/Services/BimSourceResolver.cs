using Aperture.Bim;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// The single seam between a node and the thing it reads from.
///
/// A non-blank <c>ScenePath</c> means "the user chose an export": read that,
/// ignoring the host.
/// </summary>
internal static partial class BimSourceResolver
{
    internal static IBimSource Resolve(string? scenePath)
    {
        // A non-blank ScenePath means the user chose an export file: read that, and
        // ignore the host.
        if (!string.IsNullOrWhiteSpace(scenePath))
            return new JsonBimSource(scenePath!.Trim());

        // Otherwise, the host in this session, else a source that reports nothing
        // available.
        return BimHost.Current ?? NullBimSource.Instance;
    }
}
