using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Aperture.Core;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Runtime;

/// <summary>On-disk cache of <see cref="NodeComponentDescriptor"/> sets, keyed by the node DLL
/// path, valid while the file's <c>LastWriteTimeUtc</c> + <c>Length</c> both match. Lets startup
/// skip the per-assembly reflection walk for unchanged node DLLs. Per-user
/// (<c>AppData\Local\Aperture</c>).</summary>
internal static class NodeDescriptorCache
{
    /// <summary>Bumped when a <see cref="NodeComponentDescriptor"/> field is added, removed
    /// or renamed, so a stale cache from an older build is dropped instead of mis-deserialised.
    /// Value changes alone don't require a bump — those are caught by the freshness check.</summary>
    private const int SchemaVersion = 2;

    /// <summary>
    /// Per-user location, so each user keeps a separate cache.
    /// </summary>
    private static readonly string CacheDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Aperture");

    private static readonly string CachePath = Path.Combine(CacheDir, "node-descriptors.cache.json");

    /// <summary>
    /// With WhenWritingNull, a null Stamp is left out of the file entirely rather than written as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = false
    };

    public sealed class Entry
    {
        public long MtimeUtcTicks { get; set; }
        public long Size { get; set; }
        public List<NodeComponentDescriptor> Descriptors { get; set; } = new();
    }

    private sealed class FileSchema
    {
        /// <summary>Schema version this file was written with — see <see cref="SchemaVersion"/>.</summary>
        public int Version { get; set; }
        /// <summary>Provenance of the build that wrote this file.</summary>
        public Provenance.Stamp? Stamp { get; set; }
        public Dictionary<string, Entry> Entries { get; set; } = new();
    }

    public static Dictionary<string, Entry> Load()
    {
        // Every returned dictionary is keyed case-insensitively, so paths that differ only in case
        // share one entry.
        if (!File.Exists(CachePath)) return new(StringComparer.OrdinalIgnoreCase);
        try
        {
            FileSchema? root = JsonSerializer.Deserialize<FileSchema>(File.ReadAllText(CachePath), JsonOpts);
            // A file whose provenance is not accepted is dropped and re-scanned.
            if (root is null || !Provenance.AcceptDerived(root.Stamp, typeof(NodeDescriptorCache), SchemaVersion, "node descriptor"))
                return new(StringComparer.OrdinalIgnoreCase);
            // Re-wrapped because the deserialised dictionary does not carry the case-insensitive
            // comparer.
            return new Dictionary<string, Entry>(root.Entries, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Corrupt JSON or a read failure yields an empty cache, forcing a live reflection pass
            // for every DLL.
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Save(IDictionary<string, Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            var file = new FileSchema
            {
                Version = SchemaVersion,
                Stamp = Provenance.Current(typeof(NodeDescriptorCache), SchemaVersion),
                Entries = new Dictionary<string, Entry>(entries, StringComparer.OrdinalIgnoreCase)
            };
            string json = JsonSerializer.Serialize(file, JsonOpts);
            File.WriteAllText(CachePath, json);
        }
        catch
        {
            /* best-effort — a stale/absent cache only means one extra live reflection pass */
        }
    }

    /// <summary>True when the cached entry's <c>LastWriteTimeUtc</c> AND <c>Length</c> both
    /// match the file on disk right now.</summary>
    public static bool IsFresh(Entry entry, FileInfo file)
    {
        // Both values must match exactly; a change to either the UTC write time (in ticks) or the
        // byte length makes the entry stale.
        return entry.MtimeUtcTicks == file.LastWriteTimeUtc.Ticks && entry.Size == file.Length;
    }

    /// <summary>Build a fresh entry from live-compiled descriptors.</summary>
    public static Entry FromCompiled(FileInfo file, IEnumerable<NodeComponentDescriptor> descriptors)
    {
        return new()
        {
            MtimeUtcTicks = file.LastWriteTimeUtc.Ticks,
            Size = file.Length,
            Descriptors = descriptors.ToList()
        };
    }
}
