namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// An event node that (a) declares WHICH DocEvents arm it and (b) optionally
/// presents as an inert wire while it can't meaningfully fire. Unlike
/// <see cref="IDocEventTriggeredNode"/>, the SDK acts on both: the doc-event
/// listener routes to <b>declared</b> nodes (Reading items/layers/objects
/// doesn't make a node an event node), and the gate resolves scoped nodes
/// that aren't "alive now" as a bypass-equivalent — so
/// <c>Selection Object</c> with nothing selected neither fires nor drags its
/// dependents down with a false "Execution failed: nothing selected".
/// </summary>
public interface IDocEventScopedNode : IDocEventTriggeredNode
{
    /// <summary>
    /// Whether the node can produce output right now. <c>false</c> ⇒ the node
    /// resolves to an inert "scoped" wire instead of running; its dependents
    /// then resolve normally. Default <c>true</c> (scoping is opt-in per node).
    /// Called from the execute worker — item-model reads only (e.g.
    /// <c>doc.GSelection</c>), never rhino-cs <c>res.Fetch()</c> / control
    /// COM, which demand the UI thread.
    /// </summary>
    bool IsScopedNow => true;

    /// <summary>
    /// UI-thread-only cleanup after the node RESOLVES (fired, batched, or
    /// scoped) — e.g. Selection Object unhooks a pending
    /// <c>RhinoApp.Wait</c> handler once its change is captured. Skipped when
    /// the node <b>defers</b> (listener-vanished mid-run): deferral means
    /// "still waiting on that same change; re-run later," and tearing the
    /// hook down there would lose the very thing being waited for.
    /// </summary>
    void OnResolvePending() {}
}
