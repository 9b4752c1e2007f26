using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Read-only label that displays a computed value.  The value may be any object;
/// an optional <c>Format</c> string is applied with string.Format.
///
/// Outputs
///   Control — Control — envelope for enclosing Section / Form.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Output", Description = "Read-only label showing a computed value. Wire Value from business nodes.")]
public sealed class FormOutputNode : INode, IFormOutputNode
{
    /// <inheritdoc />
    public string NodeTypeId => "core.form.output";

    /// <inheritdoc />
    public string DisplayName => "Form: Output";

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("value",   "Object", IsOptional: true),
        new PortDefinition("Label",   "Text",   IsOptional: true),
        new PortDefinition("Enabled", "Boolean",IsOptional: true),
        new PortDefinition("Visible", "Boolean",IsOptional: true),
        new PortDefinition("Validate",    "Object", IsOptional: true),
        new PortDefinition("Style",       "Style",  IsOptional: true),
    ];

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new PortDefinition("Control", "Control", IsOptional: false),
        new PortDefinition("fragment", "FormFragment", IsOptional: false),
    ];

    /// <inheritdoc />
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Input value is accepted as Object; the node just displays it.
        var value    = ctx.Get<object?>("value", null) ?? ctx.Get<object?>("Value", null);
        string fmt   = ctx.Get<string>("Format", "") ?? "";
        string label = ctx.Get<string>("Label", "Output");

        bool enabled  = ctx.Get<bool>("Enabled", true);
        bool visible  = ctx.Get<bool>("Visible", true);

        // Render the value on the host side so the display is ready the
        // moment the command dict arrives.
        string displayText;
        if (!string.IsNullOrEmpty(fmt) && value is not null)
        {
            try { displayText = string.Format(fmt, value); }
            catch { displayText = value.ToString() ?? ""; }
        }
        else
        {
            displayText = value?.ToString() ?? "";
        }

        var command = new Dictionary<string, object?>
        {
            ["type"]        = "TextLabel",
            ["label"]       = label,
            ["order"]       = ctx.Get<int>("Order", 0),
            ["helpText"]    = ctx.Get<string>("HelpText", ""),
            ["displayText"] = displayText,
        };

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: displayText,
            Params: new Dictionary<string, object?>
            {
                ["label"] = label,
                ["displayText"] = displayText,
                ["helpText"] = ctx.Get<string>("HelpText", ""),
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Control"] = command,
            ["fragment"] = fragment,
        });
    }
}
