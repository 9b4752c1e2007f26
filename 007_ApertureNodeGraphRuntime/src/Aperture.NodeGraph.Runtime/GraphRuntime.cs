using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.Registry;
using Aperture.Core;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Executes a NodeGraph in topological order.
/// Caches outputs. Propagates errors. Supports dirty propagation.
/// </summary>
public sealed class GraphRuntime
{
    private readonly GraphDefinition _graph;
    private readonly INodeRegistry _registry;
    private readonly Dictionary<string, INode> _instances = new();
    /// <summary>
    /// Replaced wholesale by RebuildTopology, never edited in place, so a running pass keeps
    /// iterating its own copy.
    /// </summary>
    private List<string> _sortedOrder = new();
    private readonly Dictionary<string, List<string>> _downstream = new();
    private readonly ConcurrentDictionary<string, NodeResult> _cache = new();
    private bool _hasExecutedOnce;
    private readonly Dictionary<string, double> _timingMs = new();
    /// <summary>
    /// Per-node internal breakdown captured by <see cref="IProfilableNode"/>
    /// implementations during the last execute that touched the node.
    /// Indexed by node id; absent for nodes that did not record anything.
    /// Read via <see cref="GetProfile"/>.
    /// </summary>
    private readonly Dictionary<string, NodeProfileRecord> _profiles = new();
    private readonly ConcurrentHashSet<string> _dirty = new();
    // Marks arriving WHILE a solve is running (e.g. one node's execution
    // dirties or triggers another) are diverted here instead of into
    // _dirty. _sortedOrder is already snapshot for the current pass: if an
    // ADDED mark landed in _dirty mid-pass, the pass's own `_dirty.Contains`
    // check would bypass its dependency gate and evaluate the node with
    // one or more of its inputs still this execute's initial `null` rather
    // than genuinely fresh data — the cross-execute/cross-thread race.
    // Deferred marks are merged back into _dirty when the pass ends.
    private readonly ConcurrentHashSet<string> _deferredDirty = new();
    /// <summary>
    /// Volatile so other threads see the in-flight flag without a lock.
    /// </summary>
    private volatile bool _executionInFlight;
    private readonly Dictionary<string, object?> _graphInputs = new();
    private readonly HashSet<string> _manualTriggerNodes = new();
    private readonly Dictionary<string, string> _requiredEntitlements = new();
    private readonly HashSet<string> _placeholderNodeIds = new();

    /// <summary>
    /// Retired types already reported to the log. Their absence is an expected
    /// transitional state rather than a defect: they still degrade to
    /// <see cref="UnknownNode"/>, but installing a module will not restore them,
    /// so they are not reported as Warn and are not tracked as placeholders.
    /// </summary>
    private readonly HashSet<string> _retiredReported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Escape hatch — throw instead of degrading to a placeholder.</summary>
    public static bool ThrowOnUnknownNodeType { get; set; } = false;

    /// <summary>Rejects edges wired into a form-input 'Value' port or out of a form-output 'Value' port.</summary>
    public static bool EnforceFormPorts { get; set; } = true;

    /// <summary>Rejects direct 'Value' parameter writes on form-input nodes.</summary>
    public static bool EnforceFormInputValueParameterGuard { get; set; } = true;

    /// <summary>
    /// Per-node account of where this pass spent its time. Captured by
    /// <c>ExecuteInternalAsync</c> and published by <see cref="_PublishPassStats"/>
    /// so a slow pass is self-explaining instead of "N nodes executed".
    /// </summary>
    private sealed class PassStats
    {
        /// <summary>
        /// Tick fields are in Stopwatch units and are converted to milliseconds only when
        /// published.
        /// </summary>
        public long PreTicks;
        public long ExecTicks;
        public long PostTicks;
        public long SeedTicks;
        public long StateChangedTicks;
        public int Executed;
        public int SkippedManual;
        public int SkippedDisabled;
        public int SkippedInputs;
        public int SkippedLicense;
        public int SkippedDeferredHeavy;
        public int DirtyAtStart;
    }

    private PassStats? _passStats;

    public event Action? StateChanged;
    public event Action<NodeEvalEvent>? NodeEvaluated;
    public event Action<string>? NodeEvaluating;
    public event Action<IReadOnlyList<string>>? NodesMarkedDirty;

    public GraphDefinition Graph => _graph;

    /// <summary>
    /// Every node that opted into the DOC_EVENT trigger channel
    /// (<c>IDocEventTriggeredNode</c>), paired with its node id.
    /// </summary>
    public IReadOnlyList<(string NodeId, IDocEventTriggeredNode Node)> DocEventTriggeredNodes()
    {
        // A new list is built on each call, so later swaps of _instances do not change the
        // returned set.
        var result = new List<(string NodeId, IDocEventTriggeredNode Node)>();
        foreach (var kv in _instances)
            if (kv.Value is IDocEventTriggeredNode d)
                result.Add((kv.Key, d));
        return result;
    }

    /// <summary>
    /// Ids of nodes that failed registry resolution and were replaced by an
    /// <see cref="UnknownNode"/>. Cleared per node when its type later arrives
    /// via <c>RegistryChanged</c>.
    /// </summary>
    public IReadOnlyCollection<string> PlaceholderNodeIds => _placeholderNodeIds;

    public LicenseToken? LicenseToken
    {
        get
        {
            var t = LicenseManager.CurrentToken;
            if (t == null) return null;
            // Without EULA acceptance only a dev token is exposed. Every other token reads as
            // null, which the entitlement gate sees as no token.
            if (!EulaManager.IsAccepted && !t.IsDev) return null;
            return t;
        }
    }

    // ── Constructor ───────────────────────────────────────────────────────────

    public GraphRuntime(GraphDefinition graph, INodeRegistry registry)
    {
        _graph = graph;
        _registry = registry;

        // Pass 1: create node instances
        foreach (var nodeDef in graph.Nodes)
        {
            // A registry that reports success but yields null is treated as an unknown type.
            if (registry.TryCreate(nodeDef.TypeId, out var instance) && instance is not null)
            {
                _instances[nodeDef.Id] = instance;
            }
            else if (ThrowOnUnknownNodeType)
            {
                throw new InvalidOperationException($"[NodeGraph] Unknown node type: '{nodeDef.TypeId}'");
            }
            else
            {
                // The placeholder keeps the authored parameters, so they survive until the real
                // type arrives.
                _instances[nodeDef.Id] = new UnknownNode(nodeDef.TypeId, nodeDef.Parameters);
                if (!NoteRetiredType(nodeDef.TypeId))
                {
                    // Tracked only when there is a real module to restore it:
                    // a retired type's "missing module" will never arrive.
                    _placeholderNodeIds.Add(nodeDef.Id);
                    DiagLog.Warn($"[NodeGraph] Unknown node type '{nodeDef.TypeId}' (id={nodeDef.Id}) → placeholder. " +
                              "Install the providing module to restore it.");
                }
            }
        }

        // Plugins may register new node types after this runtime was built.
        // Without this hook, placeholders for those types stay wired forever
        // and never self-resolve when the plugin finally loads.
        registry.RegistryChanged += OnRegistryChanged;

        // Must run after pass 1. BuildSideEffectEdges reads _instances to find side-effect
        // producers and dependents.
        RebuildTopology();

        // Pre-populate graph inputs with defaults before first execution
        foreach (var input in graph.Inputs)
            _graphInputs[input.Name] = input.Default;

        // Validate that every edge's output/input port pair is type-compatible
        ValidateEdgeTypes(graph);

        // Register node types that need execution-time mechanical behavior.
        // Auto types are derived from interfaces; explicit types come from [NodeComponent].
        foreach (var (id, node) in _instances)
        {
            if (node is IManualTriggerNode)
                RegisterManualTrigger(id);

            var attr = node.GetType().GetCustomAttribute<NodeComponentAttribute>();
            if (attr?.RequiredEntitlement != null)
                _requiredEntitlements[id] = attr.RequiredEntitlement;
        }

        // Mark ALL nodes dirty for first execution so no node is skipped
        // due to missing cache entries when its downstream runs.
        foreach (var n in graph.Nodes)
            _dirty.Add(n.Id);
    }

    private void OnRegistryChanged(object? sender, RegistryChangedEventArgs e)
    {
        // Typed updates count as arrivals too: a placeholder is a node whose
        // *underlying* type is absent, and that can arrive as an update.
        var arrived = new HashSet<string>(e.Updated, StringComparer.Ordinal);
        foreach (var t in e.Added) arrived.Add(t);
        if (arrived.Count == 0) return;

        int swapped = 0;
        // Every node of an arrived type gets a fresh instance, placeholder or not. Its cached
        // result is dropped and it is marked dirty.
        foreach (var nodeDef in _graph.Nodes)
        {
            if (!arrived.Contains(nodeDef.TypeId)) continue;
            // A type still not creatable leaves the existing instance, placeholder or real, in
            // place.
            if (!_registry.TryCreate(nodeDef.TypeId, out var instance)) continue;
            if (instance is null) continue;

            _instances[nodeDef.Id] = instance;
            _dirty.Add(nodeDef.Id);
            _cache.TryRemove(nodeDef.Id, out _);
            _placeholderNodeIds.Remove(nodeDef.Id);

            if (instance is IManualTriggerNode)
                RegisterManualTrigger(nodeDef.Id);
            swapped++;
        }

        if (swapped > 0)
            StateChanged?.Invoke();
    }

    // ── Downstream cascade / dirty helpers ────────────────────────────────────

    private void _CascadeDownstream(string nodeId)
    {
        // Preview-off gating and data-dam halt: when the
        // seed itself is preview-off or a data dam, downstream can't recompute
        // this output, so we skip the BFS entirely rather than dirty doomed
        // descendants.
        var seedDef = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        // The seed itself is never marked here, only its descendants.
        if (seedDef is not null && !seedDef.Enabled)
            return;
        if (_instances.TryGetValue(nodeId, out var seedNode) && seedNode is IDataDamNode)
            return;

        if (_downstream.TryGetValue(nodeId, out var children))
        {
            // MarkDirtyAndCascade handles cascade and visited tracking in one walk.
            var target = _DirtyTarget;
            // One visited set is shared across all children, so a descendant reachable from two
            // children is visited once.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            foreach (var child in children)
                MarkDirtyAndCascade(child, target, visited);
        }
    }

    private void MarkDirtyAndCascade(string nodeId)
    {
        MarkDirtyAndCascade(nodeId, _DirtyTarget, new HashSet<string>(StringComparer.Ordinal));
    }

