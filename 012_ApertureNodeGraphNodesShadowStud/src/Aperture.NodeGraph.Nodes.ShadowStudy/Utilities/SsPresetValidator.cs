using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Diagnostics;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Checks a jurisdiction preset for over-claiming.
///
/// Everything this tool ships is checked against its sources by hand; a preset
/// someone else writes is not, and arrives asserting more than it has earned. So the check is the
/// one <see cref="SsJurisdictionPresetLoader"/> already applies — every threshold carries a quote,
/// every receptor is one the tool knows, the <c>status</c> vocabulary is the one it documents — and
/// then the shipping tests on top: nothing claims <c>verified</c> without the sources and checks to
/// back it, a user preset cannot claim it at all, and anything left unchecked is named rather than
/// passed.
///
/// <para>Reached two ways: the agents call it on a preset's JSON passed inline, before the file is
/// written anywhere; and the user-preset store runs the same report when it saves one
/// (<see cref="SsUserPresetStore"/>), so an imported preset reads the same way a human-authored one
/// does. Both paths go through <see cref="Validate"/>, so neither can say something
/// the other would not.</para>
///
/// <para>The report says what it could not check as plainly as what it could:
/// no presets tree on this machine means supplement ids are not resolved, and no bundled copy of
/// the jurisdiction schema means the schema checks are said to have been skipped — never silently
/// passed. Nothing here imports a rule; it is a report.</para>
/// </summary>
public static class SsPresetValidator
{
    /// <summary>The jurisdiction schema's path, relative to a presets root — the same root the store
    /// and the agents already agree on.</summary>
    public const string SchemaRelativePath = "schema/jurisdiction.schema.json";

    /// <summary>
    /// One title is shared by every schema outcome, including unparseable and unreadable files, so
    /// all of them report under the same "schema" id.
    /// </summary>
    private const string SchemaTitle = "Loads, and validates against jurisdiction.schema.json";

    // --- the ship bar ----------------------------------------------------------------------

    /// <summary>
    /// The checks a shipping decision rests on, said as checklist lines rather than as
    /// assertions. Those a machine can settle pass or fail here; the rest are marked for a person.
    /// </summary>
    private static IReadOnlyList<PresetCheck> ShipBar(JsonElement root, IReadOnlyList<PresetCheck> validity)
    {
        // The array order is the order the ship bar appears in the report.
        return new[]
        {
            BarSources(root),
            BarResolved(root),
            BarCheckable(root),
            BarSupplementsAreTheirOwnPresets(root),
            BarRunEndToEnd(validity),
        };
    }

    private static PresetCheck BarSources(JsonElement root)
    {
        // URLs are deduplicated ignoring case, so the same link cited twice in different letter
        // case counts once.
        var urls = Items(root, "sources").Select(s => Text(s, "url") ?? "")
            .Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A URL that does not parse as absolute counts toward the URL total but not the publisher
        // total. For example, three URLs on one host give "3 distinct url(s) across 1
        // publisher(s)".
        var hosts = urls.Select(Host).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var detail = $"{urls.Count} distinct url(s) across {hosts} publisher(s)";
        // Pass rests on the URL count alone; the publisher count appears only in the detail.
        return urls.Count >= 3
            ? new PresetCheck("bar-sources", "Three or more independent primary sources", "pass", detail)
            : new PresetCheck("bar-sources", "Three or more independent primary sources", "fail", detail);
    }

    private static PresetCheck BarResolved(JsonElement root)
    {
        // Only the number of warnings is read; their content is left to the person.
        var warnings = Items(root, "warnings").Count;
        // A human decides this, and a file that carries warnings may still pass it — warnings are
        // how the world might change, which is exactly what a preset is allowed to be left holding.
        return new PresetCheck(
            "bar-resolved", "No unresolved rule questions", "manual",
            warnings == 0
                ? "no warnings — confirm nothing was left open rather than merely unwritten"
                : $"{warnings} warning(s) — each must be 'how the world might change', not " +
                  "'we did not get to the bottom of it'");
    }

