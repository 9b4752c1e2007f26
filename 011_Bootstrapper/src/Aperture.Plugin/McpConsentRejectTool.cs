using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;

namespace Aperture.Plugin;

/// <summary>
/// Programmatically reject the pending MCP consent — equivalent to clicking
/// Reject on an ApertureTubeConduit consent panel. Flushes the entire queue,
/// any other Accepted results in that batch are also discarded (sparse-array
/// semantics — see ADR 0014).
/// </summary>
public sealed class McpConsentRejectTool : ITool
{
    public string Name => "mcp_consent_reject";
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.UiThread;
    public string Description =>
        "Programmatically reject the pending MCP change consent and flush the queue. " +
        "Equivalent to clicking Reject on the canvas consent panel. " +
        "All queued operations receive queue_flushed. No-op if nothing is pending.";

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        // Pending is sampled before Reject, which is called even when nothing is pending.
        bool wasPending = McpChangeGate.Instance.Pending != null;
        McpChangeGate.Instance.Reject();
        // rejected: false means there was nothing to reject and no queue to flush.
        return Task.FromResult(ToolResponse.Ok(new { rejected = wasPending }));
    }
}
