/*
 * Renders a checkbox bound to the shared lock flag in SsSolverLockState, and writes that flag when
 * the form submits a value for this node. The value lives in static state rather than in the node,
 * so GetGlobalFormValue reports the flag itself back to the form.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

/// <summary>
/// Persistent toggle that locks the shadow solver.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Form",
    Description = "Persistent toggle that locks the shadow solver across docs and sessions.")]
public sealed class SsSolverLockNode : INode, IFormInputNode, IProducesSideEffect, IGlobalFormValue
{
    public string NodeTypeId => "shadow.solver-lock";
    public string DisplayName => "Solver Lock";

    /// <summary>
    /// Declares the ss.solver-lock side effect, since Execute can change shared state.
    /// </summary>
    public IReadOnlyCollection<string> ProducesSideEffects { get; } = new[] { "ss.solver-lock" };

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Label",   "Text", false, true),
        new PortDefinition("Enabled", "Boolean", false, true),
        new PortDefinition("Visible", "Boolean", false, true),
        new PortDefinition("Style",   "Style", false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Locked", "Boolean"),
        new PortDefinition("fragment", "FormFragment"),
    };

    public object? GetGlobalFormValue() => SsSolverLockState.IsLocked;

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // A null lookup result means nothing was submitted for this node, so the shared flag is
        // only displayed, not changed.
        var submitted = ctx.FormValueLookup?.Invoke(ctx.NodeId);

        var locked = SsSolverLockState.IsLocked;
        if (submitted is not null)
        {
            // The current lock value is the default passed in, in case no usable bool is read.
            var v = ctx.GetFormValue<bool>(locked);
            // The shared flag is written only on a real change, so repeated renders with the same
            // value leave it untouched.
            if (v != SsSolverLockState.IsLocked)
            {
                SsSolverLockState.IsLocked = v;
            }
            locked = v;
        }

        var enabled = ctx.Get<bool>("Enabled", true);
        var visible = ctx.Get<bool>("Visible", true);
        var label = ctx.Get<string>("Label", "Lock solver");

        // Checkbox, not a custom fragment type: the core boolean control handles it.
        var meta = new Dictionary<string, object>
        {
            ["label"] = label,
            ["helpText"] = ctx.Get<string>("HelpText", ""),
        };

        var values = new Dictionary<string, object>
        {
            ["enabled"] = enabled,
            ["visible"] = visible,
        };

        // Tagged with the core boolean type id rather than this node's NodeTypeId, with locked as
        // the control's value and null for its actions.
        var fragment = new FormFragment(ctx.NodeId, "core.form.boolean",
            "control", locked, meta, values, Array.Empty<FormFragment>(), null, null);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Locked"] = locked,
            ["fragment"] = fragment,
        });
    }
}
