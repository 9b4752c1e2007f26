/*
 * Runs a one-shot display-mode repair, reporting progress as a single non-batch item. It asks the
 * ShadowShaded manager, through the Rhino UI thread, to reclaim released views of the active
 * document, then requests a form refresh; any exception becomes a failed result.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capability;

/// <summary>SS Repair Display Mode — one-shot recovery for when the viewport
/// has drifted off ShadowShaded without re-sessioning. Bound to the DynForm's
/// Rhino-failure banner; also runs on trigger.</summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Capability",
     Description = "Re-applies the ShadowShaded swap to viewports the user changed by hand.")]
public sealed class RepairDisplayModeNode : IManualTriggerNode
{
    public string NodeTypeId => "shadow.capability.repair-display-mode";
    public string DisplayName => "SS Repair Display Mode";

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Trigger", "Boolean", IsOptional: false),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = Array.Empty<PortDefinition>();

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        NodeProgressState.Begin(totalItems: 1, isBatch: false, verb: "Restoring");
        try
        {
            // The reclaim touches the active doc's views, so it goes through the UI-thread
            // invoker; the caller string only labels the call.
            RhinoUi.Invoke(() =>
                SsShadowDisplayModeManager.ReclaimReleasedViews(RhinoDoc.ActiveDoc),
                caller: "repair display mode");
            // Reached only if the invoke call did not throw.
            GraphRefreshNotifier.RequestFormRefresh();
        }
        catch (Exception ex)
        {
            // Ends progress before returning so Begin stays paired on the failure path too.
            NodeProgressState.End("error");
            return NodeResult.Fail($"Display mode repair failed: {ex.Message}");
        }
        NodeProgressState.End("success");
        return NodeResult.Ok(new Dictionary<string, object?>());
    }
}
