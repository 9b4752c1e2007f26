namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// Tracks whether the current user has ever signed in on this machine, using a marker
/// file in the application data folder. The result is cached after the first lookup.
/// </summary>
public static class AccountHistory
{
    /// <summary>
    /// Both markers share this per-user folder with the EULA cache.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aperture");
    private static readonly string MarkerPath = Path.Combine(Dir, "account.seen");

    private static bool? _cached;

    public static bool HasSignedInBefore
    {
        get
        {
            // Once set, the cache is never refreshed, so deleting the marker takes effect only
            // after a restart.
            if (_cached.HasValue)
            {
                return _cached.Value;
            }

            try
            {
                _cached = File.Exists(MarkerPath);
            }
            catch
            {
                // An unreadable location counts as never signed in instead of throwing.
                _cached = false;
            }

            return _cached.Value;
        }
    }

    public static void Mark()
    {
        if (_cached == true)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("o"));
            // Cached only after the write succeeds, so a failed write lets the next call retry.
            _cached = true;
        }
        catch
        {
            // Silent; the marker is a UX nicety, not a security mechanism.
        }
    }
}
