using System;

namespace Aperture.Core;

/// <summary>
/// Where the local MCP server listens, computed once from the default port or
/// the <see cref="PortVariable"/> environment override.
/// </summary>
public static class McpEndpoint
{
    /// <summary>Production default.</summary>
    public const int DefaultPort = 3001;

    /// <summary>
    /// Port for a second, side-by-side panel, selected by setting
    /// <see cref="PortVariable"/> to this value.
    /// </summary>
    public const int WorktreeSlot1Port = 3002;

    /// <summary>Environment override for the MCP port.</summary>
    public const string PortVariable = "APERTURE_MCP_PORT";

    /// <summary>The port this process will listen on.</summary>
    public static int Port { get; } = Resolve();

    /// <summary>MCP endpoint URL.</summary>
    public static string McpUrl => $"http://localhost:{Port}/mcp";

    /// <summary>Event stream URL.</summary>
    public static string EventsUrl => $"http://localhost:{Port}/events";

    /// <summary>Liveness probe URL.</summary>
    public static string HealthUrl => $"http://localhost:{Port}/health";

    /// <summary>
    /// True when nothing overrode <see cref="DefaultPort"/>.
    /// </summary>
    public static bool IsDefault { get; private set; }

    static int Resolve()
    {
        const int fallback = DefaultPort;
        if (int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var p) && p is > 0 and <= 65535)
        {
            IsDefault = false;
            return p;
        }
        IsDefault = true;
        return fallback;
    }
}
