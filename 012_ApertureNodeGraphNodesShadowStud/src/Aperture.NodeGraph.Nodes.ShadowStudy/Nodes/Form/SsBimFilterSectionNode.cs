using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

/// <summary>
/// The jurisdiction's categories, rendered as pickable rows via <see cref="SsBimFilterRows"/>,
/// together with the Save/Load setup menus, the ingest clear action and the document-units card.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Form",
    Description = "The jurisdiction's categories, each asking which BIM geometry it is.")]
public sealed class SsBimFilterSectionNode : INode, IFormInputNode, IFormActionHandler
{
    /// <summary>
    /// These ids must match the action ids the panel sends to ExecuteAction.
    /// </summary>
    internal const string LoadSetupAction = "bim-setup-load";
    internal const string SaveSetupAction = "bim-setup-save";
    internal const string ClearSetupAction = "bim-setup-clear";
    internal const string SetMillimetresAction = "bim-units-mm";
    internal const string SetMetresAction = "bim-units-m";
    /// <summary>
    /// ClearSetup writes false into this node's form value.
    /// </summary>
    private const string FollowNodeId = "bim-follow";

    /// <summary>
    /// This holds the form value from the last Execute. Actions fall back to it when their args
    /// carry no "value".
    /// </summary>
    private string _stored = "";

    public string NodeTypeId => "shadow.form.bim-rules";
    public string DisplayName => "Form: BIM Categories";

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Categories", PortType.Text, IsOptional: true),
        new PortDefinition("Available", PortType.Boolean, IsOptional: true),
        new PortDefinition("HostName", PortType.Text, IsOptional: true),
        new PortDefinition("Status", PortType.Text, IsOptional: true),
        new PortDefinition("Values", PortType.Text, IsOptional: true),
        new PortDefinition("Visible", PortType.Boolean, IsOptional: true),
        new PortDefinition("Enabled", PortType.Boolean, IsOptional: true),
        new PortDefinition("Label", PortType.Text, IsOptional: true),
        new PortDefinition("IngestNodeId", PortType.Text, IsOptional: true),
        new PortDefinition("Style", PortType.Style, IsOptional: true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Rules", PortType.Text, false, false),
        new PortDefinition("RuleCount", PortType.Integer, false, false),
        new PortDefinition("fragment", PortType.FormFragment, false, false),
    };

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var categories = SsBimFilterRows.ParseCategories(ctx.Get("Categories", "") ?? "");

        _stored = ctx.GetFormValue<string>("") ?? "";
        var rules = BimFilterRulesJson.Parse(_stored, out var unreadable);
        var origin = BimFilterRulesJson.OriginOf(_stored);

        var tally = ReadTally();
        // The fragment value carries the origin, but the Rules output is written without one.
        var fragment = new FormFragment(
            ctx.NodeId, NodeTypeId, "section",
            BimFilterRulesJson.ToJson(rules, origin),
            new Dictionary<string, object>
            {
                ["label"] = ctx.Get("Label", "BIM model"),
                ["available"] = ctx.Get("Available", false),
                ["hostName"] = ctx.Get("HostName", "") ?? "",
                ["status"] = ctx.Get("Status", "") ?? "",
                ["ingestNodeId"] = ctx.Get("IngestNodeId", "") ?? "",

                // Read at every refresh, so a setup saved since the last one is listed.
                ["setup"] = SetupParams(rules, origin, ListSetups()),

                ["categories"] = SsBimFilterRows.BuildCategories(rules, categories, tally),
                ["rules"] = SsBimFilterRows.Build(rules, categories),

                // Indices of the rules with no category to file under.
                ["orphanRules"] = rules
                    .Select((r, i) => (r, i))
                    .Where(p => !p.r.Excludes && string.IsNullOrWhiteSpace(p.r.Category))
                    .Select(p => (object)p.i)
                    .ToList(),

                ["kinds"] = SsBimFilterRows.Kinds(),
                ["ops"] = SsBimFilterRows.Ops(),
                ["values"] = SsBimFilterRows.ParseValues(ctx.Get("Values", "") ?? ""),
                ["excludeKey"] = "!exclude",
                ["needsJurisdiction"] = categories.Count == 0,
                ["unreadable"] = unreadable,
                ["unitsUsable"] = UnitsAreUsable(),
                ["docUnits"] = DocUnitsLabel(),
                ["unitActions"] = GetActions().Select(a => (object)new Dictionary<string, object>
                {
                    ["id"] = a.Id, ["label"] = a.Label,
                    ["title"] = a.Description ?? "",
                    ["style"] = a.Style ?? "secondary",
                }).ToList(),
            },
            new Dictionary<string, object>
            {
                ["enabled"] = ctx.Get("Enabled", true),
                ["visible"] = ctx.Get("Visible", true),
                ["order"] = ctx.Get("Order", 0),
            }, Array.Empty<FormFragment>(), null);