    private void MarkDirtyAndCascade(string nodeId, ConcurrentHashSet<string> target, HashSet<string> visited)
    {
        // Visited-set guard prevents exponential blow-ups on diamond-shaped
        // subgraphs where the same upstream reaches a sink via multiple paths.
        // Each node is visited at most once per cascade.
        if (!visited.Add(nodeId)) return;

        // Fire NodesMarkedDirty for nodes newly becoming dirty so subscribers
        // can react. Idempotent re-marks (already-dirty) don't re-emit.
        if (target.Add(nodeId))
            NodesMarkedDirty?.Invoke(new[] { nodeId });

        // Preview-off gating AND Data Dam halt:
        // never propagate the dirty state further downstream past this node —
        // this port is not producing new geometry, so downstream cannot recompute.
        var def = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (def is not null && !def.Enabled)
            return;
        if (_instances.TryGetValue(nodeId, out var node) && node is IDataDamNode)
            return;

        if (_downstream.TryGetValue(nodeId, out var children))
            foreach (var child in children)
                MarkDirtyAndCascade(child, target, visited);
    }

    /// <summary>
    /// Resolves which dirty set the calling flow should write into right now.
    /// Returns <see cref="_dirty"/> when no solve is in flight or when the
    /// caller is inside the solve's own execution flow. Returns
    /// <see cref="_deferredDirty"/> otherwise, so the in-flight pass never
    /// observes the new entry mid-iteration.
    /// </summary>
    private ConcurrentHashSet<string> _DirtyTarget
        => (!_executionInFlight || _inExecutionFlow.Value) ? _dirty : _deferredDirty;

    /// <summary>
    /// Migrates any mid-solve marks deferred during a pass into the
    /// live <see cref="_dirty"/> set. Called at the end of every
    /// <c>ExecuteInternalAsync</c>.
    /// </summary>
    private void _MergeDeferredDirtyMarks()
    {
        // Merge in a loop until a pass observes zero new entries.
        int merged = 0;
        bool anyMerged;
        do
        {
            anyMerged = false;
            foreach (var id in _deferredDirty)
            {
                if (_deferredDirty.Remove(id))
                {
                    _dirty.Add(id);
                    anyMerged = true;
                    merged++;
                }
            }
        } while (anyMerged);
        if (merged > 0)
            DiagLog.Info($"[Execute] merged {merged} deferred dirty mark(s) from mid-solve edits");
    }

    private bool _ResolveInputs(
        string nodeId,
        NodeInstanceDef nodeDef,
        INode node,
        out Dictionary<string, object?> inputs,
        out Dictionary<string, object?> resolvedParams)
    {
        inputs = new Dictionary<string, object?>();
        resolvedParams = new Dictionary<string, object?>();
        bool inputsOk = true;

        foreach (var port in node.Inputs)
        {
            var isFormControl = FormUiTypes.Contains(port.TypeId);
            var edges = _graph.Edges
                .Where(e => e.To.NodeId == nodeId && e.To.Port == port.Name)
                .ToList();

            if (edges.Count > 0)
            {
                // A single edge into a non-list port passes the upstream value through unchanged.
                // Two or more edges, or any list port, take the gather branch below even if only
                // one edge is connected.
                if (edges.Count == 1 && !port.IsList)
                {
                    // Standard single-edge input
                    var edge = edges[0];
                    bool hasCached = _cache.TryGetValue(edge.From.NodeId, out var upstreamResult);
                    if (!hasCached || !upstreamResult!.Success)
                    {
                        // An optional port is excused only when the upstream has no cached entry.
                        // A cached failure still fails the node. Form-control ports tolerate both
                        // cases.
                        if (isFormControl || (port.IsOptional && !hasCached))
                        {
                            // IsOptional: closed-optional-input contract —
                            // null the input and let the consumer's
                            // Eval decide.
                            inputs[port.Name] = null;
                            continue;
                        }
                        StoreCascadeError(nodeId, edge.From.NodeId);
                        PropagateError(nodeId);
                        inputsOk = false;
                        // Stops resolving the remaining ports. inputsOk false makes the method
                        // return before parameters are built.
                        break;
                    }
                    // An upstream that succeeded but lacks this output port yields null, not an
                    // error.
                    inputs[port.Name] = upstreamResult.Outputs.TryGetValue(edge.From.Port, out var val)
                        ? val
                        : null;
                }
                else
                {
                    // List / variadic gather: collect outputs from all connected upstreams
                    var gathered = new List<object?>();
                    bool anyError = false;
                    foreach (var edge in edges)
                    {
                        bool hasCached = _cache.TryGetValue(edge.From.NodeId, out var upstream);
                        if (!hasCached || !upstream!.Success)
                        {
                            // Skipped edges add nothing to the gather, so an optional port with
                            // all upstreams uncached receives an empty list, not null.
                            if (isFormControl || (port.IsOptional && !hasCached))
                                continue;
                            StoreError(nodeId, $"Upstream node '{edge.From.NodeId}' failed.");
                            PropagateError(nodeId);
                            inputsOk = false;
                            anyError = true;
                            break;
                        }
                        var val = upstream.Outputs.TryGetValue(edge.From.Port, out var v) ? v : null;
                        // Strings are IEnumerable of chars and are excluded so they are not
                        // flattened. With upstream A giving [p1, p2] and B giving p3, the port
                        // receives [p1, p2, p3]. A string "abc" stays a single item.
                        if (val is System.Collections.IEnumerable enumerable && val is not string)
                        {
                            foreach (var item in enumerable)
                                gathered.Add(item);
                        }
                        else
                        {
                            gathered.Add(val);
                        }
                    }
                    // The inner break only leaves the edge loop, so this second break is needed to
                    // stop the port loop.
                    if (anyError) break;
                    inputs[port.Name] = gathered;
                }
            }
            else
            {
                // Precedence: connected edge (above) > graph-level input > node parameter > default.
                if (_graphInputs.TryGetValue(port.Name, out var graphVal))
                {
                    inputs[port.Name] = graphVal;
                }
                else if (nodeDef.Parameters.TryGetValue(port.Name, out var val))
                {
                    inputs[port.Name] = val;
                }
                else if (port.Default is not null)
                {
                    inputs[port.Name] = port.Default;
                }
                else if (!port.IsOptional)
                {
                    StoreError(nodeId, $"Required input '{port.Name}' has no value.");
                    PropagateError(nodeId);
                    inputsOk = false;
                    break;
                }
            }
        }

        if (!inputsOk) return false;

        // A copy is made so edge-supplied overrides below never write back into the node
        // definition.
        resolvedParams = new Dictionary<string, object?>(
            nodeDef.Parameters as Dictionary<string, object?> ?? new Dictionary<string, object?>(nodeDef.Parameters));

        var wiredInputNames = new HashSet<string>(node.Inputs.Select(p => p.Name));
        var wiredEdges = _graph.Edges.Where(e => e.To.NodeId == nodeId);
        foreach (var edge in wiredEdges)
        {
            // Edges into names that are not declared input ports act as parameter overrides. A
            // failed or uncached upstream leaves the authored parameter in place.
            if (wiredInputNames.Contains(edge.To.Port)) continue;
            if (!_cache.TryGetValue(edge.From.NodeId, out var upstream) || !upstream.Success) continue;
            if (!upstream.Outputs.TryGetValue(edge.From.Port, out var val)) continue;
            resolvedParams[edge.To.Port] = val;
        }

        return true;
    }

    // ── Execution (internal) ──────────────────────────────────────────────────

    private async Task ExecuteInternalAsync(IReadOnlySet<string>? allowedTriggerNodes, CancellationToken ct, bool skipAlwaysDirtyNodes = false, bool deferHeavyNodes = false)
    {
        var th = Thread.CurrentThread;
        DiagLog.Info($"[Execute] thread='{th.Name ?? "<unnamed>"}' tid={th.ManagedThreadId} bg={th.IsBackground} dirty={_dirty.Count}");

        // Any mark that arrives from outside this pass's own execution flow
        // while the pass runs goes to _deferredDirty, not the pass's _dirty.
        // Mid-pass marks from within the flow (this pass dirtying a downstream
        // that hasn't run yet) are let through by the _inExecutionFlow flag
        // in _DirtyTarget.
        _executionInFlight = true;
        // The flag is set before the first await so every continuation of this pass, including
        // node Eval calls, inherits it through the async flow. Marks made from inside that flow
        // then land in _dirty, where this loop can still reach them because they come later in
        // topological order.
        _inExecutionFlow.Value = true;
        var passStartTicks = Stopwatch.GetTimestamp();
        var passStats = new PassStats();
        _passStats = passStats;
        try
        {
            // Seed always-dirty nodes for this execute pass. Skipped when the
            // caller asks for it (ExecuteSkipHeavy, TriggerNode).
            var seedStart = Stopwatch.GetTimestamp();
            if (!skipAlwaysDirtyNodes)
                foreach (var (id, node) in _instances)
                    if (node is IAlwaysDirtyNode)
                        MarkDirtySelfOnly(id);
            passStats.SeedTicks = Stopwatch.GetTimestamp() - seedStart;

            // Snapshot the dirty count at pass entry so the per-node progress
            // emission can attribute a (current, total) to each eval. New marks
            // landing mid-pass don't influence the denominator.
            int totalDirty = _dirty.Count;
            passStats.DirtyAtStart = totalDirty;
            int evalIndex = 0;

            // Publish the execute-pass progress record so subscribed surfaces
            // can render progress. Begins only when this caller is the
            // top-of-stack execute (no enclosing progress flow already
            // running) so nested execute calls don't clobber the outer record.
            bool ownsProgress = !SolverProgressState.IsRunning;
            // Only the outermost execute begins and ends the progress record. A nested execute
            // sees IsRunning and leaves the outer record alone.
            if (ownsProgress)
            {
                SolverProgressState.Begin(totalDirty);

                // Populate the dirty queue from the topologically-sorted order —
                // matches the actual execution order so list and bar agree.
                var queue = new List<string>(totalDirty);
                foreach (var nodeId in _sortedOrder)
                    if (_dirty.Contains(nodeId)) queue.Add(nodeId);
                SolverProgressState.SetPendingNodes(queue);
            }

            try
            {
                // foreach reads _sortedOrder once. RebuildTopology assigns a new list rather than
                // editing this one, so a structural change mid-pass does not disturb the running
                // iteration.
                foreach (var nodeId in _sortedOrder)
                {
                    ct.ThrowIfCancellationRequested();
                    if (SolverProgressState.CancelRequested)
                    {
                        // Cooperative cancel between nodes.
                        throw new OperationCanceledException(ct);
                    }
                    // This check runs per node at the moment it is reached. A downstream node
                    // dirtied by an upstream Eval earlier in this pass is therefore evaluated in
                    // the same pass.
                    if (_dirty.Contains(nodeId))
                    {
                        var evaluated = await _EvaluateNodeAsync(nodeId, allowedTriggerNodes, evalIndex, totalDirty, ct, deferHeavyNodes).ConfigureAwait(false);
                        if (evaluated) evalIndex++;
                    }
                }

                // Set only when the loop completes. A cancelled or failed pass leaves
                // IsFirstExecutePending true for the next one.
                _hasExecutedOnce = true;
                var changedStart = Stopwatch.GetTimestamp();
                StateChanged?.Invoke();
                passStats.StateChangedTicks = Stopwatch.GetTimestamp() - changedStart;
            }
            catch (OperationCanceledException)
            {
                if (ownsProgress)
                    SolverProgressState.End(SolverProgressState.SupersedeRequested ? "superseded" : "cancelled");
                throw;
            }
            catch
            {
                if (ownsProgress)
                    SolverProgressState.End("error");
                throw;
            }

            if (ownsProgress)
                SolverProgressState.End("success");
        }
        finally
        {
            // Both flags are cleared before the merge below. A mark arriving after this point goes
            // straight into _dirty, so nothing can be left behind in _deferredDirty until the next
            // pass.
            _inExecutionFlow.Value = false;
            _executionInFlight = false;
            // Publish the pass's own cost account as a synthetic node-profile record.
            _passStats = null;
            // Publishes from the local passStats, so clearing the field first does not lose the
            // account. Clearing it stops any later evaluation outside a pass from adding to this
            // pass's figures.
            _PublishPassStats(passStats, passStartTicks);
            // Merge any marks deferred during this execute (other actors'
            // mid-solve edits) into the live _dirty pool.
            _MergeDeferredDirtyMarks();
        }
    }

