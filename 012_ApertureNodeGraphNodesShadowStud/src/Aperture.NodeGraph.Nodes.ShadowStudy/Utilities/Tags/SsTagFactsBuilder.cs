using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>
/// Captures a run's annotation source facts from the live doc / view / stack.
/// Capture is best-effort: any run-time throw (a missing light, no active viewport, …) yields a partial
/// snapshot — the Tags surface must never fail the job. Sealed internal static + try/catch.
/// </summary>
internal static class SsTagFactsBuilder
{
    // Presence cache gate: the document's RuntimeSerialNumber (unique per document, never reused) rather
    // than a reference, so a discarded document's entries can never be mistaken for a new one's.
    private static uint _presenceDoc;

    /// <summary>
    /// Captures facts for a run. World scale is only resolved in a parallel viewport. The legend is built
    /// from the stack layers, read through <see cref="LayerPresence"/>.
    /// </summary>
    public static SsTagFacts Capture(
        RhinoDoc doc,
        SsMassStack stack,
        OutputSettings output,
        System.DateTime wallClock,
        SsLocation location,
        double? captureWorldWidth,
        int frameIndex = 1,
        int frameCount = 1,
        SsExportFrame? frame = null)
    {
        // The run, output and frame fields are filled before the document check, so a capture
        // without a document still carries them.
        var facts = new SsTagFacts
        {
            WallClock = wallClock,
            FrameIndex = frameIndex,
            FrameCount = frameCount,
            OutputWidth = output?.Width ?? 0,
            OutputHeight = output?.Height ?? 0,
            LayerCount = stack?.Layers.Count ?? 0,
            // The sheet size and scale mode come from the export frame; a bare capture records neither.
            SheetWidthMm = frame?.SheetWidthMm ?? 0,
            ScaleIsExact = frame?.IsScaleMode ?? false,
        };
        // With no document, only the fields set above are returned; every document, sun, location
        // and view field keeps its default.
        if (doc == null) return facts;

        try
        {
            // The document name wins over the path; with neither, the name is "". The extension is
            // stripped either way.
            facts.DocumentName = string.IsNullOrEmpty(doc.Name)
                ? (string.IsNullOrEmpty(doc.Path) ? "" : Path.GetFileNameWithoutExtension(doc.Path))
                : Path.GetFileNameWithoutExtension(doc.Name);
            facts.UnitSystemName = doc.ModelUnitSystem.ToString();
            // Model-unit-to-metre factor, e.g. 0.001 for millimetres. It must be set before
            // ResolveMetresPerPixel below, which reads it from facts.
            facts.LinToM = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

            Sun sun = doc.Lights?.Sun;
            if (sun != null)
            {
                facts.SunAzimuthDeg = sun.Azimuth;
                facts.SunAltitudeDeg = sun.Altitude;
                // An altitude of exactly 0 counts as down, which drops shadow rows from the
                // legend.
                facts.SunIsDown = sun.Altitude <= 0;
            }

            if (location != null)
            {
                facts.LocationName = location.Name;
                facts.Latitude = location.Latitude;
                facts.Longitude = location.Longitude;
                facts.TimeZoneLabel = OffsetLabel(location, wallClock, out double hours);
                facts.UtcOffsetHours = hours;
            }

            RhinoViewport vp = doc.Views.ActiveView?.ActiveViewport;
            if (vp != null)
            {
                facts.ViewName = vp.Name ?? "";
                facts.IsParallel = vp.IsParallelProjection;
                // Needs IsParallel and LinToM already set on facts, so this must stay after both
                // assignments.
                facts.MetresPerPixel = ResolveMetresPerPixel(facts, output, captureWorldWidth);
                facts.NorthAngleRad = ResolveNorth(doc, vp, out string source);
                facts.NorthSource = source;
            }

            // LEGEND MODEL: the masses and the shadows they cast read in pairs — one pair per stack layer
            // that actually shows something on the print. With the sun below the horizon no shadow rows
            // are listed. Layer presence is read through the cached LayerPresence check.
            facts.LegendRows = BuildLegendRows(stack, facts.SunIsDown,
                l => LayerPresence(doc, l.Name));
        }
        catch (System.Exception ex)
        {
            // Whatever was assigned before the throw stays in the returned facts; the rest keeps
            // its defaults.
            DiagLog.Warn("[SS] tag facts partial: " + ex.Message);
        }
        return facts;
    }

