using Aperture.Core.Interfaces;
using Aperture.Core.Models;

namespace Aperture.Core.Dispatch;

/// <summary>
/// Runs a tool where its <see cref="ToolThreadingMode"/> says, through the host's UI-thread invoker. A UI-thread
/// tool that does not finish within its time is answered as held with a ticket: the work stays queued, is not
/// failed, and its outcome is kept in <see cref="HeldDispatchStore"/> for <c>get_dispatch_status</c>.
/// </summary>
public static class UiToolDispatch
{
    /// <summary>
    /// Returns the tool's own response when it finishes in time, otherwise a held answer. A timeout
    /// never cancels the queued work.
    /// </summary>
    public static async Task<ToolResponse> RunWithTimeout(
        ITool tool, ToolRequest request, Action<Action> invokeOnUiThread, int timeoutMs,
        Action<string, TimeSpan> onTimeout)
    {
        // Management and Any tools must answer while the UI thread is busy; MainThread tools marshal their own
        // UI work and wait for it. Only UiThread tools run on the UI thread.
        if (tool.ThreadingMode is not ToolThreadingMode.UiThread)
            return await Run(tool, request).ConfigureAwait(false);

        // The start time is taken before queuing, so the elapsed time passed to onTimeout includes
        // time spent waiting in the UI queue.
        var started = DateTime.UtcNow;
        var done = new TaskCompletionSource<ToolResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Run turns exceptions into a failed response, so t.Result carries the outcome. It
        // completes done even after this method has stopped waiting.
        invokeOnUiThread(() => Run(tool, request).ContinueWith(t => done.TrySetResult(t.Result), TaskScheduler.Default));

        // Losing the race only stops the wait. The delay task is left to expire on its own.
        if (await Task.WhenAny(done.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) == done.Task)
            return done.Task.Result;

        onTimeout(tool.Name, DateTime.UtcNow - started);
        // done.Task is still running. The store fills in the outcome whenever it finishes.
        var held = HeldDispatchStore.Hold(tool.Name, started, done.Task);
        return ToolResponse.Ok(new
        {
            status = "held",
            ticket = held.Ticket,
            tool = tool.Name,
            message = "The UI thread is busy: the call is queued, not failed. Call get_dispatch_status with this ticket for its outcome; do not retry it.",
        });
    }

    private static async Task<ToolResponse> Run(ITool tool, ToolRequest request)
    {
        try { return await tool.ExecuteAsync(request).ConfigureAwait(false); }
        catch (Exception ex) { return ToolResponse.Fail(ex); }
    }
}

/// <summary>A tool call answered as held: still queued on the UI thread until <see cref="IsCompleted"/>.</summary>
public sealed class HeldDispatch
{
    public required string Ticket { get; init; }
    public required string Tool { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime? CompletedUtc { get; internal set; }
    public ToolResponse? Outcome { get; internal set; }
    public bool IsCompleted => Outcome != null;
}

/// <summary>The held dispatches of this session, newest first; completed ones beyond the last 100 are dropped.</summary>
public static class HeldDispatchStore
{
    private const int MaxCompleted = 100;
    private static readonly List<HeldDispatch> _held = new();

    internal static HeldDispatch Hold(string tool, DateTime startedUtc, Task<ToolResponse> work)
    {
        // The ticket is the first 12 of the GUID's 32 hex digits.
        var held = new HeldDispatch { Ticket = Guid.NewGuid().ToString("N")[..12], Tool = tool, StartedUtc = startedUtc };
        // Inserting at the front keeps the list newest first.
        lock (_held) _held.Insert(0, held);
        work.ContinueWith(t =>
        {
            lock (_held)
            {
                held.Outcome = t.Result;
                held.CompletedUtc = DateTime.UtcNow;
                // Only completed entries count toward the limit, so pending ones are never
                // dropped. With 101 completed, the oldest completed one goes.
                var stale = _held.Where(h => h.IsCompleted).Skip(MaxCompleted).ToList();
                _held.RemoveAll(stale.Contains);
            }
        }, TaskScheduler.Default);
        return held;
    }

    public static IReadOnlyList<HeldDispatch> Snapshot()
    {
        // Copying under the lock lets callers enumerate while completions keep changing the list.
        lock (_held) return _held.ToList();
    }

    public static HeldDispatch? Get(string ticket)
    {
        lock (_held) return _held.FirstOrDefault(h => h.Ticket == ticket);
    }
}
