/*
 * Agent tool that switches the shared McpChangeGate between auto-granting consent and normal
 * approval on the canvas. It writes the flag and echoes it back.
 */
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;

namespace Aperture.Plugin;

/// <summary>
/// Enables or disables auto-grant mode for MCP consent gates and
/// returns the mode that is now in effect.
/// </summary>
public sealed class McpSetAutoConsentTool : ITool
{
    public string Name => "mcp_set_auto_consent";

    public string Description =>
        "Enable or disable auto-grant mode for MCP consent gates. " +
        "When enabled (autoGrant:true), all destructive operations are granted immediately without waiting for user approval on the canvas — useful for automated testing. " +
        "Disable again (autoGrant:false) to restore normal consent behaviour. " +
        "Returns the current mode after applying the change.";

    public object InputSchema => new
    {
        type = "object",
        properties = new
        {
            autoGrant = new
            {
                type        = "boolean",
                description = "true to bypass consent gates; false to restore normal approval flow."
            }
        },
        required = new[] { "autoGrant" }
    };

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        // A missing or null autoGrant turns auto-grant off, so calling with no argument restores
        // the normal flow. The response echoes the value just assigned rather than reading the
        // gate again.
        bool autoGrant = request.Get<bool?>("autoGrant") ?? false;
        McpChangeGate.Instance.AutoGrant = autoGrant;
        return Task.FromResult(ToolResponse.Ok(new { autoGrant }));
    }
}
