namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// <see cref="IDocEventTriggeredNode"/> that can cheaply tell whether a <see cref="DocEventInfo"/>
/// should affect its result, so the shell can skip the expensive recompute on unrelated churn.
/// </summary>
/// <remarks>
/// Opt-in marker sibling to <see cref="IDocEventTriggeredNode"/>; nodes without it keep the
/// unfiltered path.
/// </remarks>
public interface IDocEventFilterNode : IDocEventTriggeredNode
{
    /// <summary>
    /// <c>true</c> → recompute. <c>false</c> → the edit cannot change this node's result; the shell
    /// keeps its last run. Must be safe to call on any <see cref="DocEventKinds.LayerTable"/>
    /// event and must never throw.
    /// </summary>
    bool IsDocEventRelevant(in DocEventInfo info);

    /// <summary>
    /// Quiet period in milliseconds used to coalesce bursts of events before recomputing.
    /// </summary>
    int QuietMs { get; }
}
