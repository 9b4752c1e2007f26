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
    private const string ShadowForm = "f2a3b4c5-0002-0000-0000-000000000001";

    /// <summary>Opens the window as the start, the command and aperture_open do (on the shipped shadow-study shell),
    /// and returns the browser core the page talks to.</summary>
    private static async Task<(ShellHost Host, CoreWebView2 Page)> Open()
    {
        WebFormWindow.CloseWindow();
        RhinoDoc.ActiveDoc = new RhinoDoc();
        Assert.False((await PluginStartTests.Call("aperture_open")).IsError);
        Assert.True(SpinWait.SpinUntil(() => WebFormWindow.Host != null, TimeSpan.FromSeconds(10)));
        var wv2 = (WebView2)typeof(WebFormHost).GetField("_wv2", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(WebFormWindow.Host)!;
        wv2.CoreWebView2!.ReceiveFromPage("""{"action":"ready"}""");
        return (ShellRegistrar.FindHostByFormId(ShadowForm)!, wv2.CoreWebView2!);
    }

    private static bool Posted(CoreWebView2 page, string action, string text) =>
        SpinWait.SpinUntil(() => page.PostedMessages.Any(m => m.Contains($"\"action\":\"{action}\"") && m.Contains(text)), TimeSpan.FromSeconds(10));

    [Fact]
    public async Task OpeningTheWindowPostsTheFormTreeAndChangesPostUpdates()
    {
        var (host, page) = await Open();
        Assert.True(SpinWait.SpinUntil(() => page.Source == "https://form.local/index.html", TimeSpan.FromSeconds(10)));
        var folder = page.VirtualHostMappings["form.local"].Folder;
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(WebFormWindow).Assembly.Location)!, "FormWebUI"), folder);
        Assert.True(File.Exists(Path.Combine(folder, "index.html")));
        Assert.True(Posted(page, "tree", ShadowForm));

        host.ActiveBridge!.SetNodeParameters("study-dates", [("Value", "2026-03-21")]);
        Assert.True(Posted(page, "update-fragments", "2026-03-21"));
    }

    [Fact]
    public async Task PageMessagesReachTheRuntimeTheNodesAndTheConsentGate()
    {
        var (host, page) = await Open();
        page.ReceiveFromPage("""{"action":"set-value","data":{"nodeId":"study-dates","value":"2026-09-21"}}""");
        Assert.True(SpinWait.SpinUntil(() => "2026-09-21".Equals(host.ActiveBridge!.GetOutput("study-dates", "Value")), TimeSpan.FromSeconds(10)));

        page.ReceiveFromPage("""{"action":"formAction","data":{"nodeId":"capture-tags-section","actionId":"preview","args":null}}""");
        Assert.True(Posted(page, "action-result", "\"actionId\":\"preview\""));
        Assert.DoesNotContain(page.PostedMessages, m => m.Contains("does not implement IFormActionHandler"));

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
    public async Task PageRendersTheTreeAndPostsSetValueInChromium()
    {
        var (_, page) = await Open();
        Assert.True(Posted(page, "tree", ShadowForm));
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
              const field = document.querySelector('[data-node-id="skip-after-sunset"] input');
              field.checked = !field.checked;
              field.dispatchEvent(new Event('change'));
              document.body.dataset.ticked = field.checked;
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

        Assert.Contains($"data-node-id=\"{ShadowForm}\"", dom);
        Assert.Contains("data-node-id=\"study-times\"", dom);
        var ticked = dom.Contains("data-ticked=\"true\"") ? "true" : "false";
        Assert.Contains("{\"action\":\"set-value\",\"data\":{\"nodeId\":\"skip-after-sunset\",\"value\":" + ticked + "}}", System.Net.WebUtility.HtmlDecode(dom));
    }
}
