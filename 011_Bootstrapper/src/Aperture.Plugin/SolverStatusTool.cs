/*
 * Builds a status snapshot for an agent from McpServerHost, the static NodeProgressState and
 * SolverProgressState, and UiBlockLog. It reports the current MCP task, the gap since the last UI
 * idle pulse, recent tasks, dispatch timeouts and UI blocks, plus frame-capture progress. When no
 * host instance exists, it returns a reduced shape: the idle state, an unknown heartbeat, empty
 * timeouts, any capture progress, and null recentTasks. The solver and UI-block sections appear
 * only when a host exists.
 */
using Aperture.Core;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Core.Progress;

namespace Aperture.Plugin;

/// <summary>
/// Returns the current state of Rhino — whether something is running on the UI thread,
/// whether we're still capturing frames, or what recently happened.
/// Always responds even when Rhino is busy with a capture.
/// </summary>
public sealed class SolverStatusTool : ITool
{
    public string Name => "get_solver_status";
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.UiThread;
    public string Description =>
        "Shows what Rhino is doing right now: UI thread state (idle/busy), current running tool + elapsed time, " +
        "capture progress, and recent tool execution history with durations. " +
        "Always responds, even during captures. " +
        "captureProgress is only populated during batch captures (multiple frames). " +
        "For single captures, use nodegraph_trigger (which waits for completion) then check get_command_line for the output file path.";

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        var host = McpServerHost.Instance;

        object? uiThread     = null;
        List<object>? recent = null;
        object? captureProgress = null;

        // Capture progress is added only while NodeProgressState reports a run. Otherwise the
        // field stays null in both response shapes.
        if (Aperture.NodeGraph.Core.Progress.NodeProgressState.IsRunning)
        {
            captureProgress = new
            {
                active       = true,
                progress     = Aperture.NodeGraph.Core.Progress.NodeProgressState.Progress,
                completed    = Aperture.NodeGraph.Core.Progress.NodeProgressState.CompletedItems,
                total        = Aperture.NodeGraph.Core.Progress.NodeProgressState.TotalItems,
                display      = $"{Aperture.NodeGraph.Core.Progress.NodeProgressState.CompletedItems} / {Aperture.NodeGraph.Core.Progress.NodeProgressState.TotalItems} frames"
            };
        }

        if (host != null)
        {
            var (toolName, startedAtUtc, hasTask) = host.GetCurrentTaskInfo();
            var nowUtc = DateTime.UtcNow;

            // "Is the UI thread alive?" heartbeat — distinct from hasTask (work
            // running). Gap keeps growing between idle pulses while a tool
            // blocks the main thread, whether or not an MCP task is attributed.
            var lastUiIdleUtc = host.GetLastUiIdleUtc();
            // Clamped at zero so an idle stamp later than nowUtc reads as 0 rather than negative.
            // For example, a last pulse 12.3 s ago gives 12.3 and later flags suspectedBlocked.
            var idleGapSec = Math.Max(0.0, (nowUtc - lastUiIdleUtc).TotalSeconds);

            // The busy report needs both an attributed task and a tool name. Otherwise uiThread
            // stays null and is reported as idle below.
            if (hasTask && toolName is not null)
            {
                var elapsed = nowUtc - startedAtUtc;
                uiThread = new { state = "busy", tool = toolName, running = $"{elapsed.TotalSeconds:F1}s" };
            }

            var list = host.GetRecentTasks();
            // Durations are rounded to whole milliseconds and end times show wall-clock time only.
            recent = list.Select(t => (object)new
            {
                tool     = t.Tool,
                status   = t.Status,
                duration = $"{t.DurationMs:F0}ms",
                ended    = t.CompletedAt.ToString("HH:mm:ss")
            }).ToList();

            // Each timeout carries its age relative to the same nowUtc, so all ages in one
            // response share one reference time.
            var timeouts = host.GetRecentUiDispatchTimeouts()
                .Select(t => (object)new
                {
                    tool = t.Tool,
                    waited = $"{t.WaitedMs:F0}ms",
                    at = t.AtUtc.ToString("HH:mm:ss"),
                    ageSec = $"{(nowUtc - t.AtUtc).TotalSeconds:F1}s"
                })
                .ToList();

            // recentUiBlocks keeps the five newest entries by AtUtc, whatever their duration.
            return Task.FromResult(ToolResponse.Ok(new
            {
                uiThread = uiThread ?? (object)new { state = "idle" },
                lastUiIdle = new
                {
                    atUtc = lastUiIdleUtc.ToString("o"),
                    gapSecondsAgo = Math.Round(idleGapSec, 1),
                    // Over ~10s with no idle pulse, Rhino's UI thread is stuck inside work.
                    suspectedBlocked = idleGapSec > 10.0
                },
                solverProgress = new
                {
                    active         = SolverProgressState.IsRunning,
                    currentNode    = SolverProgressState.CurrentNodeDisplay,
                    completedNodes = SolverProgressState.CompletedNodes,
                    totalNodes     = SolverProgressState.TotalNodes,
                    elapsed        = Math.Round(SolverProgressState.ElapsedSeconds, 1)
                },
                recentUiDispatchTimeouts = timeouts,
                // Sampled blocking operations on the UI thread (UiBlockLog) —
                // the per-tool durations above are wall-clock including this.
                recentUiBlocks = UiBlockLog.Recent()
                    .OrderByDescending(b => b.AtUtc)
                    .Take(5)
                    .Select(b => (object)new
                    {
                        label = b.Label,
                        ms = $"{b.Ms:F0}ms",
                        at = b.AtUtc.ToString("HH:mm:ss")
                    })
                    .ToList(),
                captureProgress = captureProgress,
                recentTasks = recent
            }));
        }

        // Reached only when McpServerHost.Instance is null. recent is still null here, so
        // recentTasks serializes as null rather than an empty list.
        return Task.FromResult(ToolResponse.Ok(new
        {
            uiThread = uiThread ?? (object)new { state = "idle" },
            lastUiIdle = new { state = "unknown" },
            recentUiDispatchTimeouts = Array.Empty<object>(),
            captureProgress = captureProgress,
            recentTasks = recent
        }));
    }
}
