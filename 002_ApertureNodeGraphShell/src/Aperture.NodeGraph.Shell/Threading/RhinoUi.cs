using System.Diagnostics;
using Aperture.Core;
using Rhino;

namespace Aperture.NodeGraph.Shell.Threading;

/// <summary>
/// Runs work on Rhino's UI thread and waits for it. Each call names its caller; how long the work held the
/// UI thread is recorded in <see cref="UiBlockLog"/>.
/// </summary>
public static class RhinoUi
{
    public static bool IsOnUiThread => !RhinoApp.InvokeRequired;

    public static void Invoke(Action action, string caller) =>
        Invoke<object?>(() => { action(); return null; }, caller);

    /// <summary>
    /// On the UI thread the work runs inline, because queuing it there and blocking on the result
    /// would wait on itself and never return.
    /// </summary>
    public static T Invoke<T>(Func<T> func, string caller) =>
        IsOnUiThread ? Timed(func, caller) : InvokeAsync(func, caller).GetAwaiter().GetResult();

    public static Task<T> InvokeAsync<T>(Func<T> func, string caller, CancellationToken ct = default)
    {
        // Awaiters resume off the UI thread that completes this task, not inline inside the queued
        // callback.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            // A token cancelled while the work sat in the queue skips the work entirely.
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return; }
            try { tcs.TrySetResult(Timed(func, caller)); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }));
        return tcs.Task;
    }

    /// <summary>
    /// The time is recorded even when func throws.
    /// </summary>
    private static T Timed<T>(Func<T> func, string caller)
    {
        var sw = Stopwatch.StartNew();
        try { return func(); }
        finally { UiBlockLog.Record(caller, sw.Elapsed.TotalMilliseconds); }
    }
}
