using System.Collections.Generic;
using System.Text.Json;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// The tag layout: the mat, the global type defaults and the content elements.
/// </summary>
public sealed class SsTagLayout
{
    public SsTagMat Mat { get; set; } = new SsTagMat();
    public SsTagType Type { get; set; } = new SsTagType();
    public List<SsTagElement> Elements { get; set; } = new List<SsTagElement>();

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasWork => this.Elements.Count > 0;

    public bool HasKind(string kind)
    {
        foreach (var element in Elements)
        {
            if (string.Equals(element.Kind, kind, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static SsTagLayout Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new SsTagLayout();
        }
        try
        {
            return Migrate(JsonSerializer.Deserialize<SsTagLayout>(json, SsTagJson.Options) ?? new SsTagLayout());
        }
        catch
        {
            return new SsTagLayout();
        }
    }

    /// <summary>
    /// Lifts a bare-band slot plus its legacy alignment onto the explicit-cell
    /// vocabulary. Idempotent, because <see cref="SsTagElement.LegacyAlign"/>
    /// is cleared on the way through.
    /// </summary>
    private static SsTagLayout Migrate(SsTagLayout layout)
    {
        foreach (var element in layout.Elements)
        {
            var band = SsTagSlot.BandOf(element.Slot);
            if (band != null && element.Slot == band)
            {
                element.Slot = band + "-" + SsTagSlot.ThirdOf(band + "-" + (element.LegacyAlign ?? "start"));
            }
            element.LegacyAlign = null;
        }
        return layout;
    }

    public string ToJson() => JsonSerializer.Serialize(this, SsTagJson.Options);

    public SsTagLayout Clone() => SsTagLayout.Parse(ToJson());
}
