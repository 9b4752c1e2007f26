namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// A point-in-time view of the pending MCP consent queue, suitable for
/// display in a toolbar indicator without exposing the full queue contents.
/// </summary>
/// <param name="HasPending">True when at least one tool call is awaiting user approval.</param>
/// <param name="ToolName">Name of the first pending tool call, or null if the queue is empty.</param>
/// <param name="Summary">Human-readable one-liner for the first pending call, or null.</param>
/// <param name="QueueDepth">Total number of calls currently waiting for approval.</param>
public sealed record McpConsentSnapshot(
    bool   HasPending,
    string? ToolName,
    string? Summary,
    int    QueueDepth)
{
    /// <summary>Nothing pending.</summary>
    public static McpConsentSnapshot Default { get; } = new(false, null, null, 0);
}

/// <summary>
/// One-way bridge that lets Aperture.Runtime (which owns McpConsentGate) surface its
/// pending-call state to Aperture.NodeGraph.Shell (which owns the toolbar buttons)
/// without a direct project reference.
///
/// Bootstrap wires <see cref="GetSnapshot"/> once during startup:
///   McpConsentProvider.GetSnapshot = () =&gt; McpRuntime.Services.ConsentGate.PendingSnapshot;
/// </summary>
public static class McpConsentProvider
{
    /// <summary>
    /// Set by Aperture.NodeGraph.Application at startup.
    /// Returns a snapshot of the current consent queue.
    /// </summary>
    public static Func<McpConsentSnapshot>? GetSnapshot { get; set; }
}
