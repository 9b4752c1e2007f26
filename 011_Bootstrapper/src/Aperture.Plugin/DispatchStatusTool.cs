/*
 * Gives read-only access to the held-dispatch store. With no ticket it returns every entry from
 * the store's snapshot, in the order Snapshot yields them. With a ticket it looks up that single
 * entry. Both paths pass entries through Shape, so a listed item and a single lookup carry the
 * same fields.
 */
using Aperture.Core.Dispatch;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;

namespace Aperture.Plugin;

/// <summary>
/// Resolves a held mutation ticket. A mutation that returns status "held" is still queued on the UI
/// thread — it is not failed — and this tool retrieves its eventual outcome so the mutation never
/// needs to be retried.
/// </summary>
public sealed class DispatchStatusTool : ITool
{
    public string Name => "get_dispatch_status";

    public ToolThreadingMode ThreadingMode => ToolThreadingMode.Management;

    public string Description =>
        "Resolves a held mutation. When a graph-mutation tool returns status='held' with a ticket " +
        "(the UI thread was blocked; the mutation is queued, not failed), call this with that ticket: " +
        "pending means still queued — wait, never retry the mutation; completed returns the " +
        "mutation's real response (success or error) exactly as the original call would have. " +
        "Without a ticket, lists all held dispatches, newest first.";

    public object InputSchema => new
    {
        type = "object",
        properties = new
        {
            ticket = new
            {
                type = "string",
                description = "Ticket from a status='held' response. Omit to list all held dispatches."
            }
        }
    };

    /// <summary>
    /// The work is synchronous, so results are wrapped in completed tasks and the cancellation
    /// token is not consulted.
    /// </summary>
    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken cancellationToken = default)
    {
        var ticket = request.Get<string>("ticket");

        // A blank or whitespace-only ticket is treated as absent and falls through to the full
        // listing.
        if (string.IsNullOrWhiteSpace(ticket))
        {
            var list = HeldDispatchStore.Snapshot().Select(Shape).ToList();
            return Task.FromResult(ToolResponse.Ok(new
            {
                dispatches = list,
                count = list.Count
            }));
        }

        // A null lookup is reported as a failure, never as pending, so an unknown ticket cannot be
        // mistaken for a mutation still in the queue.
        var held = HeldDispatchStore.Get(ticket!);
        if (held == null)
        {
            return Task.FromResult(ToolResponse.Fail(
                $"Unknown dispatch ticket '{ticket}' — tickets are pruned after ~100 completed dispatches."));
        }

        return Task.FromResult(ToolResponse.Ok(Shape(held)));
    }

    /// <summary>
    /// Status comes only from IsCompleted. While pending, completedUtc and outcome are null.
    /// Timestamps use the round-trip "O" format, such as 2024-01-01T00:00:00.0000000Z for a UTC
    /// value.
    /// </summary>
    private static object Shape(HeldDispatch h) => new
    {
        ticket = h.Ticket,
        tool = h.Tool,
        status = h.IsCompleted ? "completed" : "pending",
        startedUtc = h.StartedUtc.ToString("O"),
        completedUtc = h.CompletedUtc?.ToString("O"),
        outcome = h.Outcome == null
            ? null
            : new
            {
                success = h.Outcome.Success,
                result = h.Outcome.Result,
                error = h.Outcome.Error
            }
    };
}
