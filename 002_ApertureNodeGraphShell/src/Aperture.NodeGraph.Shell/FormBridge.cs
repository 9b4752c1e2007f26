using System.Globalization;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Models;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// Connects Form-panel controls to the current GraphRuntime. It writes parameters, holds un-applied
/// proposals for previews, and sends runs through the optional execution queue or straight to the
/// runtime.
/// </summary>
public sealed class FormBridge : IDisposable
{
    private GraphRuntime _runtime;
    private readonly GraphExecutionQueue? _queue;

    // Pending (proposed, un-applied) parameter edits from Form controls are
    // held in the bridge instead of the runtime until the user presses Apply.
    // Reads check these first so the SolutionEditor preview updates as the
    // user types.
    readonly Dictionary<(string nodeId, string paramName), string> _proposals = new();

    public GraphRuntime Runtime => _runtime;

    /// <summary>
    /// Fires whenever the runtime reports a state change. The FormPanel wires this
    /// to refresh node outputs and toggle controls.
    /// </summary>
    public event Action? GraphExecuted;

    /// <summary>
    /// Fires when proposed (un-applied) Form-panel values change. Drives the
    /// SolutionEditor's proposed-value preview + Apply-button state.
    /// </summary>
    public event Action? ProposedValuesChanged;

    /// <summary>
    /// A tab-level action replaced the whole GraphDefinition (graph mutation,
    /// not a runtime swap). The host shell picks this up to refresh the
    /// GraphView + SolutionEditor — the bridge stays alive on the same tab.
    /// </summary>
    public event Action? StructuralGraphChanged;

    /// <summary>
    /// Bulk-set proposed edits; replaces any previous set and fires ProposedValuesChanged once.
    /// Used by solution-editor Start Fresh / Load actions.
    /// </summary>
    public void SetPendingProposals(IReadOnlyDictionary<(string nodeId, string paramName), string> proposals)
    {
        // Replaced wholesale, with a single notification for the whole batch; an empty set still
        // fires it.
        _proposals.Clear();
        foreach (var kv in proposals)
            _proposals[kv.Key] = kv.Value;
        ProposedValuesChanged?.Invoke();
    }

    public void ClearPendingProposals()
    {
        _proposals.Clear();
        ProposedValuesChanged?.Invoke();
    }

    /// <summary>
    /// Null parts never match, so a null id answers false instead of reaching the dictionary
    /// lookup.
    /// </summary>
    public bool HasProposal(string nodeId, string paramName) =>
        nodeId is not null && paramName is not null &&
        _proposals.ContainsKey((nodeId, paramName));

    public string? GetProposedValue(string nodeId, string paramName) =>
        _proposals.TryGetValue((nodeId, paramName), out var v) ? v : null;

    /// <summary>
    /// Where graph-mutating tab actions (RemoveNode, ReorderItemEdge,
    /// CreateNodeAndWire) get their GraphDefinition edits applied. The
    /// caller supplies an edit lambda; the host applies it, builds a new
    /// runtime and returns it, and the bridge swaps it in and executes.
    /// Null (e.g., standalone shells in samples) → structural actions no-op.
    /// </summary>
    public Func<Action<GraphDefinition>, GraphRuntime?>? MutateGraph { get; set; }

    /// <summary>
    /// Fires after a parameter write (SetParameter / SetNodeParameters /
    /// SetParametersFollowingEdges). **Runtime stays alive on the same tab** —
    /// this is purely for refreshing derived UI (node-summary band, etc.). Distinct
    /// from <see cref="StructuralGraphChanged"/>, which fires after a graph mutation.
    /// </summary>
    public Action? OnParameterChanged { get; set; }

    public FormBridge(GraphRuntime runtime, GraphExecutionQueue? queue = null)
    {
        _runtime = runtime;
        _queue = queue;
        // This subscription is undone in SetRuntime and Dispose; both must stay paired with it.
        _runtime.StateChanged += OnStateChanged;
        WireExecutionRouter(_runtime);
    }

