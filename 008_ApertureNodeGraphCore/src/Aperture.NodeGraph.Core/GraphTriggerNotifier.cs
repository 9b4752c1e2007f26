using System;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Host-side seam for a node asking to be re-evaluated on demand rather than on a document check.
///
/// Lives in Core for the same reason <see cref="GraphRefreshNotifier"/> does: the node that raises this is a
/// Core node, and the host that subscribes cannot be referenced from Core. One static multicast event keeps
/// Core ignorant of which hosts exist; each host subscribes at load and unsubscribes at teardown.
/// </summary>
public static class GraphTriggerNotifier
{
    /// <summary>
    /// Fires with the requesting node id. Subscribers treat it as "mark this node stale and, if you own a
    /// graph the node lives in, evaluate it once". Unknown ids are ignored by contract, so a host whose graph
    /// does not contain the node can still subscribe safely.
    /// </summary>
    public static event Action<string>? TriggerRequested;

    /// <summary>
    /// Raise <see cref="TriggerRequested"/>. Safe with no subscribers; subscribers own their own marshalling.
    /// A blank node id is ignored.
    ///
    /// A subscriber exception is swallowed rather than propagated: the caller is node evaluation, and a throw
    /// out of here would abort the very solve that raised the request.
    /// </summary>
    public static void RequestTrigger(string nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId)) return;

        // Snapshot the delegate once: a subscriber may unsubscribe mid-dispatch.
        var handler = TriggerRequested;
        if (handler is null) return;

        try { handler(nodeId); } catch { /* never fail the triggering node's evaluation */ }
    }
}
