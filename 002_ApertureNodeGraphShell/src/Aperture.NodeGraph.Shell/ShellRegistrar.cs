using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Aperture.Core;
using Aperture.Core.Interfaces;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Models;
using Rhino;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// Loads all Shell directories at startup, creates ShellHosts, and saves/restores
/// their state in the Rhino document.
/// </summary>
public static class ShellRegistrar {
    private static readonly Dictionary<Guid, ShellHost> _hosts = new();
    private static bool _shellsLoaded;
    private static readonly List<Action> _pendingActions = new();
    private static NodeRegistry? _registry;

    /// <summary>
    /// Raised the first time <see cref="LoadShells"/> finishes — i.e. node discovery is complete.
    /// Subscribe to run code on the successfully-loaded path; use <see cref="IsLoaded"/> +
    /// <see cref="RunAfterLoad"/> for the failure/already-loaded paths too.
    /// </summary>
    public static event Action? ShellsLoaded;

    public static Action<ITool>? OnRegisterTool { get; set; }

    /// <summary>Optional provider telling whether the canvas is open.</summary>
    public static Func<bool>? IsCanvasOpen { get; set; }

    /// <summary>
    /// Optional provider for the active canvas's loaded graph path.
    /// </summary>
    public static Func<string?>? GetCurrentGraphPath { get; set; }

    /// <summary>
    /// Load all Shell directories from the given roots in priority order.
    /// Call this once the registry is ready. Raises <see cref="ShellsLoaded"/> when done — do NOT
    /// subscribe after the fact, as you'll miss it; use <see cref="RunAfterLoad"/> instead.
    /// </summary>
    public static void LoadShells(NodeRegistry registry, IEnumerable<string> shellDirs) {
        _registry = registry;
        foreach (var root in shellDirs) {
            if (!Directory.Exists(root)) continue;

            // Each child directory is a Shell
            foreach (var dir in Directory.GetDirectories(root, "*.shell")) {
                TryLoadShell(dir);
            }
        }

        // Register MCP tools for shells that have [tool] sections
        if (OnRegisterTool != null) {
            foreach (var host in _hosts.Values) {
                if (host.Schema.Tool == null) continue;
                var shellTool = new ShellTool(host, host.Schema.Tool);
                OnRegisterTool(shellTool);
                DiagLog.Info($"[Shell] Registered MCP tool '{shellTool.Name}' for shell '{host.Schema.Title}'");
            }
        }

        _shellsLoaded = true;
        ShellsLoaded?.Invoke();
    }

    /// <summary>
    /// Public entry point for a single Shell load.
    /// Idempotent: re-loading the same Shell replaces the existing host instead of stacking.
    /// </summary>
    public static void TryLoadShellPublic(string shellDir) => TryLoadShell(shellDir);

    private static void TryLoadShell(string shellDir) {
        string name = Path.GetFileName(shellDir);
        if (!File.Exists(Path.Combine(shellDir, "graph.ngraph"))) {
            DiagLog.Info($"[Shell] Skipping '{name}' — no graph.ngraph");
            return;
        }
        using var _load = DiagLog.Time($"  TryLoadShell {name}");
        try {
            ShellHost host;
            using (DiagLog.Time($"    {nameof(ShellHost)}.Load {name}"))
                host = ShellHost.Load(shellDir, _registry!);
            var id = DeriveOrParseGuid(host.Schema.FormId);

            // Dispose any previously-loaded host for this key before replacing — otherwise its
            // widget stays alive after we drop the reference.
            if (_hosts.TryGetValue(id, out var existing) && !ReferenceEquals(existing, host)) {
                DiagLog.Info($"[Shell] Replacing existing host for '{name}' — disposing the previous one.");
                try { existing.Dispose(); } catch (Exception ex) { DiagLog.Warn($"[Shell] Previous host dispose failed: {ex.Message}"); }
            }
            _hosts[id] = host;
            SyncModuleNodeDllDirectories();
            DiagLog.Info($"[Shell] Loaded shell '{host.Schema.Title}' ({id})");
        } catch (Exception ex) {
            DiagLog.Error($"[Shell] Failed to load shell from '{shellDir}'", ex);
        }
    }

