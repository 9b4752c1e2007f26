using System.Text.Json;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.History;

/// <summary>
/// Manages version history for a graph's associated .ngraph file.
/// Pure .NET — no external dependencies.
/// History lives in {graph-dir}/.history/ sitting alongside the .ngraph file.
///
/// Layout:
///   {graph-dir}/.history/
///     commits/{id}/graph.ngraph + meta.json + nodes.json + .complete
///     refs/heads/main          → tip commit id for 'main'
///     refs/heads/{branch}      → tip for any other branch
///     HEAD                     → "ref: heads/{branch}"  (symbolic)
/// </summary>
public sealed class GraphHistory
{
    private readonly string _historyDir;
    private readonly string _commitsDir;
    private readonly string _headFile;
    private readonly string _refsHeadsDir;

    private GraphHistory(string historyDir)
    {
        _historyDir   = historyDir;
        _commitsDir   = Path.Combine(historyDir, "commits");
        _headFile     = Path.Combine(historyDir, "HEAD");
        _refsHeadsDir = Path.Combine(historyDir, "refs", "heads");
    }

    public static GraphHistory ForGraphDir(string graphDir)
    {
        var h = new GraphHistory(Path.Combine(graphDir, ".history"));
        // Migrate legacy HEAD (raw commit id) to refs/heads/main on first access.
        if (h.Exists) h.MigrateLegacyHeadIfNeeded();
        return h;
    }

    public string  HistoryDir => _historyDir;
    /// <summary>
    /// A .history/ directory without a HEAD file counts as no history.
    /// </summary>
    public bool    Exists     => Directory.Exists(_historyDir) && File.Exists(_headFile);

    /// <summary>Returns the active branch name ("main" when HEAD is missing or not symbolic).</summary>
    public string CurrentBranch
    {
        get
        {
            if (!File.Exists(_headFile)) return "main";
            var content = File.ReadAllText(_headFile).Trim();
            // Any other HEAD content, including a raw commit id, is reported as "main".
            if (content.StartsWith("ref: heads/", StringComparison.Ordinal))
                return content["ref: heads/".Length..];
            // HEAD holds a raw commit id — legacy; treat as main branch.
            return "main";
        }
    }

    /// <summary>Returns the tip commit id for <paramref name="branch"/>, or null if no file exists.</summary>
    public string? BranchHead(string branch)
    {
        var refPath = BranchRefPath(branch);
        if (!File.Exists(refPath)) return null;
        var id = File.ReadAllText(refPath).Trim();
        // An empty or whitespace-only ref file is treated the same as a missing branch tip.
        return string.IsNullOrEmpty(id) ? null : id;
    }

    /// <summary>Lists all branch names by enumerating refs/heads/.</summary>
    public IReadOnlyList<string> ListBranches()
    {
        if (!Directory.Exists(_refsHeadsDir)) return Array.Empty<string>();
        // Every file in refs/heads/ is returned as a branch name, sorted with the default string
        // comparer.
        return Directory.GetFiles(_refsHeadsDir)
            .Select(Path.GetFileName)
            .Where(n => n != null)
            .Select(n => n!)
            .OrderBy(n => n)
            .ToList();
    }

    /// <summary>Creates a new named branch pointing at an existing commit. Does not switch to it.</summary>
    public void CreateBranch(string name, string fromCommitId)
    {
        ValidateBranchName(name);
        var refPath = BranchRefPath(name);
        if (File.Exists(refPath))
            throw new InvalidOperationException($"Branch '{name}' already exists.");
        Directory.CreateDirectory(_refsHeadsDir);
        // The commit id is stored as given and is not checked against commits/.
        AtomicWrite(refPath, fromCommitId);
    }

    /// <summary>Switches the HEAD to point at <paramref name="branch"/> (symbolic).</summary>
    public void SwitchBranch(string branch)
    {
        if (!File.Exists(BranchRefPath(branch)))
            throw new InvalidOperationException($"Branch '{branch}' does not exist.");
        AtomicWrite(_headFile, $"ref: heads/{branch}");
    }

    /// <summary>Updates the tip commit of the given branch without committing new data.</summary>
    public void SetBranchHead(string branch, string commitId)
    {
        var refPath = BranchRefPath(branch);
        if (!File.Exists(refPath))
            throw new InvalidOperationException($"Branch '{branch}' does not exist.");
        AtomicWrite(refPath, commitId);
    }

