using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Keeps the collected meshes of an object by its id, valid only while the object's
/// serial is unchanged. Cleared whenever a document finishes opening.
/// </summary>
internal static class SsMeshCollectMemo
{
    private static readonly object _lock = new();
    private static readonly Dictionary<Guid, (uint Serial, List<Mesh> Meshes)> _memo = new();

    /// <summary>
    /// The static constructor runs on first use of the memo, so the clear-on-open handler is
    /// attached only from then on.
    /// </summary>
    static SsMeshCollectMemo()
        => RhinoDoc.EndOpenDocument += (_, _) => { lock (_lock) _memo.Clear(); };

    /// <summary>
    /// A hit needs the same id and the same serial. A stale entry is a miss but stays stored until
    /// Store overwrites it. The stored list itself is handed out.
    /// </summary>
    public static bool TryGet(Guid id, uint serial, out List<Mesh>? meshes)
    {
        lock (_lock)
            if (_memo.TryGetValue(id, out var entry) && entry.Serial == serial)
            {
                meshes = entry.Meshes;
                return true;
            }
        meshes = null;
        return false;
    }

    /// <summary>
    /// Overwrites any earlier entry for the id, whatever its serial.
    /// </summary>
    public static void Store(Guid id, uint serial, List<Mesh> meshes)
    {
        lock (_lock) _memo[id] = (serial, meshes);
    }
}
