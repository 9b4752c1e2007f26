using Aperture.Core;
using Aperture.NodeGraph.Core.License;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// The one decision about whether a BIM model may be brought in. Every node
/// that reaches the host checks it first, before asking anything of the host.
/// </summary>
internal static class BimEntitlement
{
    public const string Key = "shadow-study";

    /// <summary>
    /// Null when the session may bring in a model, otherwise a reason fit to show
    /// the user — and to log, since the two are the same words.
    /// </summary>
    public static string? Refusal(LicenseToken? token)
    {
        var reason = LicenseGate.Check(token, Key);
        if (reason is null) return null;

        DiagLog.Info($"[BIM] ingest gated: {reason}");
        return token is null
            ? "Bringing a BIM model in needs an active Aperture licence. Sign in to enable it."
            : "Bringing a BIM model in needs an active Aperture licence.";
    }
}