    /// <summary>Deletes a branch; throws if it's the currently active branch.</summary>
    public void DeleteBranch(string name)
    {
        // Deleting a branch that does not exist is a silent no-op. Commits reachable only from a
        // deleted branch stay on disk.
        if (name == CurrentBranch)
            throw new InvalidOperationException($"Cannot delete the currently active branch '{name}'.");
        var refPath = BranchRefPath(name);
        if (File.Exists(refPath)) File.Delete(refPath);
    }

    /// <summary>Renames a branch. If it is the active branch, HEAD is updated too.</summary>
    public string RenameBranch(string oldName, string newName)
    {
        ValidateBranchName(newName);
        var oldRef = BranchRefPath(oldName);
        var newRef = BranchRefPath(newName);
        if (!File.Exists(oldRef))
            throw new InvalidOperationException($"Branch '{oldName}' does not exist.");
        if (File.Exists(newRef))
            throw new InvalidOperationException($"Branch '{newName}' already exists.");
        // Between this move and the HEAD rewrite below, Head resolves to null for the active
        // branch because its old ref file is gone.
        File.Move(oldRef, newRef);
        // CurrentBranch reads only HEAD, so it still reports oldName after the ref file has moved.
        if (CurrentBranch == oldName)
            AtomicWrite(_headFile, $"ref: heads/{newName}");
        return newName;
    }

    /// <summary>Returns the id of the current tip commit on the active branch, or null if empty.</summary>
    public string? Head
    {
        get
        {
            if (!File.Exists(_headFile)) return null;
            var content = File.ReadAllText(_headFile).Trim();
            if (string.IsNullOrEmpty(content)) return null;

            // Symbolic ref: "ref: heads/{branch}"
            if (content.StartsWith("ref: heads/", StringComparison.Ordinal))
            {
                var branch = content["ref: heads/".Length..];
                // A symbolic HEAD whose branch ref is missing or empty yields null, just as an
                // empty history does.
                return BranchHead(branch);
            }

            // Raw commit id (legacy fallback — should not occur after migration).
            return content;
        }
    }

    /// <summary>
    /// Wipes the entire .history/ directory.
    /// </summary>
    public void Clear()
    {
        // This removes refs, HEAD, hidden.json and the recovery pointer together with all commits.
        if (Directory.Exists(_historyDir))
            Directory.Delete(_historyDir, recursive: true);
    }

    /// <summary>
    /// Recovery walk: start from HEAD and follow parent links until a complete commit is found,
    /// then make it the new tip on the current branch. Returns the recovered commit's id,
    /// or null if none is found.
    /// </summary>
    public string? Recover()
    {
        // This walks the ParentId links of incomplete commits through their meta.json, which Get
        // would refuse to read. If meta.json is missing or unreadable, the walk stops and returns
        // null.
        var current = Head;
        while (current != null)
        {
            if (IsComplete(current))
            {
                // Refresh the active branch tip to the recovered commit.
                var branch = CurrentBranch;
                Directory.CreateDirectory(_refsHeadsDir);
                AtomicWrite(BranchRefPath(branch), current);
                // HEAD is rewritten as well, so a legacy raw-id HEAD becomes a symbolic ref to the
                // branch that CurrentBranch resolved (main in that case).
                AtomicWrite(_headFile, $"ref: heads/{branch}");
                return current;
            }
            var metaPath = GetMetaPath(current);
            if (!File.Exists(metaPath)) break;
            try
            {
                current = JsonSerializer.Deserialize<GraphCommit>(File.ReadAllText(metaPath), GraphDefinition.JsonOpts)
                            ?.ParentId;
            }
            catch { break; }
        }
        return null;
    }

    // ─── legacy migration ────────────────────────────────────────────

    /// <summary>
    /// Detects the pre-branch layout where HEAD file holds a raw commit id.
    /// Migrates it to refs/heads/main and rewrites HEAD as a symbolic ref.
    /// Idempotent — a no-op once the HEAD file starts with "ref: heads/".
    /// </summary>
    private void MigrateLegacyHeadIfNeeded()
    {
        if (!File.Exists(_headFile)) return;
        var content = File.ReadAllText(_headFile).Trim();
        if (string.IsNullOrEmpty(content)) return;
        if (content.StartsWith("ref: heads/", StringComparison.Ordinal)) return;

        // Legacy content is a commit id directly.
        Directory.CreateDirectory(_refsHeadsDir);
        AtomicWrite(BranchRefPath("main"), content);
        AtomicWrite(_headFile, "ref: heads/main");
    }

