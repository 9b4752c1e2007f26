/*
 * Tests for the shadow-study node types run in the graph runtime. They cover jurisdiction presets
 * and what they seed, the schedule and sun nodes, preset and palette authoring, preset validation,
 * the settings nodes, the BIM setup store, the display-mode banner and the layer section. Most
 * tests build their graph through Study, which adds the jurisdiction picker and the form boxes it
 * fills, solves the graph, then picks toronto. Act replays a form action the way the window does,
 * and Params and Rows read the form fragment a node outputs. Tests that write files write them
 * under UserPresets, and several first make a fresh RhinoDoc the active document.
 */
using System.Text.Json;
using Aperture.Bim;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using LicenseServer;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace Aperture.Tests;

/// <summary>
/// Each test builds its own runtime. Files these tests write go to the preset folders under
/// TestEnv.Home, not the plug-in's own presets.
/// </summary>
public class ShadowStudyModelTests
{
    /// <summary>
    /// Root of the user preset store. Jurisdictions, palettes and BimSetupStore.FolderName are
    /// subfolders below it.
    /// </summary>
    private static readonly string UserPresets = Path.Combine(TestEnv.Home, "config", "Aperture", "Presets");

    /// <summary>
    /// A study graph: the jurisdiction picker (every input it declares given), the boxes it seeds, and whatever
    /// <paramref name="more"/> adds; solved, then Toronto picked as the form does.
    /// </summary>
    private static GraphRuntime Study(Action<GraphDefinition> more)
    {
        var g = new GraphDefinition("study");
        // The picker gets a value for each input it declares. BaseTimezones "UTC" is why its
        // Timezones output starts with "UTC|".
        g.AddNode("shadow.form.jurisdiction", "Jurisdiction", 0, 0, new()
        {
            ["Label"] = "Jurisdiction", ["Enabled"] = true, ["Visible"] = true, ["default"] = "", ["Style"] = "",
            ["Refresh"] = "", ["BaseTimezones"] = "UTC",
        }, "form-jurisdiction");
        // Plain boxes whose ids the picker fills when a preset is chosen; the first test checks
        // each value it seeds there.
        foreach (var id in new[] { "location-name", "location-tz", "location-dst" })
            g.AddNode("core.form.text", id, 0, 0, nodeId: id);
        g.AddNode("core.form.date-list", "Dates", 0, 0, nodeId: "study-dates");
        g.AddNode("core.form.time-list", "Times", 0, 0, nodeId: "study-times");
        g.AddNode("core.form.number", "Lat", 0, 0, nodeId: "location-lat");
        g.AddNode("core.form.number", "Lon", 0, 0, nodeId: "location-lon");
        // Runs before Solve, so any nodes and edges the test adds take part in the first solve.
        more(g);
        var rt = Plugin.Solve(g);
        // Chosen after solving and marked as a UI change, as a user's pick would be; the seeded
        // boxes are checked after this point.
        rt.SetFormValue("form-jurisdiction", "toronto", FormValueOrigin.Ui);
        return rt;
    }

    /// <summary>Runs a form action on a node as the form window's message router does.</summary>
    private static FormActionResult Act(GraphRuntime rt, string nodeId, string actionId, object? args = null)
    {
        // Fails the test at once if the node does not handle form actions.
        var handler = Assert.IsAssignableFrom<IFormActionHandler>(rt.TryGetNode(nodeId));
        // Arguments reach the handler as a JsonElement, the form the router passes; no arguments
        // stay null.
        var result = handler.ExecuteAction(actionId, args is null ? null : JsonSerializer.SerializeToElement(args), RhinoDoc.ActiveDoc);
        // Writes to other nodes are applied first, before this node's own value changes.
        if (result.Writes.Count > 0) rt.ApplyActionWrites(nodeId, result.Writes);
        // A returned value is set with Action origin. Only when there is none is a plain
        // re-resolve requested, if the handler asked for one.
        if (result.NewValue is not null) rt.SetFormValue(nodeId, result.NewValue, FormValueOrigin.Action);
        else if (result.Resolve) rt.RequestResolve(nodeId);
        return result;
    }

