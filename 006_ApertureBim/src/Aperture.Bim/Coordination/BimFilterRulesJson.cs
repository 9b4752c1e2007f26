using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Aperture.Bim;

/// <summary>
/// Reading and writing a filter-rule FILE. The file is the portable form of the same payload a sidecar carries.
/// </summary>
public static class BimFilterRulesJson
{
    /// <summary>The marker that tells a rule file apart from anything else JSON.</summary>
    public const string FileKind = "aperture.bim-filter-rules";

    /// <summary>The version this build writes; a file past it is read best-effort.</summary>
    public const int FileVersion = 1;

    /// <summary>
    /// The rule set as a file -- one rule set with a name (or "Filter rules") and an optional description.
    /// </summary>
    public static string ToFile(
        IReadOnlyList<BimFilterRule> rules, string? name = null, string? description = null)
    {
        var root = new Dictionary<string, object?>
        {
            ["kind"] = FileKind,
            ["version"] = FileVersion,
            ["name"] = string.IsNullOrWhiteSpace(name) ? "Filter rules" : name.Trim(),
        };
        if (!string.IsNullOrWhiteSpace(description)) root["description"] = description.Trim();
        root["rules"] = Rows(rules);
        // Indented only for the file form. The sidecar and signature use compact output.
        return JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Reads a file back; <paramref name="why"/> says why it was refused, or how many rules were ignored.
    /// </summary>
    public static bool TryReadFile(
        string json, out List<BimFilterRule> rules, out string why) =>
        TryReadFile(json, out rules, out _, out _, out why);

    /// <summary>
    /// Reads a file back AND carries its provenance: the <c>name</c> a person gave it and a
    /// <c>description</c> saying what it is FOR. Both are optional in the format -- a file without a name
    /// stays unnamed here too.
    /// </summary>
    public static bool TryReadFile(
        string json, out List<BimFilterRule> rules, out string name, out string description, out string why)
    {
        rules = new List<BimFilterRule>();
        name = description = why = "";
        if (string.IsNullOrWhiteSpace(json))
        {
            why = "The file is empty.";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !string.Equals(Str(doc.RootElement, "kind"), FileKind, StringComparison.Ordinal))
            {
                why = "That file is not an Aperture filter-rule file.";
                return false;
            }
            // A missing name stays "" here. "Filter rules" is only ToFile's default when writing.
            name = Str(doc.RootElement, "name").Trim();
            description = Str(doc.RootElement, "description").Trim();
        }
        catch (JsonException)
        {
            why = "That file is not readable as JSON.";
            return false;
        }

        // The text is parsed a second time here. The first parse only checked the kind marker and
        // read name and description.
        rules = Parse(json, out var unreadable);
        // A file with an empty rules array is refused, so ToFile with no rules writes a file this
        // method will not accept.
        if (rules.Count == 0)
        {
            why = "That file carries no rules this version can read.";
            return false;
        }
        // why is non-empty even on success when entries were skipped.
        if (unreadable > 0) why = $"{unreadable} rule(s) came from a newer version and were ignored.";
        return true;
    }

    /// <summary>
    /// Rules from a file's text, tolerantly: a malformed entry is skipped and counted, never a refusal,
    /// because a rule set must keep working on a machine whose schema is one version behind the file's.
    /// </summary>
    public static List<BimFilterRule> Parse(string? json) => Parse(json, out _);

