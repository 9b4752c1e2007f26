using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Fills empty layer categories from the layer NAME.
    /// </summary>
    /// <remarks>
    /// <para><b>Only empty or automatic means editable.</b> A category the user chose is never touched, and neither is
    /// a non-empty category that did not come from an earlier automatic pass. Idempotent, so it may run repeatedly.</para>
    /// </remarks>
    public static class SsLayerCategoryFill
    {
        /// <summary>
        /// Sets <see cref="LayerRecord.Category"/> on every layer the automatic pass may edit.
        /// </summary>
        /// <param name="wanted">The catalogue keys of the categories to match for.</param>
        /// <returns>How many rows changed, for the caller's notification.</returns>
        public static int Apply(
            IEnumerable<LayerRecord> layers,
            IReadOnlySet<string> wanted,
            IReadOnlyList<SsCustomCategory>? custom = null)
        {
            int changed = 0;

            foreach (var layer in layers)
            {
                if (layer is null || layer.CategoryChosen) continue;
                // A non-empty category not marked automatic was set some other way and stays as it
                // is.
                if (!layer.CategoryAuto && !string.IsNullOrWhiteSpace(layer.Category)) continue;

                // With nothing wanted, the value is empty, so an earlier automatic category is
                // cleared and its automatic mark dropped.
                var match = wanted.Count == 0 ? null : SsLayerCategoryMatcher.Match(layer.Name, wanted, custom);
                var value = match ?? "";

                // Rows that already hold the value are skipped and not counted, so a second run
                // with the same inputs returns 0.
                if (string.Equals(layer.Category, value, StringComparison.Ordinal)) continue;

                layer.Category = value;
                // The mark records that the value came from the matcher; a verdict of no match clears it.
                layer.CategoryAuto = match is not null;
                changed++;
            }

            return changed;
        }
    }
}
