/*
 * Builds the top-level form fragment. Execute gathers the fragments wired into the fragment input
 * and makes them the children of a single "root" fragment. That fragment's formId prop is set to
 * this node's own id, and the fragment is returned on the fragment output, so the whole form
 * arrives downstream as one tree.
 */
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>Root of a form. Wire Section/Text outputs into the fragment input.</summary>
[NodeComponent(
    Category = "Form",
    Description = "Root form panel. Wire fragment outputs into the fragment input.")]
public sealed class FormRootNode : INode
{
    public string NodeTypeId => "core.form.root";
    public string DisplayName => "Form";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var children = FormNodeHelpers.GetChildFragments(ctx, "fragment");
        // Meta is fixed to enabled and visible here, whereas the section and text nodes derive it
        // from their inputs through FormNodeHelpers.BuildMeta.
        var root = new FormFragment(
            ctx.NodeId, NodeTypeId, "root", null,
            new Dictionary<string, object?> { ["formId"] = ctx.NodeId },
            new Dictionary<string, object?> { ["enabled"] = true, ["visible"] = true },
            children, null);
        // The result key must match the "fragment" output port name declared below for the value
        // to reach downstream nodes.
        return NodeResult.Ok(new Dictionary<string, object?> { ["fragment"] = root });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("fragment", PortType.FormFragment, true, true),
        new PortDefinition("Style",    "Style",               false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("fragment", PortType.FormFragment),
    };
}
