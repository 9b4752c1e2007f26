using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.History;

/// <summary>
/// One immutable snapshot of a graph at a moment in time, with provenance and
/// an incremental-DAG link to its parent. The unit of time travel, lineage,
/// and audit.
/// </summary>
public sealed class GraphCommit
{
    /// <summary>
    /// System.Text.Json uses this parameterless constructor, then fills each [JsonInclude] property
    /// through its private setter. ParentIds stays null until then.
    /// </summary>
    public GraphCommit() { }

    /// <summary>
    /// The parentIds array is stored as passed, not copied. Its order matters because ParentId
    /// always reads element 0.
    /// </summary>
    public GraphCommit(string id, string[] parentIds, DateTime timestamp,
                       string author, string scope, string message,
                       string? branchName = null)
    {
        Id = id;
        ParentIds = parentIds;
        BranchName = branchName;
        Timestamp = timestamp;
        Author = author;
        Scope = scope;
        Message = message;
    }

    /// <summary>16 hex chars (64 bits) of sha256(graph_json ‖ parent_id ‖ branch_name ‖ nonce).</summary>
    [JsonInclude] public string Id { get; private set; } = "";

    /// <summary>
    /// Parent commit ids: zero = root, one = normal, two+ = merge commit.
    /// <see cref="ParentId"/> is the first-parent compatibility view.
    /// </summary>
    [JsonInclude] public string[] ParentIds { get; private set; }

    /// <summary>
    /// Null both for a root commit (empty array) and for an instance whose ParentIds was never set.
    /// </summary>
    [JsonIgnore]
    public string? ParentId => ParentIds?.Length > 0 ? ParentIds[0] : null;

    /// <summary>Branch named at creation time. Historical only; refs remain mutable pointers.</summary>
    [JsonInclude] public string? BranchName { get; private set; }

    [JsonInclude] public DateTime Timestamp { get; private set; }

    /// <summary>Who made the commit, "system" by default. Free-form so other actors can be added without a schema break.</summary>
    [JsonInclude] public string Author { get; private set; } = "system";

    /// <summary>What commit captures: "save" (whole doc), "node" (single node), or "atomic".</summary>
    [JsonInclude] public string Scope { get; private set; } = "save";

    [JsonInclude] public string Message { get; private set; } = "";

    /// <summary>First 16 hex chars of the SHA-256 over the graph JSON, parent id, branch name and nonce.</summary>
    public static string ComputeId(string graphJson, string parentId, string? branchName = null, string nonce = null!)
    {
        // Only graphJson is checked. A null parentId, branchName or nonce interpolates as "", so
        // null and empty give the same id.
        if (graphJson == null) throw new ArgumentNullException(nameof(graphJson));
        // The NUL separators keep field boundaries in the hash. For example, ("ab","c") and
        // ("a","bc") hash differently unless a field itself contains '\0'.
        var combined = $"{graphJson}\0{parentId}\0{branchName}\0{nonce}";
        var bytes = Encoding.UTF8.GetBytes(combined);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(16);
        // Keeps only the first 8 of the 32 hash bytes, giving 16 lowercase hex chars. "x2" pads
        // each byte, so 0x0a becomes "0a" and the length is always 16.
        for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }
}

/// <summary>Structural difference between two commits. Value-only changes (parameters) are diffed separately from node and edge changes.</summary>
public sealed class GraphDiff
{
    [JsonInclude] public List<NodeAdded> NodesAdded { get; private set; } = new();
    [JsonInclude] public List<NodeRemoved> NodesRemoved { get; private set; } = new();
    [JsonInclude] public List<NodeAspectChanged> NodeAspectsChanged { get; private set; } = new();
    [JsonInclude] public List<EdgeAdded> EdgesAdded { get; private set; } = new();
    [JsonInclude] public List<EdgeRemoved> EdgesRemoved { get; private set; } = new();
    [JsonInclude] public List<ParameterChanged> ParametersChanged { get; private set; } = new();
    /// <summary>Subnetworks whose inner graphs changed (recursive). Subnetwork presence in NodesAdded/NodesRemoved and placement/dims in NodeAspectsChanged cover anything outside the body.</summary>
    [JsonInclude] public List<SubnetworkChanged> SubnetworksChanged { get; private set; } = new();

    /// <summary>
    /// Must stay consistent with TotalChanges == 0. Any new change list has to be added here, in
    /// TotalChanges and in Summary.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        NodesAdded.Count == 0 && NodesRemoved.Count == 0 && NodeAspectsChanged.Count == 0
        && EdgesAdded.Count == 0 && EdgesRemoved.Count == 0 && ParametersChanged.Count == 0
        && SubnetworksChanged.Count == 0;

