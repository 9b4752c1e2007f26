using System;

namespace Aperture.Bim;

/// <summary>A single process-wide callback woken when the sheet may have gone stale.</summary>
public static class BimStaleNotifier
{
    private static readonly object _gate = new();
    private static Action? _wake;

    public static void Install(Action wake)
    {
        ArgumentNullException.ThrowIfNull(wake);
        lock (_gate) _wake = wake;
    }

    /// <summary>Removes the callback; when <paramref name="wake"/> is given, only if it is the installed one.</summary>
    public static void Clear(Action? wake)
    {
        lock (_gate)
        {
            if (_wake == null) return;
            // A null argument clears whatever is installed. A non-null one clears only that exact
            // instance, so an owner that has been replaced cannot remove its successor.
            if (wake != null && !ReferenceEquals(_wake, wake)) return;
            _wake = null;
        }
    }

    public static bool IsInstalled
    {
        get { lock (_gate) return _wake != null; }
    }

    public static void Wake()
    {
        Action? wake;
        // The callback is read under the gate but run outside it. A callback replaced or cleared
        // meanwhile may still get this one call.
        lock (_gate) wake = _wake;
        if (wake == null) return;
        // Exceptions from the callback are swallowed, so Wake never throws.
        try
        {
            wake();
        }
        catch
        {
        }
    }
}