    /// <summary>Get the host for a shell by its GUID form ID, or null if not loaded.</summary>
    public static ShellHost? GetHost(Guid panelId) {
        _hosts.TryGetValue(panelId, out var host);
        return host;
    }

    /// <summary>Find a host by its FormId string, or null.</summary>
    public static ShellHost? FindHostByFormId(string formId) =>
        GetHost(DeriveOrParseGuid(formId));

    /// <summary>All loaded shell hosts.</summary>
    public static IReadOnlyDictionary<Guid, ShellHost> AllHosts => _hosts;

    /// <summary>
    /// Trigger a theme-change rebuild on every loaded host.
    /// </summary>
    public static void RefreshAllForTheme() {
        foreach (var host in _hosts.Values) {
            try { host.RebuildForTheme(); }
            catch (Exception ex) { DiagLog.Warn($"[Shell] Theme rebuild failed for '{host.Schema.Title}': {ex.Message}"); }
        }
    }

    // Each loaded shell's resolved module paths may contribute a `lib` directory of node DLLs.
    // We reconcile the set of shell-contributed `lib` directories the NodeRegistry has loaded —
    // loading new ones and unloading ones no shell needs anymore — rather than patching
    // incrementally. No-op until a registry is set.

    private static readonly HashSet<string> _moduleNodeDllDirs =
        new(StringComparer.OrdinalIgnoreCase);

    internal static void SyncModuleNodeDllDirectories() {
        var registry = _registry; if (registry == null) return;

        var want = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var host in _hosts.Values)
            foreach (var path in host.ResolvedModulePaths) {
                var lib = Path.Combine(path, "lib");
                if (Directory.Exists(lib)) want.Add(lib);
            }

