namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Reduces a jurisdiction label to its short name by removing trailing parentheticals —
    /// <c>"New York City (NYC)"</c> becomes <c>"New York City"</c>.
    ///
    /// <para>Only a <b>trailing</b> parenthetical is stripped. Stripping stops as soon as nothing would be left, so a
    ///   bare <c>"(Draft)"</c> keeps its only words rather than collapsing to empty.</para>
    /// </summary>
    public static class SsJurisdictionShortName
    {
        /// <summary>Shortens one jurisdiction label.</summary>
        /// <param name="name">The label. <c>null</c> or blank reads as an empty string, not an error.</param>
        /// <param name="mine">When true, the label is returned trimmed but otherwise unchanged.</param>
        /// <returns>The label without its trailing parentheticals — or the trimmed label itself when there is none to
        ///   remove or when removing it would leave nothing.</returns>
        public static string From(string name, bool mine = false)
        {
            var s = (name ?? "").Trim();
            if (s.Length == 0 || mine) return s;

            // Loop, because parentheticals can stack at the end of a label. Each removal trims the spacing left in
            // front of the cut, and a removal that would leave nothing is not made.
            while (s.EndsWith(")"))
            {
                var open = s.LastIndexOf('(');
                // A "(" at index 0 means the whole label is one parenthetical, so "(Draft)" comes
                // back as it is. A label ending in ")" with no "(" also stops here, unchanged.
                if (open <= 0) return s;
                var rest = s[..open].TrimEnd();
                if (rest.Length == 0) return s;
                // Each pass removes one trailing group: "Toronto (Old) (City)" becomes "Toronto
                // (Old)", then "Toronto".
                s = rest;
            }
            return s;
        }
    }
}
