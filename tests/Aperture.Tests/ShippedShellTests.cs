using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using LicenseServer;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static Aperture.Tests.PluginStartTests;

namespace Aperture.Tests;

/// <summary>The shell the plug-in ships in its folder's shells/, which its start opens: the shadow study.</summary>
public class ShippedShellTests
{
    /// <summary>
    /// Must equal WebFormTests.ShadowForm, since both name the shipped shell's form.
    /// </summary>
    private const string FormId = "f2a3b4c5-0002-0000-0000-000000000001";

    private static ShellHost Shadow()
    {
        var host = ShellRegistrar.FindHostByFormId(FormId)!;
        // Made active so that MCP calls and Plugin.Ng.ActiveRuntime act on this shell.
        ShellRegistrar.SwitchActiveShell(host, Plugin.Ng);
        return host;
    }

    /// <summary>The form tree the window shows, once it holds <paramref name="expected"/>.</summary>
    private static async Task<string> Form(string expected)
    {
        string tree = "";
        // Polls up to 100 times, 100 ms apart (about 10 s). The delay runs after each call, before
        // the next check.
        for (var i = 0; i < 100 && !tree.Contains(expected); i++, await Task.Delay(100))
            tree = (await Call("nodegraph_inspect_form")).Text;
        Assert.Contains(expected, tree);
        return tree;
    }

    /// <summary>Sets a form value through MCP, granting the consent the call waits for.</summary>
    private static async Task Set(string nodeId, object value)
    {
        // Not awaited yet, because the call waits for consent. First wait for the gate to hold the
        // proposal, then grant it, then await the result.
        var call = Call("nodegraph_set_form_value", new { nodeId, value });
        Assert.True(SpinWait.SpinUntil(() => McpChangeGate.Instance.Pending != null, TimeSpan.FromSeconds(10)));
        await Call("mcp_consent_grant");
        Assert.False((await call).IsError);
    }

    [Fact]
    public async Task StartLoadsTheShippedShellAndShowsItsFormAndValues()
    {
        var host = Shadow();
        // The shell comes from the copied plug-in folder under the test home, not from the build
        // folder.
        Assert.Equal(Path.Combine(Plugin.Dir, "shells", "ShadowStudy.shell"), host.ShellDir);
        Assert.Equal("Aperture Shadow", host.Schema.Title);
        Assert.Equal("licence", host.Schema.LicenseGate!.NodeId);

        var tree = await Form($"core.form.root  ({FormId})");
        foreach (var part in new[] { "(licence-section)", "(form-jurisdiction)", "(study-dates)", "(study-times)", "(layer-section)",
                     "(shadow-areas)", "(compliance)", "(capture-tags-section)", "(capture-button)", "(capture-all-button)" })
            Assert.Contains(part, tree);
        // Unlicensed, the solve is skipped: the notice, fed no areas, still draws, and so does the whole form.
        Assert.True(Plugin.Ng.ActiveRuntime!.GetResult(FormId)!.Success);
        Assert.DoesNotContain("output-folder", tree);

        var state = (await Call("get_shell_state", new { shellId = FormId })).Text;
        Assert.Contains("\"title\": \"Aperture Shadow\"", state);
        Assert.Contains("\"form-jurisdiction\": {", state);
        Assert.Contains("\"typeId\": \"shadow.model.schedule\"", state);
    }

    [Fact]
    public async Task SettingLocationDateAndTimeResolvesTheFormBehindTheLicence()
    {
        var host = Shadow();
        await Set("form-jurisdiction", "toronto");
        await Set("study-dates", "2026-06-21");
        await Set("study-times", new { times = new[] { "12:00" } });

        var rt = Plugin.Ng.ActiveRuntime!;
        // The values solve asynchronously, so the sun output is polled.
        Assert.True(SpinWait.SpinUntil(() => rt.GetOutput("sun", "Altitude") is > 60.0, TimeSpan.FromSeconds(10)));
        Assert.Equal("2026-06-21T12:00:00", rt.GetOutput("schedule", "SelectedTime"));
        await Form("shadow.form.jurisdiction  (form-jurisdiction)  value=toronto");

        // Signing in asks the licence stand-in, which refuses: the licence section says so.
        host.ActiveBridge!.Trigger("sign-in");
        var tree = await Form(LicenseServerStub.Reason);
        Assert.Contains("(capture-button)  [label=Capture, buttonStyle=primary]  [disabled]", tree);
        // A null result means the gated solve never ran.
        Assert.Null(rt.GetResult("shadow-solve"));
        Assert.StartsWith("License required", LicenseGate.Check(rt.LicenseToken, "shadow-study"));
    }