    /// <inheritdoc cref="IGraphRuntime.HasActiveSimulations"/>
    public bool HasActiveSimulations =>
        _instances.Values.Any(n => n is Core.Interfaces.ISimulationNode sim && sim.IsRunning);

    /// <inheritdoc cref="IGraphRuntime.TickSimulations"/>
    public void TickSimulations()
    {
        bool anyUpdated = false;
        foreach (var (nodeId, node) in _instances)
        {
            if (node is Core.Interfaces.ISimulationNode sim && sim.IsRunning)
            {
                // The Tick result replaces the cache directly. Nothing is marked dirty, and
                // StateChanged fires once for all ticked simulations.
                var result = sim.Tick();
                _cache[nodeId] = result;
                anyUpdated = true;
            }
        }

        if (anyUpdated)
            StateChanged?.Invoke();
    }

    /// <summary>
    /// Evaluate a single node: manual-trigger gate, preview-off gate,
    /// deferred-heavy gate, input resolution, entitlement gate, execution and
    /// post-processing.
    ///
    /// <para>Returns <c>true</c> when the node's <c>Eval</c> actually ran;
    /// <c>false</c> for any of the gates that bypass execution. The
    /// caller uses the return value to advance its eval-progress counter
    /// only when work was attributed.</para>
    /// </summary>
    private async Task<bool> _EvaluateNodeAsync(
        string nodeId,
        IReadOnlySet<string>? allowedTriggerNodes,
        int evalIndex,
        int totalDirty,
        CancellationToken ct,
        bool deferHeavyNodes = false)
    {
        var passStats = _passStats;
        var t0 = Stopwatch.GetTimestamp();

        // 1. Manual trigger gate.
        if (_manualTriggerNodes.Contains(nodeId))
        {
            if (allowedTriggerNodes == null || !allowedTriggerNodes.Contains(nodeId))
            {
                // A gated manual-trigger node leaves _dirty so it does not stay pending forever.
                // Its downstream still reads the empty Ok result that RegisterManualTrigger
                // seeded.
                _dirty.Remove(nodeId);
                if (passStats is not null) passStats.SkippedManual++;
                _AddPreprocessingTime(passStats, t0);
                return false;
            }
        }

        // First throws if the id has no definition, so every id in _sortedOrder must have one.
        var nodeDef = _graph.Nodes.First(n => n.Id == nodeId);

        // 1b. Node preview-off gate.
        if (!nodeDef.Enabled)
        {
            if (passStats is not null) passStats.SkippedDisabled++;
            _AddPreprocessingTime(passStats, t0);
            return false;
        }

        var node = _instances[nodeId];

        // 1c. Deferred heavy skip.
        if (deferHeavyNodes && node is IDeferrableHeavyNode)
        {
            if (passStats is not null) passStats.SkippedDeferredHeavy++;
            _AddPreprocessingTime(passStats, t0);
            return false;
        }

        // 2. Resolve inputs (may bail on upstream failure).
        if (!_ResolveInputs(nodeId, nodeDef, node, out var inputs, out var resolvedParams))
        {
            if (passStats is not null) passStats.SkippedInputs++;
            _AddPreprocessingTime(passStats, t0);
            return false;
        }

        // 3. Entitlement gate: skip execute, evict cache, clear dirty.
        if (_requiredEntitlements.ContainsKey(nodeId)
            && LicenseGate.Check(LicenseToken, _requiredEntitlements[nodeId]) != null)
        {
            _cache.TryRemove(nodeId, out _);
            _dirty.Remove(nodeId);
            if (passStats is not null) passStats.SkippedLicense++;
            _AddPreprocessingTime(passStats, t0);
            return false;
        }

        // 4. Execute the node.
        var progress = new NodeProgressReporter();
        var capturedNodeId = nodeId;
        // Profile reporter per evaluation. Flushed data is wired through to
        // NodeProfileFlushed and _profiles in the completion callback.
        var execStartTicks = Stopwatch.GetTimestamp();
        // The callback may fire during Eval with a partial snapshot. The record is replaced below
        // by profiler.Build(), so after the node finishes _profiles holds the built record.
        var profiler = new NodeProfileReporter(snapshot =>
        {
            _profiles[capturedNodeId] = snapshot;
            if (NodeProfileFlushed is null) return;
            // Converts ticks to milliseconds. With a frequency of 10,000,000 ticks per second,
            // 25,000,000 elapsed ticks gives 2500 ms.
            var elapsedMs = (Stopwatch.GetTimestamp() - execStartTicks) * 1000.0
                            / Stopwatch.Frequency;
            var nodeName = _graph.Nodes
                               .FirstOrDefault(n => n.Id == capturedNodeId)?.DisplayName
                           ?? capturedNodeId;
            NodeProfileFlushed?.Invoke(new NodeProfileFlushEvent(
                capturedNodeId, nodeName, elapsedMs, snapshot));
        });

        var ctx = new NodeExecutionContext(inputs, resolvedParams)
        {
            RuntimeLicenseToken = LicenseToken,
            NodeId = nodeId,
            FormValueLookup = _formValues.Get,
            IsFirstExecutePending = !_hasExecutedOnce,
            McpConsent = Core.Models.McpConsentProvider.GetSnapshot?.Invoke(),
            RuntimeIsDirty = Core.Models.DocumentDirtyProvider.GetIsDirty?.Invoke() ?? false,
            CancellationToken = ct,
            Progress = progress,
            Profile = profiler,
        };

        NodeEvaluating?.Invoke(nodeId);

        // Stamp the node's display name and type id onto SolverProgressState
        // so live surfaces reading from the authoritative state can render
        // the active node and its type without doing a node-graph lookup.
        var nodeDefForProgress = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        var nodeNameForProgress = nodeDefForProgress?.DisplayName ?? nodeId;
        SolverProgressState.EnterNode(nodeId, nodeNameForProgress, nodeDefForProgress?.TypeId);
        _AddPreprocessingTime(passStats, t0);

        var sw = Stopwatch.StartNew();
        NodeResult result;
        try
        {
            result = await BroadcastEvaluator.EvaluateAsync(node, ctx, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            progress.End();
            SolverProgressState.ExitNode();
            throw;
        }
        catch (Exception e)
        {
            var runFrom = Aperture.Core.HostMismatch.Describe(e);
            result = runFrom is null
                ? NodeResult.Fail(e)
                : NodeResult.Fail(runFrom);
        }
        sw.Stop();
        var postStart = Stopwatch.GetTimestamp();
        if (passStats is not null)
        {
            passStats.ExecTicks += sw.ElapsedTicks;
            passStats.Executed++;
        }
        progress.End();
        SolverProgressState.ExitNode();
        // Only successful runs feed the per-node elapsed record. Failed runs still get a _timingMs
        // entry below.
        if (result.Success)
            SolverProgressState.RecordNodeElapsed(nodeId, sw.Elapsed.TotalSeconds);

        // 5. Post-processing.
        _timingMs[nodeId] = sw.Elapsed.TotalMilliseconds;
        _profiles[nodeId] = profiler.Build();
        // Track whether this Eval changed any output before we overwrite the
        // cache — IAlwaysDirtyNode downstream cascade depends on this diff.
        // With it, unchanged outputs stop the explicit cascade
        // at this node.
        _cache.TryGetValue(nodeId, out var previousResult);
        _cache[nodeId] = result;
        _dirty.Remove(nodeId);
        // Only always-dirty nodes cascade here. Other nodes' descendants were already marked when
        // the change that dirtied them was cascaded. An unchanged output from an always-dirty node
        // stops the cascade at this node.
        if (node is IAlwaysDirtyNode && _OutputsDiffer(previousResult, result))
        {
            _CascadeDownstream(nodeId);
        }
        // Runs after the cache write. Descendants receive a FailFromUpstream result and leave
        // _dirty, so the rest of this pass skips them instead of evaluating them.
        if (!result.Success)
            PropagateError(nodeId);

        var nodeName = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId)?.DisplayName ?? nodeId;
        NodeEvaluated?.Invoke(new NodeEvalEvent(
            nodeId, nodeName, result.Success, result.Error,
            sw.Elapsed.TotalMilliseconds, evalIndex, totalDirty));
        if (passStats is not null)
            passStats.PostTicks += Stopwatch.GetTimestamp() - postStart;
        return true;
    }

