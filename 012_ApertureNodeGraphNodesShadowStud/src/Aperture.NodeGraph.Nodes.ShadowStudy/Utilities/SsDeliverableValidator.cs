using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Runs a jurisdiction's typed "cannot be approved if" checks against a deliverable. Pure — no
/// Rhino state. Every check reads one field directly from the loaded deliverable JSON.
/// </summary>
public static class SsDeliverableValidator
{
    /// <summary>
    /// A null Compliant means the check does not apply to this jurisdiction. That is distinct from
    /// false, which is a failure.
    /// </summary>
    public readonly record struct CheckResult(string Field, bool? Compliant, string Message);

    /// <summary>The jurisdiction's mandated scale-bar increments in metres, or null when the
    /// deliverable file declares none.</summary>
    public static IReadOnlyList<double>? ScaleBarIncrementsM(JsonElement? deliverable)
    {
        // A missing deliverable is treated the same as a deliverable that declares no increments.
        if (deliverable is null) return null;
        if (!deliverable.Value.TryGetProperty("scale_bar_increments_m", out var prop)
            || prop.ValueKind != JsonValueKind.Array)
            return null;

        var values = new List<double>();
        // Non-numeric entries are skipped silently. An empty array, or one with no usable numbers,
        // returns null, the same as an absent field.
        foreach (var el in prop.EnumerateArray())
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
                values.Add(d);

        return values.Count > 0 ? values : null;
    }

    /// <summary>Whether a candidate scale-bar increment is one the deliverable mandates.
    /// Compliant is <c>null</c> when the deliverable mandates nothing.</summary>
    public static CheckResult CheckScaleBarValue(JsonElement? deliverable, double metres)
    {
        var increments = ScaleBarIncrementsM(deliverable);
        if (increments is null)
            return new CheckResult(
                "scale_bar_increments_m",
                Compliant: null,
                "This jurisdiction does not mandate specific scale-bar increments.");

        // A candidate must match a listed value to within 1e-9. For example, 10 matches 10.0, but
        // 10.0001 does not.
        bool match = increments.Any(v => System.Math.Abs(v - metres) < 1e-9);
        return new CheckResult(
            "scale_bar_increments_m",
            match,
            match
                ? $"{metres:0.####} m is one of the mandated increments."
                : $"{metres:0.####} m is not in the mandated list ({string.Join(", ", increments)} m).");
    }

    /// <summary>Whether the deliverable submission must be in colour.</summary>
    public static CheckResult CheckColourRequired(JsonElement? deliverable, bool isColour) =>
        BoolCheck(deliverable, "colour_required", isColour,
            pass: "Deliverable is in colour.",
            fail: "This jurisdiction requires a colour deliverable, but this one is not colour.");

    /// <summary>Whether a north arrow must be present.</summary>
    public static CheckResult CheckNorthArrow(JsonElement? deliverable, bool hasNorthArrow) =>
        BoolCheck(deliverable, "north_arrow_required", hasNorthArrow,
            pass: "North arrow present.",
            fail: "This jurisdiction requires a north arrow, but none was found.");

    /// <summary>Whether the study is drawn at one of the standard metric scales.</summary>
    public static CheckResult CheckStandardMetricScale(JsonElement? deliverable, bool isStandardScale) =>
        BoolCheck(deliverable, "standard_metric_scale", isStandardScale,
            pass: "Drawn at a standard metric scale.",
            fail: "This jurisdiction requires a standard metric scale.");

    /// <summary>Whether the deliverable PDF is within the jurisdiction's file-size limit.</summary>
    public static CheckResult CheckFileSize(JsonElement? deliverable, long fileSizeBytes)
    {
        double? maxMb = GetNestedDouble(deliverable, "file_constraints", "pdf_max_mb");
        if (maxMb is null)
            return new CheckResult(
                "file_constraints.pdf_max_mb",
                Compliant: null,
                "This jurisdiction does not state a file-size limit.");

        // Sizes are in binary megabytes, so 5,242,880 bytes is 5.0 MB. A size exactly at the limit
        // passes.
        double actualMb = fileSizeBytes / (1024.0 * 1024.0);
        bool within = actualMb <= maxMb.Value;
        return new CheckResult(
            "file_constraints.pdf_max_mb",
            within,
            within
                ? $"{actualMb:0.#} MB is within the {maxMb.Value:0.#} MB limit."
                : $"{actualMb:0.#} MB exceeds the {maxMb.Value:0.#} MB limit — this jurisdiction rejects incomplete applications over it.");
    }

    /// <summary>A check that only applies when the deliverable explicitly requires the thing.</summary>
    private static CheckResult BoolCheck(JsonElement? deliverable, string field, bool actual, string pass, string fail)
    {
        bool? required = GetBoolProperty(deliverable, field);
        // Only a JSON true makes the check apply. False, absence, or a non-boolean value such as
        // "yes" all give a null result, not a failure.
        if (required != true)
            return new CheckResult(field, Compliant: null, $"This jurisdiction does not require '{field}'.");
        return new CheckResult(field, actual, actual ? pass : fail);
    }

    private static bool? GetBoolProperty(JsonElement? deliverable, string field)
    {
        if (deliverable is null) return null;
        if (!deliverable.Value.TryGetProperty(field, out var prop)) return null;
        // The string "true" or a number is not read as a boolean here.
        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static double? GetNestedDouble(JsonElement? deliverable, string objectField, string numberField)
    {
        if (deliverable is null) return null;
        // The limit must sit inside the named object. A numeric field at the top level with the
        // same name is ignored.
        if (!deliverable.Value.TryGetProperty(objectField, out var obj) || obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(numberField, out var num) || num.ValueKind != JsonValueKind.Number) return null;
        return num.TryGetDouble(out var d) ? d : null;
    }
}
