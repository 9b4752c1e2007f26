namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// The node-authoring contract version Aperture implements: the shared
/// interface/attribute/model/value surface those interfaces reference.
/// </summary>
/// <remarks>
/// <para>
/// Built INTO Aperture — the single implementation of the contract.
/// <c>lib/sdk/*.cs</c> are thin source views onto exactly this assembly (see
/// <c>lib/sdk/sdk-manifest.json</c>): the declaring surface ships only as
/// source exists ONCE, and a node package can't carry a stale copy of the
/// contract. It still compiles into each loaded type (can't Add-Type a file
/// already defining it), and the contract types' own identity includes this
/// assembly (right: it's what built them).
/// </para>
/// <para>
/// Plugin authors read the current <c>lib/sdk</c> from the Aperture source tree it generates (its <c>NodeGraph/Aperture.NodeGraph.Core/*.cs</c> subset), open the set as one folder, and build a package that loads into ANY SDK 1+ Aperture. A file change here follows the SemVer rules in <c>lib/sdk/CONTRACT.VERSION</c>.
/// </para>
/// </remarks>
public static class NodeSdk
{
    /// <summary>The version this Aperture implements.</summary>
    public const int Current = 1;

    /// <summary>Oldest node SDK this Aperture still interprets.</summary>
    public const int MinimumSupported = 1;

    /// <summary>Whether a node declaring <paramref name="declared"/> loads here.</summary>
    public static bool IsCompatible(int declared) =>
        declared >= MinimumSupported && declared <= Current;

    /// <summary>
    /// Why a <paramref name="declared"/> node SDK can't load, from the
    /// NODE's side — or null when compatible.
    /// </summary>
    public static string? Explain(int declared)
    {
        // Null means loadable, so callers can treat any non-null result as the refusal message.
        if (IsCompatible(declared)) return null;
        // Any incompatible value at or below Current counts as too old, including zero and
        // negatives. With Current = 1 and MinimumSupported = 1, declared 0 gets the "no longer
        // supports" text and declared 2 gets the "update Aperture" text. MinimumSupported must not
        // exceed Current, or no value is compatible.
        return declared <= Current
            ? $"built against node SDK {declared}, which this Aperture no longer supports " +
              $"(minimum {MinimumSupported}) — update the node package."
            : $"built against node SDK {declared}, but this Aperture implements {Current} — " +
              "update Aperture, or install a build of the node package made for this version.";
    }
}
