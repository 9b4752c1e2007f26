/*
 * Agent diagnostic tool that reads McpServerHost, UiBlockLog and DiagLog to report UI-thread
 * health in one response. It returns the current task, the idle-pulse gap, dispatch timeouts, and
 * every long UI block newest first, with optionally the tail of the diagnostic log. Unlike the
 * solver status tool, it fails outright when no host instance exists, and it reports only a count
 * of recent tasks.
 */
using System.Text.Json.Serialization;
using System.Threading;
using Aperture.Core;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;

namespace Aperture.Plugin;

/// <summary>
/// MCP diagnostic tool: reports Rhino's UI-thread heartbeat — whether a UI
/// task is running, when the main thread last reached its idle loop, whether
/// any MCP tool is currently stuck waiting on a UI dispatch — plus the most
/// recent diagnostic log lines. Use this when Rhino appears frozen.
/// </summary>
public sealed class UiThreadDiagnosticsTool : ITool
{
    public string Name => "get_ui_thread_diagnostics";
    /// <summary>
    /// Any mode does not require the UI thread, so the tool can still report while that thread is
    /// stuck.
    /// </summary>
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.Any;
    public string Description =>
        "Returns UI-thread heartbeat diagnostics: current UI task, seconds since last Rhino idle pulse, " +
        "recent UI-dispatch timeouts, recent long UI-thread blocks (what held the thread, and for how long), " +
        "and optional recent diagnostic log lines. Use this when Rhino appears frozen.";
    public object InputSchema => new
    {
        type = "object",
        properties = new
        {
            includeLogs = new { type = "boolean", description = "Include recent diagnostic log lines in the response (default true)." },
            logLineCount = new { type = "number", description = "Number of recent diagnostic log lines when includeLogs=true (default 60, max 300)." }
        }
    };

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, System.Threading.CancellationToken ct = default)
    {
        var host = McpServerHost.Instance;
        // Without a host there is no heartbeat to report, so the call fails instead of returning a
        // partial shape.
        if (host is null)
            return Task.FromResult(ToolResponse.Fail("MCP host is not available."));

        var nowUtc = DateTime.UtcNow;
        var (toolName, startedAtUtc, hasTask) = host.GetCurrentTaskInfo();
        var lastUiIdleUtc = host.GetLastUiIdleUtc();
        // The gap is clamped at zero. Over 10 seconds, suspectedBlocked turns true.
        var idleGapSec = Math.Max(0.0, (nowUtc - lastUiIdleUtc).TotalSeconds);
        var recentTimeouts = host.GetRecentUiDispatchTimeouts()
            .Select(t => new
            {
                tool = t.Tool,
                waitedMs = Math.Round(t.WaitedMs, 0),
                atUtc = t.AtUtc.ToString("o"),
                ageSec = Math.Round((nowUtc - t.AtUtc).TotalSeconds, 1)
            })
            .ToList();
        // Unlike the solver status tool, this keeps every entry UiBlockLog returns, sorted newest
        // first, each with its age in seconds.
        var recentBlocks = UiBlockLog.Recent()
            .OrderByDescending(b => b.AtUtc)
            .Select(b => new
            {
                label = b.Label,
                ms = Math.Round(b.Ms, 0),
                atUtc = b.AtUtc.ToString("o"),
                ageSec = Math.Round((nowUtc - b.AtUtc).TotalSeconds, 1)
            })
            .ToList();

        bool includeLogs = request.Get<bool?>("includeLogs") ?? true;
        // The count defaults to 60 and is clamped to the range 1 to 300. For example, 0 becomes 1
        // and 500 becomes 300.
        int logLines = request.Get<int>("logLineCount", 60);
        if (logLines < 1) logLines = 1;
        if (logLines > 300) logLines = 300;

        // A task flag alone marks the thread busy here, even if toolName is null. recentLogLines
        // is null when includeLogs is false.
        return Task.FromResult(ToolResponse.Ok(new
        {
            uiTask = hasTask
                ? (object)new { state = "busy", tool = toolName, runningSec = Math.Round((nowUtc - startedAtUtc).TotalSeconds, 1) }
                : new { state = "idle" },
            lastUiIdle = new
            {
                atUtc = lastUiIdleUtc.ToString("o"),
                gapSecondsAgo = Math.Round(idleGapSec, 1),
                suspectedBlocked = idleGapSec > 10.0
            },
            recentUiDispatchTimeouts = recentTimeouts,
            recentLongUiBlocks = recentBlocks,
            longUiBlockThresholdMs = UiBlockLog.ThresholdMs,
            recentTasks = host.GetRecentTasks().Count,
            recentLogLines = includeLogs ? DiagLog.GetRecentLines(logLines) : null
        }));
    }
}
