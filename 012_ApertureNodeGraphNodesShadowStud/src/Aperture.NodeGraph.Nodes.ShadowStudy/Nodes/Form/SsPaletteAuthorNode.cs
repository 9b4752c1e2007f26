/*
 * Lists the user's own colour palettes and applies the authoring actions sent back from its form
 * section. Execute reads the Jurisdiction and Palette inputs into fields, keeps the active palette
 * as the selection only when it is one of the user's, and emits category cards, night-shade values
 * and a form fragment. ExecuteAction resets the notice and copy id, forks the active palette first
 * when an edit targets one that is not the user's, then Dispatch routes to a handler. Most
 * handlers follow the same path: Open loads the palette from the user folder, the handler mutates
 * it, Write saves it and records the notice. Execute must have run before an action, because Fork
 * and ExecuteAction rely on the ids it stored.
 */
using System.Globalization;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

/// <summary>
/// Create, edit, fork and delete the palettes this library uses - your own styling, which is
/// the part the mandated ones do not offer. Every step is a command or a field, and the
/// authoring section redraws from what happened.
///
/// It EDITS ONE PALETTE at a time: the one the study is using, or the one you pick. Starting
/// from a mandated palette copies it into yours first, rather than altering the shipped file.
///
/// A STATED PROPERTY IS ONE THE CATEGORY ALWAYS PAINTS. Un-claiming it hands the layer's own
/// value back; re-claiming it makes every layer with that category identical on it.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Form",
    Description = "Your own colour palettes: list, fork, and edit.")]
public sealed class SsPaletteAuthorNode : INode, IFormInputNode, IFormActionHandler
{
    /// <summary>
    /// Node id that Fork's Writes entry targets with the id of the jurisdiction now holding the
    /// copy, so that node is reseeded with it.
    /// </summary>
    internal const string JurisdictionNodeId = "form-jurisdiction";
    /// <summary>
    /// Colour and rate reported when a palette states no night shade, and the starting values when
    /// SetNightShade creates one.
    /// </summary>
    internal const string DefaultNightHex = "#000000";
    internal const int DefaultNightOpacity = 55;

    // Set by `ExecuteAction` when an edit first copies the palette, and read by `Open` so the edit
    // lands on the copy. Reset on every call so a stale id does not steer a later, unrelated edit.
    private string? _copyOnWriteId;

    // The reported state of the last action.
    private string _notice = "";
    private bool _noticeIsError;

    // The palette being edited, chosen on each run.
    private string _selectedId = "";

    // The jurisdiction and palette read from the inputs on the last run.
    private string _jurisdictionId = "";
    /// <summary>
    /// Set only by Execute; Fork copies from this palette, not from any id in the action's
    /// arguments.
    /// </summary>
    private string _activePaletteId = "";

    // The action a drag of the category cards sends.
    internal const string ReorderAction = "palette-reorder";

    /// <summary>
    /// Each entry carries the id Dispatch matches, a button label, help text and a tone of
    /// 'primary', 'secondary' or 'danger'. Dispatch also accepts 'palette-set-night-shade' and
    /// ReorderAction, which do not appear here.
    /// </summary>
    public IReadOnlyList<FragmentAction> GetActions() =>
    [
        new("palette-fork", "Make my own copy",
            "Copy the palette this study is using into your own library, with a jurisdiction of your own "
            + "to hold it, and switch the study to them. Runs automatically on the first edit of a "
            + "palette that is not yours.", "primary", false),
        new("palette-claim", "Claim a property",
            "Make a category paint layer properties: `field` + `value` for one, or `fields` as an "
            + "object for several in a single write. Every layer with that category then uses them and "
            + "cannot override them.", "secondary", false),
        new("palette-unclaim", "Un-claim a property",
            "Stop a category painting a property, handing it back to each layer's own value: `field` "
            + "for one, or `fields` as an array. Only a property this palette states can be un-claimed.",
            "secondary", false),
        new("palette-add-category", "Add category",
            "Add a category to the selected palette. `name` is what it is CALLED; its key is derived "
            + "from that name and is what layers store. `key` is still accepted and is derived the "
            + "same way, so 'Open Space' and 'open_space' both land on the key the tool already knows.",
            "secondary", false),
        new("palette-set-label", "Rename category",
            "Change what a category is called: `key` plus the new `label`. The key does not move, so "
            + "nothing a layer has stored is affected.", "secondary", false),
        new("palette-set-key", "Re-key category",
            "Change a category's key: `key` plus the new one as `to`. Only a key the tool does not "
            + "know may be changed - the ones it knows mean the same in every palette. A layer "
            + "already set to the old key loses this style.", "danger", false),
        new("palette-remove-category", "Remove category",
            "Remove a category from the selected palette.", "danger", false),
        new("palette-rename", "Rename", "Give the selected palette a different name.", "secondary", false),
        new("palette-delete", "Delete",
            "Remove the selected palette. Shipped palettes are untouched.", "danger", false),
    ];

