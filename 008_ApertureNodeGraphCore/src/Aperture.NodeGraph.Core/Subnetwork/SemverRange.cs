using System;
using System.Collections.Generic;
using System.Linq;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Minimal semver-RANGE grammar used to resolve a subnetwork node's
/// <c>SubnetworkBody.ReferencedVersion</c> when it's a range rather than a
/// pinned <c>major.minor.patch</c>. Supports:
/// <list type="bullet">
///   <item><description><c>^x.y.z</c> — compatible: same major as the base, &gt;= the base
///   (so <c>^1.4.2</c> matches <c>1.4.2</c>, <c>1.4.3</c>, <c>1.9.0</c>, but NOT <c>2.0.0</c>).</description></item>
///   <item><description><c>~x.y.z</c> — same major and minor as the base, &gt;= the base.</description></item>
///   <item><description>Comparator sets — whitespace-separated comparators, e.g.
///   <c>&gt;=1.4.0 &lt;2.0.0</c>, <c>&lt;2.0.0</c>, <c>=1.4.2</c>.</description></item>
/// </list>
/// Pre-release/build metadata is not supported (treated as an unparseable version) — module
/// versions in this engine are plain <c>major.minor.patch</c>.
/// </summary>
public static class SemverRange
{
    /// <summary>
    /// Parse a plain <c>major.minor.patch</c> version. Returns <c>false</c> for anything that
    /// isn't exactly three non-negative integers separated by dots.
    /// </summary>
    public static bool TryParseVersion(
        string? version,

        out (int Major, int Minor, int Patch) parsed
    )
    {
        parsed = default;

        if (string.IsNullOrWhiteSpace(version))
            return false;

        // Only the whole string is trimmed. A suffixed version such as "1.4.2-rc" fails because
        // "2-rc" is not an integer.
        var parts = version.Trim().Split('.');

        if (parts.Length != 3)
            return false;

        if (!int.TryParse(parts[0], out var major) || major < 0)
            return false;

        if (!int.TryParse(parts[1], out var minor) || minor < 0)
            return false;

        if (!int.TryParse(parts[2], out var patch) || patch < 0)
            return false;

        parsed = (major, minor, patch);

        return true;
    }

    /// <summary>
    /// Lexicographic (major, minor, patch) comparison. Returns a negative value, zero or a positive
    /// value the same way <see cref="IComparable{T}.CompareTo"/> does.
    /// </summary>
    public static int Compare(
        (int Major, int Minor, int Patch) a,

        (int Major, int Minor, int Patch) b
    )
    {
        // Only the sign of the result is meaningful; the magnitude is a component difference.
        if (a.Major != b.Major)
            return a.Major - b.Major;

        if (a.Minor != b.Minor)
            return a.Minor - b.Minor;

        return a.Patch - b.Patch;
    }