    /// <summary>
    /// IsType fails unless the fragment output is exactly a FormFragment.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Params(GraphRuntime rt, string nodeId) =>
        Assert.IsType<FormFragment>(rt.GetOutput(nodeId, "fragment")).Params;

    /// <summary>
    /// Option, category and setup lists arrive as object sequences of dictionaries; a null list or
    /// another row type throws.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(object? list) => ((IEnumerable<object?>)list!).Cast<Dictionary<string, object?>>().ToList();

    [Fact]
    public void JurisdictionListsTheShippedPresetsAndSeedsLocationDatesAndTimes()
    {
        var rt = Study(_ => { });

        // Single also proves the toronto option is listed once, not once per group.
        var toronto = Assert.Single(Rows(Params(rt, "form-jurisdiction")["options"]), o => (string)o["value"]! == "toronto");
        Assert.Equal("Toronto (provisional)", toronto["label"]);
        Assert.Equal("Aperture presets", toronto["group"]);
        Assert.Equal(43.6534, rt.GetOutput("form-jurisdiction", "Lat"));
        Assert.Equal("generic", rt.GetOutput("form-jurisdiction", "Palette"));
        // The base zone UTC comes first, then the preset's zone, joined by '|'.
        Assert.Equal("UTC|America/Toronto", rt.GetOutput("form-jurisdiction", "Timezones"));

        Assert.Equal("Toronto", rt.GetOutput("location-name", "Value"));
        Assert.Equal(43.6534, rt.GetOutput("location-lat", "Value"));
        Assert.Equal("America/Toronto", rt.GetOutput("location-tz", "Value"));
        Assert.Equal("local_with_dst", rt.GetOutput("location-dst", "Value"));
        // Seeded dates use the current year, so the expected string is built at run time: the
        // equinoxes and the June solstice.
        var year = DateTime.Today.Year;
        Assert.Equal($"{year}-03-21,{year}-06-21,{year}-09-21", rt.GetOutput("study-dates", "Value"));
        // Range(9, 10) gives hours 9 through 18, so the times are "09:18" through "18:18", ten in
        // all.
        Assert.Equal(string.Join(",", Enumerable.Range(9, 10).Select(h => $"{h:00}:18")), rt.GetOutput("study-times", "EffectiveTimes"));
    }

    [Fact]
    public void ScheduleTurnsDatesAndHoursIntoTimesSkippingDarkOnes()
    {
        // Only the explicit times, the sunset skip and the selected date indices differ between
        // the two schedules.
        Dictionary<string, object> Schedule(string times, bool skip, string dates) => new()
        {
            ["Dates"] = "2024-12-21, 2024-06-21", ["StartHour"] = 6.0, ["EndHour"] = 18.0, ["IntervalMinutes"] = 60,
            ["SelectedTimeIndex"] = 0, ["SelectedDateIndex"] = 0, ["SelectedTimeIndices"] = "", ["SelectedDateIndices"] = dates,
            ["Times"] = times, ["SkipAfterSunset"] = skip,
        };
        var rt = Study(g =>
        {
            // No explicit times, so each date gets hourly slots from 06:00 to 18:00: 13 per date.
            g.AddNode("shadow.model.schedule", "Hours", 0, 0, Schedule("", false, ""), "hours");
            // Explicit times with dark ones skipped, and only date index 0 (the December date)
            // selected.
            g.AddNode("shadow.model.schedule", "Clock", 0, 0, Schedule("12:00, 07:00, 25:00", true, "0"), "clock");
            g.AddEdge("form-jurisdiction", "Location", "hours", "Location");
            g.AddEdge("form-jurisdiction", "Location", "clock", "Location");
        });

        // Toronto on 21 December: sunrise 07:48, sunset 16:43; on 21 June 05:36 to 21:02.
        Assert.Equal(26, rt.GetOutput("hours", "Count"));
        // 13 slots on each of 2 dates make 26. On 21 December, 06:00 and 07:00 fall before the
        // 07:48 sunrise and 17:00 and 18:00 after the 16:43 sunset, which makes 4 dark slots. None
        // are dark in June. Dark slots are counted but kept while SkipAfterSunset is false.
        Assert.Equal(4, rt.GetOutput("hours", "DarkCount"));
        // The December date comes first even though it is later than the June one, so dates keep
        // their listed order.
        Assert.Equal(new DateTime(2024, 12, 21, 6, 0, 0), ((IEnumerable<DateTime>)rt.GetOutput("hours", "Times")!).First());
        // 25:00 is dropped, and 07:00 is before the December sunrise and skipped, which leaves
        // only 12:00.
        Assert.Equal(new[] { new DateTime(2024, 12, 21, 12, 0, 0) }, (IEnumerable<DateTime>)rt.GetOutput("clock", "Times")!);
        // SelectedTime is 07:00 although Times holds only 12:00, so the selection is not drawn
        // from the filtered Times list.
        Assert.Equal("2024-12-21T07:00:00", rt.GetOutput("clock", "SelectedTime"));
    }

