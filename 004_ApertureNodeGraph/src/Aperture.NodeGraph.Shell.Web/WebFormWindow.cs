using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Conduit;

namespace Aperture.NodeGraph.Shell.Web;

public sealed class WebFormWindow : Form
{
    private static WebFormWindow? _instance;

    private WebView2 _wv2 = null!;
    private WebFormHost? _host;
    private NodeGraphPlugin _plugin = null!;
    private bool _forceClose;
    private volatile bool _initRunning;

    public static bool IsOpen => _instance != null;
    public static WebFormHost? Host => _instance?._host;

    private static FormBridge? GetCurrentBridge() =>
        ActiveBridgeProvider.Current;

    private readonly System.Collections.Generic.Dictionary<string, string> _moduleHosts =
        new(StringComparer.OrdinalIgnoreCase);

    private const int DefaultWidth = 420;
    private const int DefaultHeight = 720;

    private WebFormWindow(NodeGraphPlugin plugin)
    {
        _plugin = plugin;
        Text = "Aperture Shadow";
        MinimumSize = new System.Drawing.Size(280, 360);

        RestoreGeometry(plugin);

        ResizeEnd += (_, _) => SaveGeometry();
        Move += (_, _) => SaveGeometry();
        FormClosing += OnFormClosing;
        Activated += OnWindowActivated;
    }

    private static void OnWindowActivated(object? sender, EventArgs e)
    {
        try
        {
            if (Host == null) return;
            var tok = LicenseManager.CurrentToken;
            if (tok?.CanExecute != true || LicenseManager.Status == "seat-cap-reached")
                LicenseManager.RecheckInBackground(false);
        }
        catch { }
    }

    public static void Open(NodeGraphPlugin plugin)
    {
        RhinoApp.InvokeOnUiThread(() => OpenOnUiThread(plugin));
    }

    private static void OpenOnUiThread(NodeGraphPlugin plugin)
    {
        if (_instance != null && _instance._host == null && !_instance._initRunning)
        {
            DiagLog.Warn("[WebForm] Open: existing window has no attached WebView (zombie) — rebuilding.");
            var zombie = _instance;
            _instance = null;
            try
            {
                zombie._forceClose = true;
                zombie.Close();
            }
            catch (Exception closeEx)
            {
                DiagLog.Warn($"[WebForm] zombie close failed ({closeEx.GetType().Name}: {closeEx.Message}) — disposing directly.");
                try { zombie.Dispose(); } catch { }
            }
        }

        if (_instance == null)
        {
            _instance = new WebFormWindow(plugin);
            _instance.CreateWebView(plugin);

            var ownerHwnd = RhinoApp.MainWindowHandle();
            var owner = new RhinoFormWindowWrapper(ownerHwnd);
            _instance.Show(owner);
        }
        else
        {
            if (!_instance.Visible) _instance.Show();
            _instance.BringToFront();
            _instance.Activate();
        }
    }

    public static void CloseWindow()
    {
        if (_instance == null) return;
        _instance._forceClose = true;
        _instance.Close();
    }

    private void CreateWebView(NodeGraphPlugin plugin)
    {
        try
        {
            _wv2 = new SafeFormWebView2();

            _wv2.Dock = DockStyle.Fill;
            _wv2.HandleCreated += async (_, _) =>
            {
                DiagLog.Info("[WebForm] WebView2 handle created");
                await InitCoreAsync(plugin);
            };

            Controls.Add(_wv2);

            // A Form whose handle already exists may host a WebView2 child control
            // that has none yet; without a handle HandleCreated never fires and
            // InitCoreAsync never runs. Create the native window explicitly when
            // still needed so the HandleCreated hook runs.
            if (!_wv2.IsHandleCreated && IsHandleCreated)
                _wv2.CreateControl();
        }
        catch (Exception ex)
        {
            DiagLog.Error("[WebFormWindow] CreateWebView failed", ex);
        }
    }

    private static string GeometryFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aperture", "form-window.json");

