/*
 * Gathers SsMassLayer values into one SsMassStack for rendering. Execute first reads the Layers
 * input, accepting either a collection or a lone layer. Only when that yields no layers does it
 * fall back to parsing the LayersJson text. Whatever list results, possibly empty, is wrapped in a
 * new SsMassStack and returned as Ok on the Stack port, including for missing or malformed input.
 */
using System.Collections.Generic;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Model
{
    [NodeComponent(
        Category = "ShadowStudy",
        Subcategory = "Model",
        Description = "Combine mass layers into a stack for rendering.")]
    public sealed class StackNode : INode
    {
        public string NodeTypeId => "shadow.model.stack";
        public string DisplayName => "SS Stack";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var list = new List<SsMassLayer>();

            // Prefer a list port ("Layers" — SsMassLayer list) or a single SsMassLayer.
            var layersInput = ctx.Get<object?>("Layers", null);
            // A list port arrives as an IEnumerable<object>. Items that are not SsMassLayer are
            // skipped silently, so a list of three where one item has another type yields two
            // layers.
            if (layersInput is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable)
                    if (item is SsMassLayer layer)
                        list.Add(layer);
            }
            else if (layersInput is SsMassLayer single)
            {
                list.Add(single);
            }

            // Fallback: accept a JSON list of layers from "LayersJson".
            if (list.Count == 0)
            {
                // The JSON fallback is reached when Layers is unconnected, holds neither shape, or
                // contains no SsMassLayer items. A blank string leaves the list empty.
                var json = ctx.Get<string>("LayersJson", "");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        // Deserialize returns null for the JSON literal null, which the ?? turns
                        // into an empty list. The catch does the same for any parse or type error,
                        // so bad JSON gives an empty stack.
                        list = JsonSerializer.Deserialize<List<SsMassLayer>>(json) ?? new List<SsMassLayer>();
                    }
                    catch
                    {
                        list = new List<SsMassLayer>();
                    }
                }
            }

            // The stack is built even when list is empty.
            var stack = new SsMassStack(list);
            return NodeResult.Ok(new Dictionary<string, object?> { ["Stack"] = stack });
        }

        /// <summary>
        /// Layers is declared as a list port, which is why Execute checks for
        /// IEnumerable&lt;object&gt; before checking for a single layer.
        /// </summary>
        public IReadOnlyList<PortDefinition> Inputs { get; } =
        [
            new("Layers", "SsMassLayer", IsList: true, IsOptional: true),
        ];

        public IReadOnlyList<PortDefinition> Outputs { get; } =
        [
            new("Stack", "SsMassStack", IsList: false, IsOptional: false),
        ];
    }
}
