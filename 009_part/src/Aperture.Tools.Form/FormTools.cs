/*
 * Reports the state of every loaded Shell host, optionally narrowed to one form id, together with
 * display-mode health and a fixed build flavor. ExecuteAsync reads the registrar's host map,
 * collects each matching host's snapshot, and then asks DisplayModeHealthHub for the installed
 * status of each display mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Aperture.Core;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;

namespace Aperture.Tools.Form;

/// <summary>
/// Read the full state of all loaded Shell panels (e.g. Shadow Study).
/// Returns every node's parameters + computed output values so an agent can
/// inspect and reason about the current shadow study without guessing.
/// </summary>
public sealed class ShellStateTool : ITool
{
    public string Name => "get_shell_state";
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.MainThread;
    public string Description =>
        "Get the full state of all loaded Shell panels (e.g. Shadow Study). " +
        "Returns every node's parameters and computed output values. " +
        "Use this to inspect the current location, schedule, layers, output settings, etc.";

    public object InputSchema => new
    {
        type = "object",
        properties = new
        {
            shellId = new { type = "string", description = "Optional: specific shell formId to query. Omit to get all shells." }
        }
    };

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        // A null filter means every host is returned. A filter that matches no host gives an empty
        // shells list, not an error.
        var filterFormId = request.Get<string?>("shellId", null);
        var hosts        = ShellRegistrar.AllHosts;

        // This early reply has only shells and message; it carries no buildFlavor or displayModes
        // field.
        if (hosts.Count == 0)
            return Task.FromResult(ToolResponse.Ok(new { shells = Array.Empty<object>(), message = "No shells loaded." }));

        var results = new List<object>();

        // The registrar is iterated as key/value pairs; only the host is used, and matching is
        // case-insensitive on its Schema.FormId.
        foreach (var (_, host) in hosts)
        {
            // Optional filter by shell ID
            if (filterFormId != null && !host.Schema.FormId.Equals(filterFormId, StringComparison.OrdinalIgnoreCase))
                continue;

            results.Add(host.GetStateSnapshot());
        }

        var displayModes = DisplayModes();
        return Task.FromResult(ToolResponse.Ok(new { buildFlavor = BuildFlavor, displayModes, shells = results }));
    }

    private static object? DisplayModes()
    {
        // A null reading makes displayModes serialise as null. A non-null empty list reports
        // allInstalled as true, because All on an empty sequence is true.
        var model = DisplayModeHealthHub.Read();
        if (model == null) return null;
        return new
        {
            allInstalled = model.All(m => m.Installed),
            modes = model.Select(m => new { name = m.Name, installed = m.Installed })
        };
    }

    /// <summary>
    /// This always returns "Public".
    /// </summary>
    private static string BuildFlavor
    {
        get
        {
            return "Public";
        }
    }
}
