using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Aperture.Core;
using Aperture.NodeGraph.Core.Progress;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Thread-safe queue that serializes and coalesces graph executions on a dedicated worker thread,
/// off the thread that queues them.
///
/// Callers that need a graph executed go through this queue rather than calling
/// <see cref="GraphRuntime.ExecuteAsync"/> directly, so the runtime only ever sees one execution
/// at a time.
///
/// Coalescing: any enqueue that arrives while an execution is still queued (not yet started) replaces
/// that pending slot instead of adding another. The run that finally executes sees the newest model
/// and state, and a burst of requests queued behind a long-running solve collapses to two executions
/// — the in-flight one and one final pass — rather than one per request. Callers awaiting a replaced
/// request complete when the execution that subsumed it completes; if that execution observed the
/// cancellation, the adopted waiters are cancelled too.
///
/// Cancellation: <see cref="RequestCancel"/> cancels the execution currently in flight (if any) and
/// drops anything pending; <see cref="RequestSupersede()"/> cancels only the execution in flight. The
/// supersede path is keyed to a monotonic sequence number: an enqueue stamps an incrementing seq, and
/// a supersede only cancels a running execution stamped *older* than that sequence.
/// </summary>
public sealed class GraphExecutionQueue : IDisposable
{
    private readonly Func<GraphRuntime?> _getRuntime;
    private readonly object _lock = new();
    /// <summary>
    /// Max count is 1, so a second outstanding Release would throw SemaphoreFullException; every
    /// Release in the queue is gated by _signaled to keep at most one in flight.
    /// </summary>
    private readonly SemaphoreSlim _workReady = new(0, 1);
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly Thread _thread;

    // Invariant: _pending != null iff a worker pass is guaranteed to service the queue — either the
    // worker is already running an execution or _signaled is set with a release outstanding.
    // Enqueue sets both under the lock together; the worker clears _signaled under the same lock in
    // the same critical section that takes ownership of _pending.
    private bool _signaled;
    /// <summary>
    /// While set, the worker swallows its wakeup without taking _pending; Resume re-signals if a
    /// slot is still waiting.
    /// </summary>
    private bool _held;
    private (Func<CancellationToken, Task> action, TaskCompletionSource tcs, string? triggerNodeId, long seq)? _pending;
    /// <summary>
    /// Waiters of pending slots that were replaced or cancelled. They finish with the next batch
    /// the worker takes, or are cancelled if the worker wakes to an empty slot.
    /// </summary>
    private readonly List<TaskCompletionSource> _adoptedTcs = new();
    private string? _runningTriggerNodeId;
    // CancellationTokenSource of the execution currently running, if any. Reads and writes under _lock.
    private CancellationTokenSource? _currentCts;

    // Enqueue-sequence bookkeeping for the supersede path (see class remarks): _seq stamps each
    // enqueue, _runningSeq stamps the execution currently running so a supersede can tell whether
    // there's anything strictly older to cancel.
    private long _seq;
    private long _runningSeq;

    public GraphExecutionQueue(Func<GraphRuntime?> getRuntime)
    {
        _getRuntime = getRuntime;
        _thread = new Thread(Run) { Name = "ApertureGraphExecution", IsBackground = true };
        _thread.Start();
    }

    /// <summary>
    /// Stops anything currently running *and* anything pending. Intended for UI-driven
    /// cancellation. Pending waiters complete as task-cancelled. Does *not* stop the queue
    /// from accepting more work; subsequent enqueues run normally.
    /// </summary>
    public void RequestCancel()
    {
        CancellationTokenSource? toCancel;
        lock (_lock)
        {
            toCancel = _currentCts;
            if (_pending is { } pendingReq)
            {
                // The release already issued for this slot still wakes the worker. These waiters
                // are then cancelled if the slot is still empty, or ride on a newer enqueue's
                // outcome if one landed first.
                _adoptedTcs.Add(pendingReq.tcs);
                _pending = null;
            }
        }
        // Cancel runs outside the lock so token callbacks never run under _lock. The run's finally
        // may already have disposed this source; the resulting exception is swallowed.
        try { toCancel?.Cancel(); } catch { }
        SolverProgressState.RequestCancel();
    }

    /// <summary>
    /// Cancels the execution currently running, if any — without touching anything *pending*, whose own
    /// request hasn't started yet.
    ///
    /// No-op if nothing is running; a cancel that reaches an already disposed
    /// <c>CancellationTokenSource</c> is ignored.
    /// </summary>
    public void RequestSupersede()
    {
        // No stamp reaches long.MaxValue, so the strictly-newer guard always lets this cancel
        // through.
        RequestSupersede(long.MaxValue);
    }

    /// <summary>
    /// Enqueues a run, then cancels the running execution only if it was stamped before this
    /// enqueue. The returned task is the enqueue's.
    /// </summary>
    public Task EnqueueSupersedingAsync(CancellationToken ct = default)
    {
        // The enqueue comes first so it has a seq. If the worker has already picked this very
        // request up, _runningSeq equals seq and the supersede is skipped.
        var returned = EnqueueAsync(ct, out var seq);
        RequestSupersede(seq);
        return returned;
    }

