/*
 * Tracks one solver run across its nodes. Begin starts the run, EnterNode and ExitNode bracket
 * each node, SetNodeProgress carries sub-progress from a node reporter, and End or Reset closes
 * the run. Per-node durations from RecordNodeElapsed stay in a history that End and Reset leave in
 * place; together with the pending-node set, they feed TotalEtaSeconds. Cancel and supersede
 * requests are flags that are accepted only while a run is active. Most state changes raise
 * OnProgressChanged.
 */
using System;
using System.Threading;

namespace Aperture.NodeGraph.Core.Progress;

public static class SolverProgressState
{
    /// <summary>
    /// Begin reads this flag and clears it, so it marks only the next run as ambient.
    /// </summary>
    public static volatile bool NextRunAmbient;
    /// <summary>
    /// Holds the last recorded duration in seconds for each node id; a later recording overwrites
    /// it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> _historyByNodeId = new();
    /// <summary>
    /// Used as a concurrent set of node ids; the byte value carries no meaning.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>   _pendingNodeIds = new();
    private static volatile bool _isAmbient;

    public static bool IsAmbient => _isAmbient;
    public static bool IsRunning => _isRunning;
    public static bool CancelRequested => _cancelRequested;
    public static int CompletedNodes => _completedNodes;
    public static int TotalNodes => _totalNodes;

    public static double ElapsedSeconds
    {
        get
        {
            long start = Interlocked.Read(ref _startTicks);
            if (start == 0) return 0;
            return (DateTime.UtcNow.Ticks - start) / 1e7;
        }
    }

    public static double TotalEtaSeconds
    {
        get
        {
            // Returns -1 when no run is active.
            if (!_isRunning) return -1;
            // Prefer the node-internal ETA (from NodeProgressReporter) when set.
            double eta = CurrentNodeEtaSeconds;
            if (eta < 0)
            {
                // As a fallback, the node's past duration minus the time already spent in it,
                // floored at 0: a history of 5 s with 2 s elapsed gives 3 s.
                string cur = _currentNodeId;
                if (cur != null && _historyByNodeId.TryGetValue(cur, out double hist))
                    eta = Math.Max(0, hist - CurrentNodeElapsedSeconds);
            }
            // A node with no estimate at all counts as 0, so the future sum is still returned.
            if (eta < 0) eta = 0;
            double future = 0;
            // remaining excludes the current node. Pending nodes without a recorded history add
            // nothing, and the current node is skipped in case it is still pending.
            int remaining = _totalNodes - _completedNodes - 1;
            if (remaining > 0 && _pendingNodeIds.Count > 0)
            {
                foreach (string id in _pendingNodeIds.Keys)
                {
                    if (id == _currentNodeId) continue;
                    if (_historyByNodeId.TryGetValue(id, out double h))
                        future += h;
                }
            }
            return eta + future;
        }
    }

    public static Action? OnProgressChanged { get; set; }

    public static void RequestCancel()
    {
        // A request made outside a run is dropped, so it cannot cancel the next run.
        if (!_isRunning) return;
        _cancelRequested = true;
        OnProgressChanged?.Invoke();
    }

    public static void Begin(int totalNodes)
    {
        // Ambient status is taken from NextRunAmbient and then consumed.
        _isAmbient = NextRunAmbient;
        NextRunAmbient = false;
        _cancelRequested = false;
        _supersedeRequested = false;
        FinalStatus = "";
        _totalNodes = totalNodes;
        _completedNodes = 0;
        ClearCurrentNode();
        Interlocked.Exchange(ref _startTicks, DateTime.UtcNow.Ticks);
        _isRunning = true;
        OnProgressChanged?.Invoke();
    }

    public static void SetPendingNodes(IEnumerable<string> nodeIds)
    {
        // The new list replaces the previous pending set rather than adding to it.
        _pendingNodeIds.Clear();
        foreach (string id in nodeIds)
            _pendingNodeIds[id] = 0;
        OnProgressChanged?.Invoke();
    }

    public static void RecordNodeElapsed(string nodeId, double seconds)
    {
        _historyByNodeId[nodeId] = seconds;
        // Removing the node from the pending set keeps its time out of the future sum in
        // TotalEtaSeconds once it has run.
        _pendingNodeIds.TryRemove(nodeId, out _);
    }

    public static void End(string status)
    {
        FinalStatus = status;
        _isRunning = false;
        _isAmbient = false;
        _supersedeRequested = false;
        // The node counts and the elapsed clock are kept after End, so they can still be read once
        // the run has finished.
        _pendingNodeIds.Clear();
        ClearCurrentNode();
        OnProgressChanged?.Invoke();
    }

