namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Where a form-action signal came from. Controllers read this to decide the
/// dispatch path:
///   • <see cref="Ui"/> — user edited the node panel; route through undo.
///   • <see cref="Mcp"/> — AI client sent update_value; route direct, mark dirty.
///   • <see cref="Load"/> — JSON file import; migration layers apply; no undo.
///   • <see cref="Action"/> — a form action ran (e.g. Place from Literal);
///     mutations flow through standard undo.
///   • <see cref="Default"/> — factory rebuild; no change propagation at all.
/// </summary>
public enum FormValueOrigin
{
    Ui,
    Mcp,
    Load,
    Action,
    Default,
    View
}
