/*
 * Combines the solver-run and node-batch cancel flags, counting each only while its own run is
 * active, and throws OperationCanceledException when either is set.
 */
namespace Aperture.NodeGraph.Core.Progress;

public static class CancelSignal
{
    public static bool Requested
        => (SolverProgressState.IsRunning && SolverProgressState.CancelRequested)
        || (NodeProgressState.IsRunning && NodeProgressState.CancelRequested);

    public static void ThrowIfRequested()
    {
        if (Requested) throw new OperationCanceledException();
    }
}
