namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;

/// <summary>
/// Shadow-area measurements as CSV: header
/// "Time,Caster,Receiver,Object,Orientation,Region,Area (m²)", one row per region per time (the model values
/// are in model units²; the export converts them through the area-to-m² factor). Each row states its caster,
/// receiver, object label, orientation class and per-relationship region ordinal.
/// </summary>
internal static class SsAreasCsvWriter
{
    /// <summary>
    /// The column order must match the order AppendRows writes each row in.
    /// </summary>
    public const string Header = "Time,Caster,Receiver,Object,Orientation,Region,Area (m²)";

    /// <summary>One look's areas as a CSV file.</summary>
    public static string WriteTable(SsShadowAreas areas, DateTime? time,
        double areaToM, string folder, string fileName, bool overwrite)
    {
        var sb = new StringBuilder();
        // Lines end in '\n' on every platform.
        sb.Append(Header).Append('\n');
        AppendRows(sb, time, SsAreasTableRows.Flatten(areas), areaToM);
        return WriteFile(folder, fileName, overwrite, sb);
    }

    /// <summary>
    /// One solve over the baked stack per chosen time, all rows in one CSV file.
    /// </summary>
    public static string WriteForTimes(SsBakedStack baked, SsLocation location,
        IReadOnlyList<DateTime> times, string folder, string fileName, bool overwrite,
        double minRingAreaM2 = 0,
        bool includeHorizontal = true, bool includeVertical = true, bool includeAngled = true,
        Action<int, int>? progress = null,
        DateTime? restoreTime = null,
        INodeProfileReporter? profile = null)
    {
        // Throws when there is no active document, because the unit scale comes from it.
        double unitScale = RhinoMath.UnitScale(
            (RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document.")).ModelUnitSystem, UnitSystem.Meters);
        // This is the area factor, the square of the length factor. Example: millimetres give 1e-6
        // m² per mm².
        double areaToM = unitScale * unitScale;
        // The m² threshold is converted into model units². Example: 0.5 m² in a millimetre model
        // is 500000 mm². A negative input is treated as 0.
        double minRingArea = areaToM > 0 ? System.Math.Max(0, minRingAreaM2) / areaToM : 0;
        // The stack the baked output was produced from.
        var order = baked.Source.Layers;
        var sb = new StringBuilder();
        sb.Append(Header).Append('\n');
        int done = 0;
        SsShadowV2PerTime? restore = null;
        // Hold the solver lock state for the whole batch and mark the live Areas board pending.
        // Restored in the finally.
        SsSolverLockState.TransientHold = true;
        // TransientHold is set just before this, and the finally clears it on every exit,
        // including a cancel or a throw.
        SsAreasLiveForm.MarkPending();
        try
        {
            foreach (var t in times)
            {
                // A user cancel stands the batch down between times: the partial CSV is returned as
                // written — no throw.
                if (Aperture.NodeGraph.Core.Progress.CancelSignal.Requested) break;
                profile?.Counter("batch.times-solved", 1);
                SsShadowV2PerTime pt;
                using (var t1 = ProfileTimer.Start(profile, "batch.per-time-ms")) { pt = SsShadowV2.RunPerTime(baked, location, t, order, includeHorizontal, includeVertical, includeAngled, minRingArea, profile); }
                // Checked again after the solve so that a result interrupted by a cancel is
                // neither written, published nor kept for restore.
                if (Aperture.NodeGraph.Core.Progress.CancelSignal.Requested) break;   // don't publish/restore a torn solve
                // Observe-only; the batch's own rows are untouched.
                SsComplianceObserver.Observe(t, pt.HasShadows ? pt.Areas : null);
                if (pt.HasShadows) AppendRows(sb, t, SsAreasTableRows.Flatten(pt.Areas), areaToM);
                // Matches only a time exactly equal to restoreTime, down to the tick.
                if (restoreTime.HasValue && restoreTime.Value == t) restore = pt;
                // Without a restore time the batch never touches the viewport or the live board.
                if (restoreTime.HasValue)
                {
                    using var preview = ProfileTimer.Start(profile, "batch.push-preview-ms");
                    PushPreview(pt, areaToM);
                    SsAreasLiveForm.Push(pt.HasShadows ? pt.Areas : null);   // last time wins
                }
                progress?.Invoke(++done, times.Count);
            }
            // Put the live display back on the restore time: reuse its result when it was computed in the
            // loop (only the sun is re-applied), else solve it once more. A cancel skips the restore.
            if (restoreTime.HasValue && !Aperture.NodeGraph.Core.Progress.CancelSignal.Requested)
            {
                DateTime r = restoreTime.Value;
                SsShadowV2PerTime restored;
                // The reused result already holds this time's areas, so only the sun is re-applied
                // and no second solve runs.
                if (restore != null) { SsShadowV2.ApplySunForTime(location, r); restored = restore; }
                else restored = SsShadowV2.RunPerTime(baked, location, r, order, includeHorizontal, includeVertical, includeAngled, minRingArea, profile);
                PushPreview(restored, areaToM);
                SsAreasLiveForm.Push(restored.HasShadows ? restored.Areas : null);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel that surfaces as a throw rather than the between-time break above lands here: the
            // partial CSV is still returned as written, exactly like the break path.
        }
        finally
        {
            SsSolverLockState.TransientHold = false;
        }
        // Runs on every path that does not throw, so a cancelled batch still writes the rows
        // gathered so far.
        return WriteFile(folder, fileName, overwrite, sb);
    }

    /// <summary>The time's result as the viewport preview, and on the shadow-areas conduit when it is on.</summary>
    private static void PushPreview(SsShadowV2PerTime pt, double areaToM)
    {
        // Nothing is pushed for a time without shadows, so the viewport keeps showing the previous
        // time.
        if (!pt.HasShadows || pt.FullGeometry is null || pt.FullLayers is null) return;
        SsLivePreviewConduits.Update(pt.FullGeometry, pt.FullLayers, pt.SunDir, null, pt.HiddenPlaneMask);
        if (SsShadowAreasConduit.Instance.Enabled)
            SsShadowAreasConduit.Instance.Set(pt.Areas, "m²", areaToM, pt.Areas?.OccluderMesh,
                SsShadowAreasConduit.Instance.LabelSize);
    }

    /// <summary>
    /// One row per region, tagged with its time (empty cell for undated looks). Region →
    /// (Caster, Receiver, Object, Orientation) comes from <see cref="SsAreasTableRows"/>.
    /// </summary>
    private static void AppendRows(StringBuilder sb, DateTime? time, List<SsAreasTableRows.Row> rows, double areaToM)
    {
        // Invariant culture with minute precision, so the timestamp never contains a comma. An
        // undated look gets an empty cell.
        string stamp = time is DateTime t
            ? t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "";
        // The area uses "G" with invariant culture, so its decimal separator is always '.' and the
        // field never needs quoting.
        foreach (var r in rows)
            sb.Append(stamp).Append(',')
              .Append(CsvField(r.Caster)).Append(',')
              .Append(CsvField(r.Receiver)).Append(',').Append(CsvField(r.ObjectLabel)).Append(',')
              .Append(r.Orientation).Append(',').Append(r.RegionIndex).Append(',')
              .Append((r.AreaSceneUnits * areaToM).ToString("G", CultureInfo.InvariantCulture)).Append('\n');
    }

    private static string WriteFile(string folder, string fileName, bool overwrite, StringBuilder sb)
    {
        Directory.CreateDirectory(folder);
        // A blank name falls back to shadow-areas.csv. Any name not ending in .csv gets the
        // extension appended.
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "shadow-areas.csv";
        if (!fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) fileName += ".csv";
        string path = Path.Combine(folder, fileName);
        // When overwriting is off and the name exists, the first free name from <name>_2 to
        // <name>_9999 is used.
        if (!overwrite && File.Exists(path))
        {
            string b = Path.GetFileNameWithoutExtension(fileName);
            for (int n = 2; n < 10000; n++)
            {
                path = Path.Combine(folder, $"{b}_{n}.csv");
                if (!File.Exists(path)) break;
            }
        }
        // BOM so Excel reads the m² glyph as UTF-8.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        // A UTF-8 byte order mark is written at the start of the file.
        return path;
    }

    private static string CsvField(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Fields containing a comma, quote, CR or LF are quoted, and inner quotes are doubled. A
        // null field becomes an empty cell.
        if (s!.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}

/// <summary>
/// The latest published shadow areas, for the export to pick up; null until something publishes.
/// </summary>
internal static class SsAreasExportHub
{
    /// <summary>
    /// Holds whatever was published last, null included, with no copy taken.
    /// </summary>
    public static SsShadowAreas? Latest { get; private set; }

    public static void Publish(SsShadowAreas? areas) => Latest = areas;
}