    /// <summary>
    /// Routes the runtime's re-execute requests through the queue when one is
    /// wired. The bridge's own ExecuteRuntime path still uses the queue
    /// directly; this hook is for node-internal re-execute callers.
    /// </summary>
    private void WireExecutionRouter(GraphRuntime runtime)
    {
        if (_queue is null) return;
        // Without a queue, the runtime's own request handler is left as it is.
        runtime.OnExecutionRequested = () => { _queue.Enqueue(); };
    }

    /// <summary>
    /// Apply-path execution — routes through the optional queue.
    /// When no queue is wired (samples + standalone shells), executes inline.
    /// </summary>
    private void ExecuteRuntime()
    {
        if (_queue is not null) _queue.Enqueue();
        else _runtime.Execute();
    }

    /// <summary>Cancel any in-flight or pending graph execution.</summary>
    public void CancelExecution() => _queue?.RequestCancel();

    /// <summary>
    /// True when the execution queue still has work pending. Always false
    /// when no queue is wired.
    /// </summary>
    public bool HasPendingExecution => _queue?.HasPending ?? false;

    /// <summary>
    /// Public re-execute hook. Host shells call this after any non-parameter
    /// change that alters runtime state (e.g. toggling a gate).
    /// </summary>
    public void RequestExecution() => ExecuteRuntime();

    /// <summary>
    /// Trigger-port execution — goes through the queue when one is wired,
    /// otherwise triggers the node on the runtime directly.
    /// </summary>
    private void TriggerRuntime(string nodeId)
    {
        if (_queue is not null) _queue.EnqueueTrigger(nodeId);
        else _runtime.TriggerNode(nodeId, true);
    }

    /// <summary>
    /// Trigger the named node by id — the Form-panel return-channel hook.
    /// Shell binds a button to <c>(Id, "Trigger")</c> which routes here.
    /// Dispatches through the queue when wired.
    /// </summary>
    public void Trigger(string nodeId) => TriggerRuntime(nodeId);

    public event Action<GraphRuntime>? RuntimeSwapped;

    internal void SetRuntime(GraphRuntime runtime)
    {
        // Unhooked before the swap so a discarded runtime can no longer raise GraphExecuted.
        _runtime.StateChanged -= OnStateChanged;
        _runtime = runtime;
        _runtime.StateChanged += OnStateChanged;
        // Rewired so node-internal re-execute requests from the new runtime also go through the
        // queue.
        WireExecutionRouter(_runtime);
        // Pending proposals survive the swap; they are keyed by node id and still shadow reads on
        // the new runtime.
        RuntimeSwapped?.Invoke(runtime);
    }

    public void SetParameter(FormControl control, object? value)
    {
        // A graph-input binding wins over a node binding when a control carries both.
        if (control.GraphInput is not null)
        {
            _runtime.SetGraphInput(control.GraphInput, value);
        }
        else if (control.NodeId is not null && control.Parameter is not null)
        {
            // Writes go to the runtime and leave any proposal for the same pair in place, so reads
            // keep returning the proposal until it is cleared.
            if (!TrySetFormValue(control.NodeId, control.Parameter, value))
                _runtime.SetNodeParameter(control.NodeId, control.Parameter, value);
        }
        else
        {
            // A control bound to nothing writes nothing, runs nothing and raises no event.
            return;
        }
        ExecuteRuntime();
        OnParameterChanged?.Invoke();
    }

    public void SetNodeParameters(string nodeId, IEnumerable<(string port, object? value)> values)
    {
        foreach (var (port, value) in values)
            if (!TrySetFormValue(nodeId, port, value))
                _runtime.SetNodeParameter(nodeId, port, value);
        // One execution for the whole batch, even when it was empty.
        ExecuteRuntime();
        OnParameterChanged?.Invoke();
    }

    // A form-input node's "Value" is form-owned: it is written as a form value, not a parameter.
    private bool TrySetFormValue(string nodeId, string port, object? value)
    {
        // Only the "Value" port of a form-input node is form-owned; every other port falls through
        // to a plain parameter write.
        if (port != "Value" || _runtime.TryGetNode(nodeId) is not IFormInputNode) return false;
        _runtime.SetFormValue(nodeId, value, FormValueOrigin.Ui);
        return true;
    }

