/*
 * Runs against the loaded plug-in through its HTTP server: JSON-RPC posts to the mcp endpoint, the
 * health and events endpoints, and a Rhino command. Rpc reads Plugin.Loaded, posts one JSON-RPC
 * request and returns the parsed reply. Call wraps tools/call and returns the first content text
 * with the isError flag. The tests cover startup, every built-in tool, consent-gated calls,
 * JSON-RPC error codes, the event stream, the UI-thread dispatch timeout, and unload followed by
 * reload.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Aperture.Core;
using Aperture.Core.Dispatch;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Shell.Web;
using Rhino;
using Xunit;

namespace Aperture.Tests;

public class PluginStartTests
{
    /// <summary>
    /// One client serves all requests, the open events stream included, with a 60-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    internal static async Task<JsonElement> Rpc(string method, object? @params = null)
    {
        _ = Plugin.Loaded;
        var body = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params });
        var resp = await Http.PostAsync(Plugin.Url("mcp"), new StringContent(body, Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>A tools/call: the text of its result, and whether the server flagged it as an error.</summary>
    internal static async Task<(string Text, bool IsError)> Call(string tool, object? args = null)
    {
        // arguments defaults to an empty object, so tools that take no parameters still get an
        // arguments field.
        var result = (await Rpc("tools/call", new { name = tool, arguments = args ?? new { } })).GetProperty("result");
        // A missing isError property counts as false.
        return (result.GetProperty("content")[0].GetProperty("text").GetString()!,
                result.TryGetProperty("isError", out var e) && e.GetBoolean());
    }

    [Fact]
    public async Task StartServesTheServerAndRunsTheThreeStages()
    {
        var health = JsonDocument.Parse(await Http.GetStringAsync(Plugin.Url("health"))).RootElement;
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal(Plugin.Port, health.GetProperty("port").GetInt32());

        // The server must echo the requested protocolVersion and name itself "aperture".
        var init = (await Rpc("initialize", new { protocolVersion = "2025-03-26" })).GetProperty("result");
        Assert.Equal("2025-03-26", init.GetProperty("protocolVersion").GetString());
        Assert.Equal("aperture", init.GetProperty("serverInfo").GetProperty("name").GetString());

        Assert.Equal(Plugin.Dir, Plugin.Registry.WatchedDirectory);
        // Each node type id maps to the DLL it was loaded from in the watched plug-in folder.
        Assert.Equal("Aperture.NodeGraph.Nodes.dll", Plugin.Registry.GetDllForTypeId("core.logic.and"));
        Assert.NotNull(ShellRegistrar.FindHostByFormId("startup-shell"));
        var tools = (await Rpc("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Contains("startup_greet", tools);
        // SpinUntil polls for up to 10 seconds for the form window to report open.
        Assert.True(SpinWait.SpinUntil(() => WebFormWindow.IsOpen, TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task EveryBuiltInToolAnswers()
    {
        var tools = (await Rpc("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).ToList();
        string[] builtIn = ["get_solver_status", "capture_freeze_snapshot", "aperture_open", "mcp_consent_grant", "mcp_consent_reject",
            "mcp_set_auto_consent", "nodegraph_inspect_form", "get_ui_thread_diagnostics", "get_dispatch_status",
            "get_shell_state", "nodegraph_trigger", "nodegraph_set_form_value", "startup_greet"];
        // Except leaves every built-in name absent from tools/list, so the result must be empty.
        Assert.Empty(builtIn.Except(tools));

        Assert.Contains("\"queued\": true", (await Call("aperture_open")).Text);
        // Granting with nothing pending answers with granted false.
        Assert.Contains("\"granted\": false", (await Call("mcp_consent_grant")).Text);
        Assert.False((await Call("mcp_consent_reject")).IsError);
        Assert.False((await Call("mcp_set_auto_consent", new { autoGrant = false })).IsError);
        Assert.False((await Call("get_solver_status")).IsError);
        Assert.False((await Call("nodegraph_inspect_form")).IsError);
        Assert.Contains("startup-shell", (await Call("get_shell_state")).Text);
        Assert.False((await Call("get_ui_thread_diagnostics")).IsError);
        Assert.Contains("\"count\"", (await Call("get_dispatch_status")).Text);
        // The freeze snapshot must include UI-thread diagnostics and must have run that tool
        // instead of reporting it unknown.
        var snapshot = (await Call("capture_freeze_snapshot")).Text;
        Assert.Contains("get_ui_thread_diagnostics", snapshot);
        Assert.DoesNotContain("Unknown tool: get_ui_thread_diagnostics", snapshot);
        Assert.True((await Call("nodegraph_trigger", new { nodeId = "no-such-node" })).IsError);
        Assert.Contains("\"name\": \"Ada\"", (await Call("startup_greet", new { who = "Ada" })).Text);
    }

    [Fact]
    public async Task ConsentGatedCallWaitsForGrantOrReject()
    {
        // Making the startup shell active puts its "name" node into the active runtime, where the
        // set and its result are read.
        ShellRegistrar.SwitchActiveShell(ShellRegistrar.FindHostByFormId("startup-shell")!, Plugin.Ng);
        var gate = McpChangeGate.Instance;

        // The set waits in the gate. Until mcp_consent_grant is called, a proposal is pending and
        // the call stays unanswered.
        var granted = Call("nodegraph_set_form_value", new { nodeId = "name", value = "Bo" });
        Assert.True(SpinWait.SpinUntil(() => gate.Pending != null, TimeSpan.FromSeconds(10)));
        Assert.False(granted.IsCompleted);
        await Call("mcp_consent_grant");
        Assert.False((await granted).IsError);
        Assert.Equal("Bo", Plugin.Ng.ActiveRuntime!.GetOutput("name", "Value"));

        // After a reject, the reply carries status rejected and the value stays "Bo".
        var rejected = Call("nodegraph_set_form_value", new { nodeId = "name", value = "Cy" });
        Assert.True(SpinWait.SpinUntil(() => gate.Pending != null, TimeSpan.FromSeconds(10)));
        await Call("mcp_consent_reject");
        Assert.Contains("\"status\":\"rejected\"", (await rejected).Text);
        Assert.Equal("Bo", Plugin.Ng.ActiveRuntime!.GetOutput("name", "Value"));
    }

    [Fact]
    public async Task UnknownToolUnknownMethodAndMalformedJsonGetTheirErrors()
    {
        // Standard JSON-RPC codes: -32602 invalid params for an unknown tool name, -32601 method
        // not found for ping. A body that cannot be parsed gets HTTP 400 with -32700.
        Assert.Equal(-32602, (await Rpc("tools/call", new { name = "no_such_tool" })).GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32601, (await Rpc("ping")).GetProperty("error").GetProperty("code").GetInt32());
        var bad = await Http.PostAsync(Plugin.Url("mcp"), new StringContent("{ not json", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("-32700", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EventsStreamTheGraphsEvents()
    {
        _ = Plugin.Loaded;
        var since = EventStreamHub.CurrentSeq;
        // The stream opens at the current sequence before publishing, so the published event must
        // arrive as seq since + 1.
        using var stream = await Http.GetStreamAsync(Plugin.Url($"events?since={since}"));
        using var reader = new StreamReader(stream);
        EventStreamHub.Publish("nodeParamChanged", new { nodeId = "n1" }, "primary", "test");
        string? line;
        // Reads lines, each within 10 seconds, until the first server-sent-events data line.
        do line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        while (line is not null && !line.StartsWith("data:"));
        Assert.Contains("\"type\":\"nodeParamChanged\"", line);
        Assert.Contains($"\"seq\":{since + 1}", line);
    }

    [Fact]
    public void ApertureShadowCommandOpensTheFormWindow()
    {
        _ = Plugin.Loaded;
        // The window is closed first, so the command itself must reopen it.
        WebFormWindow.CloseWindow();
        Assert.True(RhinoApp.RunScript("ApertureShadow", false));
        Assert.True(SpinWait.SpinUntil(() => WebFormWindow.IsOpen, TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Returns at once. The timeout comes from the queued action not running until the test invokes
    /// it.
    /// </summary>
    private sealed class SlowTool : ITool
    {
        public string Name => "slow";
        public string Description => "";
        public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default) => Task.FromResult(ToolResponse.Ok("done"));
    }

    [Fact]
    public async Task UiThreadToolThatMissesItsTimeIsHeldWithATicket()
    {
        var queued = new List<Action>();
        string? timedOut = null;
        // The UI work is only added to the list, so the 50 ms limit runs out. The timeout callback
        // receives the tool name, and the response carries a ticket marked held.
        var response = await UiToolDispatch.RunWithTimeout(new SlowTool(), new ToolRequest(), queued.Add, 50, (tool, _) => timedOut = tool);

        Assert.Equal("slow", timedOut);
        var ticket = JsonSerializer.SerializeToElement(response.Result).GetProperty("ticket").GetString()!;
        Assert.Contains("\"held\"", JsonSerializer.Serialize(response.Result));
        Assert.False(HeldDispatchStore.Get(ticket)!.IsCompleted);

        // Running the queued action completes the held dispatch, and its outcome is then readable
        // by ticket.
        queued.Single()();
        Assert.True(SpinWait.SpinUntil(() => HeldDispatchStore.Get(ticket)!.IsCompleted, TimeSpan.FromSeconds(5)));
        Assert.Equal("done", HeldDispatchStore.Get(ticket)!.Outcome!.Result);
    }

    [Fact]
    public async Task UnloadFreesThePortAndASecondCopyStandsDown()
    {
        var plugin = Plugin.Loaded;
        var lines = new List<string>();
        void Capture(string level, string message) { lock (lines) lines.Add(message); }
        DiagLog.LineWritten += Capture;
        try
        {
            // With the root variable naming another install, a fresh instance of the plug-in class
            // must stand down on load and log a [session] line saying so.
            Environment.SetEnvironmentVariable(SessionClaim.RootVariable, Path.Combine(TestEnv.Home, "another-install"));
            var second = (Rhino.PlugIns.PlugIn)Activator.CreateInstance(plugin.GetType())!;
            second.LoadPlugIn(out _);
            Assert.Contains(lines, l => l.StartsWith("[session]") && l.Contains("standing down"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SessionClaim.RootVariable, null);
            DiagLog.LineWritten -= Capture;
        }

        int sent = TestEnv.LicenseServer.TelemetryEvents;
        Aperture.NodeGraph.Core.Telemetry.Telemetry.Track("unload_test");  // one event queued, whichever test unloaded first
        plugin.UnloadPlugIn();
        Assert.True(TestEnv.LicenseServer.TelemetryEvents > sent, "the session's events reach the server before the unload returns");
        // Starting a listener on the same port succeeds only after unload has released it.
        var probe = new HttpListener();
        probe.Prefixes.Add($"http://localhost:{Plugin.Port}/");
        probe.Start();
        probe.Stop();

        // Reload restores the server, and the health check confirms it answers again.
        Plugin.Reload();
        Assert.Contains("ok", await Http.GetStringAsync(Plugin.Url("health")));
    }
}
