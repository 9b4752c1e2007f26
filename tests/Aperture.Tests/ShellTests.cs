/*
 * Tests for loading shell folders, exposing a shell as a tool, keeping form values in a document,
 * commit history, and creating new shells. WriteShell writes a ".shell" folder holding
 * graph.ngraph and, when given, form.schema.json. Each test writes to its own TestEnv.NewDir and
 * loads it through ShellRegistrar. Host then finds a loaded host by its schema title.
 */
using Aperture.Core.Models;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Shell;
using Rhino;
using Xunit;

namespace Aperture.Tests;

public class ShellTests
{
    /// <summary>Writes a shell folder holding a small form: a text field and a checkbox in a section under the root.</summary>
    internal static string WriteShell(string root, string name, string? schemaJson = null)
    {
        // Without a schema the graph gets a section and a root. The root's id, name + "-form", is
        // the form id the shell reports, and the four nodes are the count a recovered graph must
        // show.
        var g = new GraphDefinition(name);
        g.AddNode("core.form.text", "Name", 0, 0, new() { ["Label"] = "Name" }, "name");
        g.AddNode("core.form.boolean", "Shade", 0, 0, nodeId: "shade");
        // With a schema only the two fields are added, and the schema file supplies the form id
        // and the tool.
        if (schemaJson is null)
        {
            g.AddNode("core.form.section", "Section", 0, 0, nodeId: "section");
            g.AddNode("core.form.root", "Form", 0, 0, new() { ["Title"] = name }, name + "-form");
            g.AddEdge("name", "fragment", "section", "fragment");
            g.AddEdge("shade", "fragment", "section", "fragment");
            g.AddEdge("section", "fragment", name + "-form", "fragment");
        }
        var dir = Directory.CreateDirectory(Path.Combine(root, name + ".shell")).FullName;
        g.SaveToPath(Path.Combine(dir, "graph.ngraph"));
        if (schemaJson is not null) File.WriteAllText(Path.Combine(dir, "form.schema.json"), schemaJson);
        return dir;
    }

    /// <summary>
    /// Takes the last host with that title, since reloading a folder registers another host.
    /// </summary>
    private static ShellHost Host(string title) => ShellRegistrar.AllHosts.Values.Last(h => h.Schema.Title == title);

    [Fact]
    public void ShellsLoadWithStableFormIdAndRecoverCorruptGraph()
    {
        var root = TestEnv.NewDir();
        var dir = WriteShell(root, "Loading");
        ShellRegistrar.LoadShells(Plugin.Registry, [root]);
        var first = Host("Loading");
        Assert.Equal("Loading-form", first.Schema.FormId);
        Assert.IsType<FormFragment>(first.ActiveBridge!.GetOutput("Loading-form", "fragment"));
        // Commits the intact graph, so a valid copy exists once the file is corrupted below.
        first.CommitNow("base");

        // After the graph file is overwritten with bad JSON, the reload still gives four nodes and
        // the same form id.
        File.WriteAllText(Path.Combine(dir, "graph.ngraph"), "{ not json");
        ShellRegistrar.LoadShells(Plugin.Registry, [root]);
        var again = Host("Loading");
        Assert.NotSame(first, again);
        Assert.Equal(first.Schema.FormId, again.Schema.FormId);
        Assert.Equal(4, again.AuthoringGraph.Nodes.Count);
        Assert.Same(again, ShellRegistrar.FindHostByFormId("Loading-form"));
    }

