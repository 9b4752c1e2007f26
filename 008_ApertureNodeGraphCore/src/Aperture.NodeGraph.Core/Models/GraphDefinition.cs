namespace Aperture.NodeGraph.Core.Models;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;

/// <summary>
/// JSON-serialisable node graph (.ngraph). Nodes with typed parameter blocks.
/// </summary>
public sealed class GraphDefinition
{
    /// <summary>
    /// Fully-resolved structural hash including recursive walk into every
    /// node whose <see cref="NodeInstanceDef.Subnetwork"/>.InlineGraph is
    /// set. Unlike <see cref="StructuralHash"/>, it also covers node
    /// parameters, form values and the bodies of nested subnetworks, so a
    /// change made only inside a nested graph changes the parent's hash.
    /// </summary>
    public string CanonicalHash()
    {
        var sb = new StringBuilder();
        // The root graph uses an empty prefix; each nested graph extends it with its parent node's
        // id.
        AppendCanonical(sb, this, prefix: "");
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Ordinal-sorted + namespace-prefixed so a topology edit inside a subgraph changes the parent's hash.</summary>
    private static void AppendCanonical(
        StringBuilder sb, GraphDefinition g, string prefix)
    {
        // Nodes are ordinal-sorted by id, so storage order never changes the hash.
        foreach (var n in g.Nodes.OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            sb.Append(prefix).Append("N:").Append(n.Id).Append('|')
              .Append(n.TypeId).Append('|');
            AppendCanonicalMap(sb, n.Parameters);
            sb.Append('\n');

            // Nested lines carry the prefix "<nodeId>/", so equal ids in different subnetworks
            // stay distinct. Example: node "a" inside subnetwork node "s" writes "s/N:a|...".
            var sub = n.Subnetwork?.InlineGraph;
            if (sub is not null)
                AppendCanonical(sb, sub, prefix: prefix + n.Id + "/");
        }

        // Edges are formatted first and then sorted as whole strings, so edge ids and list order
        // do not count.
        foreach (var e in g.Edges
            .Select(e => e.From.NodeId + "." + e.From.Port + "->" + e.To.NodeId + "." + e.To.Port)
            .OrderBy(s => s, StringComparer.Ordinal))
            sb.Append(prefix).Append("E:").Append(e).Append('\n');

        // Written once per graph level, so a nested graph's form values count too, under its
        // prefix.
        sb.Append(prefix).Append("F:");
        AppendCanonicalMap(sb, g.FormValues);
        sb.Append('\n');
    }

    private static void AppendCanonicalMap(
        StringBuilder sb, IReadOnlyDictionary<string, object> map)
    {
        // Keys are ordinal-sorted, so dictionary insertion order does not change the hash.
        foreach (var k in map.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            sb.Append(k).Append('=');
            AppendCanonicalValue(sb, map[k]);
            sb.Append(';');
        }
    }

    /// <summary>
    /// Canonicalises nested values by normalising through JsonElement — an
    /// engine serialising a Dictionary may produce object keys in any order,
    /// so we re-serialise through a recursive key-sorter to produce the same
    /// string for equivalent JSON trees. Values that cannot be serialised
    /// fall back to their string form.
    /// </summary>
    private static void AppendCanonicalValue(StringBuilder sb, object? value)
    {
        // A null value writes the literal "null".
        if (value is null) { sb.Append("null"); return; }

        try
        {
            // A JsonElement is re-parsed from its raw text. Any other value is serialised with
            // JsonOpts, so its property names are camelCase. A value loaded from JSON and an equal
            // value set in code then hash alike.
            using var doc = value is JsonElement je
                ? JsonDocument.Parse(je.GetRawText())
                : JsonSerializer.SerializeToDocument(value, JsonOpts);
            AppendCanonicalElement(sb, doc.RootElement);
        }
        catch
        {
            // The fallback is the value's ToString, so two values with the same string form hash
            // alike.
            sb.Append(value);
        }
    }

    private static void AppendCanonicalElement(StringBuilder sb, JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                // Properties are ordinal-sorted: {"b":1,"a":2} and {"a":2,"b":1} both write
                // "{a:2,b:1,}".
                foreach (var p in el.EnumerateObject()
                             .OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    sb.Append(p.Name).Append(':');
                    AppendCanonicalElement(sb, p.Value);
                    sb.Append(',');
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                // Array order is kept, because element order is part of the value.
                foreach (var item in el.EnumerateArray())
                {
                    AppendCanonicalElement(sb, item);
                    sb.Append(',');
                }
                sb.Append(']');
                break;
            default:
                // Primitives keep their raw JSON text, so 1 and 1.0 hash differently and strings
                // keep their quotes.
                sb.Append(el.GetRawText());
                break;
        }
    }

    /// <summary>
    /// Each default construction gets a fresh id; deserialisation overwrites it when the JSON has
    /// one.
    /// </summary>
    [JsonInclude] public string Id { get; private set; } = Guid.NewGuid().ToString();
    [JsonInclude] public string Name { get; private set; } = "Untitled";
    [JsonInclude] public string Version { get; private set; } = "1.0.0";

    [JsonInclude] public List<GraphInputDef> Inputs { get; private set; } = [];
    [JsonInclude] public List<GraphOutputDef> Outputs { get; private set; } = [];
    [JsonInclude] public List<NodeInstanceDef> Nodes { get; private set; } = [];
    [JsonInclude] public List<EdgeDef> Edges { get; private set; } = [];
    [JsonInclude] public List<GroupDef> Groups { get; private set; } = [];
    [JsonInclude] public List<NoteDef> Notes { get; private set; } = [];

    /// <summary>
    /// Snapshot of the user's form choices, captured at save time and
    /// replayed on load so the UI restores instead of resetting to defaults.
    /// Values are whatever the user entered — strings, numbers, or bools.
    /// Opaque to the graph engine.
    /// </summary>
    [JsonInclude] public Dictionary<string, object> FormValues { get; private set; } = [];

    public void SetFormValues(IReadOnlyDictionary<string, object> snapshot)
    {
        // Copied, so later edits to the caller's dictionary do not reach the graph.
        FormValues = new Dictionary<string, object>(snapshot);
    }

    /// <summary>
    /// Parameterless constructor for the serializer, which fills the private setters through
    /// JsonInclude.
    /// </summary>
    [JsonConstructor]
    public GraphDefinition() { }

    public GraphDefinition(string name, string version = "1.0.0")
    {
        Name = name;
        Version = version;
    }

    /// <summary>
    /// JSON "null" deserialises to null and throws here instead of returning null.
    /// </summary>
    public static GraphDefinition FromJson(string json) =>
        JsonSerializer.Deserialize<GraphDefinition>(json, JsonOpts)
        ?? throw new InvalidOperationException("Failed to deserialise GraphDefinition.");

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>
    /// camelCase names on write, case-insensitive on read. LoadFromPath probes the raw
    /// "formatSplit" name, which relies on this naming policy.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Deep copy by JSON round trip. Parameter and form values of type object come back as
    /// JsonElement, not their original CLR types.
    /// </summary>
    public GraphDefinition Clone() => FromJson(ToJson());

    /// <summary>
    /// Stable content hash over topology only — node IDs, node type IDs,
    /// and edges. Position, preview, parameters, and display names are
    /// deliberately excluded so parameter/position tweaks don't change the
    /// hash. Topology is hashed ordinal-sorted to make the result
    /// independent of storage order.
    /// </summary>
    public string StructuralHash()
    {
        // Only id and type id per node. Example: node "n1" of type "Add" gives the line
        // "N:n1|Add".
        var nodeLines = new List<string>(Nodes.Count);
        foreach (var n in Nodes) nodeLines.Add(n.Id + "|" + n.TypeId);
        nodeLines.Sort(StringComparer.Ordinal);

        var edgeLines = new List<string>(Edges.Count);
        foreach (var e in Edges)
            edgeLines.Add(e.From.NodeId + "." + e.From.Port + "->"
                        + e.To.NodeId + "." + e.To.Port);
        edgeLines.Sort(StringComparer.Ordinal);

        var sb = new StringBuilder();
        foreach (var line in nodeLines) sb.Append("N:").Append(line).Append('\n');
        foreach (var line in edgeLines) sb.Append("E:").Append(line).Append('\n');

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    [JsonInclude] public bool FormatSplit { get; set; }

    public List<string> Validate()
    {
        var errors = new List<string>();
        // Ordinal set: ids differing only in case count as different nodes.
        var nodeIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var n in Nodes)
        {
            if (!nodeIds.Add(n.Id))
                errors.Add($"Duplicate node ID: '{n.Id}'");
        }

        foreach (var e in Edges)
        {
            // Each end is checked separately, so one edge can add two errors.
            if (!nodeIds.Contains(e.From.NodeId))
                errors.Add($"Edge '{e.Id}': source node '{e.From.NodeId}' does not exist");
            if (!nodeIds.Contains(e.To.NodeId))
                errors.Add($"Edge '{e.Id}': target node '{e.To.NodeId}' does not exist");
        }

        foreach (var e in Edges)
            if (e.From.NodeId == e.To.NodeId)
                errors.Add($"Edge '{e.Id}': self-loop on node '{e.From.NodeId}'");

        // The cycle check runs only on an otherwise valid graph. A duplicate id would collapse in
        // the dictionaries below and leave sorted < Nodes.Count, reporting a cycle that is not
        // there.
        if (errors.Count == 0 && Nodes.Count > 0)
        {
            var inDeg = new Dictionary<string, int>(StringComparer.Ordinal);
            var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var n in Nodes) { inDeg[n.Id] = 0; adj[n.Id] = []; }
            foreach (var e in Edges)
            {
                if (adj.ContainsKey(e.From.NodeId) && inDeg.ContainsKey(e.To.NodeId))
                {
                    adj[e.From.NodeId].Add(e.To.NodeId);
                    inDeg[e.To.NodeId]++;
                }
            }

            // Kahn's algorithm: start from nodes with no incoming edges. A node on or downstream
            // of a cycle never reaches in-degree 0.
            var q = new Queue<string>(inDeg.Where(kv => kv.Value == 0).Select(kv => kv.Key));
            int sorted = 0;
            while (q.Count > 0)
            {
                var id = q.Dequeue();
                sorted++;
                foreach (var next in adj[id])
                    if (--inDeg[next] == 0) q.Enqueue(next);
            }

            // Example: nodes a, b, c with edges a→b and b→a. Only c is dequeued, so sorted = 1 <
            // 3.
            if (sorted < Nodes.Count)
                errors.Add("Graph contains a cycle — node graph must be a DAG");
        }

        return errors;
    }

