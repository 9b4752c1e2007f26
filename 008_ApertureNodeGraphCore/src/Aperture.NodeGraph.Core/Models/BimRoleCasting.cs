using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Models
{
    /// <summary>
    /// Role casting gate — does a layer act as a shadow/wind receptor by its
    /// attribution role.
    /// </summary>
    public static class BimRoleCasting
    {

        /// <summary>
        /// The built-in set of receptor roles.
        /// </summary>
        private static readonly HashSet<string> Receives = new(StringComparer.Ordinal)
        {
            "park", "open_space", "natural_area", "schoolyard", "community_garden",
            "private_amenity", "communal_amenity", "public_realm", "water", "road",
            "curb", "sidewalk", "sidewalk_opposite", "floor_area", "work_plane",
            "circulation", "site_ground"
        };

        /// <summary>
        /// The receptor roles, as consulted by <see cref="IsReceptor"/>.
        /// </summary>
        public static IReadOnlyCollection<string> ReceptorKeys => Receives;

        /// <summary>
        /// True when a role is a shadow/wind receptor. The role is resolved through
        /// <see cref="BimAttribution.ResolveRole"/> before comparison; a <c>null</c> /
        /// blank role returns false.
        /// </summary>
        public static bool IsReceptor(string? role)
        {
            // Resolution maps "context" to "massing_existing", which is not a receptor. "Open
            // Space" resolves to "open_space", which is.
            var r = BimAttribution.ResolveRole(role ?? "");
            // ResolveRole returns "" for null, blank or malformed input, and "" is never a
            // receptor.
            return r.Length > 0 && Receives.Contains(r);
        }
    }
}
