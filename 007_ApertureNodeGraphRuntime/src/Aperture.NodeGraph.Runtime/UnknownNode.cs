/*
 * Stands in for a node type id that has no implementation. It keeps the id and the saved
 * parameters, has no input or output ports, shows the id in a warning display name, and succeeds
 * with no outputs when run.
 */
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Runtime
{
    public sealed partial class UnknownNode : INode
    {
        public string NodeTypeId => OriginalTypeId;
        public string DisplayName => $"⚠ Missing: {OriginalTypeId}";

        public UnknownNode(string originalTypeId, IReadOnlyDictionary<string, object?>? savedParameters = null)
        {
            Inputs = System.Array.Empty<PortDefinition>();
            Outputs = System.Array.Empty<PortDefinition>();
            OriginalTypeId = originalTypeId;
            // A null argument becomes an empty dictionary, so SavedParameters is never null.
            SavedParameters = savedParameters ?? new Dictionary<string, object?>();
        }


        /// <summary>
        /// Succeeds with an empty output map, so nodes downstream get no values from this node.
        /// </summary>
        public NodeResult Execute(NodeExecutionContext ctx)
            => NodeResult.Ok(new Dictionary<string, object?>());
    }
}
