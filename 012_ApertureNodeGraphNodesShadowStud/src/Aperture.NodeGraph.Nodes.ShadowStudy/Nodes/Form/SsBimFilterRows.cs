using System.Text;
using System.Text.Json;
using Aperture.Bim;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

internal static class SsBimFilterRows
{
  internal readonly record struct Category(string Key, string Label, string Colour);

  internal static List<Category> ParseCategories(string json)
  {
    var result = new List<Category>();
    if (string.IsNullOrWhiteSpace(json)) return result;
    JsonDocument doc;
    // Malformed JSON gives an empty list, not an exception. Only JsonException is caught.
    try { doc = JsonDocument.Parse(json); }
    catch (JsonException) { return result; }
    using (doc)
    {
      if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
      foreach (var item in doc.RootElement.EnumerateArray())
      {
        if (item.ValueKind != JsonValueKind.Object) continue;
        var key = Str(item, "key");
        // An entry with no string key is dropped. A blank label falls back to the key, and a
        // missing colour becomes "".
        if (key.Length == 0) continue;
        var label = Str(item, "label");
        result.Add(new Category(key, label.Length == 0 ? key : label, Str(item, "colour")));
      }
    }
    return result;
  }

  /// <summary>
  /// An absent, non-string or null property all read as "".
  /// </summary>
  private static string Str(JsonElement item, string name)
    => item.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
      ? el.GetString() ?? "" : "";

  // The category rows the picker's rule builder offers: key · label · colour,
  // plus the rule indexes each category owns — a list, because several rules
  // can feed one category.
  internal static List<object> BuildCategories(
    IReadOnlyList<BimFilterRule> rules, List<Category> categories, BimSceneTally? tally = null)
  {
    var claims = new Dictionary<string, List<int>>(StringComparer.Ordinal);
    for (int i = 0; i < rules.Count; i++)
    {
      // Every leave-out rule pools under the one "!exclude" key whatever its Category, and a rule
      // with a blank category joins no row. For example, rules [Mass, exclude, Mass] give "Mass" →
      // [0, 2] and "!exclude" → [1].
      var key = rules[i].Excludes ? "!exclude" : rules[i].Category ?? "";
      if (key.Length == 0) continue;
      if (!claims.TryGetValue(key, out var owned)) claims[key] = owned = new List<int>();
      owned.Add(i);
    }
    var known = new Dictionary<string, Category>(StringComparer.Ordinal);
    // If two categories share a key, the last one wins this lookup.
    foreach (var c in categories) known[c.Key] = c;

    var result = new List<object>();
    // The claimed ones first, by where they sit — that is the point of the card.
    foreach (var key in claims.Keys.OrderBy(k => claims[k][0]).ToList())
    {
      // Ties cannot happen here, because each rule index belongs to exactly one key, so ordering
      // by the first index is a total order.
      known.TryGetValue(key, out var cat);
      result.Add(CategoryRow(key, cat, claims[key], rules, tally, ordered: true));
    }
    // Then the rest, on offer: a category with no rule is still a shelf worth having.
    foreach (var c in categories)
      if (!claims.ContainsKey(c.Key))
        result.Add(CategoryRow(c.Key, c, new List<int>(), rules, tally, ordered: false));
    return result;
  }

  private static Dictionary<string, object?> CategoryRow(
    string key, Category cat, List<int> ruleIndexes,
    IReadOnlyList<BimFilterRule> rules, BimSceneTally? tally, bool ordered)
  {
    // This sentinel must match the key BuildCategories pools leave-out rules under, or the
    // excluded row loses its wording.
    var excludes = key == "!exclude";
    // A key missing from the categories leaves cat as the default struct, whose Key is null, so
    // the row counts as unknown and takes its label from the layer name.
    bool known = excludes || cat.Key is { Length: > 0 };
    // The host's tally, when it has one, is matched by key. Null when there is
    // no tally, or none for this shelf: no count, rather than a false zero.
    BimCategoryTally? mine = null;
    // Matched by the exact key, the same ordinal comparison the claims use.
    if (tally is not null && tally.ByCategory.TryGetValue(key, out var counted)) mine = counted;
    return new Dictionary<string, object?>
    {
      ["key"] = key,
      ["label"] = excludes ? "Not part of the study"
        : known ? cat.Label : BimLayerNaming.ForRole(key),
      ["colour"] = excludes ? null : NullIfBlank(cat.Colour),
      ["known"] = known,
      ["excludes"] = excludes,
      // The layer a part bound to this category sorts onto — one naming rule,
      // one place (BimLayerNaming), so the picker can say where the part goes.
      ["layer"] = excludes ? "" : BimLayerNaming.ForRole(key),
      ["rules"] = ruleIndexes.Select(i => (object)i).ToList(),
      ["ordered"] = ordered,
      ["count"] = mine?.Count,
      // Distinct from a null count: here the count holds, but belongs to an
      // arrangement of rules that is no longer what is described.
      ["countStale"] = mine is not null
        && !string.Equals(mine.Signature,
          BimSceneTally.SignatureFor(rules, key), StringComparison.Ordinal),
    };
  }