    // ── Mutators ─────────────────────────────────────────────────────────

    public NodeInstanceDef AddNode(string typeId, string displayName, double x, double y,
        Dictionary<string, object>? parameters = null, string? nodeId = null)
    {
        // Without a nodeId a new GUID is used. A supplied id is not checked against existing
        // nodes; Validate reports duplicates.
        var node = new NodeInstanceDef(nodeId ?? Guid.NewGuid().ToString(), typeId, displayName);
        node.SetPosition(x, y);
        // Entries are copied into the node's own map; the caller's dictionary is not kept.
        if (parameters is not null)
            foreach (var (k, v) in parameters)
                node.Parameters[k] = v;
        Nodes.Add(node);
        return node;
    }

    public void RemoveNode(string nodeId)
    {
        // Edges touching the node are removed with it, so no edge is left pointing at a missing
        // node.
        Nodes.RemoveAll(n => n.Id == nodeId);
        Edges.RemoveAll(e => e.From.NodeId == nodeId || e.To.NodeId == nodeId);
    }

    public EdgeDef AddEdge(string fromNodeId, string fromPort, string toNodeId, string toPort)
    {
        var e = new EdgeDef(Guid.NewGuid().ToString(), fromNodeId, fromPort, toNodeId, toPort);
        Edges.Add(e);
        return e;
    }