    /// <summary>
    /// Clears flags, counts, the clock and the current node, and detaches the subscriber. The
    /// duration history and the pending set are not touched.
    /// </summary>
    public static void Reset()
    {
        _isRunning = false;
        _isAmbient = false;
        NextRunAmbient = false;
        _cancelRequested = false;
        _supersedeRequested = false;
        _completedNodes = 0;
        _totalNodes = 0;
        FinalStatus = "";
        ClearCurrentNode();
        Interlocked.Exchange(ref _startTicks, 0);
        OnProgressChanged = null;
    }

    public static string? CurrentNodeId => _currentNodeId;
    public static string? CurrentNodeDisplay => _currentNodeDisplay;
    public static string? CurrentNodeType => _currentNodeType;
    public static string? CurrentNodeStatus => _currentNodeStatus;
    public static double CurrentNodeElapsedSeconds
    {
        get
        {
            long start = Interlocked.Read(ref _currentNodeStartTicks);
            if (start == 0) return 0;
            return (DateTime.UtcNow.Ticks - start) / 1e7;
        }
    }

    public static double CurrentNodeFraction =>
        BitConverter.Int64BitsToDouble(Interlocked.Read(ref _currentNodeFractionBits));

    public static double CurrentNodeEtaSeconds =>
        BitConverter.Int64BitsToDouble(Interlocked.Read(ref _currentNodeEtaBits));

    public static void EnterNode(string nodeId, string displayName, string? typeId = null)
    {
        _currentNodeId = nodeId;
        _currentNodeDisplay = displayName;
        _currentNodeType = typeId;
        _currentNodeStatus = null;
        // Sub-progress is set back to -1 so the previous node's fraction and ETA do not carry over
        // to this node.
        ResetNodeSubProgress();
        Interlocked.Exchange(ref _currentNodeStartTicks, DateTime.UtcNow.Ticks);
        OnProgressChanged?.Invoke();
    }

    public static void ExitNode()
    {
        // Counts a node as completed on exit. TotalEtaSeconds uses this count to judge how many
        // nodes remain.
        _completedNodes++;
        ClearCurrentNode();
        OnProgressChanged?.Invoke();
    }

    public static void SetNodeProgress(double fraction, double etaSeconds, string? status)
    {
        // Doubles are stored as bit patterns so Interlocked updates each value as a whole.
        Interlocked.Exchange(ref _currentNodeFractionBits, BitConverter.DoubleToInt64Bits(fraction));
        Interlocked.Exchange(ref _currentNodeEtaBits, BitConverter.DoubleToInt64Bits(etaSeconds));
        _currentNodeStatus = status;
        OnProgressChanged?.Invoke();
    }

    private static void ClearCurrentNode()
    {
        _currentNodeId = null;
        _currentNodeDisplay = null;
        _currentNodeType = null;
        _currentNodeStatus = null;
        ResetNodeSubProgress();
        Interlocked.Exchange(ref _currentNodeStartTicks, 0);
    }

    private static void ResetNodeSubProgress()
    {
        // -1 means no reporter has published; TotalEtaSeconds then falls back to the duration
        // history.
        Interlocked.Exchange(ref _currentNodeFractionBits, BitConverter.DoubleToInt64Bits(-1));
        Interlocked.Exchange(ref _currentNodeEtaBits, BitConverter.DoubleToInt64Bits(-1));
    }

    private static volatile bool _isRunning;
    private static volatile bool _cancelRequested;
    private static volatile bool _supersedeRequested;
    private static volatile int _completedNodes;
    private static volatile int _totalNodes;
    private static long _startTicks;
    private static volatile string? _currentNodeId;
    private static volatile string? _currentNodeDisplay;
    private static volatile string? _currentNodeType;
    private static volatile string? _currentNodeStatus;
    private static long _currentNodeStartTicks;
    private static long _currentNodeFractionBits;
    private static long _currentNodeEtaBits;

    /// <summary>
    /// A supersede also sets the cancel flag, so code polling CancelSignal stops in the same way,
    /// while SupersedeRequested lets a reader tell the two cases apart.
    /// </summary>
    public static void RequestSupersede()
    {
        if (!_isRunning) return;
        _supersedeRequested = true;
        _cancelRequested = true;
        OnProgressChanged?.Invoke();
    }
    public static bool SupersedeRequested => _supersedeRequested;

    public static string FinalStatus { get; private set; } = "";
}
