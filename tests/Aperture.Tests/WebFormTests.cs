using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Xunit;

namespace Aperture.Tests;

public class WebFormTests
{
    private sealed class ActionProbe : INode, IFormActionHandler
    {
        public static readonly List<string> Calls = new();
        public string NodeTypeId => "test.action";
        public string DisplayName => "Action";
        public IReadOnlyList<PortDefinition> Inputs { get; } = [];
        public IReadOnlyList<PortDefinition> Outputs { get; } = [];
        public NodeResult Execute(NodeExecutionContext ctx) => NodeResult.Ok(new());
        public FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc? doc)
        {
            lock (Calls) Calls.Add(actionId);
            return FormActionResult.Ok(feedback: "done " + actionId);
        }
    }

    /// <summary>Opens the window on a fresh shell, as the form opener does, and returns the browser core the page talks to.</summary>
    private static (ShellHost Host, CoreWebView2 Page) OpenOnNewShell()
    {
        Plugin.Registry.Register("test.action", () => new ActionProbe());
        var dir = ShellTests.WriteShell(TestEnv.NewDir(), "Web");
        var g = GraphDefinition.LoadFromPath(Path.Combine(dir, "graph.ngraph"));
        g.AddNode("test.action", "Action", 0, 0, nodeId: "act");
        g.SaveToPath(Path.Combine(dir, "graph.ngraph"));
        ShellRegistrar.TryLoadShellPublic(dir);
        var host = ShellRegistrar.AllHosts.Values.Single(h => h.ShellDir == dir);
        ShellRegistrar.SwitchActiveShell(host, Plugin.Ng);
        WebFormWindow.CloseWindow();
        WebFormWindow.Open(Plugin.Ng);
        var wv2 = (WebView2)typeof(WebFormHost).GetField("_wv2", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(WebFormWindow.Host)!;
        return (host, wv2.CoreWebView2!);
    }

    private static bool Posted(CoreWebView2 page, string action, string text) =>
        SpinWait.SpinUntil(() => page.PostedMessages.Any(m => m.Contains($"\"action\":\"{action}\"") && m.Contains(text)), TimeSpan.FromSeconds(10));

    [Fact]
    public void OpeningTheWindowPostsTheFormTreeAndChangesPostUpdates()
    {
        var (host, page) = OpenOnNewShell();
        Assert.True(SpinWait.SpinUntil(() => page.Source == "https://form.local/index.html", TimeSpan.FromSeconds(10)));
        var folder = page.VirtualHostMappings["form.local"].Folder;
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(WebFormWindow).Assembly.Location)!, "FormWebUI"), folder);
        Assert.True(File.Exists(Path.Combine(folder, "index.html")));
        Assert.True(Posted(page, "tree", "\"Web-form\""));

        Plugin.Ng.ActiveRuntime!.SetFormValue("name", "Grace", FormValueOrigin.Ui);
        Assert.True(Posted(page, "update-fragments", "Grace"));
    }

    [Fact]
    public async Task PageMessagesReachTheRuntimeTheNodesAndTheConsentGate()
    {
        var (host, page) = OpenOnNewShell();
        page.ReceiveFromPage("""{"action":"set-value","data":{"nodeId":"name","value":"Lin"}}""");
        Assert.True(SpinWait.SpinUntil(() => "Lin".Equals(host.ActiveBridge!.GetOutput("name", "Value")), TimeSpan.FromSeconds(10)));

        page.ReceiveFromPage("""{"action":"formAction","data":{"nodeId":"act","actionId":"refresh","args":null}}""");
        Assert.True(Posted(page, "action-result", "done refresh"));
        Assert.Contains("refresh", ActionProbe.Calls);

        var granted = McpChangeGate.Instance.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_clear" });
        page.ReceiveFromPage("""{"action":"consent-apply"}""");
        Assert.Equal(ConsentResult.Granted, await granted.WaitAsync(TimeSpan.FromSeconds(10)));
        var rejected = McpChangeGate.Instance.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_clear" });
        page.ReceiveFromPage("""{"action":"consent-reject"}""");
        Assert.Equal(ConsentResult.Rejected, await rejected.WaitAsync(TimeSpan.FromSeconds(10)));

        var lines = new List<string>();
        void Capture(string level, string message) { lock (lines) lines.Add(message); }
        DiagLog.LineWritten += Capture;
        try { page.ReceiveFromPage("""{"action":"open-url","data":{"url":"file:///etc/passwd"}}"""); }
        finally { DiagLog.LineWritten -= Capture; }
        Assert.Contains(lines, l => l.Contains("open-url refused"));
    }

    [Fact]
    public void PageRendersTheTreeAndPostsSetValueInChromium()
    {
        var (_, page) = OpenOnNewShell();
        Assert.True(Posted(page, "tree", "\"Web-form\""));
        var tree = page.PostedMessages.Last(m => m.Contains("\"action\":\"tree\""));

        var dir = TestEnv.NewDir();
        var formJs = Path.Combine(Plugin.BuildDir, "FormWebUI", "form.js");
        File.WriteAllText(Path.Combine(dir, "wrapper.html"), $$"""
            <!doctype html><html><body>
            <div id="license" hidden></div><div id="consent" hidden></div>
            <div id="solver" hidden></div><div id="batch" hidden></div>
            <div class="form-root"></div><pre id="posted"></pre>
            <script>
              const listeners = [];
              window.chrome = { webview: {
                postMessage: m => document.getElementById('posted').textContent += m + '\n',
                addEventListener: (type, fn) => listeners.push(fn) } };
            </script>
            <script src="file://{{formJs}}"></script>
            <script>
              listeners.forEach(fn => fn({ data: {{JsonSerializer.Serialize(tree)}} }));
              const field = document.querySelector('[data-node-id="name"] input');
              field.value = 'Typed';
              field.dispatchEvent(new Event('change'));
            </script>
            </body></html>
            """);
        var chromium = Process.Start(new ProcessStartInfo("chromium",
            ["--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
             "--disable-component-update", "--disable-sync", "--user-data-dir=" + Path.Combine(dir, "profile"),
             "--allow-file-access-from-files", "--dump-dom", "file://" + Path.Combine(dir, "wrapper.html")])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit(60_000);

        Assert.Contains("data-node-id=\"Web-form\"", dom);
        Assert.Contains("data-node-id=\"name\"", dom);
        Assert.Contains("{\"action\":\"set-value\",\"data\":{\"nodeId\":\"name\",\"value\":\"Typed\"}}", System.Net.WebUtility.HtmlDecode(dom));
    }
}