    /// <summary>
    /// Variant of <see cref="AddEdge(string,string,string,string)"/> that
    /// accepts an explicit edge ID instead of generating a random one, so
    /// callers can keep edge IDs stable across round-trips.
    /// </summary>
    /// <param name="edgeId">
    /// Must be unique across <see cref="Edges"/>. Callers are
    /// responsible for generating an id that can't collide with an
    /// existing edge; the helper does not enforce uniqueness.
    /// </param>
    public EdgeDef AddEdge(string edgeId, string fromNodeId, string fromPort, string toNodeId, string toPort)
    {
        var e = new EdgeDef(edgeId, fromNodeId, fromPort, toNodeId, toPort);
        Edges.Add(e);
        return e;
    }

    public void RemoveEdge(string edgeId) => Edges.RemoveAll(e => e.Id == edgeId);

    public void MoveNodes(IEnumerable<(string nodeId, double x, double y)> moves)
    {
        foreach (var (nodeId, x, y) in moves)
            Nodes.FirstOrDefault(n => n.Id == nodeId)?.SetPosition(x, y);
    }

    public void SetNodeParameter(string nodeId, string paramName, object value)
    {
        var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
        // An unknown node id is ignored; no node is created.
        if (node is not null) node.Parameters[paramName] = value;
    }

