using System.Text;
using System.Text.Json.Nodes;

namespace Aperture.Bim;

/// <summary>
/// The per-category tally Cull stamps on the document after a run, so Inspect can mark a stale classification without
/// re-scanning the model.
///
/// <para>The one non-obvious fact here: it records each category's SIGNATURE, not just its count, and uses a count of zero to mean "this
/// category WAS swept and held nothing" rather than "this category was never classified". Without that, adding a rule would leave the old
/// counts standing and the sidebar would keep reporting the old number after a rule changed.</para>
///
/// <para>Round-tripping a disappeared document is safe: a document that comes back without the stamp reads as <see cref="None"/>, never as
/// "everything classified, nothing leftover".</para>
/// </summary>
public sealed record BimSceneTally(
    IReadOnlyDictionary<string, BimCategoryTally> ByCategory,
    int Unassigned,
    IReadOnlyList<string> UnassignedSources)
{
    /// <summary>The document key the tally is stamped under. One stamp per document, like the other <c>Aperture::*</c> keys.</summary>
    public const string DocStringKey = "Aperture::BimTally";

    /// <summary>No swept category at all, and nothing unassigned. The reading for a document Cull has never run on, and for one where it swept edges only.</summary>
    public static BimSceneTally None { get; } = new(
        new Dictionary<string, BimCategoryTally>(StringComparer.Ordinal), 0, Array.Empty<string>());

    /// <summary>
    /// Fill each swept category's signature in from the rules ASKING for it. Every category gets its own signature, including ones no
    /// rule claims, because a category that was swept and held nothing is the state Inspect must be able to tell apart from one that was
    /// never swept at all. Computing this at RECORD time rather than READ time is what makes it the assigning rules' signature alone.
    /// </summary>
    public BimSceneTally WithSignatures(IReadOnlyList<BimFilterRule> rules)
    {
        // Keep the ordinal comparer here, so the keys compare the same way as in None and in
        // FromJson.
        var filled = new Dictionary<string, BimCategoryTally>(StringComparer.Ordinal);
        foreach (var (category, tally) in ByCategory)
            filled[category] = tally with { Signature = SignatureFor(rules, category) };
        return this with { ByCategory = filled };
    }

    /// <summary>
    /// The signature a category carries: the FNV-1a digest of the canonical JSON of the rules that ask for this category,
    /// and <c>""</c> when no rule asks for the category. Hashing the category's own rules rather than the whole ruleset is what lets
    /// order-only reclassifies survive: editing a rule of another category leaves this digest untouched.
    /// </summary>
    public static string SignatureFor(IReadOnlyList<BimFilterRule> rules, string category)
    {
        // A null rule list counts as empty, so every category then gets the "" signature. Matching
        // is ordinal, so a rule whose category differs only in case does not count toward this
        // one.
        var own = (rules ?? Array.Empty<BimFilterRule>()).Where(r => string.Equals(r.Category, category, StringComparison.Ordinal)).ToList();
        return own.Count == 0 ? "" : BimFilterRulesJson.Fnv1a(BimFilterRulesJson.ToJson(own));
    }

    // --- JSON round-trip ---------------------------------------------------------------------------------------------

    public string ToJson()
    {
        // An object of objects rather than an id-to-number map, so the signature has somewhere to live.
        var categories = new JsonObject();
        foreach (var (category, tally) in ByCategory)
            categories[category] = new JsonObject { ["n"] = tally.Count, ["sig"] = tally.Signature };
        var unassignedSources = new JsonArray();
        foreach (var source in UnassignedSources)
            unassignedSources.Add(source);
        var root = new JsonObject
        {
            ["categories"] = categories,
            ["unassigned"] = new JsonObject { ["n"] = Unassigned, ["sources"] = unassignedSources },
        };
        // The output is compact, e.g.
        // {"categories":{"Walls":{"n":3,"sig":"…"}},"unassigned":{"n":0,"sources":[]}}.
        return root.ToJsonString();
    }

    /// <summary>Parse a tally back out of its stamped JSON. Anything unreadable reads as <see cref="None"/>.</summary>
    public static BimSceneTally FromJson(string json)
    {
        // Null or blank input returns None without calling the parser.
        if (string.IsNullOrWhiteSpace(json)) return None;
        // Only JsonException is caught, and malformed text reads as None.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A root that is an array or a scalar is not a tally.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return None;

            var byCategory = new Dictionary<string, BimCategoryTally>(StringComparer.Ordinal);
            if (doc.RootElement.TryGetProperty("categories", out var cats) && cats.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var node in cats.EnumerateObject())
                {
                    if (node.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    // An entry without an integer "n" is dropped, not read as zero, because zero
                    // means the category was swept and held nothing. A fractional or out-of-range
                    // count is dropped the same way.
                    if (!node.Value.TryGetProperty("n", out var n) || !n.TryGetInt32(out var count)) continue;
                    // A missing or non-string "sig" reads as "", the same as a category no rule
                    // asks for.
                    var signature = node.Value.TryGetProperty("sig", out var sig) && sig.ValueKind == System.Text.Json.JsonValueKind.String ? sig.GetString() ?? "" : "";
                    // If the stamp repeats a category name, the last entry wins.
                    byCategory[node.Name] = new BimCategoryTally(count, signature);
                }
            }

            var unassigned = 0;
            var sources = new List<string>();
            if (doc.RootElement.TryGetProperty("unassigned", out var un) && un.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // An unassigned count that is missing or not an integer stays 0.
                if (un.TryGetProperty("n", out var n) && n.TryGetInt32(out var parsed)) unassigned = parsed;
                // Empty and non-string source entries are skipped, so a round-trip can shorten the
                // list.
                if (un.TryGetProperty("sources", out var srcs) && srcs.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var entry in srcs.EnumerateArray())
                        if (entry.ValueKind == System.Text.Json.JsonValueKind.String && entry.GetString() is { Length: > 0 } s)
                            sources.Add(s);
            }
            return new BimSceneTally(byCategory, unassigned, sources);
        }
        catch (System.Text.Json.JsonException) { return None; }
    }
}
