using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

// PURPOSE: Curated jurisdiction picker. Emits the validated city set as a searchable combobox control
// and exposes Name, Lat, Lon, Tz, TimePolicyId for wiring — NEVER coordinate strings. Geometry must
// not enter the form layer as a node value. Built-in presets ship with the plugin; user presets live
// in per-user appdata. The selection seeds sibling Text boxes through the form runtime.
[NodeComponent(
	Category = "ShadowStudy",
	Subcategory = "Form",
	Description = "Jurisdiction picker backed by presets/index.json. Outputs a ready-to-wire SsLocation.")]
public sealed class FormJurisdictionNode : INode, IFormInputNode, IFormValueSeeder
{
	/// <summary>
	/// The sibling ids are resolved relative to this node's id through FormValueSeeding.SiblingId.
	/// </summary>
	internal const string JurisdictionNodeId = "form-jurisdiction";
	internal const string NameNodeId = "location-name";
	internal const string LatNodeId = "location-lat";
	internal const string LonNodeId = "location-lon";
	internal const string TzNodeId = "location-tz";
	internal const string DstNodeId = "location-dst";
	internal const string DatesNodeId = "study-dates";
	internal const string TimesNodeId = "study-times";
	internal const string SkipDarkNodeId = "skip-after-sunset";

	// Cached preset for the last resolved jurisdiction id, so repeated seeding does not re-read the JSON.
	private static string? _presetId;
	/// <summary>
	/// Static, so the cache is shared by every instance of this node.
	/// </summary>
	private static SsJurisdictionPreset? _preset;

	// Sibling box holding the stored tag layout.
	internal const string TagsNodeId = "capture-tags-section";

	private static readonly IReadOnlyList<PortDefinition> _inputs = new PortDefinition[]
	{
		new PortDefinition("Label", "Text"),
		new PortDefinition("Enabled", "Boolean"),
		new PortDefinition("Visible", "Boolean"),
		// Names the form field whose value this picker reads.
		new PortDefinition("default", "Text"),
		new PortDefinition("Style", "Style"),
		new PortDefinition("Refresh", "Text"),
		// Pipe-delimited zones listed ahead of the presets' own zones in the Timezones output.
		new PortDefinition("BaseTimezones", "Text"),
	};

	private static readonly IReadOnlyList<PortDefinition> _outputs = new PortDefinition[]
	{
		new PortDefinition("Value", "Text"),
		new PortDefinition("Name", "Text"),
		new PortDefinition("Location", "SsLocation"),
		new PortDefinition("Lat", "Number"),
		new PortDefinition("Lon", "Number"),
		new PortDefinition("Tz", "Text"),
		new PortDefinition("TimePolicyId", "Text"),
		new PortDefinition("Palette", "Text"),
		new PortDefinition("Status", "Text"),
		new PortDefinition("HasWarnings", "Boolean"),
		// False until a jurisdiction is chosen; consumers gate on this instead of reading the 0,0 defaults.
		new PortDefinition("HasSelection", "Boolean"),
		// The zone list this picker offers, pipe-delimited.
		new PortDefinition("Timezones", "Text"),
		new PortDefinition("Control", "Control"),
		new PortDefinition("fragment", "FormFragment"),
	};

	public string NodeTypeId => "shadow.form.jurisdiction";
	public string DisplayName => "Form: Jurisdiction";
	public IReadOnlyList<PortDefinition> Inputs => _inputs;
	public IReadOnlyList<PortDefinition> Outputs => _outputs;

