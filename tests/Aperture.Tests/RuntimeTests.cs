/*
 * Tests for the node runtime: loading node assemblies, solving graphs, rejecting bad graphs,
 * re-running only what changed, manual triggers, licence gating and the execution queue. Most
 * tests build a GraphDefinition by node type id and node id, solve it with the shared
 * Plugin.Registry, and read outputs back by node id and port name. The registry-loading test and
 * the entitlement test use their own NodeRegistry, so the shared registry and its built-in node
 * types stay out of their results.
 */
using System.Reflection;
using System.Reflection.Emit;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Xunit;

namespace Aperture.Tests;

public class RuntimeTests
{
    /// <summary>
    /// Writes a DLL with one public marker type into dir, using PersistedAssemblyBuilder so it can
    /// be saved to disk. When sdk has a value, the assembly carries ApertureNodeSdkAttribute with
    /// that version. A null sdk gives an assembly with no attribute at all.
    /// </summary>
    private static void EmitAssembly(string dir, string name, int? sdk)
    {
        var ab = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
        if (sdk is int v)
            ab.SetCustomAttribute(new CustomAttributeBuilder(typeof(ApertureNodeSdkAttribute).GetConstructor([typeof(int)])!, [v]));
        ab.DefineDynamicModule(name).DefineType(name + ".Marker", TypeAttributes.Public).CreateType();
        ab.Save(Path.Combine(dir, name + ".dll"));
    }

    [Fact]
    public void NodeAssembliesLoadAndIncompatibleOnesAreRefused()
    {
        // The shared registry must already hold the built-in logic, form and licence node types
        // before the directory-loading part runs.
        Assert.Contains("core.logic.and", Plugin.Registry.RegisteredTypeIds);
        Assert.Contains("core.form.time-list", Plugin.Registry.RegisteredTypeIds);
        Assert.Contains("core.license.activate-trigger", Plugin.Registry.RegisteredTypeIds);
        Assert.Equal(NodeKind.Form, Plugin.Registry.GetKind("core.form.text"));

        var dir = TestEnv.NewDir();
        // One version past what this runtime supports, so the registry must refuse this assembly
        // and log the refusal.
        EmitAssembly(dir, "FutureNodes", NodeSdk.Current + 1);
        // Has no SDK attribute, so it is not a node assembly and is expected to be passed over
        // without any log line naming it.
        EmitAssembly(dir, "PlainLibrary", null);
        var lines = new List<string>();
        void Capture(string level, string message) => lines.Add(message);
        // The handler is removed in finally, so it cannot outlive this test even when
        // LoadFromDirectory throws.
        DiagLog.LineWritten += Capture;
        using var registry = new NodeRegistry();
        try { registry.LoadFromDirectory(dir); }
        finally { DiagLog.LineWritten -= Capture; }

        // A fresh registry starts empty, so an empty list shows that neither emitted DLL added a
        // node type.
        Assert.Empty(registry.RegisteredTypeIds);
        Assert.Contains(lines, l => l.Contains("REFUSED FutureNodes.dll"));
        Assert.DoesNotContain(lines, l => l.Contains("PlainLibrary"));
    }

    [Fact]
    public void LogicAndListNodesGiveTheirValues()
    {
        // Traced: not(false) = true; and(true, B = true) = true; merge takes Input0 = true, Input1
        // = true and Input2 = 7, giving [true, true, 7]. merged takes that list on Input0 and "x"
        // on Input1 and gives [true, true, 7, "x"], so a list input is spliced in flat rather than
        // nested.
        var g = new GraphDefinition("logic");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "not");
        g.AddNode("core.logic.and", "And", 0, 0, new() { ["B"] = true }, "and");
        g.AddNode("core.list.merge", "Merge", 0, 0, new() { ["Input2"] = 7 }, "merge");
        g.AddEdge("not", "Result", "and", "A");
        g.AddEdge("and", "Result", "merge", "Input0");
        g.AddEdge("not", "Result", "merge", "Input1");
        g.AddNode("core.list.merge", "Merge", 0, 0, new() { ["Input1"] = "x" }, "merged");
        g.AddEdge("merge", "Result", "merged", "Input0");
        var rt = Plugin.Solve(g);

