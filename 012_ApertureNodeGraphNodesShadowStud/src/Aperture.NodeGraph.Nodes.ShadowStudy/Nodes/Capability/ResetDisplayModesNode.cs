using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capability;

/// <summary>SS Reset Display Modes — re-imports the shipped ShadowShaded
/// display mode from its embedded INI, unconditionally replacing whatever
/// ShadowShaded the machine carries. Mirrors what the RhinoSetupExe SsModeResetOp
/// does at install (admin) and SsModeSessionOp does at startup; this is the
/// per-user escape hatch when the display mode has been hand-edited and
/// Repair (which only manages which view is switched, not the mode's
/// contents) won't bring it back. Bound to the DynForm's "Having DM
/// trouble?" banner and runs on trigger.</summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Capability",
     Description = "Re-imports the shipped ShadowShaded display mode from its embedded INI.")]
public sealed class ResetDisplayModesNode : IManualTriggerNode
{
    public string NodeTypeId => "shadow.capability.reset-display-modes";
    public string DisplayName => "SS Reset Display Modes";

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Trigger", "Boolean", IsOptional: false),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = Array.Empty<PortDefinition>();

    /// <summary>
    /// Order matters: the shipped mode is re-imported first, so the reapply below swaps in the
    /// rebuilt mode rather than the hand-edited one.
    /// </summary>
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        NodeProgressState.Begin(totalItems: 1, isBatch: false, verb: "Resetting");
        try
        {
            // Registry + file re-import run off the UI thread (same as the
            // session handler) — rewriting our own mode has no Rhino-side
            // observers to break.
            SsDisplayModeInstaller.ResetAllShipped();
            // If our mode is the active convention on any doc, re-swap so
            // the active viewport reflects the reconstructed mode this pass
            // instead of whatever Rhino had cached from its last load. Doc
            // mutation on the UI thread.
            RhinoUi.Invoke(() =>
                SsShadowDisplayModeManager.ForceReapply(RhinoDoc.ActiveDoc),
                caller: "reapply display mode after reinstall");
            // Cleared only after both the re-import and the reapply succeed. If either throws, the
            // cache is left as it was.
            SsShadedBaseCache.Clear();
            GraphRefreshNotifier.RequestFormRefresh();
        }
        catch (Exception ex)
        {
            // A throw from the reapply comes after the re-import has already rewritten the mode.
            // The failure therefore reports an error even though the shipped mode is back in
            // place.
            NodeProgressState.End("error");
            return NodeResult.Fail($"Display mode reset failed: {ex.Message}");
        }
        NodeProgressState.End("success");
        return NodeResult.Ok(new Dictionary<string, object?>());
    }
}
