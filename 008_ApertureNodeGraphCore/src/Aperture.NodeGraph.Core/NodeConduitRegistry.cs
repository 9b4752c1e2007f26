namespace Aperture.NodeGraph.Core;

/// <summary>
/// Shared registry of node teardown callbacks, so that shutdown is owned in one place
/// rather than by every node that hooked a host callback.
/// </summary>
public static class NodeConduitRegistry
{
    private static readonly List<Action> _teardowns = new();

    /// <summary>
    /// Registers a node's shutdown callback.
    /// </summary>
    public static void RegisterTeardown(Action teardown) => _teardowns.Add(teardown);

    /// <summary>
    /// Runs every registered teardown in registration order. Called once at host shutdown.
    /// </summary>
    public static void TearDownAll()
    {
        foreach (var t in _teardowns)
            t();
    }
}
