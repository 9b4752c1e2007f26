namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// Core-side holder for the "Post_Message_to_FORM pointed this tick" consumer rift. Chrome's
/// ExecutionService publishes each targeted FORM's VALUE-NAME key batch-scoped per node (reset by
/// its per-batch parameter snapshot) by invoking <see cref="Listener"/> on the enqueueing thread;
/// the Chat host registers the relay that stamps the WPF engine's live-value bridge. Core names
/// no Chat type, and both the set (chat session teardown) and the publish (Chrome worker teardown)
/// can land in arbitrary order, so the listener is a single swappable holder racing Shutdown-clear
/// against publish. Dormant until a consumer is open and angling. Invocation runs inside a
/// try/catch: a failing relay must not break batch execution.
/// </summary>
public static class FormHoverHub
{
    private static readonly object _lock = new();

    private static System.Action<string>? _listener;

    /// <summary>Set by the Chat host to stamp "{formTitle}.{valueName}" hover keys.</summary>
    public static System.Action<string>? Listener
    {
        get { lock (_lock) return _listener; }
        set { lock (_lock) _listener = value; }
    }

    /// <summary>
    /// Publishes one hover key. A null listener (no consumer) is a no-op; a throwing listener is
    /// swallowed so batch execution is never broken.
    /// </summary>
    public static void Post(string key)
    {
        System.Action<string>? listener;
        // Copy the delegate under the lock and invoke it outside, so a slow listener, or one that
        // sets Listener itself, neither blocks nor deadlocks a concurrent Shutdown-clear.
        lock (_lock) listener = _listener;
        // If a multicast listener has several targets and one throws, the later targets are
        // skipped for this key.
        try { listener?.Invoke(key); } catch { /* best-effort: never break batch execution */ }
    }
}