    public GroupDef AddGroup(string title, string color, List<string> nodeIds, string? id = null)
    {
        // The nodeIds list is stored as given, not copied, so later changes to it show in the
        // group.
        var g = new GroupDef(title, color, nodeIds, id);
        Groups.Add(g);
        return g;
    }

    public bool RemoveGroup(string groupId)
    {
        var g = Groups.FirstOrDefault(g => g.Id == groupId);
        // Returns false when no group has the id.
        return g is not null && Groups.Remove(g);
    }

    public NoteDef AddNote(string text, double x, double y,
                            double width = 160, string color = "#3a3a2a", string? id = null)
    {
        var n = new NoteDef(text, x, y, width, color, id, null, false);
        Notes.Add(n);
        return n;
    }

    public bool RemoveNote(string noteId)
    {
        var n = Notes.FirstOrDefault(n => n.Id == noteId);
        return n is not null && Notes.Remove(n);
    }

    public (string topologyJson, string paramsJson) ToJsonSplit()
    {
        // The id is copied so FromJsonSplit's id check matches the params file written alongside.
        var topoDef = new GraphDefinition(Name, Version);
        topoDef.Id = Id;
        topoDef.Inputs.AddRange(Inputs);
        topoDef.Outputs.AddRange(Outputs);
        topoDef.Groups.AddRange(Groups);
        topoDef.Notes.AddRange(Notes);
        topoDef.FormatSplit = true;

        foreach (var n in Nodes)
        {
            // Nodes are rebuilt without Parameters; those go only to the params file.
            var tNode = new NodeInstanceDef(n.Id, n.TypeId, n.DisplayName);
            tNode.SetPosition(n.Position.X, n.Position.Y);
            tNode.Preview = n.Preview;
            tNode.Enabled = n.Enabled;
            // The same Subnetwork object is shared, so its InlineGraph is serialised into the
            // topology. SaveToPath detaches bodies before calling this for that reason.
            tNode.Subnetwork = n.Subnetwork;
            tNode.Name = n.Name;
            topoDef.Nodes.Add(tNode);
        }
        topoDef.Edges.AddRange(Edges);

        // Id and Version are repeated so a load can detect that only one of the two files changed.
        var paramFile = new GraphParamsFile { Id = Id, Version = Version };
        foreach (var n in Nodes)
        {
            // Nodes with no parameters get no entry.
            if (n.Parameters.Count > 0)
                paramFile.Params[n.Id] = new Dictionary<string, object>(n.Parameters);
        }
        
        // Empty form values are omitted; on load, a count of 0 leaves the topology's own form
        // values.
        if (FormValues.Count > 0)
            paramFile.FormValues = new Dictionary<string, object>(FormValues);

        return (
            JsonSerializer.Serialize(topoDef, JsonOpts),
            JsonSerializer.Serialize(paramFile, JsonOpts)
        );
    }

