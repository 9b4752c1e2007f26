using System.Text;
using System.Text.Json;

namespace Aperture.Bim;

/// <summary>How <see cref="BimSetupStore.Save"/> lands: over one of the user's own setups, as a copy under a free id, or under a new id.</summary>
public enum BimSetupSaveMode { SaveAsNew, UpdateExisting, CopyOfBase }

/// <summary>
/// A ruleset a user has named and saved for reuse across projects: JSON on disk, a named list of rules with a description.
/// </summary>
public sealed record BimSetup(string Id, string Name, string Description, IReadOnlyList<BimFilterRule> Rules, bool Shipped);

/// <summary>What the setup picker is offered: the ones on this machine, plus files that would not read, named so they can be said about.</summary>
public sealed record BimSetupListing(IReadOnlyList<BimSetup> Setups, IReadOnlyList<string> Unreadable);

/// <summary>
/// The store of saved setups: one JSON file per setup, named by its id, in one folder.
///
/// <para>The folder is a <c>bim-setups</c> subfolder of a presets root. There are two such roots, the shipped one and the user's own;
/// only the user's own folder is ever written to. The files are plain text, so an ill-formed one is deletable by hand.</para>
/// </summary>
public static class BimSetupStore
{
    /// <summary>The setups subfolder, under either presets root.</summary>
    public const string FolderName = "bim-setups";

    /// <summary>The setups folder of a presets root, or <c>null</c> when there is none.</summary>
    public static string FolderOf(string presetsRoot) =>
        string.IsNullOrWhiteSpace(presetsRoot) ? null : Path.Combine(presetsRoot, FolderName);

