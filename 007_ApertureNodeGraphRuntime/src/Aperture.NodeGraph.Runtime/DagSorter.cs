/*
 * Orders node ids so every edge's source precedes its target by counting incoming edges and
 * repeatedly releasing nodes whose count reaches zero; any leftover nodes mean a cycle.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Kahn's-algorithm topological sort. Surfaces cycles as a thrown exception with the
/// count of nodes that could not be ordered.
/// </summary>
internal static class DagSorter
{
    internal static List<string> Sort(IEnumerable<string> nodeIds, IEnumerable<(string from, string to)> edges)
    {
        var nodesSet = nodeIds.ToHashSet();
        var inDegree = nodesSet.ToDictionary(n => n, _ => 0);
        var outgoing = nodesSet.ToDictionary(n => n, _ => new List<string>());

        foreach (var (from, to) in edges)
        {
            // Edges that touch an id outside the node set are skipped instead of failing.
            if (!nodesSet.Contains(from) || !nodesSet.Contains(to)) continue;
            outgoing[from].Add(to);
            inDegree[to]++;
        }

        var queue = new Queue<string>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var ordered = new List<string>(nodesSet.Count);

        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            ordered.Add(n);
            foreach (var next in outgoing[n])
            {
                inDegree[next]--;
                if (inDegree[next] == 0) queue.Enqueue(next);
            }
        }

        // Nodes on a loop or downstream of one never reach zero; with a->b, b->a and three free
        // nodes, three are ordered and two are reported.
        if (ordered.Count != nodesSet.Count)
            throw new GraphCycleException($"Graph contains a cycle. {nodesSet.Count - ordered.Count} node(s) could not be reached.");

        return ordered;
    }
}
