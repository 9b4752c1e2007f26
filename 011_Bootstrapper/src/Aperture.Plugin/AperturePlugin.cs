using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using DrawingIcon = System.Drawing.Icon;
using Aperture.Core;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Shell.Threading;
using Aperture.Plugin.Commands;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;

namespace Aperture.Plugin
{
    /// <summary>
    /// Rhino plug-in entry point for Aperture.
    ///
    /// Starts an MCP (Model Context Protocol) server on plug-in load, exposing
    /// Aperture's tool registry over HTTP at the configured port.
    /// </summary>
    public class AperturePlugin : PlugIn
    {
        /// <summary>Singleton accessor for child panels that need the plug-in instance.</summary>
        public static AperturePlugin Instance { get; private set; }

        /// <summary>The MCP server host, or null when the server is stopped.</summary>
        internal McpServerHost ServerHost { get; private set; }

        public AperturePlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// Boots the staged startup.
        ///
        /// The foreground starts the MCP server, does the lightweight node-graph init
        /// and wires the shell callbacks. Stage 1 (heavy asset load, BIM adapters) runs
        /// on a background thread; Stage 2 (shell load) is marshalled back onto the UI
        /// thread when it finishes, and Stage 3 (form panel) follows ~100ms later.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            DiagLog.ConsoleSink = RhinoApp.WriteLine;
            DiagLog.StartStartupClock();
            DiagLog.Mark("OnLoad start");

            using (DiagLog.Time("OnLoad total"))
            {
            DiagLog.Info("Plugin OnLoad starting...");

            // Only one plug-in copy may run in a process, so a second copy stands down
            // rather than registering a second listener on the port.
            if (StandDownForForeignSession())
            {
                return LoadReturnCode.Success;
            }

            var apertureDir = Path.GetDirectoryName(typeof(AperturePlugin).Assembly.Location);

            UnifyWebView2(apertureDir);

            // MCP server first, directly after the cheap prologue, so no other
            // OnLoad step can push the listener's bind out.
            using (DiagLog.Time("MCP server start"))
            {
                string startErr;
                if (StartServer(McpEndpoint.Port, out startErr))
                {
                    DiagLog.Info($"MCP server auto-started on {McpEndpoint.McpUrl}" +
                                 (McpEndpoint.IsDefault
                                     ? ""
                                     : " (from APERTURE_MCP_PORT)"));
                }
                else
                {
                    DiagLog.Error($"MCP auto-start failed: {startErr}");
                }
            }

            // Lightweight init on the foreground: delegate fields + command surface.
            NodeGraphPlugin ng;
            try
            {
                using (DiagLog.Time("NodeGraphPlugin.Initialise (lightweight)"))
                    ng = NodeGraphPlugin.Initialise();
            }
            catch (Exception ex)
            {
                DiagLog.Error("Node graph init failed", ex);
                return LoadReturnCode.Success; // palette-only non-fatal failure
            }

            ShellRegistrar.OnRegisterTool = tool => ServerHost?.RegisterTool(tool);
            ng.GetFormControlledParams = ShellRegistrar.GetFormControlledParams;
            ng.GetActiveShellDir = () => ShellRegistrar.AllHosts.Values
                .FirstOrDefault(h => h.IsSyncedToCanvas)?.ShellDir;
            ng.GetLastFormTree = () => Aperture.NodeGraph.Shell.Web.WebFormWindow.Host?.LastTree;
            ng.ShellAction = (action, dataJson) => ShellActionHandler(ng, action, dataJson);
            ng.GetRecentShells = () => ShellLibrary.GetRecents()
                .Select(e => (e.Name, e.Dir))
                .ToList();

            // Shells travel with the document: saved into it, restored from it.
            RhinoDoc.BeginSaveDocument += (_, e) => ShellRegistrar.SaveAllToDoc(e.Document);
            RhinoDoc.EndOpenDocument += (_, e) =>
            {
                if (!e.Merge)
                    ShellRegistrar.RestoreFromDoc(e.Document);
            };
            RhinoDoc.ActiveDocumentChanged += (_, e) => ShellRegistrar.RestoreFromDoc(e.Document);

            DiagLog.Info("[Startup] Queuing Stage 1 on background thread.");

            // Stage 1 — fire-and-forget background heavy load. Nothing here awaits
            // it, so a hung asset walk can never wedge Rhino's load.
            Task.Run(() =>
            {
                DiagLog.Mark("Stage1 background started");
                // Hold this version's files for the session.
                try { PinInstall(apertureDir); }
                catch (Exception ex) { DiagLog.Error("[Packages] Could not pin the install", ex); }

                using (DiagLog.Time("Stage1: LoadAssets (background) total"))
                {
                    try
                    {
                        ng.LoadHeavy();
                    }
                    catch (Exception ex)
                    {
                        DiagLog.Error("[NodeGraph] Asset load failed", ex);
                    }
                }

                // BIM adapter — runs AFTER Stage 1 populates the registry.
                try
                {
                    DiagLog.Info(BimHostGlue.LoadInstalledAdapters(apertureDir));
                }
                catch (Exception ex)
                {
                    DiagLog.Error("[BIM] Adapter scan failed", ex);
                }

                ServerHost?.SignalReady();
                DiagLog.Info($"[Startup] MCP readiness signaled — registry populated.");

                // Stage 2: Stage 1 work is done, marshal the shell load onto
                // Rhino's UI thread.
                RhinoApp.InvokeOnUiThread((System.Delegate)(() =>
                {
                    DiagLog.Mark("Stage2 fired (UI marshal latency)");
                    RunStage2_LoadShells(ng);
                }));
            });

            // Usage telemetry. Isolated; can never affect plugin load.
            try
            {
                Aperture.NodeGraph.Core.Telemetry.Telemetry.PluginVersion = Version;
                Aperture.NodeGraph.Core.Telemetry.Telemetry.RhinoVersion = RhinoApp.Version.ToString();
                Aperture.NodeGraph.Core.Telemetry.Telemetry.Start();
            }
            catch (Exception ex) { DiagLog.Error("[Telemetry] start failed", ex); }

            DiagLog.Info("Plugin OnLoad complete — heavy load running on background thread.");
            return LoadReturnCode.Success;
            } // using Time("OnLoad total")
        }

