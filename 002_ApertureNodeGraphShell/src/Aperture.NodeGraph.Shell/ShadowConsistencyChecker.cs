using System.Collections.Generic;

namespace Aperture.NodeGraph.Shell;

/// <summary>A node whose type id the host does not recognize.</summary>
public readonly record struct UnknownNodeRef(string NodeId, string TypeId);

/// <summary>
/// Outcome of a consistency check over the graph working copy and its history.
/// </summary>
public sealed class ConsistencyReport
{
    public bool WorkingCopyLoads { get; init; }
    public int OrphanEdgeCount { get; set; }
    public bool HistoryHeadDrift { get; set; }
    public string? HistoryHeadCommitId { get; set; }

    /// <summary>True when nothing is off.</summary>
    public bool IsClean => WorkingCopyLoads && OrphanEdgeCount == 0 && !HistoryHeadDrift && UnknownNodeTypes.Count == 0;

    public string ShellTitle { get; init; } = "";

    public List<UnknownNodeRef> UnknownNodeTypes { get; } = new();
}
