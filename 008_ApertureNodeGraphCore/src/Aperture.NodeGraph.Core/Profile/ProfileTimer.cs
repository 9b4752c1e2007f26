using System;
using System.Diagnostics;

namespace Aperture.NodeGraph.Core.Profile;

/// <summary>
/// Lightweight RAII stopwatch. Disposing a timer that was started against a live
/// reporter records its elapsed milliseconds as a numeric metric; a timer started
/// against <c>null</c> — an uninstrumented run — is a complete no-op.
/// </summary>
public readonly struct ProfileTimer : IDisposable
{
    private readonly INodeProfileReporter? _reporter;
    private readonly string _name;
    private readonly long _startTicks;

    private ProfileTimer(INodeProfileReporter? reporter, string name)
    {
        _reporter = reporter;
        _name = name;
        _startTicks = reporter is null ? 0L : Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Starts a timer. Pass <c>null</c> to obtain a timer that does nothing, so a
    /// call site costs no <c>Stopwatch</c> reads when profiling is off.
    /// </summary>
    public static ProfileTimer Start(INodeProfileReporter? reporter, string name)
        => new(reporter, name);

    /// <summary>Stops the timer and records the elapsed milliseconds. No-op on a
    /// timer that was started against <c>null</c>.</summary>
    public void Dispose()
    {
        if (_reporter is null)
            return;
        double elapsedMs = (Stopwatch.GetTimestamp() - _startTicks) * 1000.0 / Stopwatch.Frequency;
        _reporter.Add(_name, elapsedMs);
    }
}
