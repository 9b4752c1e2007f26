using System.Collections.Concurrent;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.History;

/// <summary>
/// A STAGED structural change awaiting the user's apply/cancel decision (STAGED-CHANGE-FLOW).
/// Holds the full before/after graphs plus the precomputed diff, so a live preview and an
/// apply-to-current each need no recompute and a cancel discards the staged after with no trace.
/// </summary>
public sealed class PendingChange
{
    /// <summary>Opaque handle the host returns to its caller and ferries back on apply/cancel.</summary>
    public string Id { get; }

    /// <summary>The untouched current graph captured when the change was staged.</summary>
    public GraphDefinition Before { get; }

    /// <summary>The proposed replacement; this one is what gets committed on apply.</summary>
    public GraphDefinition After { get; }

    /// <summary>Precomputed node/edge/parameter delta between Before and After.</summary>
    public GraphDiff Diff { get; }

    /// <summary>Caller-supplied one-line summary for the preview UI.</summary>
    public string Description { get; }

    /// <summary>UTC time the change was staged (for stale-cancel policy by the host).</summary>
    public System.DateTime CreatedUtc { get; }

    /// <summary>
    /// Internal keeps construction inside the assembly, where Stage supplies the handle and the
    /// diff.
    /// </summary>
    internal PendingChange(string id, GraphDefinition before, GraphDefinition after,
        GraphDiff diff, string description)
    {
        Id = id;
        Before = before;
        After = after;
        Diff = diff;
        Description = description;
        // Stamped at construction, which Stage performs, so this is the staging time.
        CreatedUtc = System.DateTime.UtcNow;
    }
}

/// <summary>
/// Host-side staging registry for <see cref="PendingChange"/>s. Maintained in Core so the
/// stage/discard/cancel path is testable off the UI thread (the identical code the tray drives).
/// ConcurrentDictionary because the tray/chat host and a hover-preview read can race.
/// </summary>
public static class PendingChangeStore
{
    /// <summary>
    /// Process-wide. Entries live until Take, Cancel or Clear removes them, and nothing here ages
    /// them out; CreatedUtc lets the host decide staleness.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingChange> _pending = new();

    /// <summary>
    /// Stages a structural change: computes the diff from <paramref name="before"/> to
    /// <paramref name="after"/> and retains both graphs under a fresh handle. Nothing is applied,
    /// so the graph being edited is untouched until <see cref="Take"/> + a real apply.
    /// </summary>
    public static PendingChange Stage(GraphDefinition before, GraphDefinition after, string description)
    {
        // Computed before storing, so Get never sees a change without its diff; if Compute throws,
        // nothing is staged.
        var diff = GraphDiffer.Compute(before, after);
        // "N" yields 32 hex digits with no hyphens. A fresh Guid makes the overwrite below in
        // practice a new insert.
        var id = System.Guid.NewGuid().ToString("N");
        var change = new PendingChange(id, before, after, diff, description);
        // Published only after construction completes, so concurrent readers never see a partial
        // change.
        _pending[id] = change;
        return change;
    }

    /// <summary>The staged change for <paramref name="id"/>, or null while unknown/stale.</summary>
    public static PendingChange? Get(string id) => _pending.TryGetValue(id, out var c) ? c : null;

    /// <summary>
    /// Removes and returns the staged change for <paramref name="id"/> so exactly one caller
    /// applies it (a double apply loses the race and gets null). The caller then commits
    /// <c>After</c> itself through ITransactional.
    /// </summary>
    public static PendingChange? Take(string id) =>
        _pending.TryRemove(id, out var c) ? c : null;

    /// <summary>
    /// Cancels a staged change; the staged after-graph was never applied, so discarding has no
    /// edit to revert and nothing reaches undo. Returns false while the id was already handled.
    /// </summary>
    public static bool Cancel(string id) => _pending.TryRemove(id, out _);

    /// <summary>Snapshot of all staged changes (diagnostics / orphan reaping).</summary>
    public static IReadOnlyList<PendingChange> List()
    {
        // Count is only a sizing hint. Enumerating a ConcurrentDictionary is allowed during
        // concurrent writes but is not a point-in-time snapshot, so entries staged or taken
        // meanwhile may or may not appear.
        var list = new List<PendingChange>(_pending.Count);
        foreach (var kv in _pending) list.Add(kv.Value);
        return list;
    }

    /// <summary>Drops every staged change (shutdown hygiene).</summary>
    public static void Clear() => _pending.Clear();
}