    [Fact]
    public async Task ShellToolSetsItsParametersAndReturnsThatSolvesOutputs()
    {
        // The tool maps parameter "who" to the name node's Value and returns two outputs: that
        // Value, and the merge node's Result.
        const string schema = """
            { "formId": "tool-shell", "title": "Tooled",
              "tool": { "name": "greet", "description": "Sets a name",
                        "parameters": [ { "name": "who", "type": "string", "nodeId": "name", "parameter": "Value", "required": true } ],
                        "outputs": [ { "name": "greeting", "nodeId": "name", "port": "Value" },
                                     { "name": "both", "nodeId": "both", "port": "Result" } ] } }
            """;
        var root = TestEnv.NewDir();
        var graph = Path.Combine(WriteShell(root, "Tooled", schema), "graph.ngraph");
        var g = GraphDefinition.LoadFromPath(graph);
        // The merge feeds both fields into one list, so "both" is ["Ada", false]: the checkbox
        // keeps its default of false.
        g.AddNode("core.list.merge", "Both", 0, 0, nodeId: "both");
        g.AddEdge("name", "Value", "both", "Input0");
        g.AddEdge("shade", "Value", "both", "Input1");
        g.SaveToPath(graph);
        var tools = new List<Aperture.Core.Interfaces.ITool>();
        var registry = Plugin.Registry;
        var registrar = ShellRegistrar.OnRegisterTool;
        // Tools are captured here instead of registered; finally puts the registrar's own callback
        // back.
        ShellRegistrar.OnRegisterTool = tools.Add;
        try { ShellRegistrar.LoadShells(registry, [root]); }
        finally { ShellRegistrar.OnRegisterTool = registrar; }

        var tool = Assert.Single(tools, t => t.Name == "greet");
        // The argument arrives as a JsonElement, as a client's JSON would.
        var args = new Dictionary<string, object?> { ["who"] = System.Text.Json.JsonDocument.Parse("\"Ada\"").RootElement };
        var response = await tool.ExecuteAsync(new ToolRequest("greet", args));

        Assert.True(response.Success, response.Error);
        var outputs = Assert.IsType<Dictionary<string, object?>>(response.Result);
        Assert.Equal("Ada", outputs["greeting"]);
        Assert.Equal(new object?[] { "Ada", false }, Assert.IsAssignableFrom<IEnumerable<object?>>(outputs["both"]));
        Assert.Equal("Ada", Host("Tooled").ActiveBridge!.GetOutput("name", "Value"));
    }

    [Fact]
    public void FormValuesTravelWithTheDocument()
    {
        var root = TestEnv.NewDir();
        WriteShell(root, "Travel");
        ShellRegistrar.LoadShells(Plugin.Registry, [root]);
        Host("Travel").ActiveBridge!.SetNodeParameters("name", [("Value", "Grace")]);
        var doc = new RhinoDoc();
        // Values go into the document; reloading the shell resets the name to "", and restoring
        // from the document brings back "Grace".
        ShellRegistrar.SaveAllToDoc(doc);

        ShellRegistrar.LoadShells(Plugin.Registry, [root]);
        Assert.Equal("", Host("Travel").ActiveBridge!.GetOutput("name", "Value"));
        ShellRegistrar.RestoreFromDoc(doc);
        Assert.Equal("Grace", Host("Travel").ActiveBridge!.GetOutput("name", "Value"));
    }

    [Fact]
    public void HistoryCommitsBranchesChecksOutAndResets()
    {
        var root = TestEnv.NewDir();
        WriteShell(root, "History");
        ShellRegistrar.LoadShells(Plugin.Registry, [root]);
        var host = Host("History");
        var base_ = host.CommitNow("base");
        host.AuthoringGraph.AddNode("core.logic.not", "Not", 0, 0, nodeId: "extra");
        // The second commit's parent is the first, so the two form a chain.
        var second = host.CommitNow("second");
        Assert.Equal(base_.Id, second.ParentId);

        // Creating a branch at base checks it out, which drops the node added after base.
        host.HistoryCreateBranch("variant", base_.Id);
        Assert.Equal("variant", host.HistoryCurrentBranch());
        Assert.DoesNotContain(host.AuthoringGraph.Nodes, n => n.Id == "extra");

        host.HistorySwitchBranch("main");
        Assert.Contains(host.AuthoringGraph.Nodes, n => n.Id == "extra");
        // Checking out base leaves the later node out.
        host.CheckoutCommit(base_.Id);
        Assert.DoesNotContain(host.AuthoringGraph.Nodes, n => n.Id == "extra");

        // Resetting main to base moves main's head there, and the node added later stays out.
        host.HistoryResetBranch("main", base_.Id);
        Assert.Equal(base_.Id, host.HistoryBranchHead("main"));
        Assert.DoesNotContain(host.AuthoringGraph.Nodes, n => n.Id == "extra");
    }

    [Fact]
    public void NewShellLoadsEmptyAndIsListedInRecents()
    {
        var ng = Plugin.Ng;
        // CreateNew writes a new shell folder, which is then loaded on its own.
        var dir = ShellLibrary.CreateNew("Fresh study", TestEnv.NewDir());
        ShellRegistrar.TryLoadShellPublic(dir);
        var host = ShellRegistrar.AllHosts.Values.Single(h => h.ShellDir == dir);
        Assert.Equal("Fresh study", host.Schema.Title);

        // Making the shell active adds it to the recent list.
        ShellRegistrar.SwitchActiveShell(host, ng);
        Assert.Contains(ShellLibrary.GetRecents(), e => e.Dir == dir);
    }
}
