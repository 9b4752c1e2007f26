using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Runtime;

namespace Aperture.NodeGraph.Shell.Web;

/// <summary>
/// Singleton event stream connecting solve scopes and the
/// <see cref="McpChangeGate"/> propose/commit cycle to pulses pushed through the
/// <see cref="WebFormHost"/>.
/// </summary>
public sealed class PulseBroker
{
    /// <summary>Static singleton — there is exactly one per process.</summary>
    public static readonly PulseBroker Instance = new();

    /// <summary>
    /// Null until SetHost runs; until then Scope returns the no-op scope and gate events push
    /// nothing.
    /// </summary>
    private WebFormHost? _host;

    // Fast status/debug tools that never pulse.
    private static readonly HashSet<string> _quietTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "mcp__rhino__get_solver_status",
        "nodegraph_get_state",
        "nodegraph_debug",
    };

    private PulseBroker() { }

    /// <summary>Wires the host the broker pushes through.</summary>
    internal void SetHost(WebFormHost host) => _host = host;

    /// <summary>
    /// Hooks the McpChangeGate propose/commit cycle: a proposal pulses its changed
    /// entities; a resolved decision pushes an apply or an end-of-proposal pulse.
    /// </summary>
    internal void HookMcpGate()
    {
        McpChangeGate.Instance.OnPendingChanged += (changeSet, _) =>
        {
            string[] basePath = NodeGraphPlugin.Instance?.GetCanvasPath?.Invoke() ?? Array.Empty<string>();
            // Example: canvas path ["a","b"] and entity "n1" give "a/b/n1"; an empty path leaves
            // ids unprefixed.
            string prefix = basePath.Length > 0 ? string.Join("/", basePath) + "/" : "";
            // Diff entries without an entity id are dropped rather than pulsed as a bare prefix.
            string[] ids = changeSet.Diff
                .Where(d => !string.IsNullOrEmpty(d.EntityId))
                .Select(d => prefix + d.EntityId)
                .ToArray();
            _host?.PushPulse(ids, PulseKind.Propose, true);
        };
        McpChangeGate.Instance.OnResolved += applied =>
        {
            // Either outcome closes the proposal: an apply pulse on commit, otherwise the Propose
            // pulse is ended.
            if (applied)
                _host?.PushPulse(Array.Empty<string>(), PulseKind.Apply, true);
            else
                _host?.PushPulse(Array.Empty<string>(), PulseKind.Propose, false);
        };
    }

    /// <summary>
    /// Opens a pulse scope: pushes a start pulse now and an end pulse on dispose.
    /// Returns a no-op scope when no host is wired, the tool is a quiet one, or
    /// there are no node ids.
    /// </summary>
    public IDisposable Scope(string[] nodeIds, PulseKind kind = PulseKind.Read, string toolName = "")
    {
        // Filter noise tools so status probes don't compete with real work.
        if (_host is null || _quietTools.Contains(toolName) || nodeIds.Length == 0)
        {
            // Disposing the shared instance does nothing, so callers can always wrap the result in
            // a using block.
            return NullScope.Instance;
        }

        // Open scope - push beginning pulse.
        _host.PushPulse(nodeIds, kind, true);
        // The host is captured now, so the end pulse reaches the same host even if SetHost is
        // called again.
        return new PulseScope(_host, nodeIds, kind);
    }

    /// <summary>Lightweight disposable that pushes end event on dispose.</summary>
    private sealed class PulseScope : IDisposable
    {
        private readonly WebFormHost _host;
        private readonly string[] _nodeIds;
        private readonly PulseKind _kind;
        private bool _disposed;

        public PulseScope(WebFormHost host, string[] nodeIds, PulseKind kind)
        {
            _host = host;
            // The array is kept by reference, so changing it after opening changes what the end
            // pulse reports.
            _nodeIds = nodeIds;
            _kind = kind;
        }

        public void Dispose()
        {
            // Repeated Dispose calls push the end pulse only once.
            if (_disposed) return;
            _disposed = true;
            _host.PushPulse(_nodeIds, _kind, false);
        }
    }

    /// <summary>Shared no-op scope instance.</summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
