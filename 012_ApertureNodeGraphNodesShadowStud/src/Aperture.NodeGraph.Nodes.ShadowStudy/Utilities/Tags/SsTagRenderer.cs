#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>
/// Draws a tag layout onto a frame. Each element (text, date, legend, scale bar, north arrow, image) is measured,
/// the mat is sized from what its bands hold (or from the manual margins), and the elements are placed in their
/// slot's cell: elements sharing a cell follow each other along it in their order, aligned to the cell's third.
/// Type sizes are percentages of the frame height; mat margins and padding are percentages of its short side.
/// </summary>
internal static class SsTagRenderer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly StringFormat Tight = StringFormat.GenericTypographic;

    /// <summary>The frame with its mat and tags, as a new image; the frame itself, untagged, when there is nothing to draw.</summary>
    public static SsTagResult Render(Bitmap image, SsTagLayout layout, SsTagFacts facts, SsTagPlan plan = null)
    {
        var warnings = new List<string>();
        if (image == null || layout == null || facts == null || !layout.HasWork)
            return new SsTagResult(image, warnings, false);

        using var ctx = new SsTagCtx(image.Width, image.Height, layout, facts, warnings);
        var items = Measure(ctx, plan?.LegendToSidecar == true);
        var m = Mat(ctx, items, plan);
        var bmp = new Bitmap(image.Width + m.Left + m.Right, image.Height + m.Top + m.Bottom, PixelFormat.Format32bppArgb);
        var placements = new List<SsTagPlacement>();
        using (var g = Graphics.FromImage(bmp))
        {
            Setup(g);
            var frame = new Rectangle(m.Left, m.Top, image.Width, image.Height);
            if (Background(layout.Mat) is Color bg)
            {
                using var brush = new SolidBrush(bg);
                g.ExcludeClip(frame);
                g.FillRectangle(brush, 0, 0, bmp.Width, bmp.Height);
                g.ResetClip();
            }
            g.DrawImage(image, frame);
            Place(ctx, items, m);
            foreach (var it in items.Where(i => i.Rect.Width > 0))
            {
                Draw(g, ctx, it);
                placements.Add(new SsTagPlacement(it.El.Id, it.Rect.X, it.Rect.Y, it.Rect.Width, it.Rect.Height));
            }
        }
        Free(items);
        return new SsTagResult(bmp, warnings, true, placements);
    }

    /// <summary>The mat the layout needs around a frame of this size, in pixels per side.</summary>
    public static SsTagMatPx MeasureMatOnly(int imageW, int imageH, SsTagLayout layout, SsTagFacts facts,
        List<string> warnings, SsTagPlan plan)
    {
        using var ctx = new SsTagCtx(imageW, imageH, layout, facts, warnings);
        var items = Measure(ctx, plan?.LegendToSidecar == true);
        var m = Mat(ctx, items, plan);
        Free(items);
        return m;
    }

    /// <summary>True when a legend, wrapped into columns as tall as its cell allows, is still wider than the cell.</summary>
    public static bool LegendOverflows(int imageW, int imageH, SsTagLayout layout, SsTagFacts facts, List<string> warnings)
    {
        using var ctx = new SsTagCtx(imageW, imageH, layout, facts, warnings);
        foreach (var el in layout.Elements.Where(e => e.Kind == SsTagKind.Legend))
        {
            var it = MeasureOne(ctx, el);
            if (it == null) continue;
            bool over = it.OuterWidth > LegendMaxW(ctx, el.Slot);
            it.Font.Dispose();
            if (over) return true;
        }
        return false;
    }

    /// <summary>The first legend element drawn on its own image (the mat background, white when transparent), for a
    /// legend that does not fit the frame; null when there is no legend to draw.</summary>
    public static Bitmap RenderLegendSidecar(int imageW, int imageH, SsTagLayout layout, SsTagFacts facts, List<string> warnings)
    {
        using var ctx = new SsTagCtx(imageW, imageH, layout, facts, warnings);
        var el = layout.Elements.FirstOrDefault(e => e.Kind == SsTagKind.Legend);
        var it = el == null ? null : MeasureOne(ctx, el, imageH - 2 * ctx.Pad);
        if (it == null) return null;
        var bmp = new Bitmap((int)Math.Ceiling(it.OuterWidth) + 2 * ctx.Pad, (int)Math.Ceiling(it.OuterHeight) + 2 * ctx.Pad,
            PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            Setup(g);
            g.Clear(Background(layout.Mat) ?? Color.White);
            it.Rect = new RectangleF(ctx.Pad + it.PadPx, ctx.Pad + it.PadPx, it.Size.Width, it.Size.Height);
            Draw(g, ctx, it);
        }
        it.Font.Dispose();
        return bmp;
    }

    /// <summary>The date line: the element's pattern applied to the wall clock, with the zone label when asked.</summary>
    public static string FormatDate(SsTagDateSpec spec, SsTagFacts facts)
    {
        spec ??= new SsTagDateSpec();
        string text;
        try { text = facts.WallClock.ToString(SsTagDateFormats.Pattern(spec), Inv); }
        catch (FormatException) { text = facts.WallClock.ToString("yyyy-MM-dd HH:mm", Inv); }
        return spec.ShowTimeZone && !string.IsNullOrEmpty(facts.TimeZoneLabel) ? text + " " + facts.TimeZoneLabel : text;
    }

    /// <summary>A ladder bar carries the standard's own stops at their true lengths rather than even divisions.</summary>
    public static bool IsLadderStyle(SsTagScaleSpec spec) => string.Equals(spec?.Style, "ladder", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the whole ladder fits a drawing this many metres across.</summary>
    public static bool LadderFits(double canvasMetres, string increments) => LadderFullMetres(increments) <= canvasMetres;

    /// <summary>The ground a ladder bar spans: its last stop, in metres.</summary>
    public static double LadderFullMetres(string increments) => Ladder(increments)[^1];

    // The stops of a ladder bar after 0: the Toronto steps, or the 1/2/5 steps to the same length.
    private static double[] Ladder(string increments) =>
        string.Equals(increments, SsTagScaleLadder.Engineering_Key, StringComparison.OrdinalIgnoreCase)
            ? [1, 2, 5, 10, 20, 50, 100, 200]
            : SsTagScaleLadder.Toronto;

    // ── measuring ───────────────────────────────────────────────────────────

    private static List<SsTagItem> Measure(SsTagCtx ctx, bool legendToSidecar)
    {
        var items = new List<SsTagItem>();
        foreach (var el in ctx.Layout.Elements.OrderBy(e => e.Order))
            if (!(legendToSidecar && el.Kind == SsTagKind.Legend) && MeasureOne(ctx, el) is { } it)
                items.Add(it);
        return items;
    }

    // One element measured, or null when it has nothing to show.
    private static SsTagItem MeasureOne(SsTagCtx ctx, SsTagElement el, float legendMaxH = 0)
    {
        var facts = ctx.Facts;
        var it = new SsTagItem
        {
            El = el,
            Type = ctx.Layout.Type.Merge(el.Type),
            PadPx = (int)Math.Round(Math.Max(0, el.PaddingPct) / 100 * ctx.ImageW),
        };
        it.Font = SsTagFonts.Resolve(it.Type, ctx.ImageH, ctx.Warnings);
        it.LineHeight = (float)(it.Font.Size * Math.Max(0.5, it.Type.LineHeightEm));
        bool shown;
        switch (el.Kind)
        {
            case SsTagKind.Text:
            case SsTagKind.DateTime:
            case "date":
                string text = el.Kind == SsTagKind.Text ? SsTagTokens.Apply(el.Text?.Value, facts, ctx.Warnings) : FormatDate(el.Date, facts);
                it.Lines = text.Replace("\r", "").Split('\n');
                it.LineWidths = it.Lines.Select(l => ctx.Gfx.MeasureString(l, it.Font, PointF.Empty, Tight).Width).ToArray();
                it.Size = new SizeF(it.LineWidths.Max(), it.LineHeight * it.Lines.Length);
                shown = !string.IsNullOrWhiteSpace(text);
                break;
            case SsTagKind.Legend:
                shown = MeasureLegend(ctx, it, legendMaxH > 0 ? legendMaxH : LegendMaxH(ctx, el.Slot));
                break;
            case SsTagKind.ScaleBar:
            case "scale":
                shown = MeasureScale(ctx, it);
                break;
            case SsTagKind.North:
                shown = facts.NorthAngleRad is not null;
                it.NorthSize = (float)(it.Font.Size * Math.Max(0.5, el.North?.SizeEm ?? 3));
                it.Size = new SizeF(it.NorthSize, it.NorthSize + it.LineHeight);
                break;
            case SsTagKind.Image:
                using (var img = LoadImage(ctx, el.Image?.Data))
                {
                    shown = img != null;
                    float h = (float)(ctx.ImageH * Math.Max(0.1, el.Image?.HeightPct ?? 5) / 100);
                    if (shown) it.Size = new SizeF(h * img.Width / img.Height, h);
                }
                break;
            default:
                Warn(ctx, $"Unknown tag element \"{el.Kind}\" is not drawn.");
                shown = false;
                break;
        }
        if (shown) return it;
        it.Font.Dispose();
        return null;
    }

    // The legend rows the element shows, wrapped into as many columns as the height allows.
    private static bool MeasureLegend(SsTagCtx ctx, SsTagItem it, float maxH)
    {
        var spec = it.El.Legend ?? new SsTagLegendSpec();
        it.Rows = ctx.Facts.LegendRows
            .Where(r => r.Kind == "shadow" ? spec.ShowShadow : r.Kind == "linework" ? spec.ShowLinework : spec.ShowMass)
            .ToList();
        if (it.Rows.Count == 0) return false;
        it.SwatchH = it.Font.Size;
        it.SwatchW = it.SwatchH * 1.6f;
        it.LegendRowHeight = Math.Max(it.LineHeight, it.SwatchH * 1.3f);
        var block = new SsTagLegendBlock { Rows = it.Rows };
        block.PerColumn = Math.Clamp((int)(maxH / it.LegendRowHeight), 1, it.Rows.Count);
        block.Columns = (it.Rows.Count + block.PerColumn - 1) / block.PerColumn;
        block.ColX = new float[block.Columns];
        float x = 0;
        for (int c = 0; c < block.Columns; c++)
        {
            if (c > 0) x += it.SwatchW;
            block.ColX[c] = x;
            x += it.SwatchW * 1.3f + it.Rows.Skip(c * block.PerColumn).Take(block.PerColumn)
                .Max(r => ctx.Gfx.MeasureString(r.Label, it.Font, PointF.Empty, Tight).Width);
        }
        block.Size = new SizeF(x, block.PerColumn * it.LegendRowHeight);
        it.LegendBlocks = [block];
        it.Size = block.Size;
        return true;
    }

    // A legend wraps at a fifth of the frame height in a top or bottom band, at the frame height elsewhere; it fits
    // when no wider than the frame, or than 40% of it in a side band.
    private static float LegendMaxH(SsTagCtx ctx, string slot) =>
        (SsTagSlot.BandOf(slot) is SsTagSlot.MatTop or SsTagSlot.MatBottom ? ctx.ImageH / 5f : ctx.ImageH) - 2 * ctx.Pad;

    private static float LegendMaxW(SsTagCtx ctx, string slot) =>
        (SsTagSlot.BandOf(slot) is SsTagSlot.MatLeft or SsTagSlot.MatRight ? ctx.ImageW * 0.4f : ctx.ImageW) - 2 * ctx.Pad;

    // The bar's stops in metres and their labels; hidden without a scale, or when a ladder is wider than the drawing.
    private static bool MeasureScale(SsTagCtx ctx, SsTagItem it)
    {
        var spec = it.El.Scale ?? new SsTagScaleSpec();
        if (ctx.Facts.MetresPerPixel is not double mpp || mpp <= 0) return false;
        double canvas = mpp * ctx.ImageW;
        bool ladder = IsLadderStyle(spec);
        if (ladder)
        {
            if (!LadderFits(canvas, spec.Increments)) return false;
            it.ScaleStops = [0, .. Ladder(spec.Increments)];
        }
        else
        {
            float minLabel = ctx.Gfx.MeasureString("000", it.Font, PointF.Empty, Tight).Width;
            (it.ScaleStep, it.ScaleDivisions) = SsTagScaleLadder.Graduation(canvas * spec.TargetWidthPct / 100, canvas * 0.9,
                spec.Increments, 6, 1 / mpp, minLabel);
            if (it.ScaleStep <= 0) return false;
            it.ScaleStops = Enumerable.Range(0, it.ScaleDivisions + 1).Select(k => k * it.ScaleStep).ToArray();
        }
        it.ScaleMetres = it.ScaleStops[^1];
        it.ScaleBarPx = (float)(it.ScaleMetres / mpp);
        it.ScaleUnit = spec.Unit == "km" || (spec.Unit == "auto" && it.ScaleMetres >= 2000) ? "km" : "m";
        double per = it.ScaleUnit == "km" ? 1000 : 1;
        int n = it.ScaleStops.Length;
        var labels = it.ScaleStops.Select((s, k) => (s / per).ToString("0.##", Inv) + (k == n - 1 ? " " + it.ScaleUnit : "")).ToArray();
        it.ScaleLabelWidthsOut = labels.Select(l => ctx.Gfx.MeasureString(l, it.Font, PointF.Empty, Tight).Width).ToArray();
        it.ScaleLabel = labels[^1];

        // A label that would touch the one drawn before it, or the last, is dropped (row -1); an even bar labels its
        // ends only unless graduated labels are asked for.
        it.ScaleLabelRow = new int[n];
        float ppm = it.ScaleBarPx / (float)it.ScaleMetres, gap = it.Font.Size * 0.4f, lastRight = float.MinValue;
        float endLeft = it.ScaleBarPx - it.ScaleLabelWidthsOut[^1] / 2;
        for (int k = 0; k < n; k++)
        {
            float c = (float)(it.ScaleStops[k] * ppm), hw = it.ScaleLabelWidthsOut[k] / 2;
            bool keep = k == n - 1 || ((ladder || spec.GraduatedLabels || k == 0) && c - hw >= lastRight + gap && c + hw + gap <= endLeft);
            it.ScaleLabelRow[k] = keep ? 0 : -1;
            if (keep) lastRight = c + hw;
            else it.ScaleLabelsDropped++;
        }

        // The ratio the bar stands for on the sheet.
        if (spec.ShowRatio && ctx.Facts.SheetWidthMm > 0)
            it.ScaleRatio = "1:" + (mpp * ctx.ImageW * 1000 / ctx.Facts.SheetWidthMm).ToString("0", Inv);
        it.ScaleLeadPx = it.ScaleLabelWidthsOut[0] / 2;
        float trail = it.ScaleLabelWidthsOut[^1] / 2;
        float ratioW = it.ScaleRatio.Length > 0 ? ctx.Gfx.MeasureString(it.ScaleRatio, it.Font, PointF.Empty, Tight).Width : 0;
        it.Size = new SizeF(Math.Max(it.ScaleLeadPx + it.ScaleBarPx + trail, ratioW),
            it.LineHeight * (it.ScaleRatio.Length > 0 ? 2 : 1) + BarHeight(it));
        return true;
    }

    private static float BarHeight(SsTagItem it) => Math.Max(2f, it.Font.Size * 0.45f);

    // ── mat and placement ───────────────────────────────────────────────────

    // Each band: the plan's size, or the manual margin, or (auto) the thickest element in it plus padding.
    private static SsTagMatPx Mat(SsTagCtx ctx, List<SsTagItem> items, SsTagPlan plan)
    {
        var mat = ctx.Layout.Mat;
        int Side(string band, double pct, int? planned)
        {
            if (planned is int px) return px;
            if (!mat.Auto) return ctx.Px(pct);
            bool side = band is SsTagSlot.MatLeft or SsTagSlot.MatRight;
            float need = items.Where(i => SsTagSlot.BandOf(i.El.Slot) == band)
                .Select(i => side ? i.OuterWidth : i.OuterHeight).DefaultIfEmpty(0).Max();
            return Math.Max(ctx.Px(mat.MinPct), need > 0 ? (int)Math.Ceiling(need) + 2 * ctx.Pad : 0);
        }
        return new SsTagMatPx(
            Side(SsTagSlot.MatTop, mat.TopPct, plan?.MatTopPx),
            Side(SsTagSlot.MatRight, mat.RightPct, plan?.MatRightPx),
            Side(SsTagSlot.MatBottom, mat.BottomPct, plan?.MatBottomPx),
            Side(SsTagSlot.MatLeft, mat.LeftPct, plan?.MatLeftPx));
    }

    // Sets each item's Rect; items in a band of no thickness keep an empty one and are not drawn.
    private static void Place(SsTagCtx ctx, List<SsTagItem> items, SsTagMatPx m)
    {
        int w = ctx.ImageW, h = ctx.ImageH;
        foreach (var cell in items.GroupBy(i => i.El.Slot))
        {
            string band = SsTagSlot.BandOf(cell.Key);
            bool vertical = SsTagSlot.IsVerticalFlow(cell.Key ?? "");
            RectangleF box = band switch
            {
                SsTagSlot.MatTop => new(m.Left, 0, w, m.Top),
                SsTagSlot.MatBottom => new(m.Left, m.Top + h, w, m.Bottom),
                SsTagSlot.MatLeft => new(0, m.Top, m.Left, h),
                SsTagSlot.MatRight => new(m.Left + w, m.Top, m.Right, h),
                _ => new(m.Left, m.Top, w, h),
            };
            if (box.Width <= 0 || box.Height <= 0) continue;
            box.Inflate(-ctx.Pad, -ctx.Pad);
            var (along, across) = Alignment(cell.Key);
            float pos = (vertical ? box.Top : box.Left)
                + ((vertical ? box.Height : box.Width) - cell.Sum(i => vertical ? i.OuterHeight : i.OuterWidth)) * along;
            foreach (var it in cell)
            {
                float x = vertical ? box.Left + (box.Width - it.OuterWidth) * across : pos;
                float y = vertical ? pos : box.Top + (box.Height - it.OuterHeight) * across;
                pos += vertical ? it.OuterHeight : it.OuterWidth;
                it.Rect = new RectangleF(x + it.PadPx + (float)(it.El.OffsetXPct / 100 * w),
                    y + it.PadPx + (float)(it.El.OffsetYPct / 100 * h), it.Size.Width, it.Size.Height);
            }
        }
    }

    // Where a cell's run sits along its flow and across it: 0 start, 0.5 centre, 1 end. A band cell is centred across
    // its band; an image cell ("image-tl"...) takes its row and column from its name.
    private static (float Along, float Across) Alignment(string slot)
    {
        if (SsTagSlot.BandOf(slot) != null)
            return (SsTagSlot.ThirdOf(slot) switch { "center" => 0.5f, "end" => 1f, _ => 0f }, 0.5f);
        string s = slot ?? "";
        float col = Math.Max(0, "lcr".IndexOf(s.Length > 0 ? s[^1] : 'l')) / 2f;
        float row = Math.Max(0, "tmb".IndexOf(s.Length > 1 ? s[^2] : 't')) / 2f;
        return SsTagSlot.IsVerticalFlow(s) ? (row, col) : (col, row);
    }

    // ── drawing ─────────────────────────────────────────────────────────────

    private static void Draw(Graphics g, SsTagCtx ctx, SsTagItem it)
    {
        var ink = ColorHelper.FromHex(it.Type.Color, Color.Black);
        using var brush = new SolidBrush(ink);
        var r = it.Rect;
        switch (it.El.Kind)
        {
            case SsTagKind.Legend:
                DrawLegend(g, it, brush);
                break;
            case SsTagKind.ScaleBar:
            case "scale":
                DrawScale(g, it, ink, brush);
                break;
            case SsTagKind.North:
                DrawNorth(g, ctx, it, ink, brush);
                break;
            case SsTagKind.Image:
                using (var img = LoadImage(ctx, it.El.Image?.Data))
                    if (img != null) g.DrawImage(img, r);
                break;
            default:
                // Lines align within the element as the cell does along a band.
                var (along, across) = Alignment(it.El.Slot);
                float align = SsTagSlot.IsVerticalFlow(it.El.Slot ?? "") ? across : along;
                for (int k = 0; k < it.Lines.Length; k++)
                    g.DrawString(it.Lines[k], it.Font, brush, r.X + (r.Width - it.LineWidths[k]) * align, r.Y + k * it.LineHeight, Tight);
                break;
        }
    }

    private static void DrawLegend(Graphics g, SsTagItem it, Brush text)
    {
        var block = it.LegendBlocks[0];
        for (int i = 0; i < it.Rows.Count; i++)
        {
            var row = it.Rows[i];
            float x = it.Rect.X + block.ColX[i / block.PerColumn], y = it.Rect.Y + i % block.PerColumn * it.LegendRowHeight;
            var sw = new RectangleF(x, y + (it.LegendRowHeight - it.SwatchH) / 2, it.SwatchW, it.SwatchH);
            if (row.Kind == "linework")
            {
                using var pen = new Pen(Color.FromArgb(row.Argb), Math.Max(1, it.SwatchH / 6));
                if (row.Dash.Length > 0) pen.DashPattern = [(float)Math.Max(0.5, row.DashMm), (float)Math.Max(0.5, row.GapMm)];
                g.DrawLine(pen, sw.Left, sw.Top + sw.Height / 2, sw.Right, sw.Top + sw.Height / 2);
            }
            else
            {
                using var fill = new SolidBrush(Color.FromArgb(row.Argb));
                g.FillRectangle(fill, sw);
                if (row.OutlineArgb != 0)
                {
                    using var pen = new Pen(Color.FromArgb(row.OutlineArgb), Math.Max(1, it.SwatchH / 10));
                    g.DrawRectangle(pen, sw.X, sw.Y, sw.Width, sw.Height);
                }
            }
            g.DrawString(row.Label, it.Font, text, x + it.SwatchW * 1.3f, y + (it.LegendRowHeight - it.LineHeight) / 2, Tight);
        }
    }

    // Labels over the bar, the bar in alternate ink and white segments between the stops, the ratio under it.
    private static void DrawScale(Graphics g, SsTagItem it, Color ink, Brush text)
    {
        float x0 = it.Rect.X + it.ScaleLeadPx, yBar = it.Rect.Y + it.LineHeight, bh = BarHeight(it);
        float ppm = it.ScaleBarPx / (float)it.ScaleMetres;
        using var pen = new Pen(ink, Math.Max(1, bh / 6));
        for (int k = 0; k + 1 < it.ScaleStops.Length; k++)
        {
            float a = x0 + (float)it.ScaleStops[k] * ppm, b = x0 + (float)it.ScaleStops[k + 1] * ppm;
            if (k % 2 == 0) g.FillRectangle(text, a, yBar, b - a, bh);
            else g.FillRectangle(Brushes.White, a, yBar, b - a, bh);
        }
        g.DrawRectangle(pen, x0, yBar, it.ScaleBarPx, bh);
        for (int k = 0; k < it.ScaleStops.Length; k++)
            if (it.ScaleLabelRow[k] >= 0)
                g.DrawString(k == it.ScaleStops.Length - 1 ? it.ScaleLabel : (it.ScaleStops[k] / (it.ScaleUnit == "km" ? 1000 : 1)).ToString("0.##", Inv),
                    it.Font, text, x0 + (float)it.ScaleStops[k] * ppm - it.ScaleLabelWidthsOut[k] / 2, it.Rect.Y, Tight);
        if (it.ScaleRatio.Length > 0)
            g.DrawString(it.ScaleRatio, it.Font, text, it.Rect.X, yBar + bh, Tight);
    }

    // An arrow pointing to model north in the view ("needle": one half filled, one outlined), with "N" over it.
    private static void DrawNorth(Graphics g, SsTagCtx ctx, SsTagItem it, Color ink, Brush text)
    {
        double angle = ctx.Facts.NorthAngleRad ?? 0;
        float s = it.NorthSize / 2, cx = it.Rect.X + it.Rect.Width / 2, cy = it.Rect.Bottom - s;
        float dx = (float)Math.Sin(angle), dy = -(float)Math.Cos(angle);
        PointF P(float along, float side) => new(cx + (dx * along - dy * side) * s, cy + (dy * along + dx * side) * s);
        if (string.Equals(it.El.North?.Style, "needle", StringComparison.OrdinalIgnoreCase))
        {
            using var pen = new Pen(ink, Math.Max(1, s / 12));
            g.FillPolygon(text, [P(1, 0), P(-1, 0), P(0, 0.3f)]);
            g.DrawPolygon(pen, [P(1, 0), P(-1, 0), P(0, -0.3f)]);
        }
        else g.FillPolygon(text, [P(1, 0), P(-0.7f, 0.5f), P(-0.35f, 0), P(-0.7f, -0.5f)]);
        float nw = g.MeasureString("N", it.Font, PointF.Empty, Tight).Width;
        g.DrawString("N", it.Font, text, cx - nw / 2, it.Rect.Y, Tight);
    }

    // ── helpers ─────────────────────────────────────────────────────────────

    private static void Setup(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    }

    // The mat colour at its opacity: "#RRGGBB" or a colour name; null for "transparent".
    private static Color? Background(SsTagMat mat)
    {
        string bg = mat?.Background;
        if (string.IsNullOrWhiteSpace(bg) || bg.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return null;
        var c = ColorHelper.FromHex(bg, Color.FromName(bg.Trim()));
        return Color.FromArgb(c.A * Math.Clamp(mat.Opacity, 0, 100) / 100, c);
    }

    // An image element's picture: base64 bytes, bare or as a data URI; null (with a warning) when unreadable.
    private static Bitmap LoadImage(SsTagCtx ctx, string data)
    {
        if (string.IsNullOrWhiteSpace(data)) return null;
        try
        {
            int comma = data.IndexOf(',');
            using var ms = new MemoryStream(Convert.FromBase64String(data.StartsWith("data:") ? data[(comma + 1)..] : data));
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }
        catch (Exception)
        {
            Warn(ctx, "An image element could not be read and is not drawn.");
            return null;
        }
    }

    private static void Warn(SsTagCtx ctx, string message)
    {
        if (!ctx.Warnings.Contains(message)) ctx.Warnings.Add(message);
    }

    private static void Free(List<SsTagItem> items)
    {
        foreach (var it in items) it.Font.Dispose();
    }
}