    /// <summary>
    /// An unknown id fails through FormActionResult.Fail directly, not Refuse, so the notice stays
    /// as ExecuteAction reset it. A null id also lands here, reported as "Unknown action ''".
    /// </summary>
    private FormActionResult Dispatch(string actionId, JsonElement? args) => actionId switch
    {
        "palette-fork" => Fork(),
        "palette-claim" => EditOne(args, ClaimProperty),
        "palette-unclaim" => EditOne(args, UnclaimProperty),
        "palette-set-night-shade" => SetNightShade(args),
        "palette-set-label" => EditOne(args, (c, a) =>
        {
            // Only a string label counts; a missing one or one that trims to nothing keeps the
            // current label, yet the palette is still written and reported as updated.
            var label = (Arg(a, "label") ?? "").Trim();
            c.Label = label.Length > 0 ? label : c.Label;
        }),
        "palette-add-category" => AddCategory(args),
        "palette-set-key" => SetKey(args),
        "palette-remove-category" => RemoveCategory(args),
        ReorderAction => Reorder(args),
        "palette-rename" => Rename(args),
        "palette-delete" => Delete(args),
        _ => FormActionResult.Fail($"Unknown action '{actionId}'."),
    };

    /// <summary>
    /// Shared path for edits of one category: Open, find the category by exact, case-sensitive key,
    /// run the edit, Write. Edit callbacks cannot refuse, so a claim ClaimOne ignores still saves
    /// the palette and reports success.
    /// </summary>
    private FormActionResult EditOne(JsonElement? args,
        Action<SsPaletteCategory, JsonElement?> edit)
    {
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        // A missing key becomes "", which matches no category unless one has an empty key.
        var key = Arg(args, "key") ?? "";
        var category = palette!.Categories.FirstOrDefault(c => c.Key == key);
        if (category is null) { return Refuse($"'{key}' is not in this palette."); }

        edit(category, args);
        return Write(palette, root, $"Updated {Quote(category.Label)}.");
    }

    private FormActionResult RemoveCategory(JsonElement? args)
    {
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        var key = Arg(args, "key") ?? "";
        // Checked before the key lookup, so a one-category palette refuses even when the key is
        // not in it.
        if (palette!.Categories.Count <= 1)
        { return Refuse("A palette needs at least one colour - delete the palette instead."); }
        // RemoveAll drops every category with that key, duplicates included; its count of zero is
        // how an absent key is detected.
        if (palette.Categories.RemoveAll(c => c.Key == key) == 0)
        { return Refuse($"'{key}' is not in this palette."); }

        return Write(palette, root,
            $"Removed {Quote(key)}. Layers claiming it fall back to their own colour.");
    }

    private FormActionResult Rename(JsonElement? args)
    {
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        var name = (Arg(args, "name") ?? "").Trim();
        if (name.Length == 0) { return Refuse("Give the palette a name."); }

        palette!.Name = name;
        return Write(palette, root, $"Renamed to {Quote(name)}.");
    }

    private FormActionResult Delete(JsonElement? args)
    {
        // Reads only the args id or the selection, never the copy-on-write id; Delete is not an
        // edit in IsEdit, so no fork runs before it.
        var id = Arg(args, "id") ?? _selectedId;
        if (string.IsNullOrWhiteSpace(id)) { return Refuse("Pick a palette to delete."); }

        var root = SsUserPresetStore.DefaultUserPresetsRoot();
        if (root is null) { return Refuse("No preset folder is available on this machine."); }

        var result = SsUserPresetStore.DeletePalette(id, root);
        if (!result.Ok) { return Refuse(result.ErrorMessage ?? "Delete failed."); }

        SetNotice($"Deleted {Quote(id)}. A study naming it keeps its own layer colours.", false);
        return FormActionResult.Ok("", _notice, false);
    }

    /// <summary>
    /// Id priority: the copy Fork just made, then the args id, then the selection. Loading is only
    /// from the user folder, so a shipped palette id is refused here. On success Palette is
    /// non-null, which is why callers use the null-forgiving operator after checking Refusal.
    /// </summary>
    private (SsPalette? Palette, string Root, FormActionResult? Refusal) Open(JsonElement? args)
    {
        var id = _copyOnWriteId ?? Arg(args, "id") ?? _selectedId;
        if (string.IsNullOrWhiteSpace(id))
        { return (null, "", Refuse("Pick a palette first.")); }

        var root = SsUserPresetStore.DefaultUserPresetsRoot();
        if (root is null) { return (null, "", Refuse("No preset folder is available on this machine.")); }

        var palette = SsJurisdictionPresetLoader.TryLoadPalette(root, id).Palette;
        return palette is null
            ? (null, "", Refuse($"'{id}' is not one of your palettes."))
            : (palette, root, null);
    }

    /// <summary>
    /// The single save point for edits; a failed save becomes a refusal with the store's message or
    /// a fallback text.
    /// </summary>
    private FormActionResult Write(SsPalette palette, string root, string notice)
    {
        var result = SsUserPresetStore.SavePalette(palette, root);
        if (!result.Ok) { return Refuse(result.ErrorMessage ?? "Could not save the palette."); }

        SetNotice(notice, false);
        return FormActionResult.Ok(null, notice, true);
    }

    /// <summary>
    /// Records a refusal as the notice and returns it as a failure.
    /// </summary>
    private FormActionResult Refuse(string message)
    {
        SetNotice(message, true);
        return FormActionResult.Fail(message);
    }

    private void SetNotice(string text, bool isError) { _notice = text; _noticeIsError = isError; }

    /// <summary>
    /// Wraps the text in typographic double quotes for notices.
    /// </summary>
    private static string Quote(string s) => $"“{s}”";

