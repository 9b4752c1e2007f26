using System.Collections.Generic;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static class SsBimCategoryFill
{
    public static string ResolveCategory(string? role) => BimAttribution.ResolveRole(role);

    /// <summary>
    /// Fills <paramref name="layers"/> from <paramref name="doc"/>'s BIM attribution record.
    /// Returns the number of layers whose category was changed.
    /// </summary>
    public static int ForDocument(RhinoDoc? doc, System.Collections.Generic.IEnumerable<LayerRecord> layers, IReadOnlySet<string> wanted)
    {
        if (doc == null)
        {
            return 0;
        }
        string? json;
        try
        {
            // Any failure reading the document string counts as no attribution and changes
            // nothing.
            json = doc.Strings.GetValue("aperture.bim.attribution");
        }
        catch
        {
            return 0;
        }
        return Apply(layers, BimAttribution.FromJson(json), wanted);
    }

    /// <summary>
    /// For every layer whose category was not chosen by hand and that has a role in
    /// <paramref name="attribution"/> — either a named role or a leaf name recognized as a
    /// category — sets <see cref="LayerRecord.Category"/> to the role's category when that
    /// category is one of <paramref name="wanted"/>, marking it declared and not automatic.
    /// Values already equal are a no-op (nothing bumped).
    /// </summary>
    public static int Apply(System.Collections.Generic.IEnumerable<LayerRecord> layers, BimAttribution? attribution, IReadOnlySet<string> wanted)
    {
        if (attribution == null || !attribution.HasAnyRole)
        {
            return 0;
        }
        int bumped = 0;
        foreach (LayerRecord layer in layers)
        {
            // Categories the user picked by hand are never overwritten.
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name) || layer.CategoryChosen)
            {
                continue;
            }
            // A non-blank category that is neither automatic nor declared is left alone. Blank
            // ones may still be filled.
            if (!layer.CategoryAuto && !layer.CategoryDeclared && !string.IsNullOrWhiteSpace(layer.Category))
            {
                continue;
            }
            string? role = attribution.RoleFor(layer.Name);
            if (role == null)
            {
                continue;
            }
            bool namedRole = attribution.IsRoleNamed(layer.Name);
            // Without an explicitly named role, the role applies only when the layer's leaf name
            // classifies as a category.
            if (!namedRole && BimLayerNaming.Kind(BimAttribution.Leaf(layer.Name)) != BimCategoryKind.Category)
            {
                continue;
            }
            string category = ResolveCategory(role);
            // Categories outside the wanted set leave the layer untouched.
            if (!wanted.Contains(category))
            {
                continue;
            }
            // Only real changes are counted, so running again on the same data returns 0.
            bool unchanged = string.Equals(layer.Category, category, System.StringComparison.Ordinal)
                && layer.CategoryDeclared
                && !layer.CategoryAuto;
            if (unchanged)
            {
                continue;
            }
            layer.Category = category;
            layer.CategoryDeclared = true;
            layer.CategoryAuto = false;
            bumped++;
        }
        return bumped;
    }
}
