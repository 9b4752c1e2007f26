using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

/// <summary>
///     Whether a jurisdiction's base study triggers any of its conditional studies — the
///     notice a designer needs before the solve is wasted on a study that adds nothing.
///
///     <para>The banner offers the check itself, the measurement the check needs when it
///     is not switched on, the switch to a supplementary study once one is triggered, a
///     measurement of the jurisdiction's stated sunlight-hour criteria, and a way to
///     dismiss the notice.</para>
///
///     <para>Silent is a real state, not a fallback. A jurisdiction with nothing for this
///     check to judge has nothing to announce, and the node draws nothing.</para>
/// </summary>
[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Form",
    Description
        = "Banner when the solve triggers a jurisdiction's conditional study (e.g. Toronto's solstice supplement).")]
public sealed class SsComplianceNoticeNode : IFormActionHandler, INode
{
    // The layer-edit node's library id, written through when the check's target is
    // switched on.
    internal const string LayersNodeId = "layer-section";

    // The dates-edit node's library id.
    internal const string DatesNodeId = "study-dates";

    // --- The measurement -------------------------------------------------------

    internal const string AnalysisAction = "compliance-analyse";

    /// <summary>
    ///     The casters the compliance check would measure against: the proposal's subject
    ///     site, which is the one definition of "the building" this build has. A layer with
    ///     geometric analysis already on is already being measured and so is not returned;
    ///     a layer that casts nothing is not a building to measure.
    /// </summary>
    internal static IReadOnlyList<SsMassLayer> AnalysisTarget(IReadOnlyList<SsMassLayer>? layers)
    {
        // Null layers give an empty target. The category match is ordinal, so the case must agree
        // exactly with "proposal_subject_site".
        return layers is null
            ? Array.Empty<SsMassLayer>()
            : layers.Where(l => string.Equals(l.Category, "proposal_subject_site",
                    StringComparison.Ordinal) && l.IsCaster && !l.AnalyzeGeometric)
                .ToList();
    }

    /// <summary>
    ///     The one action the notice offers when a trigger is live but the check has no
    ///     measurement to answer with: switch on what <see cref="AnalysisTarget" /> names.
    ///     Empty when there is no target: there is nothing to switch on, and switching on
    ///     every caster to fix that would be a worse surprise than the question.
    /// </summary>
    private static IReadOnlyList<FragmentAction> AnalysisActions(IReadOnlyList<SsMassLayer> layers)
    {
        var target = AnalysisTarget(layers);
        if (target.Count == 0)
        {
            return Array.Empty<FragmentAction>();
        }

        // One target shows its short name, e.g. "Site::Tower" as “Tower”. More than one shows a
        // count, e.g. "3 layers".
        var label = target.Count == 1 ? $"“{Short(target[0].Name)}”" : $"{target.Count} layers";
        return
        [
            new FragmentAction(AnalysisAction, $"Measure {label}",
                "Switch on “Calculate areas” for the proposal, which is what the "
                + "compliance check measures. This makes the solve do more work.",
                "primary")
        ];
    }

    private static string Short(string name)
    {
        // Keeps the text after the last "::". "A::B::C" gives "C", and a name without "::" comes
        // back whole.
        return !name.Contains("::") ? name : name[(name.LastIndexOf("::", StringComparison.Ordinal) + 2)..];
    }

    /// <summary>
    ///     Writes the measurement on, through the same channel the layer section's own
    ///     checkbox uses (a value seed stamping the table's cell), so the node, the form
    ///     and the next solve all read one state. Rebaking is the graph's job once the
    ///     seed lands, exactly as for a manual flip — nothing here bakes or solves.
    /// </summary>
    private FormActionResult ExecuteAnalysisAction(IReadOnlyList<SsMassLayer>? layers, string? recordsJson)
    {
        // The target comes from the layers stored at the last execution, so it names the same
        // layers as the button that was offered.
        var target = AnalysisTarget(layers);
        if (target.Count == 0)
        {
            return FormActionResult.Fail("No layer is categorised as the proposal's subject site.");
        }

        if (string.IsNullOrWhiteSpace(recordsJson))
        {
            return FormActionResult.Fail("The layer table is not available to edit.");
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(recordsJson);
        }
        catch
        {
            return FormActionResult.Fail("The layer table could not be read.");
        }

        if (root is not JsonArray array)
        {
            return FormActionResult.Fail("The layer table could not be read.");
        }

        // Rows are matched by name, ordinally. Every row that shares a target's name is switched
        // on, so touched can exceed the target count.
        var named = new HashSet<string>(target.Select(l => l.Name), StringComparer.Ordinal);
        var touched = 0;
        foreach (var node in array)
        {
            if (node is not JsonObject o)
            {
                continue;
            }

            var name = o["name"]?.GetValue<string>();
            if (name is null || !named.Contains(name))
            {
                continue;
            }

            // Caster on as well as analysis on — see AnalysisTarget for why a measurement
            // with no building behind it is not offered in the first place.
            o["analyzeGeometric"] = true;
            o["caster"] = true;
            touched++;
        }

        // A table that no longer names any target layer is refused rather than written back
        // unchanged.
        if (touched == 0)
        {
            return FormActionResult.Fail("The layer table no longer holds that layer.");
        }

        // The whole table is written back, so rows other than the targets go out with the values
        // they were read with.
        return new FormActionResult
        {
            Success = true,
            Feedback = touched == 1
                ? $"Analysing “{Short(target[0].Name)}”."
                : $"Analysing {touched} layers.",
            Writes =
            [
                new FormValueSeed(LayersNodeId, array.ToJsonString(null))
            ]
        };
    }

