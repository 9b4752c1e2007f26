using System;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Tiny broadcast channel for graph-shape changes that should force a
/// live form to re-instantiate from scratch rather than diff in place.
///
/// Static-event shape is deliberate: the publisher lives in Core, the
/// subscribers live in each host plugin, and this is fundamentally a
/// multicast signal. Hosts are expected to subscribe at load and
/// unsubscribe at shutdown so a second subscription does not double-fire.
/// </summary>
public static class GraphRefreshNotifier
{
    /// <summary>
    /// Fires when the active working copy of the graph has been
    /// structurally modified in a way that invalidates each host's
    /// in-memory form snapshot. Subscribers should rebuild their form
    /// and force a visible redraw.
    /// </summary>
    public static event Action? FormRefreshRequested;

    /// <summary>
    /// Raise <see cref="FormRefreshRequested"/>. Always safe to call - with
    /// no subscribers this is a no-op. Hosts that subscribe should marshal
    /// any UI-affecting work onto their own UI thread before mutating controls.
    /// </summary>
    public static void RequestFormRefresh() => FormRefreshRequested?.Invoke();
}
