using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.History;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Subnetwork;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Models;
using Eto.Forms;
using Rhino;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// A live, loaded Shell node graph: the parsed schema, its runtime, the form
/// bridge and the on-screen panel. Owns its own file watcher for hot-reload.
/// </summary>
public sealed class ShellHost : IDisposable
{
    /// <summary>
    /// The widget snapshot captured on the last UnsyncFromCanvas, kept after the
    /// canvas runtime is torn down so a later sync can still fall back to real
    /// values instead of seed defaults. Null until a canvas has been unsynced.
    /// </summary>
    private IReadOnlyDictionary<string, object>? _lastCanvasFormSnapshot;

    // Non-null while a historical commit is being previewed (CheckoutCommit
    // without a branch name). Cleared by commits, branch create / switch /
    // reset, and consumed by CommitFromPreview, which then either commits onto
    // a branch whose head is that commit or auto-forks a new branch from it.
    private string? _previewedCommitId;
    // Set true on any canvas-driven graph mutation or form edit; reset to false
    // by HistoryResetBranch / CommitNow / OverwriteCurrentSnapshot and by
    // ReplaceGraphInShell when asked to clear it.
    private bool _graphDirtyAfterLastCommit;

    /// <summary>
    /// Needed to build fresh runtimes in the panel-only paths (ReplaceGraphInShell, ReloadGraph)
    /// and to look up node descriptors for commit manifests.
    /// </summary>
    private readonly NodeRegistry _registry;
    private readonly string _shellDir;
    private readonly bool _isGraphDerived;
    private readonly bool _repoManaged;
    /// <summary>
    /// Authoring graph, with subnetworks unflattened. Canvas edits, reloads and history operations
    /// reassign it; commits, flushes and consistency hashes read it.
    /// </summary>
    private GraphDefinition _graph;
    private GraphDefinition _flatGraph;
    /// <summary>
    /// Load-time copy of the authored graph. ResetToBase and legacy delta migration start from it,
    /// so nothing may mutate it in place.
    /// </summary>
    private readonly GraphDefinition _baseGraph;
    /// <summary>
    /// The shell's own runtime. While synced, ActiveRuntime prefers the canvas runtime, so reads
    /// through ActiveRuntime go there instead.
    /// </summary>
    private GraphRuntime? _runtime;
    /// <summary>
    /// Non-null exactly while synced. IsSyncedToCanvas, ActiveRuntime and the queue's runtime
    /// lookup all key off it.
    /// </summary>
    private NodeGraphPlugin? _ng;
    private FormBridge? _bridge;
    // Cheap stamp used to decide whether a graph edit changed the DERIVED FORM's
    // shape (sections/controls) and so warrants a content rebuild. Params,
    // positions and edges are intentionally excluded — those only need a
    // light recompute, not a rebuild, so they can't break slider drags.
    private string? _lastSchemaSignature;
    private readonly ModuleResolver _moduleResolver;
    /// <summary>
    /// Serial execution queue. While synced it is shared with the canvas session, and it resolves
    /// its runtime on each run (see the constructor).
    /// </summary>
    private readonly GraphExecutionQueue _queue;

    /// <summary>
    /// Run every consistency invariant over this shell and report. Read-only —
    /// never auto-commits history to silently "fix" drift. Safe to call any
    /// time, including before first sync-to-canvas.
    /// </summary>
    public ConsistencyReport CheckConsistency()
    {
        // Built from the working copy, the runtime's placeholders and history HEAD. Nothing here
        // writes to disk or history.
        var report = new ConsistencyReport
        {
            ShellTitle = Schema.Title,
            // If we're here the working copy parsed and reconciled cleanly (a
            // failed load throws before ever returning a host).
            WorkingCopyLoads = true,
            // Count (not mutate) dangling edges; RepairConsistency prunes and flushes.
            OrphanEdgeCount = GraphHygiene.PruneOrphanEdges(_graph.Clone())
        };

        // Unknown / unregistered node types currently degraded to placeholders.
        if (_runtime != null)
            foreach (var id in _runtime.PlaceholderNodeIds)
            {
                // Reports "?" when the placeholder is not an UnknownNode, so the id is still
                // listed.
                var origType = _runtime.TryGetNode(id) is UnknownNode un ? un.OriginalTypeId : "?";
                report.UnknownNodeTypes.Add(new UnknownNodeRef(id, origType));
            }

        // History is looked up per shell folder. A shell without history, or without a HEAD,
        // reports no drift.
        var history = GraphHistory.ForGraphDir(_shellDir);
        if (history.Exists && history.Head is { } head)
        {
            report.HistoryHeadCommitId = head;
            var headGraph = history.GetDefinition(head);
            if (headGraph != null)
            {
                // A HEAD commit on disk went through the template normalization
                // that commits apply, so it legitimately differs from the raw
                // working copy (form values stripped, machine-specific state
                // normalized). Comparing the two RAW hashes would report
                // permanent drift even when the shell is functionally in-sync.
                // Apply the same normalization before comparing.
                var authoringForCompare = _graph;
                // Only repo-managed shells get the commit-time normalization. Other shells compare
                // the working copy exactly as it stands.
                if (_repoManaged)
                {
                    authoringForCompare = _graph.Clone();
                    GraphTemplateNormalizer.NormalizeForTemplate(authoringForCompare, clearFormValues: true);
                }
                report.HistoryHeadDrift = headGraph.CanonicalHash() != authoringForCompare.CanonicalHash();
                if (report.HistoryHeadDrift)
                {
                    // A quieter signal for param-only / form-values drift.
                    var structsSame = headGraph.StructuralHash() == authoringForCompare.StructuralHash();
                    DiagLog.Info($"[Shell] '{Schema.Title}' history HEAD drift detected — " +
                                 $"structure {(structsSame ? "equal (param/form/subnet difference)" : "differs")}; " +
                                 "working copy is canonical.");
                }
            }
        }

        return report;
    }

    /// <summary>
    /// Fix what the invariants flag, then re-check. The shell file is canonical,
    /// so repair drops what drifted, flushes it to disk, and reconciles history
    /// to follow the file.
    /// </summary>
    public ConsistencyReport RepairConsistency()
    {
        // Load-time prune + flush: rewrite the working copy minus orphan edges
        // and anything a prune step deleted.
        ReconcileWorkingCopyOnLoad();
        // History follows the drifted working copy forward — never "fix" the
        // other way.
        if (CheckConsistency().HistoryHeadDrift)
            TryReconcileCommit();

        // Drift is re-measured after the prune above, and the returned report reflects the
        // repaired state. TryReconcileCommit and the flush both return early while
        // ShellDirWritable is false.
        var report = CheckConsistency();
        DiagLog.Info($"[Shell] '{Schema.Title}' consistency repair complete — clean={report.IsClean}.");
        return report;
    }

    /// <summary>Bind this shell to the live canvas: wire the host callbacks,
    /// replace the canvas graph with this shell's flat graph, seed and replay
    /// the form values, and route the panel through a fresh bridge.</summary>
    public void SyncToCanvas(NodeGraphPlugin ng)
    {
        // Set first because the queue's runtime lookup, ActiveRuntime and the callbacks below all
        // read _ng.
        _ng = ng;

        // Wire host callbacks for context menu
        ng.GetSubnetworkCards = BuildSubnetworkCardMap;
        // These lambdas read the fields at call time. A later ReloadGraph or graph swap is
        // therefore seen without re-wiring, and that includes GetAuthoringGraph's _graph.
        ng.GetAvailableUpdates = () => _availableUpdates;

        // Wire host share callbacks so canvas uses GraphIO instead of legacy methods
        ng.GetAuthoringGraph = () => _graph; // Shell's unflattened authoring graph
        ng.GetActiveShellTitle = () => Schema.Title;

        // Wire undo snapshot/restore callbacks using authoring graph (not flat!)
        // Undo snapshots come from authoring graph
        ng.GetUndoSnapshot = () => _graph.ToJson(); // Authoring JSON for undo
        // Goes through ReplaceGraphInShell with its defaults: live form values carry over and the
        // dirty flag is cleared afterwards.
        ng.RestoreFromUndoSnapshot = (authored) =>
        {
            ReplaceGraphInShell(authored);
        };

        // Wire refresh callback for content-changing atoms (subnet create/break)
        ng.RebuildFromAuthoring = RefreshFlatGraph;

        // Subscribe to canvas graph changes to mark dirty state. Detailed so the
        // public SaveGraph event (used by NG.API consumers) stays move-clean.
        ng.GraphChangedDetailed += OnCanvasGraphChangedDetailed;

        // Subscribe to refresh-from-canvas notifications (e.g., template/archetype drops)
        Aperture.NodeGraph.Core.GraphRefreshNotifier.FormRefreshRequested += OnFormRefreshRequested;

        // Defensive sync teardown: if this shell is disposed while still synced
        // (close path that bypassed UnsyncFromCanvas), detach the canvas
        // subscriptions so the dying instance never mutates our state.
        OnTeardown("canvas subscriptions", () =>
        {
            // A teardown entry is added on every sync. Removing a C# event handler that is not
            // subscribed is a no-op, so the repeats after several syncs only repeat that no-op.
            if (_ng is not null)
                _ng.GraphChangedDetailed -= OnCanvasGraphChangedDetailed;
            Core.GraphRefreshNotifier.FormRefreshRequested -= OnFormRefreshRequested;
        });

        // Tell the shared NG core which shell is currently active on
        // the canvas, so its save / new / clear paths default to this shell's
        // own folder instead of legacy unnamed temp files.
        ng.NotifyShellPath?.Invoke(_shellDir);

        // Prune orphan edges (endpoint nodes absent — e.g. a module node the
        // resolver couldn't load) so the canvas skips them instead of aborting
        // at the first dangling wire.
        GraphHygiene.PruneOrphanEdges(_flatGraph);

        // Form-snapshot resolution chain (widest authority first):
        //  1. _lastCanvasFormSnapshot — widget values captured from the canvas
        //     the last time this shell was unsynced.
        //  2. The shell's own runtime widgets.
        //  3. Canonical stored form values (document, graph, form-state file).
        IReadOnlyDictionary<string, object>? savedFormValues =
            _lastCanvasFormSnapshot is { Count: > 0 } ? _lastCanvasFormSnapshot : null;
        // An empty canvas snapshot counts as absent, so a canvas that never held widgets cannot
        // hide the runtime's values.
        if (savedFormValues is null)
            savedFormValues = _runtime?.GetFormValueSnapshot();
        // An empty runtime snapshot also falls through. With no active document, the canonical
        // resolver skips the doc store and tries graph values, then form-state.json.
        if (savedFormValues is null || savedFormValues.Count == 0)
            savedFormValues = ResolveCanonicalFormValues(RhinoDoc.ActiveDoc);

        // Bridge the canvas-runtime execution through the shell's serial
        // queue. Otherwise, canvas's bring-up Execute() (full, with heavy
        // outputs) collides with a subsequent slider light/heavy execute
        // on the same runtime, and the heavy snapshot can be discarded
        // when the form-tail fires QueueHeavyOutputs again — leaving the
        // conduit's Preview slot null on canvas.
        ng.Session.ExecutionQueue = _queue;
        // Hold the queue before ReplaceGraph: it executes the runtime, and that
        // FOREGROUND solve must not interleave with a stale queued background
        // re-execute from an earlier form-tail trigger.
        _queue.Hold();
        // The session queue is attached before Hold, so executions started by ReplaceGraph are
        // covered by the hold. The early return inside try still reaches the finally and resumes
        // the queue.
        GraphRuntime newRt;
        try
        {
            // On failure the queue is detached, but _ng and the callbacks wired above stay in
            // place, and the bridge still points at the previous runtime.
            if (!ng.ReplaceGraph(_flatGraph, out var err))
            {
                ng.Session.ExecutionQueue = null;
                DiagLog.Error($"[Shell] SyncToCanvas ReplaceGraph failed: {err}", null);
                return;
            }

            // A successful ReplaceGraph is assumed to leave an active runtime.
            newRt = ng.ActiveRuntime!;

            // Migrate/cast parameter storage now that the runtime is live — the
            // ctor-time pass had no registry, so int→bool/enum and double→int
            // casts are only fully correct here.
            newRt.MigrateParameterValues();

            // Seed FormInput defaults first, then overlay the saved widget
            // values. Both matter on the initial sync after a branch restore:
            //   - Seed: flat nodes may be brand-new FormInput ids that have no
            //     entry in the snapshot yet — must read their def defaults so
            //     the first render type-checks.
            //   - Merge: values the snapshot carries must override the seed
            //     defaults — otherwise the loaded branch lights up with stale
            //     state after a shell switch.
            newRt.SeedFormDefaults(_flatGraph);
            // Merged after seeding so saved values override defaults. Keys without a saved value
            // keep the seeded default.
            if (savedFormValues != null && savedFormValues.Count > 0)
                newRt.MergeFormValues(savedFormValues);
            using (DiagLog.Time("SyncToCanvas light pass (form-first)"))
                newRt.ExecuteSkipHeavy(deferHeavyNodes: true);

            // Also enqueue so the matching heavy pass schedules through the
            // queue and overwrites snapshots. The heat gate means the heavy
            // phase runs at most once per (node, prop) until a real input
            // change; a no-op for already-shown widgets is harmless.
            _queue.Enqueue();
        }
        finally
        {
            // Foreground solve done — release; any held background re-execute runs.
            _queue.Resume();
        }

        // Preview / Bake / Verify actions live on this shell's panel — the
        // canvas no longer registers them while a shell is active. Create a
        // runtime-facing FormBridge for the panel actions. OnParameterChanged
        // marks the shell dirty and schedules the live save to the document.
        var oldBridge = _bridge;
        // The new bridge is captured per sync: MutateGraph targets this ng even after a later
        // unsync nulls _ng.
        _bridge = new FormBridge(newRt, _queue);
        _bridge.OnParameterChanged = OnFormValueChanged;

        // Bridge graph-mutation (Add Node / Remove Node) callback — the
        // panel applies an add/remove, pushes it through NG's ReplaceGraph (which
        // re-execs + refreshes documents) keeping `_graph`/runtime/flat in sync,
        // and returns the new active runtime. Identical to the canvas's own
        // GraphChanged → ReplaceGraph path, so the embedded canvas reflects it.
        _bridge.MutateGraph = mutator => MutateThroughCanvas(ng, mutator);

        // The renderer switches to the new bridge before the old one is disposed, so it never
        // holds a disposed bridge.
        Renderer.UpdateBridge(_bridge);
        oldBridge?.Dispose();
        // Published last, so ActiveBridgeProvider only ever points at a bridge already wired to
        // the renderer.
        ActiveBridgeProvider.SetActive(_bridge);

        DiagLog.Info($"[Shell] Synced '{Schema.Title}' to canvas runtime.");
    }

    /// <summary>
    /// A panel's add/remove applied through NG's ReplaceGraph (which re-execs and refreshes documents) on a copy
    /// of the active graph; returns the new active runtime, or null when it could not be applied. The authoring
    /// graph follows, unless it holds subnetworks that the flat runtime graph has lost.
    /// </summary>
    private GraphRuntime? MutateThroughCanvas(NodeGraphPlugin ng, Action<GraphDefinition> mutator)
    {
        var currentAuth = ng.ActiveRuntime?.Graph;
        if (currentAuth == null)
            return null;
        // The mutator works on a JSON round-trip copy, so the live graph changes only if
        // ReplaceGraph accepts the result. An exception from the mutator propagates to the caller.
        var forMutation = GraphDefinition.FromJson(currentAuth.ToJson());
        mutator(forMutation);
        if (!ng.ReplaceGraph(forMutation, out var err))
        {
            DiagLog.Error($"[Shell] Graph mutation failed: {err}", null);
            return null;
        }
        // With subnetworks present, the runtime graph is the flat form and no longer matches the
        // authoring shape, so _graph is left as it was.
        if (!_graph.Nodes.Any(n => n.IsSubnetwork))
            _graph = forMutation;   // keep the runtime-matched authoring graph current
        return ng.ActiveRuntime;
    }

    /// <summary>
    /// Unsync this shell from the live canvas without disposing the panel.
    /// Called when the SAME shell is about to be re-synced with a fresh runtime
    /// (rebind path): without this, two subscriber sets end up wired (one per
    /// GraphRuntime instance) and the panel's widget values become inert.
    /// Persists canvas-side widget values into _lastCanvasFormSnapshot for the
    /// rebind reseed and flushes the working file.
    /// </summary>
    public void UnsyncFromCanvas()
    {
        // A second call after an unsync returns here, so unsync is idempotent.
        if (_ng == null)
            return;
        // Snapshot canvas widget — captured BEFORE unsubscribing so a
        // subsequent re-bind preserves mid-session widget values
        // (model id, geometry, colours).
        var snapshot = _ng.ActiveRuntime?.GetFormValueSnapshot();
        // An empty snapshot keeps the previous one rather than wiping it.
        if (snapshot != null && snapshot.Count > 0)
            _lastCanvasFormSnapshot = snapshot;
        // Runs before the handlers are detached. FlushWorkingFile returns without writing while
        // ShellDirWritable is false.
        FlushWorkingFile();

        _ng.GraphChangedDetailed -= OnCanvasGraphChangedDetailed;
        Core.GraphRefreshNotifier.FormRefreshRequested -= OnFormRefreshRequested;

        // Release the queue's hold on the canvas runtime; the rebind
        // ReplaceGraph creates a fresh runtime instance.
        _ng.Session.ExecutionQueue = null;
        _ng.GetSubnetworkCards = null;
        _ng.GetAvailableUpdates = null;
        _ng.GetAuthoringGraph = null;
        _ng.GetActiveShellTitle = null;
        _ng.GetUndoSnapshot = null;
        _ng.RestoreFromUndoSnapshot = null;
        _ng.RebuildFromAuthoring = null;

        // From here on, ActiveRuntime falls back to _runtime. The bridge is pointed at _runtime so
        // panel edits keep reaching a live runtime.
        _ng = null;
        // Without a shell runtime, the bridge keeps the canvas runtime it had.
        if (_runtime != null) _bridge?.SetRuntime(_runtime);
        DiagLog.Info($"[Shell] Unsynced '{Schema.Title}' from canvas.");
    }

