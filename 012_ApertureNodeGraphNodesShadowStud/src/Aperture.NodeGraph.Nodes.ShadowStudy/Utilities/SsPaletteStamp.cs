using System.Threading;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Ticks on every shadow palette edit so caches keyed on the palette can rebuild.
/// Reads and writes go through Interlocked to stay coherent across threads.
/// </summary>
public static class SsPaletteStamp
{
    private static long _value;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic in 32-bit processes too. Only compare stamps
    /// for change.
    /// </summary>
    public static long Value => Interlocked.Read(ref _value);
    public static void Bump() => Interlocked.Increment(ref _value);
}
