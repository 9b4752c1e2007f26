namespace Aperture.Core;

/// <summary>
/// Which installed copy of the plug-in this session belongs to, as the launcher
/// declared it through the <see cref="RootVariable"/> environment variable.
///
/// A copy loaded from anywhere else stands down. An unclaimed session never does.
/// </summary>
public static class SessionClaim
{
    public const string RootVariable = "APERTURE_PLUGIN_ROOT";

    /// <summary>
    /// The install root this session was launched for, or <c>null</c> for an
    /// unclaimed session.
    /// </summary>
    public static string? ClaimedRoot
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(RootVariable);
            // Whitespace-only counts as unclaimed, and a set value is trimmed. The variable is
            // re-read on every access, so a change inside the process applies on the next call.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>
    /// Whether this session has declared an owner that is not <paramref name="pluginPath"/>'s.
    ///
    /// Returns <c>false</c> when nothing is claimed, when <paramref name="pluginPath"/> is
    /// unknown, or when it resolves under the claimed root. <b>An unclaimed session never
    /// stands down.</b>
    ///
    /// The comparison is a prefix test on resolved paths rather than equality, so anything
    /// beneath the claimed root resolves as ours.
    /// </summary>
    public static bool StandsDown(string? pluginPath, out string reason)
    {
        reason = string.Empty;
        var claim = ClaimedRoot;
        // The claim is checked before pluginPath, so an unclaimed session returns false whatever
        // the path is.
        if (claim is null) return false;
        // An unknown plug-in path keeps running instead of standing down. reason stays empty on
        // every false return.
        if (string.IsNullOrWhiteSpace(pluginPath)) return false;

        if (IsUnder(pluginPath, claim)) return false;

        reason = $"this session is claimed by {claim} (see {RootVariable}) and this plug-in was loaded " +
                 $"from {pluginPath} — standing down so it cannot serve MCP or commands beside the " +
                 "plug-in the session was launched for";
        return true;
    }

    /// <summary>
    /// Every loaded <c>.rhp</c> assembly whose file name starts with <c>Aperture</c>, for the
    /// stand-down warning. Reading <c>Location</c> is guarded per assembly.
    /// </summary>
    public static IReadOnlyList<string> LoadedPluginAssemblies()
    {
        try
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(static a => { try { return a.Location; } catch { return string.Empty; } })
                .Where(static p => !string.IsNullOrEmpty(p)
                    && p.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(p).StartsWith("Aperture", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Whether <paramref name="path"/> resolves under <paramref name="root"/>.
    ///
    /// Unresolvable paths answer <c>false</c>.
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The root is trimmed and one separator appended, so "C:\Plug" does not match
            // "C:\Plugin\x". A path equal to the root itself is not under it. The comparison
            // ignores case.
            var packageRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.StartsWith(packageRoot + Path.DirectorySeparatorChar,
                                   StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
