using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Aperture.Bim;

/// <summary>Forced-refresh pulse: armed once, taken once.</summary>
public static class BimForcedRefresh
{
    /// <summary>
    /// 0 means not armed and 1 means armed. Exchange reads and writes in one atomic step, so when
    /// two threads call TakeIfArmed at once only one of them sees the 1.
    /// </summary>
    static int _armed;

    /// <summary>Arms the pulse. Repeated calls while armed keep the arm.</summary>
    public static void ArmOnce() =>
        Interlocked.Exchange(ref _armed, 1);

    /// <summary>
    /// Consumes the arm and returns true when it was armed, so each arm is
    /// taken exactly once.
    /// </summary>
    public static bool TakeIfArmed() =>
        Interlocked.Exchange(ref _armed, 0) == 1;

    /// <summary>True when the pulse is armed.</summary>
    public static bool IsArmed => Volatile.Read(ref _armed) == 1;
}

/// <summary>
/// The host-side registration point for the BIM feature.
///
/// An adapter may register a source, a sink, a stale-marker and a watcher;
/// each is off while nothing is registered. All state is guarded by one lock,
/// and <see cref="Clear"/> resets all of it.
/// </summary>
public static class BimHost
{
    /// <summary>
    /// One lock covers all four seams, so Clear resets source, sink, stale-marker and watcher
    /// together, and a reader never sees a half-done registration.
    /// </summary>
    static readonly object _gate = new();
    static IBimSource? _current;
    /// <summary>
    /// Starts as "" rather than null, so the RegisteredBy getters never return null.
    /// </summary>
    static string _registeredBy = "";
    static string _adapterNote = "";

    /// <summary>The registered host, or <c>null</c> — and therefore off — when none is.</summary>
    public static IBimSource? Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>The adapter id the running host registered under, for the diagnostics detail.</summary>
    public static string RegisteredBy
    {
        get { lock (_gate) return _registeredBy; }
    }

    /// <summary>
    /// A short note an adapter may leave explaining why it is off. Reported by
    /// <see cref="NoSourceReason"/> when there is one.
    /// </summary>
    public static string AdapterNote
    {
        get { lock (_gate) return _adapterNote; }
        // A null value is stored as "", so NoSourceReason then falls back on the generic sentence.
        set { lock (_gate) _adapterNote = value ?? ""; }
    }

    /// <summary>
    /// The reason to give when there is nothing to report: the adapter note
    /// when one was left, and a generic sentence otherwise.
    /// </summary>
    public static string NoSourceReason() =>
        !string.IsNullOrWhiteSpace(AdapterNote) ? AdapterNote
        : "No BIM host is running.";