    public static GraphDefinition FromJsonSplit(string topologyJson, string? paramsJson)
    {
        var topo = FromJson(topologyJson);
        
        // A missing or blank params text returns the topology with no parameters applied.
        if (string.IsNullOrWhiteSpace(paramsJson))
            return topo;

        var paramFile = JsonSerializer.Deserialize<GraphParamsFile>(paramsJson, JsonOpts)
            ?? throw new InvalidOperationException("Failed to deserialise graph.params.ngraph.");

        // An empty id or version in the params file skips that check.
        if (!string.IsNullOrEmpty(paramFile.Id) && paramFile.Id != topo.Id)
            throw new InvalidOperationException(
                $"Topology id '{topo.Id}' does not match params id '{paramFile.Id}' — " +
                $"one file was edited without the other. Resolve manually before loading.");
        if (!string.IsNullOrEmpty(paramFile.Version) && paramFile.Version != topo.Version)
            throw new InvalidOperationException(
                $"Topology version '{topo.Version}' does not match params version '{paramFile.Version}'.");

        // Parameters for node ids absent from the topology are dropped silently.
        foreach (var (nodeId, paramDict) in paramFile.Params)
        {
            var node = topo.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node is not null)
            {
                // Params-file values replace any same-named values already in the topology.
                foreach (var (pKey, pVal) in paramDict)
                    node.Parameters[pKey] = pVal;
            }
        }

        if (paramFile.FormValues.Count > 0)
            topo.FormValues = new Dictionary<string, object>(paramFile.FormValues);

