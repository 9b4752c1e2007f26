using System;
namespace Aperture.Bim;
/// <summary>
/// Reading back the elements a change already announced, without reading the model first.
/// </summary>
public static class BimDeltaRead
{
    private static BimLiveRequest _how;
    private static readonly object _gate = new();
    /// <summary>
    /// Install how a change's elements are read, while the raising host is alive to do it.
    /// <see cref="Clear"/> removes it again when the session closes.
    /// </summary>
    public static void Install(BimLiveRequest how)
    {
        ArgumentNullException.ThrowIfNull(how);
        // A second Install replaces the first without needing a Clear.
        lock (_gate) _how = how;
    }
    /// <summary>Remove the installed reader. Only the one installed, so a late close cannot unset a reopened session's reader.</summary>
    public static void Clear(BimLiveRequest how)
    {
        // Passing null clears whatever is installed. A different instance leaves the current
        // reader in place.
        lock (_gate) { if (_how == null) return; if (how != null && !ReferenceEquals(_how, how)) return; _how = null; }
    }
    /// <summary>Whether a reader is installed, so a change could be applied at all.</summary>
    public static bool IsInstalled { get { lock (_gate) return _how is not null; } }
    /// <summary>How changes are read, or <c>null</c> when none is installed.</summary>
    public static BimLiveRequest Current { get { lock (_gate) return _how; } }
}