    /// <summary>
    /// Every call swaps in the schema and a fresh bridge. The expensive Renderer.Rebuild is
    /// coalesced and scheduled only when rebuildContent is true.
    /// </summary>
    public void UpdateDerivedForm(FormSchema newSchema, GraphRuntime runtime,
                                    bool rebuildContent = true)
    {
        // Always keep the schema + renderer bridge up-to-date so subsequent
        // slider input reaches the active runtime.
        Schema = newSchema;
        var oldBridge = _bridge;
        _bridge = new FormBridge(runtime, _queue);
        _bridge.OnParameterChanged = OnFormValueChanged;
        // Panel-only bridges get no MutateGraph callback.
        if (_ng is not null)
        {
            var ng = _ng;
            _bridge.MutateGraph = mutator => MutateThroughCanvas(ng, mutator);
        }
        Renderer.UpdateBridge(_bridge);
        oldBridge?.Dispose();
        ActiveBridgeProvider.SetActive(_bridge);

        if (!rebuildContent) return;

        // Defer the heavy Rebuild off the canvas slider drag. During a
        // drag we coalesce schema updates (latest wins) so cSharpScript
        // re-invokes don't burn UI thread budget the canvas needs to
        // repaint geometry preview. One pending invoke per burst.
        _pendingSchema = newSchema;
        // _pendingSchema is stored before this test, so the posted callback reads the latest
        // schema. Exchange returns the previous flag, and 1 means a callback is already posted.
        // Example: three calls in one burst post one callback, which rebuilds with the third
        // schema.
        if (Interlocked.Exchange(ref _rebuildPending, 1) == 1) return;
        try
        {
            // If AsyncInvoke throws, the catch resets the flag so later calls can post again.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // The flag is cleared before the schema is read. An update arriving after this
                // point therefore posts a new callback instead of being lost.
                Interlocked.Exchange(ref _rebuildPending, 0);
                var s = _pendingSchema;
                if (s is null) return;
                Renderer.Rebuild(s);
            });
        }
        catch { Interlocked.Exchange(ref _rebuildPending, 0); }
    }

    /// <summary>
    /// Save this shell's branch pointer and current form values to the Rhino
    /// doc, so the doc record reflects the exact state the user sees in the
    /// panel widgets — not whatever was last persisted when the shell was
    /// synced to the canvas.
    /// </summary>
    public void SaveToDoc(RhinoDoc doc)
    {
        try
        {
            // Save the branch POINTER, not a full snapshot. The commit/branch
            // store holds the history; the doc only records which branch (and
            // commit) this document has checked out.
            var history = GraphHistory.ForGraphDir(_shellDir);
            // The doc stores only the branch name and commit id. The commits themselves stay in
            // the shell's history.
            var branchName = history.CurrentBranch;

            // If we're on a `checkout-…` detached preview branch, there's
            // nothing "real" to write into the doc — the checkout branch is
            // transient and shouldn't persist. Walk back to the shell's own
            // `main` (or another real branch) and save THAT pointer.
            string commitId;
            if (branchName.StartsWith("checkout-", StringComparison.Ordinal))
            {
                // Keeps real branches only, with "main" first. OrderBy is stable, so the rest keep
                // ListBranches order. Example: [checkout-1, v2, main] gives main.
                var fallback = history.ListBranches()
                    .Where(b => !b.StartsWith("checkout-", StringComparison.Ordinal))
                    .OrderBy(b => b == "main" ? 0 : 1)
                    .ToList();
                if (fallback.Count > 0)
                {
                    DiagLog.Info($"[Shell] SaveToDoc: checkout branch '{branchName}' → saving real branch '{fallback[0]}'.");
                    branchName = fallback[0];
                    commitId = history.BranchHead(branchName);
                }
                else
                {
                    // No non-checkout branch survived — rename the checkout
                    // to `main` in place (its content is correct), when the
                    // shell folder is writable.
                    DiagLog.Info($"[Shell] SaveToDoc: only checkout branch '{branchName}' — renaming to 'main'.");
                    // The rename happens only when the folder is writable. "main" is recorded in
                    // the doc either way.
                    if (ShellDirWritable)
                        history.RenameBranch(branchName, "main");
                    branchName = "main";
                    // This may be null when history has no commits; the log line below then prints
                    // "none".
                    commitId = history.Head;
                }
            }
            else
            {
                // Normal branch — its own head is the right pointer.
                commitId = history.Head;
            }

            var ptr = new BranchPtr(branchName, commitId);
            // The pointer is written before the form values. Any failure in this block is caught
            // below and only logged, so SaveToDoc never throws.
            doc.Strings.SetString(DocSection, "branchPtr", JsonSerializer.Serialize(ptr, _jsonOpts));
            SaveFormValuesToDoc(doc);
            // Clear any legacy full-graph / params keys.
            doc.Strings.Delete(DocSection, "graph");
            doc.Strings.Delete(DocSection, "params");
            // Commit ids are shown by their first 8 characters; a shorter id is shown whole.
            DiagLog.Info($"[Shell] Saved '{Schema.Title}' branch pointer: {ptr.BranchName} @ {ptr.CommitId?[..Math.Min(8, ptr.CommitId?.Length ?? 0)] ?? "none"}.");
        }
        catch (Exception ex) { DiagLog.Error("[Shell] SaveToDoc failed: " + ex.Message, null); }
    }

    /// <summary>
    /// No-op — the agent-edit signal is no longer a disk stamp.
    /// </summary>
    public void MarkAgentDirty()
    {
        // Intentional no-op.
    }

    /// <summary>No-op — kept so existing callers still compile.</summary>
    internal void StopAgentIdleTimer()
    {
        // Intentional no-op.
    }

    // ── Per-panel preview state ─────────────────────────────────────────────

    /// <summary>
    /// Non-null while a historical commit is being previewed (checked out
    /// without creating a branch). Null when the active graph follows the
    /// branch head.
    /// </summary>
    public string? PreviewedCommitId => _previewedCommitId;

    /// <summary>
    /// True when the authoring graph has diverged from the last-committed HEAD
    /// since the last commit/reset. The panel uses this to relabel the footer
    /// button from "Update Version" to "Save Changes".
    /// </summary>
    public bool IsGraphDirty => _graphDirtyAfterLastCommit;

    /// <summary>
    /// Marks the shell as having uncommitted changes.
    /// </summary>
    public void MarkGraphDirty() => _graphDirtyAfterLastCommit = true;

    /// <summary>
    /// Clears the uncommitted-change flag.
    /// </summary>
    public void ClearGraphDirty() => _graphDirtyAfterLastCommit = false;

    /// <summary>
    /// Regenerate the flat graph from the current authoring graph.
    /// Used by the canvas RebuildFromAuthoring callback after content-changing atoms.
    /// </summary>
    public void RefreshFlatGraph()
    {
        // Use runtime if synced (new shell may not have one until sync is called)
        var rt = _ng?.ActiveRuntime ?? _runtime;
        // The snapshot is taken before ReplaceGraphInShell swaps the runtime. clearDirtyAfter:
        // false leaves the dirty flag as it is.
        var formSnapshot = rt?.GetFormValueSnapshot();
        ReplaceGraphInShell(_graph, formSnapshot, clearDirtyAfter: false);
    }

    /// <summary>
    /// Commit the working copy (<c>_graph</c>) to history so HEAD follows it.
    /// No-op when the shell folder is not writable.
    /// </summary>
    private void TryReconcileCommit()
    {
        if (!ShellDirWritable)
            return;
        try
        {
            // force: true is passed through to the history store. CommitNow throws on a validation
            // failure, which is caught below.
            var c = CommitNow("Reconcile: working copy is canonical", "reconcile", "system", force: true);
            DiagLog.Info($"[Shell] '{Schema.Title}' reconciled history → {c.Id[..Math.Min(8, c.Id.Length)]}.");
        }
        catch (Exception ex)
        {
            // Reconcile is not critical — the working copy stays live in memory and
            // gets flushed on the next normal save. Logging keeps the failure
            // observable instead of swallowed.
            DiagLog.Warn($"[Shell] Reconcile commit failed for '{Schema.Title}': {ex.Message}");
        }
    }

    // ── History bridged here so panel COMMAND can call it ────────

    /// <summary>
    /// Validate, prune and normalize the authoring graph, then commit it to the
    /// current branch. <paramref name="force"/> is passed through to the history
    /// store.
    /// </summary>
    public GraphCommit CommitNow(string message, string scope = "edit",
                                  string author = "user", bool force = false)
    {
        // Validate structural invariants before touching disk — a corrupt shell
        // would be irrecoverable.
        var validationErrors = Aperture.NodeGraph.Core.Subnetwork.SubnetworkValidator.Validate(_graph);
        // Thrown before anything is pruned, cleared or written, so a blocked commit leaves all
        // state untouched.
        if (validationErrors.Count > 0)
            throw new InvalidOperationException("Commit blocked — graph invalid: " + string.Join("; ", validationErrors));

        // Prune stale/orphan wires before committing — a delete can leave
        // dangling edges that consumers can't resolve. Cheap integrity guard.
        var pruned = GraphHygiene.PruneOrphanEdges(_graph);
        // The prune above ran on _graph itself, not on a copy, so the working copy loses the stale
        // edges too.
        if (pruned > 0)
            DiagLog.Warn($"[Shell] '{Schema.Title}' pruned {pruned} stale edge(s) from authoring graph before commit.");

        // Normalize versioned commits only (repo-managed shells); otherwise
        // just drop form values — they live in the document, not the commit.
        var forCommit = _graph.Clone();
        // Normalization runs on the clone, so the live _graph keeps its form values and
        // unnormalized state for the running session.
        if (_repoManaged)
            GraphTemplateNormalizer.NormalizeForTemplate(forCommit, clearFormValues: true);
        else if (forCommit.FormValues.Count > 0)
            forCommit.SetFormValues(new Dictionary<string, object>());

        _previewedCommitId = null;
        _graphDirtyAfterLastCommit = false;

        var history = GraphHistory.ForGraphDir(_shellDir);
        // The manifest is built from the graph actually committed, with one entry per node type.
        var manifest = BuildManifest(forCommit);
        var c = history.Commit(forCommit, message, scope, author, force, manifest);
        DiagLog.Info($"[Shell] Commit {c.Id[..Math.Min(8, c.Id.Length)]} ({scope}, {author}) — branch: {c.BranchName}, {_graph.Nodes.Count} nodes");
        return c;
    }

    /// <summary>
    /// Commit with intent-aware branching semantics:
    /// - Previewing the current HEAD: plain commit to the current branch.
    /// - Previewing a commit that is some branch's head: switch to that branch
    ///   and commit there.
    /// - Previewing any other old commit: auto-fork a new "Variant N" branch
    ///   from it and commit there (old head untouched).
    /// - Not previewing: normal commit to the current branch.
    /// Each path clears the recovery marker after committing.
    /// </summary>
    public GraphCommit? CommitFromPreview(string message, string scope = "edit",
                                           string author = "user")
    {
        var history = GraphHistory.ForGraphDir(_shellDir);
        if (_previewedCommitId != null)
        {
            // Cleared up front so every path below ends with no preview active.
            var previewedId = _previewedCommitId!;
            _previewedCommitId = null;
            // Previewing HEAD itself results in a normal commit on the current branch.
            if (previewedId == history.Head)
            {
                var c = CommitNow(message, scope, author, force: true);
                history.ClearRecovery(); // committed — drift is now tracked
                return c;
            }
            // If a branch's head equals this preview point, "Save Current State"
            // is an UPDATE-VERSION on that branch. Switch to that branch and commit.
            var branchPoint = history.ListBranches()
                .Where(b => !b.StartsWith("checkout-", StringComparison.Ordinal))
                .FirstOrDefault(b => history.BranchHead(b) == previewedId);
            // When several real branches share that head, the first in ListBranches order wins.
            if (branchPoint != null)
            {
                history.SwitchBranch(branchPoint);
                var c = CommitNow(message, scope, author, force: true);
                history.ClearRecovery();
                return c;
            }
            // Otherwise fork a new named branch from the previewed commit so the
            // save never overwrites an existing head.
            var n = 0;
            // Counts real branches other than main. Example: main, "Variant 1" and "feature" give
            // n = 2, so the name is "Variant 3"; if that is taken, "Variant 4", then "Variant 5".
            foreach (var b in history.ListBranches())
                if (!b.StartsWith("checkout-", StringComparison.Ordinal) && b != "main") n++;
            var name = $"Variant {n + 1}";
            var tries = 2;
            while (history.ListBranches().Contains(name))
                name = $"Variant {n + tries++}";

            // After the fork and switch, control leaves this block, and the commit below lands on
            // the new branch.
            history.CreateBranch(name, previewedId);
            history.SwitchBranch(name);
            DiagLog.Info($"[Shell] CommitFromPreview: auto-forked branch '{name}' from {previewedId[..Math.Min(8, previewedId.Length)]}");
        }
        // Normal path: commit to the active branch as-is (full topology in the
        // hash). Never rebase a branch onto current main — that overwrote branch
        // heads and made the shown graph "disappear" on reload.
        {
            var c = CommitNow(message, scope, author, force: true);
            history.ClearRecovery(); // committed — a prior crash's drift is captured
            return c;
        }
    }

    /// <summary>
    /// State-Update button: overwrite the current head commit in place rather
    /// than forking a new named version. Keeps the same branch, just swaps in
    /// the current graph as that commit's content.
    /// </summary>
    public GraphCommit OverwriteCurrentSnapshot(string? message = null)
    {
        var history = GraphHistory.ForGraphDir(_shellDir);
        // Message order: the argument, else the current head's message, else "Snapshot".
        var msg = message ?? (history.Head is { } h ? history.Get(h)?.Message : null) ?? "Snapshot";
        _previewedCommitId = null;
        _graphDirtyAfterLastCommit = false;

        // Same normalization as CommitNow, but no validation and no orphan-edge prune run before
        // the overwrite.
        var graph = _graph.Clone();
        if (_repoManaged)
            GraphTemplateNormalizer.NormalizeForTemplate(graph, clearFormValues: true);
        else if (graph.FormValues.Count > 0)
            graph.SetFormValues(new Dictionary<string, object>());

        var manifest = BuildManifest(graph);
        return history.OverwriteHead(graph, msg, "edit", "user", manifest);
    }

    /// <summary>True when graph.ngraph was just recovered from an unclean
    /// shutdown and no commit has captured the recovered state yet — the trigger
    /// for the panel's "recovered from unsaved changes" banner.</summary>
    public bool HasRecovery => GraphHistory.ForGraphDir(_shellDir).GetRecoveryCommit() != null;

    // ── Public properties ─────────────────────────────────────────────────────

    public FormSchema Schema { get; private set; }
    /// <summary>
    /// Replaced by RebindRenderer, so callers should not hold on to the instance across a rebind.
    /// </summary>
    public IFormRenderer Renderer { get; private set; }
    public bool IsGraphDerived => _isGraphDerived;
    public bool IsSyncedToCanvas => _ng != null;
    /// <summary>The runtime bridge the panel currently routes through.</summary>
    public FormBridge? ActiveBridge => _bridge;

    /// <summary>The shell's source folder — its own .ngraph + form schema live here.</summary>
    public string ShellDir => _shellDir;

    /// <summary>True when the shell folder is repo-managed (see ShellPersistencePolicy).</summary>
    public bool RepoManaged => _repoManaged;

    /// <summary>
    /// The gate every on-disk mutation of the shell folder checks. Writes to
    /// the shell folder are disabled.
    /// </summary>
    internal static bool ShellDirWritable => false;

    /// <summary>The authoring (unflattened) graph. Updated when user commits.</summary>
    public GraphDefinition AuthoringGraph => _graph;

    /// <summary>The flat (expanded) graph used to build the runtime and canvas.</summary>
    public GraphDefinition FlatGraph => _flatGraph;

    /// <summary>The resolver used by this shell. Used to walk <c>subnetwork.model</c>
    /// references beyond the immediate shell scope (e.g. prune lookups).</summary>
    public ModuleResolver ModuleResolver => _moduleResolver;

    /// <summary>Subnetwork module versions newer than what this shell uses.
    /// Surfaced on FormOpen and by the canvas context menu's "Update Module".</summary>
    public IReadOnlyList<AvailableUpdate> AvailableUpdates => _availableUpdates;
    /// <summary>
    /// Replaced on hot reload. The canvas callback reads this field at call time.
    /// </summary>
    private IReadOnlyList<AvailableUpdate> _availableUpdates = Array.Empty<AvailableUpdate>();

    /// <summary>
    /// Keys are a module directory and that directory plus "::params", each holding its own
    /// watcher.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _moduleWatchers = new(StringComparer.OrdinalIgnoreCase);
    // Last evaluated document signature per doc-event-triggered node.
    private readonly Dictionary<string, string> _docEventSignatures = new();

    // ── Private state ─────────────────────────────────────────────────────────

    private FileSystemWatcher? _graphWatcher;
    private FileSystemWatcher? _paramsWatcher;
    private FileSystemWatcher? _schemaWatcher;
    /// <summary>
    /// Shared by graph and schema reloads. Each schedule disposes the pending timer, so only the
    /// last action in a 300 ms burst runs.
    /// </summary>
    private Timer? _debounce;
    private const int DebounceMs = 300;

    // Working-copy flush: coalesce canvas edits via a separate debounce so a
    // burst of mutation-fast-path events (per-slider-tick) doesn't spam disk.
    private Timer? _workingFileFlushDebounce;
    private const int WorkingFileFlushDebounceMs = 800;

    /// <summary>
    /// Written from a thread-pool continuation and read on watcher threads, hence volatile.
    /// </summary>
    private volatile bool _suppressHotReload;
    /// <summary>
    /// True only for the duration of the ReplaceGraph call inside ReloadGraph.
    /// </summary>
    private volatile bool _inHotReload;

    // Hot reload re-reads graph.ngraph and re-runs module resolution, which
    // re-loads every referenced body and rebuilds the Eto form. That churn
    // must NOT fire for in-process saves — a save that writes a watched file
    // used to loop forever. Programmatic saves set _suppressHotReload around
    // their disk writes instead; the watcher only reloads for changes it did
    // NOT initiate.
    // ── Form renderer rebuild coalescing ─────────────────────────────────────
    // Canvas slider drag fires schema updates ~60Hz, and Renderer.Rebuild is
    // a full Eto control tree teardown + reconstruct that costs 30-80ms per
    // tick. Running those on the UI thread steals budget from canvas geometry
    // preview repaint, producing the sluggish-drag symptom.
    // Coalesce: at most one Rebuild per pending schema, scheduled via
    // AsyncInvoke. During drag the panel shows the LATEST known schema,
    // which is what the user wants anyway.
    private int _rebuildPending;
    private Aperture.NodeGraph.Shell.Models.FormSchema? _pendingSchema;

    // Doc-event capstone: per-kind timers, re-armed on each event (quiet-period
    // batching).
    private Timer? _layerEvalTimer;
    /// <summary>
    /// Layer and geometry keep separate timers, so a flood of one kind does not keep postponing the
    /// other kind's check.
    /// </summary>
    private Timer? _geomEvalTimer;
    /// <summary>
    /// Used for listeners that do not implement IDocEventFilterNode. Filter nodes pick their own
    /// quiet time, floored at 100 ms.
    /// </summary>
    private const int DefaultLayerQuietMs = 400;
    private const int DefaultGeomQuietMs = 250;

    // Doc-event-triggered nodes of the active runtime — the scan is cached
    // briefly per runtime instance.
    private IReadOnlyList<(string Id, Aperture.NodeGraph.Core.Interfaces.IDocEventTriggeredNode Node)>? _docEventNodes;
    /// <summary>
    /// The runtime the cached list was scanned from; a different runtime instance forces a rescan.
    /// </summary>
    private Aperture.NodeGraph.Runtime.GraphRuntime? _docEventNodesRt;
    private DateTime _docEventNodesAt;

    // Batch doc operations (CAD-component geometry ingest) suppress live doc-event
    // evaluation while they are in flight — see DocEventSuppression.
    // This flag is set between BeginOpenDocument and EndOpenDocument: events
    // fired while a document opens are ignored, and the end-of-open check
    // re-baselines and evaluates instead.
    private volatile bool _docOpenInProgress;

    // Doc-event subscription handlers, kept for cross-handler unsubscribe.
    private EventHandler<Rhino.DocObjects.Tables.LayerTableEventArgs>? _hLayer;
    private EventHandler<Rhino.DocObjects.RhinoObjectEventArgs>? _hAdd, _hDelete, _hUndelete;
    private EventHandler<Rhino.DocObjects.RhinoReplaceObjectEventArgs>? _hReplace;
    private EventHandler<Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs>? _hModifyAttrs;
    private EventHandler<Rhino.DocObjects.RhinoTransformObjectsEventArgs>? _hBeforeTransform;
    private EventHandler<Rhino.DocumentOpenEventArgs>? _hBeginOpen, _hEndOpen;
    private Action? _hReleasedAfterDrops;

    // LIVE mid-session save: every committed graph change writes the branch
    // pointer and form values into the document. Debounced so a multi-command
    // burst writes once, after the changes settled.
    private Timer? _liveSaveDebounce;
    private const int LiveSaveDebounceMs = 500;
    // Doc-string key holding the live form-values snapshot (JSON map) — the
    // document, not graph.ngraph, is the form-state authority.
    private const string FormValuesKey = "formValues";

    private Action? _hLicenseStateChanged;

    /// <summary>
    /// Makes Dispose run only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Refreshes the license-gated nodes (title, EULA check) after the license
    /// state changes. Subscribes to LicenseManager.StateChanged; unsubscribes
    /// on Dispose. Cheap no-op when the shell has no license gate.
    /// </summary>
    private void SubscribeLicenseEvents()
    {
        // With no license gate, nothing is subscribed and no teardown is registered.
        if (Schema.LicenseGate?.NodeId == null)
            return;

        var licenseNodeId = Schema.LicenseGate.NodeId;

        // If the licence activation already landed before this runs, pull the
        // EULA fresh from the server instead of trusting the token payload's
        // content or the hardcoded default text.
        if (LicenseManager.CurrentToken is { CanExecute: true } && !Aperture.NodeGraph.Core.License.EulaManager.IsAccepted)
        {
            SyncEulaFromServer(licenseNodeId);
        }

        // The event may be raised off the UI thread, so all runtime work is posted through
        // AsyncInvoke.
        _hLicenseStateChanged = () =>
        {
            try
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    var rt = ActiveRuntime;
                    if (rt == null) return;

                    // Force the license-gated node dirty. The runtime caches
                    // outputs per dirty set — without this nudge the EULA Check
                    // output sticks on its pre-activation value and the title
                    // can flicker back to unlicensed.
                    rt.ForceDirty(licenseNodeId);
                    // A full Execute, not the skip-heavy pass, so every dirty node, the license
                    // node included, is recomputed.
                    rt.Execute();

                    // Pull the EULA fresh from the server when the new token
                    // authorises execution and we don't already have an
                    // acceptance for this version.
                    var token = LicenseManager.CurrentToken;
                    if (token is { CanExecute: true } && !Aperture.NodeGraph.Core.License.EulaManager.IsAccepted)
                        SyncEulaFromServer(licenseNodeId);
                });
            }
            catch { }
        };
        LicenseManager.StateChanged += _hLicenseStateChanged;
        // The teardown nulls the field after removing it, so a second run does nothing.
        OnTeardown("licence events", () =>
        {
            if (_hLicenseStateChanged == null) return;
            LicenseManager.StateChanged -= _hLicenseStateChanged;
            _hLicenseStateChanged = null;
        });
    }

    /// <summary>
    /// Background-check the EULA and, on success, force a redraw of the
    /// license-gated node so EulaChecked flips true without the user clicking.
    /// A failed check is silent — the runtime keeps whatever content it had
    /// loaded earlier.
    /// </summary>
    private void SyncEulaFromServer(string licenseNodeId)
    {
        // Fire-and-forget on the thread pool. An exception or a false result from the check ends
        // it quietly.
        _ = Task.Run(async () =>
        {
            bool ok;
            try
            {
                // With ConfigureAwait(false) the rest runs on a pool thread, so runtime work below
                // is posted to the UI thread.
                ok = await Aperture.NodeGraph.Core.License.EulaManager.CheckAsync().ConfigureAwait(false);
            }
            catch { return; }
            // Only a successful check re-executes the node and re-fires StateChanged.
            if (!ok)
                return;
            try
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    var rt = ActiveRuntime;
                    if (rt == null) return;
                    rt.ForceDirty(licenseNodeId);
                    rt.Execute();
                });
            }
            catch { }
            // Re-fire StateChanged so panels re-bind with the fresh EULA
            // text — otherwise the footer's Accept button keeps the content
            // it cached when the panel opened, and clicking Accept stamps
            // the wrong version.
            Aperture.NodeGraph.Core.License.LicenseManager.NotifyStateChanged();
        });
    }


    // ── Construction ─────────────────────────────────────────────────────────

    public static ShellHost Load(string shellDir, NodeRegistry registry)
    {
        // Used only in log labels and messages.
        var shellName = Path.GetFileName(shellDir);
        var ngraphPath = Path.Combine(shellDir, "graph.ngraph");

        if (!File.Exists(ngraphPath))
            throw new FileNotFoundException("graph.ngraph not found", ngraphPath);

        GraphDefinition? authored;
        ModuleResolver moduleResolver;
        List<string> resolvedModulePaths;
        GraphDefinition flatGraph;
        IReadOnlyList<AvailableUpdate> availableUpdates;
        GraphRuntime runtime;

        FormSchema? schema;
        string? formPath;
        FormSchema schema2;

        using (DiagLog.Time($"      ParseGraph {shellName}"))
        {
            // If graph.ngraph has a crash sentinel OR is corrupt (partial write),
            // recover from the branch HEAD commit.
            var sentinelPresent = File.Exists(ngraphPath + ".saving");
            // FlushWorkingFile creates the ".saving" sentinel before writing graph.ngraph and
            // deletes it after. A leftover sentinel means the last write did not finish.
            GraphDefinition? parsed = null;
            if (!sentinelPresent)
            {
                // A parse failure is handled like a sentinel: the graph is recovered from history.
                try { parsed = GraphDefinition.LoadFromPath(ngraphPath); }
                catch { sentinelPresent = true; }
            }
            if (sentinelPresent || parsed == null)
            {
                var recHistory = GraphHistory.ForGraphDir(shellDir);
                // Without a HEAD, history's own Recover is tried.
                var recHead = recHistory.Head ?? recHistory.Recover();
                if (recHead != null)
                    parsed = recHistory.GetDefinition(recHead);
                // If recovery finds nothing, Load throws, so it never returns a host without a
                // graph.
                if (parsed != null)
                    DiagLog.Warn($"[Shell] Working copy corrupt — recovered '{shellName}' from history commit {recHead![..Math.Min(8, recHead.Length)]}");
                else
                    throw new InvalidOperationException($"graph.ngraph is corrupt and history is empty — cannot load '{shellName}'");
            }
            authored = parsed;
        }

        // Set up resolver
        moduleResolver = BuildDefaultModuleResolver();

        // Resolve module references, detect updates, and expand
        resolvedModulePaths = new List<string>();
        // Mutates authored in place (pruning stripped nodes and resolving references) and fills
        // resolvedModulePaths for the watchers.
        flatGraph = ResolveAndExpand(authored, shellDir, moduleResolver, shellName, resolvedModulePaths);

        // Detect and surface available module updates
        availableUpdates = ModuleUpdateDetector.Detect(authored, shellDir, moduleResolver);
        foreach (var upd in availableUpdates)
            DiagLog.Info($"[Shell] Module update available: {upd.ReferencedPath} — " +
                           $"in use {upd.PinnedVersion ?? upd.LatestVersion}, LATEST {upd.LatestVersion}");

        // Build the runtime and run a light pass so the form can be derived
        // from live node outputs.
        runtime = new GraphRuntime(flatGraph, registry);
        using (DiagLog.Time($"      runtime.Execute {shellName}"))
            runtime.ExecuteSkipHeavy(deferHeavyNodes: true);

        // Determine form schema: synthetic from ng.form.root, or explicit form.schema.json
        using (DiagLog.Time($"      FormDeriver.Derive {shellName}"))
            schema = FormDeriver.Derive(flatGraph, runtime);

        // A null derive result means the graph has no form root, so Load then requires
        // form.schema.json.
        if (schema != null)
        {
            // Graph-derived shells never have a form.schema.json file; their
            // form is re-derived in ReloadGraph when the .ngraph changes.
            var host = new ShellHost(shellDir, registry, schema, authored, flatGraph, runtime, moduleResolver, isGraphDerived: true);
            host._availableUpdates = availableUpdates;
            host.InstallWatchers();
            host.RefreshModuleWatchers(resolvedModulePaths);
            host.SubscribeLicenseEvents();
            host.SubscribeDocEvents();
            host.RaisePlaceholderWarnings();
            // Prune + flush any stale/orphan wires left in the on-disk graph.ngraph so
            // every downstream consumer reads a clean graph instead of dangling
            // wires. Done at load, before any sync/save, so the rewrite is
            // self-consistent.
            host.ReconcileWorkingCopyOnLoad();
            return host;
        }

        // Fall back to explicit form.schema.json
        formPath = Path.Combine(shellDir, "form.schema.json");
        if (!File.Exists(formPath))
            throw new FileNotFoundException("No form.schema.json and no ng.form.root node found", formPath);

        // A malformed file throws here and Load fails.
        using (DiagLog.Time($"      ParseFormSchema {shellName}"))
            schema2 = FormSchema.FromJson(File.ReadAllText(formPath));

        var host2 = new ShellHost(shellDir, registry, schema2, authored, flatGraph, runtime, moduleResolver, isGraphDerived: false);
        host2._availableUpdates = availableUpdates;
        host2.InstallWatchers();
        host2.RefreshModuleWatchers(resolvedModulePaths);
        host2.SubscribeLicenseEvents();
        host2.SubscribeDocEvents();
        host2.RaisePlaceholderWarnings();
        // Prune + flush any stale/orphan wires left in the on-disk graph.ngraph.
        host2.ReconcileWorkingCopyOnLoad();
        return host2;
    }

    private ShellHost(
        string              shellDir,
        NodeRegistry        registry,
        FormSchema          schema,
        GraphDefinition     authoring,
        GraphDefinition     flatGraph,
        GraphRuntime        runtime,
        ModuleResolver      moduleResolver,
        bool                isGraphDerived)
    {
        _shellDir      = shellDir;
        _registry      = registry;
        _isGraphDerived = isGraphDerived;
        // Decided once per host from the folder path.
        _repoManaged = ShellPersistencePolicy.IsRepoManaged(shellDir);
        Schema         = schema;
        _graph         = authoring;
        _flatGraph     = flatGraph;
        // An independent copy, so later in-place prunes and resolves on _graph never reach the
        // reset base.
        _baseGraph     = GraphDefinition.FromJson(authoring.ToJson()); // fresh copy for reset
        _runtime       = runtime;
        // The lambda is evaluated per run, so the queue follows the canvas runtime while synced
        // and the shell runtime otherwise. ExecutionCompleted may fire off the UI thread, and
        // SeedMissingDocEventSignatures posts its work itself.
        _queue         = new GraphExecutionQueue(() => _ng?.ActiveRuntime ?? _runtime);
        // Re-run the doc-event signature gap-fill whenever the queue goes idle,
        // so signatures track live geometry/layer state after each solve.
        _queue.ExecutionCompleted += SeedMissingDocEventSignatures;
        _bridge        = new FormBridge(runtime, _queue);
        // Created on the load-time bridge; later bridges are handed over with UpdateBridge.
        Renderer       = FormRendererFactory.Create(schema, _bridge);
        _moduleResolver = moduleResolver;
    }

    internal Dictionary<string, SubnetworkCardInfo> BuildSubnetworkCardMap()
    {
        var map = new Dictionary<string, SubnetworkCardInfo>(StringComparer.Ordinal);
        foreach (var node in _graph.Nodes)
        {
            // Only subnetwork nodes get cards.
            if (!node.IsSubnetwork)
                continue;

            var body = node.Subnetwork;
            // Keyed by authoring node id; a duplicate id keeps the last node.
            map[node.Id] = new SubnetworkCardInfo
            {
                NodeId               = node.Id,
                ExposedInputs        = body.ExposedInputs.ConvertAll(
                    p => new SubnetPortInfo(p.OuterName, p.PortType, p.IsList, p.InnerNodeId, p.InnerPort)).ToArray(),
                ExposedOutputs       = body.ExposedOutputs.ConvertAll(
                    p => new SubnetPortInfo(p.OuterName, p.PortType, p.IsList, p.InnerNodeId, p.InnerPort)).ToArray(),
                PromotedParameters   = body.PromotedParameters.ConvertAll(
                    p => p.OuterName).ToArray(),
                ReferencedPath       = body.ReferencedPath,
                ReferencedVersion    = body.ReferencedVersion,
                IsModuleRef          = body.IsReferenced
            };
        }

        return map;
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static ModuleResolver BuildDefaultModuleResolver()
    {
        // Default search roots: local app data + plug-in Modules folder.
        var appDataModules = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aperture", "Modules");
        // With no assembly directory, this root becomes the relative path "Modules".
        var pluginModules = Path.Combine(
            Path.GetDirectoryName(typeof(ShellHost).Assembly.Location) ?? "", "Modules");

        // The app-data root is listed first, then the plug-in folder.
        return new ModuleResolver(new[] { appDataModules, pluginModules });
    }

    /// <summary>
    /// Resolve all subnetwork module references in <paramref name="authoring"/>, validate, and flatten.
    /// Resolution warnings and validation errors are logged but do not stop execution.
    /// </summary>
    private static GraphDefinition ResolveAndExpand(
        GraphDefinition authoring,
        string          shellDir,
        ModuleResolver resolver,
        string          shellName,
        List<string>    resolvedModulePaths)
    {
        // License-education nodes must not be part of a shipped graph on disk.
        GraphHygiene.PruneProductStripped(authoring, shellName);

        // Stripped nodes are removed before resolving, so their module references are never
        // loaded.
        var warnings = new List<string>();
        using (DiagLog.Time($"      ResolveModules {shellName}"))
            resolver.ResolveAllReferences(authoring, shellDir, warnings, resolvedModulePaths);
        foreach (var w in warnings)
            DiagLog.Warn($"[Shell] {w}");

        using (DiagLog.Time($"      ValidateSubnets {shellName}"))
        {
            // Validation errors are only logged here. CommitNow runs the same validator and
            // refuses to commit.
            var validationErrors = SubnetworkValidator.Validate(authoring);
            foreach (var e in validationErrors)
                DiagLog.Warn($"[Shell] {e}");
        }

        using (DiagLog.Time($"      FlatExpand {shellName}"))
            return FlatExpander.Expand(authoring);
    }

    // ── Doc-event reactivity: evaluation capstone ──

    /// <summary>Scan the active runtime for doc-event-triggered value-reading nodes
    /// (cached per runtime instance for a few seconds).</summary>
    private IReadOnlyList<(string Id, Aperture.NodeGraph.Core.Interfaces.IDocEventTriggeredNode Node)> DocEventNodes()
    {
        var rt = ActiveRuntime;
        if (rt == null)
            return Array.Empty<(string, Aperture.NodeGraph.Core.Interfaces.IDocEventTriggeredNode)>();
        var now = DateTime.UtcNow;
        // Rescans when nothing is cached, the runtime instance changed, or the list is over 3 s
        // old. Example: the same runtime queried at 0 s and 2 s reuses the scan; at 4 s it
        // rescans.
        if (_docEventNodes == null || !ReferenceEquals(rt, _docEventNodesRt) ||
            (now - _docEventNodesAt).TotalSeconds > 3)
        {
            _docEventNodes = rt.DocEventTriggeredNodes();
            _docEventNodesRt = rt;
            _docEventNodesAt = now;
        }
        return _docEventNodes;
    }

    /// <summary>Per-event routing: filter declaring nodes by event-kind union and
    /// relevance predicate, then quiet-batch per event kind.</summary>
    private void RouteDocEvent(in Aperture.NodeGraph.Core.Interfaces.DocEventInfo info)
    {
        // EndOpenDocument schedules checks for both kinds, so dropping these events loses nothing.
        if (_docOpenInProgress)
            return; // a doc is opening — open-time evaluation covers the entry
        // Suppressed events are counted, and ReleasedAfterDrops later schedules checks for both
        // kinds.
        if (Aperture.NodeGraph.Core.DocEventSuppression.IsActive)
        {
            Aperture.NodeGraph.Core.DocEventSuppression.NoteDropped();
            return; // batch CAD-component geometry ingest — covered by the caller's explicit check
        }
        // int.MaxValue marks that no listener is interested.
        int minQuiet = int.MaxValue;
        foreach (var (_, node) in DocEventNodes())
        {
            // DocTriggerEvents is a flag set; a node ignores kinds it did not declare.
            if ((node.DocTriggerEvents & info.Kind) == 0)
                continue;
            if (node is Aperture.NodeGraph.Core.Interfaces.IDocEventFilterNode f)
            {
                bool relevant;
                try { relevant = f.IsDocEventRelevant(in info); }
                catch { relevant = true; } // an exploding predicate must not suppress the check
                if (!relevant)
                    continue;
                // Each filter node's quiet time is floored at 100 ms, and the smallest one wins.
                // Example: QuietMs of 20 and 300 give 100 ms.
                minQuiet = Math.Min(minQuiet, Math.Max(100, f.QuietMs));
            }
            else
            {
                minQuiet = Math.Min(minQuiet, info.Kind == Aperture.NodeGraph.Core.Interfaces.DocEventKinds.LayerTable
                    ? DefaultLayerQuietMs : DefaultGeomQuietMs);
            }
        }
        if (minQuiet == int.MaxValue)
            return; // no declared listener wants this kind (or all filtered out)
        // Every non-layer kind shares the geometry timer and is checked as Geometry.
        if (info.Kind == Aperture.NodeGraph.Core.Interfaces.DocEventKinds.LayerTable)
            ScheduleDocEventCheck(ref _layerEvalTimer, minQuiet, Aperture.NodeGraph.Core.Interfaces.DocEventKinds.LayerTable);
        else
            ScheduleDocEventCheck(ref _geomEvalTimer, minQuiet, Aperture.NodeGraph.Core.Interfaces.DocEventKinds.Geometry);
    }

    /// <summary>End-of-batch check (UI thread): for each declaring node matching the
    /// settled kind, compare signature to last evaluated. A changed non-scoped node
    /// queues a full background re-execute; changed scoped nodes are triggered
    /// individually, or through an auto-resolve full solve when any of them is not
    /// scoped right now. Values are never cached: the solve re-reads.</summary>
    private void CheckDocEventNodes(Aperture.NodeGraph.Core.Interfaces.DocEventKinds kind)
    {
        var rt = ActiveRuntime;
        var doc = RhinoDoc.ActiveDoc;
        if (rt == null || doc == null)
            return;
        DiagLog.Info($"[Shell] doc-event check ({kind})");
        bool anyChanged = false;
        bool autoFull = false; // a changed scoped node is not scoped right now ⇒ the full solve runs
        List<string>? scopedChanged = null;
        // Reads the runtime's node list directly rather than the 3 s cache.
        foreach (var (id, node) in rt.DocEventTriggeredNodes())
        {
            if ((node.DocTriggerEvents & kind) == 0)
                continue;
            string sig;
            // A failing signature skips the node and leaves its stored signature untouched.
            try { sig = node.ComputeDocSignature(doc); }
            catch (Exception ex) { DiagLog.Error($"[Shell] doc signature failed for {id}", ex); continue; }
            if (_docEventSignatures.TryGetValue(id, out var prev))
            {
                if (prev != sig)
                {
                    // The new signature is stored before dispatch, so the same change is never
                    // dispatched twice.
                    _docEventSignatures[id] = sig;
                    if (node is Aperture.NodeGraph.Core.Interfaces.IDocEventScopedNode scoped)
                    {
                        (scopedChanged ??= new List<string>()).Add(id);
                        if (!ScopedNow(id, scoped))
                            autoFull = true;
                    }
                    else
                    {
                        anyChanged = true;
                    }
                }
            }
            else if (sig.Length != 0)
            {
                _docEventSignatures[id] = sig; // baseline at first check — no event, no solve
            }
            // else: no source resolved at this check — keep NO baseline. Baselining here
            // would swallow a doc change that lands before the source's first valid state,
            // missing the edit that gives the source its first content.
        }
        // When a non-scoped node changed, only the full background re-execute is queued, and
        // scoped triggers are not dispatched.
        if (anyChanged)
        {
            DiagLog.Info($"[Shell] doc change relevant to graph ({kind}) — queueing background re-execute");
            try { _queue.EnqueueSupersedingAsync(default); }
            catch (Exception ex) { DiagLog.Error("[Shell] doc-event enqueue failed", ex); }
        }
        else if (scopedChanged != null)
        {
            DiagLog.Info($"[Shell] doc change relevant to scoped node(s) ({kind}) — triggering {string.Join(", ", scopedChanged)}"
                + (autoFull ? " + auto-resolve" : ""));
            // Off the UI thread: waiting on the queue can block for the duration
            // of the foreground solve.
            _ = System.Threading.Tasks.Task.Run(() => DispatchScopedAsync(scopedChanged, autoFull));
        }
    }

    /// <summary>IsScopedNow guarded: an exploding predicate defaults to TRUE (stay
    /// scoped).</summary>
    private static bool ScopedNow(string nodeId, Aperture.NodeGraph.Core.Interfaces.IDocEventScopedNode node)
    {
        try { return node.IsScopedNow; }
        catch (Exception ex)
        {
            DiagLog.Error($"[Shell] IsScopedNow failed for {nodeId} — staying scoped", ex);
            return true;
        }
    }

    /// <summary>
    /// Gap-fill: every declaring node WITHOUT a signature gets a baseline at the CURRENT
    /// doc state. Runs on the UI thread whenever the execution queue goes idle.
    /// Missing-signature only (never overwrites); empty signatures are not recorded.
    /// </summary>
    internal void SeedMissingDocEventSignatures()
    {
        try
        {
            // Queue-idle notifications may arrive off the UI thread, so the work is posted.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    var rt = ActiveRuntime;
                    var doc = RhinoDoc.ActiveDoc;
                    if (rt == null || doc == null)
                        return;
                    int seeded = 0;
                    foreach (var (id, node) in DocEventNodes())
                    {
                        if (_docEventSignatures.ContainsKey(id))
                            continue;
                        string sig;
                        try { sig = node.ComputeDocSignature(doc); } catch { continue; }
                        if (sig.Length != 0)
                        {
                            _docEventSignatures[id] = sig;
                            seeded++;
                        }
                    }
                    if (seeded > 0)
                        DiagLog.Info($"[Shell] doc-event signatures gap-fill seeded ({seeded})");
                }
                catch (Exception ex)
                {
                    DiagLog.Error("[Shell] doc-event seed failed", ex);
                }
            });
        }
        catch { }
    }

    private void ScheduleDocEventCheck(ref Timer? timer, int quietMs,
        Aperture.NodeGraph.Core.Interfaces.DocEventKinds kind)
    {
        // Created once per field, with its kind as the timer state. Later calls reuse the timer
        // unchanged, so each timer field must always be scheduled with the same kind.
        timer ??= new Timer(s =>
        {
            var k = (Aperture.NodeGraph.Core.Interfaces.DocEventKinds)s!;
            try
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    try { CheckDocEventNodes(k); }
                    catch (Exception ex) { DiagLog.Error("[Shell] doc-event check failed", ex); }
                });
            }
            catch { }
        }, kind, Timeout.Infinite, Timeout.Infinite);
        // Every event restarts the window. Example: events every 100 ms with a 250 ms quiet time
        // run one check 250 ms after the last event.
        timer.Change(quietMs, Timeout.Infinite); // (re-)arm: restarts the quiet window
    }

    /// <summary>
    /// Scoped nodes whose doc signature changed: with auto-resolve, mark them
    /// pending and queue one superseding full solve; otherwise queue a scoped
    /// trigger per node.
    /// </summary>
    private async System.Threading.Tasks.Task DispatchScopedAsync(List<string> scopedChanged, bool autoFull)
    {
        if (autoFull)
        {
            // Let the scoped nodes show "resolving…" before the full solve runs.
            NotifyResolvePending(scopedChanged);
            // The full solve exists only to propagate the scoped nodes' new data,
            // so it runs as an ambient pass.
            SolverProgressState.NextRunAmbient = true;
            DiagLog.Info("[Shell] auto-resolve on — queueing superseding re-execute");
            try
            {
                await _queue.EnqueueSupersedingAsync(default);
            }
            catch (OperationCanceledException)
            {
                // A newer edit superseded this run away — correct, not a fault.
                DiagLog.Info("[Shell] auto-resolve run superseded by a newer edit");
            }
            catch (Exception ex)
            {
                SolverProgressState.NextRunAmbient = false;
                DiagLog.Error("[Shell] auto-resolve enqueue failed", ex);
            }
            return;
        }
        // Each node gets a scoped solve with itself as sole seed.
        foreach (var id in scopedChanged)
        {
            try
            {
                // Awaited one at a time, so the triggers run in list order, each after the
                // previous one is done.
                await _queue.EnqueueTriggerAsync(id, default, false);
            }
            catch (Exception ex)
            {
                DiagLog.Error($"[Shell] scoped doc-event trigger failed for {id}", ex);
            }
        }
    }

    /// <summary>Let each scoped node whose doc signature just changed know a re-trigger
    /// is coming, so it shows "resolving…" instead of a stale success. Only the changed
    /// nodes are touched.</summary>
    private void NotifyResolvePending(List<string> scopedChanged)
    {
        var rt = ActiveRuntime;
        if (rt == null || scopedChanged.Count == 0)
            return;
        foreach (var (id, node) in rt.DocEventTriggeredNodes())
        {
            // Only the nodes listed as changed are notified.
            if (!scopedChanged.Contains(id))
                continue;
            if (node is Aperture.NodeGraph.Core.Interfaces.IDocEventScopedNode scoped)
            {
                try { scoped.OnResolvePending(); }
                catch (Exception ex) { DiagLog.Error($"[Shell] OnResolvePending failed for {id}", ex); }
            }
        }
    }

    private static string? LayerPathOf(RhinoDoc? doc, int layerIndex)
    {
        // Null when there is no document, no layer at that index, or the lookup throws. Filters
        // then receive a null layer path.
        try { return doc?.Layers.FindIndex(layerIndex)?.FullPath; }
        catch { return null; }
    }

    private static DocEventInfo GeomInfo(Rhino.DocObjects.RhinoObject o)
        => new DocEventInfo(DocEventKinds.Geometry, o.Id, (uint)o.ObjectType,
            LayerPathOf(o.Document, o.Attributes.LayerIndex));

    /// <summary>Subscribe to Rhino document events and route them to the
    /// doc-event-triggered nodes; runs an initial check for both kinds.</summary>
    private void SubscribeDocEvents()
    {
        // After a batch that dropped events, both kinds are re-checked with the default quiet
        // times.
        _hReleasedAfterDrops = () =>
        {
            ScheduleDocEventCheck(ref _layerEvalTimer, DefaultLayerQuietMs, DocEventKinds.LayerTable);
            ScheduleDocEventCheck(ref _geomEvalTimer, DefaultGeomQuietMs, DocEventKinds.Geometry);
        };
        Aperture.NodeGraph.Core.DocEventSuppression.ReleasedAfterDrops += _hReleasedAfterDrops;

        _hLayer = OnLayerTableEvent;
        RhinoDoc.LayerTableEvent += _hLayer;

        _hAdd = (_, e) =>
        {
            var info = GeomInfo(e.TheObject);
            RouteDocEvent(in info);
        };
        _hDelete = (_, e) =>
        {
            var info = GeomInfo(e.TheObject);
            RouteDocEvent(in info);
        };
        _hUndelete = (_, e) =>
        {
            var info = GeomInfo(e.TheObject);
            RouteDocEvent(in info);
        };
        _hReplace = (_, e) =>
        {
            var info = GeomInfo(e.NewRhinoObject);
            RouteDocEvent(in info);
        };
        RhinoDoc.AddRhinoObject += _hAdd;
        RhinoDoc.DeleteRhinoObject += _hDelete;
        RhinoDoc.UndeleteRhinoObject += _hUndelete;
        RhinoDoc.ReplaceRhinoObject += _hReplace;

        _hModifyAttrs = OnModifyObjectAttributes;
        RhinoDoc.ModifyObjectAttributes += _hModifyAttrs;
        _hBeforeTransform = OnBeforeTransformObjects;
        RhinoDoc.BeforeTransformObjects += _hBeforeTransform;

        _hBeginOpen = (_, _) =>
        {
            // Drops the previous document's baselines. Events raised while the file opens are
            // ignored by RouteDocEvent.
            _docOpenInProgress = true;
            _docEventSignatures.Clear();
        };
        RhinoDoc.BeginOpenDocument += _hBeginOpen;
        _hEndOpen = (_, _) =>
        {
            _docOpenInProgress = false;
            // Cleared again, so the first check after opening only records baselines against the
            // new document and queues no solve.
            _docEventSignatures.Clear();
            ScheduleDocEventCheck(ref _layerEvalTimer, DefaultLayerQuietMs, DocEventKinds.LayerTable);
            ScheduleDocEventCheck(ref _geomEvalTimer, DefaultGeomQuietMs, DocEventKinds.Geometry);
        };
        RhinoDoc.EndOpenDocument += _hEndOpen;

        OnTeardown("doc events", UnsubscribeDocEvents);

        // Baseline signatures against the document as it is now.
        try
        {
            // Signatures start empty, so this first check records baselines and dispatches
            // nothing.
            CheckDocEventNodes(DocEventKinds.LayerTable);
            CheckDocEventNodes(DocEventKinds.Geometry);
        }
        catch { }
    }

    private void UnsubscribeDocEvents()
    {
        if (_hReleasedAfterDrops != null)
            Aperture.NodeGraph.Core.DocEventSuppression.ReleasedAfterDrops -= _hReleasedAfterDrops;
        if (_hLayer != null)
            RhinoDoc.LayerTableEvent -= _hLayer;
        if (_hAdd != null)
            RhinoDoc.AddRhinoObject -= _hAdd;
        if (_hDelete != null)
            RhinoDoc.DeleteRhinoObject -= _hDelete;
        if (_hUndelete != null)
            RhinoDoc.UndeleteRhinoObject -= _hUndelete;
        if (_hReplace != null)
            RhinoDoc.ReplaceRhinoObject -= _hReplace;
        if (_hModifyAttrs != null)
            RhinoDoc.ModifyObjectAttributes -= _hModifyAttrs;
        if (_hBeforeTransform != null)
            RhinoDoc.BeforeTransformObjects -= _hBeforeTransform;
        if (_hBeginOpen != null)
            RhinoDoc.BeginOpenDocument -= _hBeginOpen;
        if (_hEndOpen != null)
            RhinoDoc.EndOpenDocument -= _hEndOpen;

        // Fields are nulled so a second call does nothing.
        _hReleasedAfterDrops = null;
        _hLayer = null;
        _hAdd = null;
        _hDelete = null;
        _hUndelete = null;
        _hReplace = null;
        _hModifyAttrs = null;
        _hBeforeTransform = null;
        _hBeginOpen = null;
        _hEndOpen = null;
    }

    private void OnLayerTableEvent(object? sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
    {
        // Layer events carry no object: an empty id, type 0 and no layer path.
        var info = new DocEventInfo(DocEventKinds.LayerTable, Guid.Empty, 0u, null);
        RouteDocEvent(in info);
    }

    private void OnModifyObjectAttributes(object? sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
    {
        // Routed with the new layer first; the old layer follows only when it differs.
        var info = new DocEventInfo(DocEventKinds.Geometry, e.RhinoObject.Id, (uint)e.RhinoObject.ObjectType,
            LayerPathOf(e.Document, e.NewAttributes.LayerIndex));
        RouteDocEvent(in info);
        // A layer move also concerns listeners filtering on the old layer.
        if (e.OldAttributes.LayerIndex != e.NewAttributes.LayerIndex)
        {
            info = new DocEventInfo(DocEventKinds.Geometry, e.RhinoObject.Id, (uint)e.RhinoObject.ObjectType,
                LayerPathOf(e.Document, e.OldAttributes.LayerIndex));
            RouteDocEvent(in info);
        }
    }

    private void OnBeforeTransformObjects(object? sender, Rhino.DocObjects.RhinoTransformObjectsEventArgs e)
    {
        var objects = e.Objects;
        // With nothing selected, nothing is routed.
        if (objects == null || objects.Length == 0)
            return;
        DocEventInfo info;
        // Large selections route as one anonymous geometry event.
        if (objects.Length > 256)
        {
            // The anonymous event has an empty id, type 0 and no layer, so filter predicates see
            // no object detail.
            info = new DocEventInfo(DocEventKinds.Geometry, Guid.Empty, 0u, null);
            RouteDocEvent(in info);
            return;
        }
        foreach (var o in objects)
        {
            if (o == null)
                continue;
            info = GeomInfo(o);
            RouteDocEvent(in info);
        }
    }

    /// <summary>Live canonical slice of persisted form state from the active runtime.
    /// <c>null</c> when no runtime is bound.</summary>
    private IReadOnlyDictionary<string, object>? CaptureInputFormSnapshot()
        => ActiveRuntime?.GetPersistableFormValueSnapshot();

    /// <summary>Called when canvas broadcasts a detailed topology change. Handles node moves
    /// without re-deriving the form.</summary>
    private void OnCanvasGraphChangedDetailed(Aperture.NodeGraph.Conduit.GraphChangeKind kind)
    {
        // Skip ONLY the hot-reload frame (inner ReplaceGraph re-serializing our
        // own runtime mid-reload) — marking dirty there would be spurious.
        // Every OTHER edit marks the shell dirty.
        if (_inHotReload)
            return;

        // Layout moves mark the shell dirty too.
        _graphDirtyAfterLastCommit = true;

        // The canvas GraphChanged event has ALREADY mutated the live graph.
        // Adopt the active runtime's live graph (unless the authoring graph
        // holds subnetworks, whose flat form differs from it); moves leave the
        // form alone.
        var rt = _ng?.ActiveRuntime;
        if (rt == null)
            return;
        var liveGraph = rt.Graph;
        if (liveGraph == null)
            return;

        var isMove = kind == GraphChangeKind.Layout;
        // Adopted for moves as well, so node positions reach _graph. _flatGraph is not touched
        // here.
        if (!_graph.Nodes.Any(n => n.IsSubnetwork))
            _graph = liveGraph;

        if (!isMove)
        {
            // Topology change (node add/remove, wire): rederive the form from the
            // live graph, content-rebuilding only when its shape changed.
            var newForm = FormDeriver.Derive(liveGraph, rt);

            if (newForm != null)
            {
                var newSig = SchemaSignature(newForm);
                // On the first derive _lastSchemaSignature is null, so the content is rebuilt.
                var contentChanged = newSig != _lastSchemaSignature;
                // Called even without a content change, so the bridge follows the live runtime.
                UpdateDerivedForm(newForm, rt, rebuildContent: contentChanged);
                if (contentChanged)
                    _lastSchemaSignature = newSig;
            }
        }

        // Both are debounced: the doc save fires after 500 ms of quiet, and the working-file flush
        // after 800 ms.
        ScheduleLiveSaveToActiveDoc();
        ScheduleWorkingFileFlush();
    }

    // Stable signature of the derived form's shape + dispatch-relevant content.
    // Ignores parameter defaults and values. Section button labels do count;
    // top-level action labels are included too.
    private static string SchemaSignature(Aperture.NodeGraph.Shell.Models.FormSchema s)
    {
        // Example: a title "T" with no style, one default section s1 (order 0) holding control c1
        // (Slider) and action a1 "Run", plus top-level action a2 "Go", gives
        // "T||[s1:default:0:False(c1=Slider,)A(a1=Run,)/]Aa2=Go/".
        var sb = new System.Text.StringBuilder();
        sb.Append(s.Title).Append('|').Append(s.Style?.Layout ?? "").Append('|');
        foreach (var sec in s.Sections)
        {
            // USER draggable column width MUST contribute, else the drag never
            // rebuilds the column content at the new width (the surface resizes
            // only because Renderer.Rebuild fires on a signature change).
            sb.Append('[').Append(sec.Id).Append(':').Append(sec.Type).Append(':').Append(sec.Order)
              .Append(':').Append(sec.ScaleWidth);
            if (sec.Type == "node-repeatable")
            {
                // node-section snapshot is uniform — the renderer iterates
                // inputs at build time, so the signature doesn't
                // contribute per-control state. Just close the bracket
                // and move on.
                sb.Append(']');
            }
            else
            {
                sb.Append('(');
                foreach (var ctl in sec.Controls)
                    sb.Append(ctl.Id).Append('=').Append(ctl.Type).Append(',');
                sb.Append(")A(");
                foreach (var act in sec.Actions)
                    sb.Append(act.Id).Append('=').Append(act.Label).Append(',');
                sb.Append(")/");
                if (sec.Children != null)
                    sb.Append(string.Join(",", sec.Children));
                sb.Append(']');
            }
        }
        foreach (var a in s.Actions)
            sb.Append('A').Append(a.Id).Append('=').Append(a.Label).Append('/');
        return sb.ToString();
    }

    /// <summary>Called from UI thread when a custom control reports a value change.</summary>
    private void OnFormValueChanged()
    {
        MarkGraphDirty();
        ScheduleLiveSaveToActiveDoc();
    }

    /// <summary>Debounced live save: coalesce rapid widget edits into one doc write.
    /// The save runs on the UI thread — it evaluates form-input nodes, which are not
    /// thread-safe.</summary>
    private void ScheduleLiveSaveToActiveDoc()
    {
        // Disposing the pending timer restarts the 500 ms window on every call.
        _liveSaveDebounce?.Dispose();
        _liveSaveDebounce = new Timer(_ =>
        {
            try
            {
                RhinoApp.InvokeOnUiThread(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    // With no active document, nothing is saved.
                    if (doc != null)
                        SaveToDoc(doc);
                });
            }
            catch (Exception ex)
            {
                DiagLog.Warn("[Shell] Live save-to-doc failed: " + ex.Message);
            }
        }, null, LiveSaveDebounceMs, Timeout.Infinite);
    }

    /// <summary>Canvas requested a form-only refresh (e.g., hydration persist after archetype load).
    /// Forces dirty form refreshables (without re-serializing unchanged params) and re-derives the form.</summary>
    private void OnFormRefreshRequested()
    {
        var rt = _ng?.ActiveRuntime;
        if (rt == null)
            return;

        var gDef = rt.Graph;
        if (gDef == null)
            return;

        // Force only form-reactive nodes dirty (not parameters — avoids re-serialization loop).
        rt.ForceDirtyFormRefreshables();
        rt.ExecuteSkipHeavy(deferHeavyNodes: false);

        // Recompute form schema from the just-executed graph for the form panel.
        var newForm = FormDeriver.Derive(gDef, rt);

        // Always a content rebuild here, unlike the canvas-change path, which compares signatures
        // first.
        if (newForm != null)
            UpdateDerivedForm(newForm, rt!, true);
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Subscriptions and watchers are undone first, before the objects their handlers use are
        // disposed.
        RunTeardown();
        _bridge?.Dispose();
        _queue.Dispose();
        Renderer.Dispose();
    }

    /// <summary>Write the LIVE persistable form snapshot to the document as the
    /// authoritative form state. Called from SaveToDoc. Stores the canonical input
    /// slice, not the full form snapshot: output-node widgets are transient and
    /// must not leak into document values.</summary>
    private void SaveFormValuesToDoc(RhinoDoc doc)
    {
        var liveSnapshot = CaptureInputFormSnapshot();
        // A missing or empty snapshot writes nothing, and the stored value stays.
        if (liveSnapshot == null || liveSnapshot.Count == 0)
            return;
        try
        {
            doc.Strings.SetString(DocSection, FormValuesKey,
                System.Text.Json.JsonSerializer.Serialize(liveSnapshot, _jsonOpts));
        }
        catch (Exception ex)
        {
            // Surface every failure — a silent form-value save failure can break a whole graph.
            DiagLog.Warn($"[Shell] '{Schema.Title}' SaveFormValuesToDoc failed: {ex.Message}");
        }
    }

    /// <summary>Load the document-stamped form values. <c>null</c> = no stamp
    /// (legacy doc) — caller falls back to legacy graph.ngraph sources.</summary>
    private IReadOnlyDictionary<string, object>? ReadDocFormValues(RhinoDoc doc)
    {
        var json = doc.Strings.GetValue(DocSection, FormValuesKey);
        // A null or empty string means no stamp.
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, _jsonOpts);
            // JsonElements are unwrapped into plain values before use.
            return raw?.ToDictionary(kv => kv.Key, kv => UnwrapJsonElement(kv.Value));
        }
        catch (Exception ex)
        {
            // A stamp that fails to parse is treated as absent.
            DiagLog.Warn($"[Shell] '{Schema.Title}' could not deserialize doc form values: {ex.Message}");
            return null;
        }
    }

    /// <summary>Legacy bridge: documents authored before the document became the
    /// form-state store carry form state in the graph or the form-state file. When
    /// NO doc stamp exists but legacy form data does, stamp the doc ONCE right here
    /// (for saved documents) and clear the graph's legacy form values.</summary>
    private void MigrateLegacyFormValuesIfNeeded(RhinoDoc doc,
        IReadOnlyDictionary<string, object>? resolved)
    {
        if (resolved == null || resolved.Count == 0)
            return;
        // Migrates only when the doc has no readable stamp. An unparseable stamp counts as absent
        // and is overwritten here.
        if (ReadDocFormValues(doc) != null)
            return;
        // REDUCE to the input slice before stamping, so output-node values
        // never get stamped into the document.
        var inputSlice = ReduceToInput(resolved);
        // Without a runtime, ReduceToInput returns the snapshot unreduced. Unsaved documents
        // (empty Path) are not stamped, but the graph's legacy values are still cleared below.
        if (!string.IsNullOrEmpty(doc.Path))
        {
            try
            {
                doc.Strings.SetString(DocSection, FormValuesKey,
                    System.Text.Json.JsonSerializer.Serialize(inputSlice, _jsonOpts));
            }
            catch (Exception ex)
            {
                DiagLog.Warn($"[Shell] legacy form-value migration failed: {ex.Message}");
            }
        }
        // Legacy graph form values may carry the same leakage — clear them
        // so the next flush writes a clean graph.
        if (_graph.FormValues.Count > 0)
            _graph.SetFormValues(new Dictionary<string, object>());
        DiagLog.Info($"[Shell] '{Schema.Title}' migrated {inputSlice.Count} legacy form value(s) to the document store.");
    }

    private IReadOnlyDictionary<string, object> ReduceToInput(
        IReadOnlyDictionary<string, object> snapshot)
        => ActiveRuntime?.ReduceFormSnapshot(snapshot) ?? snapshot;


    // ── Reset-to-base + restore refactor ──────────────────────────────────────

    /// <summary>Panel "Reset to current branch": discard uncommitted slider/edit
    /// changes and reload the shell's AUTHORED source (`_baseGraph`, the
    /// load-time snapshot) instead of the GraphHistory HEAD pointer. When
    /// <paramref name="doc"/> is supplied, doc-stored form values are resolved
    /// FIRST and replayed into the reset runtime.</summary>
    public void ResetToBase(RhinoDoc? doc = null)
    {
        // Fresh detached copy so _graph / _flatGraph don't share references with _baseGraph.
        var fresh = GraphDefinition.FromJson(_baseGraph.ToJson());
        // Without a document, no values are replayed. With preserveLiveFormValues false, the
        // runtime shows seeded defaults only.
        var snap  = doc is null ? null : ResolveCanonicalFormValues(doc);
        ReplaceGraphInShell(fresh, formSnapshot: snap, clearDirtyAfter: true,
                             preserveLiveFormValues: false);
        DiagLog.Info($"[Shell] Reset '{Schema.Title}' to base template "
            + $"(no doc graph state; {(snap != null ? snap.Count : 0)} form value(s) resolved from document).");
    }

    /// <summary>Replace the shell's authoring graph with a new one and propagate
    /// it through <c>_flatGraph</c>, the runtime, and (when the canvas is
    /// synced) the canvas, so both panel and canvas paint from it. Live form
    /// values carry over; the dirty flag is left as it is.</summary>
    public void ReplaceAuthoringGraph(GraphDefinition authoring)
    {
        ReplaceGraphInShell(authoring, formSnapshot: null, clearDirtyAfter: false,
                             preserveLiveFormValues: true);
    }

    private void ReplaceGraphInShell(GraphDefinition restoredAuthoring,
                                       IReadOnlyDictionary<string, object>? formSnapshot = null,
                                       bool clearDirtyAfter = true,
                                       bool preserveLiveFormValues = true)
    {
        // Runs only when the caller passed no snapshot and wants live values kept. Explicit
        // snapshots and resets skip it.
        if (formSnapshot == null && preserveLiveFormValues)
        {
            // Auto-capture BEFORE we tear the runtime down — once the runtime
            // is swapped below, the prior widget values are unrecoverable.
            formSnapshot = _ng?.ActiveRuntime?.GetFormValueSnapshot();
            if (formSnapshot == null || formSnapshot.Count == 0)
                formSnapshot = ResolveCanonicalFormValues(RhinoDoc.ActiveDoc);
            if (formSnapshot is { Count: > 0 })
                DiagLog.Info($"[ReplaceGraphInShell] auto-captured formSnapshot ({formSnapshot.Count} entries) — caller did not pass one.");
        }


        // Tear down this shell's OWNED conduits exactly once here:
        // ng.ReplaceGraph below must NOT conduit-dispose again (a double
        // teardown crashes nodes that are read after being disposed). This
        // path is about to install a FRESH runtime, so tearing down all owned
        // conduits here does not strand anything.
        NodeConduitRegistry.TearDownAll();
        // Resolve module references IN PLACE before FlatExpand, the same as
        // the from-disk path. Warnings are non-fatal (stale refs stay refs).
        var resolveWarnings = new List<string>();
        // Resolves in place on the caller's graph. The null path list means module watchers are
        // not refreshed here.
        _moduleResolver.ResolveAllReferences(restoredAuthoring, _shellDir, resolveWarnings, null);
        foreach (var w in resolveWarnings)
            DiagLog.Warn($"[Shell] {w}");
        // Retired/removed nodes are pruned at every UI load choke point, so a
        // branch switch or version restore can't bring a removed node back.
        GraphHygiene.PruneRetiredNodes(restoredAuthoring, Schema.Title);
        // product:strip policy: license-education nodes are stripped at
        // every choke point.
        GraphHygiene.PruneProductStripped(restoredAuthoring, Schema.Title);
        // Orphans in the authoring graph mark the shell dirty; orphans pruned from the flat graph
        // below do not.
        var orphans = GraphHygiene.PruneOrphanEdges(restoredAuthoring);
        if (orphans > 0)
        {
            DiagLog.Info($"[Shell] '{Schema.Title}' pruned {orphans} stale edge(s) from authoring graph — will be clean on next commit.");
            MarkGraphDirty(); // the working file + parent nav-bar overlay ("modified" glow)
        }

        var restoredFlat = FlatExpander.Expand(restoredAuthoring);
        GraphHygiene.PruneOrphanEdges(restoredFlat);

        // When synced, the canvas runtime is replaced. The shell's queue is adopted only if none
        // is attached, for example after a failed SyncToCanvas cleared it.
        if (_ng != null)
        {
            // Adopt the shell's queue so re-exec routes through it.
            if (_ng.Session.ExecutionQueue == null)
                _ng.Session.ExecutionQueue = _queue;

            // The fields switch before ReplaceGraph runs.
            _graph       = restoredAuthoring;
            _flatGraph   = restoredFlat;

            // Hold the queue before ReplaceGraph: it executes the runtime for the
            // fresh graph, and that FOREGROUND solve must not interleave with a
            // queued background re-execute from the previous graph.
            _queue.Hold();
            try
            {
                if (!_ng.ReplaceGraph(restoredFlat, out var err))
                {
                    DiagLog.Error($"[Shell] Restore ReplaceGraph failed: {err}", null);
                    // Returning here skips the placeholder warnings, the rebuild and the
                    // dirty-flag update below. The finally still resumes the queue.
                    return;
                }
                // Form-widget state persists in the Rhino doc, not graph.ngraph:
                // SEED the fresh runtime's registered FormInput defaults, then
                // replay the snapshot values on top.
                // If the shell was re-activated after its canvas was
                // deactivated, its bridge may be null. Without a bridge,
                // canvas-driven slider edits would go unrouted, so always
                // create one here if it is missing, and re-register the
                // canvas routing path.
                if (_bridge == null)
                {
                    var ng = _ng; // capture for lambda
                    _bridge = new FormBridge(ng.ActiveRuntime!, _queue);
                    _bridge.OnParameterChanged = OnFormValueChanged;
                    _bridge.MutateGraph = mutator => MutateThroughCanvas(ng, mutator);
                    Renderer.UpdateBridge(_bridge);
                    ActiveBridgeProvider.SetActive(_bridge);
                    DiagLog.Info("[Shell] Bridge created in ReplaceGraphInShell (SyncToCanvas had returned early).");
                }
                else
                {
                    _bridge.SetRuntime(_ng.ActiveRuntime!);
                }
                // Order: cast-migrate, seed defaults, replay the snapshot, run the light pass,
                // then queue the heavy pass.
                _ng.ActiveRuntime!.MigrateParameterValues(); // cast-migrate before seed/replay
                _ng.ActiveRuntime!.SeedFormDefaults(restoredFlat);
                if (formSnapshot != null)
                {
                    // Log what we're about to merge so divergence can be
                    // correlated with the panel's pre-merge snapshot.
                    DiagLog.Info($"[ReplaceGraphInShell] formSnapshot keys=[{string.Join(", ", formSnapshot.Keys.Select(k => $"{k[..Math.Min(8, k.Length)]}…={formSnapshot[k]?.GetType().Name ?? "null"}:{formSnapshot[k]?.ToString()?.Length ?? 0}ch"))}]");
                    _ng.ActiveRuntime!.MergeFormValues(formSnapshot);
                }
                _ng.ActiveRuntime!.ExecuteSkipHeavy(deferHeavyNodes: true);
                // Enqueued while still held, so it runs after Resume.
                _queue.Enqueue();
            }
            finally
            {
                // Release the hold — the light pass above and any queued solves
                // now run in FIFO order.
                _queue.Resume();
            }
        }

        else
        {
            // Panel-only shell — no canvas adoption, just refresh our local
            // runtime + bridge so the panel's run() flows pick up the restored graph.
            _graph       = restoredAuthoring;
            _flatGraph   = restoredFlat;
            // Panel-only: a new runtime is built from the registry each time.
            _runtime     = new GraphRuntime(restoredFlat, _registry);
            _runtime.MigrateParameterValues(); // cast-migrate before seed/replay
            _runtime.SeedFormDefaults(restoredFlat);
            if (formSnapshot != null)

                _runtime.MergeFormValues(formSnapshot);
            _runtime.ExecuteSkipHeavy(deferHeavyNodes: true);
            var oldBridge = _bridge;
            // No MutateGraph callback is set on this panel-only bridge.
            _bridge = new FormBridge(_runtime, _queue);
            _bridge.OnParameterChanged = OnFormValueChanged;
            Renderer.UpdateBridge(_bridge);
            oldBridge?.Dispose();
            ActiveBridgeProvider.SetActive(_bridge);
        }

        // Warnings read _runtime, so while synced they reflect the shell's own runtime, not the
        // canvas one. The rebuild posted next uses the current Schema; the form is not re-derived
        // here.
        RaisePlaceholderWarnings();

        // Defer the rebuild off the canvas drag thread.
        Eto.Forms.Application.Instance.AsyncInvoke(() => Renderer.Rebuild(Schema));
        // This runs last, so it also clears the dirty mark set by the orphan prune above.
        if (clearDirtyAfter)
            _graphDirtyAfterLastCommit = false;
    }

    // ── History (people .ngraph + commits) ────────────────────────────────────

    public IReadOnlyList<GraphCommit> HistoryList(int limit = 50) =>
        GraphHistory.ForGraphDir(_shellDir).List(limit);

    public IReadOnlyList<string> HistoryListBranches() =>
        GraphHistory.ForGraphDir(_shellDir).ListBranches();

    public string? HistoryBranchHead(string branch) =>
        GraphHistory.ForGraphDir(_shellDir).BranchHead(branch);

    public string HistoryCurrentBranch() =>
        GraphHistory.ForGraphDir(_shellDir).CurrentBranch;

    /// <summary>
    /// Authoritative branch reassignment. Rebinds <paramref name="branchName"/>'s
    /// head to a prior commit and, if that branch is the currently-checked-out
    /// one, reloads the working graph so the panel reflects the reset immediately.
    /// </summary>
    public void HistoryResetBranch(string branchName, string commitId)
    {
        // When the reset branch is the checked-out one this ALSO reloads the
        // working graph in-process, so the panel reflects the reset
        // IMMEDIATELY. Clearing the uncommitted-change flag mirrors a checkout.
        var history = GraphHistory.ForGraphDir(_shellDir);
        // The branch head moves even when another branch is checked out; only then is nothing
        // reloaded.
        history.SetBranchHead(branchName, commitId);
        DiagLog.Info($"[Shell] ResetBranch '{branchName}' → {commitId[..Math.Min(8, commitId.Length)]}");
        if (history.CurrentBranch != branchName)
            return;

        var rebound = history.GetDefinition(commitId);
        if (rebound == null)
            return;

        _previewedCommitId = null;
        // Live form values are carried over (the default).
        ReplaceGraphInShell(rebound, formSnapshot: null, clearDirtyAfter: true);
        // ReplaceGraphInShell can mark the shell dirty while pruning; the reset
        // state is the committed one, so clear it again.
        _graphDirtyAfterLastCommit = false;
    }

    public string? HistoryHeadCommit() => GraphHistory.ForGraphDir(_shellDir).Head;

    public void HistoryCreateBranch(string name, string? fromCommitId = null)
    {
        _previewedCommitId = null; // branch management ends any preview state
        var history = GraphHistory.ForGraphDir(_shellDir);
        var currentHead = history.Head;
        // Defaults to the current head; with no commits at all, it throws before anything changes.
        var from = fromCommitId ?? currentHead
            ?? throw new System.InvalidOperationException("No commits yet — cannot create a branch.");
        history.CreateBranch(name, from);
        history.SwitchBranch(name);
        // Reloads only when branching from another commit. Branching at HEAD keeps the working
        // copy, uncommitted edits included.
        if (from != currentHead)
        {
            var g = history.GetDefinition(from);
            if (g != null) ReplaceGraphInShell(g);
        }
        DiagLog.Info($"[Shell] Created and switched to branch '{name}' from {from[..Math.Min(8, from.Length)]}.");
    }

    public GraphCommit HistorySwitchBranch(string branch)
    {
        _previewedCommitId = null; // explicit branch switch ends any preview state
        var history = GraphHistory.ForGraphDir(_shellDir);
        // Head and graph are resolved before switching, so a branch without commits or a missing
        // commit throws with the current branch unchanged.
        var head = history.BranchHead(branch)
            ?? throw new System.InvalidOperationException($"Branch '{branch}' has no commits.");
        var g = history.GetDefinition(head)
            ?? throw new System.InvalidOperationException($"Commit {head[..Math.Min(8, head.Length)]} not found.");
        history.SwitchBranch(branch);
        ReplaceGraphInShell(g, formSnapshot: null, clearDirtyAfter: true);
        DiagLog.Info($"[Shell] Switched to branch '{branch}' @ {head[..Math.Min(8, head.Length)]}.");
        // Return the new branch's current head commit.
        return history.Get(head)!;
    }

    public void HistoryDeleteBranch(string name)
    {
        GraphHistory.ForGraphDir(_shellDir).DeleteBranch(name);
        DiagLog.Info($"[Shell] Deleted branch '{name}'.");
    }

    /// <summary>
    /// Rename a branch in-place. Returns <paramref name="newName"/>.
    /// </summary>
    public string HistoryRenameBranch(string oldName, string newName)
    {
        var history = GraphHistory.ForGraphDir(_shellDir);
        history.RenameBranch(oldName, newName);
        DiagLog.Info($"[Shell] Renamed branch '{oldName}' → '{newName}'.");
        return newName;
    }

    /// <summary>
    /// "Check Out" action. With a branch name: create a new branch (name made
    /// unique) at the commit, switch to it, load the commit and record a
    /// checkout commit. Without: preview the commit on the current branch and
    /// warn about scripts/assemblies changed since the snapshot.
    /// </summary>
    public GraphCommit? CheckoutCommit(string commitId, string? branchName = null)
    {
        var history = GraphHistory.ForGraphDir(_shellDir);
        var g = history.GetDefinition(commitId);
        // An unknown commit returns null and changes nothing.
        if (g == null) return null;

        if (branchName != null)
        {
            var name = branchName;
            // The name is made unique: if "fix" is taken, "fix-2" is tried, then "fix-3".
            var suffix = 2;
            while (history.ListBranches().Contains(name)) name = $"{branchName}-{suffix++}";
            history.CreateBranch(name, commitId);
            history.SwitchBranch(name);
            // The reload comes first, so the checkout commit records _graph after references are
            // resolved and retired nodes and orphan edges are pruned. It is committed without
            // CommitNow's validation, normalization or manifest.
            ReplaceGraphInShell(g, formSnapshot: null, clearDirtyAfter: true);
            // Record the checkout in history
            var c = history.Commit(_graph, $"Checkout of {commitId[..Math.Min(8, commitId.Length)]}", "checkout", "user", false, null);
            DiagLog.Info($"[Shell] Checkout {commitId[..Math.Min(8, commitId.Length)]} → branch '{name}', commit {c.Id[..Math.Min(8, c.Id.Length)]}");
            return c;
        }
        // Set before the reload. The current branch and its head stay as they were.
        _previewedCommitId = commitId;
        ReplaceGraphInShell(g, formSnapshot: null, clearDirtyAfter: true);
        // Warn about node sources that changed since this snapshot
        var m = history.GetManifest(commitId);
        // A commit without a manifest produces no warnings.
        if (m != null)
        {
            _ApplyManifestWarnings(m);
        }
        DiagLog.Info($"[Shell] Previewed commit {commitId[..Math.Min(8, commitId.Length)]} (branch unchanged: '{history.CurrentBranch}')");
        return history.Get(commitId);
    }

    public PendingChange StagePreview(GraphDefinition proposedAuthoring, string description) =>
        PendingChangeStore.Stage(_graph, proposedAuthoring, description);

    public GraphCommit? ApplyPending(string pendingId, string message, string scope = "edit", string author = "user")
    {
        var pc = PendingChangeStore.Take(pendingId);
        if (pc == null) return null;
        // Applied with live form values carried over, then committed through CommitNow's
        // validation.
        ReplaceGraphInShell(pc.After);
        return CommitNow(message, scope, author);
    }

    // ── Panel ─────────────────────────────────────────────────────────────────

    public Eto.Forms.Panel BuildPanel() => Renderer.Build();

    public void RebuildForTheme() => Renderer.Rebuild(Schema);

    /// <summary>Replace the renderer with a fresh one bound to the current schema
    /// and bridge; the old renderer is disposed.</summary>
    public void RebindRenderer()
    {
        var oldRenderer = Renderer;
        // The new renderer is built before the old one is disposed; dispose errors are ignored.
        Renderer = FormRendererFactory.Create(Schema, _bridge);
        try { oldRenderer.Dispose(); } catch { }
    }

    private void RaisePlaceholderWarnings()
    {
        // Reads _runtime, not the canvas runtime.
        var placeholderIds = _runtime?.PlaceholderNodeIds;
        if (placeholderIds == null || placeholderIds.Count == 0)
            return;
        foreach (var id in placeholderIds)
            DiagLog.Warn($"[Shell] '{Schema.Title}' missing node type — '{_runtime!.GetNodeDisplayName(id)}' (id={id}); " +
                         "degraded to placeholder. Install the providing module to restore it.");
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Hot reload: re-read graph.ngraph, re-resolve modules, rebuild the
    /// runtime, bridge and (for graph-derived shells) the form. On failure the
    /// previously loaded graph stays and a notice is raised.</summary>
    private void ReloadGraph()
    {
        var graphPath = Path.Combine(_shellDir, "graph.ngraph");
        // Captured for the rollback in the catch below.
        var preAuthoring = _graph;
        var preFlat = _flatGraph;
        var preSchema = Schema;
        var preBridge = _bridge;
        try
        {
            // Hot reload does no sentinel check or history recovery. A bad file fails into the
            // catch, and the previous graph stays.
            var authored = GraphDefinition.LoadFromPath(graphPath);
            GraphHygiene.PruneProductStripped(authored, Schema.Title);

            // Re-resolve module references on hot reload
            var hotReloadWarnings = new List<string>();
            var hotReloadModulePaths = new List<string>();
            _moduleResolver.ResolveAllReferences(authored, _shellDir, hotReloadWarnings, hotReloadModulePaths);
            foreach (var w in hotReloadWarnings)
                DiagLog.Warn($"[Shell] {w}");

            var flat    = FlatExpander.Expand(authored);

            // Switched before the runtime work; the catch restores them if anything below throws.
            _graph     = authored;
            _flatGraph = flat;

            // Re-detect available updates on hot reload
            _availableUpdates = ModuleUpdateDetector.Detect(authored, _shellDir, _moduleResolver);

            // Refresh module watchers to the new resolved set
            RefreshModuleWatchers(hotReloadModulePaths);

            // If canvas-synced, update it via ReplaceGraph
            GraphRuntime newRt;
            if (_ng is not null)
            {
                // Keep the canvas runtime's live widget values, or else the
                // stored form values, and replay them onto the reloaded graph.
                var preservedValues = _ng?.ActiveRuntime?.GetFormValueSnapshot();
                if (preservedValues == null || preservedValues.Count == 0)
                    preservedValues = ResolveCanonicalFormValues(RhinoDoc.ActiveDoc);
                // Makes OnCanvasGraphChangedDetailed ignore the change events raised by this
                // ReplaceGraph.
                _inHotReload = true;
                try { if (!_ng!.ReplaceGraph(flat, out var err)) DiagLog.Warn($"[Shell] ReplaceGraph (hot-reload) failed: {err}"); }
                finally { _inHotReload = false; }

                newRt = _ng!.ActiveRuntime!;
                newRt.SeedFormDefaults(flat);
                if (preservedValues is { Count: > 0 })
                {
                    newRt.MergeFormValues(preservedValues);
                    // A full execute runs only when values were replayed.
                    newRt.Execute();
                }
            }
            else
            {
                // Panel-only shell — no canvas to sync. Rebuild the runtime
                // in place and continue execution as if the shell had just
                // been loaded fresh.
                var liveValues = _runtime?.GetFormValueSnapshot();
                if (liveValues == null || liveValues.Count == 0)
                    liveValues = ResolveCanonicalFormValues(RhinoDoc.ActiveDoc);
                newRt = new GraphRuntime(flat, _registry);
                newRt.SeedFormDefaults(flat);
                if (liveValues is { Count: > 0 })
                    newRt.MergeFormValues(liveValues);
                newRt.ExecuteSkipHeavy(deferHeavyNodes: false);

                _runtime = newRt;
            }

            RaisePlaceholderWarnings();
            // Recreate the bridge so custom controls bind to the
            // NEW runtime instance, not the old one.
            var oldBridge = _bridge;
            _bridge = new FormBridge(newRt, _queue);
            _bridge.OnParameterChanged = OnFormValueChanged;
            // A synced shell carries the canvas mutation callback over from the previous bridge.
            if (_ng is not null)
                _bridge.MutateGraph = oldBridge?.MutateGraph;
            Renderer.UpdateBridge(_bridge);
            oldBridge?.Dispose();
            // Republish the bridge ref so anything reading
            // ActiveBridgeProvider.Current hits the LIVE bridge instead of
            // the disposed one.
            ActiveBridgeProvider.SetActive(_bridge);

            // Derive + rebuild the form schema from the REFRESHED runtime,
            // not the cached one, so freshly-seeded type-derived forms show up.
            if (_isGraphDerived)
            {
                var newForm = FormDeriver.Derive(flat, newRt);
                if (newForm != null)
                {
                    Schema = newForm;
                    Renderer.Rebuild(newForm);
                }
            }

            // Shell reloaded cleanly — drop the "didn't load" banner if it
            // was showing.
            Aperture.NodeGraph.Core.Diagnostics.ShellNoticeHub.Clear();
            DiagLog.Info($"[Shell] Hot-reloaded graph: {Path.GetFileName(_shellDir)}");
        }
        catch (Exception ex)
        {
            // The graph, flat graph and schema are restored; the bridge is restored only if it was
            // replaced.
            _graph = preAuthoring; _flatGraph = preFlat; Schema = preSchema;
            if (!ReferenceEquals(_bridge, preBridge) && preBridge != null) _bridge = preBridge;
            DiagLog.Error($"[Shell] Graph reload FAILED for '{Path.GetFileName(_shellDir)}' — " +
                $"keeping the previously loaded graph. {ex.Message}", null);
            // Raising a notice, like the Clear on success, fires ShellNoticeHub.Changed. The
            // handler from InstallWatchers turns that into a form refresh request.
            Aperture.NodeGraph.Core.Diagnostics.ShellNoticeHub.Raise(
                preSchema.Title,
                $"Couldn't load the latest changes to “{preSchema.Title}” — " +
                $"still using the last working version. {ShortReason(ex)}");
        }
    }

    /// <summary>The first readable clause of a load exception, for toast + banner
    /// copy: a user-facing line must not carry a filesystem path run-on.</summary>
    private static string ShortReason(Exception ex)
    {
        var msg = (ex.Message ?? "").Trim();
        if (msg.Length == 0)
            return ex.GetType().Name + ".";
        // Cut at the earliest sentence/field boundary so only the first
        // human-readable clause survives.
        var cut = msg.Length;
        // Example: "Unexpected token. Path: $.nodes" is cut at ". " and yields "Unexpected
        // token.". A mark at index 0 is ignored, and an empty clause falls back to the exception
        // type name.
        foreach (var mark in new[] { ". ", " Path:", " | " })
        {
            var i = msg.IndexOf(mark, StringComparison.Ordinal);
            if (i > 0 && i < cut) cut = i;
        }
        var clause = msg[..cut].TrimEnd('.', ' ');
        return clause.Length == 0 ? ex.GetType().Name + "." : clause + ".";
    }

    private void ReloadSchema()
    {
        var schemaPath = Path.Combine(_shellDir, "form.schema.json");

        try
        {
            // A bad file throws before Schema changes, so the previous form stays.
            var newSchema = FormSchema.FromJson(File.ReadAllText(schemaPath));
            Schema = newSchema;

            Renderer.Rebuild(newSchema);

            DiagLog.Info($"[Shell] Hot-reloaded schema: {Path.GetFileName(_shellDir)}");
        }
        catch (Exception ex)
        {
            DiagLog.Error($"[Shell] Schema reload failed: {ex.Message}", null);
        }
    }

    // ── Reset document state (session only — nothing saved) ───────────────────

    /// <summary>
    /// Debug-panel "Reset Document State". Without saving anything: deletes this
    /// shell's persisted doc slices (<c>formValues</c>, branch pointer, legacy
    /// graph/params/delta keys), reloads the authoring graph without carrying
    /// live form values over, wipes and reseeds the runtime's form defaults and
    /// runs a solve. Global inputs (solver lock, capture mode) are user-owned
    /// and untouched. Returns a small report.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ResetDocumentState(RhinoDoc? doc)
    {
        var cleared = new List<string>();

        // ── 1. Persisted-state slices ──
        if (doc != null)
        {
            // Only keys holding a non-empty value are deleted and reported. The document itself is
            // not saved.
            foreach (var key in new[] { FormValuesKey, "branchPtr", "graph", "params", "delta" })
            {
                if (!string.IsNullOrEmpty(doc.Strings.GetValue(DocSection, key)))
                {
                    doc.Strings.Delete(DocSection, key);
                    cleared.Add($"doc:{key}");
                }
            }
        }

        // ── 2. Reload the authoring graph without live form values ──
        ReplaceGraphInShell(_graph, formSnapshot: null, clearDirtyAfter: false,
            preserveLiveFormValues: false);

        // ── 3. Wipe, reseed, report ──
        var runtime = _ng?.ActiveRuntime ?? _runtime;
        var seeded = 0;
        if (runtime != null)
        {
            runtime.LoadFormValues(new Dictionary<string, object>()); // structural wipe of the live runtime
            runtime.SeedFormDefaults(_flatGraph);
            // Counts every entry in the snapshot after seeding.
            seeded = runtime.GetFormValueSnapshot().Count;
            runtime.MergeFormValues(runtime.GetFormValueSnapshot());
            // Log form inputs with no declared default — they keep their value.
            foreach (var node in _flatGraph.Nodes)
            {
                if (runtime.TryGetNode(node.Id) is IFormInputNode
                    && (!node.Parameters.TryGetValue("default", out var declaredDefault) || declaredDefault == null))
                    DiagLog.Info($"[Shell] Reset: form input '{node.Id}' ({node.TypeId}) declares no " +
                                 "default in the FLAT graph — it keeps whatever value it had.");
            }
            runtime.Execute();
        }

        DiagLog.Info($"[Shell] Reset '{Schema.Title}': cleared {string.Join(", ", cleared)}; seeded {seeded} default(s).");
        return new Dictionary<string, object?>
        {
            ["shell"] = Schema.Title,
            ["cleared"] = cleared,
            ["seeded"] = seeded,
            ["note"] = "Document not saved — this resets the session only. Global inputs (solver lock, capture mode) are user-owned and untouched."
        };
    }

    // ── Hot-reload watchers ───────────────────────────────────────────────────

    // Undo actions registered by subscriptions and timers; run in reverse
    // order on Dispose.
    private readonly List<(string Label, Action Undo)> _teardown = new();

    /// <summary>Register an undo action to run on teardown.</summary>
    private void OnTeardown(string label, Action undo) => _teardown.Add((label, undo));

    /// <summary>
    /// Run the registered undo actions in reverse registration order; a failing
    /// step is logged and skipped.
    /// </summary>
    private void RunTeardown()
    {
        // Runs in reverse order, so later subscriptions are undone first.
        for (int i = _teardown.Count - 1; i >= 0; i--)
        {
            var (label, undo) = _teardown[i];
            try { undo(); }
            catch (Exception ex) { DiagLog.Warn($"[Shell] Teardown step '{label}' failed: {ex.Message}"); }
        }
        // Cleared so a second run does nothing.
        _teardown.Clear();
    }

    private void InstallWatchers()
    {
        // The hub is static: without unsubscribe, every shell ever loaded
        // piles up a delegate pointing at its now-disposed renderer.
        Action handler = () => Aperture.NodeGraph.Core.GraphRefreshNotifier.RequestFormRefresh();
        _hShellNotice = handler;
        Aperture.NodeGraph.Core.Diagnostics.ShellNoticeHub.Changed += handler;
        OnTeardown("shell notice hub", () =>
        {
            if (_hShellNotice == null) return;
            Aperture.NodeGraph.Core.Diagnostics.ShellNoticeHub.Changed -= _hShellNotice;
            _hShellNotice = null;
        });

        // Execution trigger channel: requested node triggers are queued on
        // this shell's execution queue; failures are logged.
        Action<string> triggerHandler = nodeId =>
        {
            if (_queue is null) return;
            // Fire-and-forget; only faulted triggers are logged.
            _queue.EnqueueTriggerAsync(nodeId, default, false).ContinueWith(
                t => DiagLog.Error($"[Shell] requested trigger failed for {nodeId}", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        };
        _hNodeTrigger = triggerHandler;
        GraphTriggerNotifier.TriggerRequested += triggerHandler;
        OnTeardown("graph trigger hub", () =>
        {
            if (_hNodeTrigger == null) return;
            GraphTriggerNotifier.TriggerRequested -= _hNodeTrigger;
            _hNodeTrigger = null;
        });

        // Registered before the watchers exist. The null-conditional disposals cover a watcher
        // that was never created.
        OnTeardown("shell file watchers", () =>
        {
            _graphWatcher?.Dispose();
            _paramsWatcher?.Dispose();
            _schemaWatcher?.Dispose();
            foreach (var w in _moduleWatchers.Values)
            {
                try { w.Dispose(); } catch { }
            }
            _moduleWatchers.Clear();
            _debounce?.Dispose();
        });
        _graphWatcher  = MakeWatcher(_shellDir, "graph.ngraph",   OnGraphChanged);
        // Both graph files reload through the same handler.
        _paramsWatcher = MakeWatcher(_shellDir, "graph.params.ngraph",  OnGraphChanged);

        // Schema watcher only makes sense for files on disk — graph-derived
        // shells have no form.schema.json to watch (they build from the
        // graph via FormDeriver).
        if (!_isGraphDerived)
            _schemaWatcher = MakeWatcher(_shellDir, "form.schema.json", OnSchemaChanged);
    }

    /// <summary>Refresh the module watcher set to match the freshly-resolved
    /// module paths. Adds watchers for new directories, disposes watchers whose
    /// paths are no longer referenced (so the directory isn't held open forever
    /// after the user bumps a pin to a newer version).</summary>
    internal void RefreshModuleWatchers(IEnumerable<string> resolvedModulePaths)
    {
        // Case-insensitive, so paths that differ only in case collapse to one watcher.
        var want = new HashSet<string>(resolvedModulePaths, StringComparer.OrdinalIgnoreCase);
        ResolvedModulePaths = want.ToArray();

        // Drop watchers for paths no longer in the resolved set.
        var stale = _moduleWatchers.Keys.Where(k => !want.Contains(
            k.EndsWith("::params", StringComparison.Ordinal) ? k[..^"::params".Length] : k)).ToList();
        // A params watcher is matched by its directory ("dir::params" maps to "dir"), so both
        // watchers of a dropped directory go together.
        foreach (var k in stale)
        {
            try { _moduleWatchers[k].Dispose(); } catch { }
            _moduleWatchers.Remove(k);
        }

        // Add watchers for new paths.
        foreach (var dir in want)
        {
            if (_moduleWatchers.ContainsKey(dir)) continue;
            // Missing directories get no watcher. A later call adds one once the directory exists,
            // because the key is still absent.
            if (!Directory.Exists(dir)) continue;
            // IncludeSubdirectories, so graph files of nested modules also trigger a reload.
            var w = new System.IO.FileSystemWatcher(dir)
            {
                Filter                = "graph.ngraph",
                IncludeSubdirectories = true,
                NotifyFilter          = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents   = true,
            };
            w.Changed += OnGraphChanged;  // same handler — any graph change in a watched module triggers full reload
            w.Created += OnGraphChanged;
            _moduleWatchers[dir] = w;

            // Also watch graph.params.ngraph in the same module folder, so the
            // panel stays live whichever filename the author rewrote.
            var wp = new System.IO.FileSystemWatcher(dir)
            {
                Filter                = "graph.params.ngraph",
                IncludeSubdirectories = true,
                NotifyFilter          = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents   = true,
            };
            wp.Changed += OnGraphChanged;
            wp.Created += OnGraphChanged;
            _moduleWatchers[dir + "::params"] = wp;  // distinct key so disposal is symmetric
        }

        // Module folders can carry node assemblies; let the registrar resync
        // its node DLL directories.
        ShellRegistrar.SyncModuleNodeDllDirectories();
    }

    /// <summary>Snapshot of the watched module paths — surfaced by the debug
    /// panel so a module author can confirm the watcher is tracking the right
    /// folder.</summary>
    public IReadOnlyList<string> WatchedModulePaths
        => _moduleWatchers.Keys.Where(k => !k.EndsWith("::params", StringComparison.Ordinal)).ToArray();

    public IReadOnlyList<string> ResolvedModulePaths { get; private set; } = Array.Empty<string>();

    private static FileSystemWatcher MakeWatcher(string dir, string file, FileSystemEventHandler handler)
    {
        // Only size and last-write changes plus creations fire; renames are not observed.
        var w = new FileSystemWatcher(dir, file)
        {
            NotifyFilter        = NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        w.Changed += handler;
        w.Created += handler;
        return w;
    }

    private void OnGraphChanged(object sender, FileSystemEventArgs e)
    {
        // The watcher exists only for EXTERNAL edits (a text editor, git, an
        // agent writing raw files). In-process flushes set _suppressHotReload
        // around their write, so the echo of our own save never reloads.
        if (_suppressHotReload)
            return;
        // Module watchers and both shell graph watchers funnel into one debounced ReloadGraph.
        ScheduleDebounce(ReloadGraph);
    }

    private void OnSchemaChanged(object sender, FileSystemEventArgs e)
        => ScheduleDebounce(ReloadSchema);

    private void ScheduleDebounce(Action action)
    {
        _debounce?.Dispose();
        // Timer callbacks run on a thread-pool thread, not the UI thread.
        // Reloads touch Rhino and Eto state, so marshal to the UI thread.
        _debounce = new Timer(_ =>
        {
            // Already on the UI thread, so the action runs inline.
            if (!RhinoApp.InvokeRequired) { action(); return; }
            try { RhinoApp.InvokeOnUiThread(action); }
            catch (Exception ex)
            {
                DiagLog.Warn($"[Shell] Hot-reload could not reach the UI thread: {ex.Message}");
            }
        }, null, DebounceMs, Timeout.Infinite);
    }

    /// <summary>Write the in-memory working copy to graph.ngraph RIGHT NOW,
    /// cancelling any pending debounced flush. Called by synchronous consumers
    /// so they read a graph.ngraph that matches the live state. No-op when the
    /// shell folder is not writable.</summary>
    public void FlushWorkingFile()
    {
        // The pending flush is cancelled before the writable check, so an explicit flush always
        // drops it.
        _workingFileFlushDebounce?.Dispose();
        _workingFileFlushDebounce = null;
        if (!ShellDirWritable)
            return;

        var graphPath = Path.Combine(_shellDir, "graph.ngraph");
        var tmpPath = graphPath + ".saving";
        try
        {
            // Raised before any write so the watcher ignores the echo of this save.
            _suppressHotReload = true;

            // Durable-record-only normalization: widgets persist their LIVE
            // value into the graph, so a mid-session edit rides every flush
            // into graph.ngraph. For repo-managed shells apply the same
            // template normalization used at version-commit. The in-memory
            // graph is untouched — canvas keeps editing live.
            GraphDefinition docToWrite;
            List<(NodeInstanceDef node, GraphDefinition body)> detached;
            // Three cases: template normalization on a clone for repo-managed shells, scrubbed
            // form values on a clone, or _graph itself when nothing needs changing.
            if (_repoManaged)
            {
                var templateClone = _graph.Clone();
                var n = GraphTemplateNormalizer.NormalizeForTemplate(templateClone, clearFormValues: true);
                if (n > 0)
                    DiagLog.Info($"[Shell] '{Schema.Title}' normalized {n} machine/session value(s) out of the repo template before flush.");
                docToWrite = templateClone;
            }
            else if (_graph.FormValues.Count > 0)
            {
                // Keep the written graph's form-value map empty — the app no
                // longer reads widget values from this file (they live in the
                // document), so a stale block here would re-poison fresh reloads.
                var scrubbed = _graph.Clone();
                scrubbed.SetFormValues(new Dictionary<string, object>());
                docToWrite = scrubbed;
            }
            else
            {
                docToWrite = _graph;
            }

            // Replace referenced subnetwork bodies by their references before
            // serializing, and re-attach them afterwards so the in-memory
            // authoring graph keeps the live bodies.
            detached = GraphDefinition.DetachReferencedBodies(docToWrite);
            try
            {
                // The sentinel is created before the write and deleted after it. If the main write
                // throws, the sentinel stays, and the next Load recovers from history instead of
                // parsing a partial file.
                File.WriteAllText(tmpPath, "");
                File.WriteAllText(graphPath, docToWrite.ToJson());
                File.Delete(tmpPath);
            }
            finally
            {
                // Runs even when a write fails, so the in-memory graph never keeps detached
                // bodies.
                GraphDefinition.ReattachReferencedBodies(detached);
            }
            // Cleared 600 ms later, so watcher events raised by this write still find it set.
            _ = Task.Delay(600).ContinueWith(_ => _suppressHotReload = false);
        }
        catch (Exception ex)
        {
            // Cleared at once on failure.
            _suppressHotReload = false;
            DiagLog.Warn("[Shell] FlushWorkingFile failed for '" + Schema.Title + "': " + ex.Message);
        }
    }

    /// <summary>Schedule a debounced flush so the on-disk graph.ngraph reflects the
    /// in-memory working copy. Multiple canvas edits within the window are coalesced
    /// into one disk write.</summary>
    private void ScheduleWorkingFileFlush()
    {
        _workingFileFlushDebounce?.Dispose();
        // The teardown entry is registered once per host, however many flushes are scheduled.
        if (!_workingFileTeardownArmed)
        {
            // The flush runs on a POOL thread: make sure a pending flush is
            // cancelled when the shell is torn down.
            _workingFileTeardownArmed = true;
            OnTeardown("working-file flush timer", () =>
            {
                _workingFileFlushDebounce?.Dispose();
            });
        }
        _workingFileFlushDebounce = new Timer(_ =>
        {
            // Runs on a pool thread; FlushWorkingFile catches its own failures.
            try { FlushWorkingFile(); } catch { }
        }, null, WorkingFileFlushDebounceMs, Timeout.Infinite);
    }

    /// <summary>Rewrite the working copy to canonical form if it carries retired
    /// nodes or orphan edges that pruning removed. Without this the persisted
    /// graph keeps its dangling wires and a reload re-trips on the stale file.
    /// Cheap when there's nothing to prune.</summary>
    private void ReconcileWorkingCopyOnLoad()
    {
        var pruned = GraphHygiene.PruneRetiredNodes(_graph, Schema.Title);
        var orphans = GraphHygiene.PruneOrphanEdges(_graph) + pruned;
        // When nothing was pruned, nothing is written.
        if (orphans == 0)
            return;

        DiagLog.Info($"[Shell] '{Schema.Title}' reconciled working copy on load — pruned {orphans} orphan edge(s); rewriting graph.ngraph.");
        FlushWorkingFile();
    }

    // ── doc persistence + migration ────────────────────────────────────────

    /// <summary>
    /// Restore this shell's graph from the Rhino doc: the branch pointer first,
    /// then the legacy delta, full-graph and params formats (migrating them into
    /// history where writable), then history HEAD when the doc holds no state.
    /// Returns true if any state was applied.
    /// </summary>
    public bool LoadFromDoc(RhinoDoc doc)
    {
        try
        {
            var history = GraphHistory.ForGraphDir(_shellDir);
            // Resolved before migration, which may clear _graph.FormValues. The resolver returns a
            // separate dictionary, so the values survive.
            var formValues = ResolveCanonicalFormValues(doc);
            MigrateLegacyFormValuesIfNeeded(doc, formValues);

            // 1. Branch pointer (current format).
            var ptrJson = doc.Strings.GetValue(DocSection, "branchPtr");
            if (!string.IsNullOrEmpty(ptrJson))
            {
                var ptr = JsonSerializer.Deserialize<BranchPtr>(ptrJson, _jsonOpts);
                if (ptr != null)
                {
                    var branchName = ptr.BranchName;
                    // Same checkout-branch fallback as SaveToDoc.
                    if (branchName.StartsWith("checkout-", StringComparison.Ordinal))
                    {
                        var fallback = history.ListBranches()
                            .Where(b => !b.StartsWith("checkout-", StringComparison.Ordinal))
                            .OrderBy(b => b == "main" ? 0 : 1)
                            .ToList();
                        if (fallback.Count > 0)
                        {
                            DiagLog.Warn($"[Shell] LoadFromDoc: checkout branch '{branchName}' → fallback to '{fallback[0]}'.");
                            branchName = fallback[0];
                        }
                        else
                        {
                            DiagLog.Warn($"[Shell] LoadFromDoc: only checkout branch '{branchName}' exists — renaming to 'main'.");
                            if (ShellDirWritable)
                                history.RenameBranch(branchName, "main");
                            branchName = "main";
                        }
                    }
                    // Switches only to a branch that exists. A "main" name produced without the
                    // rename is not switched to.
                    if (history.ListBranches().Contains(branchName))
                        history.SwitchBranch(branchName);

                    // The commit is the branch head, else the id stored in the doc, else history
                    // HEAD.
                    var commitId = history.BranchHead(branchName) ?? ptr.CommitId ?? history.Head;
                    if (commitId != null)
                    {
                        var committed = history.GetDefinition(commitId);
                        if (committed != null)
                        {
                            var shortId = commitId[..Math.Min(8, commitId.Length)];
                            // When the working copy and the commit differ, the working copy wins,
                            // and history is asked to follow it forward.
                            if (_graph.CanonicalHash() != committed.CanonicalHash())
                            {
                                // The working copy is canonical: keep it and let
                                // history follow it forward.
                                DiagLog.Warn($"[Shell] '{Schema.Title}' working copy diverged from committed graph @ {shortId} " +
                                             $"(canonical drift; structure {(_graph.StructuralHash() == committed.StructuralHash() ? "equal — param/form/subnet difference" : "differs")}) — " +
                                             "preferring working copy and reconciling history forward.");
                                ReplaceGraphInShell(_graph.Clone(), formValues, clearDirtyAfter: true, preserveLiveFormValues: false);
                                TryReconcileCommit();
                                return true;
                            }
                            ReplaceGraphInShell(committed, formValues, clearDirtyAfter: true, preserveLiveFormValues: false);
                            DiagLog.Info($"[Shell] Restored '{Schema.Title}' from branch '{history.CurrentBranch}' @ {shortId}.");
                            return true;
                        }
                    }
                }
            }

            // 2. Legacy delta format.
            var deltaJson = doc.Strings.GetValue(DocSection, "delta");
            if (!string.IsNullOrEmpty(deltaJson))
            {
                var delta = JsonSerializer.Deserialize<GraphDelta>(deltaJson, _jsonOpts);
                // Built on the load-time base graph, not the current working copy. A null delta
                // makes ApplyDelta throw, and the outer catch returns false.
                var migrated = ApplyDelta(_baseGraph, delta!);
                if (ShellDirWritable)
                    history.Commit(migrated, "Migrated from legacy delta persistence", "migration", "system", false, null);
                // Set to empty rather than deleted; every reader treats an empty value as absent.
                doc.Strings.SetString(DocSection, "delta", "");
                doc.Strings.Delete(DocSection, "graph");
                doc.Strings.Delete(DocSection, "params");
                ReplaceGraphInShell(migrated, formValues, clearDirtyAfter: true, preserveLiveFormValues: false);
                DiagLog.Info($"[Shell] Migrated '{Schema.Title}' from legacy delta → committed to history as '{history.CurrentBranch}'.");
                return true;
            }

            // 3. Legacy full-graph format.
            var graphJson = doc.Strings.GetValue(DocSection, "graph");
            if (!string.IsNullOrEmpty(graphJson))
            {
                var legacyGraph = GraphDefinition.FromJson(graphJson);
                if (ShellDirWritable)
                    history.Commit(legacyGraph, "Migrated from legacy full-graph persistence", "migration", "system", false, null);
                doc.Strings.Delete(DocSection, "graph");
                doc.Strings.Delete(DocSection, "params");
                ReplaceGraphInShell(legacyGraph, formValues, clearDirtyAfter: true, preserveLiveFormValues: false);
                DiagLog.Info("[Shell] Migrated '" + Schema.Title + "' from legacy full-graph → committed to history.");
                return true;
            }

            // 4. Legacy per-node params format.
            var paramsJson = doc.Strings.GetValue(DocSection, "params");
            if (!string.IsNullOrEmpty(paramsJson))
            {
                var legacyParams = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(paramsJson, _jsonOpts);
                if (legacyParams != null)
                {
                    var rt = ActiveRuntime;
                    foreach (var (nodeId, values) in legacyParams)
                    {
                        foreach (var (key, value) in values)
                        {
                            // Form-input values come from the doc form-value store.
                            if (key == "Value" && rt?.TryGetNode(nodeId) is IFormInputNode)
                                continue;
                            // Parameters go to the runtime only; _graph is left unchanged.
                            rt?.SetNodeParameter(nodeId, key, UnwrapJsonElement(value));
                        }
                    }
                    rt?.Execute();
                    Eto.Forms.Application.Instance.AsyncInvoke(() => Renderer.Rebuild(Schema));
                    DiagLog.Info("[Shell] Restored '" + Schema.Title + "' params from doc (legacy).");
                    return true;
                }
            }

            // 5. No doc state: fall back to the history HEAD of a real branch.
            var fallbackHistory = GraphHistory.ForGraphDir(_shellDir);
            // Repo-managed shells skip the history fallback and keep the working copy.
            if (fallbackHistory.Exists && !_repoManaged)
            {
                var current = fallbackHistory.CurrentBranch;
                // Uses the current branch when it is real and has a head, else the first real
                // branch, with main preferred.
                var branch = !current.StartsWith("checkout-", StringComparison.Ordinal) && fallbackHistory.BranchHead(current) != null
                    ? current
                    : fallbackHistory.ListBranches()
                        .Where(b => !b.StartsWith("checkout-", StringComparison.Ordinal))
                        .OrderBy(b => b == "main" ? 0 : 1)
                        .FirstOrDefault();
                if (branch != null)
                {
                    fallbackHistory.SwitchBranch(branch);
                    var head = fallbackHistory.BranchHead(branch);
                    if (head != null)
                    {
                        var headGraph = fallbackHistory.GetDefinition(head);
                        if (headGraph != null)
                        {
                            ReplaceGraphInShell(headGraph, formValues, clearDirtyAfter: true, preserveLiveFormValues: false);
                            DiagLog.Info($"[Shell] Restored '{Schema.Title}' from history HEAD on '{branch}' @ {head[..Math.Min(8, head.Length)]} (history fallback — no doc state).");
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            DiagLog.Error("[Shell] LoadFromDoc failed: " + ex.Message, null);
            return false;
        }
    }

    /// <summary>Apply a legacy delta (removed/added nodes, parameter and position
    /// overrides, saved edges) onto a copy of the base graph.</summary>
    private static GraphDefinition ApplyDelta(GraphDefinition baseGraph, GraphDelta delta)
    {
        // Works on a JSON copy, so the base graph is never changed.
        var result = GraphDefinition.FromJson(baseGraph.ToJson());
        foreach (var removedId in delta.RemovedNodeIds)
            result.RemoveNode(removedId);

        // Taken after the removals, so a removed id can be re-added while an id still present is
        // skipped.
        var existingIds = new HashSet<string>(result.Nodes.Select(n => n.Id), StringComparer.Ordinal);
        foreach (var added in delta.AddedNodes)
        {
            if (existingIds.Contains(added.Id))
                continue;
            var node = result.AddNode(added.TypeId, added.DisplayName, added.Position.X, added.Position.Y,
                new Dictionary<string, object>(added.Parameters), added.Id);
            node.Preview = added.Preview;
            node.Enabled = added.Enabled;
            node.Subnetwork = added.Subnetwork;
        }

        foreach (var (nodeId, overrides) in delta.ParamOverrides)
        {
            var node = result.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node == null)
                continue;
            foreach (var (key, value) in overrides)
            {
                // A null override removes the parameter.
                if (value == null)
                    node.Parameters.Remove(key);
                else
                    node.Parameters[key] = value;
            }
        }

        if (delta.PositionOverrides.Count > 0)
        {
            var moves = new List<(string, double, double)>();
            foreach (var (nodeId, position) in delta.PositionOverrides)
                moves.Add((nodeId, position.X, position.Y));
            result.MoveNodes(moves);
        }

        if (delta.Edges != null)
        {
            // Saved edges come first; base edges whose endpoints survive and
            // that the delta doesn't list are kept after them.
            var savedKeys = new HashSet<string>(delta.Edges.Select(EdgeKey));
            var resultNodeIds = new HashSet<string>(result.Nodes.Select(n => n.Id));
            var keptBaseEdges = baseGraph.Edges
                .Where(e => resultNodeIds.Contains(e.From.NodeId) && resultNodeIds.Contains(e.To.NodeId)
                            && !savedKeys.Contains(EdgeKey(e)))
                .ToList();
            // Every edge is cleared, base edges included, and the saved edges go first. Example:
            // base edges a→b and b→c with delta edges [b→c, c→d], all nodes present, give b→c,
            // c→d, then a→b.
            result.Edges.Clear();
            foreach (var e in delta.Edges)
                result.AddEdge(e.From.NodeId, e.From.Port, e.To.NodeId, e.To.Port);
            foreach (var e in keptBaseEdges)
                result.AddEdge(e.From.NodeId, e.From.Port, e.To.NodeId, e.To.Port);
        }

        return result;
    }

    /// <summary>
    /// Example: port Out of node a into port In of node b gives "a/Out-&gt;b/In".
    /// </summary>
    internal static string EdgeKey(EdgeDef e)
        => $"{e.From.NodeId}/{e.From.Port}->{e.To.NodeId}/{e.To.Port}";

    /// <summary>Record, per node type in the graph, the script source hash (script
    /// nodes) or the assembly hash and version (compiled nodes), so later checkouts
    /// can tell when behaviour may differ.</summary>
    private NodeManifest BuildManifest(GraphDefinition graph)
    {
        var scripts = new List<NodeManifest.ScriptEntry>();
        var packages = new List<NodeManifest.PackageEntry>();
        var seenTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        NodeComponentDescriptor? descriptor = null;
        foreach (var node in graph.Nodes)
        {
            // One entry per type id, matched case-insensitively; types the registry does not know
            // are skipped.
            if (!seenTypes.Add(node.TypeId) || !_registry.TryGetDescriptor(node.TypeId, out descriptor) || descriptor == null)
                continue;
            // A readable source file makes a script entry holding the full source. Otherwise the
            // DLL in the registry's watched directory is hashed, and a missing DLL adds nothing.
            if (descriptor.SourcePath != null && File.Exists(descriptor.SourcePath))
            {
                var source = File.ReadAllText(descriptor.SourcePath);
                scripts.Add(new NodeManifest.ScriptEntry(node.TypeId, NodeManifest.ComputeHash(source), source));
            }
            else
            {
                var dll = _registry.GetDllForTypeId(node.TypeId);
                if (dll != null && _registry.WatchedDirectory != null)
                {
                    var dllPath = Path.Combine(_registry.WatchedDirectory, dll);
                    if (File.Exists(dllPath))
                        packages.Add(new NodeManifest.PackageEntry(node.TypeId, dll, NodeManifest.ComputeFileHash(dllPath),
                            System.Reflection.AssemblyName.GetAssemblyName(dllPath).Version?.ToString()));
                }
            }
        }
        return new NodeManifest(scripts, packages);
    }

    /// <summary>Warn about scripts and assemblies whose current hash differs from
    /// the one recorded in a commit's manifest.</summary>
    private void _ApplyManifestWarnings(NodeManifest manifest)
    {
        NodeComponentDescriptor? descriptor = null;
        foreach (var script in manifest.Scripts)
        {
            if (!_registry.TryGetDescriptor(script.TypeId, out descriptor))
                continue;
            // Only warns; files that no longer exist produce no warning.
            if (descriptor?.SourcePath != null && File.Exists(descriptor.SourcePath)
                && NodeManifest.ComputeHash(File.ReadAllText(descriptor.SourcePath)) != script.SourceHash)
                DiagLog.Warn("[Shell] Script '" + script.TypeId + "' has changed since this snapshot. Behavior may differ.");
        }
        foreach (var package in manifest.Packages)
        {
            if (_registry.WatchedDirectory == null)
                continue;
            var dllPath = Path.Combine(_registry.WatchedDirectory, package.AssemblyName);
            if (File.Exists(dllPath) && NodeManifest.ComputeFileHash(dllPath) != package.AssemblyHash)
                DiagLog.Warn("[Shell] Assembly '" + package.AssemblyName + "' has changed since this snapshot.");
        }
    }

    private Action? _hShellNotice;
    private Action<string>? _hNodeTrigger;
    private bool _workingFileTeardownArmed;

    private sealed class GraphDelta
    {
        public List<NodeInstanceDef> AddedNodes       { get; set; } = new();
        public List<string>          RemovedNodeIds    { get; set; } = new();
        public Dictionary<string, Dictionary<string, object>> ParamOverrides { get; set; } = new();
        public Dictionary<string, NodePosition> PositionOverrides { get; set; } = new();
        public List<EdgeDef>?        Edges              { get; set; }
    }

    /// <summary>Branch pointer for doc persistence — just the branch name
    /// and the active commit ID. Replaces the full snapshot/delta/graph formats
    /// historically stored in the doc.</summary>
    private record BranchPtr(string BranchName, string? CommitId);

    /// <summary>
    /// Changing FormId moves this slot, so previously stored pointers and form values are no longer
    /// found.
    /// </summary>
    private string DocSection => "Aperture.Shell." + Schema.FormId;

    /// <summary>
    /// Case-insensitive when reading and compact when writing.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented        = false,
        PropertyNameCaseInsensitive = true,
    };

    private static object? UnwrapJsonElement(JsonElement el) =>
        JsonElementHelper.Unwrap(el);

    /// <summary>
    /// The canvas runtime when synced, otherwise the shell's own runtime.
    /// </summary>
    private GraphRuntime? ActiveRuntime => _ng?.ActiveRuntime ?? _runtime;

    /// <summary>
    /// Keyed by authoring node ids. Only successful results add outputs, and ids without a runtime
    /// result get an empty map.
    /// </summary>
    public Dictionary<string, object?> GetStateSnapshot()
    {
        var rt = ActiveRuntime;
        var nodes = new Dictionary<string, object?>();
        foreach (var n in _graph.Nodes)
        {
            var outputs = new Dictionary<string, object?>();
            if (rt != null)
            {
                var result = rt.GetResult(n.Id);
                if (result != null && result.Success)
                {
                    foreach (var kvp in result.Outputs)
                    {
                        outputs[kvp.Key] = FormatOutputValue(kvp.Value);
                    }
                }
            }
            nodes[n.Id] = new { typeId = n.TypeId, parameters = n.Parameters, outputs = outputs };
        }
        return new Dictionary<string, object?> { ["formId"] = Schema.FormId, ["title"] = Schema.Title, ["nodes"] = nodes };
    }

    private static object? FormatOutputValue(object? val)
    {
        // Strings match before IEnumerable<object>. Covariance lets a List<string> count as a list
        // ("List (3 items)"), while value-type lists such as List<double> fall through to
        // ToString.
        return val switch
        {
            null => null,
            string s => s,
            bool b => b,
            double d => d,
            int i => i,
            float f => (double)f,
            System.Drawing.Bitmap => "[Bitmap]",
            IEnumerable<object> list => $"List ({list.Count()} items)",
            _ => val.ToString()
        };
    }

    // ── Form-state sidecar ────────────────────────────────────────────────────

    /// <summary>Path to the on-disk form-state sidecar — the last-resort source of
    /// form values when neither the document nor the graph holds any.</summary>
    private string FormStatePath => Path.Combine(_shellDir, "form-state.json");

    private void SaveFormStateToFile(IReadOnlyDictionary<string, object?> snapshot)
    {
        try
        {
            var json = JsonSerializer.Serialize(snapshot, _jsonOpts);
            File.WriteAllText(FormStatePath, json, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[Shell] form-state.json write failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Canonical form-value resolver.
    /// </summary>
    /// <returns>
    /// Param-values for this shell. Prefers the document's form-value store;
    /// falls back to graph.FormValues; finally falls back to form-state.json.
    /// </returns>
    private IReadOnlyDictionary<string, object?>? ResolveCanonicalFormValues(RhinoDoc? doc)
    {
        // Doc form-value store FIRST: Rhino doc state belongs in the Rhino doc.
        if (doc != null)
        {
            // The doc store is read first; an empty doc map falls through to the graph's values.
            var fromDoc = ReadDocFormValues(doc);
            if (fromDoc is { Count: > 0 })
                return fromDoc;
        }
        
        if (_graph.FormValues.Count > 0)
        {
            // JsonElements from a parsed graph are unwrapped; other values pass through unchanged.
            return _graph.FormValues.ToDictionary(kv => kv.Key, kv => kv.Value is System.Text.Json.JsonElement el
                ? UnwrapJsonElement(el) : kv.Value);
        }
        return TryLoadFormStateFromFile();
    }

    private IReadOnlyDictionary<string, object?>? TryLoadFormStateFromFile()
    {
        try
        {
            // A missing, empty or unreadable file gives null.
            if (!File.Exists(FormStatePath)) return null;
            var raw = File.ReadAllText(FormStatePath, System.Text.Encoding.UTF8);
            if (string.IsNullOrEmpty(raw)) return null;
            var rawDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(raw!, _jsonOpts);
            return rawDict?.ToDictionary(kv => kv.Key, kv => UnwrapJsonElement(kv.Value));
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[Shell] form-state.json read failed: " + ex.Message);
            return null;
        }
    }
}