    /// <summary>
    ///     What the check was asked: the jurisdiction, how many times the walk holds and
    ///     where it starts, and which layers the machine-checkable triggers read. The
    ///     model's geometry is not part of the question.
    /// </summary>
    internal static string QuestionStamp(string? presetId, IReadOnlyList<DateTime> timestamps,
        IReadOnlyList<SsMassLayer> layers, SsJurisdictionPreset? preset)
    {
        // What the trigger reads, and only once the trigger has been named. Same-name
        // layers count together, as everywhere else a layer is identified by name.
        var receptors = preset is null || layers is null
            ? ""
            : string.Join("|", SsConditionalStudyEvaluator.TriggersOf(preset)
                .Where(SsConditionalStudyEvaluator.IsMachineCheckable)
                .SelectMany(t => SsConditionalStudyEvaluator.LayersMatchingReceptors(layers, t.Condition))
                .Select(l => l.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal));
        // Zero ticks when nothing is walked.
        return $"{presetId}|{timestamps.Count}:{(timestamps.Count > 0 ? timestamps[0].Ticks : 0)}|{receptors}";
    }

    /// <summary>
    ///     The question plus the baked building mesh it was answered against, reduced to
    ///     one comparable string.
    /// </summary>
    internal static string Stamp(string? presetId, IReadOnlyList<DateTime> timestamps,
        IReadOnlyList<SsMassLayer> layers, SsJurisdictionPreset? preset, object? baked)
    {
        // Format example: preset "p", 24 timestamps starting at ticks T, receptor layers A and B,
        // and a mesh with identity hash H and 500 faces give "p|24:T|A|B|H:500".
        return QuestionStamp(presetId, timestamps, layers, preset) + "|" + GeometryId(baked as SsBakedStack);
    }

    /// <summary>
    ///     The caster mesh's identity for the stamp. A re-bake builds a new mesh, so its
    ///     reference changes; face count is added because it also names what a cached
    ///     verdict was against, which is the part a human can see.
    /// </summary>
    private static string GeometryId(SsBakedStack? baked)
    {
        var mesh = baked?.BuildingMesh;
        // RuntimeHelpers.GetHashCode is the reference's identity hash, not a content hash, so an
        // identical mesh that is rebuilt still changes the stamp. With no baked mesh this part is
        // "0".
        return mesh is null ? "0" : RuntimeHelpers.GetHashCode(mesh) + ":" + mesh.Faces.Count;
    }

