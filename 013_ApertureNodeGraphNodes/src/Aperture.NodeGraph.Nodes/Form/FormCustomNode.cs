/*
 * Builds a form fragment whose type is chosen by the graph author, so a module's own renderer can
 * draw it, along with a generic Custom control description. Execute resolves the requested
 * fragment type, refusing empty and core.-prefixed names. It parses the Params text into a
 * dictionary, overwrites that dictionary's label entry, and pairs it with the current form value.
 * That value is the form value if present and otherwise the default input, converted from
 * JsonElement when needed. The same object is returned as Value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// A custom control rendered by a module's own renderer, identified by an arbitrary
/// "moduleId.controlName" fragment Type the module registers itself. Params is a JSON
/// object carried opaquely in the fragment's data — the module's renderer is solely
/// responsible for its shape and meaning.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "Custom control rendered by a module's own renderer. Set Fragment Type to the module-namespaced type its renderer registers.")]
public sealed class FormCustomNode : INode, IFormInputNode
{
    // An empty or refused Fragment Type resolves to this sentinel rather than throwing.
    // It can never match a real "moduleId.controlName" registration, so such a node shows
    // up as an ordinary fragment with no registered renderer.
    private const string UnsetTypeId = "core.form.custom.unset";

    public string NodeTypeId => "core.form.custom";
    public string DisplayName => "Form: Custom";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        string typeId = ResolveTypeId(ctx.Get<string>("Fragment Type", "") ?? "");
        // Unlike the label in other form nodes, this one defaults to empty, and ?? "" keeps it
        // non-null before it is written into Params.
        string label = ctx.Get<string>("Label", "") ?? "";
        bool enabled = ctx.Get<bool>("Enabled", true);
        bool visible = ctx.Get<bool>("Visible", true);
        int order = ctx.Get<int>("Order", 0);
        string helpText = ctx.Get<string>("HelpText", "");
        Dictionary<string, object?> paramsValue = ParseParams(ctx.Get<string>("Params", "") ?? "");

        // Store the native .NET form, never the raw JsonElement.
        object? formValue = ctx.GetFormValue<object?>(ctx.Get<object?>("default", null));
        // Values that are not a JsonElement, null included, pass through unchanged.
        object? parsed = formValue is JsonElement element
            ? JsonElementHelper.Unwrap(element)
            : formValue;
        // Written after parsing, so the Label input always overrides a "label" key in Params, even
        // when Label is empty.
        paramsValue["label"] = label;

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: typeId,
            Role: "control",
            Value: parsed,
            Params: paramsValue,
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null
        );

        // The control type stays the generic "Custom", while the fragment carries the resolved
        // module type.
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"] = parsed,
            ["Control"] = new Dictionary<string, object?>
            {
                ["type"] = "Custom",
                ["label"] = label,
                ["order"] = order,
                ["helpText"] = helpText,
            },
            ["fragment"] = fragment,
        });
    }

    /// <summary>
    /// For example, "  acme.rating " becomes "acme.rating", while "Core.Slider" is refused because
    /// the prefix check ignores case. The refusal warning is logged again on every execution that
    /// hits it.
    /// </summary>
    private static string ResolveTypeId(string requested)
    {
        string trimmed = requested.Trim();
        if (trimmed.Length == 0) return UnsetTypeId;
        if (trimmed.StartsWith("core.", StringComparison.OrdinalIgnoreCase))
        {
            DiagLog.Warn($"[Form: Custom] refused fragment type '{trimmed}' — the core. namespace belongs to built-in controls. Use the module's own prefix.");
            return UnsetTypeId;
        }

        return trimmed;
    }

    /// <summary>
    /// Returns a new dictionary in every case, so the caller can add label to it. Blank text gives
    /// an empty one silently. A root that is not an object, such as an array, or text that is not
    /// valid JSON also gives an empty one, but with a warning. Each top-level property is unwrapped
    /// into a native .NET value keyed by its name, and a repeated name keeps the last value.
    /// </summary>
    private static Dictionary<string, object?> ParseParams(string json)
    {
        var result = new Dictionary<string, object?>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                DiagLog.Warn("[Form: Custom] Params must be a JSON object — ignored.");
                return result;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                result[prop.Name] = JsonElementHelper.Unwrap(prop.Value);
            }
        }
        catch (JsonException ex)
        {
            DiagLog.Warn($"[Form: Custom] Params is not valid JSON ({ex.Message}) — ignored.");
        }

        return result;
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Fragment Type", "Text", false, true, null, false, null),
        new PortDefinition("Label", "Text", false, true, null, false, null),
        new PortDefinition("Params", "Text", false, true, null, false, null),
        new PortDefinition("Enabled", "Boolean", false, true, null, false, null),
        new PortDefinition("Visible", "Boolean", false, true, null, false, null),
        new PortDefinition("default", "Object", false, true, null, false, null),
        new PortDefinition("Style", "Style", false, true, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Value", "Object", false, false, null, false, null),
        new PortDefinition("Control", "Control", false, false, null, false, null),
        new PortDefinition("fragment", "FormFragment", false, false, null, false, null),
    };
}
