using System;
using System.Threading;
using System.Threading.Tasks;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;

namespace Aperture.Tools.Form;

/// <summary>
/// Trigger a manual-trigger node (e.g. capture buttons) and return the result.
/// </summary>
public sealed class TriggerNodeTool : ITool
{
    public string Name => "nodegraph_trigger";
    /// <summary>
    /// The 60 s wait below runs on the thread this mode selects.
    /// </summary>
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.MainThread;
    public string Description =>
        "Triggers a manual-trigger node (e.g. a capture / export button) and waits up to 60 s for it to finish executing. " +
        "Returns the node's final state (Fresh=success, Error=failed) and any error message. " +
        "For capture / export nodes, read get_shell_state to find the configured output folder.";

    public object InputSchema => new
    {
        type       = "object",
        properties = new { nodeId = new { type = "string", description = "ID of the manual-trigger node to fire" } },
        required   = new[] { "nodeId" }
    };

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        var plugin = NodeGraphPlugin.Instance;
        if (plugin == null)
            return Task.FromResult(ToolResponse.Fail("NodeGraph subsystem not initialised."));

        var runtime = plugin.ActiveRuntime;
        if (runtime == null)
            return Task.FromResult(ToolResponse.Fail("No graph is loaded."));

        var nodeId = request.Get<string>("nodeId", null);
        if (string.IsNullOrWhiteSpace(nodeId))
            return Task.FromResult(ToolResponse.Fail("nodeId is required."));

        // Resolve the id to a node in the ACTIVE graph before triggering it.
        var inGraph = false;
        // Exact ordinal match against flat ids, so a local id of a node inside a subnet finds
        // nothing here.
        foreach (var n in runtime.Graph.Nodes)
            if (string.Equals(n.Id, nodeId, StringComparison.Ordinal)) { inGraph = true; break; }
        if (!inGraph)
            return Task.FromResult(ToolResponse.Fail(
                $"No node with id '{nodeId}' in the active graph. " +
                "A node inside a subnet is addressed by its FLAT id ('<subnet-id>/<node-id>'); " +
                "a local id matches nothing and would otherwise fire silently. " +
                "Use nodegraph_get_state to list the ids."));

        NodeEvalEvent? result = null;
        var done = new ManualResetEventSlim(false);

        // NodeEvaluated fires for every node, so events for other ids are ignored. A repeated
        // event for this node overwrites result, and Set is harmless when called twice.
        void OnEvaluated(NodeEvalEvent e)
        {
            if (e.NodeId != nodeId) return;
            result = e;
            done.Set();
        }

        // Subscribe before triggering, so an evaluation that reports back during TriggerNode
        // itself is still caught.
        runtime.NodeEvaluated += OnEvaluated;
        try
        {
            // Bypass simulation gate so capture buttons fire even while the Shell panel
            // keeps simulation on (which the shadow study preview loop relies on).
            runtime.TriggerNode(nodeId);
            // The return value of Wait is not used; a timeout shows up as result still being null.
            done.Wait(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // Detached in finally, so an event arriving after the wait cannot write result once
            // the response has been built.
            runtime.NodeEvaluated -= OnEvaluated;
        }

        // A null result is a TIMEOUT — the trigger was sent but the node did not report back
        // within 60 s. It is NOT a failure, and it is NEVER a confirmation. Long publishes and
        // captures routinely outlive the wait yet still commit.
        //
        // But "wait expired" is not "node committed" either, and a reported result only
        // covers this node, not anything triggered downstream of it.
        var timedOut = result == null;
        // The null-forgiving operator is sound here because timedOut being false means result was
        // set.
        var ok       = !timedOut && result!.Success;
        // id and flatId are the same because the id was already matched as a flat id above.
        return Task.FromResult(ToolResponse.Ok(new
        {
            triggered  = true,
            id         = nodeId,
            flatId     = nodeId,
            completed  = !timedOut,
            state      = timedOut ? "TimedOut" : (ok ? "Fresh" : "Error"),
            error      = result?.Error,
            timedOut,
            durationMs = result?.DurationMs,
            note       = timedOut
                ? "The 60 s wait expired. This does NOT mean the node failed — long publishes " +
                  "and captures routinely outlive it and go on to commit. Check the log for " +
                  "what the node itself reported."
                : "This waited only for '" + nodeId + "'. Any manual-trigger node DOWNSTREAM of it " +
                  "(a button's executor, for instance) may still be running: this state does not " +
                  "describe the chain. Read get_shell_state for the configured output folder if this " +
                  "was a capture / export."
        }));
    }
}