    // ---- actions -------------------------------------------------------------------------------------

    private static List<int>? RgbOf(string? hex)
    {
        // Trims whitespace and every leading '#', so " #FF8000" becomes "FF8000", parsed as [255,
        // 128, 0].
        var clean = (hex ?? "").Trim().TrimStart('#');
        // Only the six-digit form is accepted; a three-digit "#F80" returns null and callers leave
        // their colour as it was.
        if (clean.Length != 6) { return null; }
        // Convert.ToInt32 with base 16 throws on a non-hex pair such as "GG"; the catch turns that
        // into null.
        try
        {
            return
            [
                Convert.ToInt32(clean[..2], 16),
                Convert.ToInt32(clean.Substring(2, 2), 16),
                Convert.ToInt32(clean.Substring(4, 2), 16),
            ];
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns a value only for a string property; a JSON number such as "opacity": 40 yields null,
    /// so numeric arguments must be sent as strings.
    /// </summary>
    private static string? Arg(JsonElement? args, string key) =>
        args is { ValueKind: JsonValueKind.Object }
        && args.Value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    // ---- the authoring section ----------------------------------------------------------------------

    /// <summary>One category card's parameters.</summary>
    internal static Dictionary<string, object?> CategoryCardForTests(SsPalette palette, SsPaletteCategory c) =>
        CategoryCard(palette, c);

    /// <summary>
    /// Builds the preview state of one card: a default LayerRecord named after the key supplies
    /// every field, the category's claims overwrite them, and ghost rules then settle the shade
    /// rate and outline weight.
    /// </summary>
    private static Dictionary<string, object?> CategoryCard(SsPalette palette, SsPaletteCategory c)
    {
        // The effective claims as SsPaletteApplier reports them; "stated" below comes from the
        // category's own Claims, so the two lists can differ.
        var claims = SsPaletteApplier.ClaimsOf(palette, c.Key);
        var baseline = new LayerRecord { Name = c.Key };
        var record = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = c.Key,
            ["massFill"] = baseline.MassFill, ["massEdgeColor"] = baseline.MassEdgeColor,
            ["massEdgeWeight"] = baseline.MassEdgeWeight,
            ["curveColor"] = baseline.CurveColor, ["curveWeight"] = baseline.CurveWeight,
            ["curveDash"] = baseline.CurveDash,
            ["curveDashMm"] = 3.0, ["curveGapMm"] = 2.0,
            ["previewOutlines"] = baseline.PreviewObject,
            ["shadowFill"] = baseline.ShadowFill, ["shadowOpacity"] = baseline.ShadowOpacity,
            ["shadowStroke"] = baseline.ShadowStroke, ["shadowStrokeWeight"] = baseline.ShadowStrokeWeight,
            ["shadowStrokeOpacity"] = baseline.ShadowStrokeOpacity,
            ["areaLabelColor"] = baseline.AreaLabelColor, ["previewShadow"] = baseline.PreviewShadow,
            ["receivesShadow"] = baseline.ReceivesShadow, ["occludes"] = baseline.Occludes,
            ["ghost"] = baseline.Ghost, ["cutaway"] = baseline.Cutaway,
            ["analyzeGeometric"] = false,
            ["curveCount"] = 1, ["objectCount"] = 1,
            ["drawn"] = true, ["visible"] = true,
            ["caster"] = SsCategoryRoles.For(c.Key)?.Casts ?? baseline.Caster,
        };
        // Claimed values replace the baseline field by field; unclaimed fields keep the
        // LayerRecord defaults.
        foreach (var (field, value) in claims) { record[field] = value; }

        // The ghost role settles the shade rate and the outline weight from what is claimed.
        record["shadowOpacity"] = SsCategoryRoles.GhostFillOpacity(
            claims, false, SsCategoryStyle.Int(claims, "shadowOpacity", baseline.ShadowOpacity));
        // Must follow the shadowOpacity line, since it reads the settled rate back out of the
        // record; the unboxing cast requires that value to be a boxed int.
        record["shadowStrokeWeight"] = SsCategoryRoles.GhostOutlineWeight(
            claims, SsCategoryStyle.Int(claims, "shadowStrokeWeight", baseline.ShadowStrokeWeight),
            (int)record["shadowOpacity"]!);

        // Claim lists are sorted ordinally so the card's lists keep a stable order across runs.
        return new Dictionary<string, object?>
        {
            ["key"] = c.Key,
            ["label"] = c.Label,
            ["render"] = c.Render,
            ["chain"] = SsCategoryRoles.ChainSlotFor(palette, c.Key),
            ["known"] = SsCategoryRoles.Vocabulary.Contains(c.Key),
            ["record"] = record,
            ["claims"] = claims.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
            ["stated"] = c.Claims().Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
        };
    }

    /// <summary>
    /// A "fields" object takes precedence; only when it is absent or not an object is the single
    /// field/value form used.
    /// </summary>
    private static void ClaimProperty(SsPaletteCategory c, JsonElement? a)
    {
        if (a is { ValueKind: JsonValueKind.Object } b
            && b.TryGetProperty("fields", out var fields)
            && fields.ValueKind == JsonValueKind.Object)
        {
            // Entries are applied in order, so ghost rules interact: {"ghost": true, "cutaway":
            // true} sets ghost and refuses cutaway, while the reverse order stores cutaway and
            // then the ghost claim removes it; either way no cutaway remains.
            foreach (var f in fields.EnumerateObject())
            { ClaimOne(c, f.Name, f.Value); }
            return;
        }
        // Single form: "field" must be a string, while "value" may be any JSON kind until Storable
        // filters it.
        ClaimOne(c, Arg(a, "field"), ValueOf(a));
    }

    /// <summary>
    /// Ignores fields outside SsCategoryStyle.Claimable. The three colour fields go to their RGB
    /// slots from a hex string; everything else is stored as a cloned primitive in Style, subject
    /// to the ghost rules.
    /// </summary>
    internal static void ClaimOne(SsPaletteCategory c, string? field, JsonElement? value)
    {
        // An unclaimable or missing field is dropped silently, with no log or refusal.
        if (field is null || !SsCategoryStyle.Claimable.Contains(field)) { return; }
        // Colour claims need a string value; a number or boolean leaves hex null and the colour
        // unchanged.
        var hex = value is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
        switch (field)
        {
            // Each colour case returns even when the hex fails to parse, so these three fields
            // never enter Style.
            case "massFill":
                if (RgbOf(hex) is { } f) { c.Rgb = f; }
                return;
            case "shadowFill":
                if (RgbOf(hex) is { } s) { c.ShadowRgb = s; }
                return;
            case "shadowStroke":
                if (RgbOf(hex) is { } o) { c.OutlineRgb = o; }
                return;
        }

        // Objects, arrays and JSON null fail Storable and are ignored.
        if (Storable(value) is not { } json) { return; }

        // Claiming a ghost also claims a zero shade rate and drops any cutaway claim.
        if (field == "ghost" && json.ValueKind == JsonValueKind.True)
        {
            // Ghost true writes three entries at once: the ghost flag, a zero shade rate from the
            // shared _zero element, and removal of any cutaway claim. Ghost false is stored like
            // any other value below.
            c.Style ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            c.Style["ghost"] = json;
            c.Style["shadowOpacity"] = _zero;
            c.Style.Remove("cutaway");
            return;
        }
        // A ghost category cannot also be a cutaway.
        if (field == "cutaway" && json.ValueKind == JsonValueKind.True && ClaimsGhost(c))
        {
            // Refused only while the category already claims ghost true; a cutaway claim of false
            // is stored normally.
            DiagLog.Warn($"[Palette] refused cutaway on ghost category '{c.Key}' — a ghost is already one");
            return;
        }
        // A ghost category takes no shade rate above zero.
        if (field == "shadowOpacity" && ClaimsGhost(c)
            && !(json.ValueKind == JsonValueKind.Number && json.TryGetDouble(out var rate) && rate <= 0))
        {
            // On a ghost category only a numeric rate of zero or below passes: 0 or -5 is stored,
            // 30 or the string "0" is refused. Fields that pass every rule are stored in Style,
            // which is created on first use.
            DiagLog.Warn($"[Palette] refused shadowOpacity on ghost category '{c.Key}' — a ghost paints no fill");
            return;
        }

        (c.Style ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal))[field] = json;
    }

