using Rhino;
using Rhino.DocObjects;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Derives each layer's fingerprint from the geometry already on it: the sorted ids and runtime serial numbers of
    /// its objects, with hidden objects marked.
    /// </summary>
    internal static class SsLayerFingerprints
    {
        /// <summary>
        /// One entry per object in the form id:serial, with ":h" appended when the object is
        /// hidden. The print changes when an object's id or serial changes, or when its hidden
        /// state flips.
        /// </summary>
        private static string Term(RhinoObject obj, HashSet<Guid> hidden) =>
            hidden.Contains(obj.Id) ? $"{obj.Id}:{obj.RuntimeSerialNumber}:h" : $"{obj.Id}:{obj.RuntimeSerialNumber}";

        /// <summary>
        /// One layer's fingerprint — a scan of that layer alone. A missing layer reads as <c>MISSING:</c> followed by
        /// its name.
        /// </summary>
        public static string OneLayer(string layerName, RhinoDoc doc)
        {
            var layer = SsCaptureEngine.FindLayer(doc, layerName);
            if (layer is null) return "MISSING:" + layerName;

            // The enumeration is bounded by the layer, not by the whole document.
            var settings = new ObjectEnumeratorSettings
            {
                LayerIndexFilter = layer.Index,
                HiddenObjects = true,
                IncludeLights = false,
                IncludeGrips = false,
            };

            var hidden = SsCaptureEngine.HiddenObjectIds(doc);
            // Sorting the terms keeps the print independent of the order the objects are
            // enumerated in.
            return string.Join(",", doc.Objects.GetObjectList(settings)
                .Select(o => Term(o, hidden))
                .OrderBy(s => s));
        }

        /// <summary>
        /// Every layer's fingerprint, in <paramref name="layers"/> order (<c>MISSING:</c> entries for missing layers,
        /// empty entries for layers without objects).
        /// </summary>
        public static string[] AllLayers(IReadOnlyList<Models.SsMassLayer> layers, RhinoDoc doc)
        {
            var output = new string[layers.Count];

            // Resolve each target layer to an index once, and bucket objects by layer in a single pass, so the cost
            // does not grow with the product of layers and objects.
            var indexByLayer = new Dictionary<int, int>();
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = SsCaptureEngine.FindLayer(doc, layers[i].Name);
                if (layer is null) { output[i] = "MISSING:" + layers[i].Name; continue; }
                // When two entries resolve to the same layer, the later position takes the index.
                // The earlier position then gets no bucket and ends up as an empty print: ["A",
                // "A"] gives "" first and the real print second.
                indexByLayer[layer.Index] = i;
            }

            var hidden = SsCaptureEngine.HiddenObjectIds(doc);

            var buckets = new List<string>?[layers.Count];
            // Hidden objects must be enumerated, or hiding an object would silently drop it from
            // the print instead of marking it. Lights and grips are left out.
            var settings = new ObjectEnumeratorSettings { HiddenObjects = true, IncludeLights = false, IncludeGrips = false };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                // Objects on layers that are not targeted, or on missing ones, are skipped.
                if (!indexByLayer.TryGetValue(obj.Attributes.LayerIndex, out var i)) continue;
                (buckets[i] ??= new()).Add(Term(obj, hidden));
            }

            for (int i = 0; i < layers.Count; i++)
            {
                // Entries already set to MISSING keep that value.
                if (output[i] is not null) continue;
                var bucket = buckets[i];
                // No objects on an existing layer reads as an empty print.
                if (bucket is null) { output[i] = string.Empty; continue; }
                // The sort makes the print independent of enumeration order, so the same objects
                // always give the same string.
                bucket.Sort(StringComparer.Ordinal);
                output[i] = string.Join(",", bucket);
            }
            return output;
        }

        /// <summary>Same derivation as <see cref="AllLayers"/>, but keyed by layer NAME instead of by a
        /// <c>SsMassLayer</c>.</summary>
        public static string[] AllByName(IReadOnlyList<string> layerNames, RhinoDoc doc)
        {
            var output = new string[layerNames.Count];

            var indexByName = new Dictionary<int, int>();
            for (int i = 0; i < layerNames.Count; i++)
            {
                var layer = SsCaptureEngine.FindLayer(doc, layerNames[i]);
                if (layer is null) { output[i] = $"MISSING:{layerNames[i]}"; continue; }
                // Keyed by layer index, not by name, so duplicate or differently spelled names
                // that resolve to one layer behave as described in AllLayers: only the last
                // position gets the print.
                indexByName[layer.Index] = i;
            }

            var hidden = SsCaptureEngine.HiddenObjectIds(doc);

            var buckets = new List<string>?[layerNames.Count];
            var settings = new ObjectEnumeratorSettings { HiddenObjects = true, IncludeLights = false, IncludeGrips = false };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (!indexByName.TryGetValue(obj.Attributes.LayerIndex, out var i)) continue;
                (buckets[i] ??= new()).Add(Term(obj, hidden));
            }

            for (int i = 0; i < layerNames.Count; i++)
            {
                if (output[i] is not null) continue;
                var bucket = buckets[i];
                if (bucket is null) { output[i] = string.Empty; continue; }
                bucket.Sort(StringComparer.Ordinal);
                output[i] = string.Join(",", bucket);
            }
            return output;
        }
    }
}
