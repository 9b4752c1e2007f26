using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// One legend row: a label with its fill and outline colours and dash.
/// </summary>
public sealed class SsTagLegendRow
{
    public string Label { get; set; } = "";
    public int Argb { get; set; }
    public int OutlineArgb { get; set; }

    /// <summary>"shadow" for shadow footprints, anything else is an object.</summary>
    public string Kind { get; set; } = "mass";

    public string Dash { get; set; } = "";
    public bool Present { get; set; } = true;

    /// <summary>Dash and gap lengths in mm.</summary>
    public double DashMm { get; set; }
    public double GapMm { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string Category => Kind == "shadow" ? "shadows" : "objects";

    public SsTagLegendRow Copy() => new()
    {
        Label = Label,
        Argb = Argb,
        OutlineArgb = OutlineArgb,
        Kind = Kind,
        Dash = Dash,
        DashMm = DashMm,
        GapMm = GapMm,
        Present = Present
    };

    /// <summary>
    /// Distinguishes rows that differ in any visible respect, including kind
    /// and dash.
    /// </summary>
    public string Key => Kind + "|" + Label + "|" + Argb.ToString("X8") + "|" + OutlineArgb.ToString("X8") + "|" + DashKey;

    /// <summary>Like <see cref="Key"/> but without the label.</summary>
    public string MergeKey => Kind + "|" + Argb.ToString("X8") + "|" + OutlineArgb.ToString("X8") + "|" + DashKey;

    [System.Text.Json.Serialization.JsonIgnore]
    private string DashKey => Dash.Length == 0 ? "" : Dash + ":" + DashMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "/" + GapMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The per-image tag plan.</summary>
public sealed class SsTagPlan
{
    public int? MatTopPx { get; set; }
    public int? MatRightPx { get; set; }
    public int? MatBottomPx { get; set; }
    public int? MatLeftPx { get; set; }

    /// <summary>Moves the legend off the image and onto a sidecar.</summary>
    public bool LegendToSidecar { get; set; }

    /// <summary>Where the legend sidecar was written.</summary>
    public string SidecarPath { get; set; }

    /// <summary>Every distinct legend row across the layouts.</summary>
    public List<SsTagLegendRow> LegendUnion { get; set; } = new List<SsTagLegendRow>();
}