    /// <summary>
    /// Holds the worker: the in-flight execution (if any) runs to completion, but
    /// nothing pending starts until <see cref="Resume"/>. Enqueues meanwhile coalesce into
    /// the pending slot.
    /// </summary>
    public void Hold() { lock (_lock) { _held = true; } }

    /// <summary>Releases a <see cref="Hold"/> and lets the worker see any pending slot.</summary>
    public void Resume()
    {
        lock (_lock)
        {
            _held = false;
            if (_pending != null && !_signaled)
            {
                _signaled = true;
                _workReady.Release();
            }
        }
    }

    /// <summary>Whether an enqueue is currently waiting behind a running execution.</summary>
    public bool HasPending { get { lock (_lock) { return _pending.HasValue; } } }

    internal void RequestSupersede(long newerThanSeq)
    {
        CancellationTokenSource? toCancel;
        long toCancelSeq;
        lock (_lock)
        {
            toCancel = _currentCts;
            // _runningSeq is 0 when idle. Stamps start at 1, so an idle queue never trips the
            // guard below.
            toCancelSeq = _runningSeq;
        }

        // Strictly-newer guard: never cancel a run stamped at or after this caller's own enqueue —
        // that run already carries everything this caller knows.
        if (toCancelSeq >= newerThanSeq)
        {
            Aperture.Core.DiagLog.Info(
                $"[Queue] supersede skipped — run #{toCancelSeq} already carries this state (#{newerThanSeq})");
            return;
        }
        // Only full-graph actions publish _currentCts, so a trigger run is never cancelled here.
        if (toCancel == null) return;
        Aperture.Core.DiagLog.Info("[Queue] superseded — a newer document state arrived mid-solve");
        try { toCancel.Cancel(); } catch { }
        SolverProgressState.RequestSupersede();
    }

    /// <summary>Fires on the queue's background thread after each successful execution. Subscribers must marshal (e.g. Dispatcher.Invoke) if they touch UI.</summary>
    public event Action? ExecutionCompleted;

    /// <summary>Queue a full-graph recompute. Returns when the execution completes.</summary>
    public Task EnqueueAsync(CancellationToken ct = default) => EnqueueAsync(ct, out _);

    /// <summary>
    /// Seq-exposing form of <see cref="EnqueueAsync(CancellationToken)"/>; superseding callers
    /// use <see cref="EnqueueSupersedingAsync"/>.
    /// </summary>
    internal Task EnqueueAsync(CancellationToken ct, out long seq) =>
        EnqueueCore(async shutdownCt =>
        {
            // Per-execution CTS so RequestCancel can stop *just this run*.
            var ownCts = new CancellationTokenSource();
            // Published from the worker inside the action. A cancel that arrives before this line
            // finds no source to cancel for this run.
            lock (_lock) _currentCts = ownCts;
            try
            {
                using var link = CancellationTokenSource.CreateLinkedTokenSource(ct, shutdownCt, ownCts.Token);
                // A missing runtime counts as a successful run; waiters get a result and
                // ExecutionCompleted fires.
                await (_getRuntime()?.ExecuteAsync(link.Token) ?? Task.CompletedTask).ConfigureAwait(false);
            }
            finally
            {
                lock (_lock)
                    if (ReferenceEquals(_currentCts, ownCts)) _currentCts = null;
                ownCts.Dispose();
            }
        }, triggerNodeId: null, out seq);

    /// <summary>Queue a run of the downstream of a single (manual) trigger node. Returns when the execution completes.
    /// A trigger for a node that is already running is dropped; one for a node that is already pending is merged into it.</summary>
    public Task EnqueueTriggerAsync(string nodeId, CancellationToken ct = default, bool includeDownstreamManualTriggers = true)
    {
        lock (_lock)
        {
            // Compared under the same lock the worker uses to set _runningTriggerNodeId, so the
            // check and the slot test below see one consistent state.
            if (_runningTriggerNodeId == nodeId)
            {
                // Same UUID already running — drop this enqueue outright.
                DiagLog.Info($"[Queue] duplicate trigger for '{nodeId}' dropped (already running)");
                return Task.CompletedTask;
            }
            if (_pending is { } pend && pend.triggerNodeId == nodeId)
            {
                // Same UUID still pending — merge into it.
                DiagLog.Info($"[Queue] duplicate trigger for '{nodeId}' merged (already pending)");
                // The caller shares the pending waiter and completes with whatever batch ends up
                // running or adopting it.
                return pend.tcs.Task;
            }
        }
        return EnqueueCore(shutdownCt =>
        {
            using var _ = CancellationTokenSource.CreateLinkedTokenSource(ct, shutdownCt);
            var runtime = _getRuntime();
            if (runtime is null) return Task.CompletedTask;
            // TriggerNode is synchronous; the run counts as finished once it returns.
            runtime.TriggerNode(nodeId, includeDownstreamManualTriggers);
            return Task.CompletedTask;
        }, triggerNodeId: nodeId, out _);
    }

