using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Rhino display-mode dropdown.  Enumerates the display modes that are
/// registered in the active Rhino session (wireframe, shaded, rendered,
/// ghosted, pen, etc.), sorted by name.
///
/// Outputs
///   Value   — Text — selected display-mode name (case preserved from Rhino).
///   Control — Control — envelope for enclosing Section / Form.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input",
    Description = "Rhino display mode picker. Wire Value to business nodes, Control to a section.")]
public sealed class FormDisplayModeNode : INode, IFormInputNode
{
    /// <inheritdoc />
    public string NodeTypeId => "core.form.display-mode";

    /// <inheritdoc />
    public string DisplayName => "Form: Display Mode";

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Label",  "Text",    IsOptional: true),
        new PortDefinition("Enabled","Boolean", IsOptional: true),
        new PortDefinition("Visible","Boolean", IsOptional: true),
        new PortDefinition("default","Text",    IsOptional: true),
        new PortDefinition("Validate",   "Object", IsOptional: true),
        new PortDefinition("Style",      "Style",  IsOptional: true),
        // No "Options" input — the modes enumerate from Rhino on every execute.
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
        string inline = ctx.Get<string?>("default", null) ?? ctx.Get<string>("Default", "");
        string value  = ctx.GetFormValue<string>(inline) ?? "";

        bool enabled  = ctx.Get<bool>("Enabled", true);
        bool visible  = ctx.Get<bool>("Visible", true);
        string label  = ctx.Get<string>("Label", "Display Mode");

        var modes = DisplayModeDescription.GetDisplayModes()
            .Select(m => m.EnglishName)
            .OrderBy(n => n)
            .ToList();

        // Tolerate a persisted value that is no longer in the Rhino session (e.g. render
        // plugin unloaded). Append so the dropdown can at least present the saved choice.
        if (!string.IsNullOrEmpty(value) &&
            !modes.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            modes.Add(value);
        }

        var command = new Dictionary<string, object?>
        {
            ["type"]     = "DisplayModeDropDown",
            ["label"]    = label,
            ["order"]    = ctx.Get<int>("Order", 0),
            ["helpText"] = ctx.Get<string>("HelpText", ""),
            ["options"]  = modes,
        };

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: value,
            Params: new Dictionary<string, object?>
            {
                ["label"]    = label,
                ["options"]  = modes,
                ["helpText"] = ctx.Get<string>("HelpText", ""),
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"]    = value,
            ["Control"]  = command,
            ["fragment"] = fragment,
        });
    }
}