    public void ToggleParameter(FormAction action)
    {
        if (action.NodeId is null || action.Parameter is null) return;
        // Toggles from the current output, not the stored parameter; a missing or non-bool output
        // becomes true.
        var current = _runtime.GetOutput(action.NodeId, action.Parameter);
        var newValue = current is bool b ? !b : true;
        _runtime.SetNodeParameter(action.NodeId, action.Parameter, newValue);
        ExecuteRuntime();
    }

    // ── Parameter + output reads ─────────────────────────────────────────
    //
    // Reads check the bridge's pending-proposal cache first so the
    // SolutionEditor preview shows the user's in-flight edits. When no
    // proposal exists for a (nodeId, paramName) pair, falls through to the
    // runtime's RAW PARAMETER map (not GetOutput) — for nodes that aren't
    // connected to anything upstream this returns the user's entered value;
    // for nodes that ARE connected, it returns the parameter, NOT the
    // upstream value (use GetParameterStringFollowingEdges and
    // SetParametersFollowingEdges for connected nodes).

    public double GetParameterDouble(string nodeId, string paramName, double fallback = 0d)
    {
        // A proposal that does not parse as a number is ignored here and the runtime value is
        // used. Any with invariant culture reads "1,234.5" as 1234.5.
        if (_proposals.TryGetValue((nodeId, paramName), out var p) &&
            double.TryParse(p, NumberStyles.Any, CultureInfo.InvariantCulture, out var pv))
            return pv;
        var raw = _runtime.GetNodeParameter(nodeId, paramName);
        return raw switch
        {
            double d => d,
            float f => f,
            JsonElement je => je.TryGetDouble(out var d) ? d : fallback,
            var other when other is not null => double.TryParse(Convert.ToString(other, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var pd) ? pd : fallback,
            _ => fallback,
        };
    }

    public string GetParameterString(string nodeId, string paramName, string fallback = "")
    {
        if (_proposals.TryGetValue((nodeId, paramName), out var p))
            return p;
        var raw = _runtime.GetNodeParameter(nodeId, paramName);
        return raw switch
        {
            string s => s,
            bool b => b.ToString(),
            JsonElement je => je.ValueKind switch
            {
                JsonValueKind.String => je.GetString() ?? fallback,
                JsonValueKind.True => "True",
                JsonValueKind.False => "False",
                JsonValueKind.Number => je.GetRawText(),
                _ => je.GetRawText(),
            },
            var other when other is not null => other.ToString() ?? fallback,
            _ => fallback,
        };
    }

    public bool GetParameterBool(string nodeId, string paramName, bool fallback = false)
    {
        // Only a proposal of "true" or "false", in any case, counts; anything else falls through
        // to the runtime value.
        if (_proposals.TryGetValue((nodeId, paramName), out var p) &&
            bool.TryParse(p, out var pb))
            return pb;
        var raw = _runtime.GetNodeParameter(nodeId, paramName);
        // A string parameter such as "true" is not parsed and reads as the fallback.
        return raw switch
        {
            bool b => b,
            JsonElement je => je.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => fallback,
            },
            _ => fallback,
        };
    }

    public object? GetOutput(string nodeId, string portName) =>
        _runtime.GetOutput(nodeId, portName);

    public string GetOutputText(string nodeId, string portName, string fallback = "—")
    {
        var v = GetOutput(nodeId, portName);
        return v switch
        {
            double d => d.ToString("G6"),
            float f => f.ToString("G6"),
            System.Drawing.Color c => $"#{c.R:X2}{c.G:X2}{c.B:X2}",
            _ => v?.ToString() ?? fallback,
        };
    }

    public bool GetCanExecute(LicenseGateConfig? gate)
    {
        // No gate means always executable and never a trial.
        if (gate is null) return true;
        var v = GetOutput(gate.NodeId, gate.CanExecutePort);
        // Only an output that is the bool true counts; null or any other type means no.
        return v is bool b && b;
    }

    public bool GetIsTrial(LicenseGateConfig? gate)
    {
        if (gate is null) return false;
        var v = GetOutput(gate.NodeId, gate.IsTrialPort);
        return v is bool b && b;
    }

