namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Process-wide flag: true while <i>any</i> ShadowStudy shadow capture is running. Re-entrant:
/// nested captures depth-count, so the flag stays up until the outermost capture's last release.
/// </summary>
public static class SsCaptureScope
{
    private static int _depth;

    /// <summary>
    /// Volatile read, so a thread polling Active sees depth changes made on other threads.
    /// </summary>
    public static bool Active => System.Threading.Volatile.Read(ref _depth) > 0;

    /// <summary>Enter a capture for the duration of the returned handle (Dispose releases it once).</summary>
    public static IDisposable Enter() => new Handle();

    private sealed class Handle : IDisposable
    {
        private int _disposed;
        public Handle() { System.Threading.Interlocked.Increment(ref _depth); }
        public void Dispose()
        {
            // Exchange lets only the first Dispose decrement, even under concurrent calls, so one
            // handle never lowers the depth twice.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;
            System.Threading.Interlocked.Decrement(ref _depth);
        }
    }
}