    private static double? ResolveMetresPerPixel(SsTagFacts facts, OutputSettings output, double? captureWorldWidth)
    {
        // Perspective views have no single scale, so they get no metres-per-pixel.
        if (!facts.IsParallel) return null;
        if (captureWorldWidth is not double w || w <= 0) return null;
        int px = output?.Width ?? 0;
        if (px <= 0) return null;
        // E.g. 50000 mm wide at 2000 px: 50000 × 0.001 / 2000 = 0.025 m per pixel.
        return (w * facts.LinToM) / px;
    }

    private static double? ResolveNorth(RhinoDoc doc, RhinoViewport vp, out string source)
    {
        Vector3d model = SsModelNorth.Direction(doc, out source);
        Vector3d right = vp.CameraX;
        Vector3d up = vp.CameraY;
        // Projects model north onto the screen axes: sx onto camera right, sy onto camera up.
        double sx = model * right;
        double sy = model * up;
        // North runs along the view direction, so it has no on-screen heading. The source is then
        // reported as "none".
        if (System.Math.Abs(sx) < 1e-9 && System.Math.Abs(sy) < 1e-9)
        {
            source = "none";
            return null;
        }
        // Clockwise angle from screen up: north along camera right gives π/2, and north straight
        // down gives π.
        return System.Math.Atan2(sx, sy);
    }

    internal static string StudyTimeLabel(SsLocation location, System.DateTime wallClock)
    {
        var facts = new SsTagFacts { WallClock = wallClock };
        if (location != null)
            facts.TimeZoneLabel = OffsetLabel(location, wallClock, out _);
        return SsTagRenderer.FormatDate(new SsTagDateSpec { Preset = "long", ShowTimeZone = true }, facts);
    }

