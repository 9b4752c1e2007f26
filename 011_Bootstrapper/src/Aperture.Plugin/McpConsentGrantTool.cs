using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;

namespace Aperture.Plugin;

/// <summary>
/// Programmatically grant the pending MCP consent — equivalent to clicking
/// Apply on an ApertureTubeConduit consent panel.
///
/// Use after <c>nodegraph_apply_patch</c> / <c>nodegraph_set_node_value</c>
/// / <c>nodegraph_trigger</c> returned <c>consent_pending</c> instead of
/// <c>queued</c>. Calling this with no pending consent is a no-op (returns
/// <c>{ granted: false }</c>).
/// </summary>
public sealed class McpConsentGrantTool : ITool
{
    public string Name => "mcp_consent_grant";
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.UiThread;
    public string Description =>
        "Programmatically grant the pending MCP change consent. " +
        "Equivalent to clicking Apply on the canvas consent panel. " +
        "No-op if no consent is currently pending.";

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        // Pending is read before Grant so the reply can say whether there was anything to grant.
        // Grant itself is called unconditionally.
        bool wasPending = McpChangeGate.Instance.Pending != null;
        McpChangeGate.Instance.Grant();
        // granted: false means nothing was pending, so the call was a no-op.
        return Task.FromResult(ToolResponse.Ok(new { granted = wasPending }));
    }
}
