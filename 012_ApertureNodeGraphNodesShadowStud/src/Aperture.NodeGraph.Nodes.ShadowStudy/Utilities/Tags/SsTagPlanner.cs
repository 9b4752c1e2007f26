#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>The once-per-studio decisions the per-frame loop would otherwise re-make. The result is
/// a single <see cref="SsTagPlan"/> that every frame reads.
///
/// Why this has to exist: decided per frame, the mat size follows whatever own that frame's wrapped
/// rows, so the studio's pages did not share one scale. Decided here, every frame draws at the
/// studio's largest mat and the legend placement is the same for every page.</summary>
internal static class SsTagPlanner
  {
  /// <summary>Fills <see cref="SsTagPlan"/> from every frame's already-built facts. Returns
  /// <c>null</c> when there is no layout, a layout with no work, or no frame.</summary>
  public static SsTagPlan Build(SsTagLayout layout, IReadOnlyList<SsTagFacts> frames, int imageW, int imageH)
    {
    // Null here means there is nothing to plan for, and callers get no plan.
    if (layout == null || !layout.HasWork) return null;
    if (frames == null || frames.Count == 0) return null;

    var warnings = new List<string>();
    var plan = new SsTagPlan { LegendUnion = Union(frames) };

    // Every frame carries the same studio-wide legend, so the first frame decides whether it overflows.
    var probeFacts = WithRows(frames[0], plan.LegendUnion);
    // The probe frame carries the full union of legend rows, so its overflow answer holds for
    // every page.
    plan.LegendToSidecar = SsTagRenderer.LegendOverflows(imageW, imageH, layout, probeFacts, warnings);
    if (plan.LegendToSidecar) warnings.Add("Legend does not fit the frame — writing it as a separate image.");

    var top = 0;
    var right = 0;
    var bottom = 0;
    var left = 0;
    foreach (var f in frames)
      {
      // Each frame is measured against a fresh plan that carries only the sidecar decision; its
      // mat fields are still zero at this point.
      var m = SsTagRenderer.MeasureMatOnly(imageW, imageH, layout, WithRows(f, plan.LegendUnion), warnings,
        new SsTagPlan { LegendToSidecar = plan.LegendToSidecar });
      // Each side takes its own maximum. Frames measuring top 40, right 10 and top 30, right 25
      // give a mat of top 40, right 25.
      top = Math.Max(top, m.Top);
      right = Math.Max(right, m.Right);
      bottom = Math.Max(bottom, m.Bottom);
      left = Math.Max(left, m.Left);
      }

    plan.MatTopPx = top;
    plan.MatRightPx = right;
    plan.MatBottomPx = bottom;
    plan.MatLeftPx = left;
    SsTagWarningHub.Publish(warnings); // once for the studio, not once per frame
    return plan;
    }

  /// <summary>A frame's facts with the studio-wide legend. Shallow copy: every other field is the
  /// frame's own; each row is marked present when the frame itself shows it.</summary>
  public static SsTagFacts WithRows(SsTagFacts facts, List<SsTagLegendRow> union)
    {
    // With an empty union the caller's own instance comes back, not a copy.
    if (union.Count == 0) return facts;

    // Keys are compared ordinally, so rows whose keys differ only in case count as different rows.
    var mine = new HashSet<string>(facts.LegendRows.Select(r => r.Key), StringComparer.Ordinal);
    var copy = Shallow(facts);
    copy.LegendRows = union.Select(u =>
    {
      // Each union row is copied so that setting Present for one frame leaves the shared union and
      // the other frames untouched.
      var row = u.Copy();
      row.Present = mine.Contains(u.Key);
      return row;
    }).ToList();
    return copy;
    }

  /// <summary>The legend sidecar image — its own file beside the frame, written once per plan.
  /// Returns the written path, or <c>null</c>.</summary>
  public static string WriteSidecar(SsTagPlan plan, SsTagLayout layout, SsTagFacts facts, int imageW, int imageH, string framePath)
    {
    if (plan == null || layout == null || facts == null) return null;
    // The sidecar is written at most once per plan. Later calls get the first path, even when they
    // pass a different frame path.
    if (!plan.LegendToSidecar || plan.SidecarPath != null) return plan?.SidecarPath;

    try
      {
      var sideWarnings = new List<string>();
      using var sc = SsTagRenderer.RenderLegendSidecar(imageW, imageH, layout, WithRows(facts, plan.LegendUnion), sideWarnings);
      // A null render returns without recording a path, so a later call tries again.
      if (sc is null) return null;

      // A bare file name gives an empty directory, so the sidecar lands relative to the working
      // directory.
      var dir = System.IO.Path.GetDirectoryName(framePath) ?? "";
      var baseName = System.IO.Path.GetFileNameWithoutExtension(framePath);
      // For example, "frame_03.png" gives "frame_03_legend.png" beside it.
      var path = System.IO.Path.Combine(dir, baseName + "_legend.png");
      sc.Save(path, System.Drawing.Imaging.ImageFormat.Png);
      plan.SidecarPath = path;
      DiagLog.Info("[SS] legend written separately → "+System.IO.Path.GetFileName(path));
      return path;
      }
    catch (Exception e)
      {
      // SidecarPath stays null after a failure, so the next frame retries the write.
      DiagLog.Warn("[SS] legend sidecar failed: "+e.Message);
      return null;
      }
    }

  /// <summary>Every row any frame would show, in first-seen order — so a legend row that only one
  /// frame shows appears on every page.</summary>
  private static List<SsTagLegendRow> Union(IReadOnlyList<SsTagFacts> frames)
    {
    var keys = new HashSet<string>(StringComparer.Ordinal);
    var list = new List<SsTagLegendRow>();
    foreach (var f in frames)
      foreach (var r in f.LegendRows)
        if (keys.Add(r.Key))
          {
          // For a duplicate key, the first frame's row wins. Its copy is marked present because
          // the union is every row some frame shows.
          var copy = r.Copy();
          copy.Present = true;
          list.Add(copy);
          }
    return list;
    }

  /// <summary>
  /// Every field of SsTagFacts has to be listed here, or WithRows drops it. LegendRows still points
  /// at the source list until WithRows replaces it.
  /// </summary>
  private static SsTagFacts Shallow(SsTagFacts f) => new()
    {
    WallClock = f.WallClock,
    TimeZoneLabel = f.TimeZoneLabel,
    UtcOffsetHours = f.UtcOffsetHours,
    DocumentName = f.DocumentName,
    ViewName = f.ViewName,
    IsParallel = f.IsParallel,
    MetresPerPixel = f.MetresPerPixel,
    NorthAngleRad = f.NorthAngleRad,
    NorthSource = f.NorthSource,
    SunAzimuthDeg = f.SunAzimuthDeg,
    SunAltitudeDeg = f.SunAltitudeDeg,
    SunIsDown = f.SunIsDown,
    LocationName = f.LocationName,
    Latitude = f.Latitude,
    Longitude = f.Longitude,
    UnitSystemName = f.UnitSystemName,
    LinToM = f.LinToM,
    OutputWidth = f.OutputWidth,
    OutputHeight = f.OutputHeight,
    FrameIndex = f.FrameIndex,
    FrameCount = f.FrameCount,
    LayerCount = f.LayerCount,
    LegendRows = f.LegendRows,
    SheetWidthMm = f.SheetWidthMm,
    ScaleIsExact = f.ScaleIsExact
    };
  }