    /// <summary>Whether a category already claims `ghost` true.</summary>
    private static bool ClaimsGhost(SsPaletteCategory c) =>
        c.Style is not null && c.Style.TryGetValue("ghost", out var g) && g.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A "fields" array takes precedence over the single "field" string; non-string entries in the
    /// array are skipped.
    /// </summary>
    private static void UnclaimProperty(SsPaletteCategory c, JsonElement? a)
    {
        if (a is { ValueKind: JsonValueKind.Object } b
            && b.TryGetProperty("fields", out var fields)
            && fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in fields.EnumerateArray())
            {
                if (f.ValueKind == JsonValueKind.String) { UnclaimOne(c, f.GetString()); }
            }
            return;
        }
        UnclaimOne(c, Arg(a, "field"));
    }

    /// <summary>
    /// A field the category does not state is a no-op, yet the palette is still written by EditOne.
    /// </summary>
    private static void UnclaimOne(SsPaletteCategory c, string? field)
    {
        switch (field)
        {
            // massFill resets Rgb to an empty list rather than null, while the shadow and outline
            // colours go to null.
            case "massFill": c.Rgb = new(); break;
            case "shadowFill": c.ShadowRgb = null; break;
            case "shadowStroke": c.OutlineRgb = null; break;
            case null: break;
            default: c.Style?.Remove(field); break;
        }
        // An emptied Style collapses to null, so a category with no remaining claims stores no
        // empty dictionary.
        if (c.Style is { Count: 0 }) { c.Style = null; }
    }

    /// <summary>
    /// Returns the raw "value" element of any kind; Storable or the colour cases decide later
    /// whether it is usable.
    /// </summary>
    private static JsonElement? ValueOf(JsonElement? args) =>
        args is { ValueKind: JsonValueKind.Object } a && a.TryGetProperty("value", out var v) ? v : null;

    /// <summary>A value a claimed property can hold - a string, a number or a boolean, never an
    /// object or an array.</summary>
    private static JsonElement? Storable(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } e
            ? e.Clone() : null;

    /// <summary>
    /// Actions that modify a palette and so trigger copy-on-write in ExecuteAction; fork and delete
    /// are left out.
    /// </summary>
    private static bool IsEdit(string? actionId) => actionId is
        "palette-claim" or "palette-unclaim" or "palette-set-key" or ReorderAction
        or "palette-set-label" or "palette-set-night-shade" or "palette-remove-category"
        or "palette-add-category" or "palette-rename";

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so one shared instance can be stored as
    /// the zero shade rate of every ghost claim.
    /// </summary>
    private static readonly JsonElement _zero = JsonDocument.Parse("0").RootElement.Clone();

    public FormActionResult? ExecuteAction(string? actionId, JsonElement? args, RhinoDoc doc)
    {
        // Clears the previous notice so a refusal from an earlier action does not linger into this
        // one.
        SetNotice("", false);
        // A copy id left by an earlier action must not steer this one.
        _copyOnWriteId = null;

        // Forking here rather than inside each one is what keeps them agreeing: a second edit of a
        // palette that is already mine finds `PaletteIsMine` true by then and touches it in place.
        FormActionResult? copied = null;
        // Ownership is tested on the args id or selection, while Fork always copies the active
        // palette read by Execute.
        if (IsEdit(actionId)
            && !SsUserPresetStore.PaletteIsMine(Arg(args, "id") ?? _selectedId))
        {
            copied = Fork();
            if (!copied.Success) { return copied; }
            // Fork has set _selectedId to the new copy's id; Open prefers this field, so the edit
            // lands on the copy.
            _copyOnWriteId = _selectedId;
        }

        // Dispatch runs after any fork, so a second edit of the copy finds it already owned and
        // skips forking.
        var result = Dispatch(actionId!, args);
        // Without a fork, or when the edit fails, the edit's result is returned as is; the copy
        // and its jurisdiction are already saved by then. After a successful fork and edit, the
        // feedback comes from the edit while NewValue and Writes come from the fork.
        return copied is null || !result.Success
            ? result
            : new FormActionResult
            {
                Success = true,
                Feedback = result.Feedback,
                NewValue = copied.NewValue,
                Writes = copied.Writes,
                // The copy rebinds the jurisdiction to the new library, so the palette list and
                // its edits must be read fresh.
                Resolve = true,
            };
    }

    /// <summary>
    /// Stable type id, also passed into the fragment built by Execute.
    /// </summary>
    public string NodeTypeId { get; } = "shadow.form.palette-author";
    public string DisplayName { get; } = "SS Palette Library";

    /// <summary>
    /// Jurisdiction and Palette feed the ids Execute keeps for later actions; the other four shape
    /// the fragment.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new("Label", "Text", false, true),
        new("Visible", "Boolean", false, true),
        new("Enabled", "Boolean", false, true),
        new("Style", "Style", false, true),
        // Which jurisdiction and palette the study is on.
        new("Jurisdiction", "Text", false, true),
        new("Palette", "Text", false, true),
    ];
    /// <summary>
    /// The night-shade outputs fall back to the default colour and rate when the palette states
    /// none.
    /// </summary>
    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("PaletteStamp", "Text", false, false),
        new("SectionLabel", "Text", false, false),
        new("NightShadeColor", "Text", false, false),
        new("NightShadeOpacity", "Number", false, false),
        new("fragment", "FormFragment", false, false),
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Stored for the actions that follow, which read these fields rather than the context.
        _jurisdictionId = ctx.Get<string>("Jurisdiction", "") ?? "";
        _activePaletteId = ctx.Get<string>("Palette", "") ?? "";

        var mine = MyPalettes();
        // The selection stays empty when the active palette is not one of the user's, so shipped
        // palettes are shown but not selected until forked.
        _selectedId = mine.Any(p => p.Id == _activePaletteId) ? _activePaletteId : "";
        // Resolved through the same lookup Fork copies from, so a shipped palette's cards still
        // appear for viewing.
        var editing = SsUserPresetStore.ResolvePalette(_activePaletteId);

        var parameters = new Dictionary<string, object?>
        {
            ["label"] = ctx.Get<string>("Label", "Your palettes"),
            ["selected"] = _selectedId,
            ["activeName"] = editing?.Name ?? "",
            ["activeIsMine"] = SsUserPresetStore.PaletteIsMine(_activePaletteId),
            ["categories"] = editing is not null
                ? editing.Categories.Select(c => CategoryCard(editing, c)).ToList()
                : (object)new List<object>(),
            ["knownKeys"] = SsCategoryRoles.Vocabulary.OrderBy(k => k, StringComparer.Ordinal).ToList(),
            ["nightShade"] = NightShadeParams(editing),
        };

        // The selection is the fragment's value, so an empty string marks that nothing of the
        // user's is selected.
        var fragment = new FormFragment(ctx.NodeId, NodeTypeId, "control", _selectedId, parameters,
            new Dictionary<string, object?>
            {
                ["enabled"] = ctx.Get<bool>("Enabled", true),
                ["visible"] = ctx.Get<bool>("Visible", true),
            },
            Array.Empty<FormFragment>(), null, Array.Empty<FragmentAction>());

        // The stated flag is dropped here; the outputs carry only colour and rate.
        var (nightHex, nightOpacity, _) = NightShadeOf(editing);
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["PaletteStamp"] = SsPaletteStamp.Value.ToString(CultureInfo.InvariantCulture),
            ["SectionLabel"] = SectionLabel(),
            ["NightShadeColor"] = nightHex,
            ["NightShadeOpacity"] = nightOpacity,
            ["fragment"] = fragment,
        });
    }

    // ---- the night shade --------------------------------------------------------------------------

    /// <summary>The shade the palette states, or the default one marked as not stated.</summary>
    private static (string Hex, int Opacity, bool Stated) NightShadeOf(SsPalette? p) =>
        p?.NightShade is { } ns && ns.Hex() is { } hex ? (hex, ns.Opacity, true)
            : (DefaultNightHex, DefaultNightOpacity, false);

    /// <summary>
    /// Adds the stated flag so the section can tell a palette's own shade from the default.
    /// </summary>
    private static Dictionary<string, object?> NightShadeParams(SsPalette? p)
    {
        var (hex, opacity, stated) = NightShadeOf(p);
        return new Dictionary<string, object?> { ["hex"] = hex, ["opacity"] = opacity, ["stated"] = stated };
    }

    /// <summary>Sets the shade's colour and/or rate. Only the parts given are changed, so the swatch
    /// can move the colour and the slider the rate without restating the other. Setting the rate over
    /// a palette that states none CREATES one at the default colour rather than refusing.</summary>
    private FormActionResult SetNightShade(JsonElement? args)
    {
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        // A palette with no night shade gets one at the default colour and rate before any part is
        // applied.
        var ns = palette!.NightShade ??=
            new SsPaletteNightShade { Rgb = RgbOf(DefaultNightHex) ?? [0, 0, 0], Opacity = DefaultNightOpacity };

        // An invalid or missing hex leaves the colour as it was.
        if (RgbOf(Arg(args, "hex")) is { } rgb) { ns.Rgb = rgb; }
        var op = Arg(args, "opacity");
        // The rate comes as a string and is clamped to 0-100: "140" becomes 100, "-5" becomes 0,
        // and "abc" or a JSON number is ignored. The palette is written even when nothing changed.
        if (op is not null && int.TryParse(op, NumberStyles.Integer, CultureInfo.InvariantCulture, out var o))
        { ns.Opacity = o < 0 ? 0 : o > 100 ? 100 : o; }

        return Write(palette, root, "Night shade updated.");
    }

    /// <summary>Reassigns the casting order from a drag of the category list - the first casts first.</summary>
    private FormActionResult Reorder(JsonElement? args)
    {
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        // An empty or absent "keys" array is refused before anything is slotted.
        var keys = KeysOf(args);
        if (keys.Count == 0) { return Refuse("Nothing to reorder."); }

        // Slotted whether or not the palette already states the order - the first drag has to state it.
        var stated = StateChain(palette!, keys);
        // The order is stated even on a palette that had none, because StateChain slots the keys
        // either way.
        if (stated == 0) { return Refuse("None of those categories are in this palette."); }

        return Write(palette!, root, "Casting order updated.");
    }

    /// <summary>Gives each listed category of the palette its slot in the casting order, first to
    /// last, skipping repeats and keys the palette lacks. Returns how many were slotted.</summary>
    internal static int StateChain(SsPalette palette, IReadOnlyList<string> keys)
    {
        // Slots start at 0 and rise by one for each category found, so they stay consecutive
        // however many keys are skipped.
        var slot = 0;
        var taken = new HashSet<string>(StringComparer.Ordinal);
        SsPaletteCategory? last = null;
        foreach (var key in keys)
        {
            // The first occurrence of a repeated key wins; later repeats are skipped before
            // lookup.
            if (!taken.Add(key)) { continue; }
            var category = palette.Categories.Find(c => string.Equals(c.Key, key, StringComparison.Ordinal));
            if (category is null) { continue; }
            // Categories not listed keep whatever Chain they had. Example: keys [a, x, b, a] with
            // x absent give a=0 and b=1 and return 2.
            category.Chain = slot++;
            last = category;
        }

        // The subject site keeps no slot when it ends the list.
        if (last is not null && string.Equals(last.Key,
                "proposal_subject_site", StringComparison.Ordinal))
        { last.Chain = null; }

        // The count still includes a trailing subject site whose slot was cleared: [road,
        // proposal_subject_site] sets road to 0, the site to null and returns 2.
        return slot;
    }

    /// <summary>
    /// Keeps only non-empty strings from the "keys" array, in order; anything malformed yields an
    /// empty list.
    /// </summary>
    private static List<string> KeysOf(JsonElement? args)
    {
        var keys = new List<string>();
        if (args is not { ValueKind: JsonValueKind.Object } a
            || !a.TryGetProperty("keys", out var arr) || arr.ValueKind != JsonValueKind.Array)
        { return keys; }
        foreach (var k in arr.EnumerateArray())
        {
            if (k.ValueKind == JsonValueKind.String && k.GetString() is { Length: > 0 } key) { keys.Add(key); }
        }
        return keys;
    }

    /// <summary>
    /// Falls back to plain "Categories" when the jurisdiction does not resolve or its name is
    /// blank.
    /// </summary>
    private string SectionLabel()
    {
        var name = ResolvePreset(_jurisdictionId)?.Name?.Trim();
        return string.IsNullOrEmpty(name) ? "Categories" : $"Categories: {name}";
    }

    /// <summary>
    /// No user preset folder means no palettes, not an error.
    /// </summary>
    private static IReadOnlyList<SsPalette> MyPalettes()
    {
        var root = SsUserPresetStore.DefaultUserPresetsRoot();
        return root is null ? Array.Empty<SsPalette>() : SsUserPresetStore.MyPalettes(root);
    }

    // ---- forking a mandated palette -----------------------------------------------------------------

    private FormActionResult Fork()
    {
        // Fork writes two files, the palette copy and a jurisdiction holding it, and both need the
        // user folder.
        var root = SsUserPresetStore.DefaultUserPresetsRoot();
        if (root is null) { return Refuse("No preset folder is available on this machine."); }

        // The source is the active palette, which may be shipped; only one the user already owns
        // is refused.
        var source = SsUserPresetStore.ResolvePalette(_activePaletteId);
        if (source is null) { return Refuse("This study is not using a palette that can be copied."); }
        if (SsUserPresetStore.PaletteIsMine(_activePaletteId))
        { return Refuse($"{Quote(source.Name)} is already yours - edit it directly."); }

        var jurisdiction = ResolvePreset(_jurisdictionId);
        if (jurisdiction is null) { return Refuse("Pick a jurisdiction before copying its palette."); }

        // The id is the source id plus "-mine", made unique among the user's palettes; the name is
        // numbered from the jurisdiction's name against existing palette names.
        var copy = CopyOf(source, FreeId(root, source.Id + "-mine"),
            SsPresetDerivation.NumberedName(jurisdiction.Name,
                SsUserPresetStore.MyPalettes(root).Select(p => p.Name)));
        // The copy is saved before the holder, so a later holder failure leaves the copy in the
        // library.
        var saved = SsUserPresetStore.SavePalette(copy, root);
        if (!saved.Ok) { return Refuse(saved.ErrorMessage ?? "Could not copy the palette."); }

        // A jurisdiction already in the user's library takes the copy as it is; a shipped one is
        // derived into one of the user's own first.
        var jurisdictionIsMine = SsJurisdictionPresetLoader.TryLoadPreset(root, _jurisdictionId).Ok;
        // The derived preset takes a numbered name and a free id, and missing location or time
        // policy defaults to 0, 0, "UTC" and "local_with_dst".
        var holder = jurisdictionIsMine
            ? jurisdiction
            : FreeIdFor(root, SsPresetDerivation.Derive(jurisdiction,
                SsPresetDerivation.NumberedName(jurisdiction.Name, MyPresetNames(root)),
                jurisdiction.Location?.Lat ?? 0d, jurisdiction.Location?.Lon ?? 0d,
                jurisdiction.Location?.Timezone ?? "UTC", jurisdiction.TimePolicy?.Mode ?? "local_with_dst",
                null, null, null));
        // Points the holder at the copy, so choosing this jurisdiction brings the copied colours.
        holder.Palette = copy.Id;

        var held = SsUserPresetStore.Save(holder, root, SsJurisdictionPresetLoader.FindDefaultPresetsRoot());
        if (!held.Ok) { return Refuse(held.ErrorMessage ?? "Could not create a jurisdiction to hold it."); }

        // ExecuteAction reads this into the copy-on-write id, and the selection follows the copy
        // for later actions.
        _selectedId = copy.Id;
        SetNotice(jurisdictionIsMine
            ? $"Copied. {Quote(holder.Name)} uses your own colours now."
            : $"Copied into a jurisdiction of your own, {Quote(holder.Name)}. The study is on those now; "
              + "the shipped ones are untouched.", false);
        // Writes seeds the jurisdiction node with the holder's id; ExecuteAction adds Resolve when
        // an edit follows.
        return new FormActionResult
        {
            Success = true,
            Feedback = _notice,
            NewValue = copy.Id,
            Writes = new FormValueSeed[] { new(JurisdictionNodeId, holder.Id) },
        };
    }

    /// <summary>A copy of a palette under an id and name of its own - a deep copy through JSON, so the
    /// source is left as it was.</summary>
    internal static SsPalette CopyOf(SsPalette source, string id, string name)
    {
        // A JSON round trip copies only what JsonSerializer serialises on SsPalette; the result is
        // independent of the source.
        var copy = JsonSerializer.Deserialize<SsPalette>(JsonSerializer.Serialize(source))!;
        copy.Id = id;
        // A source without a positive schema version gives the copy version 1.
        copy.SchemaVersion = source.SchemaVersion > 0 ? source.SchemaVersion : 1;
        copy.Name = name;
        // A copy is the author's own from the moment it is written. Keeping the mark would make the
        // entry read as shipped everywhere `Mandated` is consulted.
        copy.Mandated = false;
        // The note records the source id for reference in the copy.
        copy.Note = $"Copied from {source.Id}.";
        return copy;
    }

    /// <summary>
    /// Compares ids case-insensitively against the user's palettes. With city-mine and city-mine-2
    /// taken, the result is city-mine-3; after -999 a 32-character hex GUID suffix is used.
    /// </summary>
    private static string FreeId(string root, string stem)
    {
        var taken = new HashSet<string>(SsUserPresetStore.MyPalettes(root).Select(p => p.Id),
            StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(stem)) { return stem; }
        for (var n = 2; n < 1000; n++)
        {
            if (!taken.Contains($"{stem}-{n}")) { return $"{stem}-{n}"; }
        }
        return stem + "-" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Mutates and returns the same preset, its id made free against the ids in the user folder's
    /// index.
    /// </summary>
    private static SsJurisdictionPreset FreeIdFor(string root, SsJurisdictionPreset preset)
    {
        preset.Id = SsPresetDerivation.FreeId(preset.Id,
            SsJurisdictionPresetLoader.LoadIndex(root).Entries.Select(e => e.Id));
        return preset;
    }

    /// <summary>
    /// Names from the user folder's index, used to number the derived jurisdiction's name.
    /// </summary>
    private static IEnumerable<string> MyPresetNames(string root) =>
        SsJurisdictionPresetLoader.LoadIndex(root).Entries.Select(e => e.Name);

    /// <summary>
    /// The user folder is checked first, so a user preset with a shipped id takes its place; a
    /// blank id resolves to nothing.
    /// </summary>
    private static SsJurisdictionPreset? ResolvePreset(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) { return null; }

        var userRoot = SsUserPresetStore.DefaultUserPresetsRoot();
        if (userRoot is not null)
        {
            var mine = SsJurisdictionPresetLoader.TryLoadPreset(userRoot, id);
            if (mine.Ok) { return mine.Preset; }
        }

        var shippedRoot = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        return shippedRoot is null ? null : SsJurisdictionPresetLoader.TryLoadPreset(shippedRoot, id).Preset;
    }

    // ---- categories ---------------------------------------------------------------------------------

    private FormActionResult AddCategory(JsonElement? args)
    {
        // Adding a category is an edit, so a shipped palette is forked before this runs.
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        // The ?? chain skips only missing arguments, not blank ones: a name of "  " trims to ""
        // and does not fall back to the label.
        var name = (Arg(args, "name") ?? Arg(args, "label") ?? Arg(args, "key") ?? "").Trim();
        // An explicit key wins over the name for deriving the key; both pass through
        // SsCategoryKey.From.
        var key = SsCategoryKey.From(Arg(args, "key") ?? name);
        // From can return empty when nothing usable is left, and that case is refused before any
        // change.
        if (key.Length == 0) { return Refuse("Give the category a name with a letter or a digit in it."); }
        // Duplicate detection is on the derived key, ordinally, so two names deriving to the same
        // key collide.
        if (palette!.Categories.Any(c => string.Equals(c.Key, key, StringComparison.Ordinal)))
        { return Refuse($"{Quote(key)} is already in this palette."); }

        // The key becomes the label when the given name trims to nothing, as with name "  " and
        // key "dock".
        var label = name.Length == 0 ? key : name;
        // A missing or invalid hex gives a new category the mid grey [128, 128, 128].
        palette.Categories.Add(new SsPaletteCategory
        {
            Key = key,
            Label = label,
            Rgb = RgbOf(Arg(args, "hex")) ?? [128, 128, 128],
        });
        return Write(palette, root, AddedNote(label, key));
    }

    /// <summary>
    /// The longer notice is used only for keys outside the tool's vocabulary, which hold only in
    /// this palette.
    /// </summary>
    private static string AddedNote(string label, string key) =>
        SsCategoryRoles.Vocabulary.Contains(key)
            ? $"Added {Quote(label)}."
            : $"Added {Quote(label)}, keyed {Quote(key)} - your own key. Layers whose name "
              + "reads as this are categorised for you; under any other jurisdiction they lose its style.";

    /// <summary>
    /// Vocabulary keys are locked; only the category's own key changes, and other categories are
    /// untouched.
    /// </summary>
    private FormActionResult SetKey(JsonElement? args)
    {
        var (palette, root, refusal) = Open(args);
        if (refusal is not null) { return refusal; }

        // The current key is matched exactly and case-sensitively before the vocabulary check, so
        // an absent key is reported first.
        var key = Arg(args, "key") ?? "";
        var category = palette!.Categories.FirstOrDefault(c => c.Key == key);
        if (category is null) { return Refuse($"{Quote(key)} is not in this palette."); }
        if (SsCategoryRoles.Vocabulary.Contains(key))
        {
            return Refuse($"{Quote(key)} is one of the tool's own category keys and means the same in every "
                + "palette. Add a category of your own instead.");
        }

        // The target key is derived the same way as AddCategory's, so it can differ from the text
        // sent as "to".
        var next = SsCategoryKey.From(Arg(args, "to"));
        if (next.Length == 0) { return Refuse("A key needs a letter or a digit in it."); }
        // Re-keying to the same key succeeds without saving and without setting the notice.
        if (string.Equals(next, key, StringComparison.Ordinal))
        { return FormActionResult.Ok(null, $"Already keyed {Quote(key)}.", false); }
        // Refused when another category already holds the derived key, which keeps keys unique
        // within the palette.
        if (palette.Categories.Any(c => string.Equals(c.Key, next, StringComparison.Ordinal)))
        { return Refuse($"{Quote(next)} is already in this palette."); }

        // Only the key moves; label, colours, claims and casting slot stay on the category.
        category.Key = next;
        return Write(palette, root,
            $"Keyed {Quote(category.Label)} as {Quote(next)}. Any layer already set to {Quote(key)} keeps "
            + "that word and loses this style until it is set again.");
    }
}
