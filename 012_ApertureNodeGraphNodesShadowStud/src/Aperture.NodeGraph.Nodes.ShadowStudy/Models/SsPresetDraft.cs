namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>A preset in the flat form the editor works in; JSON fragments it does not edit stay raw.</summary>
public sealed class SsPresetDraft
{
    public string Id { get; set; } = "";
    public string BasedOn { get; set; } = "";
    public string Name { get; set; } = "";
    public string Region { get; set; } = "";
    public string Country { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public string Timezone { get; set; } = "UTC";
    public string LocationNote { get; set; } = "";
    public string TimePolicy { get; set; } = "local_with_dst";
    public string TimePolicyNote { get; set; } = "";
    public string Palette { get; set; } = "generic";
    public List<string> Warnings { get; set; } = new();
    public List<SsJurisdictionSource> Sources { get; set; } = new();
    public string CriteriaJson { get; set; } = "";
    public string DeliverableJson { get; set; } = "";
    public string TriggersJson { get; set; } = "";
    public string SupplementsJson { get; set; } = "";
    public List<SsPresetDraftStudy> Studies { get; set; } = new();
}

/// <summary>One study of a draft: fixed dates as a list, the window and interval as fields.</summary>
public sealed class SsPresetDraftStudy
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Required { get; set; } = "always";
    public string Note { get; set; } = "";
    public string ConditionJson { get; set; } = "";
    public string QuantifyJson { get; set; } = "";
    public List<SsPresetDraftDate> Dates { get; set; } = new();
    /// <summary>Dates that are not plain month/day, kept as raw JSON.</summary>
    public string DatesJson { get; set; } = "";
    public string WindowType { get; set; } = "fixed_clock";
    public string Start { get; set; } = "09:00";
    public string End { get; set; } = "17:00";
    public bool TruncateToDaylight { get; set; }
    public string IntervalType { get; set; } = "minutes";
    public int IntervalMinutes { get; set; } = 60;
}

/// <summary>A fixed month/day study date.</summary>
public sealed class SsPresetDraftDate
{
    public int Month { get; set; }
    public int Day { get; set; }
    public string Label { get; set; } = "";
}
