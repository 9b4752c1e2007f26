using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Making an institution's preset a user's own study: a fresh copy of the parent with its
/// own identity, location, time policy, schedule and hand-entered sources. The parent's
/// criteria, triggers, deliverable and supplements are not carried, and the result is
/// marked provisional.
/// </summary>
public static class SsPresetDerivation
{
    /// <summary>
    /// Writes the chosen schedule onto the first study whose requirement is "always". Dates,
    /// when given, replace the study's dates. Times, when given, turn the window into a
    /// fixed clock window from the first to the last time, with the step between them as the
    /// interval in minutes. Unevenly spaced times fall back to an hourly interval and add a
    /// warning.
    /// </summary>
    internal static void CaptureSchedule(SsPresetDraft draft,
        IReadOnlyList<DateTime> dates, IReadOnlyList<TimeSpan> times)
    {
        // Only the first "always" study takes the schedule, matched ignoring case. Without one,
        // nothing is written.
        var hourly = draft.Studies.FirstOrDefault(s => string.Equals(s.Required, "always", StringComparison.OrdinalIgnoreCase));
        if (hourly is null) return; // nothing to carry dates or times onto
        if (dates.Count > 0)
        {
            hourly.Dates = dates.Select(d => new SsPresetDraftDate { Month = d.Month, Day = d.Day, Label = "" }).ToList();
            hourly.DatesJson = "";
        }
        // Dates are applied even when no times are given.
        if (times.Count == 0) return;

        hourly.WindowType = "fixed_clock";
        hourly.Start = Clock(times[0]);
        // Start and end come from the first and last times as given. The times are not sorted.
        hourly.End = Clock(times[^1]);
        hourly.IntervalType = "minutes";

        // The interval is the common step between the times, or hourly when they are uneven.
        var deltas = times.Zip(times.Skip(1), (a, b) => (int)(b - a).TotalMinutes).ToList();
        // && binds tighter than ||. A single time gives 60 with no warning. Equal steps of zero or
        // less take the warning path.
        if (deltas.Count == 0 || deltas.Distinct().Count() == 1 && deltas[0] > 0)
            hourly.IntervalMinutes = deltas.Count == 0 ? 60 : deltas[0];
        else
        {
            hourly.IntervalMinutes = 60;
            draft.Warnings.Insert(0,
                $"The study this was saved from ran {times.Count} times that are not evenly " +
                $"spaced. This preset records the window and an hourly interval; the exact times were not preserved.");
        }
    }


