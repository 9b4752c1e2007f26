namespace Aperture.Core;

/// <summary>
/// Bounded record of main-thread stalls, kept even when diagnostics are off.
///
/// Oldest first and pruned on insert rather than trimmed on read.
/// </summary>
public static class UiBlockLog
{
    /// <summary>A frame this short is not an event.</summary>
    public static double ThresholdMs { get; set; } = 100d;

    public sealed record UiBlock(string Label, double Ms, DateTime AtUtc);

    private const int MaxBlocks = 40;
    private static readonly object Lock = new();
    private static readonly List<UiBlock> Blocks = new();

    public static void Record(string label, double ms)
    {
        // A stall below the threshold is neither stored nor logged.
        if (ms < ThresholdMs) return;
        lock (Lock)
        {
            Blocks.Add(new UiBlock(label, ms, DateTime.UtcNow));
            // Each call adds at most one entry, so removing one holds the count at MaxBlocks (40)
            // and drops the oldest.
            if (Blocks.Count > MaxBlocks) Blocks.RemoveAt(0);
        }
        // Logging happens outside the lock, so other recorders are not held up by it.
        DiagLog.Info($"[UiBlock] {label} held the UI thread {ms:F0}ms");
    }

    public static IReadOnlyList<UiBlock> Recent()
    {
        // A copy is taken under the lock, so callers can enumerate it while other threads record.
        lock (Lock) return Blocks.ToList();
    }

    public static void Clear() { lock (Lock) Blocks.Clear(); }
}
