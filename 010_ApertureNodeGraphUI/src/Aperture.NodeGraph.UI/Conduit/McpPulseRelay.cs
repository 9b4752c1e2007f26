using System;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Wires MCP mutation scopes to the dock-local pulse manager. The MCP server lives in a different
/// assembly and must not reference UI/Eto types directly. Registered on the panel's UI thread.
/// </summary>
public static class McpPulseRelay
{
    public static Func<string[], string, IDisposable>? CreateScope { get; set; }

    public static IDisposable Scope(string[] nodeIds, string toolName = "")
        => CreateScope?.Invoke(nodeIds, toolName) ?? NullDisposable.Instance;

    private sealed class NullDisposable : IDisposable
    {
        public static readonly NullDisposable Instance = new();
        public void Dispose() { }
    }
}
