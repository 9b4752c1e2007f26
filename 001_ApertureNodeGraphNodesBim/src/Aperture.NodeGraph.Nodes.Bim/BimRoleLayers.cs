using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.Bim;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// What a node has to remember about a read it is about to publish: the
/// assignments it recognised, the sources it could not place, and the role
/// every ingested layer ends up with.
///
/// <list type="number">
/// <item><description>A host layer whose source the user tagged, and whose
/// category kind takes a role, ingests under the role's canonical name.</description></item>
/// <item><description>A layer the user did NOT tag keeps its name, exactly as
/// before.</description></item>
/// </list>
/// </summary>
internal sealed class BimRoleLayers
{
    private BimRoleLayers(BimScene scene,
        IReadOnlyList<KeyValuePair<string, string?>> sourceRoles,
        IReadOnlyDictionary<string, string> layerRoles,
        IReadOnlyList<string> unknown)
    {
        Scene = scene;
        SourceRoles = sourceRoles;
        LayerRoles = layerRoles;
        Unknown = unknown;
    }

    public BimScene Scene { get; }

    /// <summary>
    /// Every derived source, with the role it carries after the parse. A
    /// <c>null</c> role is a recognised source the reading left untagged —
    /// distinct from a source absent from the list.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string?>> SourceRoles { get; }

    /// <summary>
    /// Normalised layer name → role — what <c>BimAttributionWriter.Record</c>
    /// writes, keyed the way its layer table resolves (<c>BimLayerTable.Normalise</c>),
    /// so the write cannot miss a differently-cased leaf.
    /// </summary>
    public IReadOnlyDictionary<string, string> LayerRoles { get; }

    /// <summary>Names the user gave that the host does not carry, so their note
    /// can say which of their spellings did not match.</summary>
    public IReadOnlyList<string> Unknown { get; }

    /// <summary>
    /// Parse, rename and index in one place. A pure transform of the read —
    /// geometry, layer order and every warning are untouched; only names and
    /// roles change.
    /// </summary>
    public static BimRoleLayers Apply(BimScene scene, string? roles, string? layerPrefix)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // Sources come only from this scene's own layer names. A name the user gives that matches
        // none of them is reported in unknown.
        var sources = BimSources.FromLayerNames(scene.Layers.Select(l => l.Name));
        var (attribution, unknown) = BimAttribution.Parse(roles, sources);

        var roleBySource = new Dictionary<string, string>(StringComparer.Ordinal);
        var sourceRoles = new List<KeyValuePair<string, string?>>(sources.Count);
        foreach (var source in sources)
        {
            // Resolved through a probe leaf under the source, as any of its layers would be.
            var role = BimAttribution.ResolveRole(attribution.RoleFor(source + "::x"));
            // An untagged source stores an empty role, and NameFor reads an empty role as
            // untagged. The indexer lets a repeated source overwrite rather than throw.
            roleBySource[source] = role;
            // null for the recognised-but-not-chosen case.
            sourceRoles.Add(new KeyValuePair<string, string?>(source, role.Length == 0 ? null : role));
        }

        var layers = new List<BimLayer>(scene.Layers.Count);
        var layerRoles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var layer in scene.Layers)
        {
            string name = NameFor(layer, roleBySource, layerPrefix, out var role);
            // Only layers that end with a role are indexed, so a layer demoted to Terrain is left
            // out. Several layers can compose to one name, and the last one's role is kept.
            if (role.Length > 0)
                layerRoles[BimLayerTable.Normalise(name)] = role;

            // A layer that keeps its name is carried by the same reference.
            layers.Add(string.Equals(name, layer.Name, StringComparison.Ordinal)
                ? layer
                : new BimLayer(name, layer.Meshes, layer.Curves, layer.SourceKey, layer.Origin, layer.ElementIds));
        }

        // Layer order and the scene's warnings pass through unchanged.
        var renamed = new BimScene(layers, scene.Site, scene.Stamp, scene.Warnings, null);
        return new BimRoleLayers(renamed, sourceRoles, layerRoles, unknown);
    }

    /// <summary>
    /// The layer's name after the role is applied: the prefix and the role's
    /// canonical name. A terrain-kind layer whose role is not a receptor becomes
    /// <c>Terrain</c> and carries no role. Untagged layers, and layers of any
    /// other kind, keep their name outright.
    /// </summary>
    private static string NameFor(
        BimLayer layer, Dictionary<string, string> roleBySource, string? layerPrefix, out string role)
    {
        role = "";
        string source = BimSources.SourceOf(layer.Name);
        // A layer name without a source part is never renamed.
        if (source.Length == 0) return layer.Name;
        if (!roleBySource.TryGetValue(source, out var assigned) || assigned.Length == 0)
            return layer.Name;

        var kind = BimLayerNaming.Kind(BimAttribution.Leaf(layer.Name));
        // Only Mass and Terrain kinds take a role name. Every other kind keeps its own.
        if (kind != BimCategoryKind.Mass && kind != BimCategoryKind.Terrain)
            return layer.Name;
        // A terrain layer under a non-receptor role is renamed Terrain but leaves role empty, so
        // no attribution is written for it.
        if (kind == BimCategoryKind.Terrain && !BimRoleCasting.IsReceptor(assigned))
            return Compose(layerPrefix, "Terrain");

        string canonical = BimLayerNaming.ForRole(assigned);
        // A role with no canonical name leaves the layer's name untouched and its role empty.
        if (canonical.Length == 0) return layer.Name;

        // The role is set only here, after every early return, so a renamed layer always gets its
        // matching role.
        role = assigned;
        return Compose(layerPrefix, canonical);
    }

    private static string Compose(string? prefix, string leaf)
    {
        // The prefix, when given, parents the leaf.
        if (!string.IsNullOrWhiteSpace(prefix))
            return prefix!.Trim() + "::" + leaf;
        return leaf;
    }
}
