/*
 * Checks an authoring graph and, recursively, every inline subnetwork body, gathering readable
 * error strings instead of throwing. At each level it looks for a cycle among that level's own
 * nodes. For each subnetwork node it checks that exposures, promotions and inner edges refer to
 * nodes inside the inline body, and that outer names are unique. Errors from nested levels carry a
 * slash-separated scope prefix such as "[a/b] ". An empty list means every check passed.
 */
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

public static class SubnetworkValidator
{
    public static List<string> Validate(GraphDefinition authoring)
    {
        var errors = new List<string>();
        ValidateInner(authoring, "", errors);
        return errors;
    }

    private static void ValidateInner(GraphDefinition graph, string scope, List<string> errors)
    {
        // The root level gets no prefix; a nested level reads like "[outer/inner] ".
        string prefix = string.IsNullOrEmpty(scope) ? "" : $"[{scope}] ";

        // Each level is checked for cycles on its own, so a subnet wrapper counts as one node here
        // even if its body is acyclic.
        var cycle = FindCycle(graph);
        if (cycle.Count > 0)
        {
            string where = string.IsNullOrEmpty(scope) ? "root authoring graph" : scope;
            errors.Add(
                $"{prefix}Authoring graph contains a cycle at {where}: " +
                $"{string.Join(" → ", cycle)}. Subnet wrappers must form " +
                "a DAG even when their inner expansion is acyclic — " +
                "move the offending exposure(s) so data flows in one " +
                "direction at every nesting level.");
        }

        foreach (var node in graph.Nodes)
        {
            if (!node.IsSubnetwork) continue;

            var body = node.Subnetwork!;
            // The reference checks and the recursion need an inline body. The duplicate-name
            // checks below run for every subnetwork node.
            if (body.InlineGraph != null)
            {
                // Inner ids are compared ordinally, so a reference that differs only in case is
                // reported as missing.
                var innerIds = new HashSet<string>(
                    body.InlineGraph.Nodes.Select(n => n.Id),
                    StringComparer.Ordinal);

                foreach (var exp in body.ExposedInputs.Concat(body.ExposedOutputs))
                {
                    if (!innerIds.Contains(exp.InnerNodeId))
                    {
                        errors.Add(
                            $"{prefix}Subnetwork '{node.Id}': exposure '{exp.OuterName}' " +
                            $"references inner node '{exp.InnerNodeId}' which does not exist.");
                    }
                }

                foreach (var prom in body.PromotedParameters)
                {
                    if (!innerIds.Contains(prom.InnerNodeId))
                    {
                        errors.Add(
                            $"{prefix}Subnetwork '{node.Id}': promotion '{prom.OuterName}' " +
                            $"references inner node '{prom.InnerNodeId}' which does not exist.");
                    }
                }

                // Both endpoints are checked separately, so an edge with both ends outside the
                // body yields two errors.
                foreach (var e in body.InlineGraph.Edges)
                {
                    if (!innerIds.Contains(e.From.NodeId))
                        errors.Add(
                            $"{prefix}Subnetwork '{node.Id}': inner edge '{e.Id}' source " +
                            $"'{e.From.NodeId}' is outside the subnetwork.");
                    if (!innerIds.Contains(e.To.NodeId))
                        errors.Add(
                            $"{prefix}Subnetwork '{node.Id}': inner edge '{e.Id}' target " +
                            $"'{e.To.NodeId}' is outside the subnetwork.");
                }

                // The scope builds up as a path, for example "A" and then "A/B" for subnetwork B
                // inside A.
                string innerScope = string.IsNullOrEmpty(scope) ? node.Id : scope + "/" + node.Id;
                ValidateInner(body.InlineGraph, innerScope, errors);
            }

            // Grouping reports each duplicated name once, however many times it repeats.
            foreach (var dup in body.ExposedInputs
                .GroupBy(e => e.OuterName, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key))
            {
                errors.Add($"{prefix}Subnetwork '{node.Id}': duplicate ExposedInput OuterName '{dup}'.");
            }
            foreach (var dup in body.ExposedOutputs
                .GroupBy(e => e.OuterName, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key))
            {
                errors.Add($"{prefix}Subnetwork '{node.Id}': duplicate ExposedOutput OuterName '{dup}'.");
            }
            foreach (var dup in body.PromotedParameters
                .GroupBy(p => p.OuterName, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key))
            {
                errors.Add($"{prefix}Subnetwork '{node.Id}': duplicate PromotedParameter OuterName '{dup}'.");
            }
        }
    }

    /// <summary>
    /// Uses Kahn's topological sort: nodes whose in-degree never reaches 0 lie on a cycle or
    /// downstream of one. Returns an empty list when every node is processed, and otherwise a
    /// concrete loop found by DfsCycle.
    /// </summary>
    private static List<string> FindCycle(GraphDefinition graph)
    {
        var inDegree = new Dictionary<string, int>(StringComparer.Ordinal);
        var adj      = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            inDegree[node.Id] = 0;
            adj[node.Id]      = new List<string>();
        }
        foreach (var e in graph.Edges)
        {
            // Edges whose endpoints are not nodes at this level are ignored here; the edge checks
            // in ValidateInner report them.
            if (adj.ContainsKey(e.From.NodeId) && inDegree.ContainsKey(e.To.NodeId))
            {
                adj[e.From.NodeId].Add(e.To.NodeId);
                inDegree[e.To.NodeId]++;
            }
        }

        var queue = new Queue<string>(
            inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var processed = new HashSet<string>(StringComparer.Ordinal);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            processed.Add(cur);
            foreach (var next in adj[cur])
            {
                inDegree[next]--;
                if (inDegree[next] == 0)
                    queue.Enqueue(next);
            }
        }
        if (processed.Count == graph.Nodes.Count) return new List<string>();

        // This set can include nodes that are only downstream of a cycle, so a depth-first search
        // is used to extract an actual loop.
        var onCycle = new HashSet<string>(
            graph.Nodes.Select(n => n.Id).Where(id => !processed.Contains(id)),
            StringComparer.Ordinal);
        foreach (var start in onCycle)
        {
            var path   = new List<string>();
            var onPath = new HashSet<string>(StringComparer.Ordinal);
            if (DfsCycle(start, adj, onCycle, path, onPath, out var cycle))
                return cycle;
        }
        // Fallback when no search finds a loop: report one unprocessed node alone.
        return onCycle.Take(1).ToList();
    }

    /// <summary>
    /// Walks depth-first within scope. On reaching a node already on the current path, it returns
    /// the path slice from that node, with the node appended again: path A,B,C with an edge C→A
    /// gives A→B→C→A.
    /// </summary>
    private static bool DfsCycle(string node,
        Dictionary<string, List<string>> adj,
        HashSet<string> scope,
        List<string> path,
        HashSet<string> onPath,
        out List<string> cycle)
    {
        path.Add(node);
        onPath.Add(node);
        foreach (var nx in adj[node])
        {
            // Nodes outside the unprocessed set cannot be on a cycle, so they are skipped.
            if (!scope.Contains(nx)) continue;
            if (onPath.Contains(nx))
            {
                int start = path.IndexOf(nx);
                cycle = path.GetRange(start, path.Count - start);
                cycle.Add(nx);
                return true;
            }
            if (DfsCycle(nx, adj, scope, path, onPath, out cycle))
                return true;
        }
        // Backtracks, so the path and onPath describe only the current branch.
        path.RemoveAt(path.Count - 1);
        onPath.Remove(node);
        cycle = new List<string>();
        return false;
    }
}