    // ── Follow-the-wire writes ───────────────────────────────────────────
    //
    // When a control writes to (nodeId, port) we look up the first edge
    // pointing into that port:
    //
    //   • If the upstream node is a form-input node, the value is set on it
    //     as a form value
    //   • If the upstream node is anything else, the value goes to its
    //     "Value" parameter
    //   • If nothing is wired into the port, the value goes to the node's
    //     own parameter
    //
    // FindDownstreamNode is a lookup helper for panel code that needs to
    // follow a wire from an output.

    /// <summary>
    /// Returns the nodeId at the other end of the first edge leaving an output
    /// (port → node), or null when the output is not wired.
    /// </summary>
    public string? FindDownstreamNode(string fromNodeId, string fromPort) =>
        _runtime.Graph.Edges.FirstOrDefault(e =>
            e.From.NodeId == fromNodeId && e.From.Port == fromPort)?.To.NodeId;

    /// <summary>
    /// Writes all (port, value) pairs through the follow-the-wire rule. The
    /// graph is executed once at the end, unless a value went to a form-input
    /// node.
    /// </summary>
    public void SetParametersFollowingEdges(string nodeId, IEnumerable<(string port, object? value)> values)
    {
        var hasFormInput = false;
        foreach (var (port, value) in values)
        {
            // Only the first edge into the port is followed; further edges into it are ignored.
            var edge = _runtime.Graph.Edges.FirstOrDefault(e => e.To.NodeId == nodeId && e.To.Port == port);
            if (edge is not null)
            {
                var upstream = _runtime.TryGetNode(edge.From.NodeId);
                if (upstream is IFormInputNode)
                {
                    _runtime.SetFormValue(edge.From.NodeId, value, FormValueOrigin.Ui);
                    hasFormInput = true;
                }
                else
                {
                    // A non-form upstream receives the value as its "Value" parameter, whatever
                    // the port was called.
                    _runtime.SetNodeParameter(edge.From.NodeId, "Value", value);
                }
            }
            else
            {
                _runtime.SetNodeParameter(nodeId, port, value);
            }
        }
        // If any value went to a form-input node, the final run is skipped for the whole batch,
        // including values written as plain parameters.
        if (!hasFormInput) ExecuteRuntime();
        OnParameterChanged?.Invoke();
    }

    /// <summary>
    /// Read counterpart of SetParametersFollowingEdges: returns the upstream's
    /// "Value" parameter when the port is wired, else the node's own parameter.
    /// </summary>
    public string GetParameterStringFollowingEdges(string nodeId, string port, string fallback = "")
    {
        // Reads through GetParameterString, so a proposal on the upstream "Value" is returned
        // first.
        var edge = _runtime.Graph.Edges.FirstOrDefault(e => e.To.NodeId == nodeId && e.To.Port == port);
        return edge is not null
            ? GetParameterString(edge.From.NodeId, "Value", fallback)
            : GetParameterString(nodeId, port, fallback);
    }

    /// <summary>
    /// Form-button trigger. Triggers the given node when an id is passed,
    /// otherwise runs a full execution.
    /// </summary>
    public void TriggerExecute(string? triggerNodeId = null)
    {
        if (triggerNodeId is not null) TriggerRuntime(triggerNodeId);
        else ExecuteRuntime();
    }

    /// <summary>As <see cref="TriggerExecute"/>, completing once that run (queued or direct) has finished.</summary>
    public Task TriggerExecuteAsync(string? triggerNodeId = null)
    {
        // Without a queue, the run is done inline by the time this returns, so the task is already
        // complete.
        if (_queue is null) { TriggerExecute(triggerNodeId); return Task.CompletedTask; }
        return triggerNodeId is null ? _queue.EnqueueAsync() : _queue.EnqueueTriggerAsync(triggerNodeId);
    }

    /// <summary>Serialize a list of dicts to JSON and write to a node parameter.</summary>
    public void SetRepeatableItems(string nodeId, string paramName, IReadOnlyList<Dictionary<string, object?>> items)
    {
        var json = JsonSerializer.Serialize(items);
        _runtime.SetNodeParameter(nodeId, paramName, json);
        ExecuteRuntime();
    }