    private static bool _OutputsDiffer(NodeResult? previous, NodeResult current)
    {
        if (previous is null) return true;
        if (previous.Success != current.Success) return true;
        // Error is compared with string equality, so an identical message on a repeated failure
        // does not by itself count as a change.
        if (previous.Error != current.Error) return true;
        // With equal counts, checking every current key against previous also covers keys that
        // were removed.
        if (previous.Outputs.Count != current.Outputs.Count) return true;
        foreach (var (name, value) in current.Outputs)
        {
            if (!previous.Outputs.TryGetValue(name, out var oldValue)) return true;
            // Identity comparison for reference outputs; strings and value
            // types compare by value.
            if (!ReferenceEquals(oldValue, value))
            {
                if (oldValue is null || value is null) return true;
                if (oldValue is string || oldValue.GetType().IsValueType)
                {
                    if (!oldValue.Equals(value)) return true;
                    continue;
                }
                // Any other reference type compares by identity, so a freshly built list with
                // identical contents still counts as changed and cascades.
                return true;
            }
        }
        return false;
    }

    // ── Graph input mutation ──────────────────────────────────────────────────

    /// <inheritdoc />
    public void SetGraphInput(string name, object? value)
    {
        // Every node is marked dirty, not only readers of this input. No NodesMarkedDirty event
        // fires and no solve is requested here.
        _graphInputs[name] = value;
        // Marks from outside a running solve's flow are deferred.
        var target = _DirtyTarget;
        foreach (var n in _graph.Nodes)
            target.Add(n.Id);
    }

    // ── Typed parameter mutation ─────────────────────────────────────────────

    /// <inheritdoc />
    public void SetNodeParameter(string nodeId, string paramName, object? value)
    {
        var nodeDef = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (nodeDef is null) return;

        // Guard against the Shape A drift contract — form-input nodes
        // read their value from GraphRuntime._formValues, not the node's
        // Parameters dictionary. A direct SetNodeParameter(nodeId, "Value", ...)
        // would write a value the eval never reads, leaving form state and eval
        // state silently disagreeing. The flag defaults to true; set false only
        // for specific migration tools that intentionally bypass the contract.
        if (EnforceFormInputValueParameterGuard
            && string.Equals(paramName, "Value", StringComparison.Ordinal)
            && _instances.TryGetValue(nodeId, out var instance)
            && instance is IFormInputNode)
        {
            throw new InvalidOperationException(
                $"[NodeGraph] Cannot set 'Value' parameter on form-input node '{nodeId}' " +
                $"(type '{instance.NodeTypeId}'). Form values are form-owned — call " +
                $"GraphRuntime.SetFormValue(nodeId, value, origin) instead.");
        }

        nodeDef.Parameters[paramName] = value;
        MarkDirtyAndCascade(nodeId);
    }

    /// <inheritdoc />
    public void ForceDirty(string nodeId)
    {
        MarkDirtyAndCascade(nodeId);
    }

    internal void MarkDirtySelfOnly(string nodeId)
    {
        var target = _DirtyTarget;
        // The event fires only when the mark is new. Downstream is not cascaded.
        if (target.Contains(nodeId)) return;
        target.Add(nodeId);
        NodesMarkedDirty?.Invoke(new[] { nodeId });
    }

    /// <summary>
    /// Toggle the per-node Preview switch. On the off→on transition,
    /// when this node is currently dirty, its downstream closure is re-marked
    /// dirty so it catches up. Turning Preview off does not clean anything
    /// synchronously; <see cref="MarkDirtyAndCascade"/>'s preview-off guard
    /// stops subsequent cascades at this node.
    /// </summary>
    public void SetNodeEnabled(string nodeId, bool enabled)
    {
        var nodeDef = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (nodeDef is null) return;
        var wasEnabled = nodeDef.Enabled;
        nodeDef.Enabled = enabled;
        // On the off→on transition while this node is dirty, re-kick the cascade
        // so downstream queued behind the previously-blocked closure flow.
        if (!wasEnabled && enabled && _dirty.Contains(nodeId) && _downstream.TryGetValue(nodeId, out var children))
        {
            foreach (var child in children)
                MarkDirtyAndCascade(child);
        }
    }

    // ── Execution ─────────────────────────────────────────────────────────────

    /// <inheritdoc />
    public void Execute() => ExecuteInternal();

    /// <summary>
    /// Run a full execute pass without seeding always-dirty nodes.
    /// When <paramref name="deferHeavyNodes"/> is true, <see cref="IDeferrableHeavyNode"/>
    /// nodes are skipped this pass; the caller must schedule an execute with
    /// <c>deferHeavyNodes: false</c> to finish them.
    /// </summary>
    /// <param name="deferHeavyNodes">When true, nodes tagged as <see cref="IDeferrableHeavyNode"/> are skipped during evaluation.</param>
    public void ExecuteSkipHeavy(bool deferHeavyNodes = false)
    {
        // Give always-dirty (and, when deferring, heavy) nodes without a cached
        // result an empty Ok result so their downstream does not fail on a
        // missing upstream entry.
        foreach (var (id, node) in _instances)
        {
            if ((node is IAlwaysDirtyNode || (deferHeavyNodes && node is IDeferrableHeavyNode)) &&
                !_cache.ContainsKey(id))
            {
                _cache[id] = NodeResult.Ok(new Dictionary<string, object?>());
            }
        }
        ExecuteInternal(skipAlwaysDirtyNodes: true, deferHeavyNodes: deferHeavyNodes);
    }

    /// <summary>
    /// Awaitable twin of <see cref="Execute"/>. Runs the same executed-node set
    /// and updates <c>_hasExecutedOnce</c> identically; differs only by
    /// honouring the supplied <paramref name="ct"/> at node boundaries.
    /// </summary>
    public Task ExecuteAsync(CancellationToken ct = default)
        => ExecuteInternalAsync(null, ct);

    /// <summary>
    /// External-change entry point: mark every node for re-evaluation so
    /// nodes that read external state re-fetch it instead of serving the
    /// snapshot captured at first execute.
    ///
    /// <para>Skips two categories: <see cref="IAlwaysDirtyNode"/> (handled
    /// by the pass's seeder) and <see cref="IDependsOnSideEffect"/>.</para>
    /// </summary>
    public void ForceDirtyFormRefreshables()
    {
        foreach (var (nodeId, node) in _instances)
        {
            // Always-dirty nodes are seeded by the pass itself. Side-effect dependents are left
            // out of this forced refresh.
            if (node is IAlwaysDirtyNode) continue;
            if (node is IDependsOnSideEffect) continue;
            ForceDirty(nodeId);
        }
    }

    /// <summary>
    /// Marks a specific node and its downstream dirty, then runs an execute pass.
    /// </summary>
    /// <param name="nodeId">The id of the node to re-evaluate.</param>
    public void ExecuteFrom(string nodeId)
    {
        ForceDirty(nodeId);
        Execute();
    }

    private void ExecuteInternal(
        IReadOnlySet<string>? allowedTriggerNodes = null,
        bool skipAlwaysDirtyNodes = false,
        bool deferHeavyNodes = false)
    {
        // Sync surface blocks on the async path.
        ExecuteInternalAsync(allowedTriggerNodes, CancellationToken.None, skipAlwaysDirtyNodes, deferHeavyNodes)
            .GetAwaiter().GetResult();
    }

    // ── Exec-style triggering (total-evaluation execution model) ─────────────

    /// <summary>
    /// Optional exec-trigger hook. Hosts that dispatch execution assign this.
    /// Leave null to fall back to synchronous <see cref="Execute"/> — keeps tests
    /// and minimal hosts working without wiring dispatch.
    /// </summary>
    public Action? OnExecutionRequested { get; set; }

    private void RequestExecute()
    {
        if (OnExecutionRequested is not null)
            OnExecutionRequested();
        else
            Execute();
    }

    // ── Form value state (Shape A) ────────────────────────────────────────────

    private readonly FormValueState _formValues = new();

    /// <summary>
    /// Read-only view over the internal form-value store.
    /// </summary>
    public FormValueState FormValues => _formValues;

    /// <inheritdoc />
    public object? GetFormValue(string nodeId) => _formValues.Get(nodeId);

    /// <inheritdoc />
    public void SetFormValue(string nodeId, object? value, FormValueOrigin origin)
    {
        // Default origin is rejected before any validation, logging or write happens.
        if (origin == FormValueOrigin.Default)
            throw new InvalidOperationException(
                "FormValueOrigin.Default is reserved for internal default-seeding and cannot be passed by external callers. Use Ui, Mcp, or Load.");

        AssertFormInputNode(nodeId);

        {
            var t = Thread.CurrentThread;
            // With skipFrames 1, frame 0 is the method that called SetFormValue, not SetFormValue
            // itself.
            var frame = new System.Diagnostics.StackTrace(skipFrames: 1, fNeedFileInfo: false).GetFrame(0);
            var mi = frame?.GetMethod();
            var callerMethod = mi is null ? "?" : $"{mi.DeclaringType?.Name}.{mi.Name}";
            DiagLog.Info($"[SetFormValue] nodeId={nodeId} origin={origin} caller={callerMethod} thread='{t.Name ?? "<unnamed>"}' tid={t.ManagedThreadId} bg={t.IsBackground}");
        }
        _formValues.Set(nodeId, value);
        MarkDirtyAndCascade(nodeId);
        // Seeds are applied before the solve request below, so one solve sees both the value and
        // its seeded targets.
        switch (origin)
        {
            case FormValueOrigin.Ui:
            case FormValueOrigin.Mcp:
            case FormValueOrigin.Action:
                ApplySeeds(nodeId, value);
                break;
        }
        // Solve-on-input: every origin that moves a value means the graph has
        // genuinely changed, so run the solve (RequestExecute). Load and View
        // values never trigger a solve.
        switch (origin)
        {
            case FormValueOrigin.Load:
            case FormValueOrigin.View:
                break;
            default:
                RequestExecute();
                break;
        }
    }

    // Mark a node dirty for re-evaluation WITHOUT touching its form value, then
    // request a solve. An id that is not in the graph is ignored.
    public void RequestResolve(string nodeId)
    {
        if (!_instances.ContainsKey(nodeId)) return;
        MarkDirtyAndCascade(nodeId);
        RequestExecute();
    }

