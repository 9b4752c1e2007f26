namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// Manages EULA acceptance. The accepted version is cached locally and checked
/// against the server when the local cache does not match <see cref="CurrentVersion"/>.
/// </summary>
public static class EulaManager
{
    public const string CurrentVersion = "2026-02-05";

    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aperture");

    private static readonly string CachePath = Path.Combine(CacheDir, "eula_accepted_version.txt");

    /// <summary>Returns true if the EULA for <see cref="CurrentVersion"/> has been accepted.</summary>
    public static bool IsAccepted => LoadCachedVersion() == CurrentVersion;

    /// <summary>
    /// Checks acceptance with the server.  Falls back to the cached local value if offline
    /// or not authenticated.
    /// </summary>
    public static async Task<bool> CheckAsync()
    {
        // The server is consulted only when the cached version is missing or differs from
        // CurrentVersion.
        if (IsAccepted)
        {
            return true;
        }

        var token = LicenseManager.CurrentToken;
        if (token == null || token.IsDev)
        {
            // Dev tokens count as accepted without a server call; no token always yields false.
            return token?.IsDev ?? false; // dev tokens bypass; null/unauth cannot accept
        }

        try
        {
            var client = new LicenseClient();
            var machineHash = MachineFingerprint.ComputeHash();
            var status = await client.CheckEulaStatusAsync(token.RawJwt, machineHash);
            if (status.Accepted)
            {
                // A missing RequiredVersion is taken as CurrentVersion. A differing server version
                // is still cached, so IsAccepted stays false and the server is asked again next
                // time.
                var version = status.RequiredVersion ?? CurrentVersion;
                SaveAcceptedVersion(version);
                return version == CurrentVersion;
            }
        }
        catch { /* Offline - not accepted */ }

        // Reached when the server reports not accepted or the call throws; the cache is left
        // unchanged.
        return false;
    }

    /// <summary>
    /// Submits acceptance to the server and caches locally.
    /// Returns true on success.
    /// </summary>
    public static async Task<bool> AcceptAsync()
    {
        var token = LicenseManager.CurrentToken;
        if (token == null)
        {
            return false;
        }

        if (token.IsDev)
        {
            // Dev tokens can accept locally without server
            SaveAcceptedVersion(CurrentVersion);
            return true;
        }

        try
        {
            var client = new LicenseClient();
            var machineHash = MachineFingerprint.ComputeHash();
            await client.AcceptEulaAsync(token.RawJwt, machineHash);
            // Cached only after the server call succeeds, so a failure leaves IsAccepted as it
            // was.
            SaveAcceptedVersion(CurrentVersion);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Clears the local cache. Useful after EULA version bumps.</summary>
    public static void ClearLocal()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        catch { }
    }

    private static string? LoadCachedVersion()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return null;
            }

            // Trim keeps trailing whitespace or a newline from breaking the exact comparison.
            return File.ReadAllText(CachePath).Trim();
        }
        catch { return null; }
    }

    private static void SaveAcceptedVersion(string version)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            // If this write fails, the caller's result still stands, but the next check asks the
            // server again.
            File.WriteAllText(CachePath, version);
        }
        catch { }
    }
}