        /// <summary>
        /// Stops the server and releases what this session holds. Every step is
        /// isolated so OnShutdown never throws.
        /// </summary>
        protected override void OnShutdown()
        {
            ServerHost?.Stop();
            ServerHost = null;

            // Drop the BIM adapter seam.
            try { Aperture.Bim.BimHost.Clear(); } catch { /* shutdown — never throws out */ }

            // Return the floating seat this process holds so the pool has it
            // the instant Rhino quits.
            try { Aperture.NodeGraph.Core.License.LicenseManager.ReleaseFloatingSeatOnShutdown(); }
            catch { /* shutdown — never throws out */ }

            // Final telemetry ping of the session, while the host is still up.
            try { Aperture.NodeGraph.Core.Telemetry.Telemetry.Shutdown(); }
            catch { /* shutdown — never throws out */ }

            // Release this session's hold on the install.
            try { UnpinInstall(); } catch { }

            // Then, with no pin held, sweep away superseded versions.
            try { RetireSupersededVersions(); } catch { }

            DiagLog.Info("Plugin unloaded.");
        }

        /// <summary>Holds this version's files for the session.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PinInstall(string pluginDir)
        {
            int held = PackageSessionPin.Pin(pluginDir);
            if (held > 0)
                DiagLog.Info($"[Packages] Holding {held} file(s) of this version for the session.");
        }

        /// <summary>Releases the session's hold taken by PinInstall.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UnpinInstall()
        {
            PackageSessionPin.Release();
        }

        /// <summary>
        /// Sweeps package versions superseded by the one loaded from this assembly's folder.
        /// </summary>
        private static void RetireSupersededVersions()
        {
            PackageVersionCleanupRunner.Run(Path.GetDirectoryName(typeof(AperturePlugin).Assembly.Location));
        }

        /// <summary>
        /// Starts the MCP server at the given port.
        ///
        /// Returns false when the server is already running or the start fails,
        /// with the reason in <paramref name="error"/>.
        /// </summary>
        internal bool StartServer(int port, out string error)
        {
            error = string.Empty;
            if (ServerHost?.IsRunning == true)
            {
                error = $"Server is already running on port {ServerHost.Port}.";
                return false;
            }

            try
            {
                ServerHost = new McpServerHost(port);
                ServerHost.Start();
                DiagLog.Info($"Server started on http://localhost:{port}/mcp");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                ServerHost = null;
                return false;
            }
        }