	public NodeResult Execute(NodeExecutionContext ctx)
	{
		// The lowercase port is the declared one; "Default" is read only when it yields null.
		var fieldName = ctx.Get<string>("default", null) ?? ctx.Get<string>("Default", "");
		var value = ctx.GetFormValue<string>(fieldName) ?? "";
		var enabled = ctx.Get<bool>("Enabled", true);
		var visible = ctx.Get<bool>("Visible", true);
		var label = ctx.Get<string>("Label", "Jurisdiction");

		var indexResult = LoadIndex();
		SsJurisdictionIndexEntry? selected = null;
		// On duplicate ids the first entry in AllEntries wins.
		foreach (var entry in indexResult.AllEntries)
			if (entry.Id == value) { selected = entry; break; }
		// With no selection the location is the empty-name, 0,0, UTC, LocalWithDst default,
		// matching the fallback outputs below; HasSelection tells the two cases apart.
		var location = selected is null
			? new SsLocation("", 0.0, 0.0, "UTC", SsTimePolicy.LocalWithDst)
			: new SsLocation(selected.Name, selected.Lat, selected.Lon, selected.Timezone,
				SsTimePolicyParser.Parse(selected.TimePolicy));

		// The selected jurisdiction stays in the dropdown even when it is not among the offered groups.
		var offered = indexResult.Entries.Concat(indexResult.Supplements).Concat(indexResult.Demos).ToList();
		// AllEntries can hold entries outside these three groups; without this the chosen id would
		// have no option row.
		if (selected is not null && !offered.Any(e => e.Id == selected.Id))
			offered.Add(selected);
		// Names are sorted case-insensitively first, then ordinally, so names differing only in
		// case still come out in a fixed order. An outlying point is grouped under its base city.
		// If that base is not among the shipped entries, it falls under "No longer shipped".
		var options = BuildOptions(offered, indexResult);
		// The index error shows as help text only when loading failed.
		var helpText = indexResult.Ok ? "" : indexResult.ErrorMessage ?? "";
		var metadata = new Dictionary<string, object?>
		{
			["type"] = "JurisdictionPicker",
			["label"] = label,
			["order"] = ctx.Get<int>("Order", 0),
			["helpText"] = helpText,
			["options"] = options,
		};
		var fragment = new FormFragment(
			ctx.NodeId, NodeTypeId, Role: "control", Value: value,
			Params: new Dictionary<string, object?> { ["label"] = label, ["helpText"] = helpText, ["options"] = options },
			Meta: new Dictionary<string, object?> { ["enabled"] = enabled, ["visible"] = visible },
			Children: Array.Empty<FormFragment>(), AddCommand: null);

		return NodeResult.Ok(new Dictionary<string, object?>
		{
			["Value"] = value,
			["Name"] = selected?.Name ?? "",
			["Location"] = location,
			["Lat"] = selected?.Lat ?? 0.0,
			["Lon"] = selected?.Lon ?? 0.0,
			["Tz"] = selected?.Timezone ?? "UTC",
			["TimePolicyId"] = selected?.TimePolicy ?? "local_with_dst",
			["Palette"] = selected?.Palette ?? "generic",
			["Status"] = selected?.Status ?? "",
			["HasWarnings"] = selected?.HasWarnings ?? false,
			["HasSelection"] = selected is not null,
			["Timezones"] = BuildTimezoneOptions(ctx.Get<string>("BaseTimezones", "") ?? "", indexResult.AllEntries),
			["Control"] = metadata,
			["fragment"] = fragment,
		});
	}

	// Base = the preset it derives from; every outlying point belongs to the city behind it.
	private static SsJurisdictionIndexEntry BaseOf(SsJurisdictionIndexEntry e, List<SsJurisdictionIndexEntry> all) =>
		e.SupplementOf is { Length: > 0 } id
			? (all.FirstOrDefault(b => b.Id == id) ?? e)
			: e;

	// The renderer's options shape: shipped presets first, then demonstrations, then user presets,
	// each name-sorted; each row names the city, its status, its group and a short form.
	private static List<object?> BuildOptions(List<SsJurisdictionIndexEntry> offered, SsJurisdictionIndexResult index) => offered
		.OrderBy(e => e.IsUserAuthored)
		.ThenBy(e => e.IsDemo)
		.ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
		.ThenBy(e => e.Name, StringComparer.Ordinal)
		.Select(e => new Dictionary<string, object?>
		{
			["value"] = e.Id,
			["label"] = e.IsUserAuthored || e.IsDemo ? (object?)e.Name
				: e.Status == "verified" ? e.Name : e.Name + " (" + e.Status + ")",
			["row"] = e.IsUserAuthored || e.IsDemo
				? (object?)e.Name
				: (e.Status == "verified" ? e.Name : e.Name + " (" + e.Status + ")"),
			["group"] = e.IsUserAuthored ? "User presets"
				: e.IsDemo ? "Demonstrations"
				: index.Entries.Any(s => s.Id == BaseOf(e, offered).Id) ? "Aperture presets"
				: "No longer shipped",
			["short"] = SsJurisdictionShortName.From(e.Name, e.IsUserAuthored),
			["name"] = e.Name,
		})
		.ToList<object?>();

