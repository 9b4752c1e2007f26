using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Runtime;

/// <summary>One node's evaluation finished: outcome, optional error, timing, and its position
/// among the nodes re-evaluated in this pass.</summary>
public sealed record NodeEvalEvent(
    string NodeId,
    string? DisplayName,
    bool Success,
    string? Error,
    double DurationMs,
    int EvalIndex,
    int TotalDirty);

/// <summary>A node's current profiling record, flushed together with the time elapsed so far.</summary>
public sealed record NodeProfileFlushEvent(
    string NodeId,
    string? DisplayName,
    double ElapsedMsSoFar,
    Core.Profile.NodeProfileRecord Record);