    [Fact]
    public void ScheduleSelectsTwentyMinuteSlotsOnTheHour()
    {
        var rt = Study(g =>
        {
            // 06:00 to 08:00 every 20 minutes gives 06:00, 06:20, 06:40, 07:00, 07:20, 07:40 and
            // 08:00, so index 3 is 07:00.
            g.AddNode("shadow.model.schedule", "Hours", 0, 0, new()
            {
                ["Dates"] = "2024-06-21", ["StartHour"] = 6.0, ["EndHour"] = 8.0, ["IntervalMinutes"] = 20,
                ["SelectedTimeIndex"] = 3, ["SelectedDateIndex"] = 0, ["SelectedTimeIndices"] = "", ["SelectedDateIndices"] = "",
                ["Times"] = "", ["SkipAfterSunset"] = false,
            }, "hours");
            g.AddEdge("form-jurisdiction", "Location", "hours", "Location");
        });

        Assert.Equal("2024-06-21T07:00:00", rt.GetOutput("hours", "SelectedTime"));
    }

    [Fact]
    public void SunDirectionGivesTheSunAtSolarNoonAndRestoresTheDocumentSun()
    {
        // The document sun is set to values unlike Toronto's, so a sun node that left Toronto in
        // place would show up at the last assert.
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var sun = doc.Lights.Sun;
        sun.Latitude = 51.5;
        sun.Longitude = -0.13;
        sun.TimeZone = 0;
        sun.SetDateTime(new DateTime(2020, 1, 1, 10, 0, 0), DateTimeKind.Local);
        // A snapshot of every sun setting the node could change, compared again at the end.
        var before = (sun.Enabled, sun.ManualControlOn, sun.Latitude, sun.Longitude, sun.TimeZone, sun.DaylightSavingOn, sun.GetDateTime(DateTimeKind.Utc));

        // Solar noon in Toronto on the June solstice falls at 13:19 EDT: altitude 90 - (43.65 - 23.44) = 69.8 degrees, due south.
        var rt = Study(g =>
        {
            // The time is a local wall-clock time at the picked location, with no zone suffix.
            g.AddNode("shadow.analysis.sun-direction", "Sun", 0, 0, new() { ["DateTime"] = "2024-06-21T13:19:00" }, "sun");
            g.AddEdge("form-jurisdiction", "Location", "sun", "Location");
        });

        // With a tolerance of 0.3 degrees, and ±2 degrees on azimuth, so 180 means due south.
        Assert.Equal(69.79, (double)rt.GetOutput("sun", "Altitude")!, 0.3);
        Assert.Equal(180, (double)rt.GetOutput("sun", "Azimuth")!, 2.0);
        // Direction is the way the light travels. With the sun due south it points north (+Y, cos
        // 69.79° ≈ 0.345) and down (−Z, sin 69.79° ≈ 0.938).
        var shadow = (Vector3d)rt.GetOutput("sun", "Direction")!;
        Assert.Equal(Math.Cos(69.79 * Math.PI / 180), shadow.Y, 0.01);
        Assert.Equal(-Math.Sin(69.79 * Math.PI / 180), shadow.Z, 0.01);
        // Every sun setting is unchanged, including the UTC time, once the node has run.
        Assert.Equal(before, (sun.Enabled, sun.ManualControlOn, sun.Latitude, sun.Longitude, sun.TimeZone, sun.DaylightSavingOn, sun.GetDateTime(DateTimeKind.Utc)));
    }

