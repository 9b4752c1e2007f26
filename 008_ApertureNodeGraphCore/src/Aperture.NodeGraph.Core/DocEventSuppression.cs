using System.Threading;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Ambient scope that suppresses host document-event bookkeeping while an operation deliberately sweeps
/// host geometry. Host-neutral: each host keeps its own bookkeeping and hooks <see cref="ReleasedAfterDrops"/>
/// to invalidate its state exactly once when the scope closes. A no-op until something starts a scope, so the
/// normal node-solve path is untouched.
/// </summary>
public static class DocEventSuppression
{
    /// <summary>
    /// Fires when the final scope closes, but only when at least one event was actually dropped inside
    /// some scope since the last release. Subscribers use it to wake anything that was waiting on those events.
    /// </summary>
    public static event Action? ReleasedAfterDrops;

    // Ambient, not instance state: host event handlers have no reference to whoever opened the sweep.
    // Interlocked keeps nesting and the odd cross-thread host event from racing the counters.
    private static int _depth;
    private static int _dropped;

    /// <summary>
    /// True while any suppression scope is open. Host event handlers test this first and return before doing any
    /// work at all - the event is discarded, not deferred.
    /// </summary>
    public static bool IsActive => Volatile.Read(ref _depth) > 0;

    /// <summary>
    /// Called by a host where it drops an event, so the release at scope end knows something was discarded.
    /// </summary>
    public static void NoteDropped() => Interlocked.Increment(ref _dropped);

    /// <summary>Open a scope. Safe to nest; the scope closes at the outermost <see cref="IDisposable.Dispose"/>.</summary>
    public static IDisposable Enter()
    {
        Interlocked.Increment(ref _depth);
        return new Scope();
    }

    /// <summary>
    /// A scope that releases exactly once even if disposed twice. <c>Interlocked.Exchange</c> is the guard, so
    /// double-disposing an inner scope cannot drive the nesting count below zero.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            if (Interlocked.Decrement(ref _depth) > 0)
                return;

            // Releases only when the sweep actually dropped something.
            if (Interlocked.Exchange(ref _dropped, 0) == 0)
                return;

            try { ReleasedAfterDrops?.Invoke(); }
            catch { /* a subscriber must never throw out of a dispose */ }
        }
    }
}
