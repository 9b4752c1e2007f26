/*
 * Builds a time-slot picker control for a form and reports its slots and selection on output
 * ports. Range settings come from the submitted form value as JSON when one exists, and otherwise
 * from the StartHour, EndHour and IntervalMinutes inputs. Either an explicit list of times or a
 * generated hour range becomes the slot list, which then bounds the selected indices. When a
 * location and a dates list are wired, SolarAltitude supplies a rounded sun altitude for each
 * slot. Results go out twice: as a FormFragment for rendering and as flat port values, with index
 * lists joined by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>Time range picker. Exposes StartHour/EndHour/IntervalMinutes to wire into a schedule node.</summary>
[NodeComponent(
    Category    = "Form",
    Subcategory = "Input",
    Description = "Time range picker. Exposes StartHour/EndHour/IntervalMinutes to wire into a schedule node.")]
public sealed class FormTimeListNode : INode, IFormInputNode
{
    public string NodeTypeId => "core.form.time-list";
    public string DisplayName => "Form: Times";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        bool enabled = ctx.Get<bool>("Enabled", true);
        bool visible = ctx.Get<bool>("Visible", true);
        string label = ctx.Get<string>("Label", "Times");
        double startHour, endHour;
        int intervalMinutes;
        int selectedTimeIndex = 0;
        List<int>? selectedIndicesOverride = null;
        List<string>? timesOverride = null;

        // A non-null form value replaces the port settings entirely, so the JSON only needs the
        // keys it changes and the rest fall back to 9, 18 and 60.
        string? formRaw = ctx.GetFormValue<string>();
        if (formRaw is not null)
        {
            startHour       = 9;
            endHour         = 18;
            intervalMinutes = 60;
            // A malformed document or a property of the wrong kind throws here and is swallowed,
            // so any properties already read before the failure keep their values.
            try
            {
                var root = JsonDocument.Parse(formRaw).RootElement;
                if (root.TryGetProperty("startHour", out var sh))       startHour       = sh.GetDouble();
                if (root.TryGetProperty("endHour", out var eh))         endHour         = eh.GetDouble();
                if (root.TryGetProperty("intervalMinutes", out var iv)) intervalMinutes = iv.GetInt32();
                if (root.TryGetProperty("selectedTimeIndex", out var sti)) selectedTimeIndex = sti.GetInt32();
                if (root.TryGetProperty("times", out var ts) && ts.ValueKind == JsonValueKind.Array)
                {
                    timesOverride = new List<string>();
                    foreach (var t in ts.EnumerateArray())
                        if (t.ValueKind == JsonValueKind.String && Clock(t.GetString()) is { } clock)
                            timesOverride.Add(clock);
                    // An array with no valid entries counts as no override, which lets the slot
                    // code below read slots[0] without a bounds check.
                    if (timesOverride.Count == 0) timesOverride = null;
                }
                if (root.TryGetProperty("selectedTimeIndices", out var stis) && stis.ValueKind == JsonValueKind.Array)
                {
                    selectedIndicesOverride = new List<int>();
                    foreach (var idx in stis.EnumerateArray())
                        if (idx.TryGetInt32(out var i)) selectedIndicesOverride.Add(i);
                }
            }
            catch { }
        }
        else
        {
            startHour       = ctx.Get<double>("StartHour", 9);
            endHour         = ctx.Get<double>("EndHour", 18);
            intervalMinutes = ctx.Get<int>("IntervalMinutes", 60);
        }

        // Slots span a single day and advance by a positive step.
        if (intervalMinutes <= 0) intervalMinutes = 60;
        startHour = Math.Clamp(startHour, 0, 24);
        endHour   = Math.Clamp(endHour, 0, 24);

        var slots = new List<string>();
        // Explicit times win over the range, and the reported start and end hours come from the
        // first and last entries, so "08:15,12:45" reports 8.25 and 12.75.
        if (timesOverride is not null)
        {
            slots.AddRange(timesOverride);
            startHour = HourOf(slots[0]);
            endHour   = HourOf(slots[slots.Count - 1]);
        }
        else
        {
            // The 1e-9 tolerance keeps the last slot when repeated fractional steps overshoot
            // slightly; 9 to 18 in 60-minute steps gives ten slots, 09:00 through 18:00. If the
            // start is after the end, no slots are produced.
            for (double h = startHour; h <= endHour + 1e-9; h += intervalMinutes / 60.0)
            {
                int total = (int)Math.Round(h * 60);
                // A clamped end hour of 24 rounds to 1440 minutes, and this cap turns it into
                // "23:00" rather than "24:00".
                int hh = Math.Min(total / 60, 23);
                int mm = Math.Min(total % 60, 59);
                slots.Add($"{hh:D2}:{mm:D2}");
            }
        }

        // With no slots this clamps to 0, while the selection list below stays empty.
        selectedTimeIndex = Math.Clamp(selectedTimeIndex, 0, Math.Max(0, slots.Count - 1));
        // Indices are kept only if they fall within the slots, then deduplicated and sorted, so
        // [3, 1, 3, 99] with five slots becomes [1, 3].
        var selectedIndices = (selectedIndicesOverride ?? new List<int>())
            .Where(i => i >= 0 && i < slots.Count)
            .Distinct()
            .OrderBy(i => i)
            .ToList();
        // With no usable explicit selection, the single selected index becomes the whole
        // selection.
        if (selectedIndices.Count == 0 && slots.Count > 0) selectedIndices.Add(selectedTimeIndex);

        // Solar altitude per slot for the selected date, from the wired location.
        // Missing any input simply omits the series.
        List<double>? season = null;
        var locationInput = ctx.Get<object?>("Location");
        var datesRaw      = ctx.Get<string?>("Dates");
        if (locationInput is not null && !string.IsNullOrWhiteSpace(datesRaw))
        {
            // Location is read by reflection, so any object with matching properties works. The
            // as-casts yield null unless Latitude and Longitude are boxed doubles.
            var type      = locationInput.GetType();
            double? lat   = type.GetProperty("Latitude")?.GetValue(locationInput)  as double?;
            double? lon   = type.GetProperty("Longitude")?.GetValue(locationInput) as double?;
            string? tz    = type.GetProperty("TimeZoneId")?.GetValue(locationInput) as string;
            var dates     = datesRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Out-of-range indices are clamped to the first or last date instead of skipping the
            // series.
            int dateIndex = Math.Clamp(ctx.Get<int>("DateIndex", 0), 0, Math.Max(0, dates.Length - 1));

            if (lat.HasValue && lon.HasValue && dates.Length > 0
                && DateTime.TryParse(dates[dateIndex], out var date))
            {
                season = new List<double>(slots.Count);
                foreach (var h in slots.Select(HourOf))
                {
                    var alt = SolarAltitude.Compute(lat.Value, lon.Value, tz, date, h);
                    if (alt is null) { season = null; break; } // unresolvable zone -> omit all
                    season.Add(Math.Round(alt.Value, 1));
                }
            }
        }

        // A smaller summary for the Control port, while the fragment below also carries slots,
        // selection and altitudes.
        var controlInfo = new Dictionary<string, object?>
        {
            ["type"] = "TimeList", ["label"] = label, ["order"] = ctx.Get<int>("Order", 0), ["startHour"] = startHour, ["endHour"] = endHour, ["intervalMinutes"] = intervalMinutes,
        };

        var fragment = new FormFragment(
            ctx.NodeId, NodeTypeId, "control", null,
            new Dictionary<string, object?>
            {
                ["label"]              = label,
                ["startHour"]          = startHour,
                ["endHour"]            = endHour,
                ["intervalMinutes"]    = intervalMinutes,
                ["selectedTimeIndex"]   = selectedTimeIndex,
                ["selectedTimeIndices"] = selectedIndices,
                ["slots"]               = slots,
                ["times"]               = timesOverride?.Cast<object?>().ToList(),
                ["slotAltitudes"]       = season,
                ["helpText"]            = ctx.Get<string?>("HelpText", ""),
            },
            FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Array.Empty<FormFragment>(), null);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Times"]             = timesOverride is null ? "" : string.Join(",", timesOverride),
            ["EffectiveTimes"]    = string.Join(",", slots),
            ["StartHour"]         = startHour,
            ["EndHour"]           = endHour,
            ["IntervalMinutes"]   = intervalMinutes,
            ["SelectedTimeIndex"]  = selectedTimeIndex,
            ["SelectedTimeIndices"] = string.Join(",", selectedIndices),
            ["Control"]           = controlInfo,
            ["fragment"]          = fragment,
        });
    }

    // Normalised "HH:mm", or null if the text is not a valid time.
    private static string? Clock(string? raw)
    {
        // "9:5" normalises to "09:05". Any text after a second colon is ignored, so "09:05:30" is
        // accepted as "09:05", while "24:00" and "7" are rejected.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var parts = raw.Trim().Split(':');
        if (parts.Length < 2) return null;
        if (!int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)) return null;
        if (h < 0 || h > 23 || m < 0 || m > 59) return null;
        return $"{h:D2}:{m:D2}";
    }

    // Continuous hour-of-day from an already-validated HH:mm.
    private static double HourOf(string clock)
    {
        // "13:30" gives 13.5. Any other format throws, so only strings from Clock or the slot loop
        // should reach this method.
        var parts = clock.Split(':');
        return int.Parse(parts[0]) + int.Parse(parts[1]) / 60.0;
    }

    /// <summary>
    /// Style is declared here but not read by Execute. Location is expected to expose Latitude,
    /// Longitude and TimeZoneId.
    /// </summary>
    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Label",           PortType.Text,        false, true),
        new PortDefinition("Enabled",         PortType.Boolean,     false, true),
        new PortDefinition("Visible",         PortType.Boolean,     false, true),
        new PortDefinition("Style",           "Style",              false, true),
        new PortDefinition("Location",        "SsLocation",         false, true),
        new PortDefinition("Dates",           PortType.Text,        false, true),
        new PortDefinition("DateIndex",       PortType.Integer,     false, true),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("StartHour",           PortType.Number),
        new PortDefinition("EndHour",             PortType.Number),
        new PortDefinition("IntervalMinutes",     PortType.Integer),
        new PortDefinition("SelectedTimeIndex",   PortType.Integer),
        new PortDefinition("SelectedTimeIndices", PortType.Text),
        new PortDefinition("Times",               PortType.Text),
        new PortDefinition("EffectiveTimes",      PortType.Text),
        new PortDefinition("Control",             "Control"),
        new PortDefinition("fragment",            PortType.FormFragment),
    };
}