        Assert.Equal(true, rt.GetOutput("not", "Result"));
        Assert.Equal(true, rt.GetOutput("and", "Result"));
        Assert.Equal(new object?[] { true, true, 7 }, (IEnumerable<object?>)rt.GetOutput("merge", "Result")!);
        Assert.Equal(new object?[] { true, true, 7, "x" }, (IEnumerable<object?>)rt.GetOutput("merged", "Result")!);
    }

    [Fact]
    public void RuntimeRefusesCyclesAndMismatchedPorts()
    {
        // Builds a two-node graph with node ids "a" and "b" and one edge from a's fromPort to b's
        // toPort.
        GraphDefinition Wired(string from, string fromPort, string to, string toPort)
        {
            var g = new GraphDefinition("bad");
            g.AddNode(from, from, 0, 0, nodeId: "a");
            g.AddNode(to, to, 0, 0, nodeId: "b");
            g.AddEdge("a", fromPort, "b", toPort);
            return g;
        }
        var cycle = Wired("core.logic.not", "Result", "core.logic.not", "Value");
        // The back edge b → a closes a loop, so the GraphRuntime constructor throws before
        // anything runs.
        cycle.AddEdge("b", "Result", "a", "Value");
        Assert.Throws<GraphCycleException>(() => new GraphRuntime(cycle, Plugin.Registry));
        // The form node's Value port does not match the type of the Not node's Value port, and
        // construction rejects the edge.
        Assert.Throws<GraphTypeMismatchException>(() => new GraphRuntime(Wired("core.form.text", "Value", "core.logic.not", "Value"), Plugin.Registry));
    }

    [Fact]
    public void ListOnSingleValuePortRunsNodePerItem()
    {
        // t = not(false) = true and f = not(true) = false, so merge gives [true, false, true]. Not
        // takes a single value, so feeding it the list runs it once per item, giving [false, true,
        // false].
        var g = new GraphDefinition("broadcast");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "t");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = true }, "f");
        g.AddNode("core.list.merge", "Merge", 0, 0, nodeId: "merge");
        g.AddNode("core.logic.not", "Not", 0, 0, nodeId: "not");
        g.AddEdge("t", "Result", "merge", "Input0");
        g.AddEdge("f", "Result", "merge", "Input1");
        g.AddEdge("t", "Result", "merge", "Input2");
        g.AddEdge("merge", "Result", "not", "Value");
        var rt = Plugin.Solve(g);

        Assert.Equal(new object?[] { false, true, false }, ((System.Collections.IEnumerable)rt.GetOutput("not", "Result")!).Cast<object?>());
    }

    [Fact]
    public void ChangedParameterRerunsOnlyItsDownstream()
    {
        var g = new GraphDefinition("dirty");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "n1");
        g.AddNode("core.logic.and", "And", 0, 0, new() { ["B"] = true }, "a1");
        // n2 is connected to nothing, so changing n1 must not re-run it.
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = true }, "n2");
        g.AddEdge("n1", "Result", "a1", "A");
        var rt = Plugin.Solve(g);
        var ran = new List<string>();
        // Subscribing after the first solve records only the re-run caused by the parameter
        // change.
        rt.NodeEvaluated += e => ran.Add(e.NodeId);

        rt.SetNodeParameter("n1", "Value", true);
        rt.Execute();

        Assert.Equal(new[] { "n1", "a1" }, ran);
        // With n1 set to true, a1 computes not(true) AND true = false.
        Assert.Equal(false, rt.GetOutput("a1", "Result"));
    }

    [Fact]
    public void ManualTriggerNodeRunsOnlyWhenTriggered()
    {
        var g = new GraphDefinition("trigger");
        g.AddNode("core.license.signout-trigger", "Sign out", 0, 0, nodeId: "signout");
        // The sign-out trigger is a manual node, so plain Execute calls must never evaluate it.
        var rt = new GraphRuntime(g, Plugin.Registry);
        var ran = new List<string>();
        rt.NodeEvaluated += e => ran.Add(e.NodeId);
        rt.Execute();
        rt.Execute();
        Assert.Empty(ran);

        // Writing the current EULA version into the user's application data folder marks the EULA
        // as accepted. The test can then show that triggering sign-out clears that acceptance.
        var eula = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aperture", "eula_accepted_version.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(eula)!);
        File.WriteAllText(eula, EulaManager.CurrentVersion);
        Assert.True(EulaManager.IsAccepted);

        rt.TriggerNode("signout");
        Assert.Equal(new[] { "signout" }, ran);
        Assert.False(EulaManager.IsAccepted);
    }

    /// <summary>
    /// Needs the "shadow-study" entitlement. If it ever ran, its Ran output would be true.
    /// </summary>
    [NodeComponent(RequiredEntitlement = "shadow-study")]
    private sealed class EntitledProbe : INode
    {
        public string NodeTypeId => "test.entitled";
        public string DisplayName => "Entitled";
        public IReadOnlyList<PortDefinition> Inputs { get; } = [];
        public IReadOnlyList<PortDefinition> Outputs { get; } = [new PortDefinition("Ran", "Boolean")];
        public NodeResult Execute(NodeExecutionContext ctx) => NodeResult.Ok(new() { ["Ran"] = true });
    }

    [Fact]
    public void EntitledNodeIsSkippedWithoutLicence()
    {
        using var registry = new NodeRegistry();
        registry.Register("test.entitled", () => new EntitledProbe());
        var g = new GraphDefinition("gated");
        g.AddNode("test.entitled", "Entitled", 0, 0, nodeId: "gated");
        var rt = Plugin.Solve(g, registry);

        // With no licence token the gated node is skipped and leaves no result, rather than
        // failing the solve.
        Assert.Null(rt.LicenseToken);
        Assert.Null(rt.GetResult("gated"));
    }

    [Fact]
    public async Task ExecutionQueueCoalescesQueuedSolves()
    {
        var g = new GraphDefinition("queue");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "n1");
        var rt = new GraphRuntime(g, Plugin.Registry);
        using var queue = new GraphExecutionQueue(() => rt);
        int runs = 0;
        queue.ExecutionCompleted += () => Interlocked.Increment(ref runs);

        // While the queue is held, the three enqueued solves pile up. After Resume they complete
        // on a single run, so runs ends at 1.
        queue.Hold();
        var waits = Enumerable.Range(0, 3).Select(_ => queue.EnqueueAsync()).ToArray();
        queue.Resume();
        // The timeout makes a stuck queue fail the test instead of hanging it.
        await Task.WhenAll(waits).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(1, runs);
        Assert.Equal(true, rt.GetOutput("n1", "Result"));
    }

    [Fact]
    public async Task ExecutionQueueRunsAQueuedTriggerThatLaterSolvesCoalesceBehind()
    {
        var g = new GraphDefinition("queued-trigger");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = false }, "t1");
        g.AddNode("core.logic.not", "Not", 0, 0, new() { ["Value"] = true }, "n1");
        var rt = new GraphRuntime(g, Plugin.Registry);
        // Marks t1 as a manual trigger, so only EnqueueTriggerAsync evaluates it. Its output true
        // = not(false), and n1's false = not(true), show that both the trigger and the plain
        // solves ran.
        rt.RegisterManualTrigger("t1");
        using var queue = new GraphExecutionQueue(() => rt);

        queue.Hold();
        var waits = new[] { queue.EnqueueTriggerAsync("t1"), queue.EnqueueAsync(), queue.EnqueueAsync() };
        queue.Resume();
        await Task.WhenAll(waits).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(true, rt.GetOutput("t1", "Result"));
        Assert.Equal(false, rt.GetOutput("n1", "Result"));
    }
}
