/*
 * Reports whether BIM context can be read and what it holds, as a graph node. Execute resolves one
 * source from ScenePath (the export file when non-blank, otherwise the current host or a source
 * reporting nothing) and probes it. It also checks the licence entitlement. Available is true only
 * when the probe succeeds and there is no refusal, and that same flag gates the two JSON helpers.
 * Those helpers resolve the source again and return empty JSON when access is denied or listing
 * fails. ScenePath is passed through unchanged to the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Reports whether a BIM host is available to read from, and what it holds.
/// </summary>
[NodeComponent(Category = "BIM", Subcategory = "Source",
    Description = "Reports whether a BIM host (e.g. Revit) is available to read context from.")]
public sealed class BimDetectNode : IAlwaysDirtyNode
{
    public string NodeTypeId => "bim.source.detect";
    public string DisplayName => "BIM Source";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var scene = ctx.Get<string>("ScenePath", "") ?? "";
        var source = BimSourceResolver.Resolve(scene);
        var probe = source.Probe();

        // A host without an entitlement is not reported as available.
        var refusal = BimEntitlement.Refusal(ctx.RuntimeLicenseToken);
        // When this is false, Sources is "[]" and FilterValues is "{}", so a session without an
        // entitlement never lists the host's contents.
        var granted = probe.Available && refusal is null;

        // HostPresent is true when the probe names a host other than "None" or an adapter note
        // exists, so it can be true while Available is false, for example when the licence
        // refuses.
        return NodeResult.Ok(new Dictionary<string, object>
        {
            ["Available"] = granted,
            ["Entitled"] = refusal is null,
            ["HostPresent"] = probe.HostName != "None"
                              || !string.IsNullOrWhiteSpace(BimHost.AdapterNote),
            ["Sources"] = SourcesJson(scene, granted),
            ["FilterValues"] = FilterValuesJson(scene, granted),
            ["ScenePath"] = scene,
            ["HostName"] = probe.HostName,
            ["DocumentKey"] = probe.DocumentKey ?? "",
            ["Status"] = Status(probe, refusal),
        });
    }

    /// <summary>The sources the host holds, for the picker.</summary>
    private static string SourcesJson(string scenePath, bool available)
    {
        if (!available) return "[]";
        try
        {
            var source = BimSourceResolver.Resolve(scenePath);
            var sources = source.ListSources(new BimReadOptions(), default);
            // Each source becomes an object with key, name, lowercased kind and note ("" when
            // null). An exception while resolving or listing is logged and yields "[]", so the
            // node still returns Ok.
            return System.Text.Json.JsonSerializer.Serialize(sources.Select(s => new Dictionary<string, object?>
            {
                ["key"] = s.Key,
                ["name"] = s.DisplayName,
                ["kind"] = s.Kind.ToString().ToLowerInvariant(),
                ["note"] = s.Note ?? "",
            }));
        }
        catch (Exception ex) { DiagLog.Info("[BIM] could not list sources: " + ex.Message); return "[]"; }
    }

    /// <summary>
    /// The values the host offers for each filter kind — rendered as checkboxes, so the
    /// user chooses out of what the host holds rather than typing a name
    /// from memory.
    /// </summary>
    private static string FilterValuesJson(string scenePath, bool available)
    {
        if (!available) return "{}";
        try
        {
            var source = BimSourceResolver.Resolve(scenePath);
            var values = source.ListFilterValues(new BimReadOptions(), default);
            var body = new Dictionary<string, object>();
            // Filter kinds whose value list is null or empty are dropped, and keys are lowercased
            // enum names, so a host with no values gives "{}".
            foreach (var kv in values)
                if (kv.Value is { Count: > 0 }) body[kv.Key.ToString().ToLowerInvariant()] = kv.Value;
            return System.Text.Json.JsonSerializer.Serialize(body);
        }
        catch (Exception ex) { DiagLog.Info("[BIM] could not list filter values: " + ex.Message); return "{}"; }
    }

    /// <summary>
    /// Order matters: a missing host reports its probe reason, or "No BIM host.", even if the
    /// licence also refuses. The refusal text appears only once the host is available.
    /// </summary>
    private static string Status(BimProbe probe, string? refusal)
    {
        if (!probe.Available)
            return probe.Reason ?? "No BIM host.";
        if (refusal is not null)
            return refusal;
        return $"{probe.HostName} — {probe.DocumentKey}";
    }

    /// <summary>
    /// ScenePath is the only input, and a blank or absent value means the host is read.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("ScenePath", "Text", false, true)
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Available", "Boolean", false, false),
        new PortDefinition("Entitled", "Boolean", false, false),
        new PortDefinition("HostPresent", "Boolean", false, false),
        new PortDefinition("HostName", "Text", false, false),
        new PortDefinition("DocumentKey", "Text", false, false),
        new PortDefinition("Status", "Text", false, false),
        new PortDefinition("Sources", "Text", false, false),
        new PortDefinition("FilterValues", "Text", false, false),
        new PortDefinition("ScenePath", "Text", false, false),
    };
}
