using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aperture.Bim;

/// <summary>What a condition asks of an element. The lower-cased name is the rule file's <c>kind</c>.</summary>
public enum BimFilterKind { Everything, Model, Category, Family, Level, Workset, Phase, DesignOption, SelectionSet, View, Parameter }

/// <summary>How a condition compares. The lower-cased name is the rule file's <c>op</c>.</summary>
public enum BimFilterOp { Is, Contains, BeginsWith, EndsWith, Greater, AtLeast, Less, AtMost, HasAnyValue }

/// <summary>What a host knows of one element, for <see cref="BimFilterRules.Match"/>; a fact it has no value for is empty.</summary>
public interface IBimElementFacts
{
    string Source { get; }
    string Category { get; }
    string FamilyType { get; }
    string Level { get; }
    string Workset { get; }
    string Phase { get; }
    string DesignOption { get; }
    bool InSelectionSet(string name);
    bool VisibleInView(string view);
    string? Parameter(string name);
}

/// <summary>
/// One condition of a rule: a fact of the element compared against an operand, optionally negated.
/// </summary>
public sealed record BimFilterCondition(
    BimFilterKind Kind, string Field, string Argument, BimFilterOp Op = BimFilterOp.Is, bool Negate = false)
{
    /// <summary>True when the condition needs no per-element view or parameter read.</summary>
    public bool IsQuick => Kind is not (BimFilterKind.View or BimFilterKind.Parameter);
}

/// <summary>
/// A visibility rule: its conditions ANDed, and the category an element it claims is filed under.
/// </summary>
public sealed record BimFilterRule(string Id, IReadOnlyList<BimFilterCondition> Conditions, string Category)
{
    /// <summary>The category a rule carries to mean "this element is not under the override at all".</summary>
    public const string Exclude = "!exclude";

    /// <summary>True when the rule's category is the <c>!exclude</c> sentinel.</summary>
    public bool Excludes => string.Equals(Category, Exclude, StringComparison.Ordinal);

    /// <summary>True when every condition of the rule is quick.</summary>
    public bool IsQuick
    {
        get
        {
            foreach (var c in Conditions ?? Array.Empty<BimFilterCondition>())
            {
                if (c is not null && !c.IsQuick) return false;
            }
            return true;
        }
    }

    /// <summary>A rule of a single equality condition.</summary>
    public static BimFilterRule One(string id, BimFilterKind kind, string argument, string category) =>
        new(id, new[] { new BimFilterCondition(kind, "", argument, BimFilterOp.Is, false) }, category);

    /// <summary>Rules are equal when id, category and every condition, in order, are equal.</summary>
    public bool Equals(BimFilterRule? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (!string.Equals(Id, other.Id, StringComparison.Ordinal)) return false;
        if (!string.Equals(Category, other.Category, StringComparison.Ordinal)) return false;

        var mine = Conditions ?? Array.Empty<BimFilterCondition>();
        var theirs = other.Conditions ?? Array.Empty<BimFilterCondition>();
        if (mine.Count != theirs.Count) return false;
        for (var i = 0; i < mine.Count; i++)
        {
            if (!Equals(mine[i], theirs[i])) return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id, StringComparer.Ordinal);
        hash.Add(Category, StringComparer.Ordinal);
        foreach (var c in Conditions ?? Array.Empty<BimFilterCondition>())
            hash.Add(c);
        return hash.ToHashCode();
    }
}

/// <summary>
/// A visibility rule's verdict. As a <i>filter</i> rule the category is free text (e.g. "Electrical"); as an
/// <i>element-override graphic</i> it is a <see cref="BimElementStyle"/> id ("overdue", "hidden"), or the category
/// "!exclude" meaning the element is not under this graphic at all.
/// </summary>
public readonly record struct BimRuleMatch(bool Matched, string RuleId, string Category, int Index)
{
    /// <summary>The verdict for an element no rule claimed -- displayed as it came.</summary>
    public static BimRuleMatch None => new(false, "", "", -1);

    /// <summary>True when the matching rule's category is the <c>!exclude</c> sentinel.</summary>
    public bool Excludes => Matched && string.Equals(Category, BimFilterRule.Exclude, StringComparison.Ordinal);

    /// <summary>True when the matching rule keeps the element under its category.</summary>
    public bool Keeps => Matched && !Excludes;
}

/// <summary>
/// Visibility-rule evaluation (filter and element-override -- same shape, two meanings). Pure and synchronous:
/// given ordered rules and an element's facts, return the first match.
/// </summary>
public static class BimFilterRules
{
    // ===== Matching
    //
    // Rules are ANDed within a rule and OR-ed across rules in order -- the first match wins.