    private void RestoreGeometry(NodeGraphPlugin _)
    {
        Width = DefaultWidth;
        Height = DefaultHeight;

        try
        {
            var path = GeometryFilePath;
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                var d = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines)
                {
                    var parts = line.Split('=');
                    if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out var v))
                        d[parts[0].Trim()] = v;
                }

                if (d.TryGetValue("W", out var w)) Width = Math.Max(MinimumSize.Width, w);
                if (d.TryGetValue("H", out var h)) Height = Math.Max(MinimumSize.Height, h);

                if (d.TryGetValue("X", out var x) && d.TryGetValue("Y", out var y))
                {
                    var proposed = new System.Drawing.Rectangle(x, y, Width, Height);
                    var onScreen = Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(proposed));
                    if (onScreen)
                    {
                        StartPosition = FormStartPosition.Manual;
                        Location = new System.Drawing.Point(x, y);
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[WebFormWindow] Could not restore geometry: " + ex.Message);
        }

        StartPosition = FormStartPosition.CenterScreen;
    }

    private void SaveGeometry()
    {
        var path = GeometryFilePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var lines = new[]
            {
                $"W={Width}",
                $"H={Height}",
                $"X={Location.X}",
                $"Y={Location.Y}"
            };
            File.WriteAllLines(path, lines);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[WebFormWindow] Could not save geometry: " + ex.Message);
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        SaveGeometry();

        if (!_forceClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        ClearModuleAssetMappings();
        _host?.Detach();
        PulseBroker.Instance.SetHost(null);
        McpPulseRelay.CreateScope = null;
        _host = null;
        _wv2 = null!;
        _instance = null;
        if (_plugin != null)
        {
            _plugin.GraphReplaced -= OnGraphReplaced;
            _plugin.SnapshotForm = null;
            _plugin.EvalForm = null;
        }
        ActiveBridgeProvider.Changed -= OnBridgeChanged;
        ShellRegistrar.ActiveShellChanged -= OnActiveShellChanged;
    }

    private async Task InitCoreAsync(NodeGraphPlugin plugin)
    {
        _initRunning = true;
        try
        {
            // No runtime == no UI. Get that news to the user immediately and
            // explicitly rather than letting CoreWebView2Environment.CreateAsync
            // fail somewhere downstream with a generic HRESULT.
            if (TryGetWebView2Version() == null)
            {
                DiagLog.Error("[WebFormWindow] WebView2 Evergreen runtime not found — form UI cannot render.", null);
                ShowInitFailurePanel(
                    "The Microsoft WebView2 runtime is not installed.",
                    "Aperture's form panel renders in WebView2. Rhino 8 normally installs it; on this machine it is missing or blocked. Install the Evergreen runtime (or ask your IT administrator), then reopen this panel.",
                    offerDownload: true);
                return;
            }

            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Aperture", "WebView2FormData");
            Directory.CreateDirectory(userDataFolder);

            DiagLog.Info("[WebFormWindow] WebView2 SDK in process: " + WebView2Compat.DescribeLoadedSdk());

            // Other components in the host process may already have loaded an older
            // Microsoft.Web.WebView2.Core.dll; WebView2Compat.EnsureCoreAsync takes care
            // of binding to a usable one before the core is created.
            await WebView2Compat.EnsureCoreAsync(_wv2, userDataFolder);

            var settings = _wv2.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreDevToolsEnabled = false;

            _wv2.CoreWebView2.NavigationStarting += (_, navArgs) =>
            {
                var uri = new Uri(navArgs.Uri);
                if (uri.Host != "form.local" && uri.Scheme != "about")
                    navArgs.Cancel = true;
            };

            _wv2.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                _host?.Refresh();
                ActivateModuleRealms();
            };

            var formUiPath = Path.Combine(
                Path.GetDirectoryName(typeof(WebFormWindow).Assembly.Location)!,
                "FormWebUI");

            _wv2.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "form.local",
                formUiPath,
                CoreWebView2HostResourceAccessKind.DenyCors);

            SyncModuleAssetMappings();

            _host = new WebFormHost(_wv2);

            PulseBroker.Instance.SetHost(_host);
            PulseBroker.Instance.HookMcpGate();
            McpPulseRelay.CreateScope = (nodeIds, toolName) =>
            {
                var kind = toolName.Contains("remove", StringComparison.OrdinalIgnoreCase)
                    ? PulseKind.Removing : PulseKind.Writing;
                return PulseBroker.Instance.Scope(nodeIds, kind, toolName);
            };

            plugin.IsFormNodeEnabled = flatId =>
            {
                var frag = FindFragment(_host?.LastTree, flatId);
                if (frag == null) return true;
                return !(frag.Meta.TryGetValue("enabled", out var ev) && ev is false);
            };

            plugin.SnapshotForm = (path, nodeId, pad) => CaptureToPngAsync(path, nodeId, pad);
            plugin.EvalForm = script => EvalFormJsAsync(script);

            var runtime = plugin.ActiveRuntime;
            var bridge = GetCurrentBridge();
            if (runtime != null && bridge != null)
                _host.Attach(runtime, bridge);

            ActiveBridgeProvider.Changed += OnBridgeChanged;
            ShellRegistrar.ActiveShellChanged += OnActiveShellChanged;
            plugin.GraphReplaced += OnGraphReplaced;

            _wv2.CoreWebView2.Navigate("https://form.local/index.html");
            DiagLog.Info("[WebForm] WebView2 initialised");
        }
        catch (Exception ex)
        {
            DiagLog.Error("[WebFormWindow] InitCoreAsync failed", ex);
            // WebView2 creation can fail for environment reasons — corporate IT
            // blocking the Evergreen runtime, a stale install, machine policy.
            // Surface it on the panel itself.
            ShowInitFailurePanel(
                "The form panel failed to start.",
                $"{ex.GetType().Name}: {ex.Message}\n\nDetails are in the Aperture log " +
                "(%LocalAppData%\\Aperture). Close and reopen the panel to retry.",
                offerDownload: false);
        }
        finally
        {
            _initRunning = false;
        }
    }


    private void SyncModuleAssetMappings()
    {
        if (_wv2?.CoreWebView2 == null) return;
        if (_wv2.InvokeRequired) { _wv2.BeginInvoke(new Action(SyncModuleAssetMappings)); return; }

        bool dirty = false;

        var roots = ActiveModuleAssetRoots();
        if (roots.Count > 0 || _moduleHosts.Count > 0)
            DiagLog.Info($"[WebForm] Module assets: {roots.Count} root(s), {_moduleHosts.Count} mapped — [{string.Join(", ", roots)}]");

        var want = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in roots)
        {
            var host = Aperture.NodeGraph.Core.Subnetwork.ModuleAssetResolver.VirtualHostForVersionDir(dir);
            if (host == null) continue;
            var assets = Aperture.NodeGraph.Core.Subnetwork.ModuleAssetResolver.AssetsDirFor(dir);
            if (!Directory.Exists(assets)) continue;
            want[host] = assets;
        }

        foreach (var stale in _moduleHosts.Keys.Where(h => !want.ContainsKey(h)).ToList())
        {
            try
            {
                _wv2.CoreWebView2.ClearVirtualHostNameToFolderMapping(stale);
                DiagLog.Info("[WebForm] Module assets withdrawn: " + stale);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("[WebForm] Could not withdraw " + stale + ": " + ex.Message);
            }
            _moduleHosts.Remove(stale);
            dirty = true;
        }

        foreach (var (host, assetsDir) in want)
        {
            if (_moduleHosts.TryGetValue(host, out var existing) &&
                string.Equals(existing, assetsDir, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                _wv2.CoreWebView2.SetVirtualHostNameToFolderMapping(host, assetsDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                _moduleHosts[host] = assetsDir;
                dirty = true;
                DiagLog.Info("[WebForm] Module assets mapped: " + host + " -> " + assetsDir);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("[WebForm] Could not map " + host + ": " + ex.Message);
            }
        }

        if (!dirty) return;
        DiagLog.Info($"[WebForm] Module asset mappings changed ({_moduleHosts.Count} host(s)) — reloading panel");
        try { _wv2.CoreWebView2.Reload(); }
        catch (Exception ex) { DiagLog.Warn("[WebForm] Reload after mapping change failed: " + ex.Message); }
    }

    private void ActivateModuleRealms()
    {
        if (_wv2?.CoreWebView2 == null) return;
        if (_wv2.InvokeRequired) { _wv2.BeginInvoke(new Action(ActivateModuleRealms)); return; }

        var entries = new System.Collections.Generic.List<string>();
        foreach (var dir in ActiveModuleAssetRoots())
        {
            if (!Aperture.NodeGraph.Core.Subnetwork.ModuleAssetResolver.HasAssets(dir)) continue;
            if (!Aperture.NodeGraph.Core.Subnetwork.ModuleAssetResolver.DescribeVersionDir(dir, out var packageId, out _))
                continue;
            var baseUrl = Aperture.NodeGraph.Core.Subnetwork.ModuleAssetResolver.UrlBaseFor(dir);
            if (baseUrl == null) continue;
            entries.Add("{\"id\":" + System.Text.Json.JsonSerializer.Serialize(packageId) +
                        ",\"baseUrl\":" + System.Text.Json.JsonSerializer.Serialize(baseUrl) + "}");
        }

        string script = "window.ApertureModules && window.ApertureModules.activate([" + string.Join(",", entries) + "])";
        try
        {
#pragma warning disable CS4014
            _wv2.CoreWebView2.ExecuteScriptAsync(script);
#pragma warning restore CS4014
        }
        catch (Exception ex) { DiagLog.Warn("[WebForm] Module activation failed: " + ex.Message); }
        if (entries.Count > 0)
            DiagLog.Info($"[WebForm] Module realms requested: {entries.Count}");
    }

    private void ClearModuleAssetMappings()
    {
        if (_moduleHosts.Count == 0) return;
        foreach (var host in _moduleHosts.Keys.ToList())
        {
            try { _wv2?.CoreWebView2?.ClearVirtualHostNameToFolderMapping(host); } catch { }
        }
        _moduleHosts.Clear();
    }

    private static System.Collections.Generic.IReadOnlyList<string> ActiveModuleAssetRoots()
    {
        try
        {
            return ShellRegistrar.AllHosts.Values.FirstOrDefault(h => h.IsSyncedToCanvas)
                ?.ResolvedModulePaths ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            DiagLog.Warn("[WebForm] Could not read active module roots: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    private void OnBridgeChanged(FormBridge? bridge)
    {
        var runtime = _plugin?.ActiveRuntime;
        if (runtime != null && bridge != null && _host != null)
            _host.Attach(runtime, bridge);
        SyncModuleAssetMappings();
    }

    private void OnActiveShellChanged()
    {
        SyncModuleAssetMappings();
    }

    private void OnGraphReplaced()
    {
        var runtime = _plugin?.ActiveRuntime;
        var bridge = GetCurrentBridge();
        if (runtime != null && bridge != null && _host != null)
            _host.Attach(runtime, bridge);
        SyncModuleAssetMappings();
    }

    /// <summary>Finds a fragment in the tree by its flat id.</summary>
    private static FormFragment? FindFragment(FormFragment? node, string flatId)
    {
        if (node == null) return null;
        if (node.NodeId == flatId) return node;
        foreach (var child in node.Children)
        {
            var found = FindFragment(child, flatId);
            if (found != null) return found;
        }
        return null;
    }

    private Task<string?> EvalFormJsAsync(string script)
    {
        var wv = _wv2;
        if (wv == null || wv.IsDisposed)
            return Task.FromResult<string?>(null);

        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action work = async () =>
        {
            try
            {
                var core = wv.IsDisposed ? null : wv.CoreWebView2;
                if (core == null) { tcs.TrySetResult(null); return; }
                tcs.TrySetResult(await core.ExecuteScriptAsync(script));
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        };
        try
        {
            if (wv.InvokeRequired)
                wv.BeginInvoke(work);
            else
                work();
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }

        return tcs.Task;
    }

    private Task<string?> CaptureToPngAsync(string? path, string? nodeId, int pad)
    {
        var wv = _wv2;
        if (wv == null)
            return Task.FromResult<string?>(null);

        if (string.IsNullOrWhiteSpace(path))
        {
            path = Path.Combine(Path.GetTempPath(),
                $"aperture-form-{System.DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        }

        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action captureOnUi = async () =>
        {
            try
            {
                var core = wv.CoreWebView2;

                if (core == null)
                {
                    tcs.TrySetResult(null);
                    return;
                }

                // Full form height, not just the visible viewport. Lay out the
                // normally-scrolling elements fully expanded, then size the
                // capture from the CDP layout metrics.
                const string expandStyle =
                    "(() => {" +
                    "  document.getElementById('aperture-snapshot-style')?.remove();" +
                    "  const s = document.createElement('style');" +
                    "  s.id = 'aperture-snapshot-style';" +
                    "  s.textContent = 'html,body,.form-root{height:auto!important;max-height:none!important;overflow:visible!important;}';" +
                    "  document.head.appendChild(s);" +
                    "  void document.body.offsetHeight;" +
                    "  return document.documentElement.scrollHeight;" +
                    "})()";
                await core.ExecuteScriptAsync(expandStyle).ConfigureAwait(true);

                var (width, height) = ParseContentSize(
                    await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}").ConfigureAwait(true));

                DiagLog.Info($"[WebForm] snapshot content size {width}x{height}");
                if (width <= 0 || height <= 0)
                {
                    DiagLog.Warn($"[WebForm] snapshot: layout metrics returned {width}x{height}");
                    await core.ExecuteScriptAsync("document.getElementById('aperture-snapshot-style')?.remove();").ConfigureAwait(true);
                    tcs.TrySetResult(null);
                    return;
                }
                int cw = (int)Math.Min(width, 8000);
                int ch = (int)Math.Min(height, 12000);

                double cx = 0, cy = 0;
                if (!string.IsNullOrEmpty(nodeId))
                {
                    // Escape the node id for embedding in the JS expression.
                    string idEsc = System.Text.Json.JsonEncodedText.Encode(nodeId).ToString();
                    // Body-local ids are path-prefixed and segment ids get a
                    // parent-colon wrapper, so match by full label, path suffix,
                    // or any escaped substring. Nested matches belong to the
                    // same fragment — prefer the shallowest (outermost) element.
                    string findJs =
                        "(function(){var id=\"" + idEsc + "\";var all=Array.from(document.querySelectorAll('[data-node-id]'));" +
                        "var el=null;for(var i=0;i<all.length;i++){var v=all[i].getAttribute('data-node-id');" +
                        "if(v===id||v.endsWith('/'+id)||v.endsWith(id)){el=all[i];break;}}" +
                        "if(!el){for(var j=0;j<all.length;j++){if(all[j].getAttribute('data-node-id').indexOf(id)>=0){el=all[j];break;}}}" +
                        "if(!el)return null;" +
                        "while(el.parentElement&&el.parentElement.getAttribute&&el.parentElement.getAttribute('data-node-id')===el.getAttribute('data-node-id'))el=el.parentElement;" +
                        "var r=el.getBoundingClientRect();" +
                        "return JSON.stringify({x:r.left+window.scrollX,y:r.top+window.scrollY,w:r.width,h:r.height});})()";
                    string rectRaw = await core.ExecuteScriptAsync(findJs).ConfigureAwait(true);
                    if (TryParseFragmentBox(rectRaw, out double fx, out double fy, out double fw, out double fh))
                    {
                        int fPad = Math.Max(0, pad);
                        cx = Math.Max(0, fx - fPad);
                        cy = Math.Max(0, fy - fPad);
                        double innerW = fw + (fx - cx) + fPad;
                        double innerH = fh + (fy - cy) + fPad;
                        cw = (int)Math.Min(Math.Ceiling(innerW), 8000);
                        ch = (int)Math.Min(Math.Ceiling(innerH), 12000);
                        DiagLog.Info($"[WebForm] snapshot fragment '{nodeId}' clip {cx},{cy} {cw}x{ch} (pad {fPad})");
                    }
                    else
                    {
                        // Diagnostic: log what nodeIds actually exist in the
                        // document so we can tell why the match failed
                        // (different flat-id scheme, body-local prefix, etc.).
                        string diagJs =
                            $"(() => {{const all = [...document.querySelectorAll('[data-node-id]')];" +
                            $"return JSON.stringify({{total: all.length, matching: all.map(e => e.dataset.nodeId).filter(s => s.includes(\"{idEsc}\"))}})}})()";
                        string diag = await core.ExecuteScriptAsync(diagJs).ConfigureAwait(true);
                        DiagLog.Warn($"[WebForm] snapshot: nodeId '{nodeId}' not found, dom dump: {diag}, capturing full form");
                    }
                }

                var captureOptions =
                    "{\"format\":\"png\",\"captureBeyondViewport\":true,\"fromSurface\":true," +
                    "\"clip\":{\"x\":" + cx.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ",\"y\":" + cy.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ",\"width\":" + cw + ",\"height\":" + ch + ",\"scale\":1}}";
                string shotJson = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", captureOptions).ConfigureAwait(true);

                // Restore the normal scrolling layout before anything returns.
                await core.ExecuteScriptAsync("document.getElementById('aperture-snapshot-style')?.remove();").ConfigureAwait(true);

                var data = ParseDataField(shotJson);
                if (string.IsNullOrEmpty(data))
                {
                    DiagLog.Warn("[WebForm] snapshot: captureScreenshot returned no data");
                    tcs.TrySetResult(null);
                    return;
                }

                File.WriteAllBytes(path!, Convert.FromBase64String(data));
                tcs.TrySetResult(path);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("[WebForm] snapshot failed: " + ex.Message);
                try { await wv.CoreWebView2.ExecuteScriptAsync("document.getElementById('aperture-snapshot-style')?.remove();").ConfigureAwait(true); }
                catch { }
                tcs.TrySetResult(null);
            }
        };

        if (InvokeRequired)
            BeginInvoke(captureOnUi);
        else
            captureOnUi();

        return tcs.Task;
    }

    private static (double width, double height) ParseContentSize(string? json)
    {
        if (string.IsNullOrEmpty(json)) return (0, 0);
        try
        {
            using var doc = JsonDocument.Parse(json!);
            var root = doc.RootElement;
            // Prefer cssContentSize (CSS px; captureScreenshot clip is in CSS
            // px). Fall back to the physical contentSize if unavailable.
            if (root.TryGetProperty("cssContentSize", out var css) &&
                css.TryGetProperty("width", out var cw) &&
                css.TryGetProperty("height", out var ch))
                return (cw.GetDouble(), ch.GetDouble());
            if (root.TryGetProperty("contentSize", out var cs) &&
                cs.TryGetProperty("width", out var pw) &&
                cs.TryGetProperty("height", out var ph))
                return (pw.GetDouble(), ph.GetDouble());
        }
        catch { }
        return (0, 0);
    }

    private static bool TryParseFragmentBox(string? scriptResult, out double x, out double y, out double w, out double h)
    {
        x = y = w = h = 0;
        if (string.IsNullOrEmpty(scriptResult) || scriptResult == "null") return false;
        try
        {
            // ExecuteScriptAsync returns the JSON-encoded result; our expression returns
            // itself JSON-stringified, so the result is a quoted string we must unwrap.
            string payload;
            using (var outer = JsonDocument.Parse(scriptResult!))
            {
                if (outer.RootElement.ValueKind != JsonValueKind.String) return false;
                payload = outer.RootElement.GetString() ?? "";
            }
            if (string.IsNullOrEmpty(payload)) return false;
            using var doc = JsonDocument.Parse(payload);
            x = doc.RootElement.GetProperty("x").GetDouble();
            y = doc.RootElement.GetProperty("y").GetDouble();
            w = doc.RootElement.GetProperty("w").GetDouble();
            h = doc.RootElement.GetProperty("h").GetDouble();
            return w > 0 && h > 0;
        }
        catch { return false; }
    }

    private static string ParseDataField(string? json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json!);
            if (doc.RootElement.TryGetProperty("data", out var d))
                return d.GetString() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Whether an Evergreen WebView2 Runtime is registered for this machine/user,
    /// without triggering a download. Null means no runtime — in which case
    /// the WebView2 core cannot be created and the panel would just sit blank.
    /// </summary>
    private static string? TryGetWebView2Version()
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception ex)
        {
            DiagLog.Warn("[WebForm] WebView2 runtime probe failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    private bool _failurePanelDeferred;

    /// <summary>
    /// Shows a human-readable reason (and a way out, where there is one) in place
    /// of the WebView2 control.
    /// </summary>
    private void ShowInitFailurePanel(string headline, string detail, bool offerDownload)
    {
        if (IsHandleCreated && !_failurePanelDeferred)
        {
            _failurePanelDeferred = true;
            BeginInvoke(() => ShowInitFailurePanel(headline, detail, offerDownload));
            return;
        }

        try
        {
            if (_wv2 != null)
            {
                Controls.Remove(_wv2);
                _wv2.Dispose();
                _wv2 = null!;
            }

            var panel = new Panel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(24) };
            var label = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 140,
                Text = headline + "\n\n" + detail
            };
            panel.Controls.Add(label);

            if (offerDownload)
            {
                var link = new LinkLabel { Dock = DockStyle.Top, AutoSize = false, Height = 32,
                    Text = "Download the WebView2 runtime from Microsoft" };
                link.LinkClicked += (_, _) =>
                {
                    try { Process.Start(new ProcessStartInfo(WebView2DownloadUrl) { UseShellExecute = true }); }
                    catch (Exception ex) { DiagLog.Warn("[WebForm] open download page: " + ex.Message); }
                };
                panel.Controls.Add(link);
                link.BringToFront();
            }

            Controls.Add(panel);
        }
        catch (Exception ex)
        {
            DiagLog.Error("[WebFormWindow] failure panel could not be shown", ex);
        }
    }
}