    /// <inheritdoc />
    public void SetFormValues(IEnumerable<(string nodeId, object? value)> values, FormValueOrigin origin)
    {
        if (origin == FormValueOrigin.Default)
            throw new InvalidOperationException(
                "FormValueOrigin.Default is reserved for internal default-seeding and cannot be passed by external callers. Use Ui, Mcp, or Load.");

        var anyAssigned = false;
        string? firstId = null;
        foreach (var (nodeId, value) in values)
        {
            // Each entry is validated inside the loop. Entries before a non-form id have already
            // been written and marked when it throws.
            AssertFormInputNode(nodeId);
            firstId ??= nodeId;
            _formValues.Set(nodeId, value);
            MarkDirtyAndCascade(nodeId);
            anyAssigned = true;
        }
        if (anyAssigned)
        {
            var t = Thread.CurrentThread;
            var frame = new System.Diagnostics.StackTrace(skipFrames: 1, fNeedFileInfo: false).GetFrame(0);
            var mi = frame?.GetMethod();
            var callerMethod = mi is null ? "?" : $"{mi.DeclaringType?.Name}.{mi.Name}";
            DiagLog.Info($"[SetFormValues] firstId={firstId} origin={origin} caller={callerMethod} thread='{t.Name ?? "<unnamed>"}' tid={t.ManagedThreadId} bg={t.IsBackground}");
        }
        // A write that moved at least one node triggers a single batch execute.
        // Load is excluded: values load quietly without firing a solve.
        if (anyAssigned && origin != FormValueOrigin.Load)
            RequestExecute();
    }

    /// <summary>
    /// Re-apply every node that implements <see cref="IGlobalFormValue"/> with
    /// its global value, overriding any stale saved value.
    /// </summary>
    public void ApplyGlobalFormValues()
    {
        int overridden = 0;
        foreach (var (nodeId, inst) in _instances)
        {
            if (inst is not IGlobalFormValue source) continue;
            var v = source.GetGlobalFormValue();
            // A null global value leaves the stored value untouched. No solve is requested here.
            if (v is null) continue;
            _formValues.Set(nodeId, v);
            MarkDirtyAndCascade(nodeId);
            overridden++;
        }
        if (overridden > 0)
            DiagLog.Info($"[FormValueState] ApplyGlobalFormValues: {overridden} node(s) overridden by global authority");
    }

    /// <inheritdoc />
    public void SeedFormDefaults(GraphDefinition flatGraph)
    {
        foreach (var nodeDef in flatGraph.Nodes)
        {
            // Only non-null "default" parameters seed. Existing entries, including ones loaded
            // earlier, are never replaced, and no node is marked dirty.
            if (!nodeDef.Parameters.TryGetValue("default", out var defVal) || defVal is null) continue;
            if (!_instances.TryGetValue(nodeDef.Id, out var instance)) continue;
            if (instance is not IFormInputNode) continue;
            if (_formValues.TryGet(nodeDef.Id, out _)) continue;
            _formValues.Set(nodeDef.Id, defVal);
        }
    }

    /// <summary>
    /// Validate that a runtime write to <see cref="FormValueState"/> targets
    /// a node which is itself a form-input node. Throws on violation rather
    /// than silently storing a value that nothing will read.
    /// </summary>
    private void AssertFormInputNode(string nodeId)
    {
        if (!_instances.TryGetValue(nodeId, out var instance))
            throw new InvalidOperationException(
                $"[FormValueState] Cannot set value: node '{nodeId}' is not in the graph.");
        if (instance is not IFormInputNode)
            throw new InvalidOperationException(
                $"[FormValueState] Cannot set value: node '{nodeId}' (type '{instance.NodeTypeId}') is not a form-input node. " +
                "Form values can only be written to nodes implementing IFormInputNode.");
    }

    /// <summary>
    /// Write a form node's seed targets after a value is assigned to it. The
    /// node's own seed logic computes the seeds; this applies each one to its
    /// target form-input node and cascades dirty. A seeder naming itself is
    /// ignored, and seed targets are written directly (not through
    /// <see cref="SetFormValue"/>), so no seeding cycle forms.
    /// </summary>
    private void ApplySeeds(string seederId, object? newValue)
    {
        if (TryGetNode(seederId) is not IFormValueSeeder seeder) return;
        IReadOnlyList<FormValueSeed> seeds;
        try
        {
            seeds = seeder.SeedOnChange(seederId, newValue,
                id => _formValues.Get(ResolveSeedTarget(id) ?? id));
        }
        catch (Exception ex)
        {
            DiagLog.Error($"[FormValueSeeder] '{seederId}' threw while seeding", ex);
            return;
        }
        if (seeds is null || seeds.Count == 0) return;
        var applied = 0;
        foreach (var seed in seeds)
        {
            // Self-targets are compared by raw name before resolution.
            if (string.IsNullOrEmpty(seed.NodeId) || seed.NodeId == seederId) continue;
            // A seed names its target by short name and resolves against this graph
            // alone: unique across the whole graph, else skipped with a diagnostic.
            var target = ResolveSeedTarget(seed.NodeId);
            if (target is null || !_instances.TryGetValue(target, out var inst) || inst is not IFormInputNode)
            {
                DiagLog.Info($"[FormValueSeeder] '{seederId}' names target '{seed.NodeId}', which is not a unique form-input node in this graph — skipped");
                continue;
            }
            _formValues.Set(target, seed.Value);
            MarkDirtyAndCascade(target);
            applied++;
            DiagLog.Info($"[FormValueSeeder]   -> {target} = {Trim(seed.Value)}");
        }
        DiagLog.Info($"[FormValueSeeder] '{seederId}' seeded {applied} of {seeds.Count} target(s)");
    }

    /// <summary>
    /// Apply a UI-event action's own authored seed writes to their target
    /// form-input nodes. Writes go through the ordinary <see cref="SetFormValue"/>
    /// path with <see cref="FormValueOrigin.Action"/>. Targets that do not resolve
    /// to a unique form-input node are skipped with a diagnostic. Returns the
    /// number of writes applied.
    /// </summary>
    public int ApplyActionWrites(string actingNodeId, IReadOnlyList<FormValueSeed>? writes)
    {
        if (writes is null || writes.Count == 0) return 0;
        int applied = 0;
        foreach (var w in writes)
        {
            if (string.IsNullOrEmpty(w.NodeId)) continue;
            // Same resolution rule as seeds: a short name names a form-input node
            // in THIS graph, unique across the whole graph — else skipped.
            var target = ResolveSeedTarget(w.NodeId);
            if (target is null || !_instances.TryGetValue(target, out var inst) || inst is not IFormInputNode)
            {
                DiagLog.Info($"[FormAction] '{actingNodeId}' names target '{w.NodeId}', which is not a " +
                    "unique form-input node in this graph — skipped");
                continue;
            }
            // Goes through SetFormValue, so each applied write applies its own seeds and makes its
            // own solve request.
            SetFormValue(target, w.Value, FormValueOrigin.Action);
            applied++;
        }
        DiagLog.Info($"[FormAction] '{actingNodeId}' wrote {applied} of {writes.Count} target(s)");
        return applied;
    }

    // Replay seeds for every seeder over the current answers, filling only the
    // targets the answer set leaves unanswered:
    //   - per TARGET, not per seeder: a restored answer must never be
    //     overwritten by replay, but an unanswered target gets its seed back;
    //   - a target that already holds an answer is left exactly as restored.
    // Returns the number of targets filled.
    public int ApplySeedsForUnansweredTargets()
    {
        int filled = 0, heldBack = 0, seedersSeen = 0;
        foreach (var (seederId, inst) in _instances)
        {
            if (inst is not IFormValueSeeder seeder) continue;
            seedersSeen++;
            // The seeder's CURRENT value — a stored answer first, falling back to
            // its own node-declared default.
            var value = _formValues.Get(seederId) ?? DefaultParamOf(seederId);
            if (value is null) continue;
            IReadOnlyList<FormValueSeed> seeds;
            try
            {
                seeds = seeder.SeedOnChange(seederId, value,
                    id => _formValues.Get(ResolveSeedTarget(id) ?? id));
            }
            catch (Exception ex)
            {
                DiagLog.Error($"[FormValueSeeder] '{seederId}' threw while seeding on load", ex);
                continue;
            }
            if (seeds is null) continue;
            foreach (var seed in seeds)
            {
                if (string.IsNullOrEmpty(seed.NodeId) || seed.NodeId == seederId) continue;
                var target = ResolveSeedTarget(seed.NodeId);
                if (target is null || target == seederId
                    || !_instances.TryGetValue(target, out var tInst) || tInst is not IFormInputNode)
                    continue;
                // Filling is decided per target. A seeder whose other targets are answered still
                // fills the ones that are not.
                if (IsAnswered(target)) { heldBack++; continue; }
                _formValues.Set(target, seed.Value);
                MarkDirtyAndCascade(target);
                filled++;
            }
        }
        DiagLog.Info($"[FormValueSeeder] load pass: {seedersSeen} seeder(s), " +
                     $"filled {filled}, left {heldBack} already answered");
        return filled;
    }

    /// <summary>
    /// True when <paramref name="nodeId"/> holds an actual answer in this graph:
    /// present in <see cref="FormValueState"/> with a text form that is non-null
    /// and differs from the node's authored <c>default</c> parameter. Presence
    /// alone is not an answer, since missing entries may have been materialised
    /// from those same defaults.
    /// </summary>
    private bool IsAnswered(string nodeId)
    {
        if (!_formValues.TryGet(nodeId, out var v)) return false;
        var cur = FormValueSeeding.AsText(v);
        if (cur is null) return false;
        // The text forms are compared. With default "10", a current "10" is not an answer and "12"
        // is. With no default, any non-null text counts as an answer.
        var def = FormValueSeeding.AsText(DefaultParamOf(nodeId));
        return !string.Equals(cur, def, StringComparison.Ordinal);
    }

    // Compact form of a seed value for the seeding diagnostics, so large
    // values don't flood the log.
    private static string Trim(object? v)
    {
        var s = v?.ToString() ?? "null";
        // Caps the logged text at 40 characters. A 100-character value logs as its first 40
        // characters plus an ellipsis.
        return s.Length <= 40 ? s : s[..40] + "…";
    }

    private object? DefaultParamOf(string nodeId)
    {
        var nodeDef = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        return nodeDef is not null
               && nodeDef.Parameters.TryGetValue("default", out var d)
               && d is not null ? d : null;
    }

    /// <summary>
    /// Resolve a seed's short target name against the live instance map.
    /// Exact full id wins outright; else the single node whose id ends in
    /// <c>"/" + short</c>. Null on absent or ambiguous.
    /// </summary>
    private string? ResolveSeedTarget(string name)
    {
        if (_instances.ContainsKey(name)) return name;
        // The exact full id wins outright. Otherwise exactly one key must end in "/" + name. With
        // keys "a/width" and "b/width", "width" returns null. With only "a/width", it returns
        // "a/width".
        string suffix = "/" + name, match = null!;
        foreach (var key in _instances.Keys)
        {
            if (!key.EndsWith(suffix, StringComparison.Ordinal)) continue;
            // A second suffix match makes the name ambiguous, and the method returns null at once.
            if (match is not null) return null;
            match = key;
        }
        return match;
    }

