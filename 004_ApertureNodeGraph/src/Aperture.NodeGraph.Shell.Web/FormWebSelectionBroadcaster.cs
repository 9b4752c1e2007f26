using System;

namespace Aperture.NodeGraph.Shell.Web;

/// <summary>
/// Broadcasts object-selection requests from the form-side UI
/// to the canvas NodeView.
/// </summary>
public static class FormWebSelectionBroadcaster
{
    /// <summary>Event fired when form requests the canvas select specific nodes.</summary>
    public static event Action<string[]>? SelectionRequested;

    /// <summary>
    /// Broadcasts a selection request to all subscribers.
    /// </summary>
    /// <param name="nodeIds">The IDs of the nodes to select.</param>
    public static void Broadcast(string[] nodeIds)
    {
        // Invoking with no subscribers does nothing; every handler receives the same array
        // instance, so handlers should not modify it.
        SelectionRequested?.Invoke(nodeIds);
    }
}
