using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Rhino;
using System.IO;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Folder picker node.  Lets users select an existing folder via a
/// FolderPicker control.
///
/// Outputs
///   Value   — Text — absolute path of the selected folder.
///   Control — Control — envelope for enclosing Section / Form.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "Folder picker control. Wire Value to business nodes, Control to a section.")]
public sealed class FormFolderNode : INode, IFormInputNode
{
    /// <inheritdoc />
    public string NodeTypeId => "core.form.folder";

    /// <inheritdoc />
    public string DisplayName => "Form: Folder";

    /// <inheritdoc />
    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new PortDefinition("Label",    "Text",    IsOptional: true),
        new PortDefinition("Enabled",  "Boolean", IsOptional: true),
        new PortDefinition("Visible",  "Boolean", IsOptional: true),
        new PortDefinition("default",  "Text",    IsOptional: true),
        new PortDefinition("Validate",     "Object", IsOptional: true),
        new PortDefinition("Style",        "Style",  IsOptional: true),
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
        string inline  = ctx.Get<string?>("default", null) ?? ctx.Get<string>("Default", "");
        string value   = ctx.GetFormValue<string>(inline) ?? "";

        bool enabled  = ctx.Get<bool>("Enabled", true);
        bool visible  = ctx.Get<bool>("Visible", true);

        string label  = ctx.Get<string>("Label", "Folder");

        var command = new Dictionary<string, object?>
        {
            ["type"]     = "FolderPicker",
            ["label"]    = label,
            ["order"]    = ctx.Get<int>("Order", 0),
            ["helpText"] = ctx.Get<string>("HelpText", ""),
        };

        // Doc folder = parent of the active Rhino document, when the doc is saved.
        // Let the editor open the folder-picker rooted at the doc's folder so the
        // user starts "next to the 3dm" rather than wherever Environment.SpecialFolder
        // want's to land them.
        string? docFolder  = null;
        try { docFolder = RhinoDoc.ActiveDoc?.Path; } catch { /* no doc yet */ }
        var docFolderDir   = string.IsNullOrEmpty(docFolder)
            ? null
            : System.IO.Path.GetDirectoryName(docFolder);

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: value,
            Params: new Dictionary<string, object?>
            {
                ["label"]    = label,
                ["helpText"] = ctx.Get<string>("HelpText", ""),
                ["docFolder"] = docFolderDir,
                ["docSaved"]  = !string.IsNullOrEmpty(docFolderDir),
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
}

/// <summary>
/// Static helpers shared by the form nodes.
/// </summary>
internal static class FormNodeHelpers
{
    internal static IReadOnlyDictionary<string, object?> BuildMeta(
        bool enabled,
        bool visible,
        NodeExecutionContext ctx) 

    {
        var meta = new Dictionary<string, object?>
        {
            ["enabled"] = enabled,
            ["visible"] = visible,
        };
        var validate = ctx.Get<object?>("Validate", null);
        if (validate != null) meta["validate"] = validate;
        return meta;
    }

    /// <summary>
    /// Normalizes a Control input (single envelope or list of envelopes) into a
    /// plain list the caller can iterate safely.  Null or wrong-type values
    /// collapse to an empty list.
    /// </summary>
    internal static List<FormFragment> GetChildFragments(NodeExecutionContext ctx, string portName)
    {
        if (!ctx.Inputs.TryGetValue(portName, out var raw))
            return new List<FormFragment>();

        switch (raw)
        {
            case List<object?> list:
                return list.OfType<FormFragment>().ToList();
            case FormFragment one:
                return new List<FormFragment> { one };
            default:
                return new List<FormFragment>();
        }
    }
}
