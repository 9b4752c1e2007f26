namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System.Threading;

/// <summary>
/// The cost the last solve paid: the triangle count of its caster union.
/// </summary>
public static class SsSolveCost {
    /// <summary>
    /// Above this many caster triangles a sun sample costs enough
    /// time that the load counts as heavy.
    /// </summary>
    public const long HeavyCasterFaces = 150_000;

    /// <summary>
    /// The triangles in the last completed solve's caster union, or 0
    /// before any solve has recorded one.
    /// </summary>
    public static long CasterFaces => Interlocked.Read(ref _casterFaces);

    /// <summary>
    /// Whether a figure is on record.
    /// </summary>
    public static bool Known => CasterFaces > 0;

    /// <summary>
    /// Whether the recorded load is at or past <see cref="HeavyCasterFaces"/>;
    /// an unknown load reads as heavy.
    /// </summary>
    public static bool IsHeavy {
        get {
            // Before any solve is recorded, callers get the heavy branch.
            return !Known || CasterFaces >= HeavyCasterFaces;
        }
    }

    /// <summary>
    /// Records the count a solve just used.
    /// </summary>
    public static void Record(long casterFaces) {
        // Interlocked keeps the 64-bit value whole between threads. Recording 0 or a negative
        // count reads as unknown, and therefore as heavy.
        Interlocked.Exchange(ref _casterFaces, casterFaces);
    }

    /// <summary>
    /// Forgets the count, back to unknown.
    /// </summary>
    public static void Reset() {
        Interlocked.Exchange(ref _casterFaces, 0);
    }

    /// <summary>
    /// Read and written only through Interlocked.
    /// </summary>
    private static long _casterFaces;
}
