/*
 * Holds the data the tag renderer passes between measuring and drawing a frame's rider. SsTagCtx
 * carries one render's inputs, plus a 1×1 scratch bitmap and its Graphics for measuring text, so
 * it should be disposed when the render ends. SsTagItem and SsTagLegendBlock keep each element's
 * measured size, wrapped lines, legend columns and chosen scale-bar step. SsTagMatPx gives the mat
 * thickness per side, and SsTagResult returns the image with its warnings and element placements.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>The per-render context: image size, layout, facts, the warnings list and a scratch
/// graphics surface to measure text on.</summary>
internal sealed class SsTagCtx : IDisposable
{
  public SsTagCtx(int imageW, int imageH, SsTagLayout layout, SsTagFacts facts, List<string> warnings)
  {
    ImageW = imageW;
    ImageH = imageH;
    // The short side is floored at 1, so Px never scales by zero or a negative size when an image
    // dimension is 0 or less; a 1920×1080 image gives 1080.
    ShortSide = Math.Max(1, Math.Min(imageW, imageH));
    Layout = layout;
    Facts = facts;
    Warnings = warnings;
    // A 1×1 bitmap is enough to create a Graphics object, and its size does not limit how large a
    // string can be measured.
    Scratch = new Bitmap(1, 1);
    Gfx = Graphics.FromImage(Scratch);
    Gfx.TextRenderingHint = TextRenderingHint.AntiAlias;
    // This must come after ShortSide is set, because Px reads it and would return 0 if run
    // earlier. With PaddingPct 2 on a 1080 px short side, Pad is round(21.6) = 22; a negative
    // percentage gives 0.
    Pad = Px(layout.Mat.PaddingPct);
  }

  public int ImageW { get; }
  public int ImageH { get; }
  public int ShortSide { get; }
  public int Pad { get; }
  public SsTagLayout Layout { get; }
  public SsTagFacts Facts { get; }
  public List<string> Warnings { get; }
  public Graphics Gfx { get; }
  private Bitmap Scratch { get; }

  /// <summary>A percentage of the short side, in whole pixels.</summary>
  public int Px(double pct) => (int)Math.Round(Math.Max(0d, pct) / 100d * ShortSide);

  public void Dispose()
  {
    // Each dispose sits in its own try, so a failure freeing the Graphics still lets the bitmap be
    // freed. The Graphics goes first because it draws on that bitmap.
    try { Gfx.Dispose(); } catch { }
    try { Scratch.Dispose(); } catch { }
  }
}

/// <summary>One measured element of the rider.</summary>
internal sealed class SsTagItem
{
  public Font Font { get; set; }
  public int PadPx { get; set; }
  public SizeF Size { get; set; }
  public RectangleF Rect { get; set; }
  public float LineHeight { get; set; }
  public float LegendRowHeight { get; set; }
  public float SwatchW { get; set; }
  public float SwatchH { get; set; }
  public double ScaleMetres { get; set; }
  public float ScaleBarPx { get; set; }
  public double ScaleStep { get; set; }
  public int ScaleDivisions { get; set; }
  public float ScaleFontOutPx { get; set; }
  public int ScaleLabelsDropped { get; set; }
  public float ScaleLeadPx { get; set; }
  public float NorthSize { get; set; }
  /// <summary>
  /// Padding counts on both sides: a 100 px wide element with PadPx 8 has an outer width of 116.
  /// </summary>
  public float OuterWidth => Size.Width + 2 * PadPx;
  public float OuterHeight => Size.Height + 2 * PadPx;
  /// <summary>
  /// The reference-type members below start as empty objects rather than null, so a freshly created
  /// item can be read without null checks.
  /// </summary>
  public SsTagElement El { get; set; } = new SsTagElement();
  public SsTagType Type { get; set; } = new SsTagType();
  public string[] Lines { get; set; } = Array.Empty<string>();
  public float[] LineWidths { get; set; } = Array.Empty<float>();
  public List<SsTagLegendRow> Rows { get; set; } = new List<SsTagLegendRow>();
  public List<SsTagLegendBlock> LegendBlocks { get; set; } = new List<SsTagLegendBlock>();
  public string ScaleLabel { get; set; } = "";
  public string ScaleRatio { get; set; } = "";
  public string ScaleUnit { get; set; } = "m";
  public double[] ScaleStops { get; set; } = Array.Empty<double>();
  public int[] ScaleLabelRow { get; set; } = Array.Empty<int>();
  public float[] ScaleLabelWidthsOut { get; set; } = Array.Empty<float>();
}

/// <summary>A tagged frame, the warnings raised while tagging it and where each element landed.</summary>
internal sealed class SsTagResult
{
  public SsTagResult(Bitmap image, List<string> warnings, bool tagged, IReadOnlyList<SsTagPlacement> placements = null)
  {
    Image = image;
    Warnings = warnings;
    Tagged = tagged;
    // A null placements argument becomes an empty list, so callers can iterate over Placements
    // without checking.
    Placements = placements ?? Array.Empty<SsTagPlacement>();
  }

  public IReadOnlyList<SsTagPlacement> Placements { get; }
  public Bitmap Image { get; }
  public List<string> Warnings { get; }
  public bool Tagged { get; }
}

/// <summary>The mat around the frame, in pixels per side.</summary>
internal readonly struct SsTagMatPx
{
  public SsTagMatPx(int top, int right, int bottom, int left)
  {
    Top = top;
    Right = right;
    Bottom = bottom;
    Left = left;
  }

  public int Top { get; }
  public int Right { get; }
  public int Bottom { get; }
  public int Left { get; }
  /// <summary>
  /// This is true only when all four sides are zero.
  /// </summary>
  public bool IsEmpty => Top == 0 && Right == 0 && Bottom == 0 && Left == 0;
}

/// <summary>Where an element was drawn.</summary>
internal readonly record struct SsTagPlacement(string Id, float X, float Y, float W, float H);

/// <summary>One legend block, wrapped into columns.</summary>
internal sealed class SsTagLegendBlock
{
  public float HeadingH { get; set; }
  public float Width { get; set; }
  public float TallestColumn { get; set; }
  public PointF Offset { get; set; }
  public SizeF Size { get; set; }
  public string Heading { get; set; } = "";
  public List<SsTagLegendRow> Rows { get; set; } = new List<SsTagLegendRow>();
  /// <summary>
  /// Columns and PerColumn start at 1, so a block that has not been wrapped yet counts as a single
  /// column.
  /// </summary>
  public int Columns { get; set; } = 1;
  public int PerColumn { get; set; } = 1;
  public float[] ColX { get; set; } = Array.Empty<float>();
  public string[][] RowLines { get; set; } = Array.Empty<string[]>();
  public float[] RowH { get; set; } = Array.Empty<float>();
  public float[] RowY { get; set; } = Array.Empty<float>();
}
