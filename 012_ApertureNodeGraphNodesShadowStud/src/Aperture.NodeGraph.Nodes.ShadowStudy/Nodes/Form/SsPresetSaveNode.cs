/*
 * Builds a form control that saves the current location, time zone, time policy, schedule and
 * source values as a user jurisdiction preset derived from a chosen parent preset. Execute copies
 * every input into fields, resolves the parent and reports whether the values diverge from it.
 * ExecuteAction then saves from those fields, so a render must have run first; otherwise the
 * parent id is empty and the save fails. A save writes a new preset, writes under a free name and
 * id, updates in place, or stops to ask when the target id is already taken, and the next render
 * shows that question. After each successful write, SeedOnChange pushes the saved id into the
 * jurisdiction and library siblings once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

/// <summary>
/// The preset authoring widget: a name box and a primary button, inert until the live values have diverged from the preset they descend from.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Form", Description = "Save the current location state as your own jurisdiction preset. Appears once values diverge.")]
public sealed class SsPresetSaveNode : IFormInputNode, IFormActionHandler, IFormValueSeeder
{
    public string NodeTypeId => "shadow.form.preset-save";
    public string DisplayName => "Save Preset";

    /// <summary>Siblings whose value should track the preset just written.</summary>
    internal const string JurisdictionNodeId = "form-jurisdiction";
    internal const string LibraryNodeId = "preset-author";

    /// <summary>
    /// Id of the last preset written; it stays empty until the first successful save, which keeps
    /// SeedOnChange inert until then.
    /// </summary>
    private string _savedId = "";
    /// <summary>
    /// The write count that was last seeded, so each save seeds its siblings at most once; -1 never
    /// equals a count.
    /// </summary>
    private int _seededForWrite = -1;

    public IReadOnlyList<FormValueSeed> SeedOnChange(string ownNodeId,
        object? newValue, Func<string, object?> readValue)
    {
        // Example: after the first save _libraryWrites is 1 and _seededForWrite is -1, so the
        // seeds go out and _seededForWrite becomes 1. Later changes return nothing until another
        // save raises the count to 2.
        if (_savedId.Length == 0 || _libraryWrites == _seededForWrite) return Array.Empty<FormValueSeed>();
        _seededForWrite = _libraryWrites;
        return new[]
        {
            new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, JurisdictionNodeId), _savedId),
            new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, LibraryNodeId), _savedId),
        };
    }
    /// <summary>
    /// Message from the last action, reset at the start of every ExecuteAction.
    /// </summary>
    private string _notice = "";

    // What the page is authoring from, the way its siblings hold it.
    private string _presetId = "";
    private string _siteName = "";
    private string _tz = "";
    private string _policy = "";
    private string _datesValue = "";
    private string _timesValue = "";
    private string _sourcesText = "";

    /// <summary>The name whose save ran into an existing preset, so <see cref="Execute"/> can ask whether to update it.</summary>
    private string _pendingFor = "";
    /// <summary>
    /// Display name of the preset found at the target id, shown while the typed name still matches
    /// _pendingFor.
    /// </summary>
    private string _pendingExistingName = "";

    // Save modes, carried as action args.
    private const string ModeUpdate = "update";
    private const string ModeCopy = "copy";

    private bool _noticeIsError;
    /// <summary>
    /// Counts successful saves; SeedOnChange compares it with _seededForWrite.
    /// </summary>
    private int _libraryWrites;

    /// <summary>
    /// Copied from the inputs in Execute and used by both the divergence check and Derive.
    /// </summary>
    private double _lat, _lon;

    public IReadOnlyList<FragmentAction> GetActions() => new[]
    {
        new FragmentAction("preset-save-as", "Save as preset",
            "Save this study's location values as your own jurisdiction, keeping everything else from the one it was derived from.", "primary", false),
    };

    /// <summary>
    /// Clears the notice before dispatch so a message from an earlier action never lingers. The
    /// mode comes from the string property "mode" in args, and an absent or non-string mode acts as
    /// a plain save.
    /// </summary>
    public FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc doc)
    {
        _notice = "";
        _noticeIsError = false;
        return actionId switch
        {
            "preset-save-as" => SaveAs(args, Arg(args, "mode") ?? ""),
            _ => FormActionResult.Fail($"Unknown action '{actionId}'."),
        };
    }

    private FormActionResult SaveAs(JsonElement? args, string mode)
    {
        var requested = Arg(args, "name");
        // A blank requested name falls back to the site name from the last render.
        var name = string.IsNullOrWhiteSpace(requested) ? _siteName : requested;

        var parent = ResolveParent(_presetId);
        // The checks run in the order parent, divergence, name, so the message reports the first
        // missing piece.
        if (parent is null) return Fail("Pick a jurisdiction before saving a preset derived from it.");

        var divergence = Divergence(parent);
        if (!divergence.Any) return Fail($"Nothing to save — these values still match {parent.Name}.");
        if (string.IsNullOrWhiteSpace(name)) return Fail("Give the preset a name.");

        var root = SsUserPresetStore.DefaultUserPresetsRoot();
        if (root is null) return Fail("Could not find a place to store your presets.");

        // The target depends on the parent and on whether it came from the user's own store; when
        // it equals parent.Id, the save overwrites that parent.
        var id = SsPresetDerivation.TargetId(parent, name, _parentIsMine);
        var existing = SsJurisdictionPresetLoader.TryLoadPreset(root, id).Preset;

        // Copy mode only matters when the target is taken: it picks a name and an id unused in the
        // user's index, deriving the id from the parent id and the new name. It then drops
        // existing, so no overwrite prompt follows.
        if (mode == ModeCopy && existing is not null)
        {
            name = SsPresetDerivation.FreeName(name, MyPresetNames(root));
            id = SsPresetDerivation.FreeId(SsPresetDerivation.DeriveId(parent.Id, name), MyPresetIds(root));
            existing = null;
        }

        // Ask before overwriting an existing preset unless an update was asked for.
        if (existing is not null && mode != ModeUpdate)
        {
            // This is not an error: the result is Ok with a notice. The next Execute shows
            // existingName while the typed name still equals this one, ignoring case and
            // surrounding spaces.
            _pendingFor = name;
            _pendingExistingName = existing.Name;
            _notice = $"“{existing.Name}” already exists.";
            _noticeIsError = false;
            return FormActionResult.Ok(name, _notice, false);
        }

        // Cleared before writing so a stale overwrite prompt does not reappear after the save.
        _pendingFor = _pendingExistingName = "";

        var derived = SsPresetDerivation.Derive(parent, name, _lat, _lon, _tz, _policy,
            SsScheduleFormValue.ReadDates(_datesValue), SsScheduleFormValue.ReadTimes(_timesValue), _sourcesText);
        // The id from Derive is replaced by the target chosen above, which may be the copy's free
        // id or the parent's own id.
        derived.Id = id;
        if (id == parent.Id)
        {
            // Updating in place: keep the parent's provenance, or re-saving a copied object would point its `basedOn` at itself.
            derived.BasedOn = parent.BasedOn;
        }

        var save = SsUserPresetStore.Save(derived, root, SsJurisdictionPresetLoader.FindDefaultPresetsRoot());
        // Falls back to a generic message when the store gives no error text.
        if (!save.Ok) return Fail(save.ErrorMessage ?? "Could not save the preset.");

        var updated = mode == ModeUpdate;
        _savedId = derived.Id;
        // Raising the write count re-arms SeedOnChange. Clearing _loadedId makes the next
        // ResolveParent reload from disk, which matters when the parent itself was just
        // overwritten.
        _libraryWrites++;
        _loadedId = null;
        _notice = updated
            ? $"Updated \"{derived.Name}\"."
            : $"Saved as \"{derived.Name}\". It is in the picker now.";
        _noticeIsError = false;
        return FormActionResult.Ok(derived.Name, _notice, false);
    }

    /// <summary>
    /// Records the message as an error notice and returns a failed result with the same text.
    /// </summary>
    private FormActionResult Fail(string message)
    {
        _notice = message;
        _noticeIsError = true;
        return FormActionResult.Fail(message);
    }

    /// <summary>Authored names, so the copier can step past one already taken.</summary>
    private static IEnumerable<string> MyPresetNames(string root) =>
        SsJurisdictionPresetLoader.LoadIndex(root).Entries.Select(e => e.Name);

    /// <summary>Authored ids, for the same reason.</summary>
    private static IEnumerable<string> MyPresetIds(string root) =>
        SsJurisdictionPresetLoader.LoadIndex(root).Entries.Select(e => e.Id);

    /// <summary>
    /// Yields a value only when args is a JSON object whose key holds a string; a missing key, a
    /// non-string value or null args all give null.
    /// </summary>
    private static string? Arg(JsonElement? args, string key) =>
        args is { ValueKind: JsonValueKind.Object } el
        && el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Jurisdiction", "Text", false, true),
        new PortDefinition("SiteName",     "Text", false, true),
        new PortDefinition("Lat",          "Number", false, true),
        new PortDefinition("Lon",          "Number", false, true),
        new PortDefinition("Tz",           "Text", false, true),
        new PortDefinition("TimePolicy",   "Text", false, true),
        new PortDefinition("Dates",        "Text", false, true),
        new PortDefinition("Times",        "Text", false, true),
        new PortDefinition("Sources",      "Text", false, true),
        new PortDefinition("Visible",      "Boolean", false, true),
        new PortDefinition("Style",        "Style", false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("SavedId", "Text"),
        new PortDefinition("Diverged", "Boolean"),
        new PortDefinition("fragment", "FormFragment"),
    };

    /// <summary>
    /// Every input is copied into fields first, because SaveAs reads them later from an action call
    /// that gets no NodeExecutionContext.
    /// </summary>
    public NodeResult Execute(NodeExecutionContext ctx)
    {
        _presetId = ctx.Get<string>("Jurisdiction", "") ?? "";
        _siteName = ctx.Get<string>("SiteName", "") ?? "";
        _lat = ctx.Get<double>("Lat", 0.0);
        _lon = ctx.Get<double>("Lon", 0.0);
        _tz = ctx.Get<string>("Tz", "") ?? "";
        _policy = ctx.Get<string>("TimePolicy", "") ?? "";
        _datesValue = ctx.Get<string>("Dates", "") ?? "";
        _timesValue = ctx.Get<string>("Times", "") ?? "";
        _sourcesText = ctx.Get<string>("Sources", "") ?? "";

        var parent = ResolveParent(_presetId);
        var divergence = Divergence(parent);

        // Hidden whenever no parent resolves, whatever the Visible input says.
        var visible = ctx.Get<bool>("Visible", true) && parent is not null;
        var typed = ctx.GetFormValue<string>("") ?? "";
        // The fragment keeps the raw typed text, while name falls back to the site name for the
        // checks and previews below.
        var name = typed.Length > 0 ? typed : _siteName;

        // canSave and cannotSaveWhy follow the same order as SaveAs: no parent, then no
        // divergence, then a blank name. presetId previews the id derived from the parent id and
        // the name, and is empty without a parent.
        var meta = new Dictionary<string, object>
        {
            ["label"] = ctx.Get<string>("Label", "Save as preset"),
            ["placeholder"] = _siteName.Length > 0 ? _siteName : "Name this preset",
            ["name"] = name,
            ["parentName"] = parent?.Name ?? "",
            ["changed"] = divergence.DescribeChanged(),
            ["contradictsRegime"] = divergence.ContradictsRegime,
            ["canSave"] = parent is not null && divergence.Any && name.Trim().Length > 0,
            ["cannotSaveWhy"] = parent is null ? "Pick a jurisdiction first."
                : !divergence.Any ? $"This study still matches {parent.Name}. Change the location, the dates, the times or the colours to make it your own."
                : name.Trim().Length == 0 ? "Give it a name."
                : "",
            ["presetId"] = parent is null ? "" : SsPresetDerivation.DeriveId(parent.Id, name),
            ["savedId"] = _savedId,
            ["existingName"] = string.Equals(_pendingFor.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase) ? _pendingExistingName : "",
        };

        // The control itself stays enabled; whether saving is possible travels in meta as canSave.
        var values = new Dictionary<string, object> { ["enabled"] = true, ["visible"] = visible };
        var fragment = new FormFragment(ctx.NodeId, NodeTypeId, "control", typed, meta, values,
            Array.Empty<FormFragment>(), null, Array.Empty<FragmentAction>());

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["SavedId"] = _savedId,
            ["Diverged"] = divergence.Any,
            ["fragment"] = fragment,
        });
    }

    /// <summary>
    /// What the live location state changes about <paramref name="parent"/>, schedules included.
    /// </summary>
    private SsPresetDivergence Divergence(SsJurisdictionPreset? parent) =>
        parent is null
            ? SsPresetDivergence.None("")
            : SsPresetDivergence.CompareWithSchedule(parent, LocationOf(parent), _lat, _lon, _tz, _policy,
                SsScheduleFormValue.DatesFromCsv(_datesValue), SsScheduleFormValue.TimesFromCsv(_timesValue));

    /// <summary>
    /// Returns null when the preset has no location; a missing time-policy mode is parsed as
    /// local_with_dst.
    /// </summary>
    private static SsLocation? LocationOf(SsJurisdictionPreset? preset) =>
        preset?.Location is null ? null
            : new SsLocation(preset.Name, preset.Location.Lat, preset.Location.Lon, preset.Location.Timezone,
                SsTimePolicyParser.Parse(preset.TimePolicy?.Mode ?? "local_with_dst"));

    /// <summary>Loads the chosen preset, preferring the user's own over a file that happens to carry the same id.</summary>
    private SsJurisdictionPreset? ResolveParent(string id)
    {
        // Cache hit: the same id returns the last result, including a null from a failed load,
        // until SaveAs clears _loadedId.
        if (_loadedId == id) return _parent;
        _loadedId = id;
        _parent = null;
        // A blank id is cached as having no parent.
        if (string.IsNullOrWhiteSpace(id)) return null;

        _parentIsMine = false;

        var mine = SsUserPresetStore.DefaultUserPresetsRoot();
        if (mine is not null)
        {
            var own = SsJurisdictionPresetLoader.TryLoadPreset(mine, id);
            // Found in the user's store: flagged as the user's own and returned without trying the
            // default root.
            if (own.Ok) { _parentIsMine = true; return _parent = own.Preset; }
        }

        var root = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        // Otherwise the default root is tried; a failed load leaves _parent null.
        if (root is not null) _parent = SsJurisdictionPresetLoader.TryLoadPreset(root, id).Preset;

        return _parent;
    }

    /// <summary>Remembered here so consecutive actions and renders do not each reload the preset.</summary>
    private string? _loadedId;
    private SsJurisdictionPreset? _parent;
    /// <summary>
    /// Set by ResolveParent and passed to TargetId in SaveAs.
    /// </summary>
    private bool _parentIsMine;
}
