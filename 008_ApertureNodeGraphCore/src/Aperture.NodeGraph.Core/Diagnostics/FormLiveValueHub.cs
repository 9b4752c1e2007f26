namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// Core-side holder for the one-node form's LIVE-VALUE rift. ExecuteNodeAsync taps the resolved
/// input on the executing (worker) thread and publishes it here; the WPF engine's live-value
/// bridge registers the listener (which marshals to the UI thread). Core names neither type, and
/// bridge set (tmux rehydrate) and worker publish (Chrome batch teardown) can race Shutdown-clear,
/// so the listener is a single swappable holder — dormant until the node's form is open and angling.
/// </summary>
public static class FormLiveValueHub
{
    private static readonly object _lock = new();

    private static System.Action<string, string>? _listener;

    /// <summary>Set by the bridge when a one-node form hosts; called with (nodeId, valueJson).</summary>
    public static System.Action<string, string>? Listener
    {
        get { lock (_lock) return _listener; }
        set { lock (_lock) _listener = value; }
    }

    /// <summary>
    /// Publishes one execution's resolved-input sample. A null listener (form closed/dormant) is a
    /// no-op; a throwing listener is swallowed — batch execution must never break for a render tap.
    /// </summary>
    public static void Post(string nodeId, string valueJson)
    {
        System.Action<string, string>? listener;
        // Snapshot then invoke unlocked; a listener cleared just after this read still receives
        // this one sample.
        lock (_lock) listener = _listener;
        // The catch covers marshalling failures inside the listener too, so a torn-down UI
        // dispatcher cannot fail the worker.
        try { listener?.Invoke(nodeId, valueJson); } catch { /* best-effort: never break execution */ }
    }
}
