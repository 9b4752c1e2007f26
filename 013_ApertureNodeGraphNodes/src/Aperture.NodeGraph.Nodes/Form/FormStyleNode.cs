/*
 * Collects optional layout, typography and colour overrides into one dictionary and emits it on
 * the Style output, for wiring into a section or root Style input. Execute calls TryAdd once per
 * known key, and TryAdd copies a value only when the context yields something non-null. The
 * dictionary therefore holds only the overrides that were actually supplied.
 */
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>Emits style overrides (Width, Height, Spacing, colors). Wire into FormSection/FormRoot Style input.</summary>
[NodeComponent(
    Category      = "Form",
    Subcategory   = "Layout",
    Description   = "Style overrides for form layout, typography, and colors.")]
public sealed class FormStyleNode : INode
{
    public string NodeTypeId => "core.form.style";
    public string DisplayName => "Form: Style";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Keys keep their input names. For example, a Width of 300 becomes style["Width"] = 300,
        // while an unset key is left out entirely rather than stored as null.
        var style = new Dictionary<string, object?>();
        TryAdd(ctx, style, "Spacing");
        TryAdd(ctx, style, "Padding");
        TryAdd(ctx, style, "LabelWidth");
        TryAdd(ctx, style, "Width");
        TryAdd(ctx, style, "Height");
        TryAdd(ctx, style, "FontSize");
        TryAdd(ctx, style, "FontBold");
        TryAdd(ctx, style, "Background");
        TryAdd(ctx, style, "TextColor");
        TryAdd(ctx, style, "AccentColor");
        TryAdd(ctx, style, "BorderColor");
        TryAdd(ctx, style, "Layout");
        return NodeResult.Ok(new Dictionary<string, object?> { ["Style"] = style });
    }

    private static void TryAdd(NodeExecutionContext ctx, Dictionary<string, object?> style, string key)
    {
        // Values are read as object, so numbers, booleans and strings pass through unconverted; a
        // null result means the key is skipped.
        var v = ctx.Get<object?>(key);
        if (v is not null) style[key] = v;
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = System.Array.Empty<PortDefinition>();
    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Style", "Style"),
    };
}
