/*
 * Produces the tag layout used downstream by parsing the Layout JSON text into an SsTagLayout.
 * When Enabled is false, the parsed result is replaced by a default-constructed SsTagLayout.
 * Disabling the node therefore yields a fresh layout instead of one built from the JSON.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Model
{
    [NodeComponent(
        Category = "ShadowStudy",
        Subcategory = "Model",
        Description = "Builds the capture tag layout (text, date, legend, scale bar, north) from JSON.")]
    public sealed class SsTagSettingsNode : INode
    {
        public string NodeTypeId => "shadow.model.tag-settings";
        public string DisplayName => "SS Tag Settings";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            var json = ctx.Get<string>("Layout", "");
            var enabled = ctx.Get<bool>("Enabled", true);
            // Parse runs before the Enabled check, so an empty or malformed Layout string is still
            // handed to it when the node is disabled. What it returns for such input is up to
            // SsTagLayout.Parse.
            var layout = SsTagLayout.Parse(json);
            if (!enabled)
                layout = new SsTagLayout();
            return NodeResult.Ok(new Dictionary<string, object?> { ["TagLayout"] = layout });
        }

        /// <summary>
        /// Enabled defaults to true both here and in the ctx.Get call in Execute, so an unconnected
        /// node uses the parsed layout.
        /// </summary>
        public IReadOnlyList<PortDefinition> Inputs { get; } =
        [
            new("Layout", "Text", IsList: false, IsOptional: true),
            new("Enabled", "Boolean", IsList: false, IsOptional: true, Default: true),
        ];

        public IReadOnlyList<PortDefinition> Outputs { get; } =
        [
            new("TagLayout", "SsTagLayout", IsList: false, IsOptional: false),
        ];
    }
}
