using System.Collections.Generic;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Runtime
{
    public sealed partial class UnknownNode
    {
        public IReadOnlyList<PortDefinition> Inputs { get; }
        public IReadOnlyList<PortDefinition> Outputs { get; }

        /// <summary>The type id the graph names for this node.</summary>
        public string OriginalTypeId { get; }

        /// <summary>The node's parameters as saved in the graph.</summary>
        public IReadOnlyDictionary<string, object?> SavedParameters { get; }
    }
}
