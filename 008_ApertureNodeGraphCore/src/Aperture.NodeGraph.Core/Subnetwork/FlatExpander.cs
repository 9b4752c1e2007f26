using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Flattens subnetwork nesting into one graph. Every inlined node and edge id is the instance path
/// joined by IdSeparator.
/// </summary>
public static class FlatExpander
{
    /// <summary>
    /// Composed ids stack per nesting level. Instance "A" holding instance "B" holding node "c"
    /// gives "A/B/c".
    /// </summary>
    public const string IdSeparator = "/";

    /// <summary>
    /// Flatten a possibly-subnetwork-bearing authoring graph into a flat
    /// graph with no nested subnetworks. Subnetwork nodes are NOT in
    /// the output — their bodies are inlined as prefixed siblings, and
    /// edges that pointed into / out of subnetwork nodes are rewired to
    /// point at the corresponding inner nodes through the body's
    /// declared port-exposures.
    ///
    /// The caller is responsible for resolving referenced subnetworks
    /// (loading the body file and populating <c>Subnetwork.InlineGraph</c>)
    /// before invoking this method. Referenced bodies that haven't been
    /// resolved cause an <see cref="InvalidOperationException"/>.
    /// </summary>
    public static GraphDefinition Expand(GraphDefinition authoring)
    {
        if (authoring is null) throw new ArgumentNullException(nameof(authoring));

        // Name, version, inputs, outputs, groups and notes are added as-is. Only nodes and edges
        // are rebuilt.
        var flat = new GraphDefinition(authoring.Name, authoring.Version);
        flat.Inputs.AddRange(authoring.Inputs);
        flat.Outputs.AddRange(authoring.Outputs);
        flat.Groups.AddRange(authoring.Groups);
        flat.Notes.AddRange(authoring.Notes);

        var subnetNodes = new List<NodeInstanceDef>();

        foreach (var node in authoring.Nodes)
        {
            if (node.IsSubnetwork) { subnetNodes.Add(node); continue; }
            flat.Nodes.Add(CloneNode(node));
        }

        // Inline each subnetwork body.
        foreach (var sn in subnetNodes)
            InlineSubnetworkBody(sn, flat);

        // Build "exposure → inner endpoint" lookup so we can rewire
        // edges that reference subnetwork-node ports.
        var exposureMap = BuildExposureMap(subnetNodes);
        // Subnetwork nodes are absent from the output, so any edge endpoint naming one of these
        // ids must be redirected through an exposure.
        var subnetIds = new HashSet<string>(subnetNodes.Select(sn => sn.Id), StringComparer.Ordinal);

        foreach (var edge in authoring.Edges)
        {
            // An edge on a subnetwork port with no matching exposure is dropped silently rather
            // than failing the expansion.
            if (!TryResolveEndpoint(edge.From, isInput: false, exposureMap, subnetIds, out var from))
                continue;
            if (!TryResolveEndpoint(edge.To, isInput: true, exposureMap, subnetIds, out var to))
                continue;

            flat.Edges.Add(new EdgeDef(edge.Id, from.NodeId, from.Port, to.NodeId, to.Port));
        }

        return flat;
    }

    /// <summary>
    /// Lookup over all exposures across all subnetwork nodes in the
    /// authoring graph. Key: (subnetInstanceId, isInput, outerName).
    /// Value: the inner target the exposure points at, with the inner
    /// node id pre-prefixed by the subnetwork instance id.
    /// </summary>
    private static Dictionary<(string SubnetId, bool IsInput, string OuterName), EdgeEndpoint>
        BuildExposureMap(List<NodeInstanceDef> subnetworkNodes)
    {
        var map = new Dictionary<(string, bool, string), EdgeEndpoint>();
        foreach (var sn in subnetworkNodes)
        {
            var body = sn.Subnetwork;
            if (body is null) continue;

            foreach (var ex in body.ExposedInputs)
            {
                var r = ResolveExposure(body.InlineGraph, ex.InnerNodeId, ex.InnerPort, true);
                // A repeated OuterName on the same side overwrites the earlier entry. Example:
                // instance "A" exposes port "x" of inner subnet "B", and B exposes "x" from node
                // "c" port "y". That maps to ("A/B/c", "y"), the id nested inlining gives that
                // node.
                map[(sn.Id, true, ex.OuterName)] = new EdgeEndpoint(
                    sn.Id + FlatExpander.IdSeparator + r.NodeId, r.Port);
            }

            foreach (var ex in body.ExposedOutputs)
            {
                var r = ResolveExposure(body.InlineGraph, ex.InnerNodeId, ex.InnerPort, false);
                map[(sn.Id, false, ex.OuterName)] = new EdgeEndpoint(
                    sn.Id + FlatExpander.IdSeparator + r.NodeId, r.Port);
            }
        }
        return map;
    }

    private static EdgeEndpoint ResolveExposure(GraphDefinition? graph, string nodeId, string port, bool isInput)
    {
        // Nested subnetwork nodes vanish after flattening. An exposure aimed at one is therefore
        // followed through that body's own exposures until it reaches a plain node.
        var nested = graph?.Nodes.FirstOrDefault(n => n.Id == nodeId && n.IsSubnetwork)?.Subnetwork;
        if (nested is not null)
            foreach (var ex in isInput ? nested.ExposedInputs : nested.ExposedOutputs)
                if (ex.OuterName == port)
                {
                    var inner = ResolveExposure(nested.InlineGraph, ex.InnerNodeId, ex.InnerPort, isInput);
                    return new EdgeEndpoint(nodeId + FlatExpander.IdSeparator + inner.NodeId, inner.Port);
                }
        return new EdgeEndpoint(nodeId, port);
    }

