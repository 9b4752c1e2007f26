namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// Latest flow condition raised by the active surface, read by a host-extension flow when it activates.
/// </summary>
public static class ShellNoticeHub
{
    private static string? _message;
    private static string? _source;

    public static event Action? Changed;

    /// <summary>The most recently raised condition's text, or null.</summary>
    public static string? Message { get { lock (_lock) return _message; } }

    /// <summary>The source the condition was raised against, or null.</summary>
    public static string? Source { get { lock (_lock) return _source; } }

    /// <summary>Called when the active surface raises a flow condition.</summary>
    public static void Raise(string source, string message)
    {
        lock (_lock)
        {
            if (_message == message && _source == source) return;
            _message = message;
            _source = source;
        }
        Notify();
    }

    /// <summary>Called when the active surface's conditions clear.</summary>
    public static void Clear()
    {
        lock (_lock)
        {
            if (_message is null) return;
            _message = null;
            _source = null;
        }
        Notify();
    }

    private static void Notify()
    {
        // Subscriber exceptions are isolated here so they do not surface into Raise/Clear callers.
        try { Changed?.Invoke(); } catch { }
    }

    private static readonly object _lock = new();
}