    /// <summary>Rules from a file's text, and the count of entries this version could not read.</summary>
    public static List<BimFilterRule> Parse(string? json, out int unreadable)
    {
        var rules = new List<BimFilterRule>();
        unreadable = 0;
        if (string.IsNullOrWhiteSpace(json)) return rules;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var items = doc.RootElement;
            // This accepts both a bare rules array and an object holding "rules", so file and
            // sidecar text both parse. An object without "rules" yields no rules.
            if (items.ValueKind == JsonValueKind.Object && !items.TryGetProperty("rules", out items)) return rules;
            if (items.ValueKind != JsonValueKind.Array) return rules;

            var n = 0;
            foreach (var item in items.EnumerateArray())
            {
                n++;
                if (item.ValueKind != JsonValueKind.Object) { unreadable++; continue; }

                var category = Str(item, "category");
                // A rule is its conditions ANDed; a rule written before the engine had conditions is one.
                var conditions = ConditionsOf(item);
                if (conditions.Count == 0) { unreadable++; continue; }

                var id = Str(item, "id");
                // n counts every array entry, including unreadable ones, so a missing id follows
                // the entry's position: the third entry becomes "r3".
                if (id.Length == 0) id = "r" + n;

                rules.Add(new BimFilterRule(id, conditions, category));
            }
        }
        catch (JsonException)
        {
        }
        return rules;
    }

    /// <summary>A rule's two-level shape: a <c>conditions</c> array, or -- the flat shape -- the rule's own members.</summary>
    private static List<BimFilterCondition> ConditionsOf(JsonElement rule)
    {
        var conditions = new List<BimFilterCondition>();
        if (rule.TryGetProperty("conditions", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in arr.EnumerateArray())
            {
                // Non-object entries are skipped here without voiding the rule.
                if (c.ValueKind != JsonValueKind.Object) continue;
                var parsed = ConditionOf(c);
                // One unreadable condition voids the whole rule. Dropping just that condition
                // would weaken the AND and make the rule match more elements than written.
                if (parsed is null) return new List<BimFilterCondition>();
                conditions.Add(parsed);
            }
            return conditions;
        }

        var flat = ConditionOf(rule);
        if (flat is not null) conditions.Add(flat);
        return conditions;
    }

    private static BimFilterCondition? ConditionOf(JsonElement c)
    {
        // Enum.TryParse also accepts numeric text such as "7". IsDefined rejects values outside
        // the enum, so a newer kind written as a number is counted unreadable.
        if (!TryParseKind(Str(c, "kind"), out var kind)) return null;
        var op = BimFilterOp.Is;
        var opText = Str(c, "op");
        // A missing op means Is. An op this version does not know rejects the condition rather
        // than guessing.
        if (opText.Length > 0 && !TryParseOp(opText, out op)) return null;

        return new BimFilterCondition(kind, Str(c, "field"), Str(c, "arg"), op, Bool(c, "not"));
    }

    // The write shape and the read shape are the SAME shape -- a rule written and read back is the rule
    // that was written, which is what a person picking a saved rule set expects.
    private static List<Dictionary<string, object?>> Rows(IReadOnlyList<BimFilterRule>? rules)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var r in rules ?? Array.Empty<BimFilterRule>())
        {
            if (r is null) continue;
            var conditions = new List<Dictionary<string, object?>>();
            foreach (var c in r.Conditions ?? Array.Empty<BimFilterCondition>())
            {
                if (c is null) continue;
                conditions.Add(new Dictionary<string, object?>
                {
                    ["kind"] = c.Kind.ToString().ToLowerInvariant(),
                    ["field"] = c.Field,
                    ["arg"] = c.Argument,
                    ["op"] = c.Op.ToString().ToLowerInvariant(),
                    ["not"] = c.Negate,
                });
            }
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = r.Id,
                ["conditions"] = conditions,
                ["category"] = r.Category,
            });
        }
        return rows;
    }

    private static bool TryParseKind(string text, out BimFilterKind kind) =>
        Enum.TryParse(text, ignoreCase: true, out kind) && Enum.IsDefined(typeof(BimFilterKind), kind);

    private static bool TryParseOp(string text, out BimFilterOp op) =>
        Enum.TryParse(text, ignoreCase: true, out op) && Enum.IsDefined(typeof(BimFilterOp), op);

    /// <summary>
    /// A non-string value reads as "". A numeric id therefore falls back to the positional id.
    /// </summary>
    private static string Str(JsonElement item, string name) =>
        item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Only a JSON true negates. The string "true" or the number 1 leave the condition un-negated.
    /// </summary>
    private static bool Bool(JsonElement item, string name) =>
        item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // ===== The rule-set ORIGIN

    /// <summary>
    /// The rule set as written to a sidecar -- the <b>JSON carrier</b>, without an origin.
    /// </summary>
    public static string ToJson(IReadOnlyList<BimFilterRule> rules) => ToJson(rules, null);

    /// <summary>The rule set <b>and its provenance</b> -- what a receiving reader opens so that EDITING TELLS YOU SO.</summary>
    /// <param name="origin">The curated set these rules were loaded from, or <c>null</c> for rules a USER authored.</param>
    public static string ToJson(IReadOnlyList<BimFilterRule> rules, BimRuleOrigin? origin)
    {
        var root = new Dictionary<string, object?> { ["rules"] = Rows(rules) };
        // An origin with an empty Id is not written, matching OriginOf, which returns null for an
        // empty id.
        if (origin is not null && origin.Id.Length > 0)
            root["origin"] = new Dictionary<string, object?>
            {
                ["id"] = origin.Id,          // which curated set this came from
                ["name"] = origin.Name,      // what a reader is told when the set is no longer there, or has changed under them
                ["sig"] = origin.Signature,  // what the set LOOKED LIKE WHEN LOADED -- re-hashed later, a difference is an edit
            };
        return JsonSerializer.Serialize(root);
    }

    /// <summary>
    /// Reads a sidecar's origin, or <c>null</c> for rules that came from no curated set (or for a sidecar written
    /// before origins existed -- then an edit <b>cannot</b> be detected).
    /// </summary>
    public static BimRuleOrigin? OriginOf(string? json)
    {
        // Malformed JSON also gives null, the same as a sidecar without an origin.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("origin", out var o)
                || o.ValueKind != JsonValueKind.Object) return null;
            var id = Str(o, "id");
            if (id.Length == 0) return null;
            return new BimRuleOrigin(id, Str(o, "name"), Str(o, "sig"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The identity of a rule set's MEANING.</summary>
    /// <remarks>
    /// FNV-1a 32 over the rule set's JSON (without an origin), as hex; empty for no rules.
    /// </remarks>
    public static string SignatureOf(IReadOnlyList<BimFilterRule> rules)
    {
        // Null and empty rule sets both sign as "". An origin carrying an empty signature
        // therefore reads as unmodified only while the set stays empty.
        if (rules is null || rules.Count == 0) return "";
        // The hash is of the compact ToJson form, so any change to Rows' keys, their order, or
        // name casing changes every signature. Every stored origin would then report as modified.
        return Fnv1a(ToJson(rules));
    }

    /// <summary>True when the rules no longer hash to the signature the origin carries -- they have been EDITED since.</summary>
    public static bool IsModified(IReadOnlyList<BimFilterRule> rules, BimRuleOrigin? origin) =>
        origin is not null && !string.Equals(SignatureOf(rules), origin.Signature, StringComparison.Ordinal);

    /// <summary>FNV-1a 32, hex.</summary>
    internal static string Fnv1a(string text)
    {
        // The multiply must wrap modulo 2^32. Under a checked build setting it would throw
        // OverflowException instead.
        unchecked
        {
            uint hash = 2166136261;
            // FNV-1a runs over UTF-16 chars, not UTF-8 bytes, so a non-ASCII rule gives a
            // different hash than a byte-wise FNV would. An empty string stays at the offset basis
            // and prints as "811c9dc5".
            foreach (var ch in text) { hash ^= ch; hash *= 16777619; }
            return hash.ToString("x8");
        }
    }
}