        return topo;
    }

    /// <summary>
    /// Example: "/g/main.ngraph" gives "/g/main.params.ngraph".
    /// </summary>
    public static string GetParamsPath(string topologyPath)
    {
        var dir = Path.GetDirectoryName(topologyPath) ?? "";
        var nameRootPath = Path.GetFileNameWithoutExtension(topologyPath);
        var ext = Path.GetExtension(topologyPath);
        return Path.Combine(dir, $"{nameRootPath}.params{ext}");
    }

    /// <summary>Auto-loads from disk detecting the formatSplit flag and resolving local subnetworks.</summary>
    public static GraphDefinition LoadFromPath(string topologyPath)
    {
        var topoText = File.ReadAllText(topologyPath);
        // Parsed to a JsonElement first, only to choose the loader. TryGetProperty is
        // case-sensitive, so only the camelCase "formatSplit" that ToJson writes is recognised.
        var root = JsonSerializer.Deserialize<JsonElement>(topoText);
        
        GraphDefinition g;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("formatSplit", out var fs) &&
            fs.ValueKind == JsonValueKind.True)
        {
            var paramsPath = GetParamsPath(topologyPath);
            // A missing params file loads the topology alone.
            var paramsText = File.Exists(paramsPath) ? File.ReadAllText(paramsPath) : null;
            g = FromJsonSplit(topoText, paramsText);
        }
        else
        {
            g = FromJson(topoText);
        }

        // Resolve any subnetwork that has neither an inline body nor a referenced path
        // by loading the matching file from <folder>/subnet/<NodeId>/graph.ngraph.
        var dir = Path.GetDirectoryName(topologyPath) ?? string.Empty;
        // Runs for both formats, after parameters are applied.
        ResolveLocalSubnetworks(g, dir);
        return g;
    }

    /// <summary>
    /// Fills in any <c>Subnetwork.InlineGraph</c> that is null by reading from the
    /// canonical disk path implied by the parent's location.
    /// </summary>
    /// <remarks>
    /// The split format written by <see cref="SaveToPath"/> never stores local
    /// subnetwork bodies in the parent; they live in their own files.
    /// </remarks>
    private static void ResolveLocalSubnetworks(GraphDefinition graph, string graphDir)
    {
        foreach (var n in graph.Nodes)
        {
            // Reading Subnetwork! relies on IsSubnetwork meaning Subnetwork is set.
            if (!n.IsSubnetwork) continue;
            var body = n.Subnetwork!;

            // Only auto-resolve when the body is empty AND it isn't a path reference.
            if (body.InlineGraph is not null) continue;
            if (!string.IsNullOrEmpty(body.ReferencedPath)) continue;

            var subnetDir = Path.Combine(graphDir, "subnet");
            var bodyDir = Path.Combine(subnetDir, n.Id);
            // Skips ids that would leave the subnet folder, such as "..", so they are never read
            // from outside it.
            if (!IsWithinFolder(subnetDir, bodyDir)) continue;
            var bodyPath = Path.Combine(bodyDir, "graph.ngraph");
            // With no body file, InlineGraph stays null.
            if (!File.Exists(bodyPath)) continue;

            // Recurse via LoadFromPath so the body sees its own FormatSplit + nested
            // local subnetworks.
            body.InlineGraph = LoadFromPath(bodyPath);
        }
    }

    /// <summary>
    /// Writes the topology JSON (and params JSON when <see cref="FormatSplit"/> is true) to a file and
    /// saves inline subnetwork bodies to companion files.
    /// </summary>
    /// <remarks>
    /// In split form, each local subnetwork (inline body, no <c>ReferencedPath</c>) is written to
    /// <c>&lt;dir&gt;/subnet/&lt;nodeId&gt;/graph.ngraph</c> and the parent is saved without its body.
    /// Bodies of path-referenced subnetworks are detached for the save as well. All bodies are
    /// restored on the in-memory graph afterwards.
    /// </remarks>
    public void SaveToPath(string topologyPath)
    {
        // The non-split path below writes one file with every body inline.
        if (FormatSplit)
        {
            var dir = Path.GetDirectoryName(topologyPath) ?? string.Empty;
            var subsDir = Path.Combine(dir, "subnet");

            // Snapshot inline subnetworks so we can restore them after serialisation.
            var local = new List<(NodeInstanceDef node, GraphDefinition body)>();
            foreach (var n in Nodes)
            {
                // A local body is one held inline with no ReferencedPath; path-referenced bodies
                // are handled by DetachReferencedBodies.
                if (n.IsSubnetwork && n.Subnetwork!.InlineGraph is not null
                    && string.IsNullOrEmpty(n.Subnetwork.ReferencedPath))
                {
                    local.Add((n, n.Subnetwork.InlineGraph));
                }
            }

            // Path-referenced subnetworks keep their body in the referenced file, so the
            // parent's split files must not capture it. Detach for the duration of the
            // save, restore in the finally block.
            var detachedRef = DetachReferencedBodies(this);

            // Every inline subnetwork gets its own body file, keyed by the node's Id.
            foreach (var (node, body) in local)
            {
                var definitionDir = Path.Combine(subsDir, node.Id);
                // Ids such as ".." or "../x" would resolve outside the subnet folder and are
                // rejected. Bodies written earlier in this loop stay on disk.
                if (!IsWithinFolder(subsDir, definitionDir))
                    throw new InvalidOperationException(
                        $"Subnetwork node id '{node.Id}' does not map to a folder under '{subsDir}'.");
                Directory.CreateDirectory(definitionDir);
                var extractPath = Path.Combine(definitionDir, "graph.ngraph");
                // Forces the body into split form so it writes its own params file and nested
                // subnetworks. The flag stays set on the in-memory body.
                body.FormatSplit = true;
                body.SaveToPath(extractPath);
            }

            // Bodies are written; save the parent without them.
            foreach (var (node, _) in local) node.Subnetwork!.InlineGraph = null;

            // The bodies were nulled just above, so the finally block must run to put them back
            // whatever happens.
            try
            {
                var (topJson, paramsJson) = ToJsonSplit();
                var paramsPath = GetParamsPath(topologyPath);

                // The marker exists from before the params write until after the topology write. A
                // leftover ".saving" file means the pair may not match.
                var finalToWrite = topologyPath + ".saving";
                File.WriteAllText(finalToWrite, string.Empty);

                // Write paramsPath first, then topologyPath; the ".saving" marker
                // remains if the save is interrupted between the two.
                AtomicWrite(paramsPath, paramsJson);
                // Topology goes second, so a finished topology file implies its params file was
                // written first.
                AtomicWrite(topologyPath, topJson);

                File.Delete(finalToWrite);
            }
            finally
            {
                // Restores the in-memory graph even when a write throws.
                foreach (var (node, body) in local) node.Subnetwork!.InlineGraph = body;
                ReattachReferencedBodies(detachedRef);
            }
        }
        else
        {
            AtomicWrite(topologyPath, ToJson());
        }
    }

    /// <summary>
    /// Detaches the in-memory body of every node whose subnetwork is path-referenced so the
    /// split-form serializer doesn't embed its content. Returns the detached pairs so the
    /// caller can re-attach them in a finally block once the file is written.
    /// </summary>
    public static List<(NodeInstanceDef node, GraphDefinition body)> DetachReferencedBodies(
        GraphDefinition graph)
    {
        var saved = new List<(NodeInstanceDef node, GraphDefinition body)>();
        foreach (var n in graph.Nodes)
        {
            if (n.IsSubnetwork
                && n.Subnetwork!.InlineGraph is not null
                && !string.IsNullOrEmpty(n.Subnetwork.ReferencedPath))
            {
                saved.Add((n, n.Subnetwork.InlineGraph));
                n.Subnetwork.InlineGraph = null;
            }
        }
        return saved;
    }

    /// <summary>
    /// Reverses <see cref="DetachReferencedBodies"/> by restoring the in-memory body
    /// references onto the same subnetworks. Idempotent: calling it twice with the same
    /// input has the same effect as once.
    /// </summary>
    public static void ReattachReferencedBodies(
        List<(NodeInstanceDef node, GraphDefinition body)> detached)
    {
        foreach (var (node, body) in detached)
        {
            // Assumes each node still has its Subnetwork; the pairs come from
            // DetachReferencedBodies.
            node.Subnetwork!.InlineGraph = body;
        }
    }

    private static bool IsWithinFolder(string baseDir, string path)
    {
        // Both paths are made absolute first, so relative inputs and ".." segments are resolved
        // before comparing. Example: base "/g/subnet" with path "/g/subnet/n1" gives "n1"
        // (inside). "/g/subnet" gives "." and "/g" gives ".."; both are rejected.
        var rel = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
        // A rooted result (for example another drive) cannot be under baseDir and is rejected.
        return rel != "." && rel != ".."
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(rel);
    }

    private static void AtomicWrite(string path, string content)
    {
        // The target is replaced only after the full content is on disk. An interrupted write
        // leaves "<path>.tmp" and the previous file unchanged.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, overwrite: true);
    }
}

