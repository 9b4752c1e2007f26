/*
 * Flattens shadow areas into table rows, one per region, ordered by caster layer, then receiver,
 * then receiving object, then region. Within each receiver, regions are grouped by receiving
 * object id and the groups are ordered by summed area. Rows are numbered from 1 again for every
 * receiver entry, and null input yields an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

internal static class SsAreasTableRows
{
    public readonly record struct Row(string Caster, string Receiver, string ObjectLabel, string Orientation, int RegionIndex, double AreaSceneUnits);

    private sealed class ObjGroup
    {
        public List<Models.SsRegionEntry> Rows { get; } = new();

        public string Label { get; }

        public double Sum { get; set; }

        public ObjGroup(string label) => Label = label;
    }

    public static System.Collections.Generic.List<SsAreasTableRows.Row> Flatten(Aperture.NodeGraph.Nodes.ShadowStudy.Models.SsShadowAreas? areas)
    {
        List<Row> result = new();
        if (areas == null)
        {
            return result;
        }
        foreach (SsLayerAreas item in areas.ByCasterLayer)
        {
            foreach (SsCasterReceiverEntry item2 in item.ByReceiver)
            {
                string receiver = item2.Receiver?.Name ?? "Ground";
                // Horizontal ranks 0, vertical 1 and anything else 2, with larger areas first
                // within a rank. This order is kept inside groups. For example, regions h3 on X,
                // v5 on Y and h1 on Y sort to h3 X, h1 Y, v5 Y. Y sums to 6 and X to 3, so the
                // rows are Y h1 #1, Y v5 #2, X h3 #3.
                List<SsRegionEntry> list = (from r in item2.Regions
                                            orderby r.Orientation switch
                                            {
                                                "horizontal" => 0,
                                                "vertical" => 1,
                                                _ => 2,
                                            }, r.Area descending
                                            select r).ToList();
                if (list.Count == 0)
                {
                    continue;
                }
                List<ObjGroup> groups = new();
                Dictionary<string, ObjGroup> byId = new();
                foreach (SsRegionEntry r in list)
                {
                    // Regions with no object id share one group keyed by the empty string. A
                    // group's label comes from its first region, or "object" when that region has
                    // no label.
                    string key = r.ReceiverObjectId ?? "";
                    if (!byId.TryGetValue(key, out ObjGroup? group))
                    {
                        group = new ObjGroup(r.ReceiverObjectLabel ?? "object");
                        byId[key] = group;
                        groups.Add(group);
                    }
                    group.Rows.Add(r);
                    group.Sum += r.Area;
                }
                int n = 0;
                // OrderByDescending is stable, so groups with equal sums keep the order in which
                // they were first seen.
                foreach (ObjGroup g in groups.OrderByDescending((ObjGroup g) => g.Sum))
                {
                    foreach (SsRegionEntry r in g.Rows)
                    {
                        result.Add(new Row(item.Caster.Name, receiver, g.Label, r.Orientation, ++n, r.Area));
                    }
                }
            }
        }
        return result;
    }
}
