/*
 * Concatenates up to sixteen optional inputs into one list, reading them in the fixed order held
 * by _keys. Null inputs are skipped, enumerable inputs contribute their items, and any other value
 * is appended as a single element, so Result is always a list and is empty when nothing is wired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Nodes.Lists
{
    [NodeComponent(
        Category    = "Lists",
        Description = "Merges up to 16 inputs into an ordered list. " +
                      "Input0 is first, Input15 is last. " +
                      "Upstream lists are flattened inline.",
        Icon        = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#f0c080\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"4\" y1=\"4\" x2=\"12\" y2=\"12\"/><line x1=\"4\" y1=\"8\" x2=\"12\" y2=\"12\"/><line x1=\"4\" y1=\"12\" x2=\"12\" y2=\"12\"/><line x1=\"4\" y1=\"16\" x2=\"12\" y2=\"12\"/><line x1=\"4\" y1=\"20\" x2=\"12\" y2=\"12\"/><line x1=\"12\" y1=\"12\" x2=\"20\" y2=\"12\"/></svg>"
    )]
    public sealed class MergeNode : INode
    {
        public string NodeTypeId  => "core.list.merge";
        public string DisplayName => "Merge";

        /// <summary>
        /// Both the read order in Execute and the port order in Inputs come from this array, so
        /// reordering or renaming an entry changes both together.
        /// </summary>
        private static readonly string[] _keys =
        {
            "Input0", "Input1", "Input2", "Input3",
            "Input4", "Input5", "Input6", "Input7",
            "Input8", "Input9", "Input10","Input11",
            "Input12","Input13","Input14","Input15"
        };

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var result = new List<object?>();

            foreach (var key in _keys)
            {
                var val = ctx.Get<object?>(key);
                if (val == null) continue;

                // Strings are excluded because they would enumerate as characters. Flattening goes
                // one level only, and a dictionary would be split into its key-value pairs. For
                // example, Input0 = [1, [2, 3]], Input1 unwired and Input2 = "ab" give [1, [2, 3],
                // "ab"].
                if (val is System.Collections.IEnumerable enumerable && val is not string)
                {
                    foreach (var item in enumerable)
                        result.Add(item);
                }
                else
                {
                    result.Add(val);
                }
            }

            return NodeResult.Ok(new()
            {
                ["Result"] = result
            });
        }

        public IReadOnlyList<PortDefinition> Inputs  { get; } =
            _keys.Select(k => new PortDefinition(k, "Object", IsList: true, IsOptional: true)).ToArray();
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Result", "Object", IsOptional: false)
        };
    }
}
