/*
 * Runs the shadow-study capture path on a small scene: a 10 by 10 by 30 m tower on a ground slab,
 * seen from straight above at a metre per pixel and baked through the stack and mesh-bake nodes.
 * Most shadow types are reached by name through Plugin.ShadowType and invoked through Call. The
 * capture helpers repeat what the nodes run after their licence checks: set the sun for the time
 * at a fixed location, then run the capture pipeline. Frames are read back pixel by pixel, and the
 * shadow area summed from PNG alpha is compared with the area the CSV reports. The last test shows
 * that the capture nodes refuse without a licence and write nothing.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Aperture.Tests;

public class CaptureTests
{
    // Toronto's solar noon on the June solstice: the sun 69.8° up, due south, so the 30 m tower's top throws its
    // shadow 11 m north of its footprint.
    private static readonly DateTime Noon = new(2024, 6, 21, 13, 19, 0);
    /// <summary>
    /// The ARGB value that the tower's solid shadow fill, with full opacity and no stroke, is
    /// expected to produce in a frame.
    /// </summary>
    private static readonly int Fill = Color.FromArgb(0xC0, 0x30, 0x20).ToArgb();

    /// <summary>
    /// Stack layers as JSON: the tower casts shadow, occludes and is analysed with a solid fill,
    /// and the ground only receives shadow.
    /// </summary>
    private const string Layers = """
        [{ "Name": "Tower", "IsCaster": true, "Occludes": true, "AnalyzeGeometric": true, "ShadowFill": "#C03020",
           "ShadowOpacity": 100, "ShadowStrokeWeight": 0 },
         { "Name": "Ground", "ReceivesShadow": true }]
        """;

    /// <summary>
    /// Invokes a static method, public or not, by name; if the name is wrong, GetMethod returns
    /// null and the Invoke throws NullReferenceException.
    /// </summary>
    private static object? Call(Type type, string method, params object?[] args) =>
        type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// Toronto's coordinates and time zone, with local times read under daylight saving.
    /// </summary>
    private static object Toronto() => Activator.CreateInstance(Plugin.ShadowType("SsLocation"),
        "Toronto", 43.6534, -79.3841, "America/Toronto", Enum.Parse(Plugin.ShadowType("SsTimePolicy"), "LocalWithDst"))!;

    /// <summary>
    /// Output settings writing to dir at 160 by 120 pixels; the other constructor arguments stay
    /// the same in every test.
    /// </summary>
    private static object Settings(string dir) => Activator.CreateInstance(Plugin.ShadowType("OutputSettings"), dir, 160, 120, true, "#000000", 55)!;

    /// <summary>
    /// A fresh active document (metres): a 10×10×30 m tower on layer "Tower" standing on a ground slab on "Ground",
    /// seen from straight above at a metre a pixel (x -80..80, y -60..60 in a 160×120 view); the stack baked from
    /// it solved with whatever <paramref name="more"/> adds.
    /// </summary>
    private static GraphRuntime Scene(Action<GraphDefinition>? more = null)
    {
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        doc.Objects.AddMesh(Plugin.Box(0, 0, 0, 10, 10, 30), new ObjectAttributes { LayerIndex = doc.Layers.Add(new Layer { Name = "Tower" }) });
        doc.Objects.AddMesh(Plugin.Box(-70, -50, -1, 70, 50, 0), new ObjectAttributes { LayerIndex = doc.Layers.Add(new Layer { Name = "Ground" }) });
        // The viewport is set in one tuple assignment (size, parallel projection, camera above the
        // origin, lens) and then zoomed around the origin.
        var vp = doc.Views.ActiveView.ActiveViewport;
        (vp.Size, vp.IsParallelProjection, vp.CameraLocation, vp.Camera35mmLensLength) = (new Size(160, 120), true, new Point3d(0, 0, 100), 22.5);
        vp.ZoomBoundingBox(new BoundingBox(new Point3d(-1, -1, 0), new Point3d(1, 1, 0)));
        var g = new GraphDefinition("study");
        // The stack node's Stack output feeds the bake node; more can add nodes and edges before
        // the solve.
        g.AddNode("shadow.model.stack", "Stack", 0, 0, new() { ["LayersJson"] = Layers }, "stack");
        g.AddNode("shadow.model.mesh-bake", "Bake", 0, 0, nodeId: "bake");
        g.AddEdge("stack", "Stack", "bake", "Stack");
        more?.Invoke(g);
        return Plugin.Solve(g);
    }

    private static object Baked() => Scene().GetOutput("bake", "BakedStack")!;

    /// <summary>What a capture node runs after its checks: the sun set for the time, then the capture.</summary>
    private static string Capture(object baked, object settings, DateTime dt, object? tags = null, bool areas = false)
    {
        var toronto = Toronto();
        // The sun comes first, as in the node, then the pipeline with the asked tags and areas
        // flag; the call returns the saved PNG path.
        Call(Plugin.ShadowType("SsSunControl"), "ApplySunForLocation", toronto, dt);
        return (string)Call(Plugin.ShadowType("SsCaptureEngine"), "RunCapturePipeline", baked, settings, dt, false, areas, tags, toronto, null)!;
    }

    /// <summary>What the batch capture node runs after its licence check, with no output folder set (the model saved
    /// in <paramref name="dir"/>): each time (skipped with <paramref name="resume"/> when its PNG is on disk) captured,
    /// then one areas table for them all.</summary>
    private static List<string> Batch(object baked, string dir, DateTime[] times, bool resume)
    {
        var node = Plugin.Node("shadow.capture.batch").GetType();
        // With no output folder in the settings, frames go into a shadowstudy folder beside the
        // document's path, so giving the document a path inside dir keeps output there.
        RhinoDoc.ActiveDoc!.Path = Path.Combine(dir, "model.3dm");
        var settings = Settings("");
        // With resume on, a non-null FindExistingOutput path makes the ?? skip the capture for
        // that time; null means capture it.
        var paths = times.Select(dt => (resume ? (string?)Call(node, "FindExistingOutput", settings, dt) : null)
            ?? Capture(baked, settings, dt)).ToList();
        // One areas table is written for all the times after the frames.
        Call(node, "WriteAreasCsv", baked, Toronto(), times.ToList(), settings);
        return paths;
    }

    /// <summary>The colour of the ground at (x, y) in a frame.</summary>
    private static int At(Bitmap frame, double x, double y) => frame.GetPixel((int)(x + 80), (int)(60 - y)).ToArgb();

    /// <summary>A frame of the asked size, the tower's noon shadow filled, the base (blank) on its sunny sides.</summary>
    private static void AssertNoonFrame(string png)
    {
        using var frame = new Bitmap(png);
        Assert.Equal(new Size(160, 120), frame.Size);
        // (5, 16) is inside the shadow north of the footprint, while (5, −6) to the south and
        // (−15, 16) to the west are sunlit and blank, ARGB 0.
        Assert.Equal(Fill, At(frame, 5, 16));
        Assert.Equal(0, At(frame, 5, -6));
        Assert.Equal(0, At(frame, -15, 16));
    }

    /// <summary>The ground a frame's shadow covers, in m² (a pixel is a square metre): its pixels' coverage.</summary>
    private static double Shaded(string png)
    {
        using var frame = new Bitmap(png);
        double sum = 0;
        // Alpha is summed over every pixel, so partly covered edge pixels count fractionally and
        // blank ones count nothing.
        for (int y = 0; y < frame.Height; y++)
            for (int x = 0; x < frame.Width; x++)
                sum += frame.GetPixel(x, y).A / 255.0;
        return sum;
    }

    /// <summary>The shadow area an areas table gives for each time (its rows summed).</summary>
    private static Dictionary<string, double> Areas(string csv) => File.ReadLines(csv).Skip(1).Select(r => r.Split(','))
        .GroupBy(r => r[0]).ToDictionary(g => g.Key, g => g.Sum(r => double.Parse(r[6], System.Globalization.CultureInfo.InvariantCulture)));

    [Fact]
    public void SingleCaptureWritesTheShadowedFrameAndItsAreasTable()
    {
        var dir = TestEnv.NewDir();
        var png = Capture(Baked(), Settings(dir), Noon, areas: true);

        // The file name is the time in yyyy-MM-dd_HHmm form after a shadow_ prefix, and the areas
        // CSV takes the same stem with _areas.
        Assert.Equal(Path.Combine(dir, "shadow_2024-06-21_1319.png"), png);
        AssertNoonFrame(png);
        var area = Assert.Single(Areas(Path.Combine(dir, "shadow_2024-06-21_1319_areas.csv")), a => a.Key == "2024-06-21 13:19").Value;
        Assert.InRange(area, 108, 116);  // 10 m wide × 11 m long, the sun within a degree or two of due south
        // The table's area and the frame's summed coverage must agree within 3 percent.
        Assert.Equal(area, Shaded(png), area * 0.03);
    }

    [Fact]
    public void BatchCapturesEachTimeAndOneAreasTableForThemAll()
    {
        var dir = TestEnv.NewDir();
        DateTime[] times = [Noon.AddHours(-3), Noon, Noon.AddHours(3)];
        var pngs = Batch(Baked(), dir, times, resume: false);

        var frames = Path.Combine(dir, "shadowstudy");
        // Frames are named by time in the shadowstudy folder and returned in input order.
        Assert.Equal(times.Select(t => Path.Combine(frames, $"shadow_{t:yyyy-MM-dd_HHmm}.png")), pngs);
        AssertNoonFrame(pngs[1]);
        var areas = Areas(Path.Combine(frames, "shadow-areas.csv"));
        // The table has one key per time, in capture order, which lets the zip below pair each
        // frame with its own area.
        Assert.Equal(times.Select(t => t.ToString("yyyy-MM-dd HH:mm")), areas.Keys);
        foreach (var (png, area) in pngs.Zip(areas.Values))
            Assert.Equal(area, Shaded(png), area * 0.03);
    }

    [Fact]
    public void BatchWithResumeSkipsATimeWhosePngExists()
    {
        var dir = TestEnv.NewDir();
        // Pre-creates the frame for three hours after noon, holding text rather than an image.
        var earlier = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "shadowstudy")).FullName, "shadow_2024-06-21_1619.png");
        File.WriteAllText(earlier, "an earlier run's frame");

        var pngs = Batch(Baked(), dir, [Noon, Noon.AddHours(3)], resume: true);

        // Resume returns the existing path and leaves the file untouched; the legacy batch node's
        // FindExistingOutput finds the same file, and noon is still captured normally.
        Assert.Equal(earlier, pngs[1]);
        Assert.Equal(earlier, Call(Plugin.Node("shadow.capture.legacy.batch").GetType(), "FindExistingOutput", Settings(""), Noon.AddHours(3)));
        Assert.Equal("an earlier run's frame", File.ReadAllText(earlier));
        AssertNoonFrame(pngs[0]);
    }

    [Fact]
    public void LegacySingleAndBatchCapturesWriteTheirShadowedFrames()
    {
        var baked = Baked();
        // The legacy engine takes the bake's Source, read through dynamic, and the baked stack as
        // well.
        object source = ((dynamic)baked).Source;
        var engine = Plugin.ShadowType("SsLegacyCaptureEngine");
        var opts = Activator.CreateInstance(Plugin.ShadowType("SsLegacyCaptureOptions"))!;
        string Frame(object settings, DateTime dt, object? queue)
        {
            Call(Plugin.ShadowType("SsSunControl"), "ApplySunForLocation", Toronto(), dt);
            return (string)Call(engine, "RunCapturePipeline", source, settings, opts, dt, null, queue, baked)!;
        }

        AssertNoonFrame(Frame(Settings(TestEnv.NewDir()), Noon, null));

        // The batch: one capture scope around the frames, each composited and saved through the shared queue.
        var dir = TestEnv.NewDir();
        var queue = Activator.CreateInstance(Plugin.ShadowType("SsCompositeQueue"))!;
        List<string> pngs;
        // The queue is waited on inside the batch scope, so every queued composite finishes before
        // the scope is disposed.
        using ((IDisposable)Call(engine, "BeginBatchCaptureScope", opts)!)
        {
            pngs = [Frame(Settings(dir), Noon, queue), Frame(Settings(dir), Noon.AddHours(3), queue)];
            ((dynamic)queue).WaitAll();
        }
        // No queued job failed.
        Assert.Null(((dynamic)queue).FirstError);
        Assert.Equal([Path.Combine(dir, "shadow_2024-06-21_1319.png"), Path.Combine(dir, "shadow_2024-06-21_1619.png")], pngs);
        AssertNoonFrame(pngs[0]);
        using (var late = new Bitmap(pngs[1])) Assert.Equal(new Size(160, 120), late.Size);
        Assert.True(Shaded(pngs[1]) > Shaded(pngs[0]) * 2, "the afternoon's lower sun throws a longer shadow");
    }

    /// <summary>
    /// A white mat with a date element in the top-start slot, above the frame, and a legend in the
    /// bottom-start slot, below it.
    /// </summary>
    private const string DateAndLegend = """
        { "mat": { "background": "#FFFFFF" }, "elements": [
          { "id": "date", "kind": "datetime", "slot": "mat-top-start" },
          { "id": "legend", "kind": "legend", "slot": "mat-bottom-start" } ] }
        """;

    /// <summary>The pixels of rows <paramref name="y0"/> up to <paramref name="y1"/>.</summary>
    private static List<int> Band(Bitmap b, int y0, int y1) =>
        [.. from y in Enumerable.Range(y0, y1 - y0) from x in Enumerable.Range(0, b.Width) select b.GetPixel(x, y).ToArgb()];

    [Fact]
    public void CaptureStampsItsDateAboveTheFrameAndTheLegendBelowIt()
    {
        var baked = Baked();
        var settings = Settings(TestEnv.NewDir());
        var tags = Call(Plugin.ShadowType("SsTagLayout"), "Parse", DateAndLegend);
        using var noon = new Bitmap(Capture(baked, settings, Noon, tags));
        using var later = new Bitmap(Capture(baked, settings, Noon.AddHours(3), tags));

        // The frame's rows show its blank base at the left edge; the mat around it is white.
        var rows = Enumerable.Range(0, noon.Height).Where(y => noon.GetPixel(0, y).A == 0).ToList();
        // The blank rows must form one run of exactly the frame's 120 rows, which places the frame
        // between the top and bottom mat bands.
        Assert.Equal(Enumerable.Range(rows[0], 120), rows);
        int top = rows[0], bottom = rows[0] + 120;
        // (85, top + 44) is the shadow point (5, 16) from At, shifted down by the top mat.
        Assert.Equal(Fill, noon.GetPixel(85, top + 44).ToArgb());
        // The top band holds dark text pixels (red below 100) and differs between the two times,
        // so the date is stamped for each time; the bottom band holds the shadow fill from the
        // legend.
        Assert.Contains(Band(noon, 0, top), c => Color.FromArgb(c).R < 100);
        Assert.NotEqual(Band(noon, 0, top), Band(later, 0, top));
        Assert.Contains(Fill, Band(noon, bottom, noon.Height));
    }

    [Fact]
    public void TagsSectionPreviewsTheComposedTagsAsAPngDataUri()
    {
        var rt = Scene(g =>
        {
            g.AddNode("shadow.form.capture-tags-section", "Tags", 0, 0, new()
            {
                ["Settings"] = Settings(TestEnv.NewDir()), ["Location"] = Toronto(), ["DateTime"] = "2024-06-21T13:19:00",
                ["Jurisdiction"] = "", ["InUse"] = false, ["Visible"] = true, ["Enabled"] = true,
            }, "tags");
            g.AddEdge("bake", "BakedStack", "tags", "Stack");
            Call(Plugin.ShadowType("SsSunControl"), "ApplySunForLocation", Toronto(), Noon);  // the sun up: the legend shows the shadow
        });

        // The tags node handles a preview form action; the layout goes with sequence number 7,
        // which comes back at the front of the feedback.
        var preview = Assert.IsAssignableFrom<IFormActionHandler>(rt.TryGetNode("tags"))
            .ExecuteAction("preview", JsonSerializer.SerializeToElement(new { layout = DateAndLegend, seq = 7 }), RhinoDoc.ActiveDoc);

        Assert.True(preview.Success, preview.Error);
        Assert.StartsWith("7|", preview.Feedback);
        // The feedback is the sequence number, a bar, then JSON, so [2..] drops the leading "7|".
        var payload = JsonDocument.Parse(preview.Feedback![2..]).RootElement;
        var uri = payload.GetProperty("uri").GetString()!;
        Assert.StartsWith("data:image/png;base64,", uri);
        // [22..] drops the 22-character data:image/png;base64, prefix before decoding.
        using var png = new Bitmap(new MemoryStream(Convert.FromBase64String(uri[22..])));
        // Each placement becomes a rounded rectangle keyed by element id, in the order given, and
        // the date and legend are then checked inside their own rectangles.
        var placed = payload.GetProperty("placements").EnumerateArray().ToDictionary(p => p.GetProperty("id").GetString()!,
            p => Rectangle.Round(new RectangleF(p.GetProperty("x").GetSingle(), p.GetProperty("y").GetSingle(), p.GetProperty("w").GetSingle(), p.GetProperty("h").GetSingle())));
        Assert.Equal(["date", "legend"], placed.Keys);
        List<int> In(Rectangle r) => [.. from y in Enumerable.Range(r.Top, r.Height) from x in Enumerable.Range(r.Left, r.Width) select png.GetPixel(x, y).ToArgb()];
        Assert.Contains(In(placed["date"]), c => Color.FromArgb(c).R < 100);
        Assert.Contains(Fill, In(placed["legend"]));
    }

    /// <summary>A 32-bit image of <paramref name="w"/>×<paramref name="h"/> in <paramref name="fill"/>, with
    /// <paramref name="paint"/> drawn on it.</summary>
    private static Bitmap Image(int w, int h, Color fill, Action<Graphics>? paint = null)
    {
        // A 32-bit ARGB image, so a transparent fill keeps alpha 0 for the overlay inputs.
        var b = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.Clear(fill);
        paint?.Invoke(g);
        return b;
    }

    [Fact]
    public void BitmapNodesTurnTheirInputImagesIntoTheExpectedPixels()
    {
        var g = new GraphDefinition("bitmaps");
        // Prefixes the bitmap type and uses the id both as label and as node id.
        void Add(string type, string id, Dictionary<string, object?> inputs) => g.AddNode("shadow.bitmap." + type, id, 0, 0, inputs!, id);
        Add("composite", "composite", new() { ["Base"] = Image(4, 4, Color.White), ["Overlay"] = Image(4, 4, Color.Transparent,
            p => p.FillRectangle(new SolidBrush(Color.FromArgb(128, 0, 0, 255)), 0, 0, 1, 1)) });
        Add("extract-shadow", "extract", new() { ["PrevCapture"] = Image(4, 4, Color.White), ["NewCapture"] = Image(4, 4, Color.White,
            p => p.FillRectangle(Brushes.Black, 0, 0, 1, 1)) });
        Add("overlay-mask", "overlay", new() { ["Base"] = Image(4, 4, Color.White), ["Mask"] = Image(4, 4, Color.White,
            p => p.FillRectangle(Brushes.Black, 0, 0, 1, 1)), ["Color"] = "#0000FF", ["Opacity"] = 255, ["Softness"] = 0 });
        Add("resize", "resize", new() { ["Bitmap"] = Image(2, 2, Color.Teal), ["Width"] = 8, ["Height"] = 6 });
        Add("stroke-mask", "stroke", new() { ["Mask"] = Image(12, 12, Color.Black, p => p.FillRectangle(Brushes.White, 3, 3, 6, 6)),
            ["Radius"] = 1, ["AAPasses"] = 0 });
        Add("watermark", "watermark", new() { ["Bitmap"] = Image(200, 100, Color.Black) });
        var rt = Plugin.Solve(g);
        Bitmap Out(string id, string port = "Result") => Assert.IsType<Bitmap>(rt.GetOutput(id, port));

        // Composite: blue at alpha 128 over white gives (255, 127, 127, 255) at the painted pixel,
        // since 255 × (1 − 128/255) is 127; elsewhere the white base shows, ARGB −1.
        Assert.Equal((Color.FromArgb(255, 127, 127, 255).ToArgb(), -1), (Out("composite").GetPixel(0, 0).ToArgb(), Out("composite").GetPixel(1, 1).ToArgb()));
        // Extract: the pixel that turned black between the two captures is white in the mask, and
        // unchanged pixels are black.
        Assert.Equal((Color.White.ToArgb(), Color.Black.ToArgb()), (Out("extract", "ShadowMask").GetPixel(0, 0).ToArgb(), Out("extract", "ShadowMask").GetPixel(1, 1).ToArgb()));
        // Overlay: the mask's black pixel is painted blue at full opacity, and the rest stays
        // white.
        Assert.Equal((Color.Blue.ToArgb(), -1), (Out("overlay").GetPixel(0, 0).ToArgb(), Out("overlay").GetPixel(1, 1).ToArgb()));
        // Resize: the teal 2 by 2 image becomes 8 by 6 and stays teal.
        Assert.Equal((new Size(8, 6), Color.Teal.ToArgb()), (Out("resize").Size, Out("resize").GetPixel(4, 3).ToArgb()));
        var ring = Out("stroke", "StrokeMask");
        // Stroke with radius 1 around the white square covering 3..8: edge pixels (3, 3) and (8,
        // 5) are opaque, while the interior (5, 5) and the outside (1, 1) are transparent.
        Assert.Equal((255, 255, 0, 0), (ring.GetPixel(3, 3).A, ring.GetPixel(8, 5).A, ring.GetPixel(5, 5).A, ring.GetPixel(1, 1).A));
        var marked = Out("watermark");
        // Watermark: the corner stays black, but white pixels appear somewhere in the image.
        Assert.Equal(Color.Black.ToArgb(), marked.GetPixel(0, 0).ToArgb());
        Assert.Contains(Band(marked, 0, 100), c => c == -1);
    }

    [Fact]
    public void SavePngWritesTheImageToTheFileBuildPathNames()
    {
        var dir = TestEnv.NewDir();
        var g = new GraphDefinition("save");
        g.AddNode("shadow.io.build-path", "Path", 0, 0, new() { ["Folder"] = dir, ["Stem"] = "plan", ["DateTime"] = "2024-06-21T13:19:00" }, "path");
        g.AddNode("shadow.io.save-png", "Save", 0, 0, new() { ["Bitmap"] = Image(3, 2, Color.Teal) }, "save");
        g.AddEdge("path", "Path", "save", "Path");
        // The second build-path has no folder and an unparsable time.
        g.AddNode("shadow.io.build-path", "Undated", 0, 0, new() { ["Stem"] = "plan", ["DateTime"] = "not a date" }, "undated");
        var rt = Plugin.Solve(g);

        var file = Path.Combine(dir, "plan_2024-06-21_1319.png");
        // Save returns the path that build-path composed from folder, stem and time.
        Assert.Equal(file, rt.GetOutput("save", "SavedPath"));
        Assert.StartsWith($"plan_{DateTime.Now:yyyy-MM-dd}_", (string)rt.GetOutput("undated", "Path")!);  // an unreadable date: now
        using var saved = new Bitmap(file);
        // The file is a real PNG with the input's size and colour.
        Assert.Equal((System.Drawing.Imaging.ImageFormat.Png, new Size(3, 2), Color.Teal.ToArgb()), (saved.RawFormat, saved.Size, saved.GetPixel(2, 1).ToArgb()));
    }

    [Fact]
    public void CaptureNodesRefuseWithoutALicence()
    {
        var dir = TestEnv.NewDir();
        // One set of inputs covers the ports of all four capture node types.
        var inputs = new Dictionary<string, object?>
            { ["Stack"] = Baked(), ["Settings"] = Settings(dir), ["DateTime"] = "2024-06-21T13:19:00", ["Times"] = new List<DateTime> { Noon } };
        foreach (var type in new[] { "shadow.capture.single", "shadow.capture.batch", "shadow.capture.legacy.single", "shadow.capture.legacy.batch" })
        {
            var g = new GraphDefinition("capture");
            g.AddNode(type, "Capture", 0, 0, inputs!, "capture");
            var rt = Plugin.Solve(g);
            // Triggered through the runtime, the node produces no result.
            rt.TriggerNode("capture");
            Assert.Null(rt.GetResult("capture"));

            // Calling Execute directly is refused too, with the sign-in error.
            var refused = Plugin.Node(type).Execute(new NodeExecutionContext(inputs, new Dictionary<string, object?>()) { NodeId = "capture" });
            Assert.Equal((false, "Sign in to Aperture to run a capture."), (refused.Success, refused.Error));
        }
        // No refused run wrote anything to the output folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }
}
