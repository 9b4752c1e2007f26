using Rhino;

namespace Aperture.Bim;

/// <summary>
/// The single, injectable answer to "may sync-back touch the host right now?". The bridge writes a
/// <i>read-only view of the model</i> back into the host, and the one thing it must never do is touch
/// an open drawing or sheet.
///
/// The gate itself cannot be read from this project: telling a drawing/sheet apart from anything else
/// needs the host's model API, and this project is host-free. So, exactly like
/// <see cref="BimHost.Current"/>, the host installs the predicate at startup and the bridge only ever
/// <i>consumes</i> it, pausing when it says no.
///
/// The predicate returns <c>true</c> when applying is allowed. It is a <b>pure query</b> - it is
/// polled on a short timer, and it must never raise UI or block.
///
/// If no predicate was installed, applying is allowed.
/// </summary>
public static class BimLiveGate
{
    private static readonly object _gate = new();
    private static Func<bool>? _applyingAllowed;

    /// <summary>Install the host's "may I write back?" query. Replaces any earlier one.</summary>
    public static void Install(Func<bool> applyingAllowed)
    {
        // Rejected here so that only Clear can remove the gate.
        ArgumentNullException.ThrowIfNull(applyingAllowed);
        lock (_gate) _applyingAllowed = applyingAllowed;
    }

    /// <summary>
    /// Remove the installed query - but only when <paramref name="predicate"/> is null or still the one
    /// installed, so a <i>stale</i> teardown never clears a gate a newer component re-installed.
    /// </summary>
    public static void Clear(Func<bool>? predicate)
    {
        lock (_gate)
        {
            if (_applyingAllowed == null) return;
            // Reference equality: a new delegate over the same method is a different instance, so
            // a teardown must pass the exact one it installed.
            if (predicate != null && !ReferenceEquals(_applyingAllowed, predicate)) return;
            _applyingAllowed = null;
        }
    }

    /// <summary>True once a predicate has been installed.</summary>
    public static bool IsInstalled { get { lock (_gate) return _applyingAllowed != null; } }

    /// <summary>
    /// Whether sync-back may apply, as the installed query says. True when nothing is installed or the
    /// query throws.
    /// </summary>
    public static bool ApplyingAllowed
    {
        get
        {
            Func<bool>? gate;
            // Copy under the lock but call outside it, so a slow predicate never holds up Install,
            // Clear or IsInstalled on other threads.
            lock (_gate) gate = _applyingAllowed;
            if (gate == null) return true;
            // A throwing query counts as allowed, the same as having none installed.
            try { return gate(); }
            catch { return true; }
        }
    }
}