    /// <summary>
    /// A SubnetworkChanged counts as one change; its InnerDiff entries are not added in.
    /// </summary>
    [JsonIgnore]
    public int TotalChanges =>
        NodesAdded.Count + NodesRemoved.Count + NodeAspectsChanged.Count
        + EdgesAdded.Count + EdgesRemoved.Count + ParametersChanged.Count
        + SubnetworksChanged.Count;

    /// <summary>
    /// Zero-count categories are omitted. For example, 1 added node and 3 removed edges give "+1
    /// node · -3 edges". The ~ entry counts aspect changes, not distinct nodes, so one node moved
    /// and resized counts as 2.
    /// </summary>
    public string Summary()
    {
        // Plural suffix for every count except exactly 1, so 0 would also read as plural.
        static string s(int n) => n == 1 ? "" : "s";
        var bits = new List<string>();
        if (NodesAdded.Count > 0) bits.Add($"+{NodesAdded.Count} node{s(NodesAdded.Count)}");
        if (NodesRemoved.Count > 0) bits.Add($"-{NodesRemoved.Count} node{s(NodesRemoved.Count)}");
        if (NodeAspectsChanged.Count > 0) bits.Add($"~{NodeAspectsChanged.Count} node{s(NodeAspectsChanged.Count)}");
        if (EdgesAdded.Count > 0) bits.Add($"+{EdgesAdded.Count} edge{s(EdgesAdded.Count)}");
        if (EdgesRemoved.Count > 0) bits.Add($"-{EdgesRemoved.Count} edge{s(EdgesRemoved.Count)}");
        if (ParametersChanged.Count > 0) bits.Add($"{ParametersChanged.Count} param{s(ParametersChanged.Count)}");
        if (SubnetworksChanged.Count > 0) bits.Add($"{SubnetworksChanged.Count} subnet{s(SubnetworksChanged.Count)}");
        return bits.Count > 0 ? string.Join(" · ", bits) : "no changes";
    }
}

public sealed class NodeAdded
{
    [JsonInclude] public string NodeId { get; set; } = "";
    [JsonInclude] public string TypeId { get; set; } = "";
    [JsonInclude] public string DisplayName { get; set; } = "";
}

public sealed class NodeRemoved
{
    [JsonInclude] public string NodeId { get; set; } = "";
    [JsonInclude] public string TypeId { get; set; } = "";
}

/// <summary>A change to one aspect of a node, such as its placement or dimensions. Empty/null = "not set / compact".</summary>
public sealed class NodeAspectChanged
{
    [JsonInclude] public string NodeId { get; set; } = "";
    [JsonInclude] public string Aspect { get; set; } = "";
    [JsonInclude] public string? BeforeValue { get; set; }
    [JsonInclude] public string? AfterValue { get; set; }
}

public sealed class EdgeAdded
{
    [JsonInclude] public string EdgeId { get; set; } = "";
    [JsonInclude] public string FromNodeId { get; set; } = "";
    [JsonInclude] public string FromPort { get; set; } = "";
    [JsonInclude] public string ToNodeId { get; set; } = "";
    [JsonInclude] public string ToPort { get; set; } = "";
}

public sealed class EdgeRemoved
{
    [JsonInclude] public string EdgeId { get; set; } = "";
    [JsonInclude] public string FromNodeId { get; set; } = "";
    [JsonInclude] public string FromPort { get; set; } = "";
    [JsonInclude] public string ToNodeId { get; set; } = "";
    [JsonInclude] public string ToPort { get; set; } = "";
}

/// <summary>Both serialized in JSON-encoded form. Null = param absent on that side.</summary>
public sealed class ParameterChanged
{
    [JsonInclude] public string NodeId { get; set; } = "";
    [JsonInclude] public string ParamName { get; set; } = "";
    [JsonInclude] public string? BeforeValue { get; set; }
    [JsonInclude] public string? AfterValue { get; set; }
}

public sealed class SubnetworkChanged
{
    [JsonInclude] public string NodeId { get; set; } = "";
    [JsonInclude] public GraphDiff InnerDiff { get; set; } = new();

    /// <summary>True when a subnetwork is on one side and unexpanded (null body) on the other.</summary>
    [JsonInclude] public bool BodyPresenceChanged { get; set; }
}
