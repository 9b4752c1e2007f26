/*
 * Exposes a loaded shell as a callable tool. The constructor builds an input schema from the tool
 * config: each parameter becomes a typed, described property, and required ones are listed.
 * ExecuteAsync writes each supplied argument to a node parameter through the host's active bridge,
 * waits for the triggered solve, then reads the configured outputs into plain values. A missing
 * bridge, a cancelled wait or any other exception comes back as a failed response instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Shell.Models;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// ITool implementation that exposes a Shell as an MCP-callable tool.
/// For each tool call: sets FormControl parameters, triggers execute, returns named outputs.
/// </summary>
public sealed class ShellTool : ITool {
    private readonly ShellHost _host;
    private readonly ShellToolConfig _config;

    public string Name => _config.Name;
    public string Description => _config.Description;
    public object? InputSchema { get; }

    public ShellTool(ShellHost host, ShellToolConfig config) {
        _host = host;
        _config = config;

        var properties = new Dictionary<string, object?>();
        var required = new List<string>();
        foreach (var p in config.Parameters) {
            properties[p.Name] = new { type = p.Type, description = p.Description };
            if (p.Required) required.Add(p.Name);
        }
        InputSchema = new {
            type = "object",
            properties,
            required = required.Count > 0 ? required : null
        };
    }

    public async Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default) {
        try {
            var bridge = _host.ActiveBridge;
            if (bridge == null)
                return ToolResponse.Fail("Shell not initialized — bridge is null.");

            // 1. Set parameters from request
            foreach (var param in _config.Parameters) {
                var value = request.Get<object?>(param.Name);
                // Arguments that are absent or null are skipped, so those node parameters keep
                // their current values.
                if (value != null) {
                    // JsonElement arguments are turned into plain .NET values before reaching the
                    // bridge; other values pass through unchanged.
                    var val = value is JsonElement je ? UnwrapJsonElement(je) : value;
                    // This FormControl only carries the node and parameter address that
                    // SetParameter takes.
                    var fc = new FormControl { NodeId = param.NodeId, Parameter = param.Parameter };
                    bridge.SetParameter(fc, val);
                }
            }

            // 2. Trigger Execute, and wait for that solve so the outputs below are its own
            await bridge.TriggerExecuteAsync(string.IsNullOrEmpty(_config.TriggerNodeId) ? null : _config.TriggerNodeId).WaitAsync(ct);

            // 3. Read named outputs.
            var outputs = new Dictionary<string, object?>();
            foreach (var output in _config.Outputs) {
                var val = bridge.GetOutput(output.NodeId, output.Port);
                outputs[output.Name] = FormatOutput(val);
            }

            // Include shell metadata
            outputs["shell"] = _host.Schema.Title;
            // These metadata keys are written after the configured outputs, so they overwrite any
            // output that has the same name.
            outputs["trigger"] = _config.TriggerNodeId;

            return ToolResponse.Ok(outputs);
        }
        catch (Exception ex) {
            // Cancelling through ct also ends up here, as a failed response that carries the
            // exception message.
            return ToolResponse.Fail(ex.Message);
        }
    }

    /// <summary>Unwrap a JsonElement using the shared JsonElementHelper.</summary>
    private static object? UnwrapJsonElement(JsonElement el) {
        return NodeGraph.Core.JsonElementHelper.Unwrap(el);
    }

    /// <summary>
    /// Lists are formatted recursively, element by element, and floats are widened to double; for
    /// example, a float[] {1.5f} becomes a list holding 1.5 as a double. Bitmaps become the text
    /// "[Bitmap]", and other types become their ToString().
    /// </summary>
    private static object? FormatOutput(object? val) => val switch {
        null => null,
        string s => s,
        bool b => b,
        double d => d,
        int i => i,
        float f => (double)f,
        System.Collections.IEnumerable list => list.Cast<object?>().Select(FormatOutput).ToList(),
        System.Drawing.Bitmap => "[Bitmap]",
        _ => val.ToString()
    };
}