public sealed class EdgeDef
{
    [JsonInclude] public string Id { get; private set; } = string.Empty;
    [JsonInclude] public EdgeEndpoint From { get; private set; } = new();
    [JsonInclude] public EdgeEndpoint To { get; private set; } = new();

    [JsonConstructor]
    public EdgeDef() { }

    public EdgeDef(string id, string fromNode, string fromPort, string toNode, string toPort)
    {
        Id = id;
        From = new EdgeEndpoint(fromNode, fromPort);
        To = new EdgeEndpoint(toNode, toPort);
    }

    /// <summary>
    /// Lets the id be replaced after construction; uniqueness is not checked.
    /// </summary>
    public void AssignId(string id) => Id = id;
}

/// <summary>
/// One end of an edge: <c>nodeId.port</c>. Serialised by
/// <see cref="EdgeEndpointConverter"/> in the canonical <c>"nodeId.port"</c>
/// string form. <see cref="NodeId"/> and <see cref="Port"/> expose the
/// structured parts for C# consumers.
/// </summary>
[JsonConverter(typeof(EdgeEndpointConverter))]
public sealed class EdgeEndpoint
{
    [JsonInclude] public string NodeId { get; private set; } = string.Empty;
    [JsonInclude] public string Port { get; private set; } = string.Empty;

