using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>Static dependency graph across referenced subnetwork modules.
/// We only track references made via <c>ReferencedPath</c>; the inline
/// body isn't a "module dependency" in the build-system sense.</summary>
public sealed class ModuleDependencyGraph
{
    /// <summary>Module keys, case-insensitive. Includes
    /// the start module — every reachable module appears.</summary>
    public IReadOnlyList<string> Modules => _modules;

    /// <summary>For each module, the dependency edges it directly
    /// references via subnetwork nodes.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<DependencyEdge>> Edges => _edges;

    /// <summary>Detected cycles. Each entry is the full cycle path including
    /// the repeated start module at both ends for visual clarity.
    /// Empty when the graph is a DAG.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Cycles => _cycles;

    /// <summary>Walk the graph rooted at the open module. Resolves each
    /// referenced path via <paramref name="resolver"/>, recursing into the
    /// resolved module's own refs. Loops are bounded by tracking the visited
    /// set per traversal — a module appears once in <see cref="Modules"/>.</summary>
    public static ModuleDependencyGraph Build(
        GraphDefinition startGraph,
        string startKey,
        string startContainingDir,
        ModuleResolver resolver)
    {
        var g = new ModuleDependencyGraph();
        // The start module gets an edge list before walking. References back to it record an edge
        // but never walk it again.
        g._modules.Add(startKey);
        g._raw[startKey] = new List<DependencyEdge>();
        g.Walk(startGraph, startKey, startContainingDir, resolver, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        // Promote raw lists to IReadOnlyList edges.
        foreach (var (k, list) in g._raw)
            g._edges[k] = list;

        // Must run after _edges is filled, because Dfs reads it.
        g.DetectCycles();
        return g;
    }

    private readonly List<string> _modules = new();
    private readonly Dictionary<string, List<DependencyEdge>> _raw
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<DependencyEdge>> _edges
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IReadOnlyList<string>> _cycles = new();

    private void Walk(
        GraphDefinition graph,
        string hostKey,
        string containingDir,
        ModuleResolver resolver,
        HashSet<string> visited)
    {
        foreach (var node in graph.Nodes)
        {
            if (!node.IsSubnetwork) continue;
            var body = node.Subnetwork!;
            if (string.IsNullOrEmpty(body.ReferencedPath)) continue;

            var versionDir = resolver.ResolveVersionDirectory(
                body.ReferencedPath, body.ReferencedVersion, containingDir);
            // Unresolvable references are skipped and produce no edge and no module.
            if (versionDir is null) continue;

            // Compute the module key from the version dir: the directory
            // two levels above it, as a full path.
            var nameDir = Path.GetDirectoryName(versionDir) ?? versionDir;
            // Example: versionDir "/lib/m/blur/2" gives nameDir "/lib/m/blur" and key "/lib/m".
            // GetFullPath makes relative and absolute spellings produce one key.
            var modBase = Path.GetDirectoryName(nameDir) ?? nameDir;
            modBase = Path.GetFullPath(modBase);

            var edge = new DependencyEdge
            {
                FromModuleBase = hostKey,
                ToModuleBase   = modBase,
                SubnetworkId   = node.Id,
                Version        = body.ReferencedVersion,
            };
            // The edge is recorded even when the target is already known, so back-references stay
            // visible to DetectCycles.
            _raw[hostKey].Add(edge);

            // Each module is walked only on first discovery. Later references add edges but no
            // further traversal.
            if (!_modules.Contains(modBase, StringComparer.OrdinalIgnoreCase))
            {
                _modules.Add(modBase);
                // Creating the list here lets _raw[hostKey] succeed once this module is the host
                // in the recursive call.
                _raw[modBase] = new List<DependencyEdge>();
            }
            else continue;

            // Bound recursion via the path-since-root visited set.
            if (visited.Contains(modBase)) continue;
            visited.Add(modBase);

            var sub = resolver.LoadModule(versionDir);
            // A module that fails to load stays listed with no outgoing edges.
            if (sub is not null)
                Walk(sub, modBase, versionDir, resolver, visited);

            // Removing the module keeps visited limited to the current path from the root.
            visited.Remove(modBase);
        }
    }

    private void DetectCycles()
    {
        var onStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var done    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack   = new List<string>();

        // Three-state DFS: onStack marks the active path and done marks finished modules, so each
        // module's edges are explored once.
        void Dfs(string node)
        {
            if (done.Contains(node)) return;
            if (onStack.Contains(node))
            {
                // Found a cycle: extract from the first occurrence to end.
                var start = stack.IndexOf(node);
                if (start >= 0)
                {
                    // Example: stack [A, B, C] with edge C→A records [A, B, C, A].
                    var cycle = stack.Skip(start).Concat(new[] { node }).ToList();
                    _cycles.Add(cycle);
                }
                return;
            }

            onStack.Add(node);
            stack.Add(node);
            if (_edges.TryGetValue(node, out var deps))
            {
                foreach (var e in deps) Dfs(e.ToModuleBase);
            }
            stack.RemoveAt(stack.Count - 1);
            onStack.Remove(node);
            done.Add(node);
        }

        foreach (var m in _modules) Dfs(m);
    }

    /// <summary>One directed edge in the dependency graph.</summary>
    public sealed class DependencyEdge
    {
        public string FromModuleBase { get; init; } = "";
        public string ToModuleBase   { get; init; } = "";
        public string SubnetworkId   { get; init; } = "";
        public string? Version       { get; init; }
    }
}
