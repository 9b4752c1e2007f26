/*
 * Exercises the host layer around a node graph: GraphSession edits that publish numbered events to
 * EventStreamHub and can be undone and redone, McpChangeGate holding proposed changes one at a
 * time until a grant or rejection answers them, GraphMutationGateway applying one edit to both the
 * flat runtime graph and the nested subnetwork definition of the active shell, and
 * NodeGraphConduit gathering geometry outputs for the viewport. EventStreamHub, Plugin.Registry,
 * Plugin.Ng, ShellRegistrar and RhinoDoc.ActiveDoc are reached statically and outlive a test. Each
 * test therefore builds its own session, shell directory or document, and reads events only past a
 * sequence number it captured first.
 */
using System.Reflection;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Aperture.Tests;

public class GraphHostTests
{
    /// <summary>
    /// Builds a graph with one Not node, "n1", whose Value parameter starts false, so its Result is
    /// true once the graph runs.
    /// </summary>
    private static GraphDefinition OneNot()
    {
        var g = new GraphDefinition("session");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "n1");
        return g;
    }

    [Fact]
    public void GraphSessionEditsReachTheEventStreamAndUndo()
    {
        var session = new GraphSession(Plugin.Registry);
        Assert.True(session.StartGraph(OneNot(), out _));
        // StartGraph's own events fall before this number, so GetSince below sees only the three
        // live edits.
        var since = EventStreamHub.CurrentSeq;

        Assert.True(session.LiveAddNode(new NodeInstanceDef("n2", "core.logic.not"), out _));
        // Wires n1's Result into n2's Value, so n2 outputs the negation of n1's output.
        Assert.True(session.LiveAddEdge("n1", "Result", "n2", "Value", out _));
        session.LiveSetParameter("n1", "Value", true);
        // With n1's Value set true, n1 outputs false and n2 outputs true; the runtime re-evaluated
        // after the parameter edit without an explicit Execute call.
        Assert.Equal(true, session.ActiveRuntime!.GetOutput("n2", "Result"));

        var events = EventStreamHub.GetSince(since);
        Assert.Equal(new[] { "nodeAdded", "edgeAdded", "nodeParamChanged" }, events.Select(e => e.Type));
        // Pairs each event with the next one: the sequence numbers must run without gaps, for
        // example 41, 42, 43.
        Assert.True(events.Zip(events.Skip(1)).All(p => p.Second.Seq == p.First.Seq + 1));

        // Undo reverts only the latest edit, the parameter change, so n1 and n2 both fall back to
        // false; Redo reapplies it.
        Assert.True(session.Undo(out _));
        Assert.Equal(false, session.ActiveRuntime!.GetOutput("n2", "Result"));
        Assert.True(session.Redo(out _));
        Assert.Equal(true, session.ActiveRuntime!.GetOutput("n2", "Result"));

        Assert.False(EventStreamHub.IsBeyondBuffer(since));
        // The loop publishes BufferSize + 1 events (i runs from 0 to BufferSize inclusive), more
        // than the hub retains, so its window no longer reaches back to since and a reader
        // resuming there would miss events.
        for (int i = 0; i <= EventStreamHub.BufferSize; i++) EventStreamHub.Publish("tick", new { i });
        Assert.True(EventStreamHub.IsBeyondBuffer(since));
    }

    [Fact]
    public void ParameterEditAfterUndoCanBeUndone()
    {
        var session = new GraphSession(Plugin.Registry);
        Assert.True(session.StartGraph(OneNot(), out _));
        // The first edit is undone before an identical second edit is made; that second edit must
        // be recorded as its own undo step.
        session.LiveSetParameter("n1", "Value", true);
        Assert.True(session.Undo(out _));

        session.LiveSetParameter("n1", "Value", true);
        // Value is true again, so n1's Not outputs false.
        Assert.Equal(false, session.ActiveRuntime!.GetOutput("n1", "Result"));
        Assert.True(session.Undo(out _));
        // Undoing the second edit restores Value false and Result true.
        Assert.Equal(true, session.ActiveRuntime!.GetOutput("n1", "Result"));
    }

    [Fact]
    public async Task ConsentGateWaitsForGrantOrReject()
    {
        // The first proposal becomes Pending at once and the second waits behind it, so QueueDepth
        // counts only waiting proposals, not the pending one.
        var gate = new McpChangeGate();
        var first = gate.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_remove_node" });
        var second = gate.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_set_parameter" });
        // ProposeAsync returns a task that stays incomplete until the proposal is answered.
        Assert.False(first.IsCompleted);
        Assert.Equal("nodegraph_remove_node", gate.Pending!.ToolName);
        Assert.Equal(1, gate.QueueDepth);

        // Grant answers the pending proposal and promotes the next queued one to Pending.
        gate.Grant();
        Assert.Equal(ConsentResult.Granted, await first);
        Assert.Equal("nodegraph_set_parameter", gate.Pending!.ToolName);

        var third = gate.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_clear" });
        // Reject answers the pending proposal with Rejected and completes every proposal still
        // queued, here third, with QueueFlushed, leaving nothing pending.
        gate.Reject();
        Assert.Equal(ConsentResult.Rejected, await second);
        Assert.Equal(ConsentResult.QueueFlushed, await third);
        Assert.Null(gate.Pending);

        // Proposals that timed out while queued are passed over by a grant and left as they are by a flush.
        var proposals = new[] { "a", "timed-out", "b", "timed-out", "c" }
            .Select(t => gate.ProposeAsync(new PendingChangeSet { ToolName = t })).ToArray();
        // Reads the private _queue field by reflection; its entries are tuples whose Item2 is the
        // proposal's TaskCompletionSource. Proposal "a" went straight to Pending, so queue entries
        // 0 and 2 are the two "timed-out" ones, completed with Rejected as a timeout would leave
        // them.
        var queue = ((System.Collections.IEnumerable)typeof(McpChangeGate)
            .GetField("_queue", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(gate)!).Cast<object>().ToArray();
        foreach (var i in new[] { 0, 2 })
            ((TaskCompletionSource<ConsentResult>)((dynamic)queue[i]).Item2).TrySetResult(ConsentResult.Rejected);
        // Grant answers "a", passes over the queue head whose task is already complete, and makes
        // "b" pending.
        gate.Grant();
        Assert.Equal("b", gate.Pending!.ToolName);
        gate.Reject();
        // In proposal order: "a" granted, both timed-out ones keep the Rejected they were given,
        // "b" rejected by Reject, and "c", still queued, flushed.
        Assert.Equal(new[] { ConsentResult.Granted, ConsentResult.Rejected, ConsentResult.Rejected, ConsentResult.Rejected, ConsentResult.QueueFlushed },
            await Task.WhenAll(proposals));

        // Proposals from several threads while grants come in: each is shown once and answered.
        var racing = Enumerable.Range(0, 8).Select(_ => Task.Run(() =>
            Enumerable.Range(0, 200).Select(_ => gate.ProposeAsync(new PendingChangeSet())).ToArray())).ToArray();
        Assert.True(SpinWait.SpinUntil(() =>
        {
            // Grant is called even when nothing is pending and must do nothing then; the loop ends
            // once every proposal task has completed, or fails after ten seconds.
            gate.Grant();
            return racing.All(t => t.IsCompleted && t.Result.All(p => p.IsCompleted));
        }, TimeSpan.FromSeconds(10)));
        Assert.Null(gate.Pending);

        // With AutoGrant on, a new proposal completes as Granted without any Grant call.
        gate.AutoGrant = true;
        Assert.Equal(ConsentResult.Granted, await gate.ProposeAsync(new PendingChangeSet()));
    }

    [Fact]
    public void MutationGatewayKeepsFlatRuntimeAndNestedGraphInStep()
    {
        // A shell whose form sits beside a subnetwork, active on the canvas as the plug-in syncs it.
        var inner = new GraphDefinition("inner");
        inner.AddNode("core.logic.not", "Not", 0, 0, nodeId: "a");
        // The shell's graph file is loaded, given the subnetwork node "sn" carrying the inner
        // graph inline, and saved before the shell itself is loaded.
        var dir = ShellTests.WriteShell(TestEnv.NewDir(), "Gateway");
        var path = Path.Combine(dir, "graph.ngraph");
        var g = GraphDefinition.LoadFromPath(path);
        g.AddNode("core.subnetwork", "Sub", 0, 0, nodeId: "sn").Subnetwork = new SubnetworkBody { InlineGraph = inner };
        g.SaveToPath(path);
        var ng = Plugin.Ng;
        // Loading registers the shell's host in AllHosts; switching makes it the active shell of
        // Plugin.Ng, whose runtime holds the flattened graph.
        ShellRegistrar.TryLoadShellPublic(dir);
        var host = ShellRegistrar.AllHosts.Values.Single(h => h.ShellDir == dir);
        ShellRegistrar.SwitchActiveShell(host, ng);
        // A view path of ["sn"] makes each gateway call address the graph inside the subnetwork
        // node rather than the top level.
        string[] view = ["sn"];
        // In the flattened runtime graph a nested node's id is its subnetwork path and own id
        // joined by a slash, so "b" inside "sn" is "sn/b"; Nested reads the authored inline graph
        // instead.
        NodeInstanceDef? Flat(string id) => ng.ActiveRuntime!.Graph.Nodes.FirstOrDefault(n => n.Id == id);
        GraphDefinition Nested() => host.AuthoringGraph.Nodes.Single(n => n.Id == "sn").Subnetwork!.InlineGraph!;

        Assert.True(GraphMutationGateway.TryAddNode(ng, new NodeInstanceDef("b", "core.logic.not"), out _, view));
        Assert.True(GraphMutationGateway.TryAddEdge(ng, "a", "Result", "b", "Value", out _, out _, view));
        Assert.True(GraphMutationGateway.TryRenameNode(ng, "b", "Second", out _, view));
        Assert.Equal("Second", Flat("sn/b")!.DisplayName);
        Assert.Equal("Second", Nested().Nodes.Single(n => n.Id == "b").DisplayName);
        Assert.Contains(ng.ActiveRuntime!.Graph.Edges, e => e.From.NodeId == "sn/a" && e.To.NodeId == "sn/b");
        Assert.Contains(Nested().Edges, e => e.From.NodeId == "a" && e.To.NodeId == "b");
        // Ids are unique within the subnetwork: adding "b" again fails and says so in the error.
        Assert.False(GraphMutationGateway.TryAddNode(ng, new NodeInstanceDef("b", "core.logic.not"), out var dup, view));
        Assert.Contains("already exists", dup);

        // Removing the node also drops the edge into it from the flat graph.
        Assert.True(GraphMutationGateway.TryRemoveNode(ng, "b", out _, view));
        Assert.Null(Flat("sn/b"));
        Assert.DoesNotContain(Nested().Nodes, n => n.Id == "b");
        Assert.DoesNotContain(ng.ActiveRuntime!.Graph.Edges, e => e.To.NodeId == "sn/b");
    }

    [Fact]
    public void MutationGatewayRemovesAnEdgeNestedInASubnetwork()
    {
        var inner = new GraphDefinition("inner");
        inner.AddNode("core.logic.not", "Not", 0, 0, nodeId: "a");
        inner.AddNode("core.logic.not", "Not", 0, 0, nodeId: "b");
        var wire = inner.AddEdge("a", "Result", "b", "Value");
        var dir = ShellTests.WriteShell(TestEnv.NewDir(), "NestedEdge");
        var path = Path.Combine(dir, "graph.ngraph");
        var g = GraphDefinition.LoadFromPath(path);
        g.AddNode("core.subnetwork", "Sub", 0, 0, nodeId: "sn").Subnetwork = new SubnetworkBody { InlineGraph = inner };
        g.SaveToPath(path);
        var ng = Plugin.Ng;
        ShellRegistrar.TryLoadShellPublic(dir);
        var host = ShellRegistrar.AllHosts.Values.Single(h => h.ShellDir == dir);
        ShellRegistrar.SwitchActiveShell(host, ng);

        // Only the edge id is passed, with no view path: the gateway finds the edge inside the
        // subnetwork itself and removes it from both the authored inner graph and the flat graph.
        Assert.True(GraphMutationGateway.TryRemoveEdge(ng, wire.Id, out _));
        Assert.Empty(host.AuthoringGraph.Nodes.Single(n => n.Id == "sn").Subnetwork!.InlineGraph!.Edges);
        Assert.DoesNotContain(ng.ActiveRuntime!.Graph.Edges, e => e.From.NodeId == "sn/a" && e.To.NodeId == "sn/b");
    }

    /// <summary>
    /// A node with no inputs that outputs one triangle at (0,0,0), (2,0,0) and (2,4,6); its
    /// bounding box spans 0..2, 0..4 and 0..6 and is centred on (1,2,3).
    /// </summary>
    private sealed class BoxNode : INode
    {
        public string NodeTypeId => "test.box";
        public string DisplayName => "Box";
        public IReadOnlyList<PortDefinition> Inputs { get; } = [];
        public IReadOnlyList<PortDefinition> Outputs { get; } = [new PortDefinition("Mesh", "Mesh")];
        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(2, 0, 0);
            mesh.Vertices.Add(2, 4, 6);
            mesh.Faces.AddFace(0, 1, 2);
            return NodeResult.Ok(new() { ["Mesh"] = mesh });
        }
    }

    [Fact]
    public void ConduitCollectsGeometryOutputsAndDrawsNothingWithoutLicence()
    {
        using var registry = new NodeRegistry();
        registry.Register("test.box", () => new BoxNode());
        var g = new GraphDefinition("geo");
        g.AddNode("test.box", "Box", 0, 0, nodeId: "box");
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var rt = new GraphRuntime(g, registry);
        var conduit = new NodeGraphConduit(rt) { Enabled = true };
        try
        {
            rt.Execute();
            Assert.Single(rt.GetAllGeometryOutputs());
            // Zooming centres the camera target on the geometry's bounding-box centre, (1,2,3) for
            // this triangle.
            Assert.True(conduit.ZoomToGeometry());
            Assert.True(doc.Views.ActiveView.ActiveViewport.CameraTarget.DistanceTo(new Point3d(1, 2, 3)) < 1e-9);

            // Though enabled and holding geometry, the conduit adds no call to the display
            // pipeline on this redraw.
            doc.Views.Redraw();
            Assert.Empty(doc.Views.ActiveView.DisplayPipeline.Calls);
        }
        finally { conduit.Dispose(); }
    }
}
