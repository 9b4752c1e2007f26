/*
 * Turns an upstream shadow-area result into a collapsible form section and a viewport overlay.
 * Each run reads the node's toggles, publishes the areas to the export hub, restores the saved
 * expand/collapse map, configures the live form and the viewport conduit, and serializes state,
 * unit factor, filters and a caster → receiver → region tree into the fragment value.
 * BuildTreePayload both shapes that tree and collects string-keyed hover entries, handing the
 * whole set to the hover registry in one Publish call at its end. ReduceToInput runs the other
 * way, stripping a live form value back to its expand map; State and FormPayload are the JSON
 * shape both paths read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Form",
    Description = "Expandable shadow-area breakdown + viewport overlay toggle.")]
public sealed class ShadowAreasSectionNode : IDerivedFormValue, IFormInputNode
{
    /// <summary>
    /// Case-insensitive names let payload keys match the lowercase State and FormPayload properties
    /// whatever casing the form sends; output is compact.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public string NodeTypeId => "shadow.form.shadow-areas-section";
    public string DisplayName => "Shadow Areas Section";

    /// <summary>
    /// Execute reads each of these by name through ctx.Get, passing its own fallback values there.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Areas",             "SsShadowAreas", false, true, null,  false, null),
        new PortDefinition("Show",              "Boolean",       false, true, true,  false, null),
        new PortDefinition("LabelSize",         "Number",        false, true, 1.0,   false, null),
        new PortDefinition("IncludeHorizontal", "Boolean",       false, true, true,  false, null),
        new PortDefinition("IncludeVertical",   "Boolean",       false, true, true,  false, null),
        new PortDefinition("IncludeAngled",     "Boolean",       false, true, true,  false, null),
        new PortDefinition("Visible",           "Boolean",       false, true, null,  false, null),
        new PortDefinition("Enabled",           "Boolean",       false, true, null,  false, null),
        new PortDefinition("HasAnalyzed",       "Boolean",       false, true, true,  false, null),
    };

    /// <summary>
    /// Splits caster and receiver names into group parts and joins the ancestor paths of receiver
    /// names.
    /// </summary>
    internal const string LayerPathSeparator = "::";

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("fragment", "FormFragment", false, false, null, false, null),
    };

    /// <summary>
    /// Reduces the live form value to its persisted expand/collapse state.
    /// Returns null when the value is empty, unreadable or nothing is expanded.
    /// </summary>
    public object? ReduceToInput(object? liveValue)
    {
        // Accepts a raw string or a JSON string element; any other value, including a JSON object,
        // gives null.
        var json = liveValue is string s ? s
                 : liveValue is JsonElement je && je.ValueKind == JsonValueKind.String ? je.GetString()
                 : null;
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var payload = JsonSerializer.Deserialize<FormPayload>(json, _jsonOpts);
            var state = payload?.state;
            // A missing state or an empty expanded map persists nothing; for example
            // {"state":{"expanded":{}}} reduces to null.
            if (state == null || state.expanded.Count == 0) return null;
            // Only state is re-serialized, so unit, factor, filters and tree from the live value
            // are dropped and the result looks like {"state":{"expanded":{...}}}.
            return JsonSerializer.Serialize(
                new { state },
                _jsonOpts);
        }
        catch { return null; }
    }

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Hook Rhino's hover events so panel hovers can highlight geometry.
        SsAreasHoverRegistry.EnsureHooked();

        // The section is visible only when both Visible and HasAnalyzed are true.
        var visible    = ctx.Get<bool>("Visible", true) && ctx.Get<bool>("HasAnalyzed", true);
        var enabled    = ctx.Get<bool>("Enabled", true);
        var show       = ctx.Get<bool>("Show", true);
        var labelScale = ctx.Get<double>("LabelSize", 1.0);
        var includeH   = ctx.Get<bool>("IncludeHorizontal", true);
        var includeV   = ctx.Get<bool>("IncludeVertical", true);
        var includeA   = ctx.Get<bool>("IncludeAngled", true);

        // Null here clears the conduit below and makes BuildTreePayload clear the hover registry
        // and return no casters.
        var areas = ctx.Get<SsShadowAreas?>("Areas", null);

        // Publish the upstream payload to the static export hub.
        SsAreasExportHub.Publish(areas);

        // Restore the persisted expand/collapse map from the form value.
        var formVal = ctx.GetFormValue<string?>(null);
        State state;
        try
        {
            // A missing or malformed form value falls back to an empty State, so the panel opens
            // collapsed instead of the run failing.
            state = string.IsNullOrEmpty(formVal)
                ? new State()
                : JsonSerializer.Deserialize<FormPayload>(formVal, _jsonOpts)?.state ?? new State();
        }
        catch { state = new State(); }

        // Areas arrive in model units squared; convert them to square metres
        // for display.
        var doc           = RhinoDoc.ActiveDoc;
        // UnitScale gives metres per model unit, squared for areas: in millimetres the scale is
        // 0.001 and the factor 1e-6, so 2,000,000 mm² shows as 2 m². With no active document the
        // factor stays 1.
        double toMeters   = doc == null ? 1.0 : RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        double areaFactor = toMeters * toMeters;

        SsAreasLiveForm.Configure(
            ctx.NodeId,
            unit:              "m²",
            areaToM:           areaFactor,
            includeHorizontal: includeH,
            includeVertical:   includeV,
            includeAngled:     includeA);

        // Drive the viewport highlights; clear them when hidden or without data.
        if (show && areas != null)
            SsShadowAreasConduit.Instance.Set(areas, "m²", areaFactor, areas.OccluderMesh, labelScale);
        else
            SsShadowAreasConduit.Instance.Clear();

        // The restored state goes back out with the data, so expand/collapse survives
        // re-execution; ReduceToInput later cuts this payload back to state alone.
        string formData = JsonSerializer.Serialize(new
        {
            state,
            unit = "m²",
            factor = areaFactor,
            filters = new { horizontal = includeH, vertical = includeV, angled = includeA },
            tree = BuildTreePayload(areas, includeH, includeV, includeA),
        }, _jsonOpts);

        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: "shadow.form.shadow-areas-section",
            Role: "section",
            Value: formData,
            Params: new Dictionary<string, object?> { ["label"] = "Shadow Areas" },
            Meta: new Dictionary<string, object?>
            {
                ["enabled"] = enabled,
                ["visible"] = visible,
                ["order"]   = ctx.Get<int>("Order", 0),
            },
            Children: Array.Empty<FormFragment>(),
            AddCommand: null);

        return NodeResult.Ok(new Dictionary<string, object?> { ["fragment"] = fragment });
    }

    /// <summary>
    /// Builds the caster → receiver → region tree for the panel and refreshes
    /// the hover registry with the preview rings of every tree node.
    /// </summary>
    internal static object BuildTreePayload(
        SsShadowAreas? areas,
        bool includeHorizontal,
        bool includeVertical,
        bool includeAngled)
    {
        // With no areas the registry is emptied so no hover entries from an earlier run stay live.
        if (areas == null)
        {
            SsAreasHoverRegistry.Clear();
            return new { casters = Array.Empty<object>() };
        }

        // The generation keeps region keys unique across builds and idCounter numbers them within
        // one build, giving keys such as "g:7:0", "g:7:1".
        int gen          = SsAreasHoverRegistry.NextGeneration();
        int idCounter    = 0;
        var published    = new Dictionary<string, SsAreasHoverRegistry.Entry>();
        var casterList   = new List<object>(areas.ByCasterLayer.Count);

        foreach (var casterData in areas.ByCasterLayer)
        {
            // Black is the fallback handed to FromHex. Each channel is scaled to 40% and
            // truncated: a fill of (192,128,64) becomes (76,51,25). The line width is one more
            // than the caster's stroke weight.
            var mass     = ColorHelper.FromHex(casterData.Caster.ShadowFill, Color.Black);
            var thumbCol = Color.FromArgb(255, (int)(mass.R * 0.4), (int)(mass.G * 0.4), (int)(mass.B * 0.4));
            int thumbLw  = casterData.Caster.ShadowStrokeWeight + 1;

            var casterPreview = new List<Polyline>();
            var receiverList  = new List<object>(casterData.ByReceiver.Count);
            double casterArea = 0;

            // Accumulator per ::-joined ancestor path of the receiver names.
            var sfxGroupPreviews = new Dictionary<string, List<Polyline>>();

            foreach (var recvEntry in casterData.ByReceiver)
            {
                // Regions without a receiver fall under "Ground".
                string receiverKey = recvEntry.Receiver?.Name ?? "Ground";
                // A name without "::" yields one part, so it feeds no ancestor paths below.
                string[] groupParts = receiverKey.Split(LayerPathSeparator);

                // Union of rings across every region in this receiver's bucket.
                var keyPreview = new List<Polyline>();
                // Per-orientation unions for this receiver's bucket.
                var keyByOri   = new Dictionary<string, List<Polyline>>();
                // Per-receiver-object unions, overall and per orientation.
                var receiverPreviews    = new Dictionary<string, List<Polyline>>();
                var receiverOriPreviews = new Dictionary<(string recvId, string orientation), List<Polyline>>();

                var regions = new List<object>(recvEntry.Regions.Count);
                double recvArea = 0;

                // Orientations other than the three named ones always pass.
                bool PassesFilter(string orientation) => orientation switch
                {
                    "horizontal" => includeHorizontal,
                    "vertical"   => includeVertical,
                    "angled"     => includeAngled,
                    _            => true,
                };

                var passingRegions = recvEntry.Regions.Where(r => PassesFilter(r.Orientation)).ToList();

                // Horizontal regions come first, then vertical, then all others, each group sorted
                // by largest area first.
                foreach (var region in passingRegions
                    .OrderBy(r => r.Orientation switch { "horizontal" => 0, "vertical" => 1, _ => 2 })
                    .ThenByDescending(r => r.Area))
                {
                    string? hoverKey = null;
                    // A region without rings is still listed and added to the totals, but gets a
                    // null hoverKey and adds nothing to any preview.
                    if (region.WorldRings is { Count: > 0 })
                    {
                        hoverKey = $"g:{gen}:{idCounter++}";
                        published[hoverKey] = new SsAreasHoverRegistry.Entry(
                            new List<Polyline>(region.WorldRings),
                            thumbCol,
                            thumbLw);
                        keyPreview.AddRange(region.WorldRings);

                        if (!keyByOri.TryGetValue(region.Orientation, out var oriList))
                            keyByOri[region.Orientation] = oriList = new List<Polyline>();
                        oriList.AddRange(region.WorldRings);

                        // Only regions that carry a receiver object id feed the per-object
                        // previews.
                        if (region.ReceiverObjectId is { } rIdForAcc)
                        {
                            if (!receiverPreviews.TryGetValue(rIdForAcc, out var wl))
                                receiverPreviews[rIdForAcc] = wl = new List<Polyline>();
                            wl.AddRange(region.WorldRings);

                            if (!receiverOriPreviews.TryGetValue((rIdForAcc, region.Orientation), out var wlOri))
                                receiverOriPreviews[(rIdForAcc, region.Orientation)] = wlOri = new List<Polyline>();
                            wlOri.AddRange(region.WorldRings);
                        }
                    }

                    regions.Add(new
                    {
                        area         = region.Area,
                        orientation  = region.Orientation,
                        hoverKey,
                        receiver        = region.ReceiverObjectId,
                        receiverLabel   = region.ReceiverObjectLabel,
                    });
                    // Totals stay in model units squared; the factor travels beside the tree in
                    // the form data.
                    recvArea += region.Area;
                }

                // Drop receiver buckets left empty by the filter.
                if (regions.Count == 0) continue;

                // Key prefixes: r is the whole receiver bucket, b a bucket per orientation or per
                // object and orientation, o a bucket per receiver object, c the caster and rg an
                // ancestor group. Keys are built from names, so equal names overwrite one
                // another's entries.
                if (keyPreview.Count > 0)
                {
                    published[$"r:{casterData.Caster.Name}|{receiverKey}"] =
                        new SsAreasHoverRegistry.Entry(keyPreview, thumbCol, thumbLw);
                    casterPreview.AddRange(keyPreview);

                    foreach (var kvp in keyByOri)
                        published[$"b:{casterData.Caster.Name}|{receiverKey}|{kvp.Key}"] =
                            new SsAreasHoverRegistry.Entry(kvp.Value, thumbCol, thumbLw);

                    foreach (var kvp in receiverPreviews)
                        published[$"o:{casterData.Caster.Name}|{receiverKey}|{kvp.Key}"] =
                            new SsAreasHoverRegistry.Entry(kvp.Value, thumbCol, thumbLw);

                    foreach (var kvp in receiverOriPreviews)
                        published[$"b:{casterData.Caster.Name}|{receiverKey}|{kvp.Key.recvId}|{kvp.Key.orientation}"] =
                            new SsAreasHoverRegistry.Entry(kvp.Value, thumbCol, thumbLw);

                    // Feed every ancestor path (e.g. "A", "A::B" for "A::B::C").
                    for (int i = 1; i < groupParts.Length; i++)
                    {
                        var ancestorPath = string.Join(LayerPathSeparator, groupParts, 0, i);
                        if (!sfxGroupPreviews.TryGetValue(ancestorPath, out var list))
                            sfxGroupPreviews[ancestorPath] = list = new List<Polyline>();
                        list.AddRange(keyPreview);
                    }
                }

                receiverList.Add(new
                {
                    groupName    = receiverKey,
                    groupParts,
                    fillHex      = recvEntry.Receiver?.MassFill ?? "#888888",
                    totalArea    = recvArea,
                    count        = regions.Count,
                    regions,
                });
                casterArea += recvArea;
            }

            // Drop casters with no surviving regions (filter emptied them out).
            if (receiverList.Count == 0 && casterData.ByReceiver.Count > 0) continue;

            // Caster-level preview = union of every receiver bucket under this caster.
            if (casterPreview.Count > 0)
                published[$"c:{casterData.Caster.Name}"] =
                    new SsAreasHoverRegistry.Entry(casterPreview, thumbCol, thumbLw);

            // Reaching here means the caster kept at least one receiver bucket or had none to
            // start with; the latter is listed with an empty receivers array and zero area.
            var caster = casterData.Caster;
            // Each ancestor group under this caster gets a hover entry joining the rings of every
            // receiver bucket beneath it.
            foreach (var kvp in sfxGroupPreviews)
                published[$"rg:{caster.Name}|{kvp.Key}"] =
                    new SsAreasHoverRegistry.Entry(kvp.Value, thumbCol, thumbLw);

            // group splits the caster name on "::" the same way receiver names are split.
            casterList.Add(new
            {
                name         = casterData.Caster.Name,
                group        = casterData.Caster.Name.Split(LayerPathSeparator),
                fillHex      = casterData.Caster.MassFill,
                strokeHex    = casterData.Caster.ShadowStroke,
                totalArea    = casterArea,
                receivers    = receiverList,
            });
        }

        // Swap the live registry in one step.
        SsAreasHoverRegistry.Publish(published);

        // An anonymous object that Execute serializes into the form data under "tree".
        return new { casters = casterList };
    }

    /// <summary>
    /// Maps panel node keys to whether they are expanded; the lowercase property name matches the
    /// JSON key.
    /// </summary>
    private sealed class State
    {
        public Dictionary<string, bool> expanded { get; set; } = new();
    }

    private sealed class FormPayload
    {
        /// <summary>
        /// Null when the JSON has no state key; both readers then fall back to null or a new State.
        /// </summary>
        public State? state { get; set; }
    }
}