    [Fact]
    public void PresetSaveSavesAChangedLocationAsAUserPresetTheIndexThenLists()
    {
        // The save node is wired to every field a preset holds, from the boxes the picker seeds.
        var rt = Study(g =>
        {
            g.AddNode("shadow.form.preset-save", "Save", 0, 0, nodeId: "preset-save");
            foreach (var (from, port, to) in new[] { ("form-jurisdiction", "Value", "Jurisdiction"), ("location-name", "Value", "SiteName"),
                ("location-lat", "Value", "Lat"), ("location-lon", "Value", "Lon"), ("location-tz", "Value", "Tz"),
                ("location-dst", "Value", "TimePolicy"), ("study-dates", "Value", "Dates"), ("study-times", "EffectiveTimes", "Times") })
                g.AddEdge(from, port, "preset-save", to);
        });
        // Just after picking toronto, every box still matches the preset.
        Assert.Equal(false, rt.GetOutput("preset-save", "Diverged"));
        // With nothing diverged, saving is refused before any name is needed.
        Assert.StartsWith("Nothing to save", Act(rt, "preset-save", "preset-save-as").Error);

        // Changing one field is enough to diverge from the preset.
        rt.SetFormValue("location-lat", 43.7001, FormValueOrigin.Ui);
        Assert.Equal(true, rt.GetOutput("preset-save", "Diverged"));
        var saved = Act(rt, "preset-save", "preset-save-as", new { name = "Harbour Site" });

        Assert.True(saved.Success, saved.Error);
        // SavedId is the file name, without .json, under jurisdictions.
        var id = (string)rt.GetOutput("preset-save", "SavedId")!;
        Assert.True(File.Exists(Path.Combine(UserPresets, "jurisdictions", id + ".json")));
        // The picker's options are rebuilt and the new preset appears under "User presets".
        var listed = Assert.Single(Rows(Params(rt, "form-jurisdiction")["options"]), o => (string)o["value"]! == id);
        Assert.Equal(("Harbour Site", "User presets"), (listed["label"], listed["group"]));
        // Saving also switches the picker to the new preset, whose Lat is the edited value.
        Assert.Equal(id, rt.GetFormValue("form-jurisdiction"));
        Assert.Equal(43.7001, rt.GetOutput("form-jurisdiction", "Lat"));

        // Updating that preset in place leaves nothing diverged.
        rt.SetFormValue("location-lat", 43.7202, FormValueOrigin.Ui);
        Assert.Equal(true, rt.GetOutput("preset-save", "Diverged"));
        // Mode "update" rewrites the preset just saved, so the boxes match it again and Diverged
        // returns to false.
        var updated = Act(rt, "preset-save", "preset-save-as", new { name = "Harbour Site", mode = "update" });
        Assert.True(updated.Success, updated.Error);
        Assert.Equal(false, rt.GetOutput("preset-save", "Diverged"));
    }

