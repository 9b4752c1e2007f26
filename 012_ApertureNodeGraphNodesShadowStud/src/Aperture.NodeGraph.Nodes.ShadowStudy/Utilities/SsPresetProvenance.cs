using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// What a preset *says* about itself — its <c>status</c> and each source's
/// <c>retrieved</c> date — and by extension what that statement may be
/// relied on for.
///
/// <para>
/// This resolver is the one place the claim gets interpreted, and it is
/// deliberately asymmetric: it can only <i>take away</i> confidence, never
/// add it. A preset has no field that says it was checked today; a JSON file
/// sitting in a copied project folder is not evidence of anything. So the
/// stated status is passed through unless the study has been edited off the
/// preset, and each source carries its age so a stale one can be flagged.
/// </para>
///
/// <para>
/// Pure: no UI, no engine, no file system. Every consumer reads the same
/// <see cref="Report"/>, so there is one copy of the reliability sentence.
/// </para>
/// </summary>
public static class SsPresetProvenance
{
    /// <summary>A review older than this is printed as still to be checked
    /// rather than softened.</summary>
    private const int _staleAfterDays = 365;

    /// <summary>Nothing, for a study with no preset selected.</summary>
    private static readonly Report Empty =
        new("", "", false, System.Array.Empty<string>(), System.Array.Empty<Source>(), null, null, null, SsPresetDivergence.None(""));

    /// <summary>
    /// Resolve <paramref name="preset"/> as the study is using it.
    ///
    /// <paramref name="isUserAuthored"/> is passed in because only the caller
    /// can know it: <see cref="Models.SsJurisdictionLibrary.Discover"/> loads
    /// a whole library, so an authored copy arrives indistinguishable from a
    /// bundled one.
    ///
    /// <paramref name="divergence"/> (<b>B5</b>) is optional: each consumer
    /// whose input is the study's current values computes it once with
    /// <see cref="SsPresetDivergence.Against"/> and threads it through, and
    /// every other caller gets no divergence. When it has changes, the
    /// reported status stops saying the preset is validated: the study is no
    /// longer running on it.
    /// </summary>
    public static Report For(
        SsJurisdictionPreset preset,
        bool isUserAuthored,
        System.DateTime today,
        SsPresetDivergence? divergence = null)
    {
        if (preset is null)
        {
            // A missing preset gets the shared empty report, whose `HasAnything` is false.
            return Empty;
        }

        // Defaulting to an empty divergence keeps `Report.Divergence` non-null, so `Any` can be
        // read without a null check.
        var changes = divergence ?? SsPresetDivergence.None("");

        var sources = new System.Collections.Generic.List<Source>();
        // A source with neither a title nor a URL is dropped. A missing title falls back to the
        // URL.
        foreach (var s in preset.Sources.Where(s => !string.IsNullOrWhiteSpace(s.Title) || !string.IsNullOrWhiteSpace(s.Url)))
        {
            sources.Add(new Source(
                Title: string.IsNullOrWhiteSpace(s.Title) ? s.Url : s.Title,
                Url: s.Url ?? "",
                Retrieved: string.IsNullOrWhiteSpace(s.Retrieved) ? null : s.Retrieved,
                Note: string.IsNullOrWhiteSpace(s.Note) ? null : s.Note,
                AgeDays: AgeInDays(s.Retrieved, today)));
        }

        // A study that has edited any value off a preset has ended the thing
        // this labels, so the status says "modified" (never "verified") the
        // moment divergence is non-zero. Everything keyed off Status then
        // agrees for free.
        string status = changes.Any ? "modified" : preset.Status;

        return new Report(
            Status: status,
            StatusMeaning: MeaningOf(status, isUserAuthored, changes),
            IsUserAuthored: isUserAuthored,
            Warnings: preset.Warnings.Where(w => !string.IsNullOrWhiteSpace(w)).ToList(),
            Sources: sources,
            TimePolicyNote: Blank(preset.TimePolicy?.Note),
            TimePolicySource: Blank(preset.TimePolicy?.Source),
            LocationNote: Blank(preset.Location?.Note),
            Divergence: changes);
    }