	// Every sibling box a pick fills, addressed relative to this node's own id.
	public IReadOnlyList<FormValueSeed> SeedOnChange(
		string ownNodeId, object? newValue, Func<string, object?> readValue)
	{
		// Comboboxes send their option id; it keys straight into the merged index.
		var id = FormValueSeeding.AsText(newValue) ?? "";
		// Clearing the picker leaves the sibling boxes unchanged, and so does an id missing from
		// the index.
		if (id.Length == 0)
			return Array.Empty<FormValueSeed>();

		var index = LoadIndex();
		var picked = index.AllEntries.FirstOrDefault(e => e.Id == id);
		if (picked is null)
			return Array.Empty<FormValueSeed>();

		var seeds = new List<FormValueSeed>();

		// The city NAME seeds only while the box is empty or still holds a listed city's name, i.e. the user
		// has not typed their own, and never for an outlying point. The rest of the location seeds unconditionally.
		var currentName = FormValueSeeding.AsText(readValue(FormValueSeeding.SiblingId(ownNodeId, NameNodeId))) ?? "";
		// Name equality is ordinal, checked against every listed entry. Picking an outlying point
		// (SupplementOf set) never touches the name box.
		if ((currentName.Length == 0 || index.AllEntries.Any(e => e.Name == currentName))
			&& picked.SupplementOf is null)
			seeds.Add(new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, NameNodeId), picked.Name));
		seeds.AddRange(new[]
		{
			new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, LatNodeId), picked.Lat),
			new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, LonNodeId), picked.Lon),
			new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, TzNodeId), picked.Timezone),
			new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, DstNodeId), picked.TimePolicy),
		});

		// Schedule defaults, only where the jurisdiction's preset has them.
		seeds.AddRange(ScheduleSeeds(ownNodeId, id, picked, readValue));

		// The tag layout from the same preset, only while the stored layout has nothing to do.
		seeds.AddRange(SheetSeeds(ownNodeId, id, readValue));
		return seeds;
	}

	// The dates and times defaults a pick owes, from the jurisdiction's own preset. Yields nothing for a
	// jurisdiction without a preset or with an empty schedule.
	private static IEnumerable<FormValueSeed> ScheduleSeeds(string ownNodeId, string id, SsJurisdictionIndexEntry entry, Func<string, object?> readValue)
	{
		var preset = ResolvePreset(id);
		if (preset is null) yield break;

		var city = new SsLocation(entry.Name, entry.Lat, entry.Lon, entry.Timezone,
			SsTimePolicyParser.Parse(entry.TimePolicy));
		var schedule = SsStudySchedule.Resolve(preset, city, StudyYear(n => readValue(FormValueSeeding.SiblingId(ownNodeId, n)!)));
		if (!schedule.Any) yield break;

		yield return new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, DatesNodeId), SsScheduleFormValue.Dates(schedule.Dates));
		var timesId = FormValueSeeding.SiblingId(ownNodeId, TimesNodeId)!;
		if (schedule.Times.Count > 0)
			yield return new FormValueSeed(timesId, SsScheduleFormValue.Times(schedule.Times, readValue(timesId)));
		yield return new FormValueSeed(FormValueSeeding.SiblingId(ownNodeId, SkipDarkNodeId),
			SsStudyWindow.TruncatesToDaylight(preset));
	}

	/// <summary>
	/// The raw DatesNodeId goes through the caller's readValue, which ScheduleSeeds maps to the
	/// sibling id. The year already in the dates box is kept; an empty or yearless box falls back
	/// to the current year.
	/// </summary>
	internal static int StudyYear(Func<string, object?> readValue) =>
		SsScheduleFormValue.FirstYear(readValue(DatesNodeId)) ?? DateTime.Today.Year;

	private static SsJurisdictionPreset? ResolvePreset(string id)
	{
		// Only one id is cached, and it is stamped before loading, so a failed load caches null
		// and the same id is not retried. A call for a different id, including
		// InheritedDeliverable's BasedOn lookup, replaces the entry, and the next call for the
		// original id reads the JSON again.
		if (_presetId == id) return _preset;
		_presetId = id; _preset = null;
		var user = SsUserPresetStore.DefaultUserPresetsRoot();
		if (user != null)
		{
			var own = SsJurisdictionPresetLoader.TryLoadPreset(user, id);
			// A user preset with the same id overrides the shipped preset of that id.
			if (own.Ok) return _preset = own.Preset;
		}
		var root = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
		if (root != null)
			_preset = SsJurisdictionPresetLoader.TryLoadPreset(root, id).Preset;
		return _preset;
	}

	// Merged index of shipped and user presets; either root alone still answers.
	internal static SsJurisdictionIndexResult LoadIndex()
	{
		var root = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
		var user = SsUserPresetStore.DefaultUserPresetsRoot();
		// With neither root found, an empty index carries the error; one root alone is enough for
		// LoadCombinedIndex.
		if (root is null && user is null)
			return new SsJurisdictionIndexResult(Array.Empty<SsJurisdictionIndexEntry>(),
				"Jurisdiction presets not found alongside the plugin.");
		return SsUserPresetStore.LoadCombinedIndex(root, user);
	}

	private static IEnumerable<FormValueSeed> SheetSeeds(string ownNodeId, string id, Func<string, object?> readValue)
	{
		var preset = ResolvePreset(id);
		if (preset is null) yield break;

		// The graph's own stored layout owns every tick it holds; only an absent or idle layout is
		// filled from the preset. The stored frame rides along with the new layout.
		var tagsId = FormValueSeeding.SiblingId(ownNodeId, TagsNodeId);
		var stored = FormValueSeeding.AsText(readValue(tagsId));
		var (storedLayout, storedFrame) = SsTagLayoutSeed.FromStoredValue(stored);
		// A non-blank stored value that does not parse as a layout is left alone rather than
		// overwritten.
		if (!string.IsNullOrWhiteSpace(stored) && storedLayout is null)
			yield break;
		// A stored layout that already has work keeps it; only an empty or idle layout takes the
		// preset's layout.
		if (storedLayout is { HasWork: true })
			yield break;

		var layout = SsTagLayoutSeed.For(preset, InheritedDeliverable(preset));
		if (layout is null || !layout.HasWork)
			yield break;
		yield return new FormValueSeed(tagsId, SsTagLayoutSeed.ToStoredValue(layout, storedFrame));
	}

	// The deliverable a preset takes from the preset it is based on. A preset with its own deliverable
	// inherits nothing; only an absent field defers, one level up.
	private static System.Text.Json.JsonElement? InheritedDeliverable(SsJurisdictionPreset preset)
	{
		// An own deliverable returns null, so the preset's own value is used. Only a missing field
		// looks up BasedOn, and only one level up.
		if (preset.Deliverable is not null) return null;
		return preset.BasedOn is { Length: > 0 } id && ResolvePreset(id) is { } up
			? up.Deliverable
			: null;
	}

	// The union the combobox offers: the base zones first, then the jurisdictions' other zones in ordinal
	// order, duplicates gone. Pipes are the seam because the renderer's timezone combobox reads one
	// pipe-delimited text box.
	internal static string BuildTimezoneOptions(string baseList,
		IEnumerable<SsJurisdictionIndexEntry> entries)
	{
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var list = new List<string>();
		// Base zones are trimmed, blanks dropped, duplicates removed, and their given order kept.
		// For example, base " UTC | Europe/London|UTC" with entry zones "America/New_York" and
		// "UTC" gives "UTC|Europe/London|America/New_York".
		foreach (var z in (baseList ?? "").Split('|'))
		{
			var t = z.Trim();
			if (t.Length > 0 && seen.Add(t)) list.Add(t);
		}

		// Extras skip zones already in the base list and are sorted ordinally after it.
		var extras = entries.Select(e => e.Timezone)
			.Where(z => !string.IsNullOrWhiteSpace(z) && !seen.Contains(z))
			.Distinct(StringComparer.Ordinal)
			.OrderBy(z => z, StringComparer.Ordinal);
		list.AddRange(extras);
		return string.Join("|", list);
	}
}