    /// <summary>Zone code when known, else signed UTC. The code names the job's zone at the instant; the
    /// signed offset is the fallback for a zone the abbreviation table could not name.</summary>
    private static string OffsetLabel(SsLocation location, System.DateTime wallClock, out double hours)
    {
        hours = 0;
        string zone = location.TimeZoneId;
        SsTimePolicy policy = location.TimePolicy;
        // If the offset cannot be resolved, the label is "" and hours stays 0.
        try { hours = SsSunClock.UtcOffsetHours(zone, wallClock, policy); }
        catch { return ""; }
        // A known zone code replaces the numeric form entirely.
        string code = SsTimeZoneAbbreviation.For(zone, wallClock, policy);
        if (!string.IsNullOrEmpty(code)) return code;
        string sign = hours < 0 ? "-" : "+";
        double a = System.Math.Abs(hours);
        int whole = (int)System.Math.Floor(a);
        // E.g. 5.75 h gives "UTC+5:45", -3.5 h gives "UTC-3:30", and 0 gives "UTC+0".
        int minutes = (int)System.Math.Round((a - whole) * 60);
        return minutes != 0
            ? "UTC" + sign + whole + ":" + minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
            : "UTC" + sign + whole.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The legend — mass, shadow, curve and edge swatches per stack layer that renders.
    /// A preview layer's mass swatch is its MassFill; an opaque mass adds its own edge row. Rows merge on
    /// their merge key: two layers whose swatches match read as one entry under both names, in stack order.
    /// </summary>
    internal static List<SsTagLegendRow> BuildLegendRows(
        SsMassStack stack, bool sunIsDown, System.Func<SsMassLayer, SsLayerPresence> presence = null)
    {
        var rows = new List<SsTagLegendRow>();

        void Add(string label, System.Drawing.Color color, string kind,
            System.Drawing.Color? outline = null)
        {
           // An outline only counts when it has some alpha. A transparent fill with such an
           // outline still yields a row, which is how ghost shadows survive.
           bool edged = outline.HasValue && outline.Value.A > 0;
            if (color.A == 0 && !edged) return;
            if (string.IsNullOrWhiteSpace(label)) return;
            rows.Add(new SsTagLegendRow { Label = label, Argb = color.ToArgb(),
                OutlineArgb = edged ? outline.Value.ToArgb() : 0, Kind = kind });
        }

          // A pencil line as a Line sample: its layer's authored dash. Its own verb in the geometry
          // language — carrying the dash as loose row fields let a swatch forget the pattern.
        void AddLine(string label, System.Drawing.Color color, string dash, double dashMm, double gapMm)
        {
            // Linework has no outline fallback, so a transparent stroke colour drops the row.
            if (color.A == 0 || string.IsNullOrWhiteSpace(label)) return;
            rows.Add(new SsTagLegendRow { Label = label, Argb = color.ToArgb(), Kind = "linework",
                Dash = SsCurveDash.Normalise(dash), DashMm = SsCurveDash.ClampMm(dashMm, 3),
                GapMm = SsCurveDash.ClampMm(gapMm, 2) });
        }
        if (stack != null)
        {
            for (int i = 0; i < stack.Layers.Count; i++)
            {
                SsMassLayer layer = stack.Layers[i];
                if (layer == null) continue;
                string name = LeafName(layer.Name);

                // With no presence callback, every layer counts as fully present.
                SsLayerPresence p = presence?.Invoke(layer) ?? SsLayerPresence.Everything;

                // A preview mass renders nothing — the frame color IS its ink, shadow or no shadow.
                if (p.VisibleBody && layer.PreviewObject && !layer.IsCutaway)
                    Add(name, ColorHelper.FromHex(layer.MassFill, System.Drawing.Color.White), "mass",
                        EdgeColor(layer));

                // A layer keeps a shadow row when its masses are present in the document — even where
                // they are hidden: the cast diagram does not depend on the masses' visibility.
                if (p.Body && layer.IsCaster
                    && !sunIsDown)
                    AddShadow(Add, name, layer);

                // A visible curve draws its own stroke: the layer's MassFill unless Curve carries an
                // override (SsMassLayer.CurveColor).
                if (p.VisibleCurve && !layer.IsCutaway)
                {
                    System.Drawing.Color? curveInk = CurveColor(layer);
                    if (curveInk is System.Drawing.Color ci)
                        AddLine(name, ci, layer.CurveDash, layer.CurveDashMm, layer.CurveGapMm);
                }

                // An opaque mass that DRAWS its outline earns an edge row of its own.
                if (p.VisibleBody && !layer.PreviewObject && !layer.IsCutaway
                    && EdgeColor(layer) is System.Drawing.Color edgeInk)
                    Add(name + " — edges", edgeInk, "linework");
            }
        }

        // Rows are merged after all layers are read, so the first layer with a given key fixes its
        // position.
        return Merge(rows);
    }

    /// <summary>
    /// A shadow row: fill OPACITY folds into the swatch, and the Shadow Stroke colour rides along as
    /// the row's outline.
    /// </summary>
    private static void AddShadow(
        System.Action<string, System.Drawing.Color, string, System.Drawing.Color?> add,
        string name, SsMassLayer layer)
    {
        // A ghost layer has no fill: its row survives only through its stroke outline; with neither,
        // the row is dropped.
        System.Drawing.Color? ink = ShadowStrokeColor(layer);
        // Ghost layers ignore ShadowFill and ShadowOpacity entirely.
        System.Drawing.Color fill = layer.Ghost ? System.Drawing.Color.Transparent
            : WithOpacity(ColorHelper.FromHex(layer.ShadowFill, System.Drawing.Color.Black), layer.ShadowOpacity);
        add(name, fill, "shadow", ink);
    }

    /// <summary>
    /// The Shadow Stroke outline swatch at its own opacity; none when the stroke has no weight or is
    /// fully transparent.
    /// </summary>
    private static System.Drawing.Color? ShadowStrokeColor(SsMassLayer layer)
    {
        if (layer.ShadowStrokeWeight <= 0) return null;
        System.Drawing.Color resolved = WithOpacity(
            ColorHelper.FromHex(layer.ShadowStroke, System.Drawing.Color.Black), layer.ShadowStrokeOpacity);
        // The opacity is folded in before this check, so 0% opacity also removes the outline.
        return resolved.A != 0 ? resolved : (System.Drawing.Color?)null;
    }

    /// <summary>The opaque-mass edge swatch; none when the edge has no weight or is fully transparent.</summary>
    private static System.Drawing.Color? EdgeColor(SsMassLayer layer)
    {
        if (layer.MassEdgeWeight <= 0) return null;
        System.Drawing.Color edge = ColorHelper.FromHex(layer.MassEdgeColor, System.Drawing.Color.Black);
        return edge.A != 0 ? edge : (System.Drawing.Color?)null;
    }

    /// <summary>The visible-outline swatch — own colour or MassFill.</summary>
    private static System.Drawing.Color? CurveColor(SsMassLayer layer)
    {
        if (layer.CurveWeight <= 0) return null;
        var fill = ColorHelper.FromHex(layer.MassFill, System.Drawing.Color.White);
        var curve = string.IsNullOrWhiteSpace(layer.CurveColor)
            ? fill
            : ColorHelper.FromHex(layer.CurveColor, fill);
        if (curve.A == 0) return null;
        // A preview mass draws nothing and owns its row — BUT only when Curve resolved to that same
        // ink. A Curve override on a preview layer keeps its own row: the override IS the instruction.
        if (layer.PreviewObject && SameInk(curve, fill)) return null;
        return curve;
    }

    private static bool SameInk(System.Drawing.Color a, System.Drawing.Color b)
        => a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>Color + 0–100% opacity → swatch.</summary>
    private static System.Drawing.Color WithOpacity(System.Drawing.Color color, int opacityPercent)
    {
        int o = System.Math.Clamp(opacityPercent, 0, 100);
        double a = o / 100.0;
        // Scales the colour's own alpha, e.g. alpha 255 at 40% gives 102. Opacity outside 0–100 is
        // clamped first.
        int alpha = System.Math.Clamp((int)System.Math.Round(color.A * a), 0, 255);
        return System.Drawing.Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    /// <summary>Leaf name under the parent-child convention ("shd::Building::Crown" reads "Crown").</summary>
    private static string LeafName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "";
        int idx = fullName.LastIndexOf("::", System.StringComparison.Ordinal);
        // A name without "::" is returned whole, and a trailing "::" yields "".
        return idx >= 0 ? fullName.Substring(idx + 2) : fullName;
    }

  
    /// <summary>
    /// What the document's own objects on one layer can print: Body (the layer holds mass geometry),
    /// VisibleBody / VisibleCurve (visible mass / curve geometry on a layer that is on, parents included).
    /// A missing document or blank name reads everything. Results are cached per document and
    /// document-change stamp.
    /// </summary>
     internal static SsLayerPresence LayerPresence(RhinoDoc doc, string layerName)
    {   
        if (doc == null || string.IsNullOrWhiteSpace(layerName)) return SsLayerPresence.Everything;

        // The per-(doc, layer) cache lives only until the next document change, and a discarded
        // document's entries die with it.
        long stamp = SsDocChangeStamp.Value;
        lock (_presenceLock)
        {
            // A new change stamp or a different document drops every cached layer before this
            // lookup.
            if (_presenceStamp != stamp || _presenceDoc != doc.RuntimeSerialNumber)
            {
                _presenceCache.Clear();
                _presenceStamp = stamp;
                _presenceDoc = doc.RuntimeSerialNumber;
            }
            else if (_presenceCache.TryGetValue(layerName, out SsLayerPresence hit))
                return hit;
        }

        // A name with no table entry counts as on.
        bool on = LayerIsOn(doc, layerName);

        // The scan runs outside the lock, so concurrent callers may compute the same layer; the
        // later write simply overwrites.
        bool body = false, visBody = false, visCurve = false;
        foreach (System.Guid id in SsCaptureEngine.GetLayerObjectIds(doc, layerName))
        {
            RhinoObject ro = doc.Objects.FindId(id);
            GeometryBase g = ro?.Geometry;
            if (g == null) continue;
            // Only these geometry types count as mass; curves feed VisibleCurve alone, and
            // anything else is ignored.
            bool isBody = g is Brep or Mesh or Extrusion or SubD or Surface;
            // Visibility needs both the layer chain on and the object's own Visible attribute.
            bool visible = on && ro.Attributes.Visible;
            if (isBody) { body = true; if (visible) visBody = true; }
            else if (visible && g is Curve) visCurve = true;
            // visBody implies body, so nothing more can change once both visible flags are set.
            if (visBody && visCurve) break;
        }

        var result = new SsLayerPresence(Body: body, VisibleBody: visBody, VisibleCurve: visCurve);
        lock (_presenceLock)
        {
            _presenceCache[layerName] = result;
        }
        return result;
    }

    private static bool LayerIsOn(RhinoDoc doc, string layerName)
    {
        int index = doc.Layers.FindByFullPath(layerName, -1);
        // A path not found in the layer table reads as on.
        if (index < 0) return true;
       
        // Walks up from the layer through its parents; any hidden ancestor makes the layer off.
        for (var layer = doc.Layers[index]; layer != null; layer = doc.Layers.FindId(layer.ParentLayerId))
        {
            if (!layer.IsVisible) return false;
            // Stops at a root layer without looking up the empty parent id.
            if (layer.ParentLayerId == System.Guid.Empty) break;

        }
        return true;
    }

    // Merge — rows with the same merge key read as one
     // entry under both names ("Site, Landscape"), not two identical rows.
    private static List<SsTagLegendRow> Merge(List<SsTagLegendRow> rows)
    {
        var order = new List<string>();
        var byKey = new Dictionary<string, SsTagLegendRow>(System.StringComparer.Ordinal);
        var labels = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);

        foreach (SsTagLegendRow row in rows)
        {
            string key = row.MergeKey;
            // The first row with a key keeps its colour, kind and dash. Later rows with the same
            // key contribute only their label.
            if (!byKey.TryGetValue(key, out SsTagLegendRow kept))
            {
                byKey[key] = row;
                labels[key] = new List<string> { row.Label };
                order.Add(key);
            }
            else if (!labels[key].Contains(row.Label, System.StringComparer.Ordinal))
            {
                labels[key].Add(row.Label);
            }
        }

        var merged = new List<SsTagLegendRow>(order.Count);
        foreach (string key in order)
        {
            SsTagLegendRow row = byKey[key];
            // Labels join in first-seen order, e.g. "Site, Landscape".
            row.Label = JoinNames(labels[key]);
            merged.Add(row);
        }
        return merged;
    }