    [Fact]
    public void PaletteAuthorForksEditsAndDeletesAUserPalette()
    {
        var rt = Study(g =>
        {
            // The palette node follows the picked jurisdiction and the palette id that
            // jurisdiction names.
            g.AddNode("shadow.form.palette-author", "Palettes", 0, 0, nodeId: "palette");
            g.AddEdge("form-jurisdiction", "Value", "palette", "Jurisdiction");
            g.AddEdge("form-jurisdiction", "Palette", "palette", "Palette");
        });
        // Toronto uses the shipped generic palette, which is not one of the user's own.
        Assert.Equal(("Generic", false), (Params(rt, "palette")["activeName"], Params(rt, "palette")["activeIsMine"]));

        // Fork writes a user copy of the active palette. Its id comes back as NewValue, which Act
        // sets on the palette node.
        var fork = Act(rt, "palette", "palette-fork");
        Assert.True(fork.Success, fork.Error);
        var copy = fork.NewValue!;
        var file = Path.Combine(UserPresets, "palettes", copy + ".json");
        Assert.True(File.Exists(file));
        // After the fork the picker is no longer on toronto, yet its Palette output is the copy,
        // so forking also changes the selected jurisdiction.
        Assert.NotEqual("toronto", rt.GetFormValue("form-jurisdiction"));
        Assert.Equal(copy, rt.GetOutput("form-jurisdiction", "Palette"));
        Assert.Equal(true, Params(rt, "palette")["activeIsMine"]);

        Assert.True(Act(rt, "palette", "palette-set-label", new { key = "park", label = "Parkland" }).Success);
        Assert.Contains(Rows(Params(rt, "palette")["categories"]), c => (string)c["key"]! == "park" && (string)c["label"]! == "Parkland");
        // The shipped generic.json still holds "Park", so a label edit goes to the copy only.
        Assert.Contains("\"Park\"", File.ReadAllText(Path.Combine(Plugin.Dir, "presets", "palettes", "generic.json")));
        // Renaming a category key the tool itself defines is refused.
        Assert.Contains("one of the tool's own category keys", Act(rt, "palette", "palette-set-key", new { key = "park", to = "green" }).Error);

        // Delete removes the copy's file and leaves no active palette, so activeName is empty.
        Assert.True(Act(rt, "palette", "palette-delete").Success);
        Assert.False(File.Exists(file));
        Assert.Equal("", Params(rt, "palette")["activeName"]);
    }

    [Fact]
    public void PresetValidatorPassesTheShippedPresetAndReportsAMalformedOne()
    {
        // The validator is reached by reflection as a static Resolve method, invoked with no
        // target.
        var resolve = Plugin.ShadowType("SsPresetValidator").GetMethod("Resolve")!;
        PresetValidationReport Check(PresetValidationRequest request) => (PresetValidationReport)resolve.Invoke(null, [request])!;

        // Validation by id reads the shipped toronto preset.
        var shipped = Check(new PresetValidationRequest(Id: "toronto"));
        Assert.True(shipped.Valid, shipped.Summary);
        Assert.Equal("pass", shipped.Validity.Single(c => c.Id == "schema").Status);

        var json = File.ReadAllText(Path.Combine(Plugin.Dir, "presets", "jurisdictions", "toronto.json"));
        // A copy of the shipped preset, minus location and with one source that has no url, is
        // passed as raw JSON.
        var malformed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
        malformed.Remove("location");
        malformed["sources"] = JsonSerializer.SerializeToElement(new[] { new { title = "Somewhere", retrieved = "2020-01-01" } });
        var report = Check(new PresetValidationRequest(Json: JsonSerializer.Serialize(malformed)));

        Assert.False(report.Valid);
        Assert.StartsWith("Not valid", report.Summary);
        // Each failed check reports its own detail: the schema check names the missing field, and
        // the sources check names the missing url.
        Assert.Contains("location", report.Validity.Single(c => c.Id == "schema").Detail);
        Assert.Contains("has no url", report.Validity.Single(c => c.Id == "sources").Detail);
    }

