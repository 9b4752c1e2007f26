using System.Text;
using System.Text.Json;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// The validation gate for a module's colocated UI assets.
///
/// A node-graph module may ship an <c>assets/</c> folder whose content
/// ends up in the studio's page, so isolation is checked before the
/// module is installed — a module that ships unscoped CSS or a missing
/// entry point is reported here. This type knows nothing about versions
/// or modules beyond their name; it just checks an assets directory and
/// reports problems.
///
/// Rules:
///  * the entry point named by <c>module-ui.json</c> (default
///    <c>index.js</c>) must exist;
///  * every CSS selector must be namespaced under the module's own
///    class prefix — no bare element selectors, no IDs, no wildcard,
///    and (inside <c>@media</c> / <c>@supports</c>) no unnamespaced
///    rules either. <c>@keyframes</c> bodies hold percentage steps,
///    not selectors, so they're exempt.
/// </summary>
public static class ModuleAssetGate
{
    /// <summary>The class prefix every rule must live under.</summary>
    public static string ClassPrefixFor(string moduleName)
        => "mod-" + Sanitise(moduleName);

    /// <summary>
    /// Validate an assets directory. Returns the list of problems
    /// (empty = passes). A missing or empty directory is not itself a
    /// problem — a module without assets simply skips the gate.
    /// </summary>
    public static IReadOnlyList<string> Validate(string? assetsDir, string moduleName)
    {
        var problems = new List<string>();
        // A missing assets folder yields an empty list, which callers treat as a pass. Only an
        // existing folder is checked.
        if (string.IsNullOrWhiteSpace(assetsDir) || !Directory.Exists(assetsDir))
            return problems;

        // The entry check runs before any stylesheet is read, so its problem is always first in
        // the list.
        CheckEntry(assetsDir, problems);

        var prefix = ClassPrefixFor(moduleName);
        // Stylesheets in subfolders are checked too. Messages use the path relative to the assets
        // folder.
        foreach (var cssFile in Directory.GetFiles(assetsDir, "*.css", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(assetsDir, cssFile);
            string css;
            // An unreadable file is reported and skipped instead of aborting, so the remaining
            // stylesheets are still checked.
            try { css = File.ReadAllText(cssFile); }
            catch (Exception e) { problems.Add($"{rel}: could not be read ({e.Message})."); continue; }

            foreach (var selector in UnnamespacedSelectors(css, prefix))
                problems.Add($"{rel}: selector '{selector}' is outside the module's namespace — every selector must start with '.{prefix}'.");
        }
        return problems;
    }

    private static void CheckEntry(string assetsDir, List<string> problems)
    {
        var entry = "index.js";
        var manifest = Path.Combine(assetsDir, "module-ui.json");
        if (File.Exists(manifest))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                if (doc.RootElement.TryGetProperty("entry", out var e) && e.ValueKind == JsonValueKind.String)
                    entry = e.GetString() ?? entry;
            }
            catch (Exception e)
            {
                problems.Add($"module-ui.json is not valid JSON ({e.Message}).");
                // With an unparsable manifest the real entry name is unknown, so the existence
                // check is skipped rather than reported against index.js.
                return;
            }
        }
        if (!File.Exists(Path.Combine(assetsDir, entry)))
            problems.Add($"entry point '{entry}' does not exist in assets/.");
    }

    /// <summary>
    /// Return the selectors in <paramref name="css"/> that are NOT
    /// namespaced under <paramref name="classPrefix"/>. Tracks brace
    /// depth so a rule nested inside <c>@media</c> / <c>@supports</c>
    /// is still checked, while <c>@keyframes</c> steps are skipped.
    /// </summary>
    public static IReadOnlyList<string> UnnamespacedSelectors(string css, string classPrefix)
    {
        var bad = new List<string>();
        // Comments are removed first so braces, semicolons or commas inside them cannot shift
        // depth or split selectors.
        var s = StripComments(css);

        // depth tracking: at each '{', the text accumulated since the
        // last '}' / ';' is that block's head (at-rule selectors).
        var head = new StringBuilder();
        // -1 means not inside a skipped at-rule body. Otherwise it holds that body's depth, and
        // every brace inside is ignored until the matching close.
        int keyframesDepth = -1;
        int depth = 0;

        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == '{')
            {
                depth++;
                var h = head.ToString().Trim();
                head.Clear();

                if (keyframesDepth < 0)
                {
                    if (h.StartsWith("@", StringComparison.Ordinal))
                    {
                        // An at-rule block. @keyframes holds percentage
                        // steps — skip its entire body. Other at-rules
                        // (@media, @supports, @container, @layer) hold
                        // nested selector rules — keep checking inside.
                        if (!IsConditionalGroup(h))
                            keyframesDepth = depth;
                    }
                    else
                    {
                        foreach (var sel in SplitSelectors(h))
                            if (!IsNamespaced(sel, classPrefix))
                                bad.Add(sel);
                    }
                }
            }
            else if (ch == '}')
            {
                // This compares before decrementing, because keyframesDepth was recorded after the
                // opening brace's increment.
                if (keyframesDepth == depth) keyframesDepth = -1;
                depth--;
                // Declarations gathered inside a rule are discarded here, so they never become
                // part of the next selector head.
                head.Clear();
            }
            else if (ch == ';' && depth == 0)
            {
                head.Clear();   // a top-level at-rule statement, e.g. @import
            }
            else
            {
                head.Append(ch);
            }
        }
        return bad;
    }

    /// <summary>
    /// At-rules whose body contains nested selector rules and must
    /// therefore be checked (as opposed to <c>@keyframes</c>, whose
    /// body is percentage steps with no selectors to namespace).
    /// </summary>
    private static bool IsConditionalGroup(string atRule)
    {
        var name = atRule.Split(new[] { ' ', '(', '\t', '\r', '\n' }, 2)[0];
        return name.Equals("@media", StringComparison.OrdinalIgnoreCase)
            || name.Equals("@supports", StringComparison.OrdinalIgnoreCase)
            || name.Equals("@layer", StringComparison.OrdinalIgnoreCase)
            || name.Equals("@container", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A selector is namespaced when it starts with the module's class
    /// at a compound boundary — <c>.prefix</c> must be followed by
    /// whitespace, a combinator, another class/attribute/pseudo, a dash,
    /// or the end of the selector. That rejects an unrelated class which
    /// merely shares the prefix as a string.
    /// </summary>
    private static bool IsNamespaced(string selector, string classPrefix)
    {
        var t = selector.Trim();
        var prefix = "." + classPrefix;
        if (!t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // With prefix mod-foo, ".mod-foo" and ".mod-foo .title" pass, while ".mod-food" fails
        // because 'd' does not end the compound.
        if (t.Length == prefix.Length) return true;   // bare .mod-x
        return t[prefix.Length] switch
        {
            ' ' or '\t' or '\r' or '\n' or '.' or ':' or '[' or '>' or '+' or '~' or '-' => true,
            _ => false,
        };
    }

    /// <summary>Split a (possibly comma-separated) selector list while
    /// leaving commas inside parentheses alone (e.g. <c>:is(a, b)</c>).</summary>
    private static IEnumerable<string> SplitSelectors(string head)
    {
        int depth = 0;
        var current = new StringBuilder();
        foreach (var ch in head)
        {
            // Parentheses are counted so that ":is(a, b)" stays one selector.
            if (ch == '(') depth++;
            else if (ch == ')') depth--;

            if (ch == ',' && depth == 0)
            {
                var part = current.ToString().Trim();
                if (part.Length > 0) yield return part;
                current.Clear();
            }
            else current.Append(ch);
        }
        var last = current.ToString().Trim();
        if (last.Length > 0) yield return last;
    }

    private static string StripComments(string css)
    {
        var sb = new StringBuilder(css.Length);
        for (var i = 0; i < css.Length; i++)
        {
            if (css[i] == '/' && i + 1 < css.Length && css[i + 1] == '*')
            {
                var end = css.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unterminated comment drops everything after it.
                if (end < 0) break;
                // end + 1 points at the closing '/', and the loop's i++ steps past it.
                i = end + 1;
            }
            else sb.Append(css[i]);
        }
        return sb.ToString();
    }

    private static string Sanitise(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var raw in s)
        {
            var c = char.ToLowerInvariant(raw);
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
        }
        // Only ASCII letters and digits survive; others are dropped, not replaced. "My Node-2"
        // gives "mynode2", so the prefix is "mod-mynode2". A name with none of them gives "mod-x".
        return sb.Length == 0 ? "x" : sb.ToString();
    }
}
