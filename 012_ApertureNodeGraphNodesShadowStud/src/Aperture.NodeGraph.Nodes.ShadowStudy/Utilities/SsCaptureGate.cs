using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Gate clauses shared by every ShadowStudy capture node. License + solver-lock are the same
/// verdict on both modes; "is this node allowed to run on this input" depends on the Mode option
/// and differs by whether the node is a legacy or geometric node.
/// </summary>
public static class SsCaptureGate
{
    /// <summary>Null when runnable; otherwise the Fail the node returns.</summary>
    public static NodeResult? CheckLicenseAndLock(
        NodeExecutionContext ctx, string action = "run a capture", string lockVerb = "capture")
    {
        // A missing token, an expired trial and a token that cannot execute all get the sign-in
        // failure. This check runs before the solver-lock check.
        var lic = ctx.RuntimeLicenseToken;
        if (lic == null || lic.IsTrialExpired || !lic.CanExecute)
            return NodeResult.Fail("Sign in to Aperture to " + action + ".");
        if (SsSolverLockState.IsLocked)
            return NodeResult.Fail("Solver is locked. Unlock from the Layers panel to " + lockVerb + ".");
        return null;
    }

    /// <summary>True when this node should run for the current Mode value.</summary>
    public static bool IsActiveMode(NodeExecutionContext ctx, bool nodeIsGeometric)
    {
        string raw = ctx.Get<string>("Mode", "");
        // An unset Mode lets both legacy and geometric nodes run, whereas Normalize would read the
        // same value as legacy.
        if (string.IsNullOrWhiteSpace(raw)) return true;
        return SsCaptureMode.IsGeometric(raw) == nodeIsGeometric;
    }
}
