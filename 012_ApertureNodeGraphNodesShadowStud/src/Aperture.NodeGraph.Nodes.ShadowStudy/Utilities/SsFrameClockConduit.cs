using Aperture.Core;
using Aperture.NodeGraph.Core;
using Rhino;
using Rhino.Display;
using System;
using System.Diagnostics;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// One window of the display-refresh clock: the interval between consecutive draws of the
/// active viewport while a display state was current.
/// </summary>
internal readonly record struct SsFrameWindow(
    string State,
    long Frames,
    double MeanMs,
    double MinMs,
    double MaxMs)
{
    public string Report()

        // No inter-draw samples at all — say so rather than printing a meaningless rate.
        => Frames == 0 ? $"{State}: no frames"
        : $"{State} {MeanMs:F1}ms/frame mean, min {MinMs:F1}, max {MaxMs:F1}, n={Frames}";
}

/// <summary>
/// Implementation detail; use <see cref="SsFrameClockConduit.Instance"/>.
/// </summary>
/// <devdoc>
/// <para><b>Time between two draw starts of the active viewport, kept only between 0.5 ms and
/// 500 ms.</b> Longer gaps are idle time between draws, not time a draw took; shorter ones are a
/// nested second pass.</para>
/// <para>The reported statistic is <b>milliseconds per frame</b>.</para>
/// <para><b>One instance, state switched</b> rather than separate conduits per state.
/// <c>LastWindow</c> is the previous state's tally, e.g. for logging on rotation.</para>
/// </devdoc>
internal sealed class SsFrameClockConduit : DisplayConduit
{
    public static readonly SsFrameClockConduit Instance = new();

    // A previous load can survive in a collectible context. See SsConduitGeneration.
    private static readonly object _generation = SsConduitGeneration.Claim(nameof(SsFrameClockConduit));

    /// <summary>
    /// Inter-draw intervals at or above this are idle time, not draw time.
    /// </summary>
    private const double MaxSampleMs = 500.0;

    /// <summary>
    /// Gaps at or below this would be a second draw pass inside the same event, which would drag
    /// the mean down for a reason unrelated to the preview.
    /// </summary>
    private const double MinSampleMs = 0.5;

    private static readonly object _lock = new();
    private static readonly Stopwatch _sinceLastDraw = new();
    private static string _state = "lit";
    private static long _frames;
    private static double _sumMs;
    private static double _minMs;
    private static double _maxMs;

    /// <summary>The most recently closed window (the previous state), or <c>null</c> until the
    /// first switch.</summary>
    public static SsFrameWindow? LastWindow { get; private set; }

    static SsFrameClockConduit()
    {
        NodeConduitRegistry.RegisterTeardown(Reset);
        var alc = AssemblyLoadContext.GetLoadContext(typeof(SsFrameClockConduit).Assembly);
        if (alc is not null)
            alc.Unloading += _ =>
            {
                try { Instance.Enabled = false; } catch { /* engine already torn down */ }
            };
    }

    /// <summary>
    /// Enable drawing only. Idempotent.
    /// </summary>
    public static void Ensure()
    {
        if (!Instance.Enabled) Instance.Enabled = true;
    }

    /// <summary>
    /// Close the current window, start a new one for <paramref name="nextState"/>, and return the
    /// closed window.
    /// </summary>
    public static SsFrameWindow Rotate(string nextState)
    {
        SsFrameWindow prev;
        lock (_lock)
        {
            prev = Snapshot();
            _state = nextState;
            _frames = 0;
            _sumMs = 0;
            _minMs = 0;
            _maxMs = 0;
            _sinceLastDraw.Reset();
        }
        LastWindow = prev;
        return prev;
    }

    /// <summary>
    /// The current window's numbers (copied out under the lock).
    /// </summary>
    public static SsFrameWindow Current
    {
        get { lock (_lock) return Snapshot(); }
    }

    /// <summary>One-line summary: the live window first, then the closed one if there is one.</summary>
    public static string Report()
    {
        var cur = Current;
        var prev = LastWindow;
        return prev is null ? $"frame-clock: {cur.Report()}" : $"frame-clock: {cur.Report()} | was {prev.Value.Report()}";
    }

    private static SsFrameWindow Snapshot()
        => new(_state, _frames, _frames > 0 ? _sumMs / _frames : 0.0, _minMs, _maxMs);

    private static void Reset()
    {
        lock (_lock)
        {
            _frames = 0;
            _sumMs = 0;
            _minMs = 0;
            _maxMs = 0;
            _sinceLastDraw.Reset();
        }
        LastWindow = null;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (!SsConduitGeneration.IsCurrent(nameof(SsFrameClockConduit), _generation))
        {
            Enabled = false;
            return;
        }

        // Only the active viewport counts: with the conduit attached to every viewport, each one's
        // draw would otherwise add its own interval.
        try
        {
            RhinoViewport? active = RhinoDoc.ActiveDoc?.Views?.ActiveView?.ActiveViewport;
            if (active is null || active.Id != e.Viewport.Id) return;
        }
        catch { return; }

        lock (_lock)
        {
            if (_sinceLastDraw.IsRunning)
            {
                double ms = _sinceLastDraw.Elapsed.TotalMilliseconds;
                if (ms > MinSampleMs && ms < MaxSampleMs)
                {
                    _frames++;
                    _sumMs += ms;
                    _minMs = _minMs <= 0 ? ms : Math.Min(_minMs, ms);
                    if (ms > _maxMs) _maxMs = ms;
                }
            }
            _sinceLastDraw.Restart();
        }
    }
}
