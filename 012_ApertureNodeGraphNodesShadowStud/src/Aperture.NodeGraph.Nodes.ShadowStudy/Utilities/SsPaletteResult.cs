using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>Outcome of reading a layer palette from the Rhino document.</summary>
    /// <param name="Palette">The palette that was read, or <c>null</c> when none was.</param>
    /// <param name="ErrorMessage">Why the read failed, or <c>null</c> on success.</param>
    public sealed record SsPaletteResult(SsPalette Palette, string ErrorMessage)
    {
        /// <summary>True when a palette was read and no error was reported.</summary>
        public bool Ok => Palette is not null && ErrorMessage is null;
    }
}
