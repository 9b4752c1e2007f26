using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace
{
    public static class SsCompositeAttribution
    {
        /// <summary>Sentinel index meaning "no caster at this pixel".</summary>
        public const int Empty = -1;

        /// <summary>
        /// Build the per-pixel winner map from the caster coverage masks.
        /// The highest caster index wins the overlap. Returns the winner per
        /// pixel (index, or <see cref="Empty"/>).
        /// </summary>
        public static int[] FromMasks(IReadOnlyList<byte[]> masks, int width, int height, out long overlapPixels)
        {
            if (masks == null) throw new ArgumentNullException(nameof(masks));
            int n = width * height;
            var winners = new int[n];
            // Needed because the default 0 would read as caster 0.
            for (int i = 0; i < n; i++) winners[i] = Empty;

            long overlap = 0;
            for (int k = 0; k < masks.Count; k++)
            {
                byte[] m = masks[k];
                // A null mask is skipped but still uses up its index.
                if (m == null) continue;
                // A short mask covers only its leading pixels, and a long one is cut off at width
                // * height.
                int len = Math.Min(n, m.Length);
                for (int i = 0; i < len; i++)
                {
                    if (m[i] == 0) continue;
                    // Counts once per extra caster, so a pixel covered by three casters adds 2,
                    // not 1.
                    if (winners[i] != Empty) overlap++;
                    winners[i] = k; // ascending loop → highest index wins
                }
            }
            overlapPixels = overlap;
            return winners;
        }

        /// <summary>Binary coverage mask of the pixels won by one caster (0/255).</summary>
        public static byte[] MaskFor(int[] attribution, int casterIndex)
        {
            var mask = new byte[attribution.Length];
            for (int i = 0; i < attribution.Length; i++)
                if (attribution[i] == casterIndex) mask[i] = 255;
            return mask;
        }
    }
}
