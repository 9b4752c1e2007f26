/*
 * Drives the form window end to end. Each test opens the window through the aperture_open tool. It
 * then plays the page's side by handing JSON to the browser core with ReceiveFromPage and reading
 * the host's replies from PostedMessages. Two tests also run the shipped form.js in a headless
 * Chromium process and feed it messages the host posted. The page's edits and button presses come
 * back as JSON, which is replayed into the host. Every test must call Open first, and replies are
 * polled with SpinWait bounded at ten seconds, so a missing message fails an assertion instead of
 * hanging.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.Core;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Xunit;

namespace Aperture.Tests;

/// <summary>
/// Every test uses the one started plug-in and the single window, so each reopens the window; the
/// assembly-level setting in TestEnv keeps them from running at the same time.
/// </summary>
public class WebFormTests
{
    /// <summary>
    /// Form id of the shipped shadow-study shell; tree messages carry it as nodeId, and the
    /// rendered root carries it as data-node-id.
    /// </summary>
    private const string ShadowForm = "f2a3b4c5-0002-0000-0000-000000000001";

    /// <summary>Opens the window as the start, the command and aperture_open do (on the shipped shadow-study shell),
    /// and returns the browser core the page talks to.</summary>
    private static async Task<(ShellHost Host, CoreWebView2 Page)> Open()
    {
        // Closing first drops any window an earlier test left, so the wait below sees the new Host
        // and not a stale one; the fresh RhinoDoc gives each test its own active document.
        WebFormWindow.CloseWindow();
        RhinoDoc.ActiveDoc = new RhinoDoc();
        // The tool call only asks for the window; it appears later, hence the wait for
        // WebFormWindow.Host.
        Assert.False((await PluginStartTests.Call("aperture_open")).IsError);
        Assert.True(SpinWait.SpinUntil(() => WebFormWindow.Host != null, TimeSpan.FromSeconds(10)));
        // The browser control is a private field of WebFormHost read by reflection, so renaming
        // _wv2 breaks every test in this class.
        var wv2 = (WebView2)typeof(WebFormHost).GetField("_wv2", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(WebFormWindow.Host)!;
        // The host answers ready with its form tree, as it would once the real page loaded;
        // without this the waits for a tree message would time out.
        wv2.CoreWebView2!.ReceiveFromPage("""{"action":"ready"}""");
        // The host is looked up by form id rather than taken from the window, so its ActiveBridge
        // is the shadow-study shell's runtime.
        return (ShellRegistrar.FindHostByFormId(ShadowForm)!, wv2.CoreWebView2!);
    }

    /// <summary>
    /// Matches any message posted since the page opened, not just new ones, so a test waiting for a
    /// fresh message must look for text only that message carries.
    /// </summary>
    private static bool Posted(CoreWebView2 page, string action, string text) =>
        SpinWait.SpinUntil(() => page.PostedMessages.Any(m => m.Contains($"\"action\":\"{action}\"") && m.Contains(text)), TimeSpan.FromSeconds(10));

    [Fact]
    public async Task OpeningTheWindowPostsTheFormTreeAndChangesPostUpdates()
    {
        var (host, page) = await Open();
        // The page is served from the virtual host form.local, mapped to the FormWebUI folder
        // beside the assembly that holds WebFormWindow.
        Assert.True(SpinWait.SpinUntil(() => page.Source == "https://form.local/index.html", TimeSpan.FromSeconds(10)));
        var folder = page.VirtualHostMappings["form.local"].Folder;
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(WebFormWindow).Assembly.Location)!, "FormWebUI"), folder);
        Assert.True(File.Exists(Path.Combine(folder, "index.html")));
        Assert.True(Posted(page, "tree", ShadowForm));

        // A parameter set on the runtime side must reach the page as an update-fragments message
        // carrying the new date.
        host.ActiveBridge!.SetNodeParameters("study-dates", [("Value", "2026-03-21")]);
        Assert.True(Posted(page, "update-fragments", "2026-03-21"));
    }

    [Fact]
    public async Task PageMessagesReachTheRuntimeTheNodesAndTheConsentGate()
    {
        var (host, page) = await Open();
        // A set-value from the page is applied to the node, which then reports it as its Value
        // output.
        page.ReceiveFromPage("""{"action":"set-value","data":{"nodeId":"study-dates","value":"2026-09-21"}}""");
        Assert.True(SpinWait.SpinUntil(() => "2026-09-21".Equals(host.ActiveBridge!.GetOutput("study-dates", "Value")), TimeSpan.FromSeconds(10)));

        // The form action must reach a node that handles it; the text checked below is what the
        // host posts when the node does not implement IFormActionHandler.
        page.ReceiveFromPage("""{"action":"formAction","data":{"nodeId":"capture-tags-section","actionId":"preview","args":null}}""");
        Assert.True(Posted(page, "action-result", "\"actionId\":\"preview\""));
        Assert.DoesNotContain(page.PostedMessages, m => m.Contains("does not implement IFormActionHandler"));

        // ProposeAsync completes only once the page answers; proposing one at a time means each
        // answer meets exactly one waiting proposal, Granted for apply and Rejected for reject.
        var granted = McpChangeGate.Instance.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_clear" });
        page.ReceiveFromPage("""{"action":"consent-apply"}""");
        Assert.Equal(ConsentResult.Granted, await granted.WaitAsync(TimeSpan.FromSeconds(10)));
        var rejected = McpChangeGate.Instance.ProposeAsync(new PendingChangeSet { ToolName = "nodegraph_clear" });
        page.ReceiveFromPage("""{"action":"consent-reject"}""");
        Assert.Equal(ConsentResult.Rejected, await rejected.WaitAsync(TimeSpan.FromSeconds(10)));

        // The handler is attached only for the one ReceiveFromPage call, so the refusal must be
        // logged before that call returns.
        var lines = new List<string>();
        void Capture(string level, string message) { lock (lines) lines.Add(message); }
        DiagLog.LineWritten += Capture;
        try { page.ReceiveFromPage("""{"action":"open-url","data":{"url":"file:///etc/passwd"}}"""); }
        finally { DiagLog.LineWritten -= Capture; }
        Assert.Contains(lines, l => l.Contains("open-url refused"));
    }

    /// <summary>The last message of <paramref name="action"/> the host posted to the page.</summary>
    private static string Last(CoreWebView2 page, string action) => page.PostedMessages.Last(m => m.Contains($"\"action\":\"{action}\""));

    /// <summary>The fragment <paramref name="id"/> of a form tree.</summary>
    private static JsonNode? Fragment(JsonNode f, string id) =>
        (string?)f["nodeId"] == id ? f : f["children"]?.AsArray().Select(c => Fragment(c!, id)).FirstOrDefault(c => c != null);

    /// <summary>The JSON value of the fragment <paramref name="id"/> in a posted tree message.</summary>
    private static JsonNode Value(string tree, string id) => JsonNode.Parse((string)Fragment(JsonNode.Parse(tree)!["data"]!, id)!["value"]!)!;

    /// <summary>
    /// Runs the plug-in folder's form.js in headless Chromium with a browser bridge that records what the page posts,
    /// hands it the host's <paramref name="messages"/> as the window does, then runs <paramref name="script"/>, which
    /// may use <c>edit(selector, set)</c> and fill <c>report</c>. Returns the posted messages and the report.
    /// </summary>
    private static (JsonNode[] Posted, JsonNode Report) InChromium(IEnumerable<string> messages, string script)
    {
        // Each run gets its own directory for the wrapper page and the Chromium profile, so runs
        // share no browser state.
        var dir = TestEnv.NewDir();
        var formJs = Path.Combine(Plugin.BuildDir, "FormWebUI", "form.js");
        // The wrapper plays the window's part: window.chrome.webview records what form.js posts
        // and keeps its listeners, the host messages go to those listeners in order, then the test
        // script runs and both results are written into the posted and report elements; with the
        // $$ raw string only double braces interpolate, so single braces stay JavaScript.
        File.WriteAllText(Path.Combine(dir, "wrapper.html"), $$"""
            <!doctype html><html><body>
            <div id="license" hidden></div><div id="consent" hidden></div>
            <div id="solver" hidden></div><div id="batch" hidden></div>
            <div class="form-root"></div><pre id="posted"></pre><pre id="report"></pre>
            <script>
              const listeners = [], posted = [], report = {};
              window.chrome = { webview: { postMessage: m => posted.push(m), addEventListener: (type, fn) => listeners.push(fn) } };
              const edit = (selector, set) => { const e = document.querySelector(selector); set(e); e.dispatchEvent(new Event('change')); };
            </script>
            <script src="file://{{formJs}}"></script>
            <script>
              {{JsonSerializer.Serialize(messages)}}.forEach(m => listeners.forEach(fn => fn({ data: m })));
              {{script}}
              document.getElementById('posted').textContent = '[' + posted.join(',') + ']';
              document.getElementById('report').textContent = JSON.stringify(report);
            </script>
            </body></html>
            """);
        // --dump-dom prints the DOM after the page's scripts have run, which is how the pre
        // elements carry the results out.
        var chromium = Process.Start(new ProcessStartInfo("chromium",
            ["--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
             "--disable-component-update", "--disable-sync", "--user-data-dir=" + Path.Combine(dir, "profile"),
             "--allow-file-access-from-files", "--dump-dom", "file://" + Path.Combine(dir, "wrapper.html")])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to its end before the wait, so a large DOM cannot fill the pipe
        // and stall the process.
        var dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit(60_000);
        // The root fragment with the shadow form id shows form.js rendered the tree before the
        // results are parsed.
        Assert.Contains($"data-node-id=\"{ShadowForm}\"", dom);
        // The dumped HTML escapes characters such as & and < in the JSON text, so each pre
        // element's content is decoded before parsing.
        string Pre(string id) => System.Net.WebUtility.HtmlDecode(Regex.Match(dom, $"<pre id=\"{id}\">(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value);
        return (JsonNode.Parse(Pre("posted"))!.AsArray().Select(m => m!).ToArray(), JsonNode.Parse(Pre("report"))!);
    }

    /// <summary>
    /// Takes the last set-value for the node, so a control edited twice yields its final value;
    /// null when the page posted none for it.
    /// </summary>
    private static JsonNode? SetValue(JsonNode[] posted, string nodeId) =>
        posted.LastOrDefault(m => (string?)m["action"] == "set-value" && (string?)m["data"]!["nodeId"] == nodeId)?["data"]!["value"];

    [Fact]
    public async Task PageEditsInChromiumPostValuesTheNodesTakeBack()
    {
        var (host, page) = await Open();
        // Seeded times, as a location leaves them, are in the tree the page gets.
        page.ReceiveFromPage("""{"action":"set-value","data":{"nodeId":"study-times","value":{"times":["12:00","13:00"]}}}""");
        // The seeded times show first in the update pushed after the edit, then in the full tree
        // sent on a fresh ready; that last tree is what Chromium renders.
        Assert.True(Posted(page, "update-fragments", "\"times\":[\"12:00\",\"13:00\"]"));
        page.ReceiveFromPage("""{"action":"ready"}""");
        Assert.True(Posted(page, "tree", "\"times\":[\"12:00\",\"13:00\"]"));
        var tree = Last(page, "tree");

        // Each edit dispatches change as a user edit would; Show frame and Watch viewport are
        // pressed twice so each toggles on and then off.
        var (posted, report) = InChromium([tree], """
            edit('[data-node-id="form-jurisdiction"] select', e => e.value = 'toronto');
            edit('[data-node-id="layer-section"] input[name="receivesShadow"]', e => e.checked = !e.checked);
            edit('[data-node-id="study-times"] input[type="number"]', e => e.value = 10);
            edit('[data-node-id="skip-after-sunset"] input', e => e.checked = !e.checked);
            edit('[data-node-id="layer-section"] input[name="occludes"]', e => e.value = 'true');
            report.skip = document.querySelector('[data-node-id="skip-after-sunset"] input').checked;
            const press = label => [...document.querySelectorAll('[data-node-id="capture-tags-section"] > button')].find(b => b.textContent === label).click();
            ['Preview', 'Show frame', 'Show frame', 'Watch viewport', 'Watch viewport'].forEach(press);
            """);

        Assert.Equal("toronto", (string?)SetValue(posted, "form-jurisdiction"));
        Assert.Equal((bool)report["skip"]!, (bool?)SetValue(posted, "skip-after-sunset"));
        var times = SetValue(posted, "study-times")!;
        // Editing the number input posts a startHour and no times list, which is why the node's
        // Times output is the empty string further down.
        Assert.Equal(10, (double)times["startHour"]!);
        Assert.Null(times["times"]);
        // The layer section's records, whole, with the flag changed and the null occludes typed as true.
        var records = Value(tree, "layer-section");
        records[0]!["receivesShadow"] = !(bool)records[0]!["receivesShadow"]!;
        Assert.Null(records[0]!["occludes"]);
        records[0]!["occludes"] = true;
        // The page posts the layer records as a JSON string, parsed here before the deep
        // comparison.
        Assert.True(JsonNode.DeepEquals(records, JsonNode.Parse((string)SetValue(posted, "layer-section")!)));
        // Preview posts the edited layout; Show frame and Watch viewport switch on, then off.
        var actions = posted.Where(m => (string?)m["action"] == "formAction").Select(m => m["data"]!).ToArray();
        Assert.Equal(["preview", "frame-overlay", "frame-overlay", "viewport-watch", "viewport-watch"], actions.Select(a => (string?)a["actionId"]));
        Assert.NotNull(actions[0]["args"]!["layout"]);
        // Each toggle posts on as a number: frame-overlay gives 1 then 0, and viewport-watch gives
        // 1 then 0.
        Assert.Equal([1, 0, 1, 0], actions.Skip(1).Select(a => (int)a["args"]!["on"]!));

        // The host takes each posted message back as the window delivers it: the frame overlay goes on, then off,
        // and while the viewport is watched a change of the view pushes a live value.
        var conduit = Plugin.ShadowType("SsExportFrameConduit").GetField("Instance")!.GetValue(null)!;
        bool FrameShown() => ((ITuple)conduit.GetType().GetMethod("Snapshot")!.Invoke(conduit, null)!)[0] != null;
        int LiveValues() => page.PostedMessages.Count(x => x.Contains("\"action\":\"live-value\""));
        var overlay = new List<bool>();
        foreach (var m in posted)
        {
            // This runs just before the watch-off message is delivered, while the viewport is
            // still watched, so resizing it and draining Rhino's UI queue must post at least one
            // more live-value.
            if ((string?)m["data"]?["actionId"] == "viewport-watch" && (int)m["data"]!["args"]!["on"]! == 0)
            {
                var pushed = LiveValues();
                RhinoDoc.ActiveDoc!.Views.ActiveView.ActiveViewport.Size = new System.Drawing.Size(900, 600);
                RhinoApp.ProcessUiQueue();
                Assert.True(SpinWait.SpinUntil(() => LiveValues() > pushed, TimeSpan.FromSeconds(10)));
            }
            // Messages go back in the order Chromium posted them, and the frame state is read
            // right after each frame-overlay message, giving on then off.
            page.ReceiveFromPage(m.ToJsonString());
            if ((string?)m["data"]?["actionId"] == "frame-overlay") overlay.Add(FrameShown());
        }
        Assert.Equal([true, false], overlay);
        var rt = host.ActiveBridge!;
        // Outputs are polled until all three match, because the replayed messages may take effect
        // after ReceiveFromPage returns.
        Assert.True(SpinWait.SpinUntil(() => "toronto".Equals(rt.GetOutput("form-jurisdiction", "Value"))
            && 10.0.Equals(rt.GetOutput("study-times", "StartHour")) && "".Equals(rt.GetOutput("study-times", "Times")), TimeSpan.FromSeconds(10)));
        Assert.True(SpinWait.SpinUntil(() => JsonNode.DeepEquals(records, JsonNode.Parse(rt.GetOutput("layer-section", "Records") as string ?? "null")), TimeSpan.FromSeconds(10)));
        // The Preview replayed from Chromium must produce an action-result holding a PNG data URL.
        Assert.True(Posted(page, "action-result", "data:image/png;base64,"));
    }

    [Fact]
    public async Task PageShowsLiveValuesActionImagesAndWaitingProposalsInChromium()
    {
        var (_, page) = await Open();
        // Signed out, then Check again pressed: the host's two wordings of the one sentence.
        LicenseManager.SignOut();
        page.ReceiveFromPage("""{"action":"license-recheck"}""");
        Assert.True(Posted(page, "license", "\"recheckMessage\":\"Sign in to activate your license.\""));
        var license = Last(page, "license");
        Assert.True(Posted(page, "tree", ShadowForm));
        var tree = Last(page, "tree");
        // The capture-tags value from the tree, with its summary changed, is pushed through
        // FormLiveValueHub; Chromium later shows it in the summary input.
        var tags = Value(tree, "capture-tags-section");
        tags["summary"] = "live summary";
        FormLiveValueHub.Post("capture-tags-section", tags.ToJsonString());
        Assert.True(Posted(page, "live-value", "live summary"));
        page.ReceiveFromPage("""{"action":"formAction","data":{"nodeId":"capture-tags-section","actionId":"preview","args":null}}""");
        Assert.True(Posted(page, "action-result", "data:image/png;base64,"));
        // A proposal shown and one waiting behind it.
        var proposals = new[] { "nodegraph_clear", "nodegraph_add" }.Select(t => McpChangeGate.Instance.ProposeAsync(new PendingChangeSet { ToolName = t })).ToArray();
        // The first proposal is shown and the second waits behind it, so the consent message
        // reports queueDepth 1; the await below needs that single Reject to leave neither proposal
        // pending.
        Assert.True(Posted(page, "consent", "\"queueDepth\":1"));
        McpChangeGate.Instance.Reject();
        await Task.WhenAll(proposals);

        // Replayed in order: tree, license state, the latest live value, the latest action result,
        // and every consent message except those with active false, so the consent panel ends on
        // the shown proposal.
        var (_, report) = InChromium([tree, license, page.PostedMessages.Last(m => m.Contains("live summary")), Last(page, "action-result"),
            ..page.PostedMessages.Where(m => m.Contains("\"action\":\"consent\"") && !m.Contains("\"active\":false"))], """
            report.summary = document.querySelector('[data-node-id="capture-tags-section"] input[name="summary"]').value;
            report.image = document.querySelector('[data-node-id="capture-tags-section"] > .note img').src.slice(0, 22);
            report.consent = document.getElementById('consent').textContent;
            report.license = [...document.querySelectorAll('#license p')].map(p => p.textContent);
            """);
        Assert.Equal("live summary", (string?)report["summary"]);
        Assert.Equal("data:image/png;base64,", (string?)report["image"]);
        // The status and the recheck message differ only by a full stop: the sentence shows once.
        Assert.Equal(["Sign in to activate your license"], report["license"]!.AsArray().Select(p => (string?)p));
        // textContent joins the panel's text with no separators, so the waiting count runs
        // straight into the Apply and Reject labels.
        Assert.Equal("nodegraph_clear asks to change the graph: 1 more waitingApplyReject", (string?)report["consent"]);
    }
}