        return NodeResult.Ok(new Dictionary<string, object>
        {
            ["Rules"] = BimFilterRulesJson.ToJson(rules),
            ["RuleCount"] = rules.Count,
            ["fragment"] = fragment,
        });
    }

    public FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc? doc)
    {
        // Every id not matched above goes to ExecuteUnitsAction, which fails unknown ids with
        // "Unknown action".
        return actionId switch
        {
            LoadSetupAction => LoadSetup(args),
            SaveSetupAction => SaveSetup(args),
            ClearSetupAction => ClearSetup(args, doc),
            _ => ExecuteUnitsAction(actionId, doc),
        };
    }

    /// <summary>
    /// What the Save and Load menus need, read fresh at every refresh.
    /// </summary>
    /// <remarks>
    /// <c>modified</c> is decided here, against the rules in hand. The stored rules carry their
    /// own origin, and the setup is searched for by its id.
    /// </remarks>
    internal static Dictionary<string, object> SetupParams(
        IReadOnlyList<BimFilterRule> rules, BimRuleOrigin? origin, BimSetupListing listing)
    {
        // If ListSetups fell back to an empty listing, every origin reports missing and not
        // updatable.
        var setup = origin is null
            ? null
            : listing.Setups.FirstOrDefault(s => s.Id == origin.Id);

        return new()
        {
            ["origin"] = origin is null ? null : new Dictionary<string, object>
            {
                ["id"] = origin.Id,
                ["name"] = setup?.Name ?? origin.Name,
                ["modified"] = BimFilterRulesJson.IsModified(rules, origin),

                // A shipped preset cannot be written to.
                ["updatable"] = setup is { Shipped: false },
                ["missing"] = setup is null,
            },

            ["setups"] = listing.Setups.Select(s => (object)new Dictionary<string, object>
            {
                ["id"] = s.Id, ["name"] = s.Name, ["description"] = s.Description,
                ["ruleCount"] = s.Rules.Count, ["shipped"] = s.Shipped,
            }).ToList(),
            ["unreadable"] = listing.Unreadable.Count,
            ["ruleCount"] = rules.Count,
        };
    }

    /// <summary>
    /// Never throws: this is read on every refresh of the Form panel. An empty listing is
    /// the worst case.
    /// </summary>
    private static BimSetupListing ListSetups()
    {
        try
        {
            return BimSetupStore.List(SsJurisdictionPresetLoader.FindDefaultPresetsRoot(),
                SsUserPresetStore.DefaultUserPresetsRoot());
        }
        catch (Exception)
        {
            return new BimSetupListing(Array.Empty<BimSetup>(), Array.Empty<string>());
        }
    }

    // ---------- Actions ----------

    private FormActionResult LoadSetup(JsonElement? args)
    {
        var id = Arg(args, "id");
        var setup = BimSetupStore.Load(id,
            SsJurisdictionPresetLoader.FindDefaultPresetsRoot(),
            SsUserPresetStore.DefaultUserPresetsRoot());
        if (setup is null)
            return FormActionResult.Fail($"There is no setup '{id}'.");

        // What the panel holds right now wins over what graph evaluation last stored.
        var shown = Arg(args, "value") ?? _stored;

        // Filters that are not a saved, unmodified setup are only replaced when asked to.
        var current = BimFilterRulesJson.Parse(shown);
        var currentOrigin = BimFilterRulesJson.OriginOf(shown);
        // The guard fires only for non-empty filters that have no origin or have been edited since
        // loading. Empty filters and unmodified setups are replaced without asking.
        if (current.Count > 0 && (currentOrigin is null || BimFilterRulesJson.IsModified(current, currentOrigin))
            && !Flag(args, "replace"))
        {
            return FormActionResult.Fail(
                $"Loading '{setup.Name}' replaces the {current.Count} filter(s) here, which are not saved " +
                "as a setup. Save them first, or load again with replace to discard them.");
        }

        // The origin goes on the loaded value, so the Save state outlives every refresh.
        var origin = new BimRuleOrigin(setup.Id, setup.Name,
            BimFilterRulesJson.SignatureOf(setup.Rules));
        return FormActionResult.Ok(
            BimFilterRulesJson.ToJson(setup.Rules, origin),
            $"Loaded '{setup.Name}' — {setup.Rules.Count} filter(s). Confirm a category to bring the model in.",
            resolve: false);
    }

    private FormActionResult SaveSetup(JsonElement? args)
    {
        var shown = Arg(args, "value") ?? _stored;
        var rules = BimFilterRulesJson.Parse(shown);
        var origin = BimFilterRulesJson.OriginOf(shown);

        var root = SsUserPresetStore.DefaultUserPresetsRoot();
        var maintenance = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();

        // A missing or unrecognised mode saves as a new setup. "update" and "replace" differ only
        // in where the target id comes from.
        var mode = (Arg(args, "mode") ?? "") switch
        {
            "update" or "replace" => BimSetupSaveMode.UpdateExisting,
            "copy" => BimSetupSaveMode.CopyOfBase,
            _ => BimSetupSaveMode.SaveAsNew,
        };

        // The id this save is allowed to land on. CopyOfBase and New never ask.
        string? updating = null;
        var name = Arg(args, "name")?.Trim() ?? "";
        var description = Arg(args, "description");

        if (mode == BimSetupSaveMode.UpdateExisting)
        {
            // <c>replace</c> names the setup it is replacing; <c>update</c> uses the origin.
            updating = Arg(args, "mode") == "replace" ? Arg(args, "id") : origin?.Id;
            if (updating is null)
                return FormActionResult.Fail("These filters did not come from a setup, so there is nothing to update.");

            // Keep the name and the note it has, unless the maker said otherwise.
            var existing = BimSetupStore.Load(updating, null, root);
            // The name falls back from the argument to the stored setup's name to the origin's
            // name, and finally to "" for Save to judge.
            if (name.Length == 0) name = existing?.Name ?? origin?.Name ?? "";
            description ??= existing?.Description;
        }

        var result = BimSetupStore.Save(root, maintenance, name, description, rules, mode, updating);
        // A conflict gets a hint about the two ways to resolve it.
        if (!result.Ok)
            return FormActionResult.Fail(result.Conflict ? result.Message + " Update it, or save a copy." : result.Message);

        // The menu lists what the folder holds, and the folder moved.
        GraphRefreshNotifier.RequestFormRefresh();
        DiagLog.Info($"[BimSetups] saved '{result.Id}' ({rules.Count} filter(s), {mode})");

        // The saved origin is built from the rules just written, so the reloaded value reads as
        // unmodified.
        var savedOrigin = new BimRuleOrigin(result.Id!, name, BimFilterRulesJson.SignatureOf(rules));
        return FormActionResult.Ok(
            BimFilterRulesJson.ToJson(rules, savedOrigin),
            result.Message, resolve: false);
    }

    /// <summary>
    /// A missing key, a non-string value or non-object args all read as null.
    /// </summary>
    private static string? Arg(JsonElement? args, string key) =>
        args is { ValueKind: JsonValueKind.Object } a
        && a.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Only a literal JSON true counts; the string "true" does not.
    /// </summary>
    private static bool Flag(JsonElement? args, string key) =>
        args is { ValueKind: JsonValueKind.Object } a
        && a.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The last run's tally stored in the active document, for the per-category bands.
    /// </summary>
    private static BimSceneTally? ReadTally()
    {
        var doc = ActiveDocOrNull();
        if (doc is null) return null;
        string? json;
        // This key must match the one ClearSetup forgets.
        try { json = doc.Strings.GetValue("Aperture::BimTally"); }
        catch { return null; }
        return string.IsNullOrWhiteSpace(json) ? null : BimSceneTally.FromJson(json);
    }

    /// <summary>
    /// False only when there is an active document whose units are unset.
    /// </summary>
    private static bool UnitsAreUsable()
    {
        var doc = ActiveDocOrNull();
        // With no document the units count as usable, so the unit buttons stay hidden.
        return doc is null || doc.ModelUnitSystem != Rhino.UnitSystem.None;
    }

    private static string DocUnitsLabel()
    {
        var doc = ActiveDocOrNull();
        return doc is null || doc.ModelUnitSystem == Rhino.UnitSystem.None
            ? ""
            : doc.ModelUnitSystem.ToString();
    }

    /// <summary><c>RhinoDoc.ActiveDoc</c>, or null; never throws.</summary>
    private static RhinoDoc? ActiveDocOrNull()
    {
        try { return RhinoDoc.ActiveDoc; }
        catch { return null; }
    }

    public IReadOnlyList<FragmentAction> GetActions()
    {
        // This returns an empty list whenever UnitsAreUsable is true, which includes when there is
        // no document.
        if (UnitsAreUsable()) return Array.Empty<FragmentAction>();

        // Only offered when the document's units are unset.
        return new[]
        {
            new FragmentAction(SetMillimetresAction, "Use millimetres",
                "Set this document's units to millimetres, like Revit.", "primary"),
            new FragmentAction(SetMetresAction, "Use metres",
                "Set this document's units to metres.", "secondary"),
        };
    }

    /// <summary>
    /// Removes the ingested geometry, the layers it left empty and the stored attribution
    /// and tally, and clears the filters. Requires <c>confirm</c>.
    /// </summary>
    private FormActionResult ClearSetup(JsonElement? args, RhinoDoc? doc)
    {
        if (!Flag(args, "confirm"))
            return FormActionResult.Fail(
                "Removing the ingest deletes the geometry it wrote. Ask again with confirm.");

        var rhino = doc ?? ActiveDocOrNull();
        if (rhino is null)
            return FormActionResult.Fail("No active Rhino document.");

        // Objects are removed before the layers they sat on are pruned. A layer still holding
        // objects is never pruned.
        var purge = BimMaterialiser.RemoveAll(rhino);
        var layers = PruneEmptyLayers(rhino, purge.Layers);
        Forget(rhino, "aperture.bim.attribution");
        Forget(rhino, "Aperture::BimTally");
        DiagLog.Info($"[BIM] No setup — removed {purge.Removed} object(s), {layers} layer(s), and the filters.");

        var message = purge.Removed == 0
            ? "There was nothing ingested to remove. Filters cleared."
            : $"Removed {purge.Removed} ingested object(s)"
              + (layers > 0 ? $" and {layers} empty layer(s)" : "")
              + ", and cleared the filters.";

        // The filters become an empty list with no origin, so Save afterwards has nothing to
        // update.
        return new FormActionResult
        {
            Success = true,
            NewValue = BimFilterRulesJson.ToJson(Array.Empty<BimFilterRule>()),
            Writes = new[] { new FormValueSeed(FollowNodeId, false) },
            Feedback = message,
        };
    }

    /// <summary>
    /// Removes the layers <b>this ingest</b> left empty — the ones returned by the purge —
    /// and never any other.
    /// </summary>
    private static int PruneEmptyLayers(RhinoDoc doc, IReadOnlyList<string> paths)
    {
        var removed = 0;

        // Deepest first: a layer above one we have yet to remove still has a child.
        foreach (var path in paths.OrderByDescending(p => p.Length))
        {
            try
            {
                var index = doc.Layers.FindByFullPath(path, -2147483647);

                // A negative index means the path is no longer in the table.
                if (index < 0) continue;

                var layer = doc.Layers[index];

                if (layer is null || layer.IsDeleted) continue;
                // Layers that hold any object stay, whoever put it there.
                if (doc.Objects.FindByLayer(layer) is { Length: > 0 }) continue;
                if (doc.Layers.Delete(index, true)) removed++;
            }
            catch (Exception)
            {
                // A layer we cannot remove stays, and harms nothing.
            }
        }

        return removed;
    }

    private static void Forget(RhinoDoc doc, string key)
    {
        try { doc.Strings.Delete(key); }
        catch (Exception) { /* never written */ }
    }

    /// <remarks>
    /// Sets the unit system of a document whose units are unset; geometry is never scaled.
    /// </remarks>
    private static FormActionResult ExecuteUnitsAction(string actionId, RhinoDoc? doc)
    {
        // None serves as the "unknown action" marker, since it is never a valid target.
        var target = actionId switch
        {
            SetMillimetresAction => Rhino.UnitSystem.Millimeters,
            SetMetresAction => Rhino.UnitSystem.Meters,
            _ => Rhino.UnitSystem.None,
        };

        if (target == Rhino.UnitSystem.None)
            return FormActionResult.Fail($"Unknown action '{actionId}'.");

        var rhino = doc ?? ActiveDocOrNull();
        if (rhino is null)
            return FormActionResult.Fail("No active Rhino document.");

        // This reports success without touching the document when it is already in the target
        // units.
        if (rhino.ModelUnitSystem == target) return Done(target);

        // Refused, rather than quietly relabelling geometry drawn in other units.
        if (rhino.ModelUnitSystem != Rhino.UnitSystem.None)
        {
            return FormActionResult.Fail(
                $"This document is already in {rhino.ModelUnitSystem.ToString().ToLowerInvariant()}. " +
                "Changing that here would re-label the geometry rather than convert it — use Rhino's " +
                "Units command, which can scale the model to match.");
        }

        // `false` = do not scale the model.
        try
        {
            rhino.AdjustModelUnitSystem(target, false);
        }
        catch (Exception e)
        {
            return FormActionResult.Fail($"Could not set the document's units: {e.Message}");
        }

        // Verify, so a change Rhino did not accept is not reported as a success.
        if (rhino.ModelUnitSystem != target)
            return FormActionResult.Fail(
                "Rhino did not accept the unit change. Set the document's units with the Units " +
                "command and try again.");

        return Done(target);
    }

    /// <summary>
    /// Unlike the setup actions, this result asks for Resolve.
    /// </summary>
    private static FormActionResult Done(Rhino.UnitSystem units) => new()
    {
        Success = true,
        Feedback = $"Document units set to {units.ToString().ToLowerInvariant()}. " +
                   "Geometry was not scaled — there was nothing to scale from.",
        Resolve = true,
    };
}
