namespace Aperture.Bim;

/// <summary>Everything Publish holds.</summary>
public readonly record struct BimPublishIntent(
    string Origin,
    string SheetName,
    string TargetView,
    IReadOnlyList<string> FrameIds);

/// <summary>Whether a publish may go ahead, and the reason when it may not.</summary>
public readonly record struct BimPublishPreflight(bool Ok, string Reason)
{
    public static BimPublishPreflight Fine => new(true, "");
    /// <summary>
    /// A null, empty or whitespace reason is replaced with a generic message, so a refusal never
    /// carries a blank Reason.
    /// </summary>
    public static BimPublishPreflight No(string why) =>
        new(false, string.IsNullOrWhiteSpace(why) ? "This study cannot be published right now." : why);
}