  private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

  // What can be asked of a rule, and what each thing asked of it is called in
  // the picker's own words.
  internal static List<object> Kinds() => KindTable.Select(k => (object)new Dictionary<string, object?>
  {
    // Keys are lower-cased enum names, the same form the conditions in Build use, so the two can
    // be compared directly.
    ["key"] = k.Kind.ToString().ToLowerInvariant(),
    ["label"] = k.Label,
    ["hint"] = k.Hint,
    ["slow"] = k.Kind is BimFilterKind.Parameter or BimFilterKind.View,
    ["needsField"] = k.Kind == BimFilterKind.Parameter,
    ["needsArgument"] = k.Kind != BimFilterKind.Everything,
  }).ToList();

  internal static List<object> Ops() => OpTable.Select(o => (object)new Dictionary<string, object?>
  {
    // Lower-cased in the same way as the conditions' "op".
    ["key"] = o.Op.ToString().ToLowerInvariant(),
    ["label"] = o.Label,
    // The negated reading, for "leave out"; absent for the comparisons.
    ["notLabel"] = o.Op is BimFilterOp.Greater or BimFilterOp.AtLeast
      or BimFilterOp.Less or BimFilterOp.AtMost
      ? null : NegatedLabelOf(o.Op),
  }).ToList();

  // A table of name → values, parsed into plain data. Empty or unreadable is
  // a table of nothing.
  internal static Dictionary<string, List<string>> ParseValues(string json)
  {
    var sets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    if (string.IsNullOrWhiteSpace(json)) return sets;
    try
    {
      using var doc = JsonDocument.Parse(json);
      if (doc.RootElement.ValueKind != JsonValueKind.Object) return sets;
      foreach (var prop in doc.RootElement.EnumerateObject())
      {
        if (prop.Value.ValueKind != JsonValueKind.Array) continue;
        var names = prop.Value.EnumerateArray()
          .Where(v => v.ValueKind == JsonValueKind.String)
          .Select(v => v.GetString() ?? "")
          .Where(v => v.Length > 0)
          .ToList();
        // Non-string and empty entries are skipped. A name left with nothing is omitted, and a
        // repeated name keeps its last array.
        if (names.Count > 0) sets[prop.Name] = names;
      }
    }
    catch (JsonException) { /* a table we cannot read is a table of nothing */ }
    return sets;
  }