    /// <summary>
    ///     Refuses rather than guessing: it only runs when the button was shown, which needs
    ///     a preset, walkable timestamps and a baked model — and the shell answered with the
    ///     node's state at that moment. Anything missing now is the graph having moved since,
    ///     and the reply says so instead of running a check against different inputs from
    ///     the ones the designer sees.
    /// </summary>
    public FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc? doc)
    {
        // The four named actions are dispatched before the check's own preconditions, which apply
        // only to "compliance-check".
        if (actionId == AnalysisAction)
        {
            return ExecuteAnalysisAction(_pendingLayers, _pendingRecords);
        }

        if (actionId == SupplementAction)
        {
            return ExecuteSupplementAction();
        }

        if (actionId == SunHoursAction)
        {
            return ExecuteSunHoursAction(doc);
        }

        if (actionId == DismissAction)
        {
            return ExecuteDismissAction();
        }

        if (actionId != "compliance-check")
        {
            return FormActionResult.Fail($"Unknown action '{actionId}'.");
        }

        // Both guards read the inputs stored by the last Execute, not fresh ones.
        if (_pendingPreset is null || _pendingTimestamps.Count == 0)
        {
            return Refuse("Nothing to check — this jurisdiction mandates no baseline study.");
        }

        if (_pendingBaked is null)
        {
            return Refuse("Nothing to check yet — the model has not been baked.");
        }

        try
        {
            var verdicts = SsComplianceSweep.Run(_pendingPreset, _pendingLocation, _pendingBaked,
                _pendingLayers, _pendingTimestamps, _pendingActiveTime);
            if (verdicts.Count == 0)
            {
                // No verdict is the sweep declining to judge at all, and caching that
                // against the stamp would defeat the button: a cached decline could never
                // be asked again.
                _verdicts = [];
                _verdictStamp = "";
                return Refuse("Nothing could be checked — no conditional study has its receptor layers designated yet. Nothing has been concluded.");
            }

            _verdicts = verdicts;
            // Cached under the stamp of the inputs the sweep ran on. Describe reads a later
            // mismatch as Stale.
            _verdictStamp = _pendingStamp;
            // Every verdict walked the same grid, so the first one speaks for the sweep.
            _sweptCount = verdicts[0].TimestampsChecked;
            if (_sweptCount == 0)
            {
                // A cached zero would leave the button forever on for a check that never ran.
                _verdicts = [];
                _verdictStamp = "";
                return Refuse("No timestamp was examined. Nothing has been concluded.");
            }

            // A cancelled sweep is an incomplete one, and a verdict of NOT-TRIGGERED over
            // the timestamps that were reached is the unsound direction: it says "no"
            // about the rest of the grid. Cached under a stamp it would stand until the
            // model changed, which is to say almost always.
            if (verdicts.Any(v => v.Cancelled))
            {
                // Only the stamp is cleared here. Describe treats an empty stamp as not yet
                // checked, and the Required output needs a non-empty stamp.
                _verdictStamp = "";
                _notice = $"Stopped after {_sweptCount} of {_pendingTimestamps.Count} times. " +
                         "Nothing has been concluded.";
                return FormActionResult.Ok(null, _notice, resolve: true);
            }

            var fired = verdicts.Where(v => v.Required).ToList();
            // For example, "Checked 24 times across 2 studies. None is triggered." or "Checked 24
            // times. 'x' applies."
            _notice = fired.Count == 0
                ? $"Checked {_sweptCount} times across {verdicts.Count} " +
                  $"{(verdicts.Count == 1 ? "study" : "studies")}. None is triggered."
                : $"Checked {_sweptCount} times. " + string.Join(" ", fired.Select(v => $"'{v.StudyId}' applies."));
            return FormActionResult.Ok(null, _notice, resolve: true);
        }
        catch (OperationCanceledException)
        {
            // Handled apart from other failures so that a cancel is reported as one. The cache is
            // cleared because a cancelled run concluded nothing.
            _verdicts = [];
            _verdictStamp = "";
            return Refuse("Check cancelled. Nothing has been concluded.");
        }
        catch (Exception ex)
        {
            // A parse against a receptor or caster the preset forgot to ship is a data
            // defect, not a bug in this node, and the verdict is re-derivable — so it is
            // the preset that gets fixed, not the sun.
            _verdicts = [];
            _verdictStamp = "";
            return Refuse("Could not run the check: " + ex.Message);
        }
    }

    private FormActionResult Refuse(string message)
    {
        // The notice text is replaced even on a refusal, so it always holds the last action's
        // outcome.
        _notice = message;
        // Resolve so the notice re-reads the same state and stands, unchanged, about why
        // nothing was done — rather than vanishing behind the busy cover.
        return new FormActionResult { Success = false, Error = message, Resolve = true };
    }

    // --- Sun hours -----------------------------------------------------------

    internal const string SunHoursAction = "compliance-sun-hours";

    // The caster face count from which the check button warns about the wait.
    private const int HeavyFaceCount = 400_000;

    /// <summary>
    /// Sums faces over every caster mesh. No baked stack, or a null mesh, counts as zero.
    /// </summary>
    private int CasterFaces()
    {
        var total = 0;
        foreach (var (_, mesh) in _pendingBaked?.CasterMeshes ?? [])
        {
            total += mesh?.Faces.Count ?? 0;
        }

        return total;
    }

    /// <summary>
    ///     Whether this notice offers a sun-hours action at all, and how that reads when
    ///     nothing can be measured. Separated from the walk so that "this jurisdiction
    ///     states sunlight hours" and "this project can answer them" are not conflated —
    ///     the ordinance with no receptors is this preset's normal state, and a button
    ///     that reads as failing there would be wrong rather than unavailable.
    /// </summary>
    private IReadOnlyList<FragmentAction> SunHoursActions(SsJurisdictionPreset preset,
        IReadOnlyList<SsMassLayer> layers)
    {
        var measurable = MeasurableCount(preset, layers);
        if (measurable == 0)
        {
            return [];
        }

        return
        [
            new FragmentAction(SunHoursAction,
                measurable == 1 ? "Measure sun hours" : $"Measure {measurable} sun-hour rules",
                "Walk the whole schedule and measure sunlight on each designated receptor, " +
                "point by point. Slower than the trigger check — it cannot stop early — " +
                "and the viewport will move.",
                "secondary")
        ];
    }

    /// <summary>
    ///     How many of the preset's stated criteria have a receptor layer designated on
    ///     this proposal — the ones <see cref="SsSunHoursSweep" /> can actually measure.
    /// </summary>
    private static int MeasurableCount(SsJurisdictionPreset preset, IReadOnlyList<SsMassLayer> layers)
    {
        return SsSunCriteria.Walkable(preset)
            .Count(c => SsSunCriteria.ReceptorLayerIndices(layers, c.Receptor).Count > 0);
    }

    /// <summary>
    ///     The line the banner adds about the jurisdiction's stated sunlight criteria: the
    ///     held result when it still answers for this model, otherwise how many of them
    ///     could be measured and why they have not been.
    /// </summary>
    private string SunHoursLine(SsJurisdictionPreset preset, IReadOnlyList<SsMassLayer> layers)
    {
        var stated = SsSunCriteria.Read(preset);
        if (stated.Count == 0)
        {
            return "";
        }

        // A held result is shown only while its stamp matches the current preset, receptor layers
        // and mesh. Otherwise the counts below are given instead.
        if (_sunStamp.Length > 0 && _sunVerdicts.Count > 0 &&
            _sunStamp == SunHoursStamp(preset, layers, _pendingBaked))
        {
            var measured = _sunVerdicts
                .Where(v => v.State is SsCriterionState.Measured or SsCriterionState.Partial)
                .ToList();
            if (measured.Count == 0)
            {
                return "";
            }

            // Two leading spaces set this line off from the message it is appended to.
            return "  " + string.Join("  ", measured.Select(v => SsSunCriteria.Describe(in v)));
        }

        var walkable = SsSunCriteria.Walkable(preset);
        if (walkable.Count == 0)
        {
            return "";
        }

        var measurable = MeasurableCount(preset, layers);
        // Example: 2 measurable criteria out of 5 stated read "2 of its 5 stated criteria can be
        // measured on this model; they have not been."
        if (measurable != 0)
        {
            return $"  {measurable} of its {stated.Count} stated criteria can be measured on this model; " +
                   "they have not been.";
        }

        // Reached only when criteria are walkable but no receptor is designated, e.g. "1 of its 3
        // stated criteria is a sunlight-duration rule; …".
        return $"  {walkable.Count} of its {stated.Count} stated criteria " +
               (walkable.Count == 1 ? "is a sunlight-duration rule" : "are sunlight-duration rules") +
               "; no layer is designated as their receptor, so none was measured.";
    }

    /// <summary>
    ///     What the held sun-hours result is judged against: the jurisdiction, which
    ///     layers its criteria touch, what their geometry is, and the grid's nominal
    ///     spacing — everything the samples were built from. A changed schedule or time
    ///     of day does not move this; the walk is what that comparison is about.
    /// </summary>
    internal static string SunHoursStamp(SsJurisdictionPreset? preset, IReadOnlyList<SsMassLayer> layers,
        SsBakedStack? baked)
    {
        // Empty for no preset. SunHoursLine never treats that as a match, because it requires a
        // non-empty held stamp.
        if (preset is null)
        {
            return "";
        }

        // In preset order, which is the order the presentation shows — the comparison is
        // against what this node produced, not against what picks up the recompute.
        var criteria = SsSunCriteria.Walkable(preset)
            .Select(c =>
            {
                // Names are sorted so the stamp does not move when layers are reordered.
                var names = SsSunCriteria.ReceptorLayerIndices(layers, c.Receptor)
                    .Select(i => layers[i].Name)
                    .OrderBy(n => n, StringComparer.Ordinal);
                return c.Id + ":" + string.Join("+", names);
            });
        // The 30 must stay equal to the value passed to SsSunHoursSweep.Run. Otherwise the stamp
        // would describe a different grid from the one that was walked.
        return $"{preset.Id}|{string.Join(",", criteria)}|{GeometryId(baked)}" +
               $"|{30d}|{1d}";
    }

    private IReadOnlyList<SsSunCriterionVerdict> _sunVerdicts = [];
    private string _sunStamp = "";
    private string _pendingDates = "";

    private FormActionResult ExecuteSunHoursAction(RhinoDoc? doc)
    {
        if (_pendingPreset is null)
        {
            return Refuse("Nothing to measure — no jurisdiction is in use.");
        }

        if (_pendingBaked is null)
        {
            return Refuse("Nothing to measure yet — the model has not been baked.");
        }

        // Distances are metres inside and converted at the edge. The model's unit
        // reaches this node through no input, and a grid in the wrong units is a
        // silently wrong verdict — so the conversion happens here with nothing assumed
        // about which unit the designer modelled in.
        var metresPerModelUnit = doc is null
            ? 1d
            : RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        // Inverts the scale: a millimetre model gives 0.001 metres per unit, and so 1000 units per
        // metre. A non-positive scale falls back to 1, as does a missing document.
        var modelUnitsPerMetre = metresPerModelUnit > 0 ? 1d / metresPerModelUnit : 1d;

        // The schedule's first year, as the rest of this package reads it.
        var year = SsScheduleFormValue.FirstYear(_pendingDates) ?? DateTime.Today.Year;
        try
        {
            // Runs against the inputs stored by the last Execute, with the year taken from the
            // stored Dates value.
            var result = SsSunHoursSweep.Run(_pendingPreset, _pendingLocation, _pendingBaked,
                _pendingLayers, year, modelUnitsPerMetre, 30d, _pendingActiveTime);
            var measured = result.Verdicts
                .Where(v => v.State is SsCriterionState.Measured or SsCriterionState.Partial)
                .ToList();
            if (measured.Count == 0)
            {
                // Without a cache there is nothing to go stale — this node does not solve —
                // and the freshness comparison must always fail rather than always pass.
                _sunVerdicts = [];
                _sunStamp = "";
                return Refuse("Nothing could be measured — no criterion has its receptor " +
                              "layers designated and sampled. Nothing has been concluded.");
            }

            // A cancelled walk leaves only some points marked, so its per-point results
            // describe different faces than its summaries — caching that would let the
            // result's own scoreboard agree with itself and disagree with the grid.
            if (result.Cancelled || result.TimestampsSolved < result.TimestampsPlanned)
            {
                _sunVerdicts = [];
                _sunStamp = "";
                _notice = $"Stopped after {result.TimestampsSolved} of {result.TimestampsPlanned} times. " +
                          "Nothing has been concluded.";
                return FormActionResult.Ok(null, _notice, resolve: true);
            }

            _sunVerdicts = result.Verdicts;
            // The stamp is built from the same stored inputs the walk used, so the held result
            // matches until one of them moves.
            _sunStamp = SunHoursStamp(_pendingPreset, _pendingLayers, _pendingBaked);
            _notice = $"Measured {measured.Count} {(measured.Count == 1 ? "rule" : "rules")} over " +
                      $"{result.TimestampsSolved} times at {result.SampleCount:N0} points.  " +
                      string.Join("  ", measured.Select(v => SsSunCriteria.Describe(in v)));
            return FormActionResult.Ok(null, _notice, resolve: true);
        }
        catch (OperationCanceledException)
        {
            _sunVerdicts = [];
            _sunStamp = "";
            return Refuse("Measurement cancelled. Nothing has been concluded.");
        }
        catch (Exception ex)
        {
            // A parse against a receptor or caster the preset forgot to ship is a data
            // defect, not a bug in this node, and the verdict is re-derivable — so it is
            // the preset that gets fixed, not the sun.
            _sunVerdicts = [];
            _sunStamp = "";
            return Refuse("Could not measure: " + ex.Message);
        }
    }

    // --- The supplement --------------------------------------------------------

    internal const string SupplementAction = "compliance-open-supplement";

    /// <summary>
    ///     The jurisdiction the designer could switch to, when a study this preset triggers
    ///     names one. Null when there is no preset, when the trigger names nothing or only
    ///     the jurisdiction in use, or when this build does not know its name.
    /// </summary>
    internal static SsJurisdictionIndexEntry? PendingSupplement(SsJurisdictionPreset? preset,
        IEnumerable<SsComplianceSweep.Verdict> fired, string? currentJurisdictionId,
        SsJurisdictionIndexResult index)
    {
        if (preset is null)
        {
            return null;
        }

        var triggers = SsConditionalStudyEvaluator.TriggersOf(preset);
        foreach (var verdict in fired)
        {
            var trigger = triggers.FirstOrDefault(t => t.Id == verdict.StudyId);
            var supplement = trigger.SupplementPreset;
            // A supplement equal to the jurisdiction in use is skipped, so the switch never points
            // at the current study. The first fired verdict whose supplement the index knows wins.
            if (supplement is null || supplement == currentJurisdictionId)
            {
                continue;
            }

            var entry = index.AllEntries.FirstOrDefault(e => e.Id == supplement);
            if (entry is not null)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    ///     Switching is what "this study become a supplement" means in one build:
    ///     the prior study's runs are not touched, and switching back gives it too, so
    ///     neither this node nor the solve has to keep a study that is over.
    /// </summary>
    private IReadOnlyList<FragmentAction> SupplementActions(IReadOnlyList<SsComplianceSweep.Verdict> fired)
    {
        // The index is loaded afresh on every call, which means on each execution in the Checked
        // and Stale states.
        var target = PendingSupplement(_pendingPreset, fired, _pendingJurisdictionId,
            LoadIndexForSupplement());
        return target is null
            ? []
            :
            [
                new FragmentAction(SupplementAction, "Set up the supplement",
                    $"Switch this study to “{target.Name}”, which runs every date the requirement asks for — the ones " +
                    "you have now and the ones it adds — under its own window. The frames you have already captured " +
                    "are not touched, and you can switch back.",
                    "primary")
            ];
    }

    private FormActionResult ExecuteSupplementAction()
    {
        // Reads the cached verdicts as they stand. The button is offered only in the Checked and
        // Stale states, where verdicts exist.
        var fired = _verdicts.Where(v => v.Required).ToList();
        if (fired.Count == 0)
        {
            return FormActionResult.Fail("No supplementary study is triggered.");
        }

        var target = PendingSupplement(_pendingPreset, fired, _pendingJurisdictionId, LoadIndexForSupplement());
        if (target is null)
        {
            return FormActionResult.Fail("This study is already set up for the supplement, or the jurisdiction " +
                                         "does not name one that this build can switch to.");
        }

        // Seeds the target id into "form-jurisdiction". This action changes nothing else.
        return new FormActionResult
        {
            Success = true,
            Feedback = $"Now set up for {target.Name}. The base study's frames are unchanged; switch back to " +
                       "deliver both.",
            Writes = [new FormValueSeed("form-jurisdiction", target.Id)]
        };
    }

    /// <summary>
    ///     The presets a supplement can only be named by, read here rather than handed in:
    ///     the notice node receives no index, and a switch button that could not find its
    ///     own target would be a promise the node could never keep.
    /// </summary>
    private static SsJurisdictionIndexResult LoadIndexForSupplement()
    {
        var builtIn = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        var userRoot = SsUserPresetStore.DefaultUserPresetsRoot();
        return SsUserPresetStore.LoadCombinedIndex(builtIn, userRoot);
    }

    /// <summary>
    ///     The per-study sentences for what was found, which name the study rather than
    ///     lumping them — a designer brings the study, not the step. Each sentence also
    ///     says whether the study can be set up on its own.
    /// </summary>
    private string Triggered(SsJurisdictionPreset preset, IReadOnlyList<SsComplianceSweep.Verdict> fired)
    {
        var parts = new List<string>();
        var triggers = SsConditionalStudyEvaluator.TriggersOf(preset);
        foreach (var v in fired)
        {
            var trigger = triggers.FirstOrDefault(t => t.Id == v.StudyId);
            var name = string.IsNullOrEmpty(trigger.Label) ? v.StudyId : trigger.Label;
            // At most two times: the reason a verdict fires at one timestamp says nothing
            // a second one does not, and the sentence has to fit a banner line.
            var times = string.Join(", ",
                v.TriggeringTimes.Take(2).Select(t => t.ToString("d MMM HH:mm")));
            var supplement = trigger.SupplementPreset is null
                ? $" This build cannot set it up as its own study — that preset still nests it."
                : $" It is a separate study, with its own dates and window.";
            // Reads e.g. “New shadow on a designated receptor at 21 Jun 09:00, 21 Jun 12:00. …”.
            // The month name follows the current culture.
            parts.Add($"New shadow on a designated receptor at {times}. {preset.Name} requires " +
                      $"“{name}”.{supplement}");
        }

        // Sentences are joined by two spaces, as elsewhere in the banner.
        return string.Join("  ", parts);
    }

    public IReadOnlyList<FragmentAction> GetActions()
    {
        // The label carries the walk's length, e.g. "Check 24 times", and reads plain "Check" for
        // an empty walk.
        var count = _pendingTimestamps.Count;
        var faces = CasterFaces();
        // The warning starts at exactly 400,000 caster faces, summed across all casters.
        var cost = faces >= HeavyFaceCount
            ? $" This model is heavy ({faces:N0} caster faces), so expect a wait."
            : "";
        // The count and the model's weight let a human weigh the wait before pressing.
        return
        [
            new FragmentAction("compliance-check",
                count > 0 ? $"Check {count} times" : "Check",
                "Walk the jurisdiction's base study and report whether its conditional studies are triggered. " +
                "Applies the sun at each timestamp, so it takes a moment and the viewport will move." + cost,
                "primary")
        ];
    }

    public string NodeTypeId => "shadow.form.compliance-notice";
    public string DisplayName => "Compliance Notice";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new("Jurisdiction", "Text"), new("InUse", "Boolean"), new("ContradictsRegime", "Boolean"),
        new("Areas", "SsShadowAreas", IsOptional: true), new("BakedStack", "SsBakedStack"), new("Location", "SsLocation"),
        new("Dates", "Text"), new("ActiveTime", "String"), new("Layers", "SsMassLayer", true),
        new("LayerRecords", "Text"), new("Visible", "Boolean"), new("Style", "Style")
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("Required", "Boolean", false, false), new("Message", "Text", false, false),
        new("fragment", "FormFragment", false, false)
    ];

    // --- The designer's standing answer ----------------------------------------------------

    private string _dismissedQuestion = "";
    private string _pendingQuestion = "";

    internal const string DismissAction = "compliance-dismiss";

    /// <summary>
    /// An empty dismissal never matches, so the notice shows until it is dismissed, and it returns
    /// once the question stamp moves. A rebake alone does not bring it back, because the question
    /// leaves geometry out.
    /// </summary>
    private bool Dismissed => _dismissedQuestion.Length > 0 && _dismissedQuestion == _pendingQuestion;

    private static IReadOnlyList<FragmentAction> DismissActions()
    {
        return
        [
            new FragmentAction(DismissAction, "Dismiss",
                "Put this notice away. It comes back if the jurisdiction, the schedule or the layers it checks " +
                "against change — and nothing about the requirement itself changes by dismissing it.", "ghost")
        ];
    }

    /// <summary>
    ///     Remember the answer. Nothing is changed about the study: the designer has decided
    ///     what to do about it, and the notice stands down until that decision's inputs move.
    /// </summary>
    private FormActionResult ExecuteDismissAction()
    {
        // Nothing else is reset: cached verdicts and the jurisdiction stay as they were.
        _dismissedQuestion = _pendingQuestion;
        return FormActionResult.Ok(null, null, resolve: true);
    }

    /// <summary>
    ///     The times the base study walks, as the sweep computes them for the preset,
    ///     location and year in use.
    /// </summary>
    private IReadOnlyList<DateTime> _pendingTimestamps = [];
    private string _pendingStamp = "";

    private SsJurisdictionPreset? _pendingPreset;
    private SsLocation? _pendingLocation;
    private SsBakedStack? _pendingBaked;
    private DateTime? _pendingActiveTime;

    /// <summary>The last action's own words. Empty until an action has run.</summary>
    private string _notice = "";

    /// <summary>The verdicts the button last produced.</summary>
    private IReadOnlyList<SsComplianceSweep.Verdict> _verdicts = [];

    /// <summary>How many timestamps the last sweep examined.</summary>
    private int _sweptCount;

    /// <summary>
    ///     The stamp the cached verdicts answer for. Compared rather than cleared: the shell
    ///     queries the node after every value change and recompute, and a cleared cache
    ///     would read as "never run".
    /// </summary>
    private string _verdictStamp = "";

    /// <summary>
    ///     The layer table as JSON, which the analysis action edits and writes back.
    /// </summary>
    private string _pendingRecords = "";

    private IReadOnlyList<SsMassLayer> _pendingLayers = [];

    private static List<SsMassLayer> ReadLayers(NodeExecutionContext ctx)
    {
        // A List<SsMassLayer> is passed through as the same instance. A single layer is wrapped, a
        // mixed sequence keeps only its layers, and anything else gives an empty list.
        return (ctx.Get<object?>("Layers", null) as object) switch
        {
            List<SsMassLayer> list => list,
            SsMassLayer one => [one],
            IEnumerable<object> many => many.OfType<SsMassLayer>().ToList(),
            _ => []
        };
    }

    private SsJurisdictionPreset? _preset;
    private string? _presetId;
    private string _pendingJurisdictionId = "";

    private SsJurisdictionPreset? ResolvePreset(string? id)
    {
        // Cached per id with ordinal equality. Repeating an id returns the last result, including
        // a null from a failed load, until the id changes.
        if (_presetId == id)
        {
            return _preset;
        }

        _presetId = id;
        _preset = null;
        if (string.IsNullOrWhiteSpace(id))
        {
            return _preset;
        }

        // Only the built-in presets root is searched. With no root the preset stays null and
        // Describe goes Silent.
        var builtIn = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        if (builtIn is not null)
        {
            _preset = SsJurisdictionPresetLoader.TryLoadPreset(builtIn, id).Preset;
        }

        return _preset;
    }

    /// <summary>
    ///     Which state the check's result is in, and what to say about it.
    /// </summary>
    private (State, string Message, string Intent) Describe(SsJurisdictionPreset? preset,
        IReadOnlyList<SsMassLayer> layers, SsShadowAreas? areas, bool contradicts,
        IReadOnlyList<DateTime> stamps)
    {
        // The checks run in order, and each later one assumes the earlier ones passed:
        // contradiction before triggers, receptors before analysis, analysis before the walk, and
        // the walk before any cached verdict.
        if (preset is null)
        {
            // No jurisdiction names itself, so there is no ordinance to be out of step
            // with; the generic review path owns this run.
            return (State.Silent, "", "info");
        }

        if (contradicts)
        {
            // Judge against nothing rather than against a regime we know we're wrong
            // about.
            return (State.NotReady, "This study's daylight-saving rule contradicts " +
                                    $"{preset.Name}. Its compliance checks do not apply until the two agree.", "warn");
        }

        var triggers = SsConditionalStudyEvaluator.TriggersOf(preset)
            .Where(SsConditionalStudyEvaluator.IsMachineCheckable)
            .ToList();

        if (triggers.Count == 0)
        {
            // Not a hole in the preset: sunlight criteria are not shadow. When the
            // jurisdiction states some, say that plainly — this is its normal state, and
            // a trigger check would have nothing to find here.
            if (SsSunCriteria.Walkable(preset).Count != 0)
            {
                return (State.CriteriaOnly, $"{preset.Name} requires no extra study on condition. Its sunlight " +
                                            "requirements are stated as criteria.", "info");
            }

            return (State.Silent, "", "info");
        }

        // NotReady only when no trigger has a designated receptor; one designated receptor is
        // enough to go on.
        if (triggers.All(t => !SsConditionalStudyEvaluator.ReceptorsAreDesignated(layers, t.Condition)))
        {
            // The "the designer must decide" case: a receptor the preset can name but no
            // layer designates yet.
            return (State.NotReady, $"{preset.Name} requires an extra study where this proposal casts new " +
                                    "shadow on a park or open space. No layer is categorised as one yet — " +
                                    "set a layer's category in the Object editor and this can be checked.",
                "info");
        }

        // The trigger is machine-checkable and a receptor is designated, but no caster
        // has a measured footprint to difference the shadow against, so this must not
        // fall through to Triggered.
        if (!SsConditionalStudyEvaluator.AnyAnalyzedCaster(areas, layers))
        {
            // The message names the measurement the designer could switch on themselves;
            // on a heavy model it says why it is not switched on for them.
            var cost = SsSolveCost.Known && SsSolveCost.IsHeavy
                ? $" This model is heavy ({SsSolveCost.CasterFaces:N0} caster faces), so it " +
                  $"is not switched on for you."
                : "";
            return (State.NeedsAnalysis,
                $"{preset.Name}'s extra study applies where this proposal casts new shadow on " +
                $"a park. Answering that means measuring the proposal's shadow across {stamps.Count} " +
                $"times, which is not switched on yet.{cost}", "info");
        }

        if (stamps.Count == 0)
        {
            // Reachable: a preset that walks nothing has no base study to judge against.
            return (State.NotReady, $"{preset.Name} mandates no baseline study, so there is nothing to judge its " +
                                    "conditional studies against. Its requirements apply on condition or on " +
                                    "request rather than to every submission.", "info");
        }

        // An empty stamp means the last run concluded nothing, whether it was cancelled or
        // refused, so it reads as unchecked.
        if (_verdicts.Count == 0 || _verdictStamp.Length == 0)
        {
            return (State.Ready, $"{preset.Name}'s extra study applies where this proposal casts new shadow on " +
                                 $"a park. Not checked yet — {stamps.Count} times to walk.", "info");
        }

        var verdicts = _verdicts.Where(v => v.Required).ToList();
        // Counts calendar dates, e.g. 24 timestamps spread over 3 days give "3 dates".
        var dates = stamps.Select(t => t.Date).Distinct().Count();
        var text = verdicts.Count == 0
            ? $"No extra study is triggered. Checked {_sweptCount} times across {dates} dates."
            : Triggered(preset, verdicts);
        var intent = verdicts.Count == 0 ? "info" : "warn";

        if (_verdictStamp != _pendingStamp)
        {
            return (State.Stale,
                text + "  This was checked before the model changed — check again to be sure.",
                intent);
        }

        return (State.Checked, text, intent);
    }

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Defaults: visible, in use, not contradicting, and an empty jurisdiction.
        var visible = ctx.Get("Visible", true);
        var inUse = ctx.Get("InUse", true);
        var contradicts = ctx.Get("ContradictsRegime", false);
        var jurisdiction = ctx.Get("Jurisdiction", "") ?? "";

        // Out of use resolves no preset, which makes the state Silent and hides the banner.
        var preset = inUse ? ResolvePreset(jurisdiction) : null;
        var layers = ReadLayers(ctx);
        var areas = ctx.Get("Areas", (SsShadowAreas?)null);
        var baked = ctx.Get("BakedStack", (SsBakedStack?)null);
        var location = ctx.Get("Location", (SsLocation?)null);

        var dates = ctx.Get("Dates", "") ?? "";
        // The walk's year, read as the rest of this package reads it: the current year
        // when the field holds no useable date.
        var year = SsScheduleFormValue.FirstYear(dates) ?? DateTime.Today.Year;
        // The base study; with no preset there is nothing to judge and the walk is empty.
        var stamps = SsComplianceSweep.Timestamps(preset, location, year);

        // Stored for ExecuteAction before anything else reads it, so the host's Action
        // round-trip always judges against the inputs the banner it just answered for
        // was computed from.
        _pendingPreset = preset;
        _pendingLocation = location;
        _pendingBaked = baked;
        _pendingLayers = layers;
        _pendingRecords = ctx.Get("LayerRecords", "") ?? "";
        _pendingDates = ctx.Get("Dates", "") ?? "";
        _pendingJurisdictionId = jurisdiction;
        _pendingTimestamps = stamps;

        // Keyed on the resolved preset's id rather than the jurisdiction text, so an unresolved
        // jurisdiction stamps as empty.
        _pendingStamp = Stamp(preset?.Id ?? "", stamps, layers, preset, baked);
        _pendingQuestion = QuestionStamp(preset?.Id ?? "", stamps, layers, preset);
        // An ActiveTime that does not parse as a wall-clock time is passed on as null.
        _pendingActiveTime = SsSunClock.TryParseWallClock(ctx.Get("ActiveTime", "") ?? "",
            out var t) ? t : null;

        // Armed before anything can refuse or return early, so the observer sees the
        // question this compute is about.
        SsComplianceObserver.Arm(_pendingStamp, preset, layers, stamps);

        // Reading what the last solve said about this exact model, when it says anything.
        if (_verdictStamp != _pendingStamp && SsComplianceObserver.TryTake(_pendingStamp) is { Count: > 0 } folded)
        {
            // Adopted only when the cache does not already answer this stamp, and only a non-empty
            // result is taken. The swept count comes from the first verdict, as in ExecuteAction.
            _verdicts = folded;
            _verdictStamp = _pendingStamp;
            _sweptCount = folded[0].TimestampsChecked;
        }

        var (state, message, intent) = Describe(preset, layers, areas, contradicts, stamps);
        if (state != State.Silent)
        {
            // Every non-Silent state comes from a non-null preset, which the ! relies on.
            message += SunHoursLine(preset!, layers);
        }

        // Only the states that draw this notice carry the offer: the action must be
        // unreachable whenever the node declines to show anything.
        IReadOnlyList<FragmentAction> actions;
        IReadOnlyList<FragmentAction> supplementActions;
        IReadOnlyList<FragmentAction> sunActions;

        // Supplement offers come from the required cached verdicts, stale ones included.
        supplementActions = state is State.Checked or State.Stale
            ? SupplementActions(_verdicts.Where(v => v.Required).ToList()) : [];

        // Sun hours describe an ordinance and share no input with the trigger judgement,
        // so their button does not wait on the trigger preconditions above.
        sunActions = state is State.Ready or State.Checked or State.Stale or State.CriteriaOnly
            ? SunHoursActions(preset!, layers) : [];

        switch (state)
        {
            case State.CriteriaOnly:
                // The sun hours are the whole story here, and want the room over a note
                // about triggers the jurisdiction did not write.
                actions = sunActions;
                break;
            case State.Checked:
                // A current answer offers only what follows from it.
                actions = supplementActions.Concat(sunActions).ToArray();
                break;
            case State.Ready:
            case State.Stale:
                // Ready and Stale put the check button first, ahead of anything that follows from
                // an answer.
                actions = GetActions().Concat(supplementActions).Concat(sunActions).ToArray();
                break;
            // NeedsAnalysis with no subject-site caster falls through to default and offers only
            // Dismiss.
            case State.NeedsAnalysis when AnalysisTarget(layers).Count > 0:
                actions = AnalysisActions(layers);
                break;
            default:
                actions = [];
                break;
        }

        // A banner always offers a way past itself, because a notice with no exit teaches
        // designers to ignore the colour rather than answer the question.
        if (state != State.Silent && !Dismissed)
        {
            // Not added once dismissed; the banner itself is hidden then as well.
            actions = actions.Concat(DismissActions()).ToArray();
        }

        // Hidden when Visible is false, when the node is out of use, when Silent, or when
        // dismissed. The fragment is produced either way.
        var show = visible && inUse && state != State.Silent && !Dismissed;

        // True only when the cached answer's stamp matches the current inputs and a study is
        // required. Stale, cancelled or unchecked results give false.
        var required = _verdictStamp.Length > 0 && _verdictStamp == _pendingStamp &&
                       _verdicts.Any(v => v.Required);
        // The state name is lowercased for the client, e.g. "needsanalysis" or "criteriaonly".
        var fragment = new FormFragment(
            ctx.NodeId, "core.form.banner", "control", message,
            new Dictionary<string, object?> { ["intent"] = intent, ["message"] = message, ["state"] = state.ToString().ToLowerInvariant() },
            new Dictionary<string, object?> { ["enabled"] = true, ["visible"] = show },
            Children: [],
            AddCommand: null,
            Actions: actions);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Required"] = required, ["Message"] = message, ["fragment"] = fragment
        });
    }

    /// <summary>
    /// Member names reach the client as lowercase strings, so renaming a member changes what the
    /// client receives.
    /// </summary>
    internal enum State
    {
        Silent, // nothing wrong to report, or nothing to say
        NotReady, // something is missing and it is not the study's fault
        NeedsAnalysis, // the one the designer can resolve here, by the measurement
        Ready, // a trigger is judgeable — this is the button's state
        Checked, // the answer, with the model unchanged since it was reached
        Stale, // the answer, but the model has moved on
        CriteriaOnly // sun-hours criteria only; no extra study attaches to anything
    }
}
