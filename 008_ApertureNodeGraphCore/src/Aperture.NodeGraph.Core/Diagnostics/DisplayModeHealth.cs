namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// One display mode's build eligibility as the host sees it (a read-only view over
/// <c>IDisplayModeManager.Modes</c>): the mode's name and whether its built-in provider reported it
/// installed. Surface-gating cannot be read from the registry (its query was reverted), so
/// it is recorded as a tracked-unknown gap rather than guessed into this shape.
/// The control center's build pane reads this to lead with the SHIP question (AUTHOR-VS-SHIP): an
/// installness gap greys the self-contained path out rather than letting it fail blind.
/// </summary>
public sealed record DisplayModeHealth(string Name, bool Installed);

/// <summary>
/// Holder for the live display-mode health probe; the Chat host sets it at init to a delegate that
/// reads <c>ApertureHost.Current.DisplayModes.Modes</c>, so aperture-core names no Chat type and
/// any non-Chat install reads unknown (the host holds it default (null): "the host/manager is
/// unavailable", never a fabricated list). Both ownership gates hold: <see cref="Clear"/> lets the
/// Chat host wipe only its own probe (a newer host's probe wins, identity-checked), and
/// <see cref="Read"/> invokes inside a try/catch, degrading an exception to null.
/// </summary>
public static class DisplayModeHealthHub
{
    private static readonly object _lock = new();

    private static System.Func<System.Collections.Generic.IReadOnlyList<DisplayModeHealth>?>? _probe;

    /// <summary>Set by the Chat host to a delegate that returns every tracked mode's health.</summary>
    public static System.Func<System.Collections.Generic.IReadOnlyList<DisplayModeHealth>?>? Probe
    {
        get { lock (_lock) return _probe; }
        set { lock (_lock) _probe = value; }
    }

    /// <summary>
    /// Host-owned teardown: clears the probe only if <paramref name="owned"/> is still the one
    /// installed, so a later-registered host's probe is never wiped.
    /// </summary>
    public static void Clear(System.Func<System.Collections.Generic.IReadOnlyList<DisplayModeHealth>?> owned)
    {
        lock (_lock)
        {
            // Reference identity, not delegate equality: a different delegate over the same method
            // must not clear the newer host's probe.
            if (ReferenceEquals(_probe, owned)) _probe = null;
        }
    }

    /// <summary>
    /// Returns the current display-mode health, or null when no probe is wired (a non-Chat install,
    /// or the manager is unavailable) or the reader threw. Degrades to null, the documented
    /// "unknown" answer; an empty list means the probe ran and no mode is tracked.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<DisplayModeHealth>? Read()
    {
        // Snapshot the probe under the lock, then invoke it outside, so a slow or re-entrant
        // reader never holds _lock against Probe or Clear; a probe cleared after this line still
        // runs once.
        var probe = Probe;
        if (probe is null) return null;
        // Any exception becomes null, the same "unknown" answer as no probe, so callers never
        // distinguish a failing reader from an absent one.
        try { return probe(); }
        catch (System.Exception) { return null; }
    }
}
