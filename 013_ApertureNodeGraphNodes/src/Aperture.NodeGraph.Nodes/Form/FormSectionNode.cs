/*
 * Wraps the fragments wired into its fragment input in a labelled "section" fragment, so sections
 * can nest inside other sections or inside the form root. Execute reads the Enabled and Visible
 * flags, a label and display options from the context. It puts the label and display options in
 * the props and derives the meta from the flags and the context. The finished section is emitted
 * on the fragment output, where a parent node can collect it as a child.
 */
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>Groups children into labelled section. Wire Text/Choice/Section outputs to fragment input.</summary>
[NodeComponent(
    Category = "Form",
    Description = "Groups controls into a form section. Wire fragment outputs to fragment input.")]
public sealed class FormSectionNode : INode
{
    public string NodeTypeId => "core.form.section";
    public string DisplayName => "Form: Section";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        bool enabled = ctx.Get<bool>("Enabled", true);
        bool visible = ctx.Get<bool>("Visible", true);
        // Label takes precedence, and Title is consulted only when Label comes back null. For
        // example, no Label and a Title of "Account" give "Account".
        string? label = ctx.Get<string?>("Label")
                    ?? ctx.Get<string?>("Title", "");
        var children = FormNodeHelpers.GetChildFragments(ctx, "fragment");

        var fragment = new FormFragment(
            ctx.NodeId, NodeTypeId, "section", null,
            new Dictionary<string, object?>
            {
                ["label"]     = label,
                ["type"]      = ctx.Get<string?>("Type", "default"),
                ["collapsed"] = ctx.Get<bool>("Collapsed", false),
            },
            FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            children, null);

        return NodeResult.Ok(new Dictionary<string, object?> { ["fragment"] = fragment });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("fragment", PortType.FormFragment, true,  true),
        new PortDefinition("Label",    PortType.Text,         false, true),
        new PortDefinition("Enabled",  PortType.Boolean,      false, true),
        new PortDefinition("Visible",  PortType.Boolean,      false, true),
        new PortDefinition("Style",    "Style",               false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("fragment", PortType.FormFragment),
    };
}
