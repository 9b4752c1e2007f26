namespace Aperture.NodeGraph.Runtime;

/// <summary>Per-node execution state.</summary>
public enum NodeState
{
    Fresh,   // Has valid output
    Dirty,   // Upstream changed; output is stale
    Error    // Execution failed
}
