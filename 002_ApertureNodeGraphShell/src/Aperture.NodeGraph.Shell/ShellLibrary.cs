using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aperture.Core;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// Filesystem-side API for the Shell library: recents (<c>%AppData%\\Aperture\\recent-shells.json</c>)
/// and creation of user shells (<c>%AppData%\\Aperture\\Shells\\&lt;name&gt;.shell\\</c>).
/// </summary>
public static class ShellLibrary {

    /// <summary>
    /// One entry of the recents list: display name and Shell directory.
    /// </summary>
    public record ShellEntry(string Name, string Dir);

    /// <summary>The empty graph content used for newly-created shells: a form root whose id ({0}) is the form's id.</summary>
    private const string MinimalGraphJson = """{"nodes":[{"id":"{0}","typeId":"core.form.root","displayName":"Form","parameters":{"Title":"{1}"}}],"edges":[]}""";

    /// <summary>
    /// The Aperture data directory inside <c>%AppData%</c> (per-user, machine-local).
    /// </summary>
    private static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Aperture");

    /// <summary>
    /// Per-user shells directory. Default parent for <see cref="CreateNew"/>.
    /// </summary>
    public static string UserShellsDir => Path.Combine(AppDataDir, "Shells");

    private static string RecentsPath =>
        Path.Combine(AppDataDir, "recent-shells.json");

    /// <summary>
    /// Read the recents list, with stale entries (missing on disk) filtered out.
    /// Returns an empty list if the file doesn't exist or can't be parsed.
    /// </summary>
    public static IReadOnlyList<ShellEntry> GetRecents() {
        try {
            if (!File.Exists(RecentsPath)) return Array.Empty<ShellEntry>();
            string json = File.ReadAllText(RecentsPath);
            var entries = JsonSerializer.Deserialize<List<ShellEntry>>(
                              json,
                              new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                          ?? new List<ShellEntry>();
            return entries.Where(e => Directory.Exists(e.Dir)).ToList();
        } catch {
            return Array.Empty<ShellEntry>();
        }
    }

    /// <summary>
    /// Move <paramref name="shellDir"/> to the front of the recents list, dedupe, cap at 10,
    /// and persist. Name is derived from the dir's basename without the .shell extension.
    /// Failures are logged via DiagLog rather than thrown.
    /// </summary>
    public static void PushRecent(string shellDir) {
        try {
            string name = Path.GetFileNameWithoutExtension(shellDir);
            var entries = GetRecents().ToList();
            entries.RemoveAll(e => string.Equals(e.Dir, shellDir, StringComparison.OrdinalIgnoreCase));
            entries.Insert(0, new ShellEntry(name, shellDir));
            if (entries.Count > 10) entries = entries.Take(10).ToList();

            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(RecentsPath, JsonSerializer.Serialize(entries));
        } catch (Exception ex) {
            DiagLog.Warn($"[{nameof(ShellLibrary)}] PushRecent failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Create a new shell on disk with the empty minimal graph. Returns the directory path
    /// (e.g. <c>%AppData%\\Aperture\\Shells\\MyShell.shell</c>). Only <c>graph.ngraph</c> is written;
    /// a numeric suffix is appended when the name is already taken.
    /// </summary>
    public static string CreateNew(string name, string? parentDir = null) {
        parentDir ??= UserShellsDir;
        Directory.CreateDirectory(parentDir);

        string safeName = SanitizeName(name);
        string candidate = Path.Combine(parentDir, safeName + ".shell");
        int n = 2;
        while (Directory.Exists(candidate))
            candidate = Path.Combine(parentDir, $"{safeName}-{n++}.shell");

        Directory.CreateDirectory(candidate);
        File.WriteAllText(Path.Combine(candidate, "graph.ngraph"), MinimalGraphJson
            .Replace("{0}", Guid.NewGuid().ToString()).Replace("{1}", JsonEncodedText.Encode(Path.GetFileNameWithoutExtension(candidate)).ToString()));
        DiagLog.Info($"[ShellLibrary] Created new shell: {candidate}");
        return candidate;
    }

    private static string SanitizeName(string name) {
        var invalid = Path.GetInvalidFileNameChars();
        string cleaned = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim();
        return string.IsNullOrEmpty(cleaned) ? "New Shell" : cleaned;
    }
}
