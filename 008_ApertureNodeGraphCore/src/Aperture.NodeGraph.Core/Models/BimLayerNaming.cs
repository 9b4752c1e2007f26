using System;
using System.Collections.Generic;
using System.Text;

namespace Aperture.NodeGraph.Core.Models
{
    /// <summary>
    /// The single owner of the layer-name and category vocabulary: the ground / mass
    /// category words, the terrain layer name, and the display form of a role.
    /// </summary>
    public static class BimLayerNaming
    {
        /// <summary>Ground-kind category words — building pads and terrain.</summary>
        private static readonly HashSet<string> Ground = new(StringComparer.OrdinalIgnoreCase)
            { "Topography", "Toposolid", "Building Pad", "Terrain" };

        /// <summary>Mass-kind category words — building elements and masses.</summary>
        private static readonly HashSet<string> Mass = new(StringComparer.OrdinalIgnoreCase)
            { "Walls", "Roofs", "Floors", "Curtain Panels", "Structural Columns", "Mass", "Generic Models", "Site", "Curtain Wall Mullions" };

        /// <summary>
        /// Classifies a host category word as ground, mass or other (case-insensitive,
        /// trimmed). Total: every string classifies, nothing throws.
        /// </summary>
        public static BimCategoryKind Kind(string? hostCategory)
        {
            // Null, empty and whitespace-only input classify as Other before any lookup.
            if (string.IsNullOrWhiteSpace(hostCategory))
                return BimCategoryKind.Other;
            // Trimmed so " Walls " matches; the sets compare case-insensitively, so "walls" is
            // Mass too.
            var w = hostCategory!.Trim();
            // Ground is tested first, so a word placed in both sets would classify as Ground.
            if (Ground.Contains(w))
                return BimCategoryKind.Ground;
            if (Mass.Contains(w))
                return BimCategoryKind.Mass;
            return BimCategoryKind.Other;
        }

        /// <summary>
        /// True when the category is ground.
        /// </summary>
        public static bool IsGround(string? hostCategory) => Kind(hostCategory) == BimCategoryKind.Ground;

        /// <summary>
        /// The logical terrain layer name.
        /// </summary>
        public const string TerrainLayer = "Terrain";

        /// <summary>
        /// The display form of a role: the resolved role (see
        /// <see cref="BimAttribution.ResolveRole"/>) with underscores as spaces and each
        /// word capitalised; "" for an invalid role.
        /// </summary>
        public static string ForRole(string? role)
        {
            // An invalid role resolves to "", which gives an empty display form.
            var token = BimAttribution.ResolveRole(role ?? "");
            if (token.Length == 0)
                return "";
            var sb = new StringBuilder(token.Length);
            // Capitalises the first character and every character after an underscore; others keep
            // their case. Example: token "site_boundary" becomes "Site Boundary", and "a__b"
            // becomes "A  B" with two spaces.
            bool upper = true;
            foreach (var ch in token)
            {
                if (ch == '_')
                {
                    sb.Append(' ');
                    upper = true;
                    continue;
                }
                sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
                upper = false;
            }
            return sb.ToString();
        }
    }
}

namespace Aperture.NodeGraph.Core.Models
{
    /// <summary>
    /// The kind of a host category word (<see cref="BimLayerNaming.Kind"/>). <see cref="Terrain"/> names the
    /// ground kind and <see cref="Category"/> the mass kind (a building category) where callers use those words.
    /// </summary>
    public enum BimCategoryKind
    {
        Other,
        Ground,
        Mass,
        /// <summary>
        /// Aliases share the Ground and Mass values, so Terrain == Ground, and ToString may print
        /// either name.
        /// </summary>
        Terrain = Ground,
        Category = Mass,
    }
}
