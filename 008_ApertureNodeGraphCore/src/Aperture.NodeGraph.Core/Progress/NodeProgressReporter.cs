/*
 * Lets a node report step progress inside a solver run. Begin, Step and SetStatus each recompute a
 * fraction, an ETA and a status line, and push them into SolverProgressState.SetNodeProgress. End
 * writes -1, -1 and null there and clears the local fields. Null is a reporter whose calls do
 * nothing, so callers can always hold a reporter without checking for null.
 */
namespace Aperture.NodeGraph.Core.Progress;

public interface INodeProgressReporter
{
    void Begin(int totalSteps, string? unitLabel = null);
    void Step(int completedSteps);
    void SetStatus(string text);
    void End();
}

public sealed class NodeProgressReporter : INodeProgressReporter
{
    public static readonly INodeProgressReporter Null = new NullReporter();

    private sealed class NullReporter : INodeProgressReporter
    {
        public void Begin(int totalSteps, string? unitLabel = null) { }
        public void Step(int completedSteps) { }
        public void SetStatus(string text) { }
        public void End() { }
    }

    private int _total;
    private int _completed;
    private string? _unitLabel;
    private string? _overrideStatus;
    /// <summary>
    /// UTC tick count at Begin, or 0 after End; Publish skips the ETA while it is 0.
    /// </summary>
    private long _startTicks;

    public void Begin(int totalSteps, string? unitLabel = null)
    {
        _total = totalSteps;
        _completed = 0;
        _unitLabel = unitLabel;
        _overrideStatus = null;
        // The start time is written and read through Interlocked so that a 64-bit value is never
        // seen half-written.
        System.Threading.Interlocked.Exchange(ref _startTicks, DateTime.UtcNow.Ticks);
        Publish();
    }

    public void Step(int completedSteps)
    {
        _completed = completedSteps;
        Publish();
    }

    public void SetStatus(string text)
    {
        _overrideStatus = text;
        Publish();
    }

    public void End()
    {
        SolverProgressState.SetNodeProgress(-1, -1, null);
        _total = 0;
        _completed = 0;
        _unitLabel = null;
        _overrideStatus = null;
        System.Threading.Interlocked.Exchange(ref _startTicks, 0);
    }

    private void Publish()
    {
        // Fraction and ETA use -1 for unknown. The ETA spreads the elapsed seconds evenly over the
        // completed steps and applies that rate to the remaining steps: 4 of 10 steps after 8 s
        // gives 2 s per step × 6 = 12 s.
        double fraction = _total > 0 ? (double)_completed / _total : -1;
        double eta = -1;
        if (_completed > 0 && _total > 0)
        {
            long started = System.Threading.Interlocked.Read(ref _startTicks);
            if (started > 0)
            {
                double elapsed = (DateTime.UtcNow.Ticks - started) / 1e7;
                eta = elapsed / _completed * (_total - _completed);
            }
        }
        // Text from SetStatus takes precedence over the count text, such as "4/10 tiles". With no
        // total and no override, the status is null.
        string? status = _overrideStatus ?? (_total > 0
            ? (_unitLabel == null ? $"{_completed}/{_total}" : $"{_completed}/{_total} {_unitLabel}")
            : null);
        SolverProgressState.SetNodeProgress(fraction, eta, status);
    }
}