    // ── Node-editor actions ─────────────────────────────────────────────────

    public string? CreateNodeAndWire(
        string typeId, string nodeId, Dictionary<string, object?> parameters,
        string wireToNodeId, string wireToPort, string wireFromPort)
    {
        if (MutateGraph is null) return null;
        var runtime = MutateGraph(graph =>
        {
            var target = graph.Nodes.FirstOrDefault(n => n.Id == wireToNodeId);
            // Siblings are counted on the current runtime's graph, before this edit adds the new
            // node.
            var siblings = GetNodesWiredTo(wireToNodeId, wireToPort, typeId);
            // Placed 250 left of the target and 120 lower per same-type sibling. A target at (350,
            // 200) with two siblings puts the node at (100, 440); a missing target uses (350,
            // 200).
            var x = (target?.Position.X ?? 350) - 250;
            var y = (target?.Position.Y ?? 200) + siblings.Count * 120;
            graph.AddNode(typeId, typeId, x, y, parameters, nodeId);
            graph.AddEdge(nodeId, wireFromPort, wireToNodeId, wireToPort);
        });
        if (runtime is not null)
        {
            // The new runtime is swapped in before running, so the run and the refresh both see
            // the edited graph.
            SetRuntime(runtime);
            ExecuteRuntime();
            StructuralGraphChanged?.Invoke();
        }
        // Returns the requested id whether or not the host produced a runtime; null only when
        // MutateGraph is unset.
        return nodeId;
    }

    /// <summary>Up/down arrow — move the source node's edge one slot
    /// up or down the destination port's ordered item list. Re-executes so
    /// repeatable form nodes re-derive their ordered children.</summary>
    public void ReorderItemEdge(string sourceNodeId, string targetNodeId, string targetPort, int direction)
    {
        if (MutateGraph is null) return;
        var runtime = MutateGraph(graph =>
        {
            // Sibling order is their order in the edge list, which is the item order the port
            // sees.
            var siblings = graph.Edges
                .Where(e => e.To.NodeId == targetNodeId && e.To.Port == targetPort)
                .ToList();
            var moving = siblings.FirstOrDefault(e => e.From.NodeId == sourceNodeId);
            if (moving == null) return;
            var idx = siblings.IndexOf(moving);
            var newIdx = idx + direction;
            // Moving past either end leaves the edge order unchanged.
            if (newIdx < 0 || newIdx >= siblings.Count) return;
            var other = siblings[newIdx];
            // Swapped in place in the full edge list, so edges to other ports keep their slots:
            // [A→p, X→q, B→p] with B moved up becomes [B→p, X→q, A→p].
            var fromIdx = graph.Edges.IndexOf(moving);
            var toIdx = graph.Edges.IndexOf(other);
            (graph.Edges[fromIdx], graph.Edges[toIdx]) = (graph.Edges[toIdx], graph.Edges[fromIdx]);
        });
        if (runtime is not null)
        {
            SetRuntime(runtime);
            ExecuteRuntime();
            StructuralGraphChanged?.Invoke();
        }
    }

    public void RemoveNode(string nodeId)
    {
        if (MutateGraph is null) return;
        var runtime = MutateGraph(graph => graph.RemoveNode(nodeId));
        if (runtime is not null)
        {
            SetRuntime(runtime);
            ExecuteRuntime();
            StructuralGraphChanged?.Invoke();
        }
    }

    public List<string> GetNodesWiredTo(string targetNodeId, string targetPort, string? sourceTypeId = null)
    {
        var graph = _runtime.Graph;
        var nodes = graph.Edges
            .Where(e => e.To.Port == targetPort && e.To.NodeId == targetNodeId)
            .Select(e => e.From.NodeId)
            .ToList();
        if (sourceTypeId is not null)
            nodes = nodes.Where(id => graph.Nodes.Any(n => n.Id == id && n.TypeId == sourceTypeId)).ToList();
        return nodes;
    }

    public void Dispose()
    {
        // Unhooks from whichever runtime is current at the time; the queue is left alone.
        _runtime.StateChanged -= OnStateChanged;
    }

    private void OnStateChanged() => GraphExecuted?.Invoke();
}