    /// <summary>
    /// Registers the host, replacing any host already registered. When
    /// <paramref name="registeredBy"/> is null the source's type name is used.
    /// </summary>
    public static void Register(IBimSource source, string registeredBy)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_gate)
        {
            _current = source;
            // Only null falls back to the type name. An empty or blank id is stored as given.
            _registeredBy = registeredBy ?? source.GetType().Name;
        }
    }

    /// <summary>
    /// Removes the host, the adapter note, the sink, the stale-marker and the
    /// watcher. Safe when nothing is registered.
    /// </summary>
    public static void Clear()
    {
        // Take the watcher out under the gate and stop it outside the lock.
        IBimWatcher? watcher;
        // ClearSink, ClearStaleMarker and TakeWatcher take no lock of their own. They rely on
        // being called inside this block.
        lock (_gate)
        {
            _current = null;
            _registeredBy = "";
            _adapterNote = "";
            ClearSink();
            ClearStaleMarker();
            watcher = TakeWatcher();
        }

        // Stop runs after the gate is released. A slow Stop therefore does not block other
        // threads' reads, and a Stop that waits on a thread needing the gate cannot deadlock.
        if (watcher is not null)
            try { watcher.Stop(); }
            catch
            {
                // A failing watcher must not make Clear throw.
            }
    }

    /// <summary>Asks the registered host to describe itself, or reports there is none.</summary>
    public static BimProbe Probe()
    {
        // Current is read once into a local. A concurrent Clear cannot null it between the check
        // and the call, though the probe may then run on a host that was just replaced.
        var current = Current;
        if (current is null) return BimProbe.NoHost(NoSourceReason());
        // Any exception becomes a NoHost probe carrying its message, so callers never see a throw
        // from here.
        try { return current.Probe(); }
        catch (System.Exception ex) { return BimProbe.NoHost($"BIM host probe failed: {ex.Message}"); }
    }

    /// <summary>
    /// Whether an assembly with this simple name is already loaded in this
    /// process, detected without loading it.
    /// </summary>
    public static bool IsAssemblyLoaded(string simpleName)
    {
        return FindLoadedAssembly(simpleName) is not null;
    }

    /// <summary>The loaded assembly, or <c>null</c>. Same contract as <see cref="IsAssemblyLoaded"/>.</summary>
    /// <remarks>
    /// Matches the assembly's simple name, ignoring case. A failure while
    /// scanning the loaded assemblies is reported as <c>null</c>.
    /// </remarks>
    public static Assembly? FindLoadedAssembly(string simpleName)
    {
        // Null or blank names return null without scanning.
        if (string.IsNullOrWhiteSpace(simpleName)) return null;
        try
        {
            // Only assemblies already in the domain are compared, so nothing is loaded. Any
            // exception during the scan is treated as not found.
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, simpleName, System.StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    // ---- The sink seam ----
    //
    // A second contract, separate from IBimSource, with its own registration.

    static IBimSink? _sink;
    static string _sinkRegisteredBy = "";

    /// <summary>The registered sink, or <c>null</c> — and therefore off — when none is.</summary>
    public static IBimSink? CurrentSink
    {
        get { lock (_gate) return _sink; }
    }

    /// <summary>The adapter id that registered the running sink, for the diagnostics detail.</summary>
    public static string SinkRegisteredBy
    {
        get { lock (_gate) return _sinkRegisteredBy; }
    }

    /// <summary>
    /// Registers the sink, replacing any sink already registered, like
    /// <see cref="Register"/>.
    /// </summary>
    public static void RegisterSink(IBimSink sink, string registeredBy)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            _sink = sink;
            _sinkRegisteredBy = registeredBy ?? sink.GetType().Name;
        }
    }

    /// <summary>
    /// Asks the registered sink to describe itself, or reports there is none. A
    /// throwing sink becomes a disabled probe rather than an exception, exactly
    /// as on the source side.
    /// </summary>
    public static BimSinkProbe ProbeSink()
    {
        var current = CurrentSink;
        // With no sink, this gives the same reason as the source side, including any adapter note.
        if (current is null) return BimSinkProbe.NoHost(NoSourceReason());
        try { return current.Probe(); }
        catch (System.Exception ex) { return BimSinkProbe.NoHost($"BIM host probe failed: {ex.Message}"); }
    }

    /// <summary>
    /// Only valid with _gate held. Clear is the only caller.
    /// </summary>
    private static void ClearSink()
    {
        _sink = null;
        _sinkRegisteredBy = "";
    }

    // ---- The stale-signalling seam ----
    //
    // A third contract, separate from both IBimSource and IBimSink.

    static IBimStaleMarker? _staleMarker;
    static string _staleMarkerRegisteredBy = "";

    /// <summary>The registered stale-marker, or <c>null</c> — and therefore off — when none is.</summary>
    public static IBimStaleMarker? CurrentStaleMarker
    {
        get { lock (_gate) return _staleMarker; }
    }

    /// <summary>The adapter id that registered the running stale-marker, for the diagnostics detail.</summary>
    public static string StaleMarkerRegisteredBy
    {
        get { lock (_gate) return _staleMarkerRegisteredBy; }
    }

    /// <summary>
    /// Registers the stale-signalling contract, replacing any already
    /// registered, like <see cref="Register"/>.
    /// </summary>
    public static void RegisterStaleMarker(IBimStaleMarker marker, string registeredBy)
    {
        ArgumentNullException.ThrowIfNull(marker);
        lock (_gate)
        {
            _staleMarker = marker;
            _staleMarkerRegisteredBy = registeredBy ?? marker.GetType().Name;
        }
    }

    private static void ClearStaleMarker()
    {
        _staleMarker = null;
        _staleMarkerRegisteredBy = "";
    }

    // ---- The watch seam ----
    //
    // A fourth contract, separate from all three above.

    static IBimWatcher? _watcher;
    static string _watcherRegisteredBy = "";

    /// <summary>The registered watcher, or <c>null</c> — and therefore off — when none is.</summary>
    public static IBimWatcher? CurrentWatcher
    {
        get { lock (_gate) return _watcher; }
    }

    /// <summary>The adapter id that registered the running watcher, for the diagnostics detail.</summary>
    public static string WatcherRegisteredBy
    {
        get { lock (_gate) return _watcherRegisteredBy; }
    }

    /// <summary>
    /// Registers the watcher, replacing any watcher already registered, like
    /// <see cref="Register"/>.
    /// </summary>
    public static void RegisterWatcher(IBimWatcher watcher, string registeredBy)
    {
        ArgumentNullException.ThrowIfNull(watcher);
        lock (_gate)
        {
            _watcher = watcher;
            _watcherRegisteredBy = registeredBy ?? watcher.GetType().Name;
        }
    }

    /// <summary>
    /// Detaches the watcher and returns it, so the caller can call
    /// <see cref="IBimWatcher.Stop"/> outside the lock. Called under the gate.
    /// </summary>
    private static IBimWatcher? TakeWatcher()
    {
        // Only valid with _gate held. The watcher is detached here but not stopped, so the caller
        // must call Stop once the gate is released.
        var watcher = _watcher;
        _watcher = null;
        _watcherRegisteredBy = "";
        return watcher;
    }
}
