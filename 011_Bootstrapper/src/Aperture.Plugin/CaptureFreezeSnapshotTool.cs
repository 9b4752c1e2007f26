/*
 * Gathers a freeze-diagnostics snapshot by calling several other tools through the MCP host and
 * bundling their outcomes into one response. Each subtool call is wrapped in a record with its
 * name, success flag, error and start time, so one failing subtool leaves a partial entry instead
 * of failing the whole call. Input flags decide whether the command log and the registered tool
 * names are included. When a save path is given, the same snapshot is also written to disk as
 * JSON, and any write failure is reported beside it rather than thrown.
 */
using System.Text.Json;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;

namespace Aperture.Plugin;

public sealed class CaptureFreezeSnapshotTool : ITool
{
    public string Name => "capture_freeze_snapshot";

    public ToolThreadingMode ThreadingMode => ToolThreadingMode.Management;

    public string Description =>
        "Captures a one-shot diagnostics snapshot for freeze investigations. Collects " +
        "get_solver_status, get_ui_thread_diagnostics, get_command_line, get_document_info, " +
        "nodegraph_summarize_graph, and tools/list in one call. Returns partial results if some " +
        "UI-thread tools are blocked.";

    public object InputSchema => new
    {
        type = "object",
        properties = new
        {
            includeCommandLog = new
            {
                type = "boolean",
                description = "Include get_command_line in the snapshot (default true)."
            },
            commandLogLines = new
            {
                type = "number",
                description = "Number of command-log lines when includeCommandLog=true (default 200, max 1000)."
            },
            includeToolsList = new
            {
                type = "boolean",
                description = "Include current registered tool names in the snapshot (default true)."
            },
            timeoutMs = new
            {
                type = "number",
                description = "Per-subtool timeout for UI-thread tools in milliseconds (default 10000)."
            },
            savePath = new
            {
                type = "string",
                description = "Optional absolute file path to save full snapshot JSON."
            }
        }
    };

    public async Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken cancellationToken = default)
    {
        // Every subtool call and the tool-name list go through this host, so the tool cannot do
        // anything without it.
        var host = McpServerHost.Instance;
        if (host == null)
        {
            return ToolResponse.Fail("MCP host is not available.");
        }

        // Reading as bool? lets an absent flag default to true while an explicit false still turns
        // the section off.
        var includeCommandLog = request.Get<bool?>("includeCommandLog", null) ?? true;
        var includeToolsList = request.Get<bool?>("includeToolsList", null) ?? true;
        var commandLogLines = request.Get("commandLogLines", 200);
        var timeoutMs = request.Get("timeoutMs", 10000);
        var savePath = request.Get<string>("savePath")?.Trim();

        // Out-of-range inputs are clamped rather than rejected: 5 lines becomes 20 and 5000
        // becomes 1000; a 200 ms timeout becomes 1000 and 90000 becomes 60000.
        if (commandLogLines < 20) commandLogLines = 20;
        if (commandLogLines > 1000) commandLogLines = 1000;
        if (timeoutMs < 1000) timeoutMs = 1000;
        if (timeoutMs > 60000) timeoutMs = 60000;

        var startedUtc = DateTime.UtcNow;

        // Captures host and timeoutMs, so every subtool gets the same clamped timeout. The result
        // payload is kept only on success and the error only on failure.
        async Task<object> Run(string toolName, Dictionary<string, object?>? args = null)
        {
            var callStartedUtc = DateTime.UtcNow;
            var result = await host.ExecuteToolForDiagnosticsAsync(toolName, args, timeoutMs);
            return new
            {
                toolName,
                success = result.Success,
                error = result.Success ? null : result.Error,
                startedUtc = callStartedUtc.ToString("o"),
                result = result.Success ? result.Result : null
            };
        }

        // All calls are started before any is awaited, so their waits can overlap instead of
        // adding up.
        var solverTask = Run("get_solver_status");
        var uiDiagTask = Run("get_ui_thread_diagnostics", new Dictionary<string, object?> { ["includeLogs"] = false });
        var docTask = Run("get_document_info");
        var summaryTask = Run("nodegraph_summarize_graph");
        var cmdTask = includeCommandLog ? Run("get_command_line", new Dictionary<string, object?> { ["count"] = commandLogLines }) : null;

        // Concat with an empty array adds the command-log task only when it exists, which keeps a
        // null task out of WhenAll.
        await Task.WhenAll(new[] { solverTask, uiDiagTask, docTask, summaryTask }
            .Concat(cmdTask == null ? Array.Empty<Task<object>>() : new[] { cmdTask }));

        // Every task has finished after WhenAll, so reading .Result below does not block.
        // durationMs covers the subtool calls but not the file save.
        var snapshot = new
        {
            capturedBy = "freeze-snapshot",
            capturedAtUtc = DateTime.UtcNow.ToString("o"),
            durationMs = Math.Round((DateTime.UtcNow - startedUtc).TotalMilliseconds, 0),
            includeCommandLog,
            commandLogLines = includeCommandLog ? commandLogLines : 0,
            includeToolsList,
            timeoutMs,
            registeredTools = includeToolsList ? host.GetRegisteredToolNames() : null,
            results = new
            {
                solver = solverTask.Result,
                uiThread = uiDiagTask.Result,
                document = docTask.Result,
                graphSummary = summaryTask.Result,
                commandLog = cmdTask?.Result
            }
        };

        string? savedTo = null;
        string? saveError = null;
        if (!string.IsNullOrWhiteSpace(savePath))
        {
            try
            {
                var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                });
                // For a bare file name GetDirectoryName gives an empty or null parent, so the
                // directory step is skipped. Otherwise CreateDirectory builds any missing folders
                // in the chain.
                var parent = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                File.WriteAllText(savePath, json);
                savedTo = savePath;
            }
            catch (Exception ex)
            {
                // A save failure is recorded rather than rethrown, so the captured snapshot is
                // still returned.
                saveError = ex.Message;
            }
        }

        // The response is Ok even when saving failed. Callers must check captureError to learn
        // whether the file was written.
        return ToolResponse.Ok(new
        {
            snapshot,
            capturedToPath = savedTo,
            captureError = saveError
        });
    }
}