    /// <summary>
    /// TotalHours is used, so a time of 25:30 prints as 25:30 rather than wrapping to 01:30.
    /// </summary>
    private static string Clock(TimeSpan t) =>
        ((int)t.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":"
        + t.Minutes.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// One source per non-blank line. The first http(s) word is the URL; the rest of the line,
    /// trimmed of separators, is the title, and a line that is nothing but a URL takes the URL
    /// as its title. Every source is stamped with today's date and a note that it was entered
    /// by hand and not checked.
    /// </summary>
    internal static List<SsJurisdictionSource> ParseSources(string text, DateTime today)
    {
        var sources = new List<SsJurisdictionSource>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            // Lines are split on \n alone, so a trailing \r from CRLF text is trimmed here.
            var line = raw.Trim().TrimEnd('\r').Trim();
            if (line.Length == 0) continue;
            var url = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                          .FirstOrDefault(w => w.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                            || w.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ?? "";
            var title = line;
            // Replace removes every occurrence of the URL from the line, not just the first.
            if (url.Length > 0) title = line.Replace(url, "").Trim();
            // Example: "Planning guide — <url>" leaves the title "Planning guide".
            title = title.Trim('—', '-', '|', ',', ' ', '\t');
            // A line of nothing but separators, with no URL, keeps the raw line as its title.
            if (title.Length == 0) title = url.Length > 0 ? url : line;

            sources.Add(new SsJurisdictionSource
            {
                Title = title,
                Url = url,
                Retrieved = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Note = "Recorded by hand when this preset was saved. Not checked by Aperture."
            });
        }
        return sources;
    }

    /// <summary>
    /// A fresh copy of the parent with the user's name, id, location, timezone and time
    /// policy. Location and time-policy notes are cleared because they describe the parent's
    /// place. The schedule is captured when dates or times are given, and the sources are
    /// whatever the user typed.
    /// </summary>
    public static SsJurisdictionPreset Derive(SsJurisdictionPreset parent, string name, double lat,
        double lon, string timezone, string timePolicy,
        IReadOnlyList<DateTime> dates = null, IReadOnlyList<TimeSpan> times = null,
        string sourcesText = null)
    {
        var draft = SsPresetDraftMapper.ToDraft(parent, asDerivation: true);
        draft.Id = DeriveId(parent.Id, name);
        draft.Name = string.IsNullOrWhiteSpace(name) ? parent.Name : name.Trim();
        draft.Lat = lat;
        draft.Lon = lon;
        // A blank timezone becomes "UTC" and a blank policy becomes "local_with_dst".
        draft.Timezone = string.IsNullOrWhiteSpace(timezone) ? "UTC" : timezone.Trim();
        draft.TimePolicy = string.IsNullOrWhiteSpace(timePolicy) ? "local_with_dst" : timePolicy.Trim();
        // A note about the parent's place has no claim over the new coordinates.
        draft.LocationNote = "";
        // Same rule for the parent's time-policy note.
        draft.TimePolicyNote = "";
        draft.Sources.Clear();

        // The schedule is captured when either list is given. The missing one counts as empty.
        if (dates is not null || times is not null)
            CaptureSchedule(draft, dates ?? Array.Empty<DateTime>(), times ?? Array.Empty<TimeSpan>());

        // Null sourcesText yields an empty source list.
        draft.Sources = ParseSources(sourcesText, DateTime.Today);

        var derived = SsPresetDraftMapper.ToPreset(draft);
        derived.BasedOn = parent.Id;
        // The parent's criteria, triggers, deliverable and supplements are not carried.
        bool carried = parent.Criteria is not null || parent.Triggers is not null
            || parent.Deliverable is not null || parent.Supplements.Count > 0;
        derived.Criteria = null;
        derived.Deliverable = null;
        derived.Triggers = null;
        derived.Supplements.Clear();
        // A derived preset is unchecked until someone checks it.
        derived.Status = "provisional";
        // The warning goes to the front, ahead of any uneven-times warning CaptureSchedule
        // inserted earlier.
        derived.Warnings.Insert(0, "Your own setup, derived from " + parent.Name + ". The location, schedule and colours are this study's own, and nothing has checked them against a source." +
            (carried ? $" It carries none of {parent.Name}'s criteria, triggers or deliverable " +
                       $"rules - pick {parent.Name} itself when you need those checked." : ""));
        return derived;
    }

    // ----- identity: an ID and a display name fixed when the preset is saved -----

    /// <summary>
    /// A name yields an ASCII slug: lower-case letters and digits, runs of anything else
    /// collapsed into single dashes, diacritics dropped. A blank name yields "".
    /// </summary>
    internal static string Slug(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var sb = new StringBuilder();
        var dash = false;
        // FormD splits an accented letter into its base and a mark, so "Café Zürich 2" gives
        // "cafe-zurich-2". A letter with no decomposition, such as "ß", becomes a separator.
        foreach (var c in name.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            // Drop diacritics rather than spelling them out.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                // A dash is written only before a kept character, so the slug never starts or ends
                // with one.
                if (dash && sb.Length > 0) sb.Append('-');
                dash = false;
                sb.Append(c);
            }
            else dash = true;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The parent's id plus the slug of the name ("custom" when the name has nothing to
    /// slug), or "user-" plus the slug when there is no parent id.
    /// </summary>
    public static string DeriveId(string parentId, string name)
    {
        var s = Slug(name);
        if (s.Length == 0) s = "custom";
        // Example: parent "abc" and name "My Site" give "abc-my-site". With no parent the id is
        // "user-my-site".
        return string.IsNullOrWhiteSpace(parentId) ? "user-" + s : parentId.Trim() + "-" + s;
    }

    /// <summary>
    /// The id a save lands on: the parent's own id when the parent is the user's and the name
    /// is unchanged (ignoring case and surrounding blanks), otherwise a derived id.
    /// </summary>
    public static string TargetId(SsJurisdictionPreset parent, string name, bool parentIsMine)
    {
        // Saving over the user's own preset under its own name keeps that id, so the save replaces
        // it.
        if (parentIsMine
            && string.Equals((name ?? "").Trim(), (parent.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return parent.Id;
        return DeriveId(parent.Id, name);
    }

    /// <summary>
    /// The typed name, kept and numbered: "(2)", "(3)"... until it is free.
    /// </summary>
    public static string FreeName(string name, IEnumerable<string> taken)
    {
        var used = Used(taken);
        var name_ = (name ?? "").Trim();
        // FreeName tries the plain name first and then starts at "(2)". NumberedName always
        // numbers, from "(1)". Both compare trimmed and ignoring case.
        if (!used.Contains(name_)) return name_;
        return FirstFree(name_, used, 2);
    }

    /// <summary>
    /// "Stem (1)", "Stem (2)"... whichever is not yet taken. This is the suggested name.
    /// </summary>
    public static string NumberedName(string stem, IEnumerable<string> taken)
        => FirstFree((stem ?? "").Trim(), Used(taken), 1);

    private static HashSet<string> Used(IEnumerable<string> taken)
        => new HashSet<string>(taken.Select(t => (t ?? "").Trim()), StringComparer.OrdinalIgnoreCase);

    private static string FirstFree(string stem, HashSet<string> used, int from)
    {
        // After 999 numbered tries a guid suffix is used.
        for (int i = from; i < 1000; i++)
        {
            var c = $"{stem} ({i})";
            if (!used.Contains(c)) return c;
        }
        // A guid is the fallback that cannot collide.
        return $"{stem} ({Guid.NewGuid():N})";
    }

    /// <summary>
    /// An id that is free among the taken ones: the stem itself, else "stem-2", "stem-3"...
    /// </summary>
    public static string FreeId(string stem, IEnumerable<string> taken)
    {
        var used = Used(taken);
        var s = (stem ?? "").Trim();
        if (!used.Contains(s)) return s;
        // Ids are compared ignoring case, like names. The guid is used after 999 tries.
        for (int i = 2; i < 1000; i++)
        {
            var c = $"{s}-{i}";
            if (!used.Contains(c)) return c;
        }
        return $"{s}-{Guid.NewGuid():N}";
    }
}