    [Fact]
    public void ModelAndSettingsNodesGiveTheirValues()
    {
        // A bare graph without the jurisdiction picker; each settings node gets only the
        // parameters shown.
        var g = new GraphDefinition("settings");
        g.AddNode("shadow.model.stack", "Stack", 0, 0, new() { ["LayersJson"] = """[{ "Name": "Tower", "IsCaster": true, "Ghost": true }]""" }, "stack");
        g.AddNode("shadow.model.tag-settings", "Tags", 0, 0, new() { ["Layout"] = """{ "elements": [ { "kind": "north", "slot": "mat" } ] }""" }, "tags");
        // Frame mode "ratio" with denominator 500 comes out as mode "scale" with ScaleDenominator
        // 500 and ScalePct 80.0.
        g.AddNode("shadow.model.export-frame", "Frame", 0, 0, new()
            { ["Frame"] = """{ "mode": "ratio", "ratioDenominator": 500, "scalePct": 80 }""", ["Settings"] = Activator.CreateInstance(Plugin.ShadowType("OutputSettings"))! }, "frame");
        g.AddNode("shadow.solver-lock", "Lock", 0, 0, nodeId: "lock");
        g.AddNode("shadow.form.capture-mode", "Capture", 0, 0, nodeId: "capture");
        g.AddNode("shadow.capability.shipped-modes-state", "Modes", 0, 0, new() { ["Shaded"] = "Shaded", ["Rendered"] = "shadowstudyrendered" }, "modes");
        g.AddNode("core.license.activate-trigger", "Activate", 0, 0, nodeId: "activate");
        g.AddNode("core.license.provider", "Licence", 0, 0, nodeId: "licence");
        var rt = Plugin.Solve(g);

        // Outputs are read through dynamic, so member names such as Layers and HasKind are bound
        // only at run time.
        dynamic stack = rt.GetOutput("stack", "Stack")!;
        Assert.Equal("Tower", (string)stack.Layers[0].Name);
        Assert.True((bool)stack.Layers[0].Ghost);
        dynamic tags = rt.GetOutput("tags", "TagLayout")!;
        Assert.True((bool)tags.HasKind("north"));
        dynamic frame = rt.GetOutput("frame", "ExportFrame")!;
        Assert.Equal(("scale", 500, 80.0), ((string)frame.Mode, (int)frame.ScaleDenominator, (double)frame.ScalePct));
        Assert.Equal(true, rt.GetOutput("modes", "UsingShipped"));

        // Both values are set in one call, then Execute runs the graph.
        rt.SetFormValues([("lock", true), ("capture", "Geometric (experimental)")], FormValueOrigin.Ui);
        rt.Execute();
        // The lock is written to solver-lock.json under TestEnv.Home, so finally turns it off even
        // when an assert fails.
        try
        {
            Assert.Equal(true, rt.GetOutput("lock", "Locked"));
            Assert.Contains("true", File.ReadAllText(Path.Combine(TestEnv.Home, "config", "Aperture", "solver-lock.json")));
        }
        finally { rt.SetFormValue("lock", false, FormValueOrigin.Ui); }
        Assert.Equal(false, rt.GetOutput("lock", "Locked"));
        // The displayed choice "Geometric (experimental)" becomes mode "geometric".
        Assert.Equal(("geometric", true), (rt.GetOutput("capture", "Mode"), rt.GetOutput("capture", "IsGeometric")));

        // Activation goes to the licence server stub, which refuses. The provider then has no
        // token, cannot execute, and shows the stub's reason.
        rt.TriggerNode("activate");
        rt.RequestResolve("licence");
        Assert.Equal(false, rt.GetOutput("licence", "CanExecute"));
        Assert.Null(rt.GetOutput("licence", "Token"));
        Assert.Contains(LicenseServerStub.Reason, (string)rt.GetOutput("licence", "StatusText")!);
    }

