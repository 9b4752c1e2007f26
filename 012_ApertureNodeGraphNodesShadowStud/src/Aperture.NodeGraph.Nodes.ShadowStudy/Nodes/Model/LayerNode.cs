/*
 * Collects naming, style and role settings from the context into one SsMassLayer, and separately
 * resolves the MassIds input to geometry in the active Rhino document. Both are emitted together,
 * so downstream nodes receive the layer's styling alongside the objects it applies to.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Model;

/// <summary>
/// LayerNode: define a mass layer (geometry IDs + style + role).
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Model",
    Description = "Define a mass layer with shadow fill, stroke, and overlay settings.")]
public sealed class LayerNode : INode
{
    public string NodeTypeId => "shadow.model.layer";
    public string DisplayName => "SS Layer";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new("MassIds", "GuidList", IsOptional: true, IsList: true),
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("Layer", "SsMassLayer"),
        new("Geometry", "GeometryBase", IsList: true),
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        string name                = ctx.Get<string>("Name", "Layer 1");
        // A missing MassIds value becomes an empty list, which leads to an empty Geometry output.
        var massIds                = ctx.Get<List<Guid>>("MassIds", new());
        string shadowFill          = ctx.Get<string>("ShadowFill", "#000000");
        int shadowOpacity          = ctx.Get<int>("ShadowOpacity", 80);
        string shadowStroke        = ctx.Get<string>("ShadowStroke", "#000000");
        int shadowStrokeWeight     = ctx.Get<int>("ShadowStrokeWeight", 0);
        string massFill            = ctx.Get<string>("MassFill", "#FFFFFF");
        string massStroke          = ctx.Get<string>("MassStroke", "#00000000");
        int massStrokeWeight       = ctx.Get<int>("MassStrokeWeight", 1);
        bool overlay               = ctx.Get<bool>("Overlay", false);
        string role                = ctx.Get<string>("Role", "caster");

        // Arguments are positional: the ninth receives the negation of Overlay, the caster flag is
        // true only when Role is exactly "caster" (case-sensitive, so "Caster" yields false), and
        // massStroke and massStrokeWeight are passed a second time as the last two arguments.
        var layer = new SsMassLayer(name, shadowFill, shadowOpacity,
            shadowStroke, shadowStrokeWeight, massFill, massStroke, massStrokeWeight,
            !overlay, 100, "", false, (role ?? "caster") == "caster", true, false, false, massStroke, massStrokeWeight);

        var geom = new List<object>();
        // With no active document the geometry list stays empty. IDs that are not found, or whose
        // object has no geometry, are skipped silently, so the list can be shorter than MassIds.
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc != null && massIds != null)
        {
            foreach (var id in massIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj?.Geometry != null) geom.Add(obj.Geometry);
            }
        }

        return NodeResult.Ok(new()
        {
            ["Layer"] = layer,
            ["Geometry"] = geom,
        });
    }
}