    private static string JoinNames(List<string> labels) => string.Join(", ", labels);

    // ── Presence cache, stamped with SsDocChangeStamp ────────────────────────────
    private static readonly object _presenceLock = new();
    private static readonly System.Collections.Generic.Dictionary<string, SsLayerPresence> _presenceCache = new(System.StringComparer.Ordinal);
    private static long _presenceStamp = -1;
    
    /// <summary>
    /// Expands facts for every frame of a run: each copy carries its own wall clock, frame index and
    /// time zone label, and all share one legend.
    /// </summary>
    public static List<SsTagFacts> ForRun(
        RhinoDoc doc,
        SsMassStack stack,
        OutputSettings output,
        IReadOnlyList<System.DateTime> times,
        SsLocation location,
        double? captureWorldWidth,
        SsExportFrame? frame = null)
    {
        var run = new List<SsTagFacts>();
        // No times means no capture and an empty list.
        if (times == null || times.Count == 0) return run;

        // Sun, view, scale and document facts are captured once, at the first time, and copied to
        // every frame unchanged.
        SsTagFacts shared = Capture(doc, stack, output, times[0], location, captureWorldWidth,
            1, times.Count, frame);

        // A run may cross sundown, so the first frame's legend must not be stamped on every frame:
        // list the rows of both sun states, each row once by its key.
        var legend = new List<SsTagLegendRow>();
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        // The sun-up pass runs first, so its rows lead. Shadow rows appear even in a run that
        // never goes below the horizon.
        foreach (bool down in new[] { false, true })
        foreach (SsTagLegendRow row in BuildLegendRows(stack, down,
                     l => LayerPresence(doc, l.Name)))
            if (seen.Add(row.Key)) legend.Add(row);

        for (int i = 0; i < times.Count; i++)
        {
            SsTagFacts f = Copy(shared);
            f.WallClock = times[i];
            f.FrameIndex = i + 1;
            f.FrameCount = times.Count;
            // Every frame holds the same list instance, so changing one frame's legend changes
            // them all.
            f.LegendRows = legend;
            if (location != null)
            {
                // The zone label and offset are recomputed per frame, since a run can cross an
                // offset change.
                f.TimeZoneLabel = OffsetLabel(location, times[i], out double hours);
                f.UtcOffsetHours = hours;
            }
            run.Add(f);
        }
        return run;
    }

    /// <summary>
    /// A shallow copy: LegendRows is shared, not duplicated.
    /// </summary>
    private static SsTagFacts Copy(SsTagFacts f) => new()
    {
        WallClock = f.WallClock,
        TimeZoneLabel = f.TimeZoneLabel,
        UtcOffsetHours = f.UtcOffsetHours,
        SheetWidthMm = f.SheetWidthMm,
        ScaleIsExact = f.ScaleIsExact,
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
        LegendRows = f.LegendRows
    };
}

/// <summary>
/// Per-layer presence inside the document as it is right now, as read by
/// <see cref="SsTagFactsBuilder.LayerPresence"/>.
/// </summary>
/// <param name="Body">The layer holds mass geometry.</param>
/// <param name="VisibleBody">Some of that mass geometry is visible.</param>
/// <param name="VisibleCurve">A visible curve is on the layer.</param>
internal readonly record struct SsLayerPresence(bool Body, bool VisibleBody, bool VisibleCurve)
{
    /// <summary>Nothing speaks against the layer — the default (no document, no name).</summary>
    public static SsLayerPresence Everything { get; } = new(Body: true, VisibleBody: true, VisibleCurve: true);
}