    // ── Form-value snapshot / restore ────────────────────────────────────────

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> GetFormValueSnapshot() => _formValues.Snapshot();

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> GetPersistableFormValueSnapshot()
        => ReduceFormSnapshot(_formValues.Snapshot());

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> ReduceFormSnapshot(
        IReadOnlyDictionary<string, object?> snapshot)
    {
        var result = new Dictionary<string, object?>(snapshot.Count);
        foreach (var kv in snapshot)
        {
            if (_instances.TryGetValue(kv.Key, out var inst)
                && inst is IDerivedFormValue derived)
            {
                var reduced = derived.ReduceToInput(kv.Value);
                // A derived value that reduces to null is left out of the result entirely.
                if (reduced is null) continue;
                result[kv.Key] = reduced;
            }
            else
            {
                result[kv.Key] = kv.Value;
            }
        }
        return result;
    }

    /// <inheritdoc />
    public void LoadFormValues(IReadOnlyDictionary<string, object?> entries)
    {
        // Filter to form-input nodes only (FormValueState is the form-controls
        // store; other node types must not be able to seed it via this path).
        var filtered = new Dictionary<string, object?>(entries.Count);
        foreach (var (key, value) in entries)
        {
            // Only form-input nodes present in this graph are kept. LoadAll replaces the store,
            // and no node is marked dirty here.
            if (!_instances.TryGetValue(key, out var instance) || instance is not IFormInputNode)
            {
                DiagLog.Info($"[FormValueState] Dropping value for missing or non-form-input node '{key}'");
                continue;
            }
            filtered[key] = value;
        }
        _formValues.LoadAll(filtered);
    }

    /// <inheritdoc />
    public void MergeFormValues(IReadOnlyDictionary<string, object?> snapshot)
    {
        // Overlay persisted form values onto the live graph, WITHOUT wiping values the
        // graph (or a seeder) supplied on its own. LoadFormValues clears first; this
        // is the no-clear merge.
        int applied = 0;
        foreach (var (key, value) in snapshot)
        {
            if (!_instances.TryGetValue(key, out var instance) || instance is not IFormInputNode) continue;
            _formValues.Set(key, value);
            MarkDirtyAndCascade(key);
            applied++;
        }
        DiagLog.Info($"[FormValueState] MergeFormValues: {applied} of {snapshot.Count} entries restored");

        // Global values override any stale restored value.
        ApplyGlobalFormValues();

        // After the merge lands, fill every still-unanswered seed target.
        ApplySeedsForUnansweredTargets();
    }

    // ── Output query ──────────────────────────────────────────────────────────

    /// <summary>
    /// Enumerate every geometric output from the last execution, in node order.
    /// Yields (nodeId, portName, value) for each port whose TypeId is a geometry type.
    /// Called by the WebUI geometry snapshot builder.
    /// </summary>
    public IEnumerable<(string NodeId, string Port, object Value)> GetAllGeometryOutputs()
    {
        // _cache is a ConcurrentDictionary, so reading it as-is can surface nodes
        // out of their authored order. Instead, walk graph-definition order and
        // look up the cached result by id.
        foreach (var nodeDef in _graph.Nodes)
        {
            if (!_cache.TryGetValue(nodeDef.Id, out var result) || !result.Success) continue;
            // Preview gate: a preview-off node renders nothing in the
            // viewport. A node without an explicit preview setting renders only
            // when nothing consumes it downstream.
            var nDef = _graph.Nodes.FirstOrDefault(n => n.Id == nodeDef.Id);
            if (nDef is not null && nDef.Preview == false) continue;
            // A node with no explicit preview setting and at least one downstream consumer shows
            // nothing. An unconsumed node shows its geometry.
            if (nDef?.Preview is null && _downstream.TryGetValue(nodeDef.Id, out var nodeDown) && nodeDown.Count > 0) continue;
            if (!_instances.TryGetValue(nodeDef.Id, out var instance)) continue;
            foreach (var port in instance.Outputs)
            {
                if (port.IsDebug) continue;
                if (!result.Outputs.TryGetValue(port.Name, out var value) || value is null) continue;
                // An "Object" port counts as geometry only when its runtime value passes
                // IsGeometryValue.
                if (IsGeometryTypeId(port.TypeId) || (port.TypeId == "Object" && IsGeometryValue(value)))
                    yield return (nodeDef.Id, port.Name, value);
            }
        }
    }

    /// <summary>
    /// Enumerate geometric outputs for a specific set of node IDs.
    /// Used by the WebUI geometry path to gate output by canvas selection:
    /// empty selection yields nothing; a selection yields only the
    /// selected nodes' outputs.
    /// </summary>
    public IEnumerable<(string NodeId, string Port, object Value)> GetSelectedGeometryOutputs(
        IReadOnlySet<string> nodeIds)
    {
        foreach (var nodeId in nodeIds)
        {
            if (!_cache.TryGetValue(nodeId, out var result) || !result.Success) continue;
            if (!_instances.TryGetValue(nodeId, out var instance)) continue;
            foreach (var port in instance.Outputs)
            {
                if (!result.Outputs.TryGetValue(port.Name, out var value) || value is null) continue;
                if (IsGeometryTypeId(port.TypeId) || (port.TypeId == "Object" && IsGeometryValue(value)))
                    yield return (nodeId, port.Name, value);
            }
        }
    }

    /// <summary>
    /// Yields geometry outputs from debug ports, intersected with an id filter
    /// (e.g. only currently-selected). Empty filter yields nothing.
    /// </summary>
    public IEnumerable<(string NodeId, string Port, object Value)> GetDebugGeometryOutputs(
        IReadOnlySet<string> nodeIds)
    {
        foreach (var nodeId in nodeIds)
        {
            if (!_cache.TryGetValue(nodeId, out var result) || !result.Success) continue;
            if (!_instances.TryGetValue(nodeId, out var instance)) continue;
            foreach (var port in instance.Outputs)
            {
                if (!port.IsDebug) continue;
                if (!result.Outputs.TryGetValue(port.Name, out var value) || value is null) continue;
                if (IsGeometryTypeId(port.TypeId) || (port.TypeId == "Object" && IsGeometryValue(value)))
                    yield return (nodeId, port.Name, value);
            }
        }
    }