    [Fact]
    public void SolvesAModelUpToItsGatedNodes()
    {
        var registry = Plugin.Registry;
        // A fresh active document, so the layers listed below are Default plus the two added here.
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        // Two towers share the Towers layer, and a slab 1 unit deep sits on Ground. Corners are
        // given as x0, y0, z0, x1, y1, z1.
        foreach (var (layer, b) in new[] { ("Towers", new[] { 0, 0, 0, 10, 10, 30 }), ("Towers", [20, 0, 0, 28, 8, 18]), ("Ground", [-50, -50, -1, 80, 80, 0]) })
        {
            var box = Plugin.Box(b[0], b[1], b[2], b[3], b[4], b[5]);
            // FindByFullPath gives -1 when the layer is absent, so the second Towers box reuses
            // the layer the first one added.
            int index = doc.Layers.FindByFullPath(layer, -1) is var i and >= 0 ? i : doc.Layers.Add(new Layer { Name = layer });
            doc.Objects.AddMesh(box, new ObjectAttributes { LayerIndex = index });
        }
        var g = GraphDefinition.LoadFromPath(Path.Combine(Plugin.Dir, "shells", "ShadowStudy.shell", "graph.ngraph"));
        var rt = new GraphRuntime(g, registry);
        rt.SetFormValues([("form-jurisdiction", "toronto"), ("study-dates", "2026-06-21"), ("study-times", """{"times":["15:00"]}""")],
            FormValueOrigin.Ui);
        rt.Execute();

        Assert.Equal(["Default", "Towers", "Ground"], ((IEnumerable<dynamic>)rt.GetOutput("layer-section", "Layers")!).Select(l => (string)l.Name));
        Assert.True((int)rt.GetOutput("mesh-bake", "FaceCount")! > 0);
        Assert.False(((Vector3d)rt.GetOutput("sun", "Direction")!).IsZero);
        rt.TriggerNode("capture-button");
        rt.TriggerNode("capture-all-button");
        // The licence gates the shadow solve and the two captures: each gets its inputs, then stops at the check.
        foreach (var id in new[] { "shadow-solve", "capture", "capture-all" }) Assert.Null(rt.GetResult(id));
        Assert.NotNull(rt.GetResult(FormId)!.Outputs["fragment"]);
    }

    /// <summary>
    /// Runs a node of the shell as its guarded code runs once the licence check has passed, fed as the shell's edges feed
    /// it: from the nodes run here in <paramref name="ran"/>, else from the runtime; then its parameters and port defaults.
    /// </summary>
    private static NodeResult Run(GraphRuntime rt, GraphDefinition g, string id, Dictionary<string, NodeResult> ran)
    {
        var node = rt.TryGetNode(id)!;
        // Port defaults go in first, so an edge into the same port overrides them.
        var inputs = node.Inputs.Where(p => p.Default is not null).ToDictionary(p => p.Name, p => p.Default);
        foreach (var e in g.Edges.Where(e => e.To.NodeId == id))
            inputs[e.To.Port] = ran.TryGetValue(e.From.NodeId, out var r) ? r.Outputs[e.From.Port] : rt.GetOutput(e.From.NodeId, e.From.Port);
        // Parameters come from the graph definition, as saved in the shell.
        return node.Execute(new NodeExecutionContext(inputs, g.Nodes.Single(n => n.Id == id).Parameters) { NodeId = id });
    }

    [Fact]
    public void BehindTheLicenceTheComplianceNoticeJudgesTheSolvesAreas()
    {
        // A park in the tower's shadow around noon, and a preset with a conditional park study.
        var doc = ShadowSolveTests.Scene("Park", ShadowSolveTests.Plate(-5, 12, 15, 32));
        var g = GraphDefinition.LoadFromPath(Path.Combine(Plugin.Dir, "shells", "ShadowStudy.shell", "graph.ngraph"));
        var rt = new GraphRuntime(g, Plugin.Registry);
        rt.SetFormValues([("form-jurisdiction", ShadowSolveTests.ParkPreset()), ("study-dates", "2024-03-21"), ("study-times", """{"times":["12:00"]}"""),
            ("layer-section", """[{ "name": "Tower", "category": "proposal_subject_site", "analyzeGeometric": true }]""")], FormValueOrigin.Ui);
        rt.Execute();
        // PreviewOff runs in finally, so a failed assertion still turns the preview off.
        try
        {
            var solve = Run(rt, g, "shadow-solve", []);
            var notice = Run(rt, g, "compliance", new() { ["shadow-solve"] = solve });
            Assert.Contains(((FormFragment)notice.Outputs["fragment"]!).Actions!, a => a.Id == "compliance-check");

            // The action runs against the scene document. The notice is then run again to see what
            // the action changed.
            var check = ((IFormActionHandler)rt.TryGetNode("compliance")!).ExecuteAction("compliance-check", null, doc);
            Assert.EndsWith("'park-shadow' applies.", check.Feedback);
            notice = Run(rt, g, "compliance", new() { ["shadow-solve"] = solve });
            Assert.Equal(true, notice.Outputs["Required"]);
            Assert.Contains("requires “Park shadow study”", (string)notice.Outputs["Message"]!);
        }
        finally { ShadowSolveTests.PreviewOff(); }
    }
}
