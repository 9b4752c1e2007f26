using System;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// The slot vocabulary: eight cells on the image itself and three cells in
/// each of the four mat bands.
/// </summary>
public static class SsTagSlot
{
    // The image's own four corners and four sides.
    public const string ImageTopLeft = "image-tl";
    public const string ImageTopCenter = "image-tc";
    public const string ImageTopRight = "image-tr";
    public const string ImageMidLeft = "image-ml";
    public const string ImageMidRight = "image-mr";
    public const string ImageBottomLeft = "image-bl";
    public const string ImageBottomCenter = "image-bc";
    public const string ImageBottomRight = "image-br";

    // The bare bands, as a v1 element names them.
    public const string MatTop = "mat-top";
    public const string MatRight = "mat-right";
    public const string MatBottom = "mat-bottom";
    public const string MatLeft = "mat-left";

    /// <summary>The four mat bands.</summary>
    public static readonly string[] Bands = { MatTop, MatRight, MatBottom, MatLeft };

    public const string MatTopStart = "mat-top-start";
    public const string MatTopCenter = "mat-top-center";
    public const string MatTopEnd = "mat-top-end";
    public const string MatRightStart = "mat-right-start";
    public const string MatRightCenter = "mat-right-center";
    public const string MatRightEnd = "mat-right-end";
    public const string MatBottomStart = "mat-bottom-start";
    public const string MatBottomCenter = "mat-bottom-center";
    public const string MatBottomEnd = "mat-bottom-end";
    public const string MatLeftStart = "mat-left-start";
    public const string MatLeftCenter = "mat-left-center";
    public const string MatLeftEnd = "mat-left-end";

    /// <summary>All twenty slots in picker order.</summary>
    public static readonly string[] All =
    {
        ImageTopLeft, ImageTopCenter, ImageTopRight,
        ImageMidLeft, ImageMidRight,
        ImageBottomLeft, ImageBottomCenter, ImageBottomRight,
        MatTopStart, MatTopCenter, MatTopEnd,
        MatRightStart, MatRightCenter, MatRightEnd,
        MatBottomStart, MatBottomCenter, MatBottomEnd,
        MatLeftStart, MatLeftCenter, MatLeftEnd
    };

    /// <summary>
    /// The band of a slot, whether cell-qualified or bare; null for the eight
    /// image cells that belong to no band.
    /// </summary>
    public static string BandOf(string slot)
    {
        if (string.IsNullOrEmpty(slot))
        {
            return null;
        }
        foreach (var band in Bands)
        {
            if (slot == band || (slot.Length > band.Length && slot[band.Length] == '-' && slot.StartsWith(band, StringComparison.Ordinal)))
            {
                return band;
            }
        }
        return null;
    }

    /// <summary>
    /// The third alignment of a slot. A bare band defaults to start.
    /// </summary>
    public static string ThirdOf(string slot)
    {
        var band = BandOf(slot);
        if (band == null || slot.Length <= band.Length + 1)
        {
            return "start";
        }
        switch (slot.Substring(band.Length + 1))
        {
            case "center":
            case "centre":
            case "middle":
                return "center";
            case "end":
            case "right":
            case "bottom":
                return "end";
            default:
                return "start";
        }
    }

    public static bool IsMat(string slot) => BandOf(slot) != null;

    /// <summary>True when the flow runs vertically.</summary>
    public static bool IsVerticalFlow(string slot)
    {
        var band = BandOf(slot);
        return band == MatLeft || band == MatRight || slot == ImageMidLeft || slot == ImageMidRight;
    }
}
