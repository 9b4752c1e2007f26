/*
 * Tests the graph model without a runtime: saving and loading .ngraph files in both formats,
 * structural validation, and FlatExpander's inlining of subnetworks into prefixed flat nodes and
 * edges. It also tests GraphHistory's commit store and its recovery. TwoNodes and SubnetGraph
 * build the fixtures. SubnetGraph exposes one input, one output and one promoted parameter, so the
 * expander must rewire outer edges and apply the promoted value.
 */
using Aperture.NodeGraph.Core.History;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Subnetwork;
using Xunit;

namespace Aperture.Tests;

public class GraphModelTests
{
    private static GraphDefinition TwoNodes()
    {
        var g = new GraphDefinition("Study");
        // AddNode returns the node, so its Name is set inline. Edge e1 feeds a.Result into b.A.
        g.AddNode("core.logic.not", "Not", 10, 20, new() { ["Value"] = true }, "a").Name = "Invert";
        g.AddNode("core.logic.and", "And", 200, 20, nodeId: "b");
        g.AddEdge("e1", "a", "Result", "b", "A");
        return g;
    }

    [Fact]
    public void GraphFileSavesAndLoadsAgainInBothFormats()
    {
        var dir = TestEnv.NewDir();
        foreach (var split in new[] { false, true })
        {
            var g = TwoNodes();
            // With FormatSplit true the save also writes a params file found through
            // GetParamsPath; with false it does not, as the File.Exists check shows.
            g.FormatSplit = split;
            g.FormValues["a"] = "x";
            var path = Path.Combine(dir, $"g{split}.ngraph");
            g.SaveToPath(path);
            Assert.Equal(split, File.Exists(GraphDefinition.GetParamsPath(path)));

            var back = GraphDefinition.LoadFromPath(path);
            // An equal canonical hash after reload shows the round trip kept the graph. Parameters
            // and form values come back as values whose ToString gives the saved text, so true
            // reads "True".
            Assert.Equal(g.CanonicalHash(), back.CanonicalHash());
            Assert.Equal("Invert", back.Nodes.Single(n => n.Id == "a").Name);
            Assert.Equal("a.Result", $"{back.Edges[0].From.NodeId}.{back.Edges[0].From.Port}");
            Assert.Equal("x", back.FormValues["a"].ToString());
            Assert.Equal("True", back.Nodes[0].Parameters["Value"]!.ToString());
        }
    }

    [Fact]
    public void ValidationRefusesCycleAndDanglingEdge()
    {
        Assert.Empty(TwoNodes().Validate());

        var cycle = TwoNodes();
        // b.Result into a.Value closes a loop with e1.
        cycle.AddEdge("b", "Result", "a", "Value");
        Assert.Contains(cycle.Validate(), e => e.Contains("cycle"));

        var dangling = TwoNodes();
        dangling.AddEdge("e2", "a", "Result", "ghost", "A");
        Assert.Contains(dangling.Validate(), e => e.Contains("'ghost' does not exist"));

        var sub = SubnetGraph();
        // An exposed output naming inner node "nowhere" is reported by SubnetworkValidator with
        // that node's name.
        sub.Nodes.Single(n => n.Id == "sn").Subnetwork!.ExposedOutputs.Add(new PortExposure("Gone", "nowhere", "Result", ""));
        Assert.Contains(SubnetworkValidator.Validate(sub), e => e.Contains("'nowhere'"));
    }

    private static GraphDefinition SubnetGraph()
    {
        var inner = new GraphDefinition("inner");
        inner.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "n1");
        inner.AddNode("core.logic.not", "Not", 0, 0, nodeId: "n2");
        inner.AddEdge("ie", "n1", "Result", "n2", "Value");

