using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Approval checkpoint for MCP-authored destructive graph changes.
/// The stdio client thread proposes; the UI thread calls Grant/Reject.
/// The queue and the pending slot change under one lock.
/// </summary>
public sealed class McpChangeGate
{
    public static readonly McpChangeGate Instance = new();

    /// <summary>Fired when a change becomes the pending item, with the number of changes still queued.</summary>
    public event Action<PendingChangeSet, int>? OnPendingChanged;

    /// <summary>Fires when a proposal is queued while another change is awaiting consent.</summary>
    public event Action<int>? OnQueued;

    /// <summary>Fires when the slot settles with no further queued items.
    /// TRUE = granted, FALSE = rejected or timed out.</summary>
    public event Action<bool>? OnResolved;

    private readonly Queue<(PendingChangeSet Change, TaskCompletionSource<ConsentResult> Tcs)> _queue = new();
    private TaskCompletionSource<ConsentResult>? _pendingTcs;
    private readonly object _lock = new();
    private static readonly TimeSpan _proposeTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The change currently awaiting human consent, or null.</summary>
    public PendingChangeSet? Pending { get; private set; }

    public int QueueDepth => _queue.Count;

    /// <summary>When true, consent checkpoints auto-grant.
    /// Off = surface diffs and wait on the human.</summary>
    public bool AutoGrant { get; set; }

    /// <summary>Surface <paramref name="change"/> for human consent, or queue it behind an already-pending proposal. Awaits Grant (true) or Reject (false).</summary>
    public Task<ConsentResult> ProposeAsync(PendingChangeSet change)
    {
        if (AutoGrant)
            return Task.FromResult(ConsentResult.Granted);

        var tcs = new TaskCompletionSource<ConsentResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            if (Pending is null)
            {
                Pending = change;
                _pendingTcs = tcs;
                OnPendingChanged?.Invoke(change, _queue.Count);
            }
            else
            {
                _queue.Enqueue((change, tcs));
                OnQueued?.Invoke(_queue.Count);
            }
        }

        _ = Task.Delay(_proposeTimeout).ContinueWith(_ =>
        {
            lock (_lock)
            {
                if (tcs.Task.IsCompleted) return;
                tcs.TrySetResult(ConsentResult.Rejected);
                if (ReferenceEquals(_pendingTcs, tcs))
                    AdvanceQueue(granted: false);
            }
        }, TaskScheduler.Default);

        return tcs.Task;
    }

    /// <summary>Approve the pending change, then surface the next queued proposal (or clear).</summary>
    public void Grant()
    {
        lock (_lock)
        {
            if (Pending is null || _pendingTcs is null) return;
            var tcs = _pendingTcs;
            AdvanceQueue(granted: true);
            tcs.SetResult(ConsentResult.Granted);
        }
    }

    /// <summary>Reject the pending change, flushing the queue. The UI must restore its Undo snapshot after a flush to keep the undo stack clean.</summary>
    public void Reject()
    {
        lock (_lock)
        {
            if (Pending is null || _pendingTcs is null) return;
            var tcs = _pendingTcs;

            var queued = new List<TaskCompletionSource<ConsentResult>>();
            while (_queue.TryDequeue(out var entry))
                queued.Add(entry.Tcs);

            AdvanceQueue(granted: false);
            tcs.SetResult(ConsentResult.Rejected);
            foreach (var q in queued)
                q.TrySetResult(ConsentResult.QueueFlushed);
        }
    }

    private void AdvanceQueue(bool granted)
    {
        Pending = null;
        _pendingTcs = null;
        while (_queue.TryDequeue(out var next))
        {
            // A proposal that timed out while queued is already answered: skip it.
            if (next.Tcs.Task.IsCompleted) continue;
            Pending = next.Change;
            _pendingTcs = next.Tcs;
            OnPendingChanged?.Invoke(next.Change, _queue.Count);
            return;
        }
        OnResolved?.Invoke(granted);
    }
}

public sealed class PendingChangeSet
{
    public string OperationId { get; init; } = Guid.NewGuid().ToString();
    public string ToolName { get; init; } = "";
    public string Summary { get; init; } = "";
    public List<DiffEntry> Diff { get; init; } = new();
}

public sealed class DiffEntry
{
    public string EntityId { get; init; } = "";
    public string Label { get; init; } = "";
    public DiffKind Kind { get; init; }
    public string? ParamName { get; init; }
    public string? NewValue { get; init; }
}
