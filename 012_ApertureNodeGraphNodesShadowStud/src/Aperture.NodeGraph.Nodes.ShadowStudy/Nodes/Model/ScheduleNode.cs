/*
 * expands a text list of dates and either a custom clock-time list or an hour range stepped by a
 * minute interval into date-major timestamps, optionally narrowed by index sets. with a location,
 * each date gets sunrise/sunset from SsSolarSchedule.Compute, and stamps outside them are dark and
 * are either counted or dropped. SelectedTime separately picks one date/time pair by clamped
 * single indices, ignoring the index sets and darkness.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Model;

// local-time date/hour/interval combine into a timestamp list. with a
// location, stamps outside daylight are counted as dark and can be skipped.

[NodeComponent(Category = "ShadowStudy", Subcategory = "Model", Description = "Expand dates + time range into discrete sun-study timestamps.")]
public sealed class ScheduleNode : INode
{
    public string NodeTypeId => "shadow.model.schedule";
    public string DisplayName => "SS Schedule";

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Dates", "Text"),
        new PortDefinition("StartHour", "Number"),
        new PortDefinition("EndHour", "Number"),
        new PortDefinition("IntervalMinutes", "Integer"),
        new PortDefinition("SelectedTimeIndex", "Integer"),
        new PortDefinition("SelectedDateIndex", "Integer"),
        new PortDefinition("SelectedTimeIndices", "Text"),
        new PortDefinition("SelectedDateIndices", "Text"),
        new PortDefinition("Times", "Text"),         // custom clock times, "09:00, 11:30"
        new PortDefinition("SkipAfterSunset", "Boolean"), // drop rows outside daylight
        new PortDefinition("Location", "SsLocation"),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("Times", "DateTime", IsList: true),
        new PortDefinition("Count", "Number"),
        new PortDefinition("DarkCount", "Number"),
        new PortDefinition("SelectedTime", "String"),
    };

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        string dates = ctx.Get<string>("Dates", "");
        double startHour = ctx.Get<double>("StartHour", 9);
        double endHour = ctx.Get<double>("EndHour", 17);
        int intervalMin = ctx.Get<int>("IntervalMinutes", 60);
        int timeIdx = ctx.Get<int>("SelectedTimeIndex", 0);
        int dateIdx = ctx.Get<int>("SelectedDateIndex", 0);
        // a zero or negative step would never advance h in the generator loop below, so it falls
        // back to an hour.
        if (intervalMin <= 0) intervalMin = 60;

        var dateList = new List<DateTime>();
        if (dates is null) dates = "";
        // dates can be split by commas, semicolons or newlines; pieces that don't parse are
        // skipped, and only the date part is kept.
        foreach (string piece in dates.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (SsSunClock.TryParseWallClock(piece.Trim(), out DateTime d)) dateList.Add(d.Date);
        }

        // custom clock times win when present
        var times = ParseClockList(ctx.Get<string>("Times", ""));
        if (times.Count == 0)
        {
            // the 1e-9 slack keeps endHour inclusive despite drift from repeated addition, e.g. 9
            // to 17 every 60 min gives nine times 09:00..17:00, and every 45 min gives 09:00,
            // 09:45 ... 16:30.
            for (double h = startHour; h <= endHour + 1e-9; h += intervalMin / 60.0)
            {
                // rounding to whole minutes absorbs the drift; clamping the hour makes an end hour
                // of 24 give 23:00 instead of a TimeSpan whose Hours wraps to 0.
                int total = (int)Math.Round(h * 60);
                int hh = Math.Min(total / 60, 23);
                int mm = Math.Min(total % 60, 59);
                times.Add(new TimeSpan(hh, mm, 0));
            }
        }

        // a null set means no filter: an empty input, or one with no in-range index, keeps every
        // date or time.
        HashSet<int> selectedDates = ParseIndexSet(ctx.Get<string>("SelectedDateIndices", ""), dateList.Count);
        HashSet<int> selectedTimes = ParseIndexSet(ctx.Get<string>("SelectedTimeIndices", ""), times.Count);

        bool skipAfterSunset = ctx.Get<bool>("SkipAfterSunset", false);
        var location = ctx.Get<SsLocation?>("Location", null);

        var result = new List<DateTime>();
        int darkCount = 0;

        for (int di = 0; di < dateList.Count; di++)
        {
            if (selectedDates is not null && !selectedDates.Contains(di)) continue;
            DateTime date = dateList[di];

            // computed once per date and only when a location is wired; without one nothing is
            // ever dark.
            SsSolarSchedule.SunTimes? sun = location is null ? null : SsSolarSchedule.Compute(location, date);

            for (int ti = 0; ti < times.Count; ti++)
            {
                if (selectedTimes is not null && !selectedTimes.Contains(ti)) continue;

                TimeSpan t = times[ti];
                var stamp = new DateTime(date.Year, date.Month, date.Day, t.Hours, t.Minutes, 0, DateTimeKind.Unspecified);
                bool dark = sun != null && IsDark(sun.GetValueOrDefault(), stamp);
                // skipped dark rows aren't counted, so DarkCount is the number of dark stamps
                // still in Times and is 0 whenever SkipAfterSunset is on.
                if (dark && skipAfterSunset) continue;
                if (dark) darkCount++;
                result.Add(stamp);
            }
        }

        string selectedTime = "";
        if (dateList.Count > 0 && times.Count > 0)
        {
            // out-of-range indices are clamped rather than rejected, e.g. SelectedTimeIndex 12
            // with nine times picks the last one, 17:00.
            int di = Math.Clamp(dateIdx, 0, dateList.Count - 1);
            int ti = Math.Clamp(timeIdx, 0, times.Count - 1);
            DateTime d = dateList[di];
            TimeSpan t = times[ti];
            selectedTime = new DateTime(d.Year, d.Month, d.Day, t.Hours, t.Minutes, 0).ToString("yyyy-MM-ddTHH:mm:ss");
        }

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Times"] = result,
            ["Count"] = result.Count,
            ["DarkCount"] = darkCount,
            ["SelectedTime"] = selectedTime,
        });
    }

    /// <summary>
    /// a missing sunrise or sunset leaves that side unchecked, so with neither, every stamp counts
    /// as daylight.
    /// </summary>
    private static bool IsDark(SsSolarSchedule.SunTimes sun, DateTime stamp)
    {
        if (sun.Sunrise is { } sr && stamp < sr) return true;
        if (sun.Sunset is { } ss && stamp > ss) return true;
        return false;
    }

    private static HashSet<int>? ParseIndexSet(string? csv, int count)
    {
        if (string.IsNullOrWhiteSpace(csv) || count <= 0) return null;
        var set = new HashSet<int>();
        foreach (string tok in csv.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // non-numeric or out-of-range tokens are dropped, e.g. "0, 5" with three dates gives
            // {0}.
            if (int.TryParse(tok.Trim(), out int i) && i >= 0 && i < count) set.Add(i);
        }
        return set.Count > 0 ? set : null;
    }

    // "HH:mm, HH:mm" — sorted, deduped, skips anything that won't parse
    internal static List<TimeSpan> ParseClockList(string raw)
    {
        var times = new List<TimeSpan>();
        if (string.IsNullOrWhiteSpace(raw)) return times;
        foreach (string tok in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = tok.Trim().Split(':');
            // only the first two colon parts are read, so "09:00:30" becomes 09:00 and a bare "9"
            // is dropped.
            if (p.Length >= 2 && int.TryParse(p[0], out int hh) && int.TryParse(p[1], out int mm) &&
                hh is >= 0 and <= 23 && mm is >= 0 and <= 59)
            {
                var ts = new TimeSpan(hh, mm, 0);
                if (!times.Contains(ts)) times.Add(ts);
            }
        }
        // custom times come out in clock order whatever order they were typed in, and
        // SelectedTimeIndex counts into this sorted list.
        times.Sort();
        return times;
    }
}
