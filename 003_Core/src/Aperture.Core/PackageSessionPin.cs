using System.Collections.Generic;
using System.IO;

namespace Aperture.Core;

/// <summary>
/// Hold the running package version's files open for the whole Rhino session,
/// so <see cref="PackageVersionCleanup"/> cannot delete the version folder
/// while this session still uses it.
///
/// The streams are never disposed deliberately — a closed handle is no pin, and
/// <see cref="Release"/> exists only for tests. The OS drops them at process
/// exit.
/// </summary>
public static class PackageSessionPin
{
    static readonly object Gate = new();
    static List<FileStream>? _held;

    /// <summary>Files with a live hold — 0 until <see cref="Pin"/> runs.</summary>
    public static int Count { get { lock (Gate) return _held?.Count ?? 0; } }

    /// <summary>
    /// Open the running package version's files for the session. Idempotent — a
    /// second call with the first hold still standing opens nothing. Returns
    /// the number of files held, 0 when the layout cannot be resolved or on
    /// failure. Never throws; a hold that cannot open is simply skipped.
    /// </summary>
    public static int Pin(string assemblyDir)
    {
        try
        {
            if (!PackageVersionCleanup.TryResolveLayout(assemblyDir, out var layout) || layout == null)
                return 0;

            lock (Gate)
            {
                if (_held != null) return _held.Count;
                var held = new List<FileStream>();
                foreach (var file in Directory.EnumerateFiles(
                    layout.RunningVersionDir, "*", SearchOption.AllDirectories))
                {
                    try { held.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1)); }
                    catch { /* this file vanished or cannot open — skip its hold */ }
                }
                _held = held;
                return held.Count;
            }
        }
        catch { return 0; }
    }

    /// <summary>Drop every hold. Tests only — production never releases.</summary>
    public static void Release()
    {
        lock (Gate)
        {
            if (_held == null) return;
            foreach (var s in _held) { try { s.Dispose(); } catch { } }
            _held = null;
        }
    }
}