        var g = new GraphDefinition("outer");
        g.AddNode("core.logic.and", "And", 0, 0, nodeId: "src");
        var sn = g.AddNode("core.subnetwork", "Sub", 0, 0, nodeId: "sn");
        // Flag true on the subnetwork node is promoted onto n1.Value, overriding n1's own false,
        // as FlatExpanderInlinesSubnetwork checks.
        sn.Parameters["Flag"] = true;
        sn.Subnetwork = new SubnetworkBody
        {
            InlineGraph = inner,
            ExposedInputs = { new PortExposure("In", "n1", "Value", "Boolean") },
            ExposedOutputs = { new PortExposure("Out", "n2", "Result", "Boolean") },
            PromotedParameters = { new ParameterPromotion("Flag", "n1", "Value", false) },
        };
        g.AddNode("core.logic.not", "Not", 0, 0, nodeId: "dst");
        g.AddEdge("e1", "src", "Result", "sn", "In");
        g.AddEdge("e2", "sn", "Out", "dst", "Value");
        return g;
    }

    [Fact]
    public void FlatExpanderInlinesSubnetwork()
    {
        var flat = FlatExpander.Expand(SubnetGraph());

        // Outer nodes keep their ids and order. The subnetwork node itself is gone, and its inner
        // nodes follow with the sn/ prefix.
        Assert.Equal(new[] { "src", "dst", "sn/n1", "sn/n2" }, flat.Nodes.Select(n => n.Id));
        var edges = flat.Edges.Select(e => $"{e.From.NodeId}.{e.From.Port}>{e.To.NodeId}.{e.To.Port}").OrderBy(s => s);
        // e1 into sn.In becomes src to sn/n1.Value through the exposed input, and e2 out of sn.Out
        // becomes sn/n2 to dst. Both lists are sorted so order does not matter.
        Assert.Equal(new[] { "sn/n1.Result>sn/n2.Value", "sn/n2.Result>dst.Value", "src.Result>sn/n1.Value" }, edges);
        Assert.Equal(true, flat.Nodes.Single(n => n.Id == "sn/n1").Parameters["Value"]);
    }

    [Fact]
    public void FlatExpanderWiresIntoNestedSubnetworksOfRepeatedBodies()
    {
        // The same sn node object goes into two wrapper bodies, so expansion must give each copy
        // its own prefixed ids.
        var nested = SubnetGraph().Nodes.Single(n => n.Id == "sn");
        var g = new GraphDefinition("outer");
        g.AddNode("core.logic.and", "And", 0, 0, nodeId: "src");
        foreach (var id in new[] { "w1", "w2" })
        {
            var body = new GraphDefinition("wrap");
            body.Nodes.Add(nested);
            g.AddNode("core.subnetwork", "Wrap", 0, 0, nodeId: id).Subnetwork = new SubnetworkBody
            {
                InlineGraph = body,
                ExposedInputs = { new PortExposure("In", "sn", "In", "Boolean") },
            };
            g.AddEdge("e" + id, "src", "Result", id, "In");
        }

        var flat = FlatExpander.Expand(g);

        // Wrapper input In maps to sn.In, which maps to n1.Value, so src must reach w1/sn/n1
        // across two levels. Edge ids must stay distinct across both copies.
        Assert.Contains(flat.Edges, e => e.From.NodeId == "src" && e.To.NodeId == "w1/sn/n1" && e.To.Port == "Value");
        Assert.Equal(flat.Edges.Count, flat.Edges.Select(e => e.Id).Distinct().Count());
    }

    [Fact]
    public void HistoryCommitsAndRecoversFromIncompleteCommit()
    {
        var history = GraphHistory.ForGraphDir(TestEnv.NewDir());
        var g = TwoNodes();
        var first = history.Commit(g, "first", "save", "test");
        // Committing an unchanged graph returns the existing commit instead of a new one.
        Assert.Equal(first.Id, history.Commit(g, "same", "save", "test").Id);

        g.AddNode("core.logic.not", "Not", 0, 0, nodeId: "c");
        var second = history.Commit(g, "second", "save", "test");
        Assert.Equal(first.Id, second.ParentId);
        Assert.Equal(3, history.GetDefinition(second.Id)!.Nodes.Count);

        // Deleting the second commit's .complete marker and graph file leaves it incomplete, so
        // Recover falls back to the first commit and moves Head there.
        foreach (var f in new[] { ".complete", "graph.ngraph" })
            File.Delete(Path.Combine(history.HistoryDir, "commits", second.Id, f));
        Assert.Equal(first.Id, history.Recover());
        Assert.Equal(first.Id, history.Head);
    }
}
