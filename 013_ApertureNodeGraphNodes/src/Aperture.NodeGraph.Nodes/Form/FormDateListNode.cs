/*
 * Reads a list of dates and a selection from the form, normalises both, and emits them as outputs,
 * a control description and a fragment. Execute starts from the default text. It then replaces
 * that with the form value, which may be a JSON object holding dates and selection, a JSON string
 * array, or plain text. The dates text is split into a trimmed list, and the selection indices are
 * clamped or filtered against that list's length before anything is emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// Date list with calendar picker. The dates list is stored as one comma/semicolon/newline
/// separated string; the form value may carry the structured
/// { dates, selectedIndex, selectedIndices } object so the distinction between "the whole
/// list" and "which subset is checked" survives the round trip without re-parsing.
/// A legacy JSON string array is joined into the same comma-separated form.
///
/// SelectedDateIndex/SelectedDateIndices expose the selection as wireable outputs, while
/// Value stays the raw comma-joined dates string.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "Date list with calendar picker. Wire Value to business nodes, Control to a section.")]
public sealed class FormDateListNode : INode, IFormInputNode
{
    public string NodeTypeId => "core.form.date-list";
    public string DisplayName => "Form: Dates";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        string defaultValue = ctx.Get<string?>("default", null)
            ?? ctx.Get<string>("Default", "");
        bool enabled = ctx.Get<bool>("Enabled", true);
        bool visible = ctx.Get<bool>("Visible", true);
        string label = ctx.Get<string>("Label", "Dates");
        int order = ctx.Get<int>("Order", 0);
        string helpText = ctx.Get<string>("HelpText", "");

        string datesString = defaultValue ?? "";
        int selectedIndex = 0;
        List<int>? selectedIndices = null;

        // Null means no form value, which leaves the default dates text and a selection of index
        // 0.
        string? raw = ctx.GetFormValue<string>(null);
        if (raw is not null)
        {
            string trimmed = raw.TrimStart();
            // Only the first non-space character decides the branch, so text that starts with a
            // brace but is not valid JSON ends up in the catch below.
            if (trimmed.StartsWith("{"))
            {
                try
                {
                    var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    // A missing "dates" property keeps the default text instead of clearing it.
                    if (root.TryGetProperty("dates", out var d))
                        datesString = d.GetString() ?? "";
                    if (root.TryGetProperty("selectedIndex", out var s))
                        selectedIndex = s.GetInt32();
                    if (root.TryGetProperty("selectedIndices", out var i) && i.ValueKind == JsonValueKind.Array)
                    {
                        selectedIndices = new List<int>();
                        // Elements that are not 32-bit integers are skipped.
                        foreach (var el in i.EnumerateArray())
                            if (el.TryGetInt32(out int v)) selectedIndices.Add(v);
                    }
                }
                catch
                {
                    // Any failure, such as malformed JSON, a "dates" value that is not a string or
                    // a "selectedIndex" that is not an integer, replaces the dates text with the
                    // whole raw text, so Value then carries the JSON itself.
                    datesString = raw;
                }
            }
            else if (trimmed.StartsWith("["))
            {
                try
                {
                    // For example, ["a","b"] becomes "a,b", while an array holding numbers fails
                    // to deserialise and falls to the catch.
                    string[]? legacyDates = JsonSerializer.Deserialize<string[]>(raw);
                    datesString = string.Join(",", legacyDates ?? Array.Empty<string>());
                }
                catch
                {
                    datesString = raw;
                }
            }
            else
            {
                datesString = raw;
            }
        }

        // For example, "a; b,,\n c " splits into a, b and c. Trimming also strips a trailing '\r'
        // left by Windows line endings, and pieces made only of whitespace are dropped.
        var dates = datesString.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

        // For example, 7 with three dates becomes 2, and -1 becomes 0. With no dates the upper
        // bound is Math.Max(0, -1) = 0, so the index is 0 even though no date exists.
        selectedIndex = Math.Clamp(selectedIndex, 0, Math.Max(0, dates.Count - 1));

        // Out-of-range indices are dropped, duplicates are removed and the rest are sorted, so [2,
        // 5, 2, 0] with three dates gives [0, 2].
        List<int> selectedIndicesList = (selectedIndices ?? new List<int>())
            .Where(i => i >= 0 && i < dates.Count)
            .Distinct()
            .OrderBy(i => i)
            .ToList();
        // Whenever dates exist, at least one index is selected. With no dates the list stays empty
        // and SelectedDateIndices is an empty string.
        if (selectedIndicesList.Count == 0 && dates.Count > 0)
            selectedIndicesList.Add(selectedIndex);

        var control = new Dictionary<string, object?>
        {
            ["type"] = "DateList",
            ["label"] = label,
            ["order"] = order,
            ["helpText"] = helpText,
        };

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: datesString,
            Params: new Dictionary<string, object?>
            {
                ["label"] = label,
                ["dates"] = dates,
                ["selectedDateIndex"] = selectedIndex,
                ["selectedDateIndices"] = selectedIndicesList,
                ["helpText"] = helpText,
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null
        );

        // Value is the dates text as resolved above, not the split list, and the indices are
        // joined with commas, for example "0,2".
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"] = datesString,
            ["SelectedDateIndex"] = selectedIndex,
            ["SelectedDateIndices"] = string.Join(",", selectedIndicesList),
            ["Control"] = control,
            ["fragment"] = fragment,
        });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Label", "Text", false, true, null, false, null),
        new PortDefinition("Enabled", "Boolean", false, true, null, false, null),
        new PortDefinition("Visible", "Boolean", false, true, null, false, null),
        new PortDefinition("default", "Text", false, true, null, false, null),
        new PortDefinition("Validate", "Object", false, true, null, false, null),
        new PortDefinition("Style", "Style", false, true, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Value", "Text", false, false, null, false, null),
        new PortDefinition("SelectedDateIndex", "Integer", false, false, null, false, null),
        new PortDefinition("SelectedDateIndices", "Text", false, false, null, false, null),
        new PortDefinition("Control", "Control", false, false, null, false, null),
        new PortDefinition("fragment", "FormFragment", false, false, null, false, null),
    };
}