    /// <summary>
    /// The setups available here: the folder under BOTH roots, the shipped ones first and then the user's own, each sorted by name, a
    /// shipped setup the user has shadowed by id left out (they replaced it, so listing both would say the same thing twice), and an
    /// unreadable file left out of the setups and named in <see cref="BimSetupListing.Unreadable"/>.
    /// </summary>
    public static BimSetupListing List(string shippedRoot, string userRoot)
    {
        // One list collects unreadable file names from both folders, the user's first.
        var unreadable = new List<string>();
        var user = Scan(FolderOf(userRoot), false, unreadable);
        // A shipped setup is hidden when a user file has the same id, compared without regard to
        // case.
        var shipped = Scan(FolderOf(shippedRoot), true, unreadable)
            .Where(s => !user.Any(u => string.Equals(u.Id, s.Id, StringComparison.OrdinalIgnoreCase)));

        // Each group is sorted on its own, so every shipped setup still comes before every user
        // setup whatever the names.
        var setups = shipped.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .Concat(user.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)).ToList();
        return new(setups, unreadable);
    }

    /// <summary>One setup by id, the user's own before the shipped ones ("" or an unsafe id is simply not there, and so cannot escape the folder).</summary>
    public static BimSetup Load(string id, string shippedRoot, string userRoot)
    {
        // Checking the id before building a path keeps separators and dots out of the combined
        // file path.
        if (!IsValidId(id)) return null;
        // The user's copy is tried first, so a user setup that shadows a shipped one wins.
        return Read(PathFor(FolderOf(userRoot), id), false, out _) ?? Read(PathFor(FolderOf(shippedRoot), id), true, out _);
    }

    /// <summary>The id a setup called this would get: kebab-case ascii, so it is a safe file name on every platform and never depends on the label's language or case.</summary>
    public static string SlugOf(string name)
    {
        var sb = new StringBuilder();
        // Only ascii letters and digits survive. Any run of other characters, non-ascii letters
        // included, becomes one hyphen, and leading ones are skipped: "Façade Check #2" gives
        // "fa-ade-check-2".
        foreach (var ch in (name ?? "").Trim().ToLowerInvariant())
        {
            if (ch is (>= 'a' and <= 'z') or (>= '0' and <= '9')) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().Trim('-');
        // Capping at 56 leaves four of the 60 characters IsValidId allows for a copy suffix such
        // as "-2". A name with nothing usable becomes "setup".
        return (slug.Length <= 56 ? slug : slug[..56].TrimEnd('-')) is { Length: > 0 } ok ? ok : "setup";
    }

    /// <summary>An id that cannot escape the folder: the slug alphabet, nothing else.</summary>
    public static bool IsValidId(string id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 60 && id.All(ch => ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    /// <summary>
    /// A null folder gives a null path, which Read treats as not there.
    /// </summary>
    private static string PathFor(string folder, string id) => folder == null ? null : Path.Combine(folder, id + ".json");

    /// <summary>
    /// Every setup in one folder. An unreadable file is not a setup but it is not nothing either: it is returned as a name, so the user
    /// is told a file on disk would not read rather than watching it silently keep not being on their menu. A missing folder is none.
    /// </summary>
    private static List<BimSetup> Scan(string folder, bool shipped, List<string> unreadable)
    {
        var setups = new List<BimSetup>();
        if (folder == null || !Directory.Exists(folder)) return setups;

        string[] files;
        // A folder that cannot be listed yields no setups and reports no unreadable names.
        try { files = Directory.GetFiles(folder, "*.json"); }
        catch (Exception) { return setups; }

        foreach (var path in files)
        {
            // Only the file name is reported; the reason is not carried into the listing.
            var setup = Read(path, shipped, out var why);
            if (setup != null) setups.Add(setup);
            else unreadable.Add(Path.GetFileName(path));
        }
        return setups;
    }

    /// <summary>One file into a setup, or why not. The id is the file's own name, so there is one copy of it (the name) rather than one in the name and one in the body to drift apart.</summary>
    private static BimSetup Read(string path, bool shipped, out string why)
    {
        why = "";
        if (path == null || !File.Exists(path)) return null;

        var id = Path.GetFileNameWithoutExtension(path);
        // A file named outside the slug alphabet is reported as unreadable rather than loaded
        // under an id Load could never reach.
        if (!IsValidId(id)) { why = $"'{id}' is not a setup id."; return null; }

        string json;
        try { json = File.ReadAllText(path); }
        catch (Exception ex) { why = ex.Message; return null; }

        if (!BimFilterRulesJson.TryReadFile(json, out var rules, out var name, out var description, out why)) return null;

        // An empty stored name falls back to the id, so a listed setup always has a label.
        return new BimSetup(id, name.Length > 0 ? name : id, description, rules, shipped);
    }

    /// <summary>
    /// Save a ruleset under a name into the user's folder: over one of their own setups, as a copy under a free id, or as a new setup
    /// whose id must not be taken yet.
    /// </summary>
    public static BimSetupResult Save(string userRoot, string shippedRoot, string name, string description,
        IReadOnlyList<BimFilterRule> rules, BimSetupSaveMode mode, string id = null)
    {
        var folder = FolderOf(userRoot);
        if (folder == null) return BimSetupResult.Fail("No setups folder is available on this machine.", "");

        var label = (name ?? "").Trim();
        if (label.Length == 0) return BimSetupResult.Fail("A setup needs a name.", "");
        if (rules == null || rules.Count == 0) return BimSetupResult.Fail("There are no rules to save.", "");

        string target;
        switch (mode)
        {
            case BimSetupSaveMode.UpdateExisting:
                // Updating needs an existing file in the user's folder; a shipped setup cannot be
                // updated in place.
                if (!IsValidId(id) || !File.Exists(PathFor(folder, id)))
                    return BimSetupResult.Fail("Only one of your own setups can be updated.", id ?? "");
                target = id;
                break;
            case BimSetupSaveMode.CopyOfBase:
                // Copies and imports never overwrite: the slug gets a numeric suffix until it is
                // free in both folders.
                target = FreeId(SlugOf(label), folder, FolderOf(shippedRoot));
                break;
            default: // SaveAsNew
                target = SlugOf(label);
                // Checking the shipped folder too stops a new user setup from silently shadowing a
                // shipped one.
                if (Taken(target, folder, FolderOf(shippedRoot)))
                    return new(false, target, $"A setup called '{label}' already exists.", true);
                break;
        }

        var json = BimFilterRulesJson.ToFile(rules, label, description);
        // Round-trip it before it lands: a file that cannot be read back must never be written.
        if (!BimFilterRulesJson.TryReadFile(json, out _, out var whyBack)) return BimSetupResult.Fail(whyBack, target);

        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(PathFor(folder, target), json);
        }
        catch (Exception ex) { return BimSetupResult.Fail($"Could not save '{label}': {ex.Message}", target); }

        return new(true, target, $"Saved '{label}'.", false);
    }

    /// <summary>Rename: rewrite the name inside the file, under the same id, so any saved reference to it keeps resolving. Only the user's own setups.</summary>
    public static BimSetupResult Rename(string userRoot, string id, string newName)
    {
        var setup = IsValidId(id) ? Read(PathFor(FolderOf(userRoot), id), false, out _) : null;
        if (setup == null) return BimSetupResult.Fail("Only one of your own setups can be renamed.", id ?? "");

        // The id is passed unchanged, so a new name changes neither the slug nor the file.
        // UpdateExisting does not use the shipped root, hence null.
        var saved = Save(userRoot, null, newName, setup.Description, setup.Rules, BimSetupSaveMode.UpdateExisting, id);
        // Only reached on success, which needs a non-blank name, so newName is not null here.
        return saved.Ok ? saved with { Message = $"Renamed to '{newName.Trim()}'." } : saved;
    }

    public static BimSetupResult Delete(string userRoot, string id)
    {
        if (!IsValidId(id)) return BimSetupResult.Fail("That is not a setup id.", id ?? "");
        var path = PathFor(FolderOf(userRoot), id);
        if (path == null) return BimSetupResult.Fail("No setups folder is available on this machine.", id);

        // A file that is already gone still counts as deleted.
        try { if (File.Exists(path)) File.Delete(path); return new(true, id, "Deleted.", false); }
        catch (Exception ex) { return BimSetupResult.Fail($"Could not delete: {ex.Message}", id); }
    }

    /// <summary>
    /// A setup file that someone else wrote: it lands in the user's folder with its own name and description, under a free id, so an
    /// import can never overwrite a setup of their own. A file that will not read is refused rather than half-imported.
    /// </summary>
    public static BimSetupResult Import(string userRoot, string shippedRoot, string path)
    {
        string json;
        // A null path becomes "", which ReadAllText rejects with an exception that is reported as
        // a failed read.
        try { json = File.ReadAllText(path ?? ""); }
        catch (Exception ex) { return BimSetupResult.Fail($"Could not read that file: {ex.Message}", ""); }

        if (!BimFilterRulesJson.TryReadFile(json, out var rules, out var readName, out var description, out var why))
            return BimSetupResult.Fail(why, "");

        var name = readName.Length > 0 ? readName : Path.GetFileNameWithoutExtension(path) ?? "Imported setup";
        var saved = Save(userRoot, shippedRoot, name, description, rules, BimSetupSaveMode.CopyOfBase);
        // TryReadFile can succeed with a non-empty why; it is appended to the saved message as a
        // note.
        return saved.Ok && why.Length > 0 ? saved with { Message = $"{saved.Message} {why}" } : saved;
    }

    /// <summary>Export a setup to a file of the user's choosing. <c>null</c> path (no file was asked for) is a fail the caller shows, not a crash.</summary>
    public static BimSetupResult Export(BimSetup setup, string path)
    {
        if (setup == null) return BimSetupResult.Fail("Pick a setup to export.", "");
        if (string.IsNullOrWhiteSpace(path)) return BimSetupResult.Fail("No file was chosen.", setup.Id);
        try
        {
            File.WriteAllText(path, BimFilterRulesJson.ToFile(setup.Rules, setup.Name, setup.Description));
            return new(true, setup.Id, $"Exported to {path}.", false);
        }
        catch (Exception ex) { return BimSetupResult.Fail($"Could not export: {ex.Message}", setup.Id); }
    }

    private static bool Taken(string id, string userFolder, string shippedFolder) =>
        File.Exists(PathFor(userFolder, id)) || (shippedFolder != null && File.Exists(PathFor(shippedFolder, id)));

    /// <summary>
    /// If "check" is taken this gives "check-2", then "check-3", checking both folders each time.
    /// </summary>
    private static string FreeId(string slug, string userFolder, string shippedFolder)
    {
        if (!Taken(slug, userFolder, shippedFolder)) return slug;
        for (var i = 2; ; i++)
        {
            var candidate = $"{slug}-{i}";
            if (!Taken(candidate, userFolder, shippedFolder)) return candidate;
        }
    }
}
