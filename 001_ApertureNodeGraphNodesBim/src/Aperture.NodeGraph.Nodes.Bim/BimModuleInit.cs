using System;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Aperture.Bim;
using Aperture.NodeGraph.Core;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Bundle-load wiring for the BIM ingest, kept out of <see cref="BimIngestNode"/>.
///
/// <para>It is inert until a BIM read runs: the callback it installs fires only
/// when the host reports staleness.</para>
/// </summary>
internal static class BimModuleInit
{
    private static bool _installed;

    [ModuleInitializer]
    internal static void OnLoad()
    {
        // A repeated call returns here, so this method never installs the wake twice.
        if (_installed) return;
        _installed = true;
        RegisterStaleWake();
    }

    /// <summary>
    /// The host's stale callback wakes the graph's own form refresh, so the
    /// notice appears while the user is looking, not on their next edit.
    ///
    /// <para>On <b>unload</b> the seam's reference is removed — guarded to this
    /// one delegate — so a stale callback cannot outlive the load context it
    /// points into.</para>
    /// </summary>
    private static void RegisterStaleWake()
    {
        // One delegate instance feeds both Install and the unload Clear, so the removal names
        // exactly what was installed.
        Action wake = GraphRefreshNotifier.RequestFormRefresh;
        BimStaleNotifier.Install(wake);
        var alc = AssemblyLoadContext.GetLoadContext(typeof(BimModuleInit).Assembly);
        // With no load context there is no unload to hook, and the wake stays installed.
        if (alc != null)
            alc.Unloading += _ => BimStaleNotifier.Clear(wake);
    }
}
