using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>The capture the single and batch capture nodes run for one study time.</summary>
public static partial class SsCaptureEngine
{
    /// <summary>
    /// Captures the active view at <paramref name="dt"/>, the sun already set for it, through the raster pipeline on
    /// the baked stack: the shaded base, the casters' traced shadows filled and stroked, the tags, saved as
    /// <c>shadow_yyyy-MM-dd_HHmm.png</c>. <paramref name="saveJpg"/> writes a JPEG copy beside it;
    /// <paramref name="includeAreas"/> with a location writes this time's shadow areas beside it as CSV.
    /// Returns the PNG's path.
    /// </summary>
    public static string RunCapturePipeline(SsBakedStack stack, OutputSettings settings, DateTime dt, bool saveJpg,
        bool includeAreas, SsTagLayout? tags, SsLocation? location, SsExportFrame? frame)
    {
        var opts = new SsLegacyCaptureOptions().WithTags(tags!, location!).WithFrame(frame!);
        var path = SsLegacyCaptureEngine.RunCapturePipeline(stack.Source, settings, opts, dt, baked: stack);
        if (saveJpg)
            using (var image = new System.Drawing.Bitmap(path))
                SsBitmapEngine.SaveBitmap(image, Path.ChangeExtension(path, ".jpg"));
        if (includeAreas && location is not null)
            SsAreasCsvWriter.WriteForTimes(stack, location, [dt], Path.GetDirectoryName(path)!,
                Path.GetFileNameWithoutExtension(path) + "_areas.csv", settings.Overwrite);
        return path;
    }
}
