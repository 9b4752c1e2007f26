/*
 * Validates a JSON instance against a JSON-Schema subset built on System.Text.Json elements.
 * Validate starts Check at the root with path "$". Check either follows a $ref inside the root
 * schema or runs every keyword checker in turn. The object, array, oneOf and allOf checkers call
 * back into Check, adding child paths such as "$.site.lat" or "$.list[0]". Most errors go into one
 * shared list, but oneOf alternatives and allOf conditions are checked into separate lists so
 * their results can be counted or used as gates. UnsupportedKeywords separately walks the schema
 * and reports keywords outside the understood set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>One reason an instance fails its schema, with where it went wrong.</summary>
public sealed record SsSchemaError(string Path, string Message)
{
    /// <summary>
    /// Prints the error as "path: message", for example "$.list[2]: expected string, found number".
    /// </summary>
    public override string ToString() => $"{Path}: {Message}";
}

/// <summary>
/// A small JSON-Schema validator.
///
/// It understands a fixed set of keywords, and <see cref="UnsupportedKeywords"/>
/// reports any other keyword found in a schema.
/// </summary>
public static class SsJsonSchema
{
    /// <summary>
    /// Sweep never reports these names. The metadata entries are accepted only so they are not
    /// flagged; Check never reads them.
    /// </summary>
    private static readonly HashSet<string> Understood = new()
    {
        "$ref", "type", "enum", "const", "properties", "required", "items",
        "minItems", "minLength", "maxLength", "pattern", "oneOf", "allOf",
        "if", "then",
        // metadata, tolerated and ignored
        "$schema", "$id", "$defs", "title", "description", "default", "examples",
    };

    public static IReadOnlyList<SsSchemaError> Validate(JsonElement instance, JsonElement schema)
    {
        var errors = new List<SsSchemaError>();
        // The same schema is passed twice: once as the subschema being applied, and once as the
        // root that $ref pointers resolve against.
        Check(instance, schema, schema, "$", errors);
        return errors;
    }

    /// <summary>Keywords present in the schema that the validator does not implement.</summary>
    public static IReadOnlySet<string> UnsupportedKeywords(JsonElement schema)
    {
        var found = new HashSet<string>();
        Sweep(schema, found);
        return found;
    }

    private static void Sweep(JsonElement s, HashSet<string> found)
    {
        // Sweep descends into array elements, since oneOf, allOf and items may hold lists of
        // subschemas, and it stops at scalar values.
        if (s.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in s.EnumerateArray()) Sweep(item, found);
            return;
        }
        if (s.ValueKind != JsonValueKind.Object) return;

        foreach (var prop in s.EnumerateObject())
        {
            // Property names inside these two containers are subschema NAMES
            if (prop.Name is "properties" or "$defs")
            {
                // Names under properties and $defs are user-chosen field or definition names, not
                // keywords, so only their values are swept.
                foreach (var sub in prop.Value.EnumerateObject()) Sweep(sub.Value, found);
                continue;
            }

            if (prop.Name is "oneOf" or "allOf" or "items" or "if" or "then")
            {
                // These keywords hold a subschema or an array of them, so Sweep recurses into the
                // value rather than judging the name.
                Sweep(prop.Value, found);
                continue;
            }

            // The values of other keywords, such as the contents of enum or default, are never
            // scanned. The HashSet keeps each unknown name once, however often it appears.
            if (!Understood.Contains(prop.Name)) found.Add(prop.Name);
        }
    }

    private static void Check(JsonElement v, JsonElement s, JsonElement root, string path, List<SsSchemaError> errors)
    {
        // A schema that is not an object, such as a bare boolean, adds no errors.
        if (s.ValueKind != JsonValueKind.Object) return;

        if (s.TryGetProperty("$ref", out var r) && r.ValueKind == JsonValueKind.String)
        {
            // When $ref is present, sibling keywords in the same schema are ignored, and the
            // target is checked at the same path.
            var target = Resolve(r.GetString()!, root);
            if (target is null) { errors.Add(new(path, $"unresolvable $ref '{r.GetString()}'")); return; }
            Check(v, target.Value, root, path, errors);
            return;
        }

        // Every checker runs even after an earlier one fails, so one value can collect several
        // errors, such as a wrong type and a missing enum match. Each checker returns early for
        // value kinds it does not apply to.
        CheckType(v, s, path, errors);
        CheckEnumConst(v, s, path, errors);
        CheckString(v, s, path, errors);
        CheckObject(v, s, root, path, errors);
        CheckArray(v, s, root, path, errors);
        CheckOneOf(v, s, root, path, errors);
        CheckAllOf(v, s, root, path, errors);
    }

    private static JsonElement? Resolve(string pointer, JsonElement root)
    {
        // Only local pointers of the form "#/..." resolve. Each segment turns "~1" into "/" before
        // "~0" into "~", so "#/$defs/a~1b" looks up "$defs" and then "a/b". A missing key, or a
        // step through a non-object such as an array index, returns null.
        if (!pointer.StartsWith("#/")) return null;
        var cur = root;
        foreach (var seg in pointer[2..].Split('/'))
        {
            var key = seg.Replace("~1", "/").Replace("~0", "~");
            if (cur.ValueKind != JsonValueKind.Object) return null;
            if (!cur.TryGetProperty(key, out var next)) return null;
            cur = next;
        }
        return cur;
    }

    private static void CheckType(JsonElement v, JsonElement s, string path, List<SsSchemaError> errors)
    {
        // Only a single type string is checked; the array-of-types form is skipped entirely.
        if (!s.TryGetProperty("type", out var tEl) || tEl.ValueKind != JsonValueKind.String) return;
        var t = tEl.GetString()!;

        // "integer" accepts only numbers that parse as Int64, so 2.5 fails, and so does any
        // integer outside the Int64 range.
        bool ok = t switch
        {
            "object"  => v.ValueKind == JsonValueKind.Object,
            "array"   => v.ValueKind == JsonValueKind.Array,
            "string"  => v.ValueKind == JsonValueKind.String,
            "boolean" => v.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "number"  => v.ValueKind == JsonValueKind.Number,
            "integer" => v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out _),
            "null"    => v.ValueKind == JsonValueKind.Null,
            _         => true, // a type name we don't model
        };

        if (!ok) errors.Add(new(path, $"expected {t}, found {Describe(v)}"));
    }

    private static void CheckEnumConst(JsonElement v, JsonElement s, string path, List<SsSchemaError> errors)
    {
        if (s.TryGetProperty("enum", out var e) && e.ValueKind == JsonValueKind.Array)
        {
            // Members are compared with SameValue, so 1 and 1.0 both match an enum entry of 1.
            var allowed = e.EnumerateArray().ToList();
            if (!allowed.Any(a => SameValue(a, v)))
                errors.Add(new(path, $"'{Render(v)}' is not one of: {string.Join(", ", allowed.Select(Render))}"));
        }
        if (s.TryGetProperty("const", out var c) && !SameValue(c, v))
            errors.Add(new(path, $"must be {Render(c)}, found {Render(v)}"));
    }

    private static void CheckString(JsonElement v, JsonElement s, string path, List<SsSchemaError> errors)
    {
        if (v.ValueKind != JsonValueKind.String) return;
        // Lengths are counted in UTF-16 code units, so a character outside the Basic Multilingual
        // Plane counts as 2. A bound that is not an Int32 is ignored.
        var str = v.GetString() ?? "";

        if (s.TryGetProperty("minLength", out var minEl) && minEl.TryGetInt32(out var min) && str.Length < min)
            errors.Add(new(path, $"shorter than {min} characters"));
        if (s.TryGetProperty("maxLength", out var maxEl) && maxEl.TryGetInt32(out var max) && str.Length > max)
            errors.Add(new(path, $"longer than {max} characters"));

        if (s.TryGetProperty("pattern", out var pEl) && pEl.ValueKind == JsonValueKind.String)
        {
            try
            {
                // IsMatch is not anchored, so "abc" passes the pattern "b". A malformed pattern is
                // reported as an error at each value it is applied to, rather than throwing.
                if (!Regex.IsMatch(str, pEl.GetString()!))
                    errors.Add(new(path, $"'{str}' does not match {pEl.GetString()}"));
            }
            catch (RegexParseException ex) { errors.Add(new(path, $"schema pattern is malformed: {ex.Message}")); }
        }
    }

    private static void CheckObject(JsonElement v, JsonElement s, JsonElement root, string path, List<SsSchemaError> errors)
    {
        if (v.ValueKind != JsonValueKind.Object) return;

        // Non-string entries in required are skipped. Missing names are reported at the object's
        // own path, not at the path of the absent child.
        if (s.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array)
            foreach (var name in req.EnumerateArray())
                if (name.ValueKind == JsonValueKind.String && !v.TryGetProperty(name.GetString()!, out _))
                    errors.Add(new(path, $"missing required '{name.GetString()}'"));

        if (!s.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object) return;
        // Only properties present in the instance are checked. Extra instance properties are never
        // reported.
        foreach (var prop in props.EnumerateObject())
            if (v.TryGetProperty(prop.Name, out var child))
                Check(child, prop.Value, root, $"{path}.{prop.Name}", errors);
    }

    private static void CheckArray(JsonElement v, JsonElement s, JsonElement root, string path, List<SsSchemaError> errors)
    {
        if (v.ValueKind != JsonValueKind.Array) return;

        // Only the single-schema form of items is applied; an array-valued items is skipped. Each
        // element gets an indexed path such as "$.list[0]".
        if (s.TryGetProperty("minItems", out var minEl) && minEl.TryGetInt32(out var min) && v.GetArrayLength() < min)
            errors.Add(new(path, $"needs at least {min} item(s), has {v.GetArrayLength()}"));

        if (!s.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) return;
        int i = 0;
        foreach (var item in v.EnumerateArray())
            Check(item, items, root, $"{path}[{i++}]", errors);
    }

    private static void CheckOneOf(JsonElement v, JsonElement s, JsonElement root, string path, List<SsSchemaError> errors)
    {
        if (!s.TryGetProperty("oneOf", out var alts) || alts.ValueKind != JsonValueKind.Array) return;

        // Every alternative is checked in full into its own list, so the number of passing
        // alternatives can be counted.
        var results = alts.EnumerateArray()
            .Select(a => { var sub = new List<SsSchemaError>(); Check(v, a, root, path, sub); return sub; })
            .ToList();
        int pass = results.Count(r => r.Count == 0);

        if (pass == 1) return;
        if (pass > 1) { errors.Add(new(path, $"matches {pass} alternatives; exactly one must apply")); return; }

        // none matched — show the nearest miss so the report is actionable
        var nearest = results.OrderBy(r => r.Count).First();
        errors.Add(new(path, $"matches none of the {results.Count} allowed shapes; nearest wants — "
                          + string.Join("; ", nearest.Select(e => e.Message))));
    }

    /// <summary>
    /// allOf with if/then — the conditional-required rules. The if NEVER adds
    /// its own errors; it only gates the then.
    /// </summary>
    private static void CheckAllOf(JsonElement v, JsonElement s, JsonElement root, string path, List<SsSchemaError> errors)
    {
        if (!s.TryGetProperty("allOf", out var all) || all.ValueKind != JsonValueKind.Array) return;

        foreach (var rule in all.EnumerateArray())
        {
            if (rule.ValueKind != JsonValueKind.Object) continue;
            // A rule without "if" is applied as a plain allOf member. A rule with "if" but no
            // "then" does nothing.
            if (!rule.TryGetProperty("if", out var cond)) { Check(v, rule, root, path, errors); continue; }

            var probe = new List<SsSchemaError>();
            // The condition's errors go into a private list that is then discarded. An empty list
            // means the condition holds and "then" is applied.
            Check(v, cond, root, path, probe);
            if (probe.Count == 0 && rule.TryGetProperty("then", out var then))
                Check(v, then, root, path, errors);
        }
    }

    private static bool SameValue(JsonElement a, JsonElement b)
    {
        // Different kinds never match. Numbers are compared as doubles, so 1 equals 1.0. True,
        // false and null match whenever the kinds are the same.
        if (a.ValueKind != b.ValueKind && !(IsNum(a) && IsNum(b))) return false;
        return a.ValueKind switch
        {
            JsonValueKind.String  => a.GetString() == b.GetString(),
            JsonValueKind.Number  => a.GetDouble().Equals(b.GetDouble()),
            JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null => true,
            _ => a.GetRawText() == b.GetRawText(),
        };
    }

    private static bool IsNum(JsonElement e) => e.ValueKind == JsonValueKind.Number;

    /// <summary>
    /// Strings are shown without quotes; every other kind is shown as its raw JSON text.
    /// </summary>
    private static string Render(JsonElement v) => v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();

    /// <summary>
    /// The only kind that falls through here is JsonValueKind.Undefined, which is reported as
    /// "nothing".
    /// </summary>
    private static string Describe(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => "string",
        JsonValueKind.Number => "number",
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Object => "object",
        JsonValueKind.Array  => "array",
        JsonValueKind.Null   => "null",
        _ => "nothing",
    };
}