        foreach (var dir in _moduleNodeDllDirs.Where(d => !want.Contains(d)).ToList()) {
            registry.UnloadNodeDirectory(dir);
            _moduleNodeDllDirs.Remove(dir);
            DiagLog.Info($"[Shell] Module node DLLs withdrawn: {dir}");
        }
        foreach (var dir in want.Where(d => !_moduleNodeDllDirs.Contains(d))) {
            using (DiagLog.Time($"    {nameof(NodeRegistry)}.LoadNodeDirectory {dir}"))
                registry.LoadNodeDirectory(dir);
            _moduleNodeDllDirs.Add(dir);
            DiagLog.Info($"[Shell] Module node DLLs loaded: {dir}");
        }
    }

    /// <summary>Save all shell host state to the Rhino document.</summary>
    public static void SaveAllToDoc(RhinoDoc doc) {
        foreach (var host in _hosts.Values)
            host.SaveToDoc(doc);
    }

    /// <summary>Load shell host state from the Rhino document.</summary>
    public static void RestoreFromDoc(RhinoDoc? doc) {
        if (doc == null) return;
        foreach (var host in _hosts.Values) {
            if (host.LoadFromDoc(doc)) continue;
            // Nothing stored for this instance → reset to this shell's base state.
            host.ResetToBase(doc);
        }
    }

    private static Guid DeriveOrParseGuid(string formId) {
        // If it's already a real GUID, use it; otherwise derive deterministically
        if (Guid.TryParse(formId, out var g)) return g;
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(formId));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30); // version 3
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80); // variant 1
        return new Guid(hash);
    }

    /// <summary>
    /// Raised by <see cref="SwitchActiveShell"/> after a new active host
    /// has been wired to the canvas.
    /// </summary>
    public static event Action? ActiveShellChanged;

    /// <summary>
    /// Collect all param references claimed by the currently-active shell's controls.
    /// Returns a set of "nodeId.paramName" strings.
    /// </summary>
    public static HashSet<string> GetFormControlledParams() {
        var result = new HashSet<string>();
        var activeHost = _hosts.Values.FirstOrDefault(h => h.IsSyncedToCanvas);
        if (activeHost == null) return result;

        foreach (var section in activeHost.Schema.Sections) {
            foreach (var ctrl in section.Controls) {
                if (ctrl.NodeId != null && ctrl.Parameter != null)
                    result.Add($"{ctrl.NodeId}.{ctrl.Parameter}");
                // TimeList expands to 4 params
                if (ctrl.Type == "TimeList" && ctrl.NodeId != null) {
                    result.Add($"{ctrl.NodeId}.StartHour");
                    result.Add($"{ctrl.NodeId}.EndHour");
                    result.Add($"{ctrl.NodeId}.IntervalMinutes");
                    result.Add($"{ctrl.NodeId}.SelectedTimeIndex");
                }
                // CityPicker expands to 4 params
                if (ctrl.Type == "CityPicker" && ctrl.NodeId != null) {
                    result.Add($"{ctrl.NodeId}.Name");
                    result.Add($"{ctrl.NodeId}.Latitude");
                    result.Add($"{ctrl.NodeId}.Longitude");
                    result.Add($"{ctrl.NodeId}.TimeZoneId");
                }
            }
            // Repeater item bindings also count as form-controlled
            if (section.ItemSchema != null && section.NodeId != null && section.Parameter != null)
                result.Add($"{section.NodeId}.{section.Parameter}");
        }
        return result;
    }

    /// <summary>
    /// Switch which ShellHost is synced to the shared canvas. Disconnects the previous
    /// sync target (if any) and connects the new one. All param propagation then flows
    /// through whichever host is active.
    /// </summary>
    public static void SwitchActiveShell(ShellHost target, NodeGraphPlugin ng) {
        // Find which host currently holds the canvas connection
        var current = _hosts.Values.FirstOrDefault(h => h.IsSyncedToCanvas);
        if (ReferenceEquals(current, target)) return; // already active

        current?.UnsyncFromCanvas();

        // Ensure target is in our keyed host dictionary.
        var targetId = DeriveOrParseGuid(target.Schema.FormId);
        if (!_hosts.ContainsKey(targetId)) _hosts[targetId] = target;

        target.SyncToCanvas(ng);
        // Promote to front of recents (silently — failures get logged, not thrown).
        ShellLibrary.PushRecent(target.ShellDir);
        DiagLog.Info($"[Shell] Active shell switched to '{target.Schema.Title}'");
        try { ActiveShellChanged?.Invoke(); }
        catch (Exception ex) { DiagLog.Warn($"[Shell] ActiveShellChanged handler threw: {ex.Message}"); }
    }

    /// <summary>
    /// True once <see cref="LoadShells"/> has finished — safe to assume shell state is ready.
    /// </summary>
    public static bool IsLoaded => _shellsLoaded;

    /// <summary>
    /// Run <paramref name="action"/> the moment node discovery is (or was already) complete.
    /// If shells already loaded, runs synchronously; otherwise queues it for <see cref="FlushPendingActions"/>.
    /// Safe to call repeatedly — each call queues independently.
    /// </summary>
    public static void RunAfterLoad(Action action) {
        if (_shellsLoaded) {
            var asm = action.Method.DeclaringType?.Assembly;
            DiagLog.Info($"[Shell] RunAfterLoad immediate: {action.Method.DeclaringType?.FullName ?? "?"} (collectible={asm?.IsCollectible ?? false}, asm={asm?.GetName().Name ?? "?"})");
            action();
        } else {
            _pendingActions.Add(action);
            DiagLog.Info($"[Shell] Queued action for after load ({_pendingActions.Count} pending)");
        }
    }

    /// <summary>Flush all pending actions after loading.</summary>
    public static void FlushPendingActions() {
        if (_pendingActions.Count == 0) return;
        DiagLog.Info($"[Shell] Flushing {_pendingActions.Count} pending action(s)");
        foreach (var action in _pendingActions) {
            var asm = action.Method.DeclaringType?.Assembly;
            DiagLog.Info($"[Shell] RunAfterLoad flushing: {action.Method.DeclaringType?.FullName ?? "?"} (collectible={asm?.IsCollectible ?? false}, asm={asm?.GetName().Name ?? "?"})");
            try { action(); } catch (Exception ex) { DiagLog.Error($"[Shell] Pending action failed: {ex.Message}", null); }
        }
        _pendingActions.Clear();
    }
}