    /// <summary>
    /// What a status <b>means</b>, for a non-engineer to read before they trust
    /// the numbers — distinct from the tag shown next to it. A <c>modified</c>
    /// study gets the sentence that names its fields, a user-authored preset
    /// says so, and the authored statuses keep theirs verbatim.
    /// </summary>
    public static string MeaningOf(string status, bool isUserAuthored, SsPresetDivergence? divergence = null)
    {
        // This is checked before authorship, so an edited user-authored preset describes its edits
        // rather than saying it was user-written.
        if (status == "modified")
        {
            var changed = divergence?.DescribeChanged() ?? "";
            // An absent divergence or an empty description falls back to the generic sentence. The
            // later `divergence!` is only reached when a description exists, which requires a
            // divergence.
            return changed.Length == 0
                ? "Values in this study no longer match this preset."
                : $"Values in this study have been edited: {changed} no longer " +
                  $"{(divergence!.ChangedFields.Count == 1 ? "traces" : "trace")} to this preset.";
        }

        // Authorship outranks the stated status, so a user-authored preset marked "verified" still
        // says it was never checked.
        if (isUserAuthored)
        {
            return "You wrote this preset. Aperture has not checked it against any source.";
        }

        // Matching is case-sensitive, so any other spelling, a null status, or an empty status
        // reads as unstated.
        return status switch
        {
            "verified"    => "Every value below traces to a source Aperture checked.",
            "provisional" => "Usable, but at least one value could not be confirmed — the gaps are listed above.",
            "stub"        => "A placeholder. Confirm every value against the source before relying on this study.",
            _             => "This preset does not say how well it has been checked.",
        };
    }

    /// <summary>
    /// Days since a source was retrieved, or <c>null</c> when the preset
    /// does not say and nothing trustworthy can be said against today's date.
    /// Never negative: a future date is a typo, not a freshness.
    /// </summary>
    public static int? AgeInDays(string? retrieved, System.DateTime today)
    {
        if (string.IsNullOrWhiteSpace(retrieved))
        {
            return null;
        }

        // Parsing with the invariant culture makes a date read the same way on every machine,
        // whatever its locale. Text that cannot be parsed yields null, and a null age compares
        // false against the threshold, so an unreadable date is never flagged as stale.
        if (!System.DateTime.TryParse(retrieved, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var checkedOn))
        {
            return null;
        }

        // Both sides drop their time of day, so only calendar days count. Retrieved 2023-01-01
        // 23:00 against today 2024-01-01 01:00 gives 365, which is not yet stale, because the
        // check is strictly greater than 365.
        var days = (today.Date - checkedOn.Date).Days;
        // Clamping to zero means a retrieved date in the future counts as fresh, so it is never
        // flagged as worth rechecking.
        return days < 0 ? 0 : days;
    }

    /// <summary>
    /// Whitespace-only text becomes null, so blank notes do not count towards `HasAnything`.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>One source a preset cites, with how long ago it was retrieved.</summary>
    public readonly record struct Source(
        string Title,
        string Url,
        string? Retrieved,
        string? Note,
        int? AgeDays)
    {
        /// <summary>True when the source was retrieved longer ago than a
        /// review is trusted for.</summary>
        public bool WorthRechecking => AgeDays > _staleAfterDays;
    }

    public readonly record struct Report(
        string Status,
        string StatusMeaning,
        bool IsUserAuthored,
        System.Collections.Generic.IReadOnlyList<string> Warnings,
        System.Collections.Generic.IReadOnlyList<Source> Sources,
        string? TimePolicyNote,
        string? TimePolicySource,
        string? LocationNote,
        SsPresetDivergence Divergence)
    {
        /// <summary>True when there is something worth disclosing at all —
        /// pressing "Show sources" must never reveal an empty panel. A
        /// divergence from a preset is something too (<b>B5</b>).</summary>
        public bool HasAnything =>
            Warnings.Count > 0 || Sources.Count > 0 || TimePolicyNote is not null
            || LocationNote is not null || Divergence.Any;

        /// <summary>True exactly when the study is not running on the preset
        /// named in <see cref="Status"/> — the gate every "validated"
        /// presentation is conditioned on.</summary>
        public bool IsModified => Divergence.Any;
    }
}
