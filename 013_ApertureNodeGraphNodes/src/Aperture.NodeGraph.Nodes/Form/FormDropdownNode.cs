using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Dropdown control.  The list is a pipe-separated string
/// ("option1|option2|option3"); an entry may also be written as "value=label".
///
/// Outputs
///   Value   — Text — selected option (or its Value key if the pair form was used).
///   Control — Control — envelope for enclosing Section / Form.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "Dropdown select control. Wire Value to business nodes, Control to a section.")]
public sealed class FormDropdownNode : INode, IFormInputNode
{
    /// <inheritdoc />
    public string NodeTypeId => "core.form.dropdown";

    /// <inheritdoc />
    public string DisplayName => "Form: Dropdown";

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Label",   "Text",    IsOptional: true),
        new PortDefinition("Enabled", "Boolean", IsOptional: true),
        new PortDefinition("Visible", "Boolean", IsOptional: true),
        new PortDefinition("default", "Text",    IsOptional: true),
        new PortDefinition("Validate",    "Object", IsOptional: true),
        new PortDefinition("Style", "Style", IsOptional: true),
        new PortDefinition("ExternalValue", "Text", IsOptional: true),
    ];

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new PortDefinition("Value",   "Text",     IsOptional: false),
        new PortDefinition("Control", "Control",  IsOptional: false),
        new PortDefinition("fragment", "FormFragment", IsOptional: false),
    ];

    /// <inheritdoc />
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Options arrive as a pipe-separated string.
        var parsed = ParseOptions(ctx.Get<string>("Options", "") ?? "");
        var authoredValues = parsed.Select(o => o.value).ToArray();

        // Inline `default` wins over `Default`.
        string inline = ctx.Get<string?>("default", null) ?? ctx.Get<string>("Default", "");

        // A disabled control takes its value from ExternalValue when that
        // port is wired, so a sibling can drive it.
        bool enabled = ctx.Get<bool>("Enabled", true);
        string value;
        if (enabled== false && ctx.Inputs.ContainsKey("ExternalValue"))
        {
            value = ctx.Get<string>("ExternalValue", null) ?? inline ?? "";
        }
        else
        {
            // Use value as given — do not coerce to an options label. Case-insensitive coercion
            // here would overwrite the user's saved string (e.g. rename of a layer from "banana 1"
            // to "Banana 1") with whatever option label matches case-insensitively.
            value = ctx.GetFormValue<string>(inline) ?? "";
        }

        if (value.Length == 0)
        {
            value = ctx.Get<string>("Value", "") ?? "";
        }
        if (value.Length == 0 && authoredValues.Length > 0)
        {
            value = authoredValues[0];
        }

        bool visible  = ctx.Get<bool>("Visible", true);

        string label  = ctx.Get<string>("Label", "Select");

        var command = new Dictionary<string, object?>
        {
            ["type"]     = "DropDown",
            ["label"]    = label,
            ["order"]    = ctx.Get<int>("Order", 0),
            ["helpText"] = ctx.Get<string>("HelpText", ""),
            ["options"]  = OptionPayload(parsed),
        };

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: value,
            Params: new Dictionary<string, object?>
            {
                ["label"]    = label,
                ["options"]  = OptionPayload(parsed),
                ["helpText"] = ctx.Get<string>("HelpText", ""),
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"]   = value,
            ["Control"] = command,
            ["fragment"] = fragment,
        });
    }

    // -- helpers ------------------------------------------------------------

    internal static List<(string value, string label)> ParseOptions(string raw)
    {
        var list = new List<(string, string)>();
        foreach (var part in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            list.Add(eq < 0
                ? (part, part)
                : (part[..eq], part[(eq + 1)..]));
        }
        return list;
    }

    /// <summary>
    /// Emits the dropdown options in whichever shape the parsed input arrived.
    /// Authoring `brass=Brass|steel=Steel` → [{value, label}, {value, label}].
    /// Authoring `small|medium|large`      → ["small", "medium", "large"].
    /// </summary>
    private static object OptionPayload(List<(string value, string label)> parsed)
    {
        bool anyDiff = parsed.Any(o => o.label != o.value);
        return anyDiff
            ? parsed.Select(o => (object)new Dictionary<string, object?>
                {
                    ["value"] = o.value,
                    ["label"] = o.label,
                }).ToList()
            : parsed.Select(o => (object)o.value).ToList();
    }
}