    // ─── core operations ─────────────────────────────────────────────

    /// <summary>
    /// Commits the current graph state on the active branch (CurrentBranch) as a child of that
    /// branch's tip. If the content is identical to the tip's graph.ngraph, the existing
    /// commit is returned without writing (no-op dedup).
    ///
    /// Pass <paramref name="force"/> = true to bypass the no-op dedup, creating a fresh commit
    /// even though the graph blob is unchanged.
    /// We bypass dedup by mixing a timestamp-derived salt into the commit id; two
    /// successive forced commits in the same tick can theoretically collide.
    /// </summary>
    public GraphCommit Commit(GraphDefinition graph, string message, string scope,
                              string author, bool force = false,
                              NodeManifest? manifest = null)
    {
        if (graph == null) throw new ArgumentNullException(nameof(graph));
        message ??= "";
        scope   ??= "save";
        author  ??= "system";

        var branch = CurrentBranch;
        var json    = graph.ToJson();
        var oldHead = Head;  // tip of active branch (may be null for root commit)

        if (!force && oldHead != null)
        {
            var headGraphPath = Path.Combine(_commitsDir, oldHead, "graph.ngraph");
            // Dedup is an exact string comparison against the tip's stored JSON. It returns the
            // tip without touching refs or HEAD. If the tip cannot be read through Get, the method
            // falls through and writes a new commit.
            if (File.Exists(headGraphPath) && File.ReadAllText(headGraphPath) == json)
            {
                var existing = Get(oldHead);
                if (existing != null) return existing;
            }
        }

        // Salt only forced commits so the dedup path is unaffected.
        var salt = force ? DateTime.UtcNow.Ticks.ToString() : null;
        // The parent id and the branch name are part of the id input. The same graph committed on
        // another branch, or on top of another tip, therefore lands in a different commit
        // directory.
        var id   = GraphCommit.ComputeId(json, oldHead, branch, salt);

        Directory.CreateDirectory(_commitsDir);
        var commitDir = Path.Combine(_commitsDir, id);
        Directory.CreateDirectory(commitDir);

        // A root commit (no tip on the branch) stores null ParentIds, which ends every parent
        // walk.
        var parentIds = oldHead != null ? new[] { oldHead } : null;
        var meta = new GraphCommit(id, parentIds, DateTime.UtcNow, author, scope, message, branch);

        AtomicWrite(Path.Combine(commitDir, "graph.ngraph"), json);
        AtomicWrite(Path.Combine(commitDir, "meta.json"), JsonSerializer.Serialize(meta, GraphDefinition.JsonOpts));
        if (manifest is not null)
            AtomicWrite(
                Path.Combine(commitDir, "nodes.json"),
                JsonSerializer.Serialize(manifest, GraphDefinition.JsonOpts));
        // .complete is written last — its presence is the atomic-completion marker.
        File.WriteAllText(Path.Combine(commitDir, ".complete"), "");

        // Update the branch ref and ensure HEAD is symbolic pointing to this branch.
        Directory.CreateDirectory(_refsHeadsDir);
        // The branch ref moves only after .complete exists, so a commit cut off mid-write is never
        // reachable from its own branch ref. It stays orphaned under commits/ and the ref keeps
        // the previous tip.
        AtomicWrite(BranchRefPath(branch), id);
        AtomicWrite(_headFile, $"ref: heads/{branch}");

        return meta;
    }

    /// <summary>
    /// Edit-commit primitive used by node-level mutations. Like a forced <see cref="Commit"/>,
    /// except it first writes a recovery pointer to the old HEAD and hides the old commit.
    /// Use <see cref="GetRecoveryCommit"/> to retrieve the pre-edit state.
    /// </summary>
    public GraphCommit OverwriteHead(GraphDefinition graph, string message,
                                     string scope = "edit", string author = "user",
                                     NodeManifest? manifest = null)
    {
        var oldHead = Head;
        if (oldHead != null)
        {
            // There is only one recovery slot, so each call replaces the previous pointer. The old
            // commit is not removed. It is hidden, and it still becomes the ParentId of the new
            // commit because Head is unchanged until Commit runs.
            File.WriteAllText(Path.Combine(_historyDir, ".recovery"), oldHead);
            HideCommit(oldHead);
        }

        // The commit is forced so an edit that leaves the graph unchanged still gets a fresh
        // commit instead of returning the now-hidden tip.
        return Commit(graph, message, scope, author, force: true, manifest: manifest);
    }