    /// <summary>
    /// Aggregates the health of every cached node whose id starts with
    /// <paramref name="prefix"/>. Returns Error if any such node's last
    /// result failed; Fresh if at least one node has been evaluated and
    /// none failed; Dirty otherwise.
    /// </summary>
    public NodeState GetSubnetworkAggregateState(string prefix)
    {
        bool anyAlive = false;
        foreach (var (id, result) in _cache)
        {
            if (!id.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // One cached failure under the prefix decides the result immediately. Prefix matching
            // is ordinal, so "a" also matches ids starting with "ab".
            if (!result.Success) return NodeState.Error;
            anyAlive = true;
        }
        if (!anyAlive)
        {
            foreach (var id in _dirty)
            {
                if (id.StartsWith(prefix, StringComparison.Ordinal))
                    return NodeState.Dirty;
            }
        }
        // Any cached success makes the group Fresh, even if other members are still dirty.
        return anyAlive ? NodeState.Fresh : NodeState.Dirty;
    }

    /// <summary>
    /// Error detail for a container aggregate header — exactly the node set
    /// GetSubnetworkAggregateState reads: cached results under the prefix.
    /// Returns the first error found in cache order, or null.
    /// </summary>
    public string? GetSubnetworkFirstChildError(string prefix)
    {
        // The concurrent dictionary's enumeration order is unspecified, so "first" means the first
        // failure this walk meets.
        foreach (var (id, result) in _cache)
        {
            if (!id.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (!result.Success && result.Error is not null)
                return result.Error;
        }
        return null;
    }

    /// <summary>
    /// One-way migration: copy node Parameters["Value"] into FormValueState and
    /// remove the key from Parameters. Nodes whose FormValueState already holds
    /// a value, or whose Parameters["Value"] is null or absent, are left as is.
    /// </summary>
    public void MigrateParameterValues()
    {
        foreach (var nodeDef in _graph.Nodes)
        {
            if (!_instances.TryGetValue(nodeDef.Id, out var instance)) continue;
            if (instance is not IFormInputNode) continue;
            if (!nodeDef.Parameters.TryGetValue("Value", out var paramVal) || paramVal is null) continue;
            // A non-null stored form value wins. The parameter is then left in place, not removed.
            if (_formValues.Get(nodeDef.Id) is not null) continue; // FormValueState is authoritative
            _formValues.Set(nodeDef.Id, paramVal);
            nodeDef.Parameters.Remove("Value");
            DiagLog.Info($"[Migration] Moved 'Value' parameter → FormValueState for node '{nodeDef.Id}'");
        }
    }

    /// <summary>
    /// Note whether a placeholder's type is retired, logging once per type.
    /// Returns true when <paramref name="typeId"/> is retired (expected, not defect).
    /// </summary>
    private bool NoteRetiredType(string typeId)
    {
        if (!RetiredNodeTypes.IsRetired(typeId))
            return false;

        // Logs once per type per runtime, ignoring case.
        if (_retiredReported.Add(typeId))
            DiagLog.Info($"[NodeGraph] '{typeId}' was retired from the product; " +
                      "nodes carrying it are inert and are dropped when the graph is next written.");

        return true;
    }

    // ── Structural mutation ───────────────────────────────────────────────────

    /// <summary>
    /// Adds a node instance to the live runtime without a full recompile.
    /// Returns false if the type is unknown. Error is set on failure.
    /// </summary>
    public bool MutateAddNode(NodeInstanceDef nodeDef, out string error)
    {
        // Duplicate ids are rejected before the registry is asked for an instance.
        if (_instances.ContainsKey(nodeDef.Id))
        {
            error = $"Node ID '{nodeDef.Id}' is already registered in the runtime. " +
                    "Omit nodeId to auto-generate a unique ID, or remove the existing node first.";
            return false;
        }

        if (!_registry.TryCreate(nodeDef.TypeId, out var instance) || instance is null)
        {
            error = $"Unknown node type: '{nodeDef.TypeId}'";
            return false;
        }

        _instances[nodeDef.Id] = instance;
        // Routed through _DirtyTarget, so a node added during a solve waits in the deferred set
        // until the pass ends.
        _DirtyTarget.Add(nodeDef.Id);

        if (instance is IManualTriggerNode)
            RegisterManualTrigger(nodeDef.Id);

        var attr = instance.GetType().GetCustomAttribute<NodeComponentAttribute>();
        if (attr?.RequiredEntitlement != null)
            _requiredEntitlements[nodeDef.Id] = attr.RequiredEntitlement;

        // Execution order comes from _graph.Nodes, so the new node is scheduled only once its
        // definition is in the graph.
        RebuildTopology();
        error = string.Empty;
        return true;
    }

    /// <summary>Removes a node from the live runtime.</summary>
    public void MutateRemoveNode(string nodeId)
    {
        // Clears every per-node map before the rebuild, so a later node with the same id starts
        // with no cached state.
        _instances.Remove(nodeId);
        _cache.TryRemove(nodeId, out _);
        _timingMs.Remove(nodeId);
        _profiles.Remove(nodeId);
        _dirty.Remove(nodeId);
        _deferredDirty.Remove(nodeId);
        _manualTriggerNodes.Remove(nodeId);
        _requiredEntitlements.Remove(nodeId);
        RebuildTopology();
    }

    /// <summary>
    /// Rebuilds topology after an edge is added. Returns false and sets error
    /// if the edge's declared types are incompatible.
    /// </summary>
    public bool MutateAddEdge(EdgeDef edge, out string error)
    {
        if (_instances.TryGetValue(edge.From.NodeId, out var srcNode) &&
            _instances.TryGetValue(edge.To.NodeId, out var dstNode))
        {
            var srcPort = srcNode.Outputs.FirstOrDefault(p => p.Name == edge.From.Port);
            var dstPort = dstNode.Inputs.FirstOrDefault(p => p.Name == edge.To.Port);

            // Unknown endpoints or ports skip the type check and the edge is accepted.
            if (srcPort is not null && dstPort is not null)
            {
                if (!TypesAreCompatible(srcPort.TypeId, dstPort.TypeId))
                {
                    error = $"Type mismatch: '{srcPort.TypeId}' → '{dstPort.TypeId}'";
                    return false;
                }
            }
        }

        RebuildTopology();
        // Marked after the rebuild so the cascade follows the new downstream lists.
        MarkDirtyAndCascade(edge.To.NodeId);
        error = string.Empty;
        return true;
    }

    /// <summary>Rebuilds topology after an edge is removed.</summary>
    public void MutateRemoveEdge(string targetNodeId)
    {
        // Rebuilds from _graph.Edges, so the edge must already be gone from the graph definition.
        RebuildTopology();
        MarkDirtyAndCascade(targetNodeId);
    }

    private void RebuildTopology()
    {
        // Order by the explicit edges plus the implicit side-effect
        // dependencies, which no edge expresses.
        var edges = _graph.Edges.Select(e => (e.From.NodeId, e.To.NodeId));
        var sideEffects = BuildSideEffectEdges();
        var ordered = sideEffects.Count == 0 ? edges : edges.Concat(sideEffects);
        // Side-effect edges only shape the execution order. _downstream below is built from
        // explicit edges alone, so dirty cascades and error propagation do not follow side-effect
        // dependencies.
        _sortedOrder = DagSorter.Sort(
            _graph.Nodes.Select(n => n.Id),
            ordered);

        _downstream.Clear();
        foreach (var n in _graph.Nodes)
            _downstream[n.Id] = new List<string>();
        foreach (var e in _graph.Edges)
            if (_downstream.ContainsKey(e.From.NodeId))
                _downstream[e.From.NodeId].Add(e.To.NodeId);
    }

    /// <summary>
    /// The implicit side-effect dependency edges (X → Y: some producer
    /// establishes what node Y reads) — the dependency channel
    /// named in <see cref="IProducesSideEffect"/>'s contract.
    /// </summary>
    private List<(string Producer, string Dependent)> BuildSideEffectEdges()
    {
        Dictionary<string, List<string>>? producers = null;
        foreach (var (id, instance) in _instances)
        {
            if (instance is IProducesSideEffect writer)
                foreach (var topic in writer.ProducesSideEffects)
                {
                    // The dictionary is created only when a producer exists, so a graph without
                    // producers allocates nothing and returns an empty list.
                    producers ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
                    if (!producers.TryGetValue(topic, out var list))
                        producers[topic] = list = new List<string>();
                    list.Add(id);
                }
        }

        var result = new List<(string, string)>();
        if (producers is null) return result;
        foreach (var (dependentId, instance) in _instances)
        {
            if (instance is IDependsOnSideEffect reader)
                foreach (var topic in reader.SideEffectDependencies)
                    if (producers.TryGetValue(topic, out var ids))
                        foreach (var producerId in ids)
                            if (producerId != dependentId)
                                result.Add((producerId, dependentId));
        }
        return result;
    }

    // ── Cached result query ───────────────────────────────────────────────────

    /// <summary>Returns the cached NodeResult for a specific node, or null if not available.</summary>
    public NodeResult? GetResult(string nodeId) => _cache.TryGetValue(nodeId, out var r) ? r : null;

    /// <summary>Returns the last execution time for a node in milliseconds, or -1 if not measured.</summary>
    public double GetTimingMs(string nodeId) => _timingMs.TryGetValue(nodeId, out var ms) ? ms : -1.0;

    /// <summary>
    /// Returns the last-captured internal profile record for the node, or
    /// null if the node did not record any.
    /// </summary>
    public NodeProfileRecord? GetProfile(string nodeId)
        => _profiles.TryGetValue(nodeId, out var record) ? record : null;

    public event Action<NodeProfileFlushEvent>? NodeProfileFlushed;
    /// <summary>
    /// Latest per-node profile records. Live reference: callers must not
    /// mutate. Empty until the first execute.
    /// </summary>
    public IReadOnlyDictionary<string, NodeProfileRecord> LastProfileSnapshot => _profiles;
    public IReadOnlyDictionary<string, double> LastTimingsMs => _timingMs;

    /// <summary>
    /// Returns the output value for a specific node + port, or null if
    /// the node hasn't been evaluated yet or the port doesn't exist.
    /// </summary>
    public object? GetOutput(string nodeId, string portName)
    {
        // A failed result yields null, the same as a missing node or port.
        return _cache.TryGetValue(nodeId, out var result)
            && result.Success
            && result.Outputs.TryGetValue(portName, out var value)
            ? value : null;
    }

    /// <summary>Returns the current value of a node's parameter, or null if the node or parameter is unknown.</summary>
    public object? GetNodeParameter(string nodeId, string paramName)
    {
        var nodeDef = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (nodeDef is null) return null;
        return nodeDef.Parameters.TryGetValue(paramName, out var val) ? val : null;
    }

    /// <summary>
    /// Lookup a live <see cref="INode"/> instance by its runtime node id.
    /// Returns null if the id is unknown to this runtime.
    /// </summary>
    /// <param name="nodeId">The node id to resolve.</param>
    /// <returns>The live <see cref="INode"/> instance, or null when the id is unknown.</returns>
    public INode? TryGetNode(string nodeId)
        => _instances.TryGetValue(nodeId, out var node) ? node : null;

    /// <inheritdoc />
    public NodeState GetNodeState(string nodeId)
    {
        // A dirty mark outranks any cached result, and a node with neither reads as Dirty.
        if (_dirty.Contains(nodeId)) return NodeState.Dirty;
        if (_cache.TryGetValue(nodeId, out var result))
            return result.Success ? NodeState.Fresh : NodeState.Error;
        return NodeState.Dirty;
    }

    /// <inheritdoc />
    public string GetNodeDisplayName(string nodeId)
    {
        // Prefer the node definition's DisplayName; fall back to instance name; then id.
        var name = _graph.Nodes.FirstOrDefault(n => n.Id == nodeId)?.DisplayName;
        // Only a null DisplayName falls through. An empty string is returned as it is.
        if (name is null)
        {
            if (!_instances.TryGetValue(nodeId, out var inst)) return nodeId;
            name = inst.DisplayName;
        }
        return name;
    }

    // ── Error helpers ─────────────────────────────────────────────────────────

    private void StoreError(string nodeId, string message)
    {
        _cache[nodeId] = NodeResult.Fail(message);
        _dirty.Remove(nodeId);
    }

    private void StoreCascadeError(string nodeId, string upstreamNodeId)
    {
        _cache[nodeId] = NodeResult.FailFromUpstream(upstreamNodeId);
        _dirty.Remove(nodeId);
    }

    /// <summary>Marks all descendants of a failed node with a cascade error.</summary>
    private void PropagateError(string startId)
    {
        // Descendants are overwritten with a cascade failure and removed from _dirty, so the
        // current pass does not evaluate them.
        foreach (var child in _downstream.GetValueOrDefault(startId, new()))
        {
            _cache[child] = NodeResult.FailFromUpstream(startId);
            _dirty.Remove(child);
            PropagateError(child);
        }
    }

    private static bool IsGeometryTypeId(string typeId)
        => PortTypeRegistry.IsGeometryType(typeId);

    /// <summary>
    /// Returns true when a value looks like real geometry: a list, or an
    /// object from the Rhino.Geometry namespace.
    /// </summary>
    private static bool IsGeometryValue(object? value)
    {
        // Callers filter out null before calling, so value is non-null here. Any IList counts as
        // geometry.
        if (value is System.Collections.IList) return true;
        // The namespace is matched exactly, so types in sub-namespaces do not count.
        return value.GetType().Namespace == "Rhino.Geometry";
    }

    // ── Pass statistics (node-entry + pass-level bookkeeping) ─────────────────

    private static double _TicksToMs(long ticks) =>
        ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>Adds elapsed ticks since <paramref name="t0"/> to the pass's pre bucket.</summary>
    private static void _AddPreprocessingTime(PassStats? s, long t0)
    {
        if (s is not null)
            s.PreTicks += Stopwatch.GetTimestamp() - t0;
    }

    /// <summary>
    /// Publish the execute pass's own cost account as a synthetic node-profile
    /// record under the reserved id <c>__runtime</c>, readable through
    /// <see cref="GetProfile"/> and <see cref="GetTimingMs"/>.
    /// </summary>
    private void _PublishPassStats(PassStats s, long passStartTicks)
    {
        double passMs = _TicksToMs(Stopwatch.GetTimestamp() - passStartTicks);
        double execMs = _TicksToMs(s.ExecTicks);

        var reporter = new NodeProfileReporter(_ => { });
        reporter.Add("runtime.pass-ms", passMs);
        reporter.Add("runtime.node-execute-ms", execMs);
        reporter.Add("runtime.node-pre-ms", _TicksToMs(s.PreTicks));
        reporter.Add("runtime.node-post-ms", _TicksToMs(s.PostTicks));
        reporter.Add("runtime.always-dirty-seed-ms", _TicksToMs(s.SeedTicks));
        reporter.Add("runtime.state-changed-ms", _TicksToMs(s.StateChangedTicks));
        reporter.Counter("runtime.dirty-at-start", s.DirtyAtStart);
        reporter.Counter("runtime.nodes-executed", s.Executed);
        reporter.Counter("runtime.skipped-manual", s.SkippedManual);
        reporter.Counter("runtime.skipped-disabled", s.SkippedDisabled);
        reporter.Counter("runtime.skipped-bad-inputs", s.SkippedInputs);
        reporter.Counter("runtime.skipped-license", s.SkippedLicense);
        reporter.Counter("runtime.skipped-deferred-heavy", s.SkippedDeferredHeavy);

        // Runtime overhead is the pass time minus node Eval time. A 120 ms pass with 95 ms of Eval
        // records 25 ms. Math.Max keeps the figure from going below zero.
        _timingMs["__runtime"] = Math.Max(0, passMs - execMs);
        _profiles["__runtime"] = reporter.Build();
    }

    // ── Manual trigger ────────────────────────────────────────────────────────

    /// <summary>
    /// Register (or re-register) a node as trigger-only. It will be excluded from
    /// normal execution passes and only runs when <see cref="TriggerNode"/> is called.
    /// </summary>
    public void RegisterManualTrigger(string nodeId)
    {
        _manualTriggerNodes.Add(nodeId);
        // Seed a fake Ok result so downstream nodes don't wait for this node.
        if (!_cache.ContainsKey(nodeId))
            _cache[nodeId] = NodeResult.Ok(new Dictionary<string, object?>());
    }

    /// <summary>
    /// Manually trigger a trigger-only node (and optionally its downstream subnet).
    /// Resets the node's dirty/cache state then runs a single execution pass.
    /// </summary>
    public void TriggerNode(string nodeId, bool includeDownstreamManualTriggers = true)
    {
        // Data Dam: the dam itself is re-marked dirty and its
        // immediate downstream is cascaded explicitly, since the ordinary
        // cascade halts at a dam.
        bool knownDef = _instances.TryGetValue(nodeId, out var definingNode);
        bool isDataDamDef = knownDef && definingNode is IDataDamNode;
        ForceDirty(nodeId);
        // The ordinary cascade stops at a dam, so its direct children are marked explicitly to
        // carry the cascade past it.
        if (isDataDamDef && _downstream.TryGetValue(nodeId, out var damDownstream))
        {
            foreach (var downstreamId in damDownstream)
                MarkDirtyAndCascade(downstreamId);
        }

        // Trigger chain: the node and, when included, the downstream manual-trigger
        // subgraph, passed as an allowlist to a single graph-wide execute pass.
        var chain = new HashSet<string>(StringComparer.Ordinal) { nodeId };
        if (includeDownstreamManualTriggers)
            CollectDownstreamManualTriggers(nodeId, chain);
        DiagLog.Info($"[Trigger] '{nodeId}' known={knownDef} manual={_manualTriggerNodes.Contains(nodeId)} " +
                  $"chain=[{string.Join(", ", chain)}]");
        // The chain is an allowlist. Manual-trigger nodes outside it are still gated and removed
        // from _dirty in this pass, and always-dirty nodes are not seeded.
        ExecuteInternal(chain, skipAlwaysDirtyNodes: true);
    }

    /// <summary>
    /// Adds to <paramref name="allowed"/> every node downstream of
    /// <paramref name="nodeId"/> that is a manual-trigger node, marking each
    /// dirty (dirty only; the execute decides).
    /// </summary>
    private void CollectDownstreamManualTriggers(string nodeId, HashSet<string> allowed)
    {
        if (!_downstream.TryGetValue(nodeId, out var children)) return;
        foreach (var childId in children)
        {
            // The walk continues only through manual-trigger children. allowed.Add returning false
            // stops revisits through cycles or shared descendants.
            if (_manualTriggerNodes.Contains(childId) && allowed.Add(childId))
            {
                ForceDirty(childId);
                MarkDirtyAndCascade(childId);
                CollectDownstreamManualTriggers(childId, allowed);
            }
        }
    }

    // ── Validation ────────────────────────────────────────────────────────────

    /// <summary>
    /// Validates that every edge's output/input port pair is type-compatible at runtime.
    /// Pure query — no topology change, so the constructor may call it.
    /// </summary>
    private void ValidateEdgeTypes(GraphDefinition graph)
    {
        foreach (var edge in graph.Edges)
        {
            if (!_instances.TryGetValue(edge.From.NodeId, out var srcInstance)) continue;
            if (!_instances.TryGetValue(edge.To.NodeId, out var dstInstance)) continue;

            var srcPort = srcInstance.Outputs.FirstOrDefault(p => p.Name == edge.From.Port);
            var dstPort = dstInstance.Inputs.FirstOrDefault(p => p.Name == edge.To.Port);
            if (srcPort is null || dstPort is null) continue;

            if (!TypesAreCompatible(srcPort.TypeId, dstPort.TypeId))
                throw new GraphTypeMismatchException(
                    $"[NodeGraph] Edge '{edge.Id}': output port '{edge.From.NodeId}.{edge.From.Port}' " +
                    $"(type '{srcPort.TypeId}') is incompatible with input port " +
                    $"'{edge.To.NodeId}.{edge.To.Port}' (type '{dstPort.TypeId}').");

            if (EnforceFormPorts)
            {
                if (dstInstance is IFormInputNode && edge.To.Port == "Value")
                    throw new GraphTypeMismatchException(
                        $"[NodeGraph] Edge '{edge.Id}': cannot wire into the 'Value' input of form-input node " +
                        $"'{edge.To.NodeId}' (type '{dstInstance.NodeTypeId}'). Form values are form-owned and may " +
                        "only be written via UI events or MCP through GraphRuntime.SetFormValue.");
                if (srcInstance is IFormOutputNode && edge.From.Port == "Value")
                    throw new GraphTypeMismatchException(
                        $"[NodeGraph] Edge '{edge.Id}': cannot wire from the 'Value' output of form-output node " +
                        $"'{edge.From.NodeId}' (type '{srcInstance.NodeTypeId}'). Form-output nodes consume " +
                        "values; they do not produce them.");
            }
        }
    }

    /// <summary>
    /// Port-type rules. Geometry rules are permissive by design; the form-UI
    /// family stays strictly separate from everything else. Catch-all is
    /// "Object".
    /// </summary>
    private static bool TypesAreCompatible(string? fromTypeId, string? toTypeId)
    {
        // Identical ids, including two nulls, always match.
        if (fromTypeId == toTypeId) return true;
        // Section targets may flow into FormFragment sinks.
        if (fromTypeId == "Section" && toTypeId == "FormFragment") return true;
        // "Object" (or an empty type) is the universal wildcard — treat it
        // as compatible from either direction.
        if (fromTypeId is "" or "Object") return true;
        if (toTypeId is "" or "Object") return true;

        // Form UI controls and generic geometry stay strictly separate.
        if (FormUiTypes.Contains(fromTypeId) != FormUiTypes.Contains(toTypeId))
            return false;

        // An input or output declared GeometryBase accepts ANY geometry subtype,
        // symmetric in both directions.
        if (fromTypeId == "GeometryBase" || toTypeId == "GeometryBase")
            return true;

        // Curve polymorphism: any specific curve/surface type (Line, Curve, Arc,
        // NurbsSurface, …) connects to a Curve/Surface input port.
        if (toTypeId == "Curve" && CurveSubtypes.Contains(fromTypeId))
            return true;
        // "RevSurface"→"Surface" passes here even though RevSurface is not in IsGeometryType, so
        // "RevSurface"→"Mesh" returns false.
        if (toTypeId == "Surface" && SurfaceSubtypes.Contains(fromTypeId))
            return true;

        // Any geometry type connects to any other geometry type.
        if (IsGeometryType(fromTypeId) && IsGeometryType(toTypeId))
            return true;

        return false;
    }

    // Geometry port types accepted by the geometry-to-geometry edge rule.
    private static bool IsGeometryType(string? typeId) =>
        typeId is "GeometryBase" or "NurbsSurface" or "PlaneSurface" or "Brep" or "Mesh"
            or "Line" or "Curve" or "Plane" or "Surface" or "Point3d" or "Arc" or "Circle"
            or "Polyline" or "ArcCurve" or "PolylineCurve" or "NurbsCurve" or "LineCurve"
            or "Extrusion";

    /// <summary>
    /// Subclasses of Rhino.Geometry.Curve that are valid for `Curve` input ports.
    /// </summary>
    private static readonly HashSet<string> CurveSubtypes = new(StringComparer.Ordinal)
    {
        "Line",
        "Arc",
        "Circle",
        "Polyline",
        "PolylineCurve",
        "NurbsCurve",
        "LineCurve",
        "ArcCurve",
    };

    /// <summary>
    /// Subclasses of Rhino.Geometry.Surface that are valid for `Surface` input ports.
    /// </summary>
    private static readonly HashSet<string> SurfaceSubtypes = new(StringComparer.Ordinal)
    {
        "NurbsSurface",
        "PlaneSurface",
        "RevSurface",
        "SumSurface",
        "Extrusion",
    };

    /// <summary>
    /// Form-UI control family. These types live on a separate stream from
    /// geometry, so outputs of this family must not cross-connect to
    /// non-form inputs.
    /// </summary>
    private static readonly HashSet<string> FormUiTypes = new(StringComparer.Ordinal)
    {
        "Control", "Section", "Style", "FormFragment",
    };

    /// <summary>
    /// Per-flow marker for "we are inside a runtime execution flow". Lets
    /// cascade callbacks that fire mid-execution write into the live
    /// <see cref="_dirty"/> set rather than being deferred, so the solver's
    /// inner loop sees newly-dirty downstream nodes and walks into them.
    /// Callers outside that flow while a solve is in flight see
    /// <c>_inExecutionFlow.Value == false</c> and fall through to the
    /// deferred set instead.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<bool> _inExecutionFlow = new();
}
