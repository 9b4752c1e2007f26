using System.Diagnostics;
using System.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Runner for the raytrace spike so it can be driven by hand without building a node.
/// It bakes the named layers from the active document, traces them from the active
/// viewport and writes the masks plus a summary as files.
/// </summary>
public static class SsTraceProbe
{
    /// <summary>
    /// Bakes the named layers and traces them.
    /// </summary>
    /// <param name="casterLayers">Layers whose masks to produce, in ordinal order.</param>
    /// <param name="contextLayers">Receiver/occluder-only layers, omitted from the
    /// caster ordinal so <c>caster_ordinal == mask index</c>.</param>
    /// <param name="width">Trace width in pixels; 0 = viewport width.</param>
    /// <param name="height">Trace height in pixels; 0 = derived from viewport aspect.</param>
    /// <param name="attachedShadows">Passed to the tracer as <c>AttachedShadows</c>.</param>
    /// <param name="frustumScale">Frustum size about the aim point; 1 = unchanged.
    /// Values of 0 or less are ignored.</param>
    /// <param name="grazingCos">Grazing-rule threshold for the baseline shadow; 0 = off.</param>
    /// <returns>Absolute folder the PNGs and <c>trace-summary.txt</c> were written to.</returns>
    public static string RunFromLayers(
        IEnumerable<string> casterLayers,
        IEnumerable<string>? contextLayers = null,
        string? folder = null,
        int width = 0,
        int height = 0,
        bool attachedShadows = true,
        double frustumScale = 1.0,
        double grazingCos = 0.0)
    {
        var doc = RhinoDoc.ActiveDoc
                  ?? throw new InvalidOperationException("No active Rhino document.");

        // A zero vector means no usable sun direction, so nothing below could be traced.
        var sun = Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.SsSunControl.GetSunDirection(doc);
        if (sun.IsZero)
            throw new InvalidOperationException(
                "Sun is at or below the horizon — no shadows to trace.");

        // Blank names are dropped before ordinals exist, so index i here stays mask i.
        var casters = casterLayers.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (casters.Count == 0)
            throw new ArgumentException("At least one caster layer name is required.", nameof(casterLayers));
        var context = (contextLayers ?? Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

        // Caster layers come first, then the context layers.
        var mass = new SsMassStack(casters.Select(n => BuildLayer(n, isCaster: true))
                                          .Concat(context.Select(n => BuildLayer(n, isCaster: false)))
                                          .ToList(), null);

        var sw = Stopwatch.StartNew();
        var baked = SsCaptureEngine.BakeMeshes(mass, doc);
        sw.Stop();
        double bakeMs = sw.Elapsed.TotalMilliseconds;

        // Recompute ordinals from the bake output so a future change to the bake's
        // ordering rule cannot silently desynchronize the trace masks.
        var ordinal = 0;
        // ToList evaluates the Select once, in bake order; each caster mesh takes the next ordinal
        // and everything else gets -1.
        var parts = baked.CasterMeshes
            .Select(cm => (Mesh: cm.Mesh, Ordinal: cm.Layer.IsCaster ? ordinal++ : -1))
            .ToList();

        var sw2 = Stopwatch.StartNew();
        var scene = SsTraceSceneBuilder.Build(parts, baked.GroundZ);
        sw2.Stop();
        double sceneMs = sw2.Elapsed.TotalMilliseconds;

        var sw3 = Stopwatch.StartNew();
        var bvh = SsTraceBvh.Build(scene);
        sw3.Stop();
        double bvhMs = sw3.Elapsed.TotalMilliseconds;

        var viewport = doc.Views.ActiveView?.ActiveViewport
                       ?? throw new InvalidOperationException("No active viewport.");

        // A non-positive width falls back to the viewport width.
        if (width <= 0) width = viewport.Size.Width;
        if (height <= 0)
            height = Math.Max(1, (int)Math.Round(width * (double)viewport.Size.Height / Math.Max(1, viewport.Size.Width)));

        var camera = SsTraceCameraRhino.FromViewport(viewport, width, height);
        // Non-positive scales are ignored, and scales within 1e-12 of 1 skip the zoom entirely.
        if ((frustumScale > 0) && (Math.Abs(frustumScale - 1.0) > 1e-12))
            camera = camera.Zoomed(frustumScale);

        // casters.Count fixes how many caster masks the result holds, and mask i pairs with
        // casters[i] below.
        var result = SsShadowTracer.Trace(bvh, camera, sun, casters.Count,
            new SsShadowTraceOptions { AttachedShadows = attachedShadows, GrazingCosThreshold = grazingCos });

        folder ??= DefaultFolder(doc);
        Directory.CreateDirectory(folder);

        // The index prefix keeps file names distinct even when two layer names sanitize to the
        // same text.
        for (int i = 0; i < casters.Count; i++)
            SsTraceMaskPng.SaveMask(result.CasterMasks[i], width, height,
                Path.Combine(folder, $"trace-mask-{i}-{Sanitize(casters[i])}.png"));
        SsTraceMaskPng.SaveMask(result.BaselineShadowMask, width, height,
            Path.Combine(folder, "trace-baseline-shadow.png"));
        SsTraceMaskPng.SavePreview(result, Path.Combine(folder, "trace-preview.png"));

        File.WriteAllText(Path.Combine(folder, "trace-summary.txt"),
            Summary(casters, scene, bvh, result, sun.ToString(), attachedShadows, bakeMs, sceneMs, bvhMs));

        return folder;
    }

    private static string Summary(
        List<string> casters, SsTraceScene scene, SsTraceBvh bvh,
        SsShadowTraceResult result, string sun, bool attachedShadows,
        double bakeMs, double sceneMs, double bvhMs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("raytrace-shadow-mask Phase 1 spike");
        sb.AppendLine($"size            : {result.Width}x{result.Height}");
        sb.AppendLine($"sun (to ground) : {sun}");
        sb.AppendLine($"attached shadows: {attachedShadows}");
        sb.AppendLine($"triangles       : {scene.TriangleCount:N0}");
        sb.AppendLine($"bvh nodes       : {bvh.NodeCount:N0}");
        sb.AppendLine($"bake ms         : {bakeMs:F0}");
        sb.AppendLine($"scene-build ms  : {sceneMs:F0}");
        sb.AppendLine($"bvh-build ms    : {bvhMs:F0}");
        sb.AppendLine($"trace ms        : {result.TraceMs:F0}");
        sb.AppendLine($"primary hits    : {result.PrimaryHits:N0}");
        sb.AppendLine($"shadow rays     : {result.ShadowRays:N0}");
        for (int i = 0; i < casters.Count; i++)
        {
            long px = result.CasterMasks[i].Count(v => v > 0);
            sb.AppendLine($"mask {i} ({casters[i]}): {px:N0} px");
        }
        return sb.ToString();
    }

    private static string DefaultFolder(RhinoDoc doc)
    {
        // Beside the document when it has been saved, otherwise under My Documents.
        string root = !string.IsNullOrEmpty(doc.Path)
            ? Path.Combine(Path.GetDirectoryName(doc.Path)!, "shadowstudy")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "shadowstudy");
        // Timestamped to the second: two runs in the same second share a folder and overwrite each
        // other's files.
        return Path.Combine(root, "trace-spike", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
    }

    private static string Sanitize(string name)
    {
        // Characters invalid in file names become '_', and spaces do too. Example: "Tower A/1"
        // becomes "Tower_A_1".
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Replace(' ', '_');
    }

    /// <summary>
    /// Mass layer stand-in built with the full explicit argument list.
    /// </summary>
    private static SsMassLayer BuildLayer(string name, bool isCaster)
        => new(
            name,
            "#000000",
            80,
            "#000000",
            1,
            "#FFFFFF",
            "#00000000",
            1,
            true,
            100,
            "",
            false,
            isCaster,
            false,
            false,
            false,
            "#000000",
            0,
            true,
            true,
            0,
            "",
            "",
            3.0,
            2.0,
            "");
}