    [JsonConstructor]
    public EdgeEndpoint() { }

    public EdgeEndpoint(string nodeId, string port)
    {
        NodeId = nodeId;
        Port = port;
    }
}

/// <summary>
/// Wire-format converter for <see cref="EdgeEndpoint"/>. Reads either the
/// canonical <c>"nodeId.port"</c> string or a structured
/// <c>{"nodeId":"...","port":"..."}</c> object so files authored against
/// the structured form keep loading. Writes always use the canonical
/// string form.
/// </summary>
public sealed class EdgeEndpointConverter : JsonConverter<EdgeEndpoint>
{
    public override EdgeEndpoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Structured form — pull the two named properties out of the object and
        // hand them straight to the constructor.
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            var nodeId = string.Empty;
            var port = string.Empty;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName) continue;
                // Lower-cased, so "nodeId", "NodeId" and "nodeid" all match.
                var name = reader.GetString()?.ToLowerInvariant();
                // Moves from the property name to its value token.
                reader.Read();
                switch (name)
                {
                    case "nodeid":
                        nodeId = reader.GetString() ?? string.Empty;
                        break;
                    case "port":
                        port = reader.GetString() ?? string.Empty;
                        break;
                    // Other properties are ignored.
                }
            }
            return new EdgeEndpoint(nodeId, port);
        }

        // String form — canonical wire format. Split on the LAST '.' so a
        // node id that contains a '.' still survives the round-trip.
        if (reader.TokenType == JsonTokenType.String)
        {
            var raw = reader.GetString() ?? string.Empty;
            // Splits at the last dot: "site.a.out" gives node "site.a" and port "out". A port
            // containing '.' therefore cannot round-trip.
            var dot = raw.LastIndexOf('.');
            // Rejects a missing dot (-1), an empty node id (".out") and an empty port ("node.").
            if (dot <= 0 || dot == raw.Length - 1)
                throw new JsonException($"Edge endpoint '{raw}' must be in the form 'nodeId.port'.");
            return new EdgeEndpoint(raw[..dot], raw[(dot + 1)..]);
        }

        // Any other token, including null or a number, throws.
        throw new JsonException($"Unexpected token {reader.TokenType} while reading EdgeEndpoint.");
    }

    /// <summary>
    /// Always emits the canonical <c>"nodeId.port"</c> wire format — never the
    /// structured object form.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, EdgeEndpoint value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.NodeId + "." + value.Port);
}

public sealed class GroupDef
{
    [JsonInclude] public string Id { get; private set; } = Guid.NewGuid().ToString();
    [JsonInclude] public string Title { get; private set; } = "";
    [JsonInclude] public string Color { get; private set; } = "#3a5a3a";
    [JsonInclude] public List<string> NodeIds { get; private set; } = [];
    [JsonInclude] public string? Description { get; set; }
    [JsonInclude] public List<string>? Tags { get; set; }

    [JsonConstructor]
    public GroupDef() { }

    public GroupDef(string title, string color, List<string> nodeIds, string? id = null,
        string? description = null, List<string>? tags = null)
    {
        Id = id ?? Guid.NewGuid().ToString();
        Title = title;
        Color = color;
        // Stored by reference; the caller's list becomes the group's list.
        NodeIds = nodeIds;
        Description = description;
        Tags = tags;
    }
}
