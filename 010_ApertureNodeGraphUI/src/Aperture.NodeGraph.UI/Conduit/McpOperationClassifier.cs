/*
 * Decides whether an MCP tool call needs a consent checkpoint, by exact, case-sensitive lookup of
 * its tool name in a fixed set.
 */
using System.Collections.Generic;

namespace Aperture.NodeGraph.Conduit;

public static class McpOperationClassifier
{
    private static readonly HashSet<string> _gatedTools = new()
    {
        "nodegraph_remove_node",
        "nodegraph_remove_edge",
        "nodegraph_clear",
        "nodegraph_extract_subnetwork",
        "nodegraph_inline_subnetwork",
        "nodegraph_remove_group",
        "nodegraph_remove_note",
        "graph_commit",
        "nodegraph_set_parameter",
        "nodegraph_set_form_value",
        "nodegraph_create_script_node"
    };

    /// <summary>
    /// Any name not listed, including unknown tools, returns false and is not gated.
    /// </summary>
    public static bool IsDestructive(string toolName) => _gatedTools.Contains(toolName);
}