    private static bool TryResolveEndpoint(
        EdgeEndpoint endpoint,
        bool isInput,
        Dictionary<(string, bool, string), EdgeEndpoint> exposures,
        HashSet<string> subnetIds,
        out EdgeEndpoint resolved)
    {
        // Endpoints on subnetwork instances resolve only through the exposure map. A miss returns
        // false and the caller drops the edge.
        if (subnetIds.Contains(endpoint.NodeId))
            return exposures.TryGetValue((endpoint.NodeId, isInput, endpoint.Port), out resolved);

        // Not a subnetwork instance — keep the endpoint as-is.
        resolved = endpoint;
        return true;
    }

    private static NodeInstanceDef CloneNode(NodeInstanceDef n)
    {
        var copy = new NodeInstanceDef(n.Id, n.TypeId, n.DisplayName);
        copy.SetPosition(n.Position.X, n.Position.Y);
        copy.Preview = n.Preview;
        copy.Enabled = n.Enabled;
        copy.Subnetwork = n.Subnetwork;
        foreach (var kv in n.Parameters) copy.Parameters[kv.Key] = kv.Value;
        return copy;
    }

    /// <summary>
    /// Walk a subnetwork node's inner graph, expand any nested
    /// subnetworks recursively, apply parameter-promotion overrides,
    /// and append the resulting prefixed nodes + edges to <paramref name="flat"/>.
    /// </summary>
    private static void InlineSubnetworkBody(NodeInstanceDef snNode, GraphDefinition flat)
    {
        var body = snNode.Subnetwork!;

        if (body.InlineGraph is null)
        {
            // ReferencedPath separates a body that was never loaded from one with no content at
            // all. Both are fatal.
            if (!string.IsNullOrEmpty(body.ReferencedPath))
                throw new InvalidOperationException(
                    $"Subnetwork '{snNode.Id}' references '{body.ReferencedPath}' but the body " +
                    $"has not been resolved. Module resolution must run before flat expansion.");

            throw new InvalidOperationException(
                $"Subnetwork '{snNode.Id}' has no inner graph (neither inline nor referenced). " +
                $"Either populate InlineGraph or set ReferencedPath + resolve.");
        }

        // Recursively flatten the inner graph (handles nested subnets).
        var inner = Expand(body.InlineGraph);

        // Apply parameter-promotion overrides — group by inner-target id,
        // the snNode's parameter values override the body's defaults.
        var parameterOverrides = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var pp in body.PromotedParameters)
        {
            // A key present on the outer node wins even when its value is null. The declared
            // default applies only when the key is absent.
            object? value = snNode.Parameters.TryGetValue(pp.OuterName, out var v)
                ? v : pp.DefaultValue;

            // This must match the composed id built for inner nodes below. A promotion aimed
            // deeper has to name the inner id already prefixed by the recursive Expand, e.g.
            // "B/c".
            var composedInnerId = snNode.Id + FlatExpander.IdSeparator + pp.InnerNodeId;
            if (!parameterOverrides.TryGetValue(composedInnerId, out var dict))
                parameterOverrides[composedInnerId] = dict = new Dictionary<string, object?>(StringComparer.Ordinal);
            dict[pp.InnerParameter] = value;
        }

        // Append the inner graph's nodes, prefixed.
        foreach (var innerNode in inner.Nodes)
        {
            var composed = snNode.Id + FlatExpander.IdSeparator + innerNode.Id;
            // Guards against an outer node already named like an inlined one, e.g. a top-level
            // "A/c" beside instance "A" with inner node "c".
            if (flat.Nodes.Any(x => x.Id == composed))
                throw new InvalidOperationException(
                    $"Subnetwork '{snNode.Id}' inlining would collide with existing " +
                    $"node id '{composed}'.");

            var prefixed = new NodeInstanceDef(composed, innerNode.TypeId, innerNode.DisplayName);
            prefixed.SetPosition(innerNode.Position.X, innerNode.Position.Y);
            prefixed.Preview = innerNode.Preview;
            prefixed.Enabled = innerNode.Enabled;
            // Body parameters are copied first, so the promoted overrides applied next take
            // precedence.
            foreach (var kv in innerNode.Parameters) prefixed.Parameters[kv.Key] = kv.Value;

            // Promoted overrides win.
            if (parameterOverrides.TryGetValue(composed, out var overrides))
                foreach (var kv in overrides) prefixed.Parameters[kv.Key] = kv.Value;

            flat.Nodes.Add(prefixed);
        }

        // Append inner edges, prefixed.
        foreach (var innerEdge in inner.Edges)
        {
            // Inner edge ids are prefixed too, which keeps them unique when the same body is
            // inlined under several instances.
            flat.Edges.Add(new EdgeDef(
                snNode.Id + FlatExpander.IdSeparator + innerEdge.Id,
                snNode.Id + FlatExpander.IdSeparator + innerEdge.From.NodeId,
                innerEdge.From.Port,
                snNode.Id + FlatExpander.IdSeparator + innerEdge.To.NodeId,
                innerEdge.To.Port));
        }
    }
}
