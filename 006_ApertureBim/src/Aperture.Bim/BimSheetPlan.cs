using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Aperture.Bim;

/// <summary>How the sheet landed, and what it would not be asked to say.</summary>
public sealed class BimSheetPlan
{
    /// <summary>The view the plan targets, or null when none was named.</summary>
    public string? TargetView { get; }

    /// <summary>
    /// The plan itself. The origin is mandatory and never defaulted: a sheet published without one could
    /// not be re-published, because a re-publish deletes the previous plan by it.
    /// </summary>
    public BimSheetPlan(string origin, BimStamp stamp, string sheetName,
        IReadOnlyList<BimSheetFrame> frames, BimSheetExclusions excluded,
        IReadOnlyList<string>? notes = null, string? targetView = null)
    {
        TargetView = string.IsNullOrWhiteSpace(targetView) ? null : targetView;
        if (string.IsNullOrWhiteSpace(origin))
            throw new ArgumentException(
                "A sheet plan must carry an origin; a re-publish deletes by it.", nameof(origin));

        Origin = origin;
        Stamp = stamp;
        SheetName = string.IsNullOrWhiteSpace(sheetName) ? "Shadow Study" : sheetName;
        Frames = frames ?? Array.Empty<BimSheetFrame>();
        Excluded = excluded;
        Notes = notes ?? Array.Empty<string>();
    }

    /// <summary>
    /// Identifies what drew this sheet; a re-publish deletes by it.
    /// </summary>
    public string Origin { get; }

    /// <summary>The instant this sheet stands for.</summary>
    public BimStamp Stamp { get; }

    /// <summary>The sheet the plan belongs on.</summary>
    public string SheetName { get; }

    /// <summary>One frame per instant.</summary>
    public IReadOnlyList<BimSheetFrame> Frames { get; }

    /// <summary>Asked about, but not drawn. Empty means everything asked was shown.</summary>
    public BimSheetExclusions Excluded { get; }

    /// <summary>Carried note lines.</summary>
    public IReadOnlyList<string> Notes { get; }

    /// <summary>How many regions the plan stands for, across frames.</summary>
    public int RegionCount
    {
        get { var n = 0; foreach (var f in Frames) n += f.Regions.Count; return n; }
    }

    /// <summary>True when there is nothing to draw.</summary>
    public bool IsEmpty => RegionCount == 0;
}

/// <summary>One instant on the sheet: its regions and the date they stand for.</summary>
public sealed class BimSheetFrame
{
    public BimSheetFrame(string label, DateTime whenUtc, IReadOnlyList<BimSheetRegion> regions)
    {
        Label = label ?? "";
        WhenUtc = whenUtc;
        Regions = regions ?? Array.Empty<BimSheetRegion>();
    }

    /// <summary>The frame's caption.</summary>
    public string Label { get; }

    /// <summary>Instant (UTC) the sun stood for.</summary>
    public DateTime WhenUtc { get; }

    /// <summary>The cast regions, each naming its colour.</summary>
    public IReadOnlyList<BimSheetRegion> Regions { get; }
}

/// <summary>
/// One cast region, as its polyline outline and holes.
/// </summary>
public sealed class BimSheetRegion
{
    public BimSheetRegion(string categoryKey, string categoryLabel, BimRgb rgb,
        int opacityPct, Polyline outer, IReadOnlyList<Polyline> holes, double area)
    {
        CategoryKey = categoryKey ?? "";
        CategoryLabel = categoryLabel ?? "";
        Rgb = rgb;
        OpacityPct = opacityPct < 0 ? 0 : opacityPct > 100 ? 100 : opacityPct;
        Outer = outer ?? throw new ArgumentNullException(nameof(outer));
        Holes = holes ?? Array.Empty<Polyline>();
        Area = area;
    }

    /// <summary>The shadow's category key.</summary>
    public string CategoryKey { get; }

    /// <summary>The shadow's category label.</summary>
    public string CategoryLabel { get; }

    /// <summary>The category's declared colour.</summary>
    public BimRgb Rgb { get; }

    /// <summary>Opacity in percent, clamped to 0–100.</summary>
    public int OpacityPct { get; }

    /// <summary>The outer outline.</summary>
    public Polyline Outer { get; }

    /// <summary>The holes in the outline.</summary>
    public IReadOnlyList<Polyline> Holes { get; }

    /// <summary>Cast area.</summary>
    public double Area { get; }
}