    [Fact]
    public void BimRulesAndSetupLibrarySaveLoadAndClearThroughTheSetupStore()
    {
        // The ingest node is run directly, outside the graph, to place BIM objects in this fresh
        // document for the clear step at the end.
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        Assert.True(Plugin.Registry.TryCreate("bim.ingest.context", out var ingest));
        var ingestInputs = new Dictionary<string, object?> { ["ScenePath"] = Plugin.Data("bim-scene.json"), ["LayerPrefix"] = "BIM", ["Roles"] = "Host=proposal" };
        Assert.True(ingest!.Execute(new NodeExecutionContext(ingestInputs, new Dictionary<string, object?>()) { NodeId = "ingest" }).Success);
        var g = new GraphDefinition("bim");
        g.AddNode("shadow.form.bim-rules", "Rules", 0, 0, nodeId: "bim-rules");
        g.AddNode("shadow.form.bim-setup-library", "Library", 0, 0, nodeId: "library");
        var rt = Plugin.Solve(g);
        // A rule with one category condition that maps matches to "massing_existing".
        BimFilterRule Rule(string id, string arg) => new(id, [new BimFilterCondition(BimFilterKind.Category, "", arg)], "massing_existing");
        rt.SetFormValue("bim-rules", BimFilterRulesJson.ToJson([Rule("r1", "Mass")]), FormValueOrigin.Ui);
        Assert.Equal(1, rt.GetOutput("bim-rules", "RuleCount"));

        // The file name is the setup name in lower case with a hyphen: "Test Towers" becomes
        // test-towers.json.
        Assert.True(Act(rt, "bim-rules", "bim-setup-save", new { name = "Test Towers" }).Success);
        Assert.True(File.Exists(Path.Combine(UserPresets, BimSetupStore.FolderName, "test-towers.json")));
        // Saving again under the same name is refused, with a prompt to update or copy.
        Assert.EndsWith("Update it, or save a copy.", Act(rt, "bim-rules", "bim-setup-save", new { name = "Test Towers" }).Error);
        // The library lists setups only when it resolves, so it is asked to resolve after the
        // save.
        rt.RequestResolve("library");
        Assert.Contains(Rows(Params(rt, "library")["setups"]), s => (string)s["id"]! == "test-towers");
        // The duplicate gets a "-copy" id and becomes the library's value. Delete with no
        // arguments then removes that selected setup.
        Assert.True(Act(rt, "library", "bim-setup-duplicate", new { id = "test-towers" }).Success);
        Assert.Equal("test-towers-copy", rt.GetFormValue("library"));
        Assert.True(Act(rt, "library", "bim-setup-delete").Success);
        Assert.DoesNotContain(Rows(Params(rt, "library")["setups"]), s => (string)s["id"]! == "test-towers-copy");

        // Two rules now exist, so a plain load is refused and the message counts the 2 filters it
        // would replace.
        rt.SetFormValue("bim-rules", BimFilterRulesJson.ToJson([Rule("r1", "Walls"), Rule("r2", "Mass")]), FormValueOrigin.Ui);
        Assert.StartsWith("Loading 'Test Towers' replaces the 2 filter(s)", Act(rt, "bim-rules", "bim-setup-load", new { id = "test-towers" }).Error);
        Assert.True(Act(rt, "bim-rules", "bim-setup-load", new { id = "test-towers", replace = true }).Success);
        Assert.Equal(1, rt.GetOutput("bim-rules", "RuleCount"));
        // After loading, the fragment records which setup the rules came from.
        Assert.Equal("test-towers", ((dynamic)Params(rt, "bim-rules")["setup"]!)["origin"]["id"]);

        // Without confirm, clear fails and leaves the document's objects in place.
        Assert.False(Act(rt, "bim-rules", "bim-setup-clear").Success);
        Assert.NotEmpty(doc.Objects);
        // With confirm, clear removes the 4 objects ingested above, drops the BimTally document
        // string and empties the rules.
        Assert.StartsWith("Removed 4 ingested object(s)", Act(rt, "bim-rules", "bim-setup-clear", new { confirm = true }).Feedback);
        Assert.Empty(doc.Objects);
        Assert.Null(doc.Strings.GetValue("Aperture::BimTally"));
        Assert.Equal(0, rt.GetOutput("bim-rules", "RuleCount"));
    }