    /// <summary>
    /// True if <paramref name="spec"/> looks like a range rather than a bare version.
    /// Used by the module resolver to decide whether to run the range resolver or the
    /// pinned-version fast path.
    /// </summary>
    public static bool IsRange(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec))
            return false;

        var t = spec.Trim();

        // Any leading operator, or an inner space, counts as a range. A bare "1.4.2" takes the
        // exact-folder path, while "=1.4.2" goes through range resolution and picks the same
        // folder.
        return t.StartsWith("^", StringComparison.Ordinal)
            || t.StartsWith("~", StringComparison.Ordinal)
            || t.StartsWith(">", StringComparison.Ordinal)
            || t.StartsWith("<", StringComparison.Ordinal)
            || t.StartsWith("=", StringComparison.Ordinal)
            || t.Contains(' ');
    }

    /// <summary>
    /// True if the literal semver <paramref name="version"/> satisfies <paramref name="range"/>.
    /// An unparseable <paramref name="version"/> never satisfies.
    /// A bare version (no range operators) is treated as an exact match, so callers can feed
    /// pinned versions and ranges through the same API.
    /// </summary>
    public static bool Satisfies(string? version, string? range)
    {
        if (!TryParseVersion(version, out var v))
            return false;

        // A null or blank range fails here, so nothing satisfies it. A bare version becomes an
        // exact comparator.
        return TryBuildPredicate(range, out var pred) && pred!(v);
    }

    /// <summary>
    /// Resolve the highest available STABLE (non-suffixed) version satisfying a semver range against
    /// the provided candidate version folder names. Returns
    /// <c>null</c> when nothing satisfies the range.
    /// </summary>
    public static string? ResolveHighest(string range, IEnumerable<string> available)
    {
        if (!TryBuildPredicate(range, out var pred))
            return null;

        (int Major, int Minor, int Patch)? best = null;
        string? bestName = null;

        // Unparseable names are skipped. Only a strictly greater tuple replaces the best, so for
        // equal tuples (e.g. "01.4.2" and "1.4.2") the first one seen is kept.
        foreach (var name in available)
        {
            if (TryParseVersion(name, out var candidate) && pred!(candidate))
            {
                if (best is null || Compare(candidate, best.Value) > 0)
                {
                    best = candidate;
                    bestName = name;
                }
            }
        }

        return bestName;
    }

    /// <summary>
    /// Build a predicate from a range spec. Handles:
    ///   <c>^x.y.z</c>  → compatible (same major, &gt;= base);
    ///   <c>~x.y.z</c>  → same major and minor, &gt;= base;
    ///   <c>=x.y.z</c>  → exact;
    ///   bare <c>x.y.z</c> → exact;
    ///   comparator lists (space-separated; all must hold).
    /// </summary>
    private static bool TryBuildPredicate(string? range, out Func<(int Major, int Minor, int Patch), bool>? predicate)
    {
        // The default predicate rejects everything, so a failed build never leaves the caller with
        // a null predicate.
        predicate = _ => false;

        if (string.IsNullOrWhiteSpace(range))
            return false;

        var r = range.Trim();

        // ^ range: >= base, same major.
        if (r.StartsWith("^", StringComparison.Ordinal))
        {
            if (!TryParseVersion(r[1..], out var baseV))
                return false;

            // ^1.4.2 matches 1.4.2 through 1.x.y but not 2.0.0. Only the major is pinned, so
            // ^0.2.3 also matches 0.9.0.
            predicate = v => Compare(v, baseV) >= 0 && v.Major == baseV.Major;

            return true;
        }

        // ~ range: >= base, same major AND same minor.
        if (r.StartsWith("~", StringComparison.Ordinal))
        {
            if (!TryParseVersion(r[1..], out var baseV))
                return false;

            // ~1.4.2 matches 1.4.2 and 1.4.9 but not 1.5.0.
            predicate = v =>
                Compare(v, baseV) >= 0 && v.Major == baseV.Major && v.Minor == baseV.Minor;

            return true;
        }

        // Comparator sets separated by whitespace. Catches bare versions (=x.y.z) and op-prefixed
        // comparators (>=1.0.0 <2.0.0 etc.).
        var tokens = r.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Every comparator must hold, e.g. ">=1.4.0 <2.0.0". A single unparseable token rejects
        // the whole range. Only spaces separate tokens.
        var comparators = new List<Func<(int Major, int Minor, int Patch), bool>>();

        foreach (var tok in tokens)
        {
            if (!TryParseComparator(tok, out var pred))
                return false;

            comparators.Add(pred!);
        }

        if (comparators.Count == 0)
            return false;

        predicate = v => comparators.All(c => c(v));

        return true;
    }

    /// <summary>
    /// Parse one range comparator (<c>&gt;=</c> / <c>&lt;=</c> / <c>&gt;</c> / <c>&lt;</c> / <c>=</c>
    /// prefixed version, or a bare version meaning exact).
    /// </summary>

    private static bool TryParseComparator(string token, out Func<(int Major, int Minor, int Patch), bool>? comparator)
    {
        comparator = _ => false;

        string op;
        string rest;

        // Two-character operators must be tested first. Otherwise ">=1.0.0" would match ">" and
        // leave "=1.0.0", which does not parse.
        if (token.StartsWith(">=", StringComparison.Ordinal))       { op = ">="; rest = token[2..]; }
        else if (token.StartsWith("<=", StringComparison.Ordinal))  { op = "<="; rest = token[2..]; }
        else if (token.StartsWith(">", StringComparison.Ordinal))  { op = ">"; rest = token[1..]; }
        else if (token.StartsWith("<", StringComparison.Ordinal))  { op = "<"; rest = token[1..]; }
        else if (token.StartsWith("=", StringComparison.Ordinal))  { op = "="; rest = token[1..]; }
        else                                                     { op = "="; rest = token; }

        // An operator separated from its version, as in "> 1.0.0", becomes the token ">" with an
        // empty rest, and fails here.
        if (!TryParseVersion(rest, out var refV))
            return false;

        comparator = op switch
        {
            ">=" => v => Compare(v, refV) >= 0,
            "<=" => v => Compare(v, refV) <= 0,
            ">" => v => Compare(v, refV) > 0,
            "<" => v => Compare(v, refV) < 0,
            "=" => v => Compare(v, refV) == 0,
            _ => _ => false,
        };

        return true;
    }
}
