/*
 * Holds the plug-in's check for Rhino's UI thread and its marshalling delegate; Install sets both
 * and Uninstall drops both. Callers either assert the thread with Require or send work through
 * Invoke. Each reads the delegate under the lock and calls it outside, so the lock is never held
 * while host code runs.
 */
using System;

namespace Aperture.Bim;

/// <summary>The plug-in's marshal onto Rhino's UI thread.</summary>
public static class BimUiThread
{
    private static readonly object _gate = new();
    private static Func<bool>? _isOnUiThread;
    private static Func<Func<object>, string, object>? _invoke;

    public static void Install(Func<bool> isOnUiThread, Func<Func<object>, string, object> invoke)
    {
        ArgumentNullException.ThrowIfNull(isOnUiThread);
        ArgumentNullException.ThrowIfNull(invoke);
        lock (_gate)
        {
            _isOnUiThread = isOnUiThread;
            _invoke = invoke;
        }
    }

    public static void Uninstall()
    {
        lock (_gate)
        {
            _isOnUiThread = null;
            _invoke = null;
        }
    }

    public static bool IsInstalled
    {
        get { lock (_gate) return _invoke != null; }
    }

    public static bool IsOnUiThread
    {
        get
        {
            Func<bool>? check;
            lock (_gate) check = _isOnUiThread;
            // If nothing is installed, or the check throws, the caller counts as off the UI
            // thread.
            if (check == null) return false;
            try
            {
                return check();
            }
            catch
            {
                return false;
            }
        }
    }

    public static void Require(string operation)
    {
        if (!IsOnUiThread)
            throw new BimWrongThreadException(operation, IsInstalled);
    }

    public static T? Invoke<T>(Func<T> func, string label)
    {
        ArgumentNullException.ThrowIfNull(func);
        Func<Func<object>, string, object>? invoke;
        lock (_gate) invoke = _invoke;
        if (invoke == null)
            throw new BimWrongThreadException(label, false);
        // The call is passed to the delegate even when already on the UI thread; what happens then
        // depends on the installed delegate.
        object result = invoke(() => func()!, label);
        // The result comes back boxed as object, so a null or mismatched result is returned as
        // default(T).
        return result is T value ? value : default;
    }
}

public sealed class BimWrongThreadException : InvalidOperationException
{
    public string Operation { get; }

    public BimWrongThreadException(string operation, bool installed)
        : base(installed
            ? "'" + operation + "' must run on Rhino's UI thread and was called from another. It was stopped before reaching the host: off-thread, Revit exits rather than refusing."
            : "'" + operation + "' needs Rhino's UI thread, and no UI marshal is installed (BimUiThread.Install is called by the plug-in at start-up). It was not run.")
    {
        Operation = operation ?? "";
    }
}
