using System.Text.Json;

namespace Aperture.NodeGraph.Shell.Models;

/// <summary>
/// A shell's form: derived from the graph's <c>core.form.root</c> node, or read from <c>form.schema.json</c>.
/// </summary>
public sealed class FormSchema
{
    /// <summary>
    /// ShellHost builds its document string section as "Aperture.Shell." plus this id. Renaming a
    /// form moves where its branch pointer and form values are saved and read.
    /// </summary>
    public string FormId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Icon { get; set; }
    public string Version { get; set; } = "1.0";
    public FormStyle? Style { get; set; }
    public LicenseGateConfig? LicenseGate { get; set; }
    public List<FormSection> Sections { get; set; } = new();
    public List<FormAction> Actions { get; set; } = new();

    /// <summary>When set, the shell is also offered as an MCP tool.</summary>
    public ShellToolConfig? Tool { get; set; }

    /// <summary>
    /// One shared options instance. System.Text.Json caches type metadata per options instance, so
    /// reusing it avoids rebuilding that cache on every parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Property names match case-insensitively, so "formId" binds FormId. Malformed JSON throws
    /// JsonException: ShellHost.Load lets it propagate, and ReloadSchema logs it and keeps the
    /// previous schema.
    /// </summary>
    public static FormSchema FromJson(string json) => JsonSerializer.Deserialize<FormSchema>(json, JsonOpts)!;
}

public sealed class FormSection
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>default, hidden, collapsible, columns, repeatable, node-repeatable or license-header.</summary>
    public string Type { get; set; } = "default";
    /// <summary>
    /// Id, Type, Order, ScaleWidth and Children all feed ShellHost.SchemaSignature. Changing any of
    /// them triggers a full renderer rebuild.
    /// </summary>
    public int Order { get; set; }
    public FormStyle? Style { get; set; }
    public bool ScaleWidth { get; set; }
    public string? Description { get; set; }

    /// <summary>Ids of the sections shown as the columns of a <c>columns</c> section.</summary>
    public List<string>? Children { get; set; }
    /// <summary>
    /// Outside node-repeatable sections, only each control's Id and Type reach the schema
    /// signature. Label, range or binding edits alone never change it.
    /// </summary>
    public List<FormControl> Controls { get; set; } = new();
    /// <summary>
    /// Section action Ids and Labels are part of the schema signature, so relabelling a section
    /// button rebuilds the panel content.
    /// </summary>
    public List<FormAction> Actions { get; set; } = new();

    /// <summary>Repeatable sections: the controls and actions of one item.</summary>
    public FormItemSchema? ItemSchema { get; set; }

    /// <summary>Repeatable sections: the node and parameter holding the items as a JSON array.</summary>
    public string? NodeId { get; set; }
    public string? Parameter { get; set; }

    /// <summary>Node-repeatable sections: the node created and wired for each item.</summary>
    public NodeRepeatableTemplate? NodeTemplate { get; set; }
    public FormAction? AddAction { get; set; }
}

public sealed class FormItemSchema
{
    public List<FormControl> Controls { get; set; } = new();
    public List<FormAction> Actions { get; set; } = new();
    public FormStyle? Style { get; set; }

    /// <summary>vertical or horizontal.</summary>
    public string Layout { get; set; } = "vertical";
}

public sealed class FormControl
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "TextBox";
    public string Label { get; set; } = "";
    public string? HelpText { get; set; }

    /// <summary>Binding: the node parameter written, the output read, or a graph input.</summary>
    public string? NodeId { get; set; }
    public string? Parameter { get; set; }
    public string? OutputPort { get; set; }
    public string? GraphInput { get; set; }
    public bool ReadOnly { get; set; }

    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public int? Decimals { get; set; }
    public List<string>? Options { get; set; }

    /// <summary>Per option, parameters of <see cref="NodeId"/> written with the choice.</summary>
    public Dictionary<string, Dictionary<string, object?>>? Presets { get; set; }
    public FormStyle? Style { get; set; }

    /// <summary>Enabled only while this node's Value is true (false when inverse).</summary>
    public string? EnableWhenNodeId { get; set; }
    public bool EnableWhenInverse { get; set; }

    /// <summary>Column of a horizontal repeatable item.</summary>
    public string? Group { get; set; }

    /// <summary>File picker extensions, ';'-separated.</summary>
    public string? Filter { get; set; }
}

public sealed class FormAction
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";

    /// <summary>primary or ghost.</summary>
    public string? Style { get; set; }
    public string? TriggerNodeId { get; set; }
    public string? VisibleNodeId { get; set; }
    public string? VisiblePort { get; set; }
    public bool LicenseGated { get; set; }
    public string? ProgressNodeId { get; set; }

    /// <summary>Flips the boolean <see cref="Parameter"/> of <see cref="NodeId"/> instead of triggering.</summary>
    public bool Toggle { get; set; }
    public string? NodeId { get; set; }
    public string? Parameter { get; set; }

    /// <summary>Repeatable item buttons: remove-item, reorder-up or reorder-down.</summary>
    public string? Intent { get; set; }
}

/// <summary>The licence provider node and its ports.</summary>
public sealed class LicenseGateConfig
{
    public string NodeId { get; set; } = "";
    /// <summary>
    /// These port names are used whenever the JSON leaves them out.
    /// </summary>
    public string CanExecutePort { get; set; } = "CanExecute";
    public string IsTrialPort { get; set; } = "IsTrial";
}

/// <summary>The node a node-repeatable section adds per item, and how it is wired.</summary>
public sealed class NodeRepeatableTemplate
{
    public string TypeId { get; set; } = "";
    public string WireToNode { get; set; } = "";
    public string WireToPort { get; set; } = "";
    public string WireFromPort { get; set; } = "";
    public Dictionary<string, object?>? DefaultParameters { get; set; }
}