  internal static List<object> Build(IReadOnlyList<BimFilterRule> rules, List<Category> categories)
  {
    var known = new HashSet<string>(categories.Select(c => c.Key), StringComparer.Ordinal);
    var label = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var cat in categories) label[cat.Key] = cat.Label;
    // The index is the rule's position in the list, the same index BuildCategories records in a
    // category's "rules".
    return rules.Select((rule, index) =>
    {
      var excludes = rule.Excludes;
      // Category! is only dereferenced below after this check, or after excludes, has ruled out a
      // blank category.
      var incomplete = string.IsNullOrWhiteSpace(rule.Category);
      return (object)new Dictionary<string, object?>
      {
        ["id"] = rule.Id,
        ["index"] = index,
        ["category"] = rule.Category,
        ["categoryLabel"] = excludes ? "Leave out"
          : incomplete ? ""
          : label.TryGetValue(rule.Category!, out var l) ? l : rule.Category,
        ["excludes"] = excludes,
        ["incomplete"] = incomplete,
        ["known"] = excludes || incomplete || known.Contains(rule.Category!),
        // Where a part bound to this rule will sort — one naming rule, one
        // place, so the picker cannot disagree with the Category node.
        ["layer"] = excludes || incomplete ? "" : BimLayerNaming.ForRole(rule.Category!),
        ["slow"] = !rule.IsQuick,
        ["conditions"] = rule.Conditions
          .Where(c => c is not null)
          .Select(c => (object)new Dictionary<string, object?>
          {
            ["kind"] = c.Kind.ToString().ToLowerInvariant(),
            ["field"] = c.Field,
            ["arg"] = c.Argument,
            ["op"] = c.Op.ToString().ToLowerInvariant(),
            ["not"] = c.Negate,
          })
          .ToList(),
        ["summary"] = Describe(rule),
      };
    }).ToList();
  }

  // The picker's words. One table, read two ways, so the word on the row is
  // always the word the sentence uses.
  internal static string LabelOf(BimFilterKind kind)
    => KindTable.FirstOrDefault(k => k.Kind == kind).Label ?? kind.ToString();

  /// <summary>
  /// A missing op yields the default tuple, whose Label is null, so the enum name is shown instead
  /// of nothing.
  /// </summary>
  internal static string LabelOf(BimFilterOp op)
    => OpTable.FirstOrDefault(o => o.Op == op).Label ?? op.ToString();

  // Negation is its own word — "does not contain", not "does contain".
  internal static string NegatedLabelOf(BimFilterOp op)
    => NotTable.FirstOrDefault(p => p.Op == op).Label ?? "not " + LabelOf(op);

  // Everything asks no value; a parameter needs its name; for the rest, a
  // value to match against must have been typed, unless the verb asks none.
  private static bool IsStated(BimFilterCondition c)
    => c.Kind == BimFilterKind.Everything
      || (c.Kind == BimFilterKind.Parameter
        ? !string.IsNullOrWhiteSpace(c.Field)
        : c.Op == BimFilterOp.HasAnyValue || !string.IsNullOrWhiteSpace(c.Argument));

  internal static string Describe(BimFilterRule rule)
  {
    if (rule.Conditions is null || rule.Conditions.Count == 0)
      return "This rule is empty, so it selects nothing.";
    // Only stated conditions count towards finishing. Once one is stated, every non-null condition
    // is described, unstated ones included.
    int stated = rule.Conditions.Count(c => c is not null && IsStated(c));
    if (stated == 0)
      return string.IsNullOrWhiteSpace(rule.Category)
        ? "Not finished — choose what to match, and what those things are."
        : "Not finished — choose what to match.";
    var sb = new StringBuilder();
    for (int i = 0; i < rule.Conditions.Count; i++)
    {
      var c = rule.Conditions[i];
      if (c is null) continue;
      // Conditions are joined with "and", and each clause follows the row's own order.
      if (i > 0) sb.Append(" and ");
      if (c.Kind == BimFilterKind.Everything) sb.Append("everything");
      else
      {
        // A parameter with no field name still gets a readable subject instead of an empty word.
        sb.Append(c.Kind == BimFilterKind.Parameter
          ? (string.IsNullOrWhiteSpace(c.Field) ? "a parameter" : c.Field.Trim())
          : LabelOf(c.Kind).ToLowerInvariant());
        sb.Append(' ');
        sb.Append(c.Negate ? NegatedLabelOf(c.Op) : LabelOf(c.Op));
        // Has-any-value never shows an argument. Other arguments are trimmed and quoted, so Level,
        // Is, "  L2 " reads: level is "L2".
        if (c.Op != BimFilterOp.HasAnyValue && !string.IsNullOrWhiteSpace(c.Argument))
          sb.Append(" \"").Append(c.Argument.Trim()).Append('"');
      }
    }
    // An unfinished category is reported after the conditions, so the sentence still says what
    // would be matched.
    if (string.IsNullOrWhiteSpace(rule.Category))
      sb.Append(" — but nothing is chosen for these yet, so this rule does nothing.");
    return sb.ToString();
  }

  /// <summary>
  /// This order is the order Kinds() offers. Everything sits last because it matches whatever is
  /// left.
  /// </summary>
  private static readonly (BimFilterKind Kind, string Label, string Hint)[] KindTable =
  {
    (BimFilterKind.Model, "Model", "The host model, or a linked one, by name."),
    (BimFilterKind.Category, "Category", "A Revit category — Walls, Mass, Toposolid."),
    (BimFilterKind.Family, "Family or type", "The family or type name."),
    (BimFilterKind.Level, "Level", "The level an element belongs to."),
    (BimFilterKind.Workset, "Workset", "A user workset."),
    (BimFilterKind.Phase, "Phase", "The phase an element was created in."),
    (BimFilterKind.DesignOption, "Design option", "One design option — a scheme, not an era."),
    (BimFilterKind.SelectionSet, "Selection set", "A saved selection set. A snapshot: elements added later are not in it."),
    (BimFilterKind.View, "Visible in view", "Everything a named view shows. Masses are hidden by default in Revit."),
    (BimFilterKind.Parameter, "Parameter", "A parameter on the element, compared by value."),
    (BimFilterKind.Everything, "Everything", "Matches everything. The last row — what to do with whatever is left."),
  };

  private static readonly (BimFilterOp Op, string Label)[] OpTable =
  {
    (BimFilterOp.Is, "is"),
    (BimFilterOp.Contains, "contains"),
    (BimFilterOp.BeginsWith, "begins with"),
    (BimFilterOp.EndsWith, "ends with"),
    (BimFilterOp.Greater, "is greater than"),
    (BimFilterOp.AtLeast, "is at least"),
    (BimFilterOp.Less, "is less than"),
    (BimFilterOp.AtMost, "is at most"),
    (BimFilterOp.HasAnyValue, "has any value"),
  };

  // The negated reading of each op.
  private static readonly (BimFilterOp Op, string Label)[] NotTable =
  {
    (BimFilterOp.Is, "is not"),
    (BimFilterOp.Contains, "does not contain"),
    (BimFilterOp.BeginsWith, "does not begin with"),
    (BimFilterOp.EndsWith, "does not end with"),
    (BimFilterOp.Greater, "is not greater than"),
    (BimFilterOp.AtLeast, "is not at least"),
    (BimFilterOp.Less, "is not less than"),
    (BimFilterOp.AtMost, "is not at most"),
    (BimFilterOp.HasAnyValue, "has no value"),
  };
}