    /// <summary>Read the node manifest (if any) captured with the given commit's graph snapshot.</summary>
    public NodeManifest? GetManifest(string commitId)
    {
        var p = Path.Combine(_commitsDir, commitId, "nodes.json");
        if (!File.Exists(p)) return null;
        try { return JsonSerializer.Deserialize<NodeManifest>(File.ReadAllText(p), GraphDefinition.JsonOpts); }
        catch { return null; }
    }

    /// <summary>The pre-edit commit stashed by the last <see cref="OverwriteHead"/>. Returns null if absent.</summary>
    public GraphCommit? GetRecoveryCommit()
    {
        var p = Path.Combine(_historyDir, ".recovery");
        if (!File.Exists(p)) return null;
        var id = File.ReadAllText(p).Trim();
        return string.IsNullOrEmpty(id) ? null : Get(id);
    }

    /// <summary>Delete the recovery pointer.</summary>
    public void ClearRecovery()
    {
        var p = Path.Combine(_historyDir, ".recovery");
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>
    /// Read commit metadata by id. Returns null if the commit is missing OR not yet completed
    /// (i.e. the writer process was killed mid-write). Use <see cref="Recover"/> to skip past
    /// exactly those dangling commits when HEAD itself is incomplete.
    /// </summary>
    public GraphCommit? Get(string commitId)
    {
        if (string.IsNullOrEmpty(commitId))     return null;
        // Get refuses incomplete commits, so List and ListBranch stop at the first incomplete or
        // unreadable commit.
        if (!IsComplete(commitId))                return null;

        var metaPath = GetMetaPath(commitId);
        if (!File.Exists(metaPath)) return null;

        try { return JsonSerializer.Deserialize<GraphCommit>(File.ReadAllText(metaPath), GraphDefinition.JsonOpts); }
        catch { return null; }
    }

    /// <summary>Return the stored graph for a commit, or null if not found or incomplete.</summary>
    public GraphDefinition? GetDefinition(string commitId)
    {
        if (string.IsNullOrEmpty(commitId))     return null;
        if (!IsComplete(commitId))                return null;

        var graphPath = Path.Combine(_commitsDir, commitId, "graph.ngraph");
        if (!File.Exists(graphPath)) return null;

        try { return GraphDefinition.FromJson(File.ReadAllText(graphPath)); }
        catch { return null; }
    }

    /// <summary>
    /// Rewrite the stored commit's meta.json with a new Message (and nothing else changed).
    /// meta.json is intentionally mutable here — Message was excluded from the id computation,
    /// so this rename doesn't break the parent-link chain. Other fields (Id, ParentId info,
    /// Timestamp, Author, Scope) must not be touched.
    /// </summary>
    public void RenameCommit(string commitId, string newMessage)
    {
        var metaPath = GetMetaPath(commitId);
        if (!File.Exists(metaPath)) throw new InvalidOperationException($"Commit '{commitId}' not found.");

        // meta.json can exist while Get still returns null, for example when the commit is
        // incomplete or the JSON does not parse.
        var existing = Get(commitId) ?? throw new InvalidOperationException($"Commit '{commitId}' could not be read.");
        var updated = new GraphCommit(
            existing.Id,
            existing.ParentIds,
            existing.Timestamp,
            existing.Author,
            existing.Scope,
            newMessage,
            existing.BranchName);

        AtomicWrite(metaPath, JsonSerializer.Serialize(updated, GraphDefinition.JsonOpts));
    }

    private bool IsComplete(string commitId)
    {
        var dir = Path.Combine(_commitsDir, commitId);
        // Either the .complete marker or the implicit-by-presence form (pre-marker commits).
        if (File.Exists(Path.Combine(dir, ".complete"))) return true;
        // A commit also counts as complete when graph.ngraph and meta.json both exist. Commit
        // writes those two files before .complete, so a commit cut off after meta.json still
        // passes this check.
        return File.Exists(Path.Combine(dir, "graph.ngraph"))
            && File.Exists(Path.Combine(dir, "meta.json"));
    }

    private string GetMetaPath(string commitId) =>
        Path.Combine(_commitsDir, commitId, "meta.json");

    private string BranchRefPath(string branch) =>
        Path.Combine(_refsHeadsDir, branch);

    private static void ValidateBranchName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Branch name cannot be empty.");
        var invalid = Path.GetInvalidFileNameChars();
        // Characters the platform forbids in file names (including '/') are rejected, so each
        // branch maps to exactly one file directly under refs/heads/.
        if (name.Any(c => Array.IndexOf(invalid, c) >= 0))
            throw new ArgumentException($"Branch name '{name}' contains invalid characters.");
    }