    /// <summary>
    /// The verdict for one element: the first rule whose every condition holds, with the uniform absent-fact rule --
    /// a condition on a fact the element has no value for is false.
    /// </summary>
    public static BimRuleMatch Match(IReadOnlyList<BimFilterRule> rules, IBimElementFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (rules is null || rules.Count == 0) return BimRuleMatch.None;

        for (var i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            if (rule is null) continue;
            if (!Claims(rule, facts)) continue;
            return new BimRuleMatch(true, rule.Id, rule.Category, i);
        }
        return BimRuleMatch.None;
    }

    /// <summary>True when the rule's whole condition is met by the facts; needs at least one condition and a category.</summary>
    private static bool Claims(BimFilterRule rule, IBimElementFacts facts)
    {
        if (string.IsNullOrWhiteSpace(rule.Category)) return false;
        var conditions = rule.Conditions;
        if (conditions is null || conditions.Count == 0) return false;
        foreach (var c in conditions)
        {
            if (c is null) return false;
            if (!Test(c, facts)) return false;
        }
        return true;
    }

    /// <summary>True when any rule needs a per-element fact (a parameter read or a view) rather than
    /// a quick identity read -- the host reads slow facts only when it must.</summary>
    public static bool AnySlow(IReadOnlyList<BimFilterRule>? rules)
    {
        if (rules is null) return false;
        foreach (var r in rules)
        {
            if (r is null) continue;
            if (!r.IsQuick) return true;
        }
        return false;
    }

    private static bool Test(BimFilterCondition c, IBimElementFacts facts)
    {
        var positive = Positive(c, facts);
        return c.Negate ? !positive : positive;
    }

    /// <summary>One condition without the NOT. A quick condition operand is text the member is compared against
    /// case-insensitively; a <i>selectionset</i> operand names a reusable set, a <i>view</i> operand names a 3D view,
    /// and a parameter operand is a value for the named parameter.</summary>
    private static bool Positive(BimFilterCondition c, IBimElementFacts facts)
    {
        if (c.Kind == BimFilterKind.Everything) return true;

        if (c.Kind == BimFilterKind.SelectionSet)
            // An empty argument names nothing, and names no set -- it never holds, exactly as an empty quick operand.
            return !string.IsNullOrWhiteSpace(c.Argument) && facts.InSelectionSet(c.Argument.Trim());

        if (c.Kind == BimFilterKind.View)
            return !string.IsNullOrWhiteSpace(c.Argument) && facts.VisibleInView(c.Argument.Trim());

        if (c.Kind == BimFilterKind.Parameter)
        {
            if (string.IsNullOrWhiteSpace(c.Field)) return false;
            var value = facts.Parameter(c.Field.Trim());
            if (c.Op == BimFilterOp.HasAnyValue) return !string.IsNullOrWhiteSpace(value);
            return value is not null && Compare(value, c.Argument, c.Op);
        }

        var fact = FactOf(c.Kind, facts);
        if (c.Op == BimFilterOp.HasAnyValue) return !string.IsNullOrWhiteSpace(fact);
        if (string.IsNullOrWhiteSpace(c.Argument)) return false;
        return Compare(fact, c.Argument, c.Op);
    }

    private static string FactOf(BimFilterKind kind, IBimElementFacts f) => kind switch
    {
        BimFilterKind.Model        => f.Source,
        BimFilterKind.Category     => f.Category,
        BimFilterKind.Family       => f.FamilyType,
        BimFilterKind.Level        => f.Level,
        BimFilterKind.Workset      => f.Workset,
        BimFilterKind.Phase        => f.Phase,
        BimFilterKind.DesignOption => f.DesignOption,
        _                          => "",
    };

    private static bool Compare(string fact, string operand, BimFilterOp op)
    {
        if (string.IsNullOrEmpty(fact)) return false;
        var operandTrimmed = operand.Trim();

        switch (op)
        {
            case BimFilterOp.Is:         return string.Equals(fact, operandTrimmed, StringComparison.OrdinalIgnoreCase);
            case BimFilterOp.Contains:   return fact.Contains(operandTrimmed, StringComparison.OrdinalIgnoreCase);
            case BimFilterOp.BeginsWith: return fact.StartsWith(operandTrimmed, StringComparison.OrdinalIgnoreCase);
            case BimFilterOp.EndsWith:   return fact.EndsWith(operandTrimmed, StringComparison.OrdinalIgnoreCase);
        }

        // Ordering: numeric when BOTH sides read as invariant numbers, so "900" is less than "1200".
        // Ordinal text, ignoring case, otherwise.
        var order = double.TryParse(fact, NumberStyles.Any, CultureInfo.InvariantCulture, out var a)
                 && double.TryParse(operandTrimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out var b)
            ? a.CompareTo(b)
            : string.Compare(fact, operandTrimmed, StringComparison.OrdinalIgnoreCase);

        return op switch
        {
            BimFilterOp.Greater        => order > 0,
            BimFilterOp.AtLeast        => order >= 0,
            BimFilterOp.Less           => order < 0,
            BimFilterOp.AtMost         => order <= 0,
            _                          => false,
        };
    }
}
