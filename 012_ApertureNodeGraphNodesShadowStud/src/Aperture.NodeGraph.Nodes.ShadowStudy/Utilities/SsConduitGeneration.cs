using System;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Generation-claim idiom for the SS conduit singletons: only the most recent claimant
/// of a named slot, recorded in the AppDomain, counts as current.
/// </summary>
internal static class SsConduitGeneration
{
    /// <summary>
    /// Each call stores a new object, so every earlier token for the same name stops being current
    /// at once.
    /// </summary>
    public static object Claim(string name)
    {
        var claim = new object();
        AppDomain.CurrentDomain.SetData(DataKey(name), claim);
        return claim;
    }

    /// <summary>
    /// Reference comparison. While nothing has been claimed under the name, GetData returns null,
    /// so a null token counts as current.
    /// </summary>
    public static bool IsCurrent(string name, object? token)
        => AppDomain.CurrentDomain.GetData(DataKey(name)) == token;

    private static string DataKey(string name) => "Aperture.SsConduit." + name;
}
