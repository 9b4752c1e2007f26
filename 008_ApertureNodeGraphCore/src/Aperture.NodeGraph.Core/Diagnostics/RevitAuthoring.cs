using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// The bus between the running host and the AI, over the same verb seam as ShadowTraceHub.
///
/// The host owns the one thing a client lacks — a live Revit — and publishes it here, so the
/// client needs no Revit dependency of its own, the same split the preset seam already draws.
/// </summary>
public static class RevitAuthoringHub
{
    /// <summary>What an unanswered call says. Distinct from every structured result,
    /// because "ok:false" is an answer and this is not one.</summary>
    public const string NoHost =
        "No BIM host is running. These verbs author a Revit model, so they need Aperture " +
        "running inside Revit through Rhino.Inside.Revit; in standalone Rhino there is " +
        "nothing to author.";

    static readonly object _lock = new();
    static Func<AuthorRequest, AuthorResult>? _authority;

    /// <summary>The host-owned authority. Null when no host has claimed the seam.</summary>
    public static Func<AuthorRequest, AuthorResult>? Authority
    {
        get { lock (_lock) { return _authority; } }
        set { lock (_lock) { _authority = value; } }
    }

    /// <summary>Clear only if this exact owner is still registered — a late host's unload
    /// must never clear a seam another host has claimed since.</summary>
    public static void Clear(Func<AuthorRequest, AuthorResult> owned)
    {
        lock (_lock) { if (ReferenceEquals(_authority, owned)) _authority = null; }
    }
}

/// <summary>
/// A raw verb call: flat and untyped, because its callers are an AI and a script, not C#.
/// </summary>
public sealed record AuthorRequest(
    string Verb,
    IReadOnlyDictionary<string, object> Args);

/// <summary>
/// One element's numeric result: id, category, name, bounds and optional parameters.
/// </summary>
public sealed record AuthorElement(
    long Id,
    string Category,
    string Name,
    double[] Bounds,
    IReadOnlyDictionary<string, string>? Parameters = null);

/// <summary>
/// Outcome of one seam call. Ok says the call completed; Elements carries anything it
/// produced; Facts carries probe output keyed by name.
/// </summary>
public sealed record AuthorResult(
    bool Ok,
    string Summary,
    IReadOnlyList<AuthorElement> Elements,
    IReadOnlyDictionary<string, string>? Facts = null)
{
    public static AuthorResult Fail(string why) =>
        new(false, why, Array.Empty<AuthorElement>());

    public static AuthorResult Done(string summary, IReadOnlyList<AuthorElement>? elements = null) =>
        new(true, summary, elements ?? Array.Empty<AuthorElement>());

    public static AuthorResult Reported(string summary, IReadOnlyDictionary<string, string> facts) =>
        new(true, summary, Array.Empty<AuthorElement>(), facts);
}
