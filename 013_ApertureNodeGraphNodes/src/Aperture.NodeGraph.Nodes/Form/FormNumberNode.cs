/*
 * Builds a numeric form control. It reads the optional range, step, decimals and slider flag, then
 * picks the current value: from ExternalValue when the control is disabled and that port is wired,
 * otherwise from GetFormValue with the inline or fallback default. The value is clamped to the
 * range, and the settings go out twice, once as a command dictionary for an enclosing section and
 * once as a FormFragment, alongside the clamped value.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Numeric input control.  When <c>UseSlider</c> is true the widget is a slider
/// with the given range; otherwise it is a plain numbric box.
///
/// Outputs
///   Value   — Number — current value (double).
///   Control — Control — envelope for enclosing Section / Form.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "Number input control. Wire Value to business nodes, Control to a section.")]
public sealed class FormNumberNode : INode, IFormInputNode
{
    /// <inheritdoc />
    public string NodeTypeId => "core.form.number";

    /// <inheritdoc />
    public string DisplayName => "Form: Number";

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Label",   "Text",    IsOptional: true),
        new PortDefinition("Enabled", "Boolean", IsOptional: true),
        new PortDefinition("Visible", "Boolean", IsOptional: true),
        new PortDefinition("default", "Number",  IsOptional: true),
        new PortDefinition("Validate",       "Object",  IsOptional: true),
        new PortDefinition("Style",          "Style",   IsOptional: true),
        new PortDefinition("ExternalValue",  "Number",  IsOptional: true),
    ];

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new PortDefinition("Value",   "Number",   IsOptional: false),
        new PortDefinition("Control", "Control",  IsOptional: false),
        new PortDefinition("fragment", "FormFragment", IsOptional: false),
    ];

    /// <inheritdoc />
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Min, Max and Step stay null when not supplied; nulls skip clamping and are passed as-is
        // into both payloads.
        var min        = ctx.Get<double?>("Min", null);
        var max        = ctx.Get<double?>("Max", null);
        var step       = ctx.Get<double?>("Step", null);
        // Decimals is only handed to the widget; the value itself is never rounded here.
        int decimals   = ctx.Get<int>("Decimals", 2);
        bool useSlider = ctx.Get<bool>("UseSlider", false);
        // Inline `default` wins over `Default`.
        double defValue = ctx.Get<double?>("default", null) ?? ctx.Get<double>("Default", 0.0);

        // A disabled control takes its value from ExternalValue when that
        // port is wired, so a sibling can drive it.
        bool enabled = ctx.Get<bool>("Enabled", true);
        double value;
        // Both conditions are required, so an enabled control ignores a wired ExternalValue, and a
        // disabled but unwired one still reads its form value.
        if (enabled == false && ctx.Inputs.ContainsKey("ExternalValue"))
        {
            value = ctx.Get<double>("ExternalValue", defValue);
        }
        else
        {
            value = ctx.GetFormValue<double>(defValue);
        }

        // Clamp to min/max if present.
        if (min.HasValue) value = Math.Max(min.Value, value);
        // Max is applied after Min, so with inverted bounds Max wins: with Min 10, Max 5 and value
        // 7, the result is Max(10,7)=10 and then Min(5,10)=5. This clamp also covers
        // ExternalValue.
        if (max.HasValue) value = Math.Min(max.Value, value);

        bool visible  = ctx.Get<bool>("Visible", true);

        string label  = ctx.Get<string>("Label", "Number");

        var command = new Dictionary<string, object?>
        {
            ["type"]     = useSlider ? "Slider" : "NumberBox",
            ["label"]    = label,
            ["order"]    = ctx.Get<int>("Order", 0),
            ["helpText"] = ctx.Get<string>("HelpText", ""),
            ["min"]      = min,
            ["max"]      = max,
            ["step"]     = step,
            ["decimals"] = decimals,
        };

        // Slider mode is recorded as a "slider" boolean here rather than through the command's
        // "type" string.
        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: value,
            Params: new Dictionary<string, object?>
            {
                ["label"]    = label,
                ["min"]      = min,
                ["max"]      = max,
                ["step"]     = step,
                ["decimals"] = decimals,
                ["slider"]   = useSlider,
                ["helpText"] = ctx.Get<string>("HelpText", ""),
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null);

        // Downstream nodes receive the clamped number, not the raw input.
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"]   = value,
            ["Control"] = command,
            ["fragment"] = fragment,
        });
    }
}