    [Fact]
    public void DisplayModeBannerReportsADriftedViewThatRepairReclaimsAndResetReinstalls()
    {
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var viewport = doc.Views.ActiveView.ActiveViewport;
        // Any installed ShadowShaded mode is deleted first, so the banner's solve has to install
        // it again.
        if (DisplayModeDescription.FindByName("ShadowShaded") is { } installed) DisplayModeDescription.DeleteDisplayMode(installed.Id);
        var g = new GraphDefinition("display");
        // RepairTarget names the repair node; the banner's action points at it as actionNodeId.
        g.AddNode("shadow.form.display-mode-banner", "Banner", 0, 0, new() { ["RepairTarget"] = "repair" }, "banner");
        g.AddNode("shadow.capability.repair-display-mode", "Repair", 0, 0, new() { ["Trigger"] = true }, "repair");
        g.AddNode("shadow.capability.reset-display-modes", "Reset", 0, 0, new() { ["Trigger"] = true }, "reset");
        var rt = Plugin.Solve(g);

        // The banner puts a missing mode back on its way past.
        Assert.Equal(true, rt.GetOutput("banner", "Healthy"));
        Assert.NotNull(DisplayModeDescription.FindByName("ShadowShaded"));

        // Reset reinstalls the modes and puts the active viewport on ShadowShaded.
        rt.TriggerNode("reset");
        Assert.Equal("ShadowShaded", viewport.DisplayMode?.EnglishName);
        // Switching the viewport to Wireframe is the drift the banner must report after it
        // resolves again.
        viewport.DisplayMode = DisplayModeDescription.FindByName("Wireframe");
        rt.RequestResolve("banner");
        Assert.Equal(false, rt.GetOutput("banner", "Healthy"));
        Assert.Equal(("drifted", "Perspective (Wireframe) is using your own display mode — Aperture isn't drawing there.", "repair"),
            (Params(rt, "banner")["state"], Params(rt, "banner")["message"], Params(rt, "banner")["actionNodeId"]));

        // Repair puts the drifted viewport back on ShadowShaded, so the banner is healthy once it
        // resolves again.
        rt.TriggerNode("repair");
        Assert.Equal("ShadowShaded", viewport.DisplayMode?.EnglishName);
        rt.RequestResolve("banner");
        Assert.Equal(true, rt.GetOutput("banner", "Healthy"));
    }

    [Fact]
    public void LayerSectionMirrorsTheDocumentLayersAndTheModuleInitialiserRanAtLoad()
    {
        // A fresh document with one triangle mesh on a new "Towers" layer.
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(1, 0, 0); mesh.Vertices.Add(0, 1, 0);
        mesh.Faces.AddFace(0, 1, 2);
        doc.Objects.AddMesh(mesh, new Rhino.DocObjects.ObjectAttributes { LayerIndex = doc.Layers.Add(new Rhino.DocObjects.Layer { Name = "Towers" }) });
        var g = new GraphDefinition("layers");
        g.AddNode("shadow.form.layer-section", "Layers", 0, 0, nodeId: "layers");
        var rt = Plugin.Solve(g);

        // Layer entries are read by reflection through their Name property.
        var layers = ((System.Collections.IEnumerable)rt.GetOutput("layers", "Layers")!).Cast<object>().ToList();
        Assert.Contains(layers, l => (string)l.GetType().GetProperty("Name")!.GetValue(l)! == "Towers");
        Assert.Contains("Towers", (string)rt.GetOutput("layers", "Records")!);
        Assert.IsType<FormFragment>(rt.GetOutput("layers", "fragment"));

        // SsModuleInit, run when the registry loaded the assembly: the preset validator and the live-apply gate.
        Assert.NotNull(PresetValidationHub.Validator);
        // Both are set with no node of theirs run in this test.
        Assert.True(BimLiveGate.IsInstalled);
    }
}
