namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Canvas -> App broadcast of the currently selected vertex nodes (the canvas selection INDEX).
/// MainForm subscribes at wiring time to drive the viewport selection overlay. Sibling of
/// MacroCatalogReloadBroadcaster (static event no-sub default).
/// </summary>
public static class CanvasSelectionBroadcaster {
    public static event System.Action<string[]>? SelectionChanged;

    public static void Broadcast(string[] nodeIds) => SelectionChanged?.Invoke(nodeIds);
}