    /// <summary>
    /// Fire-and-forget — equivalent to <see cref="EnqueueAsync(CancellationToken)"/> without observing the completion.
    /// </summary>
    public void Enqueue() => _ = EnqueueAsync();

    /// <summary>Fire-and-forget variant of <see cref="EnqueueTriggerAsync"/>.</summary>
    public void EnqueueTrigger(string nodeId) => _ = EnqueueTriggerAsync(nodeId);

    private Task EnqueueCore(Func<CancellationToken, Task> action, string? triggerNodeId, out long seq)
    {
        // Fresh TCS per enqueue — do NOT cache a "completed" TCS across multiple awaiters
        // (it would resolve every later enqueuer's Task at once, breaking the per-action wait).
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            if (_pending is { } prev)
            {
                _adoptedTcs.Add(prev.tcs);
                // A pending trigger is chained ahead of the new action so its node still fires. A
                // pending full-graph action is simply dropped, and its waiters ride on the new
                // one.
                if (prev.triggerNodeId != null)
                {
                    var first = prev.action;
                    var next = action;
                    action = async t =>
                    {
                        await first(t).ConfigureAwait(false);
                        await next(t).ConfigureAwait(false);
                    };
                    // A full-graph enqueue keeps the pending trigger id, so a duplicate trigger
                    // for that node is still merged.
                    triggerNodeId ??= prev.triggerNodeId;
                }
            }
            // Stamped under the lock, so stamps strictly increase and the pending slot always
            // holds the newest one.
            seq = ++_seq;
            _pending = (action, tcs, triggerNodeId, seq);
            if (!_signaled)
            {
                _signaled = true;
                _workReady.Release();
            }
        }
        return tcs.Task;
    }

    private void Run()
    {
        while (true)
        {
            try
            {
                // Shutdown cancels this wait; Dispose's extra Release wakes it too.
                _workReady.Wait(_shutdownCts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            (Func<CancellationToken, Task> action, TaskCompletionSource tcs, string? triggerNodeId, long seq)? batch;
            List<TaskCompletionSource> orphaned;
            lock (_lock)
            {
                // `continue` leaves the lock normally. The slot and adopted waiters stay put for
                // Resume.
                if (_held) { _signaled = false; continue; }
                // Clear the signal and take the pending slot in one critical section: an
                // enqueue that lands after this point finds no worker release outstanding
                // and sets a fresh one, so no wakeup is ever stolen or lost.
                _signaled = false;
                // Copied before Clear because the same list is reused for the next batch's
                // adoptions.
                orphaned = new List<TaskCompletionSource>(_adoptedTcs);
                batch = _pending;
                _adoptedTcs.Clear();
                _pending = null;
                // Concurrent enqueues for the same trigger node are dropped while this is non-null.
                _runningTriggerNodeId = batch?.triggerNodeId;
                _runningSeq = batch?.seq ?? 0L;
            }

            if (batch is null)
            {
                // Reached after RequestCancel emptied the slot; only adopted waiters remain, and
                // they are cancelled.
                foreach (var orphan in orphaned) orphan.TrySetCanceled();
                continue;
            }

            var waiters = orphaned;
            waiters.Add(batch.Value.tcs);
            try
            {
                // Blocking is acceptable on this dedicated thread. GetResult rethrows the original
                // exception, not an AggregateException, so the typed catches below match.
                batch.Value.action(_shutdownCts.Token).GetAwaiter().GetResult();
                // Waiters complete before the event fires. RunContinuationsAsynchronously keeps
                // their continuations off this thread.
                foreach (var waiter in waiters) waiter.TrySetResult();
                // Subscriber exceptions shouldn't kill the worker.
                try { ExecutionCompleted?.Invoke(); }
                catch { }
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so cancelled
                // linked tokens land here.
                foreach (var waiter in waiters) waiter.TrySetCanceled();
            }
            catch (Exception ex)
            {
                foreach (var waiter in waiters) waiter.TrySetException(ex);
            }
            finally
            {
                lock (_lock)
                {
                    // Held until the action has fully finished, so a duplicate trigger is dropped
                    // for the whole run.
                    _runningTriggerNodeId = null;
                    _runningSeq = 0L;
                }
            }
        }
    }

    public void Dispose()
    {
        // The sentinel release gives the worker's wait something to observe now rather than at its
        // next legitimate wakeup.
        _shutdownCts.Cancel();
        // Throws if a release is already outstanding; the worker wakes either way.
        try { _workReady.Release(); } catch { }
        // The wait is bounded. A run still in flight after five seconds does not block disposal.
        _thread.Join(TimeSpan.FromSeconds(5));
        lock (_lock)
        {
            // A slot the worker never took has waiters no one else will complete; cancel them with
            // the adopted ones.
            if (_pending is { } pend)
            {
                _adoptedTcs.Add(pend.tcs);
                _pending = null;
            }
            foreach (var tcs in _adoptedTcs) tcs.TrySetCanceled();
            _adoptedTcs.Clear();
        }
        _shutdownCts.Dispose();
        _workReady.Dispose();
    }
}