        /// <summary>
        /// Asks whether another Aperture copy already holds this process, and if so
        /// reports it and tells the caller to stand down.
        /// </summary>
        private static bool StandDownForForeignSession()
        {
            // Every Aperture assembly loaded in this process, this copy's included.
            var loaded = SessionClaim.LoadedPluginAssemblies();
            if (loaded.Count > 1)
            {
                DiagLog.Warn($"[session] {loaded.Count} Aperture plug-ins are loaded in this process: " +
                             string.Join(", ", loaded));
            }

            if (!SessionClaim.StandsDown(typeof(AperturePlugin).Assembly.Location, out var notice))
            {
                return false;
            }

            DiagLog.Error("[session] " + notice);
            RhinoApp.WriteLine("Aperture: " + notice);
            return true;
        }

        // ══════════════════════════════════════════════════════════════════
        // WebView2 SDK unification. Runs on the foreground, early in OnLoad,
        // before anything else touches WebView2.
        // ══════════════════════════════════════════════════════════════════

        private static void UnifyWebView2(string apertureDir)
        {
            var rhinoDir = Path.GetDirectoryName(typeof(RhinoApp).Assembly.Location);

            DiagLog.Info("[WV2] before: " + NodeGraph.Core.WebView2Compat.DescribeLoadedSdk());

            DiagLog.Info("[WV2] unify: " + NodeGraph.Core.WebView2Unifier.Unify(new[] { rhinoDir, apertureDir }));

            // What the host would do now.
            DiagLog.Info("[WV2] host would give: " + NodeGraph.Core.WebView2Compat.DescribeSdkResolution());
        }

