/*
 * Holds process-wide progress for a batch of items. Begin resets the counters and starts the
 * clock, Advance stores the count and the fraction, and End sets Progress to 1 and stops the run.
 * Each of these invokes OnProgressChanged. Readers derive the ETA and the completion time from the
 * batch start ticks. CancelSignal reads IsRunning and CancelRequested from here, so a cancel
 * request only matters while a batch is running.
 */
using System.Threading;

namespace Aperture.NodeGraph.Core.Progress;

public static class NodeProgressState
{
    public static string Verb { get; private set; } = "";

    /// <summary>
    /// Progress is stored as the 64-bit pattern of a double so Interlocked can read and replace it
    /// in one step.
    /// </summary>
    private static long _progressBits;

    public static double Progress
    {
        get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _progressBits));
        private set => Interlocked.Exchange(
            ref _progressBits,
            BitConverter.DoubleToInt64Bits(value));
    }
    private static volatile bool _isRunning;
    private static volatile bool _cancelRequested;
    private static volatile int  _completedItems;
    private static volatile int  _totalItems;
    private static long _batchStartTicks;

    public static bool IsRunning => _isRunning;
    public static bool CancelRequested => _cancelRequested;
    public static int CompletedItems => _completedItems;
    public static int TotalItems => _totalItems;

    public static double EtaSeconds
    {
        get
        {
            // The ETA is -1 unless a batch is running with at least one item done and a positive
            // total. For example, 5 of 20 items after 10 s gives 2 s per item × 15 = 30 s.
            if (!_isRunning || _completedItems <= 0 || _totalItems <= 0)
                return -1;
            long start = Interlocked.Read(ref _batchStartTicks);
            if (start == 0) return -1;
            double elapsed = (DateTime.UtcNow.Ticks - start) / 1e7;
            return elapsed / _completedItems * (_totalItems - _completedItems);
        }
    }

    public static DateTime EtaCompletion
    {
        get
        {
            double eta = EtaSeconds;
            // DateTime.MinValue stands for an unknown completion time. A known time is expressed
            // in local time.
            return eta < 0 ? DateTime.MinValue : DateTime.Now.AddSeconds(eta);
        }
    }

    public static Action? OnProgressChanged { get; set; }
    public static bool IsBatch { get; private set; }

    public static void SetStage(string stage)
    {
        // Setting the same stage again does not raise OnProgressChanged.
        if (Stage == stage) return;
        Stage = stage;
        OnProgressChanged?.Invoke();
    }

    public static string Stage { get; private set; } = "";
    public static string FinalStatus { get; private set; } = "";
    public static string ResultPath { get; private set; } = "";
    private static volatile int _errorCount;
    public static int ErrorCount => _errorCount;

    public static void SetResultPath(string path)
        => ResultPath = path ?? "";

    public static void RequestCancel() => _cancelRequested = true;

    public static void IncrementError() => Interlocked.Increment(ref _errorCount);

    public static void Begin(int totalItems, bool isBatch = false, string verb = "")
    {
        // If Begin is called while a batch is already running, the cancel flag is left as it is.
        // Otherwise a stale cancel from an earlier batch is cleared.
        if (!_isRunning) _cancelRequested = false;
        IsBatch = isBatch;
        Verb = verb;
        Stage = "";
        FinalStatus = "";
        ResultPath = "";
        _errorCount = 0;
        _totalItems = totalItems;
        _completedItems = 0;
        Progress = 0;
        _isRunning = true;
        Interlocked.Exchange(ref _batchStartTicks, DateTime.UtcNow.Ticks);
        OnProgressChanged?.Invoke();
    }

    public static void Advance(int completedSoFar)
    {
        _completedItems = completedSoFar;
        // A total of zero gives a fraction of 0 instead of dividing by zero.
        Progress = _totalItems > 0 ? (double)completedSoFar / _totalItems : 0;
        OnProgressChanged?.Invoke();
    }

    public static void End(string status = "")
    {
        FinalStatus = status;
        Stage = "";
        // Progress is forced to 1 whatever count was last reported, and ErrorCount and ResultPath
        // stay readable after End.
        Progress = 1;
        _isRunning = false;
        OnProgressChanged?.Invoke();
    }

    /// <summary>
    /// Reset also detaches the OnProgressChanged subscriber, so a listener must subscribe again
    /// afterwards.
    /// </summary>
    public static void Reset()
    {
        Progress = 0;
        _isRunning = false;
        _cancelRequested = false;
        IsBatch = false;
        Verb = "";
        Stage = "";
        FinalStatus = "";
        ResultPath = "";
        _errorCount = 0;
        _completedItems = 0;
        _totalItems = 0;
        Interlocked.Exchange(ref _batchStartTicks, 0);
        OnProgressChanged = null;
    }
}
