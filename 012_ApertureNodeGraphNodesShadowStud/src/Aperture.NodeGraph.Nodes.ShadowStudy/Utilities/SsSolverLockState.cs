namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System;
using System.IO;
using System.Text.Json;

/// <summary>
/// The Shadow Solver's shared switch, persisted per user in a small
/// JSON file. <see cref="TransientHold"/> also locks the solver without
/// touching the persisted state, and releasing it restores whatever the
/// user chose.
/// </summary>
public static class SsSolverLockState {
    /// <summary>
    /// The switch file in the per-user application data folder, unless
    /// redirected for tests.
    /// </summary>
    private static string FilePath {
        get {
            // A test override replaces the whole path, not just the folder.
            return _pathOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Aperture",
                FileName);
        }
    }

    /// <summary>
    /// Redirects the persisted switch (tests only), with the cache
    /// dropped so the next read reloads from the override's file.
    /// </summary>
    internal static void UseFileForTests(string path) {
        lock (_gate) {
            _pathOverride = path;
            // Without this, a value cached from the previous file would keep answering.
            _cached = null;
        }
    }

    private static bool Load() {
        try {
            string path = FilePath;
            // A file that was never written means unlocked.
            if (!File.Exists(path)) {
                return false;
            }

            Dto? dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(path));
            // JSON of null deserializes to no object and reads as unlocked.
            return dto?.Locked ?? false;
        } catch {
            // Unreadable switch = unlocked: the solver's default.
            return false;
        }
    }

    private static void Save(bool locked) {
        try {
            string path = FilePath;
            // This creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string json = JsonSerializer.Serialize(new Dto { Locked = locked });
            File.WriteAllText(path, json);
        } catch {
            // Unable to persist; the in-memory value still governs
            // for this session, so the lock and unlock still work.
        }
    }

    private static readonly object _gate = new();

    private const string FileName = "solver-lock.json";
    private static bool? _cached;

    /// <summary>
    /// A hold that is not the user's standing choice. It makes
    /// <see cref="IsLocked"/> true but never writes the persisted
    /// state, so releasing it restores the user's own choice.
    /// </summary>
    public static volatile bool TransientHold;

    private static string? _pathOverride;

    /// <summary>
    /// Whether the solver is locked: true while <see cref="TransientHold"/>
    /// is set, else the persisted switch (false before it was ever set).
    /// Setting it writes the persisted switch.
    /// </summary>
    public static bool IsLocked {
        get {
            // The hold is checked outside the gate and never cached, so clearing it falls straight
            // back to the user's choice.
            if (TransientHold) {
                return true;
            }

            bool loaded;
            lock (_gate) {
                // Disk is read at most once until set or redirected. A failed load caches false
                // too.
                loaded = _cached ?? Load();
                _cached ??= loaded;
                loaded = _cached.Value;
            }

            return loaded;
        }
        set {
            lock (_gate) {
                // The cache changes before the write, so a failed save still holds for this
                // session. Setting while the hold is on updates the stored choice, but IsLocked
                // stays true.
                _cached = value;
                Save(value);
            }
        }
    }

    private sealed class Dto {
        public bool Locked { get; set; }
    }
}
