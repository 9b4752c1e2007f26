using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Declares a class as a node for the node registry. Discovery is
/// roslyn-backed: <c>RegistrySourceLoader</c> walks the find roots (the
/// bundled tree, or merged custom sources for hosts), one Roslyn compilation resolves the whole node graph, and every
/// type bearing this attribute (transitively) with a parameterless public
/// ctor is registered.
///
/// <para>TypeId is derived: <c>"core/{Kind}/{ClassName}"</c> (host nodes substitute their namespace prefix). The optional
/// <see cref="Kind"/> is a readability signal only — ROUTING never depends on it; it is authoritative solely
/// until the whole-graph analysis proves otherwise and corrects it with a [Kind-proof] log line. All
/// metadata travels to the rhino bridge via the shared NodeComponentDescriptor.</para>
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class NodeComponentAttribute : Attribute
{
    /// <summary>
    /// A node that sets no Category is filed under "Other".
    /// </summary>
    public string Category { get; init; } = "Other";
    /// <summary>
    /// Subcategory, Description and Icon use "" rather than null for unset, so consumers can
    /// compare with "" without null guards. An unset Kind is default(NodeKind).
    /// </summary>
    public string Subcategory { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "";

    /// <summary>
    /// Discovery-time capability gate: nodes declaring an entitlement absent
    /// from Aperture's build capability set never enter the catalog and
    /// report "&lt;Name&gt; not available in this Aperture edition" if saved
    /// graphs reference them.
    /// </summary>
    public string? RequiredEntitlement { get; init; }

    /// <summary>
    /// Declared node role — a readability signal ONLY; routing never reads it.
    /// The compile-inclusion boundary is the find path: lib/sdk (contracts) and
    /// lib/toolkit (pure runtime) always compile, lib/host only for hosts; the output-set
    /// analysis is what actually sorts host-dependent lib/sdk types. The special kinds
    /// are the runtime hooks lib/host nodes raise
    /// (triggers, event listeners, param-suggestions) plus the host directions
    /// (input, output).
    /// </summary>
    public NodeKind Kind { get; init; }
}