    private static PresetCheck BarCheckable(JsonElement root)
    {
        var criteria = Items(root, "criteria");
        // Only a JSON true counts. The string "true" or the number 1 is read as not
        // machine-checkable.
        var checkable = criteria.Count(c => Flag(c, "machine_checkable"));
        // A study can carry the machine-checkable condition instead of a named value — the
        // conditional-supplement case, a flag plus prose, which a criterion's value
        // cannot express. Either is what this bar is asking for: something here that can
        // actually be evaluated.
        var conditional = Items(root, "studies").Count(s =>
            s.ValueKind == JsonValueKind.Object && s.TryGetProperty("condition", out var c) && c.ValueKind == JsonValueKind.Object && Flag(c, "machine_checkable"));
        // Any checkable criterion or condition passes. With none, an empty criteria list is left
        // to a person, and a non-empty one fails.
        return checkable > 0 || conditional > 0
            ? new PresetCheck("bar-checkable", "Machine-checkable studies, or a plain statement that none are mandated",
                "pass", $"{checkable} of {criteria.Count} criteria and {conditional} study condition(s) are machine-checkable")
            : criteria.Count == 0
                ? new PresetCheck("bar-checkable", "Machine-checkable studies, or a plain statement that none are mandated",
                    "manual", "no criteria at all — confirm the jurisdiction really mandates none, and say so in a note")
                : new PresetCheck("bar-checkable", "Machine-checkable studies, or a plain statement that none are mandated",
                    "fail", $"{criteria.Count} criteria, none machine-checkable — nothing here can be evaluated");
    }

    /// <summary>A preset that still carries a <c>conditional</c> study in <c>studies[]</c> is in the
    /// legacy nested form and fails the bar, naming the studies to split into their own presets.</summary>
    private static PresetCheck BarSupplementsAreTheirOwnPresets(JsonElement root)
    {
        // required must be exactly "conditional", with the case matched.
        var nested = Items(root, "studies")
            .Where(s => Text(s, "required") == "conditional")
            .Select(s => Text(s, "id") ?? "?")
            .ToList();
        return nested.Count == 0
            ? new PresetCheck("bar-supplement-form", "A supplementary study is a preset of its own, not a nested study",
                "pass", "")
            : new PresetCheck("bar-supplement-form", "A supplementary study is a preset of its own, not a nested study",
                "fail", "still nests " + string.Join(", ", nested) +
                    " in studies[] — split each into its own preset and link it from supplements[] (Phase 98 §98.7)");
    }

    private static PresetCheck BarRunEndToEnd(IReadOnlyList<PresetCheck> validity)
    {
        // This asks for every check to be "pass", which is stricter than validity. A valid file
        // with one "manual" check still gets the "not worth running" detail.
        return new PresetCheck(
            "bar-study-run", "One real study run end to end", "manual",
            validity.All(c => c.Status == "pass")
                ? "the file is sound; a person still has to run a study against it"
                : "not worth running until the checks above pass");
    }

    private static PresetValidationReport Assemble(
        string id, string? source, IReadOnlyList<PresetCheck> validity, IReadOnlyList<PresetCheck> shipBar)
    {
        // Only a "fail" makes the file invalid. A "manual" check, such as a schema that could not
        // be found, still leaves it valid.
        var valid = validity.All(c => c.Status != "fail");
        var fails = shipBar.Where(c => c.Status == "fail").Select(c => c.Id).ToList();
        var manual = shipBar.Where(c => c.Status == "manual").Select(c => c.Id).ToList();

        // Validity failures outrank the ship bar. Once the file is invalid, ship-bar fails and
        // manual items are left out of the verdict entirely.
        var verdict = !valid
            ? "Not valid: " + string.Join("; ", validity.Where(c => c.Status == "fail")
                .Select(c => c.Id + " — " + c.Detail))
            : fails.Count > 0
            ? "Valid, but would not ship: " + string.Join(", ", fails) + "." +
              (manual.Count > 0 ? $" {manual.Count} more need a person." : "")
            : manual.Count > 0
            ? $"Valid, and clears every ship-bar item a machine can settle. {manual.Count} need a " +
              $"person: {string.Join(", ", manual)}."
            : "Valid, and clears the ship bar.";

        // fails and manual are ship-bar ids only. Validity failures reach the caller through valid
        // and the verdict.
        return new PresetValidationReport(id, source, valid, validity, shipBar, fails, manual, verdict);
    }

