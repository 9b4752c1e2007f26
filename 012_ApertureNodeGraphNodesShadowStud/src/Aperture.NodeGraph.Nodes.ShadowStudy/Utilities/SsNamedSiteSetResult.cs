using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>Outcome of reading the saved named site sets out of the Rhino document.</summary>
    /// <param name="Sites">The named sets that were read, or <c>null</c> when none were.</param>
    /// <param name="ErrorMessage">Why the read failed, or <c>null</c> on success.</param>
    public sealed record SsNamedSiteSetResult(SsNamedSiteSet Sites, string ErrorMessage)
    {
        /// <summary>True when the sets were read and no error was reported.</summary>
        public bool Ok => Sites is not null && ErrorMessage is null;
    }
}
