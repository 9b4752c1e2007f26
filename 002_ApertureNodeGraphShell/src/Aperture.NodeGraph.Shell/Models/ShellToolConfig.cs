namespace Aperture.NodeGraph.Shell.Models;

/// <summary>
/// Exposes a shell as an MCP tool: each parameter is written to a node parameter, the trigger node runs,
/// and the outputs are read back.
/// </summary>
public sealed class ShellToolConfig
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string? TriggerNodeId { get; set; }
    public List<ShellToolParameter> Parameters { get; set; } = new();
    public List<ShellToolOutput> Outputs { get; set; } = new();
}

public sealed class ShellToolParameter
{
    public string Name { get; set; } = "";

    /// <summary>JSON schema type: string, number, boolean…</summary>
    public string Type { get; set; } = "string";
    public string? Description { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// Together with Parameter, this names the node parameter that the tool argument is written to
    /// before the trigger node runs.
    /// </summary>
    public string? NodeId { get; set; }
    public string? Parameter { get; set; }
}

public sealed class ShellToolOutput
{
    public string Name { get; set; } = "";
    /// <summary>
    /// The value returned under Name is read from this node's Port once the trigger has run.
    /// </summary>
    public string NodeId { get; set; } = "";
    public string Port { get; set; } = "";
}
