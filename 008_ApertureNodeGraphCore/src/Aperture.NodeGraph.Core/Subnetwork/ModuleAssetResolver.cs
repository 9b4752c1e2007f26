namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Maps a module <em>version directory</em> to the colocated browser assets
/// served for it.
///
/// A module ships an <c>assets/</c> folder <em>inside its version folder</em>, so
/// every version keeps the assets it was published with.
///
/// This type knows nothing about HTTP. The single piece it owns is the
/// <em>identity</em> assets are routed on: a deterministic virtual host for each
/// <c>(name, version)</c>.
/// </summary>
public static class ModuleAssetResolver
{
    /// <summary>The fixed folder name module UI files live in.</summary>
    public const string AssetsDirName = "assets";

    /// <summary>The host suffix every derived virtual host carries.</summary>
    public const string HostSuffix = ".modules.local";

    private const string ModuleDirSuffix = ".ngsubnet";

    /// <summary>The <c>assets/</c> folder inside a version directory (the dir itself
    /// is not checked for existence — see <see cref="HasAssets"/>).</summary>
    public static string AssetsDirFor(string versionDir) =>
        Path.Combine(versionDir, AssetsDirName);

    /// <summary>
    /// Colocated <c>assets/</c> for an <em>authoring</em> dir: the assets folder sits
    /// two levels above the version dir, not inside it. Returns <c>null</c> when the
    /// path is empty or has no such ancestor.
    /// </summary>
    public static string? AuthoringAssetsDirFor(string versionDir)
    {
        if (string.IsNullOrWhiteSpace(versionDir)) return null;
        // Trailing separators are trimmed first. Without this, GetFileName returns "" and each
        // parent lookup lands one level short.
        var trimmed = versionDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            var nameDir = Path.GetDirectoryName(trimmed);
            // "/work/modules/Foo/v1" gives "/work/modules/assets". Every version dir two levels
            // below that folder maps to the same assets folder.
            var modulesDir = nameDir is null ? null : Path.GetDirectoryName(nameDir);
            return modulesDir is null ? null : Path.Combine(modulesDir, AssetsDirName);
        }
        catch { return null; }
    }

    /// <summary>Whether an <c>assets/</c> folder exists for the version. A module
    /// without the folder simply gets no UI extensions.</summary>
    public static bool HasAssets(string? versionDir) =>
        !string.IsNullOrWhiteSpace(versionDir) && Directory.Exists(AssetsDirFor(versionDir));

    /// <summary>
    /// Deterministic virtual host for a <c>(name, version)</c>, with no scheme or
    /// trailing slash: <c>&lt;name&gt;-&lt;version&gt;.modules.local</c>.
    /// Sanitised for safe hostname use (lowercased; anything outside
    /// <c>[a-z0-9-]</c> replaced by a dash).
    /// </summary>
    public static string VirtualHostFor(string name, string version) =>
        Sanitise(name) + "-" + Sanitise(version) + HostSuffix;

    /// <summary>
    /// Virtual host for a version directory, or <c>null</c> if the path does not
    /// have the expected shape (see <see cref="DescribeVersionDir"/>).
    /// </summary>
    public static string? VirtualHostForVersionDir(string? versionDir)
    {
        if (!DescribeVersionDir(versionDir, out var name, out var version)) return null;
        // Name "My Mod" and version "v1.0" give "my-mod-v1-0.modules.local".
        return VirtualHostFor(name, version);
    }

    /// <summary>
    /// The virtual-host base URL (<c>https://&lt;host&gt;/</c>), or <c>null</c> if
    /// the path has no <c>(name, version)</c> shape.
    /// </summary>
    public static string? UrlBaseFor(string? versionDir)
    {
        var host = VirtualHostForVersionDir(versionDir);
        return host is null ? null : "https://" + host + "/";
    }

    /// <summary>
    /// Parse a version-directory path into (module name, version). Returns
    /// <c>false</c> when the shape does not match.
    ///
    /// The version is the last directory segment (e.g. <c>v1.0</c>); the module
    /// name is taken from the directory two levels above it, with a trailing
    /// <c>.ngsubnet</c> removed.
    /// </summary>
    public static bool DescribeVersionDir(string? versionDir, out string name, out string version)
    {
        name = "";
        version = "";
        if (string.IsNullOrWhiteSpace(versionDir)) return false;

        var trimmed = versionDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string? moduleDir;
        try
        {
            version = Path.GetFileName(trimmed);
            var parentDir = Path.GetDirectoryName(trimmed);
            // The segment between the module folder and the version is ignored.
            // "/lib/Foo.ngsubnet/versions/v1.0" gives name "Foo" and version "v1.0".
            moduleDir = parentDir is null ? null : Path.GetDirectoryName(parentDir);
        }
        catch
        {
            version = ""; // keep the out params empty on every failure path
            return false; // malformed → caller falls back
        }

        // A path too close to the root has no grandparent, so moduleDir is null.
        if (string.IsNullOrEmpty(version) || moduleDir is null) { version = ""; return false; }

        var dirName = Path.GetFileName(moduleDir);
        if (string.IsNullOrEmpty(dirName)) { version = ""; return false; }

        name = dirName.EndsWith(ModuleDirSuffix, StringComparison.OrdinalIgnoreCase)
            ? dirName[..^ModuleDirSuffix.Length]
            : dirName; // tolerate a module dir that omits the suffix

        // A folder named just ".ngsubnet" leaves an empty name, which is rejected.
        if (name.Length == 0) { version = ""; return false; }
        return true;
    }

    /// <summary>Lowercase and collapse anything outside <c>[a-z0-9-]</c> to a single
    /// dash, trimming trailing dashes, so the result is always a valid DNS label
    /// fragment. Never empty (falls back to <c>"x"</c>).</summary>
    private static string Sanitise(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var raw in s)
        {
            var c = char.ToLowerInvariant(raw);
            if ((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'))
            {
                sb.Append(c);
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');
            }
        }
        while (sb.Length > 0 && sb[^1] == '-') sb.Length--;
        // Only input with no ASCII letters or digits falls back to "x".
        return sb.Length == 0 ? "x" : sb.ToString();
    }
}