        // ════════════════════════════════════════════════════════════════
        // STAGE 2 — Restore shells (after Stage 1 asset load completes)
        // ════════════════════════════════════════════════════════════════
        private void RunStage2_LoadShells(NodeGraphPlugin ng)
        {
            using (DiagLog.Time("Stage2: LoadShells total"))
            {
            try
            {
                var dllDir  = Path.GetDirectoryName(typeof(AperturePlugin).Assembly.Location)!;

                var shellPaths = new System.Collections.Generic.List<string>
                {
                    Path.Combine(dllDir, "shells"),
                    Path.Combine(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData), "Aperture", "Shells"),
                };

                DiagLog.Info($"[Shell] Scanning: {string.Join(", ", shellPaths)}");
                using (DiagLog.Time("ShellRegistrar.LoadShells"))
                    ShellRegistrar.LoadShells(ng.Registry, shellPaths);
                DiagLog.Info($"[Shell] Shells loaded.");

                // Restore the shells saved in the active document.
                using (DiagLog.Time("ShellRegistrar.RestoreFromDoc (startup)"))
                    ShellRegistrar.RestoreFromDoc(RhinoDoc.ActiveDoc);
            }
            catch (Exception ex)
            {
                DiagLog.Error($"[Shell] Shell load failed: {ex}");
            }

            // Flush pending host actions before Stage 3 is scheduled.
            ShellRegistrar.FlushPendingActions();

            // Stage 3 — Finalize UI, ~100ms later, back on the UI thread.
            Task.Run(async () =>
            {
                await Task.Delay(100);
                RhinoApp.InvokeOnUiThread((System.Delegate)(() => RunStage3_Finalize(ng)));
            });
            } // using Time("Stage2: LoadShells total")
        }

        // ============================================================
        //   RunStage3_Finalize
        // ============================================================
        private void RunStage3_Finalize(NodeGraphPlugin ng)
        {
            DiagLog.Mark("Stage3 fired (Task.Delay latency)");
            using (DiagLog.Time("Stage3: Finalize total"))
            {
            try
            {
                ApertureFormOpener.OpenAll();
            }
            catch (Exception ex)
            {
                DiagLog.Error("[Startup] OpenAll failed", ex);
            }
            }
        }

        /// <summary>
        /// Runs a shell action from the node graph on Rhino's UI thread.
        /// </summary>
        private static void ShellActionHandler(NodeGraphPlugin ng, string action, string dataJson)
        {
            RhinoApp.InvokeOnUiThread((System.Delegate)(() =>
            {
                try
                {
                    switch (action)
                    {
                        case "shell-new":
                        HandleShellNew(ng, dataJson);
                        break;

                    case "shell-open-picker":
                        HandleShellOpenPicker(ng);
                        break;

                    case "shell-open":
                        HandleShellOpen(ng, dataJson);
                        break;

                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"[Shell] ShellAction '{action}' failed: {ex.Message}");
                }
            }));
        }

        private static void HandleShellNew(NodeGraphPlugin ng, string dataJson)
        {
            using var data = JsonDocument.Parse(dataJson);
            var name = data.RootElement.TryGetProperty("name", out var nameProp)
                ? nameProp.GetString() ?? "New Shell"
                : "New Shell";

            var newDir = ShellLibrary.CreateNew(name);
            LoadAndSwitchShell(ng, newDir);
        }

        private static void HandleShellOpenPicker(NodeGraphPlugin ng)
        {
            // Open: let the user pick any folder — the folder itself IS the shell.
            var dlg = new SelectFolderDialog
            {
                Title = "Select shell folder (.shell)",
            };

            var parent = Application.Instance.MainForm;
            if (dlg.ShowDialog(parent) != DialogResult.Ok)
                return;

            LoadAndSwitchShell(ng, dlg.Directory);
        }

        private static void HandleShellOpen(NodeGraphPlugin ng, string dataJson)
        {
            using var data = JsonDocument.Parse(dataJson);
            var dir = data.RootElement.TryGetProperty("shellDir", out var dirProp)
                ? dirProp.GetString()
                : null;

            if (string.IsNullOrEmpty(dir))
                return;

            LoadAndSwitchShell(ng, dir);
        }

        /// <summary>
        /// Load a shell from disk and switch to it as the active shell.
        /// </summary>
        private static void LoadAndSwitchShell(NodeGraphPlugin ng, string shellDir)
        {
            // Check if already loaded
            var existing = ShellRegistrar.AllHosts.Values
                .FirstOrDefault(h => string.Equals(h.ShellDir, shellDir, StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
            {
                ShellRegistrar.SwitchActiveShell(existing, ng);
                return;
            }

            ShellRegistrar.TryLoadShellPublic(shellDir);

            var host = ShellRegistrar.AllHosts.Values
                .FirstOrDefault(h => string.Equals(h.ShellDir, shellDir, StringComparison.OrdinalIgnoreCase));

            if (host is not null)
                ShellRegistrar.SwitchActiveShell(host, ng);
            else
                DiagLog.Error($"[Shell] Failed to load shell from: {shellDir}");
        }
    }

    /// <summary>
    /// The BIM adapter seam: loads an adapter for each BIM host loaded in this process.
    /// </summary>
    internal static class BimHostGlue
    {
        /// <summary>
        /// Oldest Revit version an adapter is loaded for.
        /// </summary>
        public static readonly Aperture.Bim.BimVersionFloor RevitFloor = new Aperture.Bim.BimVersionFloor(26, 5, "2026.5");

        /// <summary>Folder under the plug-in directory that holds the per-year adapters.</summary>
        public const string AdapterFolder = "revit";

        /// <summary>The BIM system, its adapter assembly, and its version floor.</summary>
        private static readonly (string Host, string Label, string File, Aperture.Bim.BimVersionFloor Floor)[] Adapters = new[]
        {
            ("RevitAPI", "Revit", "Aperture.Bim.Revit.dll", RevitFloor),
        };

        /// <summary>
        /// Installs the UI-thread marshal and loads an adapter per loaded BIM system.
        ///
        /// For each system, if its host assembly is loaded: the version floor is
        /// enforced on the loaded assembly, the host's own year selects which adapter
        /// to load, and BimAdapterLoader.LoadFrom loads it. Refusals and misses are
        /// surfaced in plain language through BimHost.AdapterNote.
        /// </summary>
        public static string LoadInstalledAdapters(string pluginDir)
        {
            Aperture.Bim.BimUiThread.Install(
                () => NodeGraph.Shell.Threading.RhinoUi.IsOnUiThread,
                (f, label) => NodeGraph.Shell.Threading.RhinoUi.Invoke(f, label));

            if (string.IsNullOrWhiteSpace(pluginDir))
                return "[BIM] No plug-in directory — no adapter loaded.";

            int loaded = 0;
            var notes = new System.Collections.Generic.List<string>();

            foreach (var row in Adapters)
            {
                try
                {
                    var host = Aperture.Bim.BimHost.FindLoadedAssembly(row.Host);
                    if (host is null)
                    {
                        notes.Add($"{row.Host} not in this process");
                        continue;
                    }

                    if (LoadFor(pluginDir, row, host, notes))
                        loaded++;
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"[BIM] Adapter load failed for {row.Host}", ex);
                    notes.Add($"{row.File}: {ex.Message}");
                    Aperture.Bim.BimHost.AdapterNote =
                        $"The {row.Label} adapter could not be loaded: {ex.Message}";
                }
            }

            return $"[BIM] {loaded} adapter(s) registered. {string.Join("; ", notes)}";
        }

        private static bool LoadFor(string pluginDir, (string Host, string Label, string File, Aperture.Bim.BimVersionFloor) row,
                                    System.Reflection.Assembly host,
                                    System.Collections.Generic.List<string> notes)
        {
            var refusal = row.Item4.Refuse(host.GetName().Version, row.Label);
            if (refusal is not null)
            {
                DiagLog.Error($"[BIM] {refusal}");
                notes.Add(refusal);
                Aperture.Bim.BimHost.AdapterNote = refusal;
                return false;
            }

            var year = HostYear(host);
            var dir = Path.Combine(pluginDir, AdapterFolder, year);
            var path = Path.Combine(dir, row.File);

            if (!File.Exists(path))
            {
                var shipped = ShippedYears(pluginDir);
                var shippedNote = shipped.Count == 0
                    ? "this build ships none"
                    : "this build ships " + string.Join(", ", shipped);

                var note =
                    $"Aperture has no BIM adapter for {row.Label} {year} — " +
                    $"{shippedNote}.";

                DiagLog.Error($"[BIM] {note} Looked in '{dir}'.");
                notes.Add(note);
                Aperture.Bim.BimHost.AdapterNote = note;
                return false;
            }

            var result = Aperture.Bim.BimAdapterLoader.LoadFrom(path);
            notes.Add(result.Reason);

            if (result.Loaded)
            {
                DiagLog.Info($"[BIM] {result.Reason}");
                return true;
            }

            // Found, but declined.
            var detailNote = $"The {row.Label} {year} adapter did not load: {result.Reason}";
            DiagLog.Error($"[BIM] {detailNote}");
            Aperture.Bim.BimHost.AdapterNote = detailNote;
            return false;
        }

        /// <summary>Four-digit year out of the host assembly's two-digit major (27 -> 2027).</summary>
        private static string HostYear(System.Reflection.Assembly host)
        {
            var major = host.GetName().Version?.Major ?? 0;
            return major is >= 20 and < 100 ? (2000 + major).ToString() : "unknown";
        }

        /// <summary>The per-year adapter folders this build actually ships.</summary>
        private static System.Collections.Generic.List<string> ShippedYears(string pluginDir)
        {
            try
            {
                var root = Path.Combine(pluginDir, AdapterFolder);
                if (!Directory.Exists(root)) return new();
                return Directory.EnumerateDirectories(root)
                               .Select(Path.GetFileName)
                               .Where(n => !string.IsNullOrEmpty(n))
                               .OrderBy(n => n, StringComparer.Ordinal)
                               .ToList();
            }
            catch { return new(); }
        }
    }

    /// <summary>
    /// Swaps the panel icon to match the current Rhino theme.
    /// </summary>
    internal static class BrandIcons
    {
        /// <summary>
        /// Swap this assembly's panel icon for the active Rhino theme. Safe to call
        /// repeatedly; logs a warning and does nothing else if the .ico is missing or invalid.
        /// </summary>
        public static void ApplyPanelIcon()
        {
            try
            {
                var dllDir = Path.GetDirectoryName(typeof(BrandIcons).Assembly.Location);
                if (string.IsNullOrEmpty(dllDir)) return;

                var isDark = Aperture.NodeGraph.Shell.ShellTheme.IsDarkMode;
                var iconFile = isDark ? "logo-dark.ico" : "logo-light.ico";
                var icoPath = Path.Combine(dllDir, "ico", iconFile);
                if (!File.Exists(icoPath))
                {
                    DiagLog.Warn($"[Shell] Panel icon not found: {icoPath}");
                    return;
                }

                using var drawingIcon = new DrawingIcon(icoPath);
                Rhino.UI.Panels.ChangePanelIcon(typeof(Aperture.NodeGraph.Shell.FormPanel), drawingIcon);
            }
            catch (Exception ex)
            {
                DiagLog.Warn($"[Shell] Panel icon swap failed: {ex.Message}");
            }
        }
    }
}
