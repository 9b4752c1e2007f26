using System.Linq;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Ephemeral "an agent just touched this node" signal. Differs from BlinkStore: a blink marks a
/// node for the next user-driven render (set/retain semantics, render-once consumption). Activity
/// is a transient burst (~1.5s) layered on top of selection — the agent is currently operating on
/// the node, so the user wants to see it NOW. Driven by MCP endpoint tool calls; UI subscribes via
/// the event stream event <c>agentNodeActivity</c> { nodeIds: string[], op: "read"|"mutate", tool: string? }.
/// </summary>
public static class AgentActivity {
    public const string OpRead = "read";
    public const string OpMutate = "mutate";

    /// <summary>
    /// Test seam — when non-null, <see cref="Signal(System.Collections.Generic.IReadOnlyCollection{string}, string, string?)"/>
    /// invokes this sink synchronously before publishing to the event hub, so tests can observe the
    /// dispatch path without a real agent. Production leaves this null.
    /// </summary>
    public static System.Action<string[], string, string>? DirectSink { get; set; }

    /// <summary>
    /// Signal N nodes as active for this op. UI-side handlers fan out: tagState prop set,
    /// canvas.refreshNode(id) per node, sidebar render-once persist (mutate only). Read ops skip
    /// persist so the sidebar fields stay frozen for the user's last actual edit.
    /// </summary>
    public static void Signal(System.Collections.Generic.IReadOnlyCollection<string> nodeIds, string op, string? tool) {
        if (nodeIds is null || nodeIds.Count == 0) return;
        var ids = nodeIds as string[] ?? nodeIds.ToArray();
        DirectSink?.Invoke(ids, op, tool!);
        EventStreamHub.Publish("agentNodeActivity", new { nodeIds = ids, op, tool }, "secondary", "agent");
    }

    public static void Signal(string nodeId, string op, string? tool) {
        if (string.IsNullOrEmpty(nodeId)) return;
        Signal(new[] { nodeId }, op, tool);
    }
}