    // --- JSON helpers ----------------------------------------------------------------------

    private static IReadOnlyList<JsonElement> Items(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.Array) return new List<JsonElement>();
        // A missing property, a non-object parent and a non-array value all read as an empty list,
        // so every check treats them the same as an empty array.
        return v.EnumerateArray().ToList();
    }

    private static string? Text(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    private static bool Flag(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.True;

    private static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";

    /// <summary>
    /// Validate a single preset given its JSON directly. This is the path a caller outside the
    /// store reaches by — the agents check a <c>ss_define_jurisdiction</c> answer here, before the
    /// user has anywhere to put it.
    /// </summary>
    /// <param name="source">Shown back in the report, so the answer says where each fact came from.</param>
    /// <param name="presetsRoot">
    /// Where the shipped tree lives, for the schema file and for resolving <c>supplement_of</c> /
    /// <c>supplements[].preset</c>. Passed explicitly because a single preset has no root of its own
    /// and because load order is the wrong layer to find it in (not an assembly path).
    /// </param>
    public static PresetValidationReport Validate(
        string json, bool userAuthored, string? source, string? presetsRoot = null)
    {
        JsonDocument doc;
        // Only JsonException is caught. Any other exception from parsing propagates to the caller.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex)
        {
            // Nothing downstream can be said of a file that is not JSON — and saying so is the answer.
            var broken = new[] { new PresetCheck("schema", SchemaTitle, "fail", "not JSON at all: " + ex.Message) };
            // The fail list names "schema" even though it is a validity check, so a caller reading
            // fails still sees what stopped the file. The ship bar is left empty.
            return new PresetValidationReport(
                "", source, false, broken, System.Array.Empty<PresetCheck>(), new[] { "schema" },
                System.Array.Empty<string>(), "Not valid: the file does not parse as JSON.");
        }

        // The document is disposed only after every check has copied what it needs into strings,
        // so nothing built from root is read after disposal.
        using (doc)
        {
            var root = doc.RootElement;
            // The id is empty when the root is not an object or the id is missing or not a string.
            // That empty id then reaches the supplement self-reference checks.
            var id = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out var i)
                && i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : "";

            // The default root may also be absent. In that case the schema check and supplement
            // resolution both come back "manual" rather than "pass".
            var schemaRoot = presetsRoot ?? SsJurisdictionPresetLoader.FindDefaultPresetsRoot();

            var checks = new List<PresetCheck>
            {
                CheckSchema(json, root, schemaRoot),
                CheckSources(root),
                CheckQuotes(root),
                CheckReceptors(root),
                CheckSupplements(root, schemaRoot),
            };
            // Status is checked last: whether it may be claimed depends on every check above it.
            checks.Add(CheckStatus(root, userAuthored, checks));

            var bar = ShipBar(root, checks);
            return Assemble(id, source, checks, bar);
        }
    }

    // --- the schema and the policy it does not carry ---------------------------------------

    /// <summary>
    /// Every cited source carries a url and a retrieved date that parses and does
    /// not lie in the future. A preset that cites nothing passes this check, with a note that it
    /// cannot ship as-is; the ship bar is where that is held against it.
    ///
    /// <para>Requiring a <c>url</c> is what makes the publisher count in the ship bar mean
    /// anything; a retrieved date is what makes "as at <c>retrieved</c>" a claim and not a
    /// decoration.</para>
    /// </summary>
    private static PresetCheck CheckSources(JsonElement root)
    {
        var sources = Items(root, "sources");
        // A missing status reads as "stub", the same default CheckStatus uses, so both messages
        // name the same word.
        var status = Text(root, "status") ?? "stub";
        if (sources.Count == 0)
        {
            return new PresetCheck(
                "sources", "Every source carries a URL and a retrieved date", "pass",
                $"cites nothing, which '{status}' does not claim otherwise — it cannot ship as-is");
        }

        var problems = new List<string>();
        for (int i = 0; i < sources.Count; i++)
        {
            // The title is appended only when it is a non-empty string.
            var label = $"sources[{i}]" + (Text(sources[i], "title") is { Length: > 0 } title ? $" ({title})" : "");
            if (string.IsNullOrWhiteSpace(Text(sources[i], "url"))) problems.Add(label + " has no url");

            // The retrieved date must be there, must parse as a date, and must not be in the future.
            var retrieved = Text(sources[i], "retrieved");
            // The future test compares against today's UTC calendar day. A date that is today for
            // an author ahead of UTC can therefore read as the future for part of the day.
            if (string.IsNullOrWhiteSpace(retrieved)) problems.Add(label + " has no retrieved date");
            else if (!DateTime.TryParse(retrieved, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var when)) problems.Add(label + " retrieved '" + retrieved + "' is not a date");
            else if (when.Date > DateTime.UtcNow.Date) problems.Add(label + " retrieved '" + retrieved + "' is in the future");
        }

        return problems.Count == 0
            ? new PresetCheck("sources", "Every source carries a URL and a retrieved date", "pass", $"{sources.Count} source(s)")
            : new PresetCheck("sources", "Every source carries a URL and a retrieved date", "fail", string.Join("; ", problems));
    }

    /// <summary>The quote that earns a threshold says so in the data, not in a comment.
    /// Only a numeric criterion earns one; a qualitative criterion states its value as words, and
    /// the criterion's own <c>quote</c> is what the person reads around it.</summary>
    private static PresetCheck CheckQuotes(JsonElement root)
    {
        // Only a numeric value needs a quote. A criterion whose value is a string, or has no value
        // at all, passes with no quote.
        var unquoted = Items(root, "criteria")
            .Where(c => c.ValueKind == JsonValueKind.Object && c.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number)
            .Where(c => string.IsNullOrWhiteSpace(Text(c, "quote")))
            .Select(c => "criterion '" + (Text(c, "id") ?? "?") + "' states a value with no quote")
            .ToList();
        return unquoted.Count == 0
            ? new PresetCheck("quotes", "Every threshold quotes its source verbatim", "pass", "")
            : new PresetCheck("quotes", "Every threshold quotes its source verbatim", "fail", string.Join("; ", unquoted));
    }

    /// <summary>The three-word vocabulary the user-preset store enforces, and the one constraint the
    /// ship bar cannot stand for: a preset the tool did not check may never present itself as
    /// <c>verified</c>, whatever it cites.</summary>
    private static PresetCheck CheckStatus(JsonElement root, bool userAuthored, IReadOnlyList<PresetCheck> earlier)
    {
        var status = Text(root, "status") ?? "stub";
        // The status words are matched with case, so "Verified" is rejected as not a status.
        if (status != "verified" && status != "provisional" && status != "stub")
            return new PresetCheck("status", "Status is consistent, and 'verified' is not claimed by a user preset", "fail",
                $"'{status}' is not a status — use verified, provisional or stub");

        if (status != "verified")
            return new PresetCheck("status", "Status is consistent, and 'verified' is not claimed by a user preset",
                "pass", $"'{status}' claims nothing this file contradicts");

        // A user-authored preset fails on "verified" whatever its sources or other checks show.
        if (userAuthored)
            return new PresetCheck("status", "Status is consistent, and 'verified' is not claimed by a user preset", "fail",
                "a user-authored preset cannot claim 'verified' — nothing here can check a stranger's " +
                "sources, and the store clamps it to 'provisional' on save");
        // This source check comes before the failure scan because an empty sources list passes
        // CheckSources and would not show up there.
        if (Items(root, "sources").Count == 0)
            return new PresetCheck("status", "Status is consistent, and 'verified' is not claimed by a user preset", "fail",
                "claims 'verified' but lists no sources");

        // 'Clears the ship bar' is deliberately not a condition here: it takes the human checks,
        // and they are who sets 'verified'. What is checkable is that nothing decidable fails.
        var decidableFailures = earlier.Where(c => c.Status == "fail").Select(c => c.Id).ToList();
        return decidableFailures.Count == 0
            ? new PresetCheck("status", "Status is consistent, and 'verified' is not claimed by a user preset", "pass",
                "'verified', and the checks it promises hold")
            : new PresetCheck("status", "Status is consistent, and 'verified' is not claimed by a user preset", "fail",
                "claims 'verified' while failing: " + string.Join(", ", decidableFailures));
    }

    // --- one preset, from any of its three readings -----------------------------------------

    /// <summary>
    /// All three readings of a preset: the user's own store, the shipped tree, or a document the
    /// caller holds. Shaped as one result — the work behind the command's checks is done once here,
    /// in <see cref="Validate"/>, and nothing on this path grows a second implementation of it.
    /// </summary>
    public static PresetValidationReport Resolve(PresetValidationRequest request)
    {
        // Both roots are looked up before the request is read, even when the JSON is supplied
        // inline. Validate then receives the shipped root for schema and supplement lookups.
        var presetsRoot = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        var userRoot = SsUserPresetStore.DefaultUserPresetsRoot();

        string json;
        string? source;
        bool? implied;
        if (!string.IsNullOrWhiteSpace(request.Path))
        {
            try { json = File.ReadAllText(request.Path); }
            catch (Exception ex) { return Unreadable(request.Path, ex.Message); }
            source = request.Path;
            // A file outside this tool's own tree is someone else's work until a person says
            // otherwise.
            implied = !IsInside(request.Path, presetsRoot);
        }
        else if (!string.IsNullOrWhiteSpace(request.Id))
        {
            var located = Locate(request.Id, userRoot, presetsRoot);
            if (located is null)
                return Unreadable(request.Id, "no preset with that id in your own store"
                    + (presetsRoot is null ? " (and no shipped tree on this machine)" : " or the shipped tree"));
            try { json = File.ReadAllText(located.Value.Path); }
            catch (Exception ex) { return Unreadable(located.Value.Path, ex.Message); }
            source = located.Value.Path;
            implied = located.Value.UserSide;
        }
        else if (request.Json is not null)
        {
            json = request.Json;
            source = "(text supplied by the caller)";
            // Inline text is always treated as user-authored unless the request says otherwise.
            implied = true;      // someone handed us bytes; treat them as the least credentialled kind
        }
        else return Unreadable("", "give a path, an id, or the preset's json");

        // An explicit UserAuthored on the request wins over what the reading implied. Every branch
        // that reaches here has set implied, so .Value has a value.
        return Validate(json, request.UserAuthored ?? implied.Value, source, presetsRoot);
    }

    /// <summary>Your own store first — a copy in it is the one being worked on, and it outranks the
    /// shipped copy it shadows — then the shipped tree.</summary>
    private static (string Path, bool UserSide)? Locate(string id, string? user, string? shipped)
    {
        // The user store is searched first, so its copy is returned even when the shipped tree has
        // one with the same id.
        foreach (var (root, isUser) in new[] { (user, true), (shipped, false) })
        {
            if (root is null) continue;
            var candidate = Path.Combine(root, "jurisdictions", id + ".json");
            if (File.Exists(candidate)) return (candidate, isUser);
        }
        // Null covers both roots being absent and neither holding the file. The caller's message
        // tells the two apart by presetsRoot.
        return null;
    }

    private static bool IsInside(string path, string? root)
    {
        if (root is null) return false;
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing separator keeps a sibling such as "presets-old" from counting as inside
            // "presets". The comparison ignores case, so a path that differs only in letter case
            // still counts as inside.
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>A preset that cannot be read is reported, not thrown — the shape the tool uses for a
    /// file it cannot act on, and what the client would be left parsing an exception out of.</summary>
    private static PresetValidationReport Unreadable(string source, string why)
    {
        // An unreadable preset gets the same shape as one that does not parse: an empty id, one
        // failed "schema" check, and no ship bar.
        var checks = new List<PresetCheck>
        {
            new PresetCheck("schema", SchemaTitle, "fail", "could not read the preset: " + why),
        };
        return new PresetValidationReport(
            "", source, false, checks, System.Array.Empty<PresetCheck>(), new[] { "schema" },
            System.Array.Empty<string>(), "Not valid: could not read the preset — " + why + ".");
    }

    /// <summary>
    /// "Validate against jurisdiction.schema.json", for real — not only "fields
    /// exist in roughly the right shape".
    /// <para>Two halves, kept apart so the report can say so: the loader's own parse of the preset,
    /// and the schema found under the presets root. When no copy of the schema is found, or it
    /// cannot be read, the report says the schema was not checked rather than passing it.</para></summary>
    private static PresetCheck CheckSchema(string json, JsonElement root, string? presetsRoot)
    {
        // The loader's check is kept whatever else is found: it is the one that knows this
        // assembly's typed model, and it is the floor the old "fields exist" answer was.
        var typed = SsJurisdictionPresetLoader.ParsePreset(json);

        var path = presetsRoot is null ? null : Path.Combine(presetsRoot, SchemaRelativePath);
        // With no schema to check against, the loader's acceptance is only enough for "manual",
        // never for "pass".
        if (path is null || !File.Exists(path))
        {
            return typed.Ok
                ? new PresetCheck("schema", SchemaTitle, "manual",
                    "the loader accepts it, but no copy of jurisdiction.schema.json was found " +
                    (presetsRoot is null ? "(no presets root on this machine)" : $"at '{path}'")
                    + " — the schema itself was not checked")
                : new PresetCheck("schema", SchemaTitle, "fail", typed.ErrorMessage ?? "did not load");
        }

        IReadOnlyList<SsSchemaError> errors;
        try
        {
            using var schemaDoc = JsonDocument.Parse(File.ReadAllText(path));
            errors = SsJsonSchema.Validate(root, schemaDoc.RootElement);
        }
        catch (Exception ex)
        {
            // A file the tool cannot read is not a verdict on the preset, so it is not a failure
            // in it either — but it is not a pass (saying this is the whole point).
            return new PresetCheck("schema", SchemaTitle, "manual",
                $"the schema at '{path}' could not be read: {ex.Message}");
        }

        // Pass needs both halves: the schema raises no errors and the loader accepts the file.
        if (errors.Count == 0 && typed.Ok)
            return new PresetCheck("schema", SchemaTitle, "pass", "");

        var detail = string.Join("; ", errors.Select(e => e.ToString()));
        // The loader is not the schema and accepts a little beyond it, but a refusal it hands back
        // is still a refusal of the file, and saying it once beats saying it twice differently.
        if (!typed.Ok)
            detail = !string.IsNullOrEmpty(detail)
                ? detail + "; and the loader refused it: " + typed.ErrorMessage
                : typed.ErrorMessage ?? "did not load";
        return new PresetCheck("schema", SchemaTitle, "fail", detail);
    }

    /// <summary>
    /// A receptor is named by the same vocabulary a siting role is; a name the tool does
    /// not know would bind to nothing and quietly monitor, so it is refused here rather than there.
    ///
    /// <para>A criterion's receptor, a study's condition and a supplement's <c>when</c> are all held
    /// to that one vocabulary.</para>
    /// </summary>
    private static PresetCheck CheckReceptors(JsonElement root)
    {
        var unknown = new List<string>();

        foreach (var crit in Items(root, "criteria"))
        {
            var receptor = Text(crit, "receptor");
            // A blank receptor is not held to the vocabulary; only a named one is.
            if (!string.IsNullOrWhiteSpace(receptor) && !SsCategoryRoles.Vocabulary.Contains(receptor))
                unknown.Add($"criterion '{Text(crit, "id") ?? "?"}' names receptor '{receptor}'");
        }

        // A study's and a supplement's receptors are one check under one message; only the prefix
        // tells them apart, and it is all a person needs to find the right place in the file.
        foreach (var (file, when, field) in Items(root, "studies")
                     .Select(x => ($"study '{Text(x, "id") ?? "?"}'", x, "condition"))
                     .Concat(Items(root, "supplements").Select(x => ($"supplement '{Text(x, "preset") ?? "?"}'", x, "when"))))
        {
            // A study with no condition object, or a supplement with no when object, has nothing
            // to check and is skipped.
            if (when.ValueKind != JsonValueKind.Object || !when.TryGetProperty(field, out var cond) || cond.ValueKind != JsonValueKind.Object) continue;
            foreach (var r in Items(cond, "receptors"))
            {
                // Receptor entries that are not strings are skipped rather than reported.
                if (r.ValueKind != JsonValueKind.String) continue;
                var name = r.GetString();
                if (!string.IsNullOrWhiteSpace(name) && !SsCategoryRoles.Vocabulary.Contains(name))
                    unknown.Add(file + " conditions on receptor '" + name + "'");
            }
        }

        return unknown.Count == 0
            ? new PresetCheck("receptors", "Every receptor is a category the tool knows", "pass", "")
            : new PresetCheck("receptors", "Every receptor is a category the tool knows", "fail",
                string.Join("; ", unknown) + ". Categories the tool knows: "
                + string.Join(", ", SsCategoryRoles.Vocabulary.OrderBy(x => x, StringComparer.Ordinal))
                + ". Note a criterion's receptor is narrower still — the schema's own receptor enum — "
                + "because the massing categories in that list are casters, not things a rule can be about.");
    }

    /// <summary>Every supplement link resolves and both ends agree.
    ///
    /// <para>"Resolves" needs the presets tree, and per the report's own candour, a
    /// machine without one is said to have <i>not</i> been checked rather than passed — while the
    /// shape of the links is still checked here, since no tree can excuse a malformed one.</para></summary>
    private static PresetCheck CheckSupplements(JsonElement root, string? presetsRoot)
    {
        var supplements = Items(root, "supplements");
        var baseOf = Text(root, "supplement_of");
        if (supplements.Count == 0 && string.IsNullOrWhiteSpace(baseOf))
            return new PresetCheck("supplements", "Every supplement link resolves, and both ends agree", "pass", "names none");

        var id = Text(root, "id") ?? "";
        var problems = new List<string>();
        foreach (var link in supplements)
        {
            var target = Text(link, "preset");
            if (string.IsNullOrWhiteSpace(target)) { problems.Add("a supplement names no preset"); continue; }
            // A self-link is reported and not checked further, so it cannot also turn up as "does
            // not exist".
            if (target == id) { problems.Add($"'{target}' names itself as its own supplement"); continue; }
            // A supplement that states no condition is one nothing would ever trigger.
            if (!link.TryGetProperty("when", out var when) || when.ValueKind != JsonValueKind.Object)
                problems.Add($"supplement '{target}' states no condition — nothing would ever trigger it");
        }

        // Shape problems fail even without a tree. Only the existence and reciprocity checks are
        // held back as "manual".
        if (presetsRoot is null)
        {
            // Not passed: there is nothing to resolve the ids *against* here.
            return problems.Count > 0
                ? new PresetCheck("supplements", "Every supplement link resolves, and both ends agree", "fail", string.Join("; ", problems))
                : new PresetCheck("supplements", "Every supplement link resolves, and both ends agree", "manual",
                    $"{supplements.Count} link(s) are well-formed, but with no presets tree on this " +
                    "machine nothing could be checked to exist");
        }

        foreach (var link in supplements)
        {
            var target = Text(link, "preset");
            // Links with no condition are still resolved here. Only a blank target or a
            // self-reference is skipped, because the first loop already reported those.
            if (string.IsNullOrWhiteSpace(target) || target == id) continue;    // already reported above
            var other = Load(presetsRoot, target);
            if (!other.HasValue)
            {
                problems.Add($"supplement '{target}' does not exist");
                continue;
            }
            var says = Text(other.Value, "supplement_of");
            if (says is null) problems.Add($"'{target}' does not say it is a supplement of anything");
            else if (says != id && says != Text(root, "based_on"))
                problems.Add($"'{target}' says it supplements '{says}', not '{id}'");
        }

        if (!string.IsNullOrWhiteSpace(baseOf))
        {
            // The reciprocal end: a supplement points at the preset it supplements, and that preset
            // must list it back.
            var parent = Load(presetsRoot, baseOf);
            if (!parent.HasValue)
                problems.Add($"claims to supplement '{baseOf}', which does not exist");
            else
            {
                // The reciprocal test matches the parent's links by exact id. A parent listing
                // this preset in a different letter case does not count.
                var names = Items(parent.Value, "supplements").Any(l => Text(l, "preset") == id);
                if (!names) problems.Add($"claims to supplement '{baseOf}', which does not name it back");
            }

            // Switching to a supplement replaces the schedule rather than layering onto it, so a
            // supplement must also carry its base's own study dates.
            if (parent.HasValue) problems.AddRange(MissingBaseDates(root, parent.Value, baseOf));
        }

        return problems.Count == 0
            ? new PresetCheck("supplements", "Every supplement link resolves, and both ends agree", "pass",
                supplements.Count > 0 ? $"{supplements.Count} link(s), reciprocal" : "supplements '" + baseOf + "'")
            : new PresetCheck("supplements", "Every supplement link resolves, and both ends agree", "fail",
                string.Join("; ", problems));
    }

    /// <summary>
    /// Every date the base's <c>always</c> study fires on must also be one of this preset's own,
    /// where both name their dates. A date is keyed by its <c>event</c> when it has one and by
    /// <c>month/day</c> when it does not, so an event date and a fixed date are never confused.
    /// </summary>
    private static IEnumerable<string> MissingBaseDates(JsonElement root, JsonElement parent, string parentId)
    {
        var mine = DateKeys(root);
        var theirs = DateKeys(parent);
        // A base with no "always" study, or with no usable dates in it, asks nothing of the
        // supplement.
        if (theirs.Count == 0) yield break;

        var missing = theirs.Where(k => !mine.Contains(k)).ToList();
        if (missing.Count == 0) yield break;

        yield return $"does not carry '{parentId}'s own study dates ({string.Join(", ", missing)}) — " +
                     "switching to a supplement replaces the schedule, so one that names only its " +
                     "extra dates leaves the required ones out of the study";
    }

    private static HashSet<string> DateKeys(JsonElement preset)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var always = Items(preset, "studies")
            .FirstOrDefault(st => string.Equals(Text(st, "required"), "always", StringComparison.OrdinalIgnoreCase));
        if (always.ValueKind != JsonValueKind.Object) return keys;
        if (!always.TryGetProperty("dates", out var dates) || dates.ValueKind != JsonValueKind.Array) return keys;

        foreach (var date in dates.EnumerateArray())
        {
            if (date.ValueKind != JsonValueKind.Object) continue;
            var evt = Text(date, "event");
            // An entry with an event is keyed by the event alone, even if it also carries month
            // and day. The fixed key has no padding: month 3, day 5 gives "3-5".
            if (evt is { Length: > 0 }) { keys.Add("event:" + evt); continue; }
            if (date.TryGetProperty("month", out var m) && date.TryGetProperty("day", out var d)
                && m.ValueKind == JsonValueKind.Number && d.ValueKind == JsonValueKind.Number)
                keys.Add($"{m.GetInt32()}-{d.GetInt32()}");
        }
        return keys;
    }

    /// <summary>
    /// Every failure ends as null: a missing file, an unreadable one, or one that is not JSON. So a
    /// broken target is reported by the caller as "does not exist".
    /// </summary>
    private static JsonElement? Load(string presetsRoot, string id)
    {
        try
        {
            var path = Path.Combine(presetsRoot, "jurisdictions", id + ".json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Clone is what lets the element outlive the document disposed at the end of this
            // block. Without it the caller would be reading from a released buffer.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }
}