    // hidden.json path
    private string HiddenFile => Path.Combine(_historyDir, "hidden.json");

    /// <summary>Mark a commit hidden.</summary>
    public void HideCommit(string commitId)
    {
        var hidden = HiddenCommits();
        // HashSet makes hiding an already hidden id leave the file content unchanged.
        hidden.Add(commitId);
        // The directory is created so hiding works even before the first commit.
        Directory.CreateDirectory(_historyDir);
        AtomicWrite(HiddenFile, JsonSerializer.Serialize(hidden.ToArray()));
    }

    /// <summary>Unhide a previously hidden commit.</summary>
    public void UnhideCommit(string commitId)
    {
        var hidden = HiddenCommits();
        if (hidden.Remove(commitId))
            AtomicWrite(HiddenFile, JsonSerializer.Serialize(hidden.ToArray()));
    }

    /// <summary>Returns the set of hidden commit IDs.</summary>
    public HashSet<string> HiddenCommits()
    {
        if (!File.Exists(HiddenFile)) return new HashSet<string>(StringComparer.Ordinal);
        // A corrupt or non-array hidden.json reads as empty. The next HideCommit then rewrites the
        // file with only the newly hidden id.
        try { return new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(HiddenFile)) ?? Array.Empty<string>(), StringComparer.Ordinal); }
        catch { return new HashSet<string>(StringComparer.Ordinal); }
    }

    // ─── atomic write helper ─────────────────────────────────────────

    private static void AtomicWrite(string path, string content)
    {
        // Every write goes to a sibling ".tmp" file and is then moved over the target, so a reader
        // sees either the old content or the new content and never a partial file. Replacing an
        // existing target relies on the overwrite flag.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }

    // ─── query ───────────────────────────────────────────────────────

    /// <summary>
    /// Return commit history from HEAD back to root (or up to <paramref name="limit"/> entries).
    /// Does not walk side-branch parents.
    /// </summary>
    public IReadOnlyList<GraphCommit> List(int limit = 50)
    {
        var result  = new List<GraphCommit>();
        var current = Head;
        // A limit of zero or less returns an empty list.
        while (current != null && result.Count < limit)
        {
            var commit = Get(current);
            if (commit == null) break;
            result.Add(commit);
            // Follow only the first parent (main chain) for linear walk.
            current = commit.ParentId;
        }
        return result;
    }

    /// <summary>List commits along the chain of <paramref name="branch"/> starting from its tip.</summary>
    public IReadOnlyList<GraphCommit> ListBranch(string branch, int limit = 50)
    {
        var result  = new List<GraphCommit>();
        var current = BranchHead(branch);
        while (current != null && result.Count < limit)
        {
            var commit = Get(current);
            if (commit == null) break;
            result.Add(commit);
            current = commit.ParentId;
        }
        return result;
    }

    /// <summary>
    /// Walks all refs/heads/* tips and their parent chains. Dedups by commit id and sorts
    /// by timestamp descending so the newest commit comes first.
    /// </summary>
    public IReadOnlyList<GraphCommit> AllCommits(int limit = 200)
    {
        var seed = ListBranches();
        if (seed.Count == 0) return Array.Empty<GraphCommit>();

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        foreach (var name in seed)
        {
            var head = BranchHead(name);
            if (head != null && !seen.Contains(head)) queue.Enqueue(head);
        }

        var result = new List<GraphCommit>();
        // The limit is applied during the breadth-first walk, before sorting. With more than limit
        // commits, the result is the first limit reached from the tips, not necessarily the newest
        // overall.
        while (queue.Count > 0 && result.Count < limit)
        {
            var id = queue.Dequeue();
            // Tips shared by several branches are enqueued more than once, and this check drops
            // the repeats.
            if (seen.Contains(id)) continue;
            seen.Add(id);

            var commit = Get(id);
            // An incomplete or unreadable commit is skipped, and its parents are not enqueued from
            // it.
            if (commit == null) continue;
            result.Add(commit);

            // Unlike List, this follows every entry in ParentIds, not only ParentId.
            foreach (var parent in commit.ParentIds ?? System.Array.Empty<string>())
            {
                if (!seen.Contains(parent)) queue.Enqueue(parent);
            }
        }

        result.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        return result;
    }
}
