using Aperture.Core.Models;

namespace Aperture.Core.Interfaces;

/// <summary>
/// A tool the MCP server lists in <c>tools/list</c> and runs on <c>tools/call</c>.
/// </summary>
public interface ITool
{
    /// <summary>
    /// Name appears in held answers, timeout callbacks and HeldDispatch.Tool.
    /// </summary>
    string Name { get; }
    string Description { get; }

    /// <summary>JSON schema of the arguments; by default an object with no properties.</summary>
    object? InputSchema => new { type = "object", properties = new { } };

    /// <summary>Where the host runs <see cref="ExecuteAsync"/>; by default on Rhino's UI thread.</summary>
    ToolThreadingMode ThreadingMode => ToolThreadingMode.UiThread;

    /// <summary>
    /// UiToolDispatch turns an exception thrown here into ToolResponse.Fail rather than letting it
    /// escape.
    /// </summary>
    Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default);
}

/// <summary>Where the MCP host runs a tool.</summary>
public enum ToolThreadingMode
{
    /// <summary>On Rhino's UI thread.</summary>
    UiThread,
    /// <summary>Reaches the UI thread itself for the parts that need it.</summary>
    MainThread,
    /// <summary>Off the UI thread: touches neither UI nor document.</summary>
    Background,
    /// <summary>Host diagnostics and management.</summary>
    Management,
    /// <summary>Safe on any thread.</summary>
    Any,
}
