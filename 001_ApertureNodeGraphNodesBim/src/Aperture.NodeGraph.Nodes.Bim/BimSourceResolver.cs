using Aperture.Bim;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Turns the <c>ScenePath</c> input into an <see cref="IBimSource"/>.
/// </summary>
internal static partial class BimSourceResolver
{
    /// <summary>Source of last resort. Never throws, always reports itself absent.</summary>
    private sealed class NullBimSource : IBimSource
    {
        public static readonly IBimSource Instance = new NullBimSource();
        public BimProbe Probe() => BimProbe.NoHost(BimHost.NoSourceReason());
        public BimScene ReadScene(BimReadOptions options, CancellationToken ct = default)
            => BimScene.Empty(BimHost.NoSourceReason());
    }
}
