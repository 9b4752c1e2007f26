/*
 * Writes a value into a form-input node of the active graph and waits for the write to run on
 * Rhino's UI thread. The request's value is normalised first: JSON objects and arrays become raw
 * text, and scalars are unwrapped. The id is then resolved to a flat graph id through the canvas
 * path or a trailing-segment match. Disabled nodes are refused before anything is dispatched. Only
 * a write that completes without an exception inside the 10 s wait is reported as success and
 * signalled to AgentActivity.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aperture.Core;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using Rhino;

namespace Aperture.Tools.Form;

/// <summary>
/// Set a form-owned input node's value directly, as if the user typed it in the Shell panel.
/// Triggers re-evaluation.
/// </summary>
public sealed class SetFormValueTool : ITool
{
    public string Name => "nodegraph_set_form_value";
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.MainThread;
    public string Description =>
        "Sets the live form-owned value for a form-input node. " +
        "Use get_shell_state first to discover node IDs, then pass the nodeId from that response directly. " +
        "Accepts flat-expanded IDs (subnet/node), plain authoring IDs, and a bare trailing segment " +
        "(e.g. 'form-jurisdiction' for '<subnet>/form-jurisdiction') — matched on segment boundaries, " +
        "the same rule form_cursor uses, and reported rather than guessed at when more than one node matches. " +
        "Triggers graph re-evaluation. " +
        "Value formats by type: boolean→true/false, number→numeric, dropdown/display-mode→string option, date-list→\"YYYY-MM-DD\" or comma-separated dates, time-list→full JSON object {\"startHour\":N,\"endHour\":N,\"intervalMinutes\":N,\"selectedTimeIndex\":N}. " +
        "Disabled fields return an error — check if a prerequisite toggle needs to be set first.";

    public object InputSchema => new
    {
        type       = "object",
        properties = new
        {
            nodeId = new { type = "string", description = "Form-input node ID (short ID, same as used by other tools)" },
            value  = new { description = "The value to set (string, number, or boolean)" }
        },
        required = new[] { "nodeId", "value" }
    };

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        var plugin = NodeGraphPlugin.Instance;
        if (plugin == null)
            return Task.FromResult(ToolResponse.Fail("NodeGraph subsystem not initialised."));

        // A missing id is coerced to "", so the whitespace check below covers both null and blank
        // input.
        var nodeId = request.Get<string>("nodeId", null) ?? "";
        if (string.IsNullOrWhiteSpace(nodeId))
            return Task.FromResult(ToolResponse.Fail("nodeId is required."));

        object? value = null;
        // If "value" is absent, value stays null and is still passed on to SetFormValue.
        if (request.Parameters.TryGetValue("value", out var raw))
        {
            if (raw is JsonElement je)
            {
                // Structured values are kept as JSON text, so a time-list object such as
                // {"startHour":8,"endHour":18,...} reaches the node as a string. Strings, numbers
                // and booleans are unwrapped to plain CLR values.
                value = je.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                    ? je.GetRawText()
                    : JsonElementHelper.Unwrap(je);
            }
            else
            {
                value = raw;
            }
        }

        var runtime = plugin.ActiveRuntime;
        if (runtime == null)
            return Task.FromResult(ToolResponse.Fail("No active graph runtime."));

        string flatNodeId;
        string shortHint;
        // An id containing '/' is taken as already flat, and its last segment becomes the hint;
        // for example "sub/form-date" gives "form-date".
        if (nodeId.Contains('/'))
        {
            flatNodeId = nodeId;
            var parts = nodeId.Split('/');
            shortHint = parts[^1];
        }
        else
        {
            // A bare id is prefixed with the current canvas path: segments ["site","shadow"] plus
            // "form-date" give "site/shadow/form-date". A null or empty path leaves the id
            // unchanged.
            var segments = plugin.GetCanvasPath?.Invoke();
            var prefix = segments is { Length: > 0 }
                ? string.Join("/", segments) + "/"
                : "";
            flatNodeId = string.IsNullOrEmpty(prefix) ? nodeId : prefix + nodeId;
            shortHint = nodeId;
        }

        // Disambiguate-and-report when the id does not resolve, matching form_cursor.
        var inGraph = runtime.Graph.Nodes.Any(n => n.Id == flatNodeId);
        if (!inGraph)
        {
            // The fallback searches with the id as the caller passed it, not the prefixed one.
            // Because of the leading '/', "date" does not match "x/form-date", so matches fall
            // only on segment boundaries.
            var matches = runtime.Graph.Nodes.Where(n => n.Id.EndsWith("/" + nodeId, StringComparison.Ordinal))
                .Select(n => n.Id).ToList();
            // With exactly one match, that id is used. With none, flatNodeId stays as computed
            // above and the write proceeds with it.
            if (matches.Count == 1)
            {
                flatNodeId = matches[0];
                shortHint  = nodeId.Contains('/') ? nodeId.Split('/')[^1] : nodeId;
            }
            else if (matches.Count > 1)
            {
                // Only the first 8 candidates are listed, to keep the message short.
                return Task.FromResult(ToolResponse.Fail(
                    $"'{nodeId}' matches {matches.Count} nodes — pass the full flat ID. " +
                    $"Candidates: {string.Join(", ", matches.Take(8))}"));
            }
        }

        // Refuse writes to disabled nodes (e.g. picker grayed while manual toggle is off).
        var enabled = plugin.IsFormNodeEnabled?.Invoke(flatNodeId) ?? true;
        // If the plugin exposes no enabled check, the node is treated as enabled.
        if (!enabled)
        {
            // The 8-character truncated hint is used only when the node is not found or has no
            // display name.
            var shortName = shortHint.Length > 8 ? shortHint.Substring(0, 8) : shortHint;
            var displayName = plugin.ActiveRuntime?.Graph.Nodes
                .FirstOrDefault(n => n.Id == flatNodeId)?.DisplayName ?? shortName;
            return Task.FromResult(ToolResponse.Fail(
                $"'{displayName}' is currently disabled — it cannot be written in this state. " +
                $"Check whether a prerequisite control (e.g. a manual override toggle) needs to be enabled first."));
        }

        string? err = null;
        // Synchronous with a timeout, NOT fire-and-forget. The model sequences calls on the
        // assumption that one call's effects are in force before the next.
        var done = new ManualResetEventSlim(false);
        // The write is queued to the UI thread. Because done is set in finally, the wait below
        // also ends when SetFormValue throws, and err then holds the message.
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try   { runtime.SetFormValue(flatNodeId, value, FormValueOrigin.Mcp); }
            catch (Exception qEx) { err = qEx.Message; }
            finally { done.Set(); }
        }));
        // A timeout does not cancel the queued action, so the write may still run after this
        // failure is returned.
        if (!done.Wait(TimeSpan.FromSeconds(10)))
        {
            DiagLog.Warn("[SetFormValue] UI-thread dispatch timed out for " + flatNodeId +
                         " — value NOT confirmed applied.");
            return Task.FromResult(ToolResponse.Fail(
                "UI thread did not respond within 10s — the value was NOT confirmed applied. " +
                "Something is blocking the UI thread (a solve, a modal dialog, or a broken form " +
                "panel). Check get_ui_thread_diagnostics / get_solver_status. The queued write may " +
                "still land when the UI thread frees — verify with get_shell_state before retrying."));
        }
        // An exception from SetFormValue is returned as a failure, and no activity is signalled.
        if (err != null) return Task.FromResult(ToolResponse.Fail(err));

        // The short hint, not the flat id, is what gets reported as the mutated target.
        AgentActivity.Signal(shortHint, "mutate", Name);

        return Task.FromResult(ToolResponse.Ok(new { set = true }));
    }
}
