/*
 * Builds a form banner fragment that reports on the shadow display mode. Each evaluation first
 * tries to heal a missing mode. It then checks three cases in priority order: the mode is missing,
 * a shell notice is pending, or viewports have drifted onto another display mode. The first case
 * that matches sets the state, message and action. When none match, the state stays "ok", the
 * fragment is hidden and "Healthy" is true.
 */
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

/// <summary>
/// Warns when a viewport drifted off the shipped display mode, or the mode is
/// missing.
/// </summary>
[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Form",
    Description = "Warns when a viewport drifted off the shipped display mode, or the mode is missing.")]
public sealed class SsDisplayModeBannerNode : INode
{
    public string NodeTypeId => "shadow.form.display-mode-banner";

    public string DisplayName => "Display Mode Banner";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var doc = RhinoDoc.ActiveDoc;
        var state = "ok";
        var message = "";
        var action = "";
        var actionNode = "";

        // The banner re-checks on every evaluation, so a missing mode is put
        // right on the way past, and the banner goes once the mode is there.
        if (!SsShadowDisplayModeManager.IsModeInstalled)
        {
            SsLivePreviewState.HealMissingMode();
        }

        // The mode is read again after the heal attempt, so the banner only shows "missing" if the
        // mode is still not installed.
        if (!SsShadowDisplayModeManager.IsModeInstalled)
        {
            state = "missing";
            message = "Aperture's display mode isn't installed — shadows and captures "
                + "will look wrong.";
            action = "Reinstall";
            // The target comes from the optional ReinstallTarget input and is empty when that
            // input is unwired.
            actionNode = ctx.Get<string>("ReinstallTarget", "");
        }
        else
        {
            var notice = Aperture.NodeGraph.Core.Diagnostics.ShellNoticeHub.Message;
            if (!string.IsNullOrEmpty(notice))
            {
                // A pending shell notice outranks drift, so drift detection is skipped entirely.
                // The action is cleared so the banner offers no button.
                state = "notice";
                message = notice;
                action = "";
                actionNode = "";
            }
            else
            {
                // DetectAndReleaseDrift runs first, and ReleasedViewLabels is read only after it.
                SsShadowDisplayModeManager.DetectAndReleaseDrift(doc);
                var released = SsShadowDisplayModeManager.ReleasedViewLabels;
                if (released.Count > 0)
                {
                    state = "drifted";
                    // For example, one released label "Top" gives "Top is using your own display
                    // mode…", while three labels give "3 viewports are using…".
                    message = released.Count == 1
                        ? $"{released[0]} is using your own display mode — Aperture isn't drawing there."
                        : $"{released.Count} viewports are using your own display mode — Aperture isn't drawing there.";
                    action = "Use Aperture's view";
                    actionNode = ctx.Get<string>("RepairTarget", "");
                }
            }
        }

        var hidden = state == "ok";
        // Visible defaults to true. It can hide a problem banner, but it can never show an "ok"
        // one.
        var visible = ctx.Get<bool>("Visible", true) && !hidden;

        var fragment = new FormFragment(
            ctx.NodeId,
            NodeTypeId,
            "control",
            !hidden,
            Params: new Dictionary<string, object?>
            {
                ["state"] = state,
                ["message"] = message,
                ["actionLabel"] = action,
                ["actionNodeId"] = actionNode,
            },
            Meta: new Dictionary<string, object?>
            {
                ["enabled"] = true,
                ["visible"] = visible,
            },
            Children: Array.Empty<FormFragment>(), AddCommand: null);

        // "Healthy" mirrors hidden, so it is true only when the state stayed "ok".
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Healthy"] = hidden,
            ["fragment"] = fragment,
        });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("RepairTarget", "Text", IsOptional: true),
        new PortDefinition("ReinstallTarget", "Text", IsOptional: true),
        new PortDefinition("Visible", "Boolean", IsOptional: true),
        new PortDefinition("Style", "Style", IsOptional: true),
    };

    /// <summary>
    /// These port names match the keys of the dictionary returned by Execute.
    /// </summary>
    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Healthy", "Boolean"),
        new PortDefinition("fragment", "FormFragment"),
    };
}
