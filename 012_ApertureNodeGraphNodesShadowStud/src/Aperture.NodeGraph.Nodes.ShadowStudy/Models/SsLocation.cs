namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>A study site: its name, coordinates, time zone and how its clock is read.</summary>
public sealed record SsLocation(string Name, double Latitude, double Longitude, string TimeZoneId, SsTimePolicy TimePolicy)
{
    /// <summary>The zone for an IANA or Windows id; an empty id is UTC. An unknown id throws.</summary>
    public static TimeZoneInfo ResolveTz(string timeZoneId) =>
        string.IsNullOrWhiteSpace(timeZoneId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
}
