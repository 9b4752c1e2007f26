using System;
using System.Collections.Generic;
using System.Threading;
using Aperture.Core;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// HELD WHILE THE PICTURE IS BEING REPLACED (stop showing two pictures at once).
    /// The study draws TWICE per run — the honest estimate from the
    /// CPU pass (~2s), then the rays refining it (10s+, when the graphics card is
    /// there). Those two pictures differ, and a building visibly jumps shape between
    /// them. Withholding the preliminary estimate until the refinement lands is safe
    /// because the estimate says it is one: nobody is watching it build, and the
    /// refinement arrives within seconds when the card is present.
    ///
    /// <para>
    /// EVERY BUILD IT REPLACES. ShadowStudyNode and every solve it owns pass through
    /// this one object, so the picture it withholds is the same whichever tool built
    /// it — and the one guarantee of the two allocations is the same too: a receiver
    /// inside the GPU limits falls through to today's picture at once, one over them
    /// falls through only once the CPU has truly run it. The queue spans builds — a
    /// re-run is allowed to GATHER, and the picture waits. A tool that gathers per
    /// receiver only ever holds the one it is working on, so the guarantee costs less
    /// as the model gets smaller.
    /// </para>
    ///
    /// <para>
    /// SELF-RELEASING. The caller says what it is waiting FOR, not when it has
    /// finished: the node drops the holds a refinement was still owed by the time it
    /// knows none is coming. That split is the point — inverting it meant releasing
    /// on EVERY exit, including errors and cancels, which would have restored the
    /// double jump precisely when nothing had landed or the study had died.
    /// </para>
    ///
    /// <para>
    /// LIVENESS, not a timeout. A wall-clock limit was considered and rejected: there
    /// is no honest number for it — a card worth reaching is paying a working set to
    /// do it, so the slow path is legitimate and its length scales with the scene —
    /// and a miscalculated one would throw away a draw that was about to happen. So
    /// it watches for PROGRESS instead: a running solve's own stages are the
    /// heartbeat, and a timeout was restored only when nothing at all has happened
    /// for six seconds — which is how long the queued refinement takes to actually
    /// land. The week it would have been right is exactly when nothing else could:
    /// a minute of gathering will always look busy. What is left to fix then is not
    /// the hold but the tiny allocation, and that owes a reason of its own.
    /// </para>
    /// </summary>
    internal static class SsPreviewHold
    {
        /// <summary>Quiet this long with a hold still on → the draw is restored, and a
        /// warning names it.</summary>
        internal static TimeSpan QuietTimeout { get; set; } = TimeSpan.FromSeconds(6);
        /// <summary>
        /// The watchdog ticks once a second, so a release fires at the first poll after
        /// QuietTimeout has passed. With the 6s default that is between about 6 and 7 seconds of
        /// quiet.
        /// </summary>
        private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

        private static readonly object _gate = new();

        // Reason → wall-clock ticks of its last progress, FIFO by insertion. ORDINAL:
        // these are internal tags, not user text, and a culture-sensitive comparison
        // would hand a Turkish machine a queue the others do not have.
        private static readonly Dictionary<string, long> _holds
            = new(StringComparer.Ordinal);

        // Stage → number of solves currently inside it. Counted rather than flagged:
        // the word is not necessarily unique, and the watchdog must not mistake one
        // solve finishing for the whole graph going quiet.
        private static readonly Dictionary<string, int> _working
            = new(StringComparer.Ordinal);

        /// <summary>
        /// This sentinel is what the warning names when no stage has been entered since start-up or
        /// the last reset.
        /// </summary>
        private static string _lastStage = "(nothing yet)";

        // Starts when the FIRST hold lands and stops with the last release, so an idle
        // edit pays nothing. Held HELD is the exception, and holding means a solve is
        // running, which keeps it watching.
        private static Timer? _watchdog;
        /// <summary>
        /// The quiet clock restarts on the first hold and on every poll that finds work. It is only
        /// compared while something is held.
        /// </summary>
        private static long   _quietSinceTicks;

        // Serialises Changed so the listener sees the held states in the order they
        // actually happened, and only on a real transition.
        private static readonly object _changeGate = new();
        /// <summary>
        /// This is the last state handed to Changed. It starts false to match an empty hold.
        /// </summary>
        private static bool _announced;

        private static void _Announce()
        {
            lock (_changeGate)
            {
                // The state is re-read here rather than passed in. A hold released before its own
                // announcement runs can therefore produce no event at all, and the listener still
                // ends on the true state.
                bool now = IsHeld;
                if (now == _announced) return;
                _announced = now;
                // Invoked while _changeGate is held, so events arrive in order, and a slow
                // listener delays every other transition's announcement.
                Changed?.Invoke(now);
            }
        }

        /// <summary>Fired with the NEW held state, exactly on a transition — not once a
        /// second while it stays held. The graph uses that to redraw a panel that would
        /// otherwise never notice a tool finishing (commit 6b806a3ce).</summary>
        internal static event Action<bool>? Changed;

        internal static bool IsHeld { get { lock (_gate) return _holds.Count > 0; } }
        internal static bool IsWorking { get { lock (_gate) return _working.Count > 0; } }

        /// <summary>Turns the picture back on if the watchdog has been fed up with it.
        /// INJECTED rather than hard-wired: the node owns the definition of "a solve is
        /// running", and the hold owns the timing. Both tests override it
        /// (_GateIgnoresTheProbeFedIt, _WatchdogReleasesWhenNothingHasBeenDoing). Returns
        /// false until one is attaching — which makes the standalone, graph-less
        /// configuration exactly as it behaved before this change, so nothing that does
        /// not wire a node up changes.</summary>
        internal static Func<bool>? LivenessProbe { get; set; }

        /// <summary>Postpone drawing until <paramref name="reason"/> is satisfied
        /// (<see cref="Release"/>), or until the rest of the graph goes quiet.</summary>
        internal static void Hold(string reason)
        {
            bool first;
            lock (_gate)
            {
                // A duplicate reason is a no-op. It keeps its original timestamp and place in the
                // order and logs nothing.
                if (_holds.ContainsKey(reason)) return;
                first = _holds.Count == 0;
                _holds[reason] = DateTime.UtcNow.Ticks;
                // _StartWatchdog takes _gate again. Monitor locks are reentrant, so this nests
                // rather than deadlocks.
                if (first) _StartWatchdog();
            }
            // Logging and announcing happen outside _gate, so neither the log nor a Changed
            // listener runs while the hold is locked.
            DiagLog.Info($"[PreviewHold] hold {reason} — {Describe()}");
            if (first)
            {
                _Announce();
            }
        }

        internal static void Release(string reason) => _Drop(reason, $"released {reason}");

        /// <summary>Drops every hold at once, whatever it was waiting for;
        /// <paramref name="why"/> is what the log records.</summary>
        internal static void Satisfied(string why) => _Drop(null, why);

        private static void _Drop(string? reason, string why)
        {
            bool last;
            lock (_gate)
            {
                // With nothing held, both Release and Satisfied return silently without logging.
                if (_holds.Count == 0) return;
                if (reason == null) _holds.Clear();
                else if (!_holds.Remove(reason)) return;
                last = _holds.Count == 0;
                // Stopping inside _gate means a later Hold sees _watchdog as null and starts a
                // fresh timer.
                if (last) _StopWatchdog();
            }
            DiagLog.Info($"[PreviewHold] {why}" + (last
                ? " — picture restored" : " — still " + Describe()));
            if (last)
            {
                _Announce();
            }
        }

        /// <summary>What is still being waited for and what is working — the line the
        /// warning shows, and the whole of a hang report.</summary>
        internal static string Describe()
        {
            lock (_gate)
            {
                if (_holds.Count == 0) return "not held";
                var sb = new System.Text.StringBuilder("held by ");
                bool first = true;
                foreach (var r in _holds.Keys)
                {
                    if (!first) sb.Append(", ");
                    sb.Append(r); first = false;
                }
                // The working list is reported only while something is held.
                sb.Append(_working.Count > 0 ? " | working " : " | nothing working");
                first = true;
                foreach (var s in _working.Keys)
                {
                    if (!first) sb.Append(", ");
                    sb.Append(s); first = false;
                }
                return sb.ToString();
            }
        }

        // A counter for work that can STALL without erroring: a gathering ray loop that
        // stops completing pixels, a solve that raised nothing. Without this the hold
        // would sit in silence forever.
        /// <summary>A stage entered for its DURATION. The store-back scopes no longer
        /// need a follow-up call to close: the stage lives exactly as long as the using
        /// block. A leaked scope pins the hold forever — and the watchdog CANNOT rescue
        /// it, because a live build refreshes the timeout and the probe reports healthy
        /// while anything is held. It was an asymmetric trap: the cost of a leak was no
        /// picture, the benefit of none was at most half a second.</summary>
        internal static IDisposable Working(string stage)
        {
            lock (_gate)
            {
                // A stage seen for the first time reads as 0 here and becomes 1.
                _working.TryGetValue(stage, out int n);
                _working[stage] = n + 1;
                // _lastStage keeps the most recently entered stage even after its scope closes.
                // The warning names it as the last sign of progress.
                _lastStage = stage;
            }
            return new Scope(stage);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _stage; private bool _done;
            internal Scope(string stage) => _stage = stage;
            public void Dispose()
            {
                // _done makes a second Dispose a no-op, so one scope can never decrement a count
                // that belongs to another solve in the same stage.
                if (_done) return; _done = true;
                lock (_gate)
                {
                    // The stage can be gone if ResetForTests cleared it while the scope was open.
                    // There is then nothing to decrement.
                    if (!_working.TryGetValue(_stage, out int n)) return;
                    // The entry is removed at zero, so _working.Count counts only stages with a
                    // solve inside them.
                    if (n <= 1) _working.Remove(_stage); else _working[_stage] = n - 1;
                }
            }
        }

        private static void _StartWatchdog()
        {
            lock (_gate)
            {
                // The clock starts from the first hold, not from the last activity. A hold taken
                // after a long idle is therefore not released on the first poll.
                _quietSinceTicks = DateTime.UtcNow.Ticks;
                // The first tick comes one PollEvery after start, not immediately.
                _watchdog ??= new Timer(_ => _Poll(), null, PollEvery, PollEvery);
            }
        }

        private static void _StopWatchdog()
        {
            Timer? w; lock (_gate) { w = _watchdog; _watchdog = null; }
            // The timer is disposed without waiting. A callback already running still reaches
            // _Poll, which rechecks _holds under the lock.
            w?.Dispose();
        }

        // New here rather than in the draw path itself because a run is a long
        // sequence of OTHER graph runs — the measuring and verification solves re-run
        // this node and the study. The decision lives outside the node on purpose: a
        // study that threw before reaching its finish (a licence check, a cancel)
        // would have left the draw held, and a hold that only ends when the code
        // behaves is the hang.
        internal static void _Poll()
        {
            bool anyHeld, anyWorking; string last;
            // This takes a snapshot only; the state is checked again after the probe.
            lock (_gate) { anyHeld = _holds.Count > 0; anyWorking = _working.Count > 0; }
            if (!anyHeld) return;

            // Ask the probe OUTSIDE the lock: the one wired in (NodeGraph.HasWorkingToolNodes)
            // takes the graph's own lock, and nothing in this class holds both this way round.
            // The asymmetric trap Working documents — a leaked scope keeping the picture off
            // forever — needs BOTH blind spots (a stage never closed, and a stalled tool that
            // still completes its watched stages). Asking the GRAPH closes the second: whatever
            // solve is next writes its own stage the instant it opens, and the graph contains
            // the host that will do it — the window cannot be taken from under it. It cannot
            // close the first, and does not need to.
            if (!anyWorking)
            {
                // The probe is asked only when no stage is open. A missing probe counts as nothing
                // working.
                try { anyWorking = LivenessProbe?.Invoke() == true; }
                catch { anyWorking = false; }       // a broken probe must not cost a picture
            }

            lock (_gate)
            {
                if (_holds.Count == 0) return;       // released while we were asking
                // Any work, from a stage or from the probe, pushes the deadline back a full
                // QuietTimeout.
                if (anyWorking) { _quietSinceTicks = DateTime.UtcNow.Ticks; return; }
                // Ticks are 100 ns, so 6s is 60,000,000 ticks. Quiet since 6.5s ago fires; quiet
                // since 5.9s ago waits for a later poll.
                if (DateTime.UtcNow.Ticks - _quietSinceTicks <= QuietTimeout.Ticks) return;
                last = _lastStage;
            }
            // Logged at WARN, not INFO: an anomaly has to be LOUD or it will never be
            // noticed, the same reason a catch must never be silent. The one event the
            // adaptive solve recorder drains is a warning — Info stays in the process
            // log and never reaches the session artifact, and a firing this rare is
            // not a reason to open that artifact's scope.
            DiagLog.Warn($"[PreviewHold] nothing has worked toward the picture for " +
                $"{(int)QuietTimeout.TotalSeconds}s and it is still {Describe()} — last " +
                $"stage was '{last}'. Restoring draw; this is a dropped handoff, not a slow model.");
            // This drops every hold, not just the stale one. That stops the timer and announces
            // false.
            Satisfied("watchdog — no work in flight");
        }

        /// <summary>Back to an empty hold. The static state survives between tests.</summary>
        internal static void ResetForTests()
        {
            // The timer is stopped before the clear, so no new poll starts against the half-reset
            // state.
            _StopWatchdog();
            lock (_gate) { _holds.Clear(); _working.Clear(); _lastStage = "(nothing yet)";
                           _quietSinceTicks = DateTime.UtcNow.Ticks; }
            // Resetting _announced lets the next hold announce true again.
            lock (_changeGate) _announced = false;
        }

        internal static void _SetQuietSinceForTests(double secondsAgo)
        {
            // Backdating the quiet clock lets a test reach the timeout without waiting.
            lock (_gate) _quietSinceTicks = DateTime.UtcNow.AddSeconds(-secondsAgo).Ticks;
        }
    }
}
