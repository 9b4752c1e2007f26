/*
 * Produces a colour picker control and fragment whose value is always a lowercase #rrggbb string
 * of seven characters. Execute normalises the default input with black as the fallback. It then
 * normalises the form value with that result as the fallback, so an invalid entry at either stage
 * falls through to the next.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Colour swatch backed by the shared colour picker. Value is a #rrggbb hex string.
/// A garbage `default` falls back to #000000 rather than erroring.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "Colour swatch backed by the in-page picker. Value is a #rrggbb hex string.")]
public sealed class FormColorNode : INode, IFormInputNode
{
    public string NodeTypeId => "core.form.color";
    public string DisplayName => "Form: Colour";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        bool enabled = ctx.Get<bool>("Enabled", true);
        bool visible = ctx.Get<bool>("Visible", true);
        string label = ctx.Get<string>("Label", "Colour");
        int order = ctx.Get<int>("Order", 0);
        string helpText = ctx.Get<string>("HelpText", "");
        // For example, a default of "FF8800" becomes "#ff8800", while "#f80" is too short and
        // becomes "#000000".
        string value = Normalize(ctx.Get<string?>("default", null), "#000000");

        // When no form value comes back, null reaches Normalize, which treats it as empty and
        // returns the normalised default. The order of preference is therefore form value, then
        // default, then black.
        string selected = Normalize(ctx.GetFormValue<string>(null), value);

        // Unlike the fragment, this control description carries order but no help text.
        var control = new Dictionary<string, object?>
        {
            ["type"] = "ColorPicker",
            ["label"] = label,
            ["order"] = order,
        };

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: selected,
            Params: new Dictionary<string, object?>
            {
                ["label"] = label,
                ["helpText"] = helpText,
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null
        );

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"] = selected,
            ["Control"] = control,
            ["fragment"] = fragment,
        });
    }

    /// <summary>
    /// Accepts exactly six hex digits, in either case, after trimming whitespace and every leading
    /// '#'. Anything else returns fallback unchanged, so callers must pass a fallback that is
    /// already normalised. For example, " ##ABCDEF " gives "#abcdef", while "abcdeg" or a
    /// three-digit shorthand gives fallback.
    /// </summary>
    private static string Normalize(string? raw, string fallback)
    {
        string trimmed = (raw ?? "").Trim().TrimStart('#').ToLowerInvariant();
        if (trimmed.Length != 6) return fallback;
        foreach (char c in trimmed)
        {
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return fallback;
        }
        return "#" + trimmed;
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Label", "Text", false, true, null, false, null),
        new PortDefinition("Enabled", "Boolean", false, true, null, false, null),
        new PortDefinition("Visible", "Boolean", false, true, null, false, null),
        new PortDefinition("default", "Text", false, true, null, false, null),
        new PortDefinition("Style", "Style", false, true, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Value", "Text", false, false, null, false, null),
        new PortDefinition("Control", "Control", false, false, null, false, null),
        new PortDefinition("fragment", "FormFragment", false, false, null, false, null),
    };
}
