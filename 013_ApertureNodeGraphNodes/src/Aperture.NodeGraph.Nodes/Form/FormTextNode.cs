/*
 * Models a single-line text input as a form control. Execute resolves the current value, then
 * reads the label, hint, placeholder, help text and sizing settings. It emits the value itself on
 * Value, a flat control descriptor on Control, and a childless "control" fragment on fragment.
 * Value lets business nodes use the entered text, while the fragment is meant to be wired into a
 * section or the root.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>Single-line text input. Wire Label from upstream. ExternalValue for unidirectional data flow.</summary>
[NodeComponent(
    Category    = "Form",
    Subcategory = "Input",
    Description = "Single-line text input. Wire Value to business nodes, Control to a section.")]
public sealed class FormTextNode : INode, IFormInputNode
{
    public string NodeTypeId => "core.form.text";
    public string DisplayName => "Form: Text";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Lowercase "default" wins over "Default". The trailing ?? keeps the result non-null, so
        // when neither yields text the default is an empty string.
        string defaultValue = ctx.Get<string?>("default") ?? ctx.Get<string?>("Default", "") ?? "";

        bool enabled  = ctx.Get<bool>("Enabled", true);
        string currentValue;
        // When the control is disabled and an ExternalValue key is present, the value comes from
        // upstream rather than from the form's own state, which gives one-way data flow. For
        // example, Enabled false with ExternalValue "abc" yields "abc". Otherwise the stored form
        // value is read, with defaultValue passed as the fallback, and a null result collapses to
        // "".
        if (!enabled && ctx.Inputs.ContainsKey("ExternalValue"))
            currentValue = ctx.Get<string?>("ExternalValue", defaultValue) ?? "";
        else
            currentValue = ctx.GetFormValue<string>(defaultValue) ?? "";
        bool visible  = ctx.Get<bool>("Visible", true);
        string label  = ctx.Get<string>("Label", "Text");
        string placeholder = ctx.Get<string?>("Placeholder", "") ?? "";
        int rows      = ctx.Get<int>("Rows", 0);
        int maxLength = ctx.Get<int>("MaxLength", 0);
        string helpText = ctx.Get<string?>("HelpText", "") ?? "";
        string hint   = ctx.Get<string?>("Hint", "") ?? "";

        // The control descriptor repeats most of the fragment props but adds type and order and
        // leaves out rows.
        var controlInfo = new Dictionary<string, object?>
        {
            ["type"] = "TextBox", ["label"] = label, ["order"] = ctx.Get<int>("Order", 0), ["helpText"] = helpText, ["hint"] = hint, ["placeholder"] = placeholder, ["maxLength"] = maxLength,
        };

        // The same currentValue goes into the fragment and onto the Value output, so the rendered
        // control and downstream nodes see one value.
        var fragment = new FormFragment(
            ctx.NodeId, NodeTypeId, "control", currentValue,
            new Dictionary<string, object?>
            {
                ["rows"]  = rows,
                ["label"] = label,
                ["helpText"] = helpText,
                ["hint"] = hint,
                ["placeholder"] = placeholder,
                ["maxLength"] = maxLength,
            },
            FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Array.Empty<FormFragment>(), null);

        // The keys must match the three output port names declared below.
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"]    = currentValue,
            ["Control"]  = controlInfo,
            ["fragment"] = fragment,
        });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Label",         PortType.Text,    false, true),
        new PortDefinition("Hint",          PortType.Text,    false, true),
        new PortDefinition("Enabled",       PortType.Boolean, false, true),
        new PortDefinition("Visible",       PortType.Boolean, false, true),
        new PortDefinition("default",       PortType.Text,    false, true),
        new PortDefinition("Validate",      PortType.Object,  false, true),
        new PortDefinition("Style",         "Style",          false, true),
        new PortDefinition("ExternalValue", PortType.Text,    false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Value",    PortType.Text),
        new PortDefinition("Control",  "Control"),
        new PortDefinition("fragment", PortType.FormFragment),
    };
}
