/*
 * Agent tool that renders the form fragment tree most recently delivered to the WebView2 host. It
 * returns either raw JSON from FragmentSerializer or an indented text outline built by RenderNode.
 * RenderNode walks the tree recursively and can filter by typeId, and BuildMetaStr adds
 * enabled/visible flags to each line. When no host or tree exists, it still answers Ok, with a
 * plain message instead of a tree.
 */
using System.Text.Json;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Shell.Web;

namespace Aperture.Plugin;

/// <summary>
/// Returns the current form fragment tree as a readable string when
/// the WebView2 panel is active. Returns an informative message otherwise.
/// </summary>
public sealed class InspectFormTreeTool : ITool
{
    public string Name => "nodegraph_inspect_form";

    public string Description =>
        "Returns the current form fragment tree that the WebView2 panel last received. " +
        "Shows node IDs, types, values, params, and children in a readable tree. " +
        "Use this to debug missing sections, buttons, or incorrect values.";

    public object InputSchema => new
    {
        type       = "object",
        properties = new
        {
            format      = new { type = "string", @enum = new[] { "tree", "json" },
                                description = "Output format: 'tree' (default, indented text) or 'json' (raw JSON)." },
            filter_type = new { type = "string",
                                description = "Optional: only show fragments whose typeId contains this string. " +
                                              "Matches typeId (e.g. 'button', 'section'), NOT display label or title. " +
                                              "To find a specific named section, use format:'json' and search the output." }
        }
    };

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        // Missing arguments fall back to the text outline with no filter. Any format other than
        // "json", such as "xml", also produces the outline.
        string format     = request.Get<string>("format")      ?? "tree";
        string filterType = request.Get<string>("filter_type") ?? "";

        var host = WebFormWindow.Host;
        if (host is null)
        {
            return Task.FromResult(
                ToolResponse.Ok("WebForm panel is not open. Run ApertureWebForm first."));
        }

        var tree = host.LastTree;
        if (tree is null)
        {
            return Task.FromResult(
                ToolResponse.Ok("Form tree is empty — the graph may not have executed yet or no core.form.root node exists."));
        }

        // JSON output ignores filter_type and always serializes the whole tree.
        if (format == "json")
        {
            string raw = Aperture.NodeGraph.Shell.Web.FragmentSerializer.Serialize(tree);
            return Task.FromResult(ToolResponse.Ok(raw));
        }

        var sb = new System.Text.StringBuilder();
        RenderNode(tree, sb, 0, filterType.ToLowerInvariant());
        // An empty builder can only come from a filter that matched nothing, because an unfiltered
        // walk always prints the root. The message echoes the filter as the caller typed it, not
        // the lowercased copy.
        string result = sb.Length == 0 ? $"No fragments matched filter '{filterType}'." : sb.ToString();
        return Task.FromResult(ToolResponse.Ok(result));
    }

    /// <summary>
    /// Appends one line per shown fragment, indented two spaces per depth, then recurses into its
    /// children.
    /// </summary>
    private static void RenderNode(
        Aperture.NodeGraph.Core.Models.FormFragment frag,
        System.Text.StringBuilder sb,
        int depth,
        string filter)
    {
        string indent   = new string(' ', depth * 2);
        string typeId   = frag.TypeId  ?? "?";
        string nodeId   = frag.NodeId  ?? "?";

        // Matching is a case-insensitive substring test on typeId. For example, "button" matches
        // "core.form.button", but a display label never matches.
        bool shouldShow = filter.Length == 0 ||
                          typeId.Contains(filter, StringComparison.OrdinalIgnoreCase);

        // A non-matching fragment prints nothing, but its children are still walked at the same
        // depth. For example, with filter "button", a section holding a button prints the button
        // at indent 0, so matches move up into the gaps.
        if (!shouldShow)
        {
            foreach (var child in (frag.Children ?? Array.Empty<Aperture.NodeGraph.Core.Models.FormFragment>()))
                RenderNode(child, sb, depth, filter);
            return;
        }

        // Params
        var paramParts = new List<string>();
        if (frag.Params != null)
        {
            foreach (var kvp in frag.Params)
            {
                string debugStr;
                // Strings are enumerable, so they are excluded here and printed whole. Other
                // collections show at most three items and always end with "…". For example,
                // [1,2,3,4,5] becomes "[1, 2, 3…]" and [1,2] becomes "[1, 2…]".
                if (kvp.Value is System.Collections.IEnumerable enumerable && kvp.Value is not string)
                {
                    debugStr = "[" + string.Join(", ", enumerable.Cast<object>().Take(3)) + "…]";
                }
                else
                {
                    debugStr = kvp.Value?.ToString() ?? "";
                }

                // Each param value is capped at 40 characters plus an ellipsis, so long lists or
                // text keep the line readable.
                if (debugStr.Length > 40)
                     debugStr = debugStr[..40] + "…";
                paramParts.Add($"{kvp.Key}={debugStr}");
            }
        }
        string paramsStr = paramParts.Count > 0 ? "  [" + string.Join(", ", paramParts) + "]" : "";

        // Value
        string valueStr = frag.Value != null ? $"  value={frag.Value}" : "";

        // Meta
        string metaStr = frag.Meta != null ? BuildMetaStr(frag.Meta) : "";

        // Logic mapping hint for complex controls
        string hintStr = typeId switch
        {
            "core.form.time-list" => "  [set via: {\"startHour\":N,\"endHour\":N,\"intervalMinutes\":N,\"selectedTimeIndex\":N}]",
            "core.form.date-list" => "  [set via: \"YYYY-MM-DD\" or \"YYYY-MM-DD,YYYY-MM-DD\" for multiple dates]",
            _                     => ""
        };

        sb.AppendLine($"{indent}{typeId}  ({nodeId}){valueStr}{paramsStr}{metaStr}{hintStr}");

        foreach (var child in (frag.Children ?? Array.Empty<Aperture.NodeGraph.Core.Models.FormFragment>()))
            RenderNode(child, sb, depth + 1, filter);
    }

    /// <summary>
    /// A flag appears only when the value is a bool explicitly set to false. A missing key, true,
    /// or a non-bool value adds nothing.
    /// </summary>
    private static string BuildMetaStr(IReadOnlyDictionary<string, object?> meta)
    {
        var parts = new List<string>();
        if (meta.TryGetValue("enabled", out var en) && en is bool eb && !eb) parts.Add("disabled");
        if (meta.TryGetValue("visible", out var vi) && vi is bool vb && !vb) parts.Add("hidden");
        return parts.Count > 0 ? "  [" + string.Join(", ", parts) + "]" : "";
    }
}
