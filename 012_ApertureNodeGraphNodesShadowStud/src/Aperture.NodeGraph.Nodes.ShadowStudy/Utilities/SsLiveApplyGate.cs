namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The apply-time gate: combines the solver lock with the preview draw
/// switch, so an apply only publishes when both allow it.
/// </summary>
internal static class SsLiveApplyGate
{
    /// <summary>
    /// True when this apply may publish: Lock OFF AND the draw switch is on.
    /// </summary>
    internal static bool ApplyingAllowed =>
        !SsSolverLockState.IsLocked && SsLivePreviewConduits.DrawEnabled;
}
