using System.Text.Json;

namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Result of a <see cref="ISeedableFormNode"/> seeding hook.
/// </summary>
public readonly record struct FormValueSeed(string NodeId, object? Value)
{
    /// <summary>The per-node form/parameter dictionary key the value binds to — a node's declared <c>ParamName</c>/<c>ParamId</c>, not necessarily its own node id.</summary>
    public string NodeId { get; init; } = NodeId;

    /// <summary>The committed value to record into the session seed dictionary.</summary>
    public object? Value { get; init; } = Value;
}

/// <summary>
/// Shared conversions for <see cref="ISeedableFormNode.SeedForm"/> hooks, so core framework / host nodes don't duplicate them.
/// </summary>
public static class FormValueSeeding
{
    /// <summary>
    /// Renders a raw element type as text matching what <c>input.Value</c>
    /// would have supplied at execute time — the commit's one resting
    /// representation. Host-parse hooks convert the stored text to the
    /// declared type; raw overrides that already hold the declared type pass
    /// through the same conversion unchanged.
    /// </summary>
    public static string? AsText(object? value) => value switch
    {
        null => null,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } json => json.GetString(),
        JsonElement { ValueKind: JsonValueKind.Null } => null,
        JsonElement json => json.GetRawText(),
        _ => value.ToString()
    };

    /// <summary>
    /// Resolves a sibling port's seed per-node form key: the prefix of
    /// <paramref name="ownNodeId"/> up to AND INCLUDING its last <c>/</c>
    /// (structural depth, so a custom JS node's own slash drops only its own
    /// segment), then <paramref name="siblingName"/> appended. When
    /// <paramref name="ownNodeId"/> is empty or has no <c>/</c>, returns the sibling name.
    /// </summary>
    public static string? SiblingId(string? ownNodeId, string siblingName)
    {
        // Null or empty ownNodeId returns siblingName unchanged.
        if (string.IsNullOrEmpty(ownNodeId)) { return siblingName; }
        var last = ownNodeId.LastIndexOf("/", StringComparison.Ordinal);
        // Keeps the slash and swaps only the last segment. For example, ("a/b/x", "y") gives
        // "a/b/y", ("x", "y") gives "y", and ("a/", "y") gives "a/y". Ordinal search keeps culture
        // rules out of the match.
        return last >= 0 ? ownNodeId[..(last + "/".Length)] + siblingName : siblingName;
    }
}
