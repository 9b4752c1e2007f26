/*
 * Checks the shadow-study nodes against hand-worked geometry: a 10×10×30 tower and a receiver
 * plate go into a fresh active Rhino document, a stack node describes the layers from JSON, and a
 * mesh-bake node turns the document into a BakedStack. The per-layer shadow solve then produces
 * the shadow mesh and an Areas result that the areas form section, the CSV writer and the
 * compliance notice consume. Internal types are reached through Plugin.ShadowType with reflection
 * or dynamic, and gated nodes are mostly run by calling their Execute directly. Preview nodes hand
 * content to display conduits that outlive a node run, so draw calls are read after a redraw, and
 * the tests that run such nodes end with PreviewOff in a finally block.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Aperture.Tests;

public class ShadowSolveTests
{
    // A 10×10×30 box, the sun 45° up: the top's shadow lands 30 off the footprint, and the footprint swept along the
    // sun is 10√2 wide across it; the ground shadow is that sweep less the footprint under the box.
    private static readonly double HandArea = 30 * 10 * Math.Sqrt(2);

    /// <summary>
    /// A flat quad at z = 0 whose corners run counter-clockwise seen from above (for x0 &lt; x1 and
    /// y0 &lt; y1), so its face normal points up.
    /// </summary>
    internal static Mesh Plate(double x0, double y0, double x1, double y1)
    {
        var m = new Mesh();
        m.Vertices.Add(x0, y0, 0); m.Vertices.Add(x1, y0, 0); m.Vertices.Add(x1, y1, 0); m.Vertices.Add(x0, y1, 0);
        m.Faces.AddFace(0, 1, 2, 3);
        return m;
    }

    /// <summary>A fresh active document (metres) with the tower on layer "Tower" and <paramref name="receiver"/> on its own layer.</summary>
    internal static RhinoDoc Scene(string receiver, Mesh plate)
    {
        // Layers go into a new document in this order, tower first and receiver second; the
        // compliance test relies on that order to find the park by layer index.
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        doc.Objects.AddMesh(Plugin.Box(0, 0, 0, 10, 10, 30), new ObjectAttributes { LayerIndex = doc.Layers.Add(new Layer { Name = "Tower" }) });
        doc.Objects.AddMesh(plate, new ObjectAttributes { LayerIndex = doc.Layers.Add(new Layer { Name = receiver }) });
        return doc;
    }

    /// <summary>
    /// The 200×200 ground is centred under the tower and reaches far enough to catch the whole
    /// shadow, which stays within about 31 of the origin.
    /// </summary>
    private static RhinoDoc TowerOnGround() => Scene("Ground", Plate(-100, -100, 100, 100));

    /// <summary>The stack: the tower, analysed, and the receiver layer.</summary>
    private static string Layers(string receiver = "Ground", string category = "") => $$"""
        [{ "Name": "Tower", "Category": "proposal_subject_site", "IsCaster": true, "AnalyzeGeometric": true, "Occludes": true,
           "ShadowFill": "#203040", "ShadowOpacity": 60, "ShadowStroke": "#102030", "ShadowStrokeWeight": 2,
           "ShadowStrokeOpacity": 100, "MassEdgeColor": "#000000", "MassEdgeWeight": 1 },
         { "Name": "{{receiver}}", "Category": "{{category}}", "ReceivesShadow": true, "Occludes": true }]
        """;

    /// <summary>The way sunlight travels with the sun at this altitude and azimuth (degrees, clockwise from north).</summary>
    private static Vector3d Sun(double altitude, double azimuth)
    {
        // Converts both angles to radians.
        double a = altitude * Math.PI / 180, z = azimuth * Math.PI / 180;
        // Points away from the sun and down: with north as +Y and east as +X the sun lies along
        // (sin z, cos z) horizontally, so light travels the opposite way. Sun(45, 135) gives about
        // (-0.5, 0.5, -0.707), a south-east sun casting shadows toward the north-west.
        return new Vector3d(-Math.Sin(z) * Math.Cos(a), -Math.Cos(z) * Math.Cos(a), -Math.Sin(a));
    }


    /// <summary>
    /// Builds an SsLocation by reflection from a name, latitude, longitude, time-zone id and the
    /// SsTimePolicy value parsed from its name.
    /// </summary>
    private static object Toronto() => Activator.CreateInstance(Plugin.ShadowType("SsLocation"),
        "Toronto", 43.6534, -79.3841, "America/Toronto", Enum.Parse(Plugin.ShadowType("SsTimePolicy"), "LocalWithDst"))!;

    /// <summary>What a gated node's guarded code does once the licence check has passed: the node's own Execute.</summary>
    private static NodeResult Execute(string typeId, Dictionary<string, object?> inputs) =>
        Plugin.Node(typeId).Execute(new NodeExecutionContext(inputs, new Dictionary<string, object?>()) { NodeId = "n" });

    /// <summary>The stack of <paramref name="layersJson"/>, baked from the active document, and what <paramref name="more"/> adds.</summary>
    private static GraphRuntime Bake(string layersJson, Action<GraphDefinition>? more = null)
    {
        var g = new GraphDefinition("study");
        // The stack node takes the layers JSON as a parameter; its Stack output feeds the bake
        // node, which reads the active document.
        g.AddNode("shadow.model.stack", "Stack", 0, 0, new() { ["LayersJson"] = layersJson }, "stack");
        g.AddNode("shadow.model.mesh-bake", "Bake", 0, 0, nodeId: "bake");
        g.AddEdge("stack", "Stack", "bake", "Stack");
        // Extra nodes are added before the solve, so they run in the same runtime as the bake.
        more?.Invoke(g);
        return Plugin.Solve(g);
    }

    /// <summary>
    /// Runs the per-layer shadow node directly on a baked stack and a light direction; its outputs
    /// include Areas and ShadowMesh, and running it enabled also puts the shadow on its conduit, as
    /// the preview test's redraw shows.
    /// </summary>
    private static NodeResult Solve(object? baked, Vector3d sun) =>
        Execute("shadow.v2.shadow-mesh-per-layer", new() { ["BakedStack"] = baked, ["SunDir"] = sun, ["Enabled"] = true });

    /// <summary>Turns the live preview off as its nodes do when disabled: no conduit content or shaded-mode claim outlives a test.</summary>
    internal static void PreviewOff()
    {
        // The master runs enabled first, then each node that feeds a conduit runs with Enabled
        // false.
        Execute("shadow.preview.master", new() { ["Enabled"] = true });
        Execute("shadow.v2.shadow-mesh-per-layer", new() { ["Enabled"] = false });
        Execute("shadow.capture.stroke-preview", new() { ["Enabled"] = false });
        Execute("shadow.preview.live-raster", new() { ["Enabled"] = false });
    }

    /// <summary>The draw calls of one redraw of the active view.</summary>
    private static IReadOnlyList<DrawCall> Drawn(RhinoDoc doc)
    {
        // Redrawing before reading makes the calls reflect the conduits' current state.
        doc.Views.Redraw();
        return doc.Views.ActiveView.DisplayPipeline.Calls;
    }

    private static double Area(IEnumerable<Point3d> ring)
    {
        var p = ring.ToList();
        // Shoelace formula on X and Y only: each point is paired with the next, the last wrapping
        // to the first, and the absolute value makes winding irrelevant. A closed ring, whose last
        // point repeats its first, adds a zero term. The unit square (0,0), (1,0), (1,1), (0,1)
        // sums 0 + 1 + 1 + 0 = 2, area 1. An empty ring throws at p[0].
        return Math.Abs(p.Zip(p.Skip(1).Append(p[0])).Sum(e => e.First.X * e.Second.Y - e.Second.X * e.First.Y)) / 2;
    }

    [Fact]
    public void SolveCastsTheHandComputedShadowAndTheAreasSectionReportsItPerCasterAndReceiverInSquareMetres()
    {
        var doc = TowerOnGround();
        try
        {
            // Light from a sun 45° up in the south-east, the case HandArea is worked for.
            var areas = Solve(Bake(Layers()).GetOutput("bake", "BakedStack"), Sun(45, 135)).Outputs["Areas"];
            var g = new GraphDefinition("areas");
            // The Areas result goes in as a node parameter, not through an edge.
            g.AddNode("shadow.form.shadow-areas-section", "Areas", 0, 0, new() { ["Areas"] = areas }, "areas");
            var rt = Plugin.Solve(g);
            // The section's fragment carries its form as a JSON string; Form parses the current
            // output on each call, so it reflects a later resolve.
            JsonElement Form() => JsonDocument.Parse((string)Assert.IsType<FormFragment>(rt.GetOutput("areas", "fragment")).Value!).RootElement;

            // The tree groups by caster, then receiver group, then region; this scene gives one of
            // each, a horizontal region on the ground.
            var caster = Assert.Single(Form().GetProperty("tree").GetProperty("casters").EnumerateArray());
            Assert.Equal("Tower", caster.GetProperty("name").GetString());
            var receiver = Assert.Single(caster.GetProperty("receivers").EnumerateArray());
            Assert.Equal("Ground", receiver.GetProperty("groupName").GetString());
            // Within 0.2% of the hand figure, about 424.3 m².
            Assert.Equal(HandArea, receiver.GetProperty("totalArea").GetDouble(), HandArea * 0.002);
            Assert.Equal("horizontal", Assert.Single(receiver.GetProperty("regions").EnumerateArray()).GetProperty("orientation").GetString());
            Assert.Equal(("m²", 1.0), (Form().GetProperty("unit").GetString(), Form().GetProperty("factor").GetDouble()));

            // Model units other than metres: the tree is in model units², with the factor that makes them m².
            doc.ModelUnitSystem = UnitSystem.Millimeters;
            // RequestResolve reruns the section after the unit change; a square millimetre is
            // (1/1000)² m², so the factor becomes 1e-6.
            rt.RequestResolve("areas");
            Assert.Equal(1e-6, Form().GetProperty("factor").GetDouble(), 1e-12);
        }
        finally { PreviewOff(); }
    }

    [Fact]
    public void SolveCastsTheOutlineOfAnOpenCanopyTheSunLights()
    {
        // A 10×10 canopy 10 up, one face turned to the sun and no underside: its ground shadow is its own outline, 100 m².
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var canopy = new Mesh();
        canopy.Vertices.Add(0, 0, 10); canopy.Vertices.Add(10, 0, 10); canopy.Vertices.Add(10, 10, 10); canopy.Vertices.Add(0, 10, 10);
        canopy.Faces.AddFace(0, 1, 2, 3);
        doc.Objects.AddMesh(canopy, new ObjectAttributes { LayerIndex = doc.Layers.Add(new Layer { Name = "Tower" }) });
        doc.Objects.AddMesh(Plate(-100, -100, 100, 100), new ObjectAttributes { LayerIndex = doc.Layers.Add(new Layer { Name = "Ground" }) });
        try
        {
            // The Areas result is read through dynamic; ByCasterLayer[0] is the canopy's layer,
            // and its total must be within 0.2 m² of 100.
            dynamic areas = Solve(Bake(Layers()).GetOutput("bake", "BakedStack"), Sun(45, 135)).Outputs["Areas"]!;
            Assert.Equal(100, (double)areas.ByCasterLayer[0].TotalArea, 0.2);
        }
        finally { PreviewOff(); }
    }

    [Fact]
    public void SunVisibleRegionOfAFlatReceiverIsCarvedUnderASlopeAboveIt()
    {
        // A flat 20×20 plate whose frame sits away from the world origin, and a 45° slope rising from below it to
        // 5.3 over the strip |x| < 4/√2: the plate's sun-visible part is the plate less that strip.
        var planeType = Plugin.ShadowType("SsReceiverPlaneV2");
        // A closed ring in the plane's own u, v coordinates, its first point repeated last.
        Polyline Square(double u0, double v0, double u1, double v1) =>
            new([new(u0, v0, 0), new(u1, v0, 0), new(u1, v1, 0), new(u0, v1, 0), new(u0, v0, 0)]);
        // Builds a receiver plane over face list {0} with the ring as its 2D region; the world box
        // comes from mapping each ring point through the frame's origin and axes.
        object Receiver(Plane frame, Polyline ring)
        {
            dynamic p = Activator.CreateInstance(planeType, frame, new List<int> { 0 })!;
            var world = new BoundingBox(ring.Select(q => frame.Origin + frame.XAxis * q.X + frame.YAxis * q.Y));
            return p.WithRegion(new List<Polyline> { ring }, new BoundingBox(ring), world);
        }
        var planes = Array.CreateInstance(planeType, 2);
        // The plate: frame origin (50,0,0) with u from -60 to -40 puts it at world x -10..10, y
        // -10..10, z 0, area 400.
        planes.SetValue(Receiver(new Plane(new Point3d(50, 0, 0), Vector3d.XAxis, Vector3d.YAxis), Square(-60, -10, -40, 10)), 0);
        // The slope's u axis runs along (1,0,1), unitized by Plane; u from -4 to 4 spans world x
        // ±4/√2 ≈ ±2.83 and z from about -0.33 to 5.33.
        planes.SetValue(Receiver(new Plane(new Point3d(0, 0, 2.5), new Vector3d(1, 0, 1), Vector3d.YAxis), Square(-4, -20, 4, 20)), 1);

        var carve = Plugin.ShadowType("SsShadowV2").GetMethod("ComputeSunVisibleRegions")!;
        // ComputeSunVisibleRegions is static and is called with the planes, a light direction, an
        // empty bounding box and two nulls.
        var output = (System.Collections.IList)carve.Invoke(null, [planes, new Vector3d(0, 0, -1), BoundingBox.Empty, null, null])!;

        // Element 0 is the plate; its sun-visible region comes back as rings in its own frame.
        var visible = (IReadOnlyList<Polyline>)((dynamic)output[0]!).Region2DSunVisible;
        Assert.NotNull(visible);
        // Straight-down light removes the strip under the slope, 20 long by 8/√2 ≈ 5.66 wide,
        // about 113.1, leaving about 286.9.
        Assert.Equal(400 - 20 * 8 / Math.Sqrt(2), visible.Sum(r => Area(r)), 0.1);

        // A sun 45° off the vertical, along the slope's rise, casts the strip along its rays: twice as wide.
        output = (System.Collections.IList)carve.Invoke(null, [planes, new Vector3d(1, 0, -1), BoundingBox.Empty, null, null])!;
        visible = (IReadOnlyList<Polyline>)((dynamic)output[0]!).Region2DSunVisible;
        // Along (1,0,-1) a slope point at x = t, z = 2.5 + t lands at x + z = 2.5 + 2t, so the
        // strip spans 16/√2 ≈ 11.31; 400 less 226.3 leaves about 173.7.
        Assert.Equal(400 - 20 * 16 / Math.Sqrt(2), visible.Sum(r => Area(r)), 0.2);
    }

    [Fact]
    public void ReceiverPlanesKeepAFlatPlateWhoseFaceNormalsLeanBothWaysAsOnePlane()
    {
        var m = new Mesh();
        // Two triangles cover a 10×10 square, both wound counter-clockwise from above; raising one
        // corner by 1e-6 and lowering the opposite one as much tilts their normals slightly in
        // opposite directions.
        m.Vertices.Add(0, 0, 0); m.Vertices.Add(10, 0, 1e-6); m.Vertices.Add(0, 10, 0); m.Vertices.Add(10, 10, -1e-6);
        m.Faces.AddFace(0, 1, 2); m.Faces.AddFace(2, 1, 3);
        // Cluster is invoked statically on the mesh with the two values shown; the slight lean
        // must not split the plate into two planes.
        var planes = (System.Collections.IList)Plugin.ShadowType("SsReceiverPlanesV2").GetMethod("Cluster")!.Invoke(null, [m, 1e-5, 0.1])!;
        Assert.Single(planes.Cast<object>());
    }

    [Fact]
    public void MeshBakeBakesEachStackLayerAndRebakesOnlyAChangedOne()
    {
        var doc = TowerOnGround();
        var rt = Bake(Layers());
        dynamic first = rt.GetOutput("bake", "BakedStack")!;
        // Seven faces: six from the tower and one from the ground plate; CasterMeshes holds one
        // mesh per stack layer, the tower's first.
        Assert.Equal(7, rt.GetOutput("bake", "FaceCount"));
        Assert.Equal((6, 1), (((Mesh)first.CasterMeshes[0].Item2).Faces.Count, ((Mesh)first.CasterMeshes[1].Item2).Faces.Count));
        // Re-running with the document unchanged returns the very same BakedStack instance.
        rt.Execute();
        Assert.Same(first, rt.GetOutput("bake", "BakedStack"));

        // A second plate on the Ground layer changes only that layer.
        doc.Objects.AddMesh(Plate(100, 100, 120, 120), new ObjectAttributes { LayerIndex = doc.Layers.FindByFullPath("Ground", -1) });
        rt.Execute();
        dynamic second = rt.GetOutput("bake", "BakedStack")!;
        Assert.Equal(8, rt.GetOutput("bake", "FaceCount"));
        // The tower's mesh is reused as the same object, while the ground's is rebaked with both
        // plates, raising FaceCount to 8.
        Assert.Same(first.CasterMeshes[0].Item2, second.CasterMeshes[0].Item2);
        Assert.Equal(2, ((Mesh)second.CasterMeshes[1].Item2).Faces.Count);
    }

    [Fact]
    public void AreasCsvWritesTheTableForOneTimeAndForSeveral()
    {
        TowerOnGround();
        try
        {
            var baked = Bake(Layers()).GetOutput("bake", "BakedStack")!;
            var areas = Solve(baked, Sun(45, 135)).Outputs["Areas"];
            var writer = Plugin.ShadowType("SsAreasCsvWriter");
            var dir = TestEnv.NewDir();
            const string header = "Time,Caster,Receiver,Object,Orientation,Region,Area (m²)";

            // WriteTable writes one file for the given areas and time into dir under the base name
            // "areas" and returns its path.
            var one = File.ReadAllLines((string)writer.GetMethod("WriteTable")!.Invoke(null, [areas, new DateTime(2024, 6, 21, 12, 0, 0), 1.0, dir, "areas", true])!);
            Assert.Equal(header, one[0]);
            var row = Assert.Single(one.Skip(1)).Split(',');
            // The first six columns: the time to the minute, caster layer, receiver layer,
            // "object", orientation and region number; the area follows, parsed here with the
            // invariant culture.
            Assert.Equal(["2024-06-21 12:00", "Tower", "Ground", "object", "horizontal", "1"], row[..6]);
            Assert.Equal(HandArea, double.Parse(row[6], System.Globalization.CultureInfo.InvariantCulture), HandArea * 0.002);

            // One solve per time, in one file beside the first; a time after sunset casts nothing and writes no row.
            List<DateTime> times = [new(2024, 6, 21, 9, 18, 0), new(2024, 6, 21, 23, 0, 0), new(2024, 6, 21, 15, 18, 0)];
            var path = (string)writer.GetMethod("WriteForTimes")!.Invoke(null, [baked, Toronto(), times, dir, "areas", false, 0.0, true, true, true, null, null, null])!;
            // The batch file comes back as areas_2.csv in the same directory, not under the bare
            // base name.
            Assert.Equal(Path.Combine(dir, "areas_2.csv"), path);
            var rows = File.ReadAllLines(path);
            Assert.Equal(header, rows[0]);
            // Only the two daytime rows appear, in the order given; the late-evening time wrote
            // none.
            Assert.Equal(["2024-06-21 09:18", "2024-06-21 15:18"], rows.Skip(1).Select(r => r.Split(',')[0]));
            // Splitting once at the first comma leaves each row's text after the time, which
            // starts with the caster and receiver.
            Assert.All(rows.Skip(1), r => Assert.StartsWith("Tower,Ground,", r.Split(',', 2)[1]));
        }
        finally { PreviewOff(); }
    }

    /// <summary>
    /// The shipped Toronto preset with a park-shadow study and a park sun-hours criterion added (it states neither), beside
    /// it in the plug-in folder and listed in its index as "toronto-parks".
    /// </summary>
    internal static string ParkPreset()
    {
        // Presets live under presets/jurisdictions in the plug-in folder; the index sits one level
        // up.
        var presets = Path.Combine(Plugin.Dir, "presets", "jurisdictions");
        var indexPath = Path.Combine(presets, "..", "index.json");
        var index = JsonNode.Parse(File.ReadAllText(indexPath))!;
        var rows = index["jurisdictions"]!.AsArray();
        // The index row is added only when missing, as a clone of the "toronto" row with the new
        // id, so repeated calls keep one entry; the preset file itself is rewritten on every call.
        if (!rows.Any(r => (string?)r!["id"] == "toronto-parks"))
        {
            var row = rows.Single(r => (string?)r!["id"] == "toronto")!.DeepClone();
            row["id"] = "toronto-parks";
            rows.Add(row);
            File.WriteAllText(indexPath, index.ToJsonString());
        }
        var preset = JsonNode.Parse(File.ReadAllText(Path.Combine(presets, "toronto.json")))!;
        preset["id"] = "toronto-parks";
        // The added study is conditional on net-new shadow on the park receptor.
        preset["studies"]!.AsArray().Add(JsonNode.Parse("""
            { "id": "park-shadow", "label": "Park shadow study", "required": "conditional",
              "condition": { "type": "net_new_shadow_on", "receptors": ["park"], "machine_checkable": true } }
            """));
        // The criteria list is replaced with a single rule: at least 8 cumulative sun hours on the
        // park.
        preset["criteria"] = JsonNode.Parse("""
            [{ "id": "park-sun", "type": "min_cumulative_sun_hours", "receptor": "park", "value": 8, "unit": "hours", "machine_checkable": true }]
            """);
        File.WriteAllText(Path.Combine(presets, "toronto-parks.json"), preset.ToJsonString());
        return "toronto-parks";
    }

    [Fact]
    public void ComplianceNoticeChecksTheTriggerAndMeasuresSunHoursAgainstThePresetCriteria()
    {
        // The same layers JSON, deserialized into a List<SsMassLayer> built by reflection, feeds
        // the notice's Layers input; the receiver's category "park" matches the preset's receptor.
        var layers = JsonSerializer.Deserialize(Layers("Park", "park"), typeof(List<>).MakeGenericType(Plugin.ShadowType("SsMassLayer")));
        // A park just north of the tower: in its shadow around noon.
        var doc = Scene("Park", Plate(-5, 12, 15, 32));
        // The notice node joins the bake's runtime with its inputs set as parameters and the baked
        // stack wired in.
        var rt = Bake(Layers("Park", "park"), g =>
        {
            g.AddNode("shadow.form.compliance-notice", "Notice", 0, 0, new()
            {
                ["Jurisdiction"] = ParkPreset(), ["InUse"] = true, ["ContradictsRegime"] = false, ["Areas"] = null,
                ["Location"] = Toronto(), ["Dates"] = "2024-03-21", ["ActiveTime"] = "", ["Layers"] = layers,
                ["LayerRecords"] = "", ["Visible"] = true, ["Style"] = null,
            }, "notice");
            g.AddEdge("bake", "BakedStack", "notice", "BakedStack");
        });
        // The notice implements IFormActionHandler, so its actions run directly against the
        // document.
        var notice = Assert.IsAssignableFrom<IFormActionHandler>(rt.TryGetNode("notice"));
        try
        {
            // The check reports how many times it tested and that the park-shadow study applies.
            Assert.Matches(@"^Checked \d+ times\. 'park-shadow' applies\.$", notice.ExecuteAction("compliance-check", null, doc).Feedback);
            var sun = notice.ExecuteAction("compliance-sun-hours", null, doc);
            Assert.True(sun.Success, sun.Error);
            // The sun-hours action samples the park at 400 points over 57 times and reports the
            // share meeting the 8-hour rule; the park is partly shaded, so the share is neither
            // 100% nor unanswerable.
            Assert.Matches(@"^Measured 1 rule over 57 times at 400 points\.  park: min cumulative sun hours ≥ 8 hours — \d+(\.\d)?% of the sampled area meets it", sun.Feedback);
            Assert.DoesNotContain("100%", sun.Feedback);
            Assert.DoesNotContain("unanswerable", sun.Feedback);
            // Resolving after the actions makes Required true and puts the measured result into
            // Message.
            rt.RequestResolve("notice");
            Assert.Equal(true, rt.GetOutput("notice", "Required"));
            Assert.Contains("% of the sampled area meets it", (string)rt.GetOutput("notice", "Message")!);

            // The park moved south, out of every shadow of the study's times: the check passes.
            var park = doc.Objects.Single(o => o.Attributes.LayerIndex == 1);
            // The park found by layer index 1, the second layer Scene added, is replaced by a
            // plate at y -60..-40, south of the tower.
            doc.Objects.Delete(park.Id, true);
            doc.Objects.AddMesh(Plate(-10, -60, 20, -40), new ObjectAttributes { LayerIndex = 1 });
            // Execute rebakes the changed document before the check runs again.
            rt.Execute();
            // No study is triggered now, and Required turns false after a resolve.
            Assert.Equal("Checked 30 times across 1 study. None is triggered.", notice.ExecuteAction("compliance-check", null, doc).Feedback);
            rt.RequestResolve("notice");
            Assert.Equal(false, rt.GetOutput("notice", "Required"));
        }
        finally { PreviewOff(); }
    }

    [Fact]
    public void LivePreviewHandsShadowMeshesStrokesAndRasterToTheirConduitsAndTheMasterTurnsThemOff()
    {
        var doc = TowerOnGround();
        // The three draw methods that carry preview content: shadow fill, shadow outline and mass
        // edges.
        string[] preview = ["DrawMeshShaded", "DrawPolyline", "DrawLines"];
        try
        {
            var rt = Bake(Layers());
            // Solving enabled puts the shadow mesh on its conduit; the redraw below draws it.
            var shadow = (Mesh)Solve(rt.GetOutput("bake", "BakedStack"), Sun(45, 135)).Outputs["ShadowMesh"]!;
            var calls = Drawn(doc);
            var fill = Assert.Single(calls, c => c.Method == "DrawMeshShaded");
            var (mesh, material) = ((Mesh)fill.Args[0]!, (DisplayMaterial)fill.Args[1]!);
            // The drawn mesh matches the ShadowMesh output by bounding box.
            Assert.Equal((shadow.GetBoundingBox(true).Min, shadow.GetBoundingBox(true).Max), (mesh.GetBoundingBox(true).Min, mesh.GetBoundingBox(true).Max));
            // The fill uses the layer's ShadowFill as emission, and opacity 60 becomes
            // transparency 1 − 0.60 = 0.4.
            Assert.Equal((ColorTranslator.FromHtml("#203040").ToArgb(), 0.4), (material.Emission.ToArgb(), Math.Round(material.Transparency, 9)));
            var outline = Assert.Single(calls, c => c.Method == "DrawPolyline");
            Assert.Equal((ColorTranslator.FromHtml("#102030").ToArgb(), 2), (((Color)outline.Args[1]!).ToArgb(), (int)outline.Args[2]!));
            // The outline is drawn in ShadowStroke at weight 2 and encloses the hand-computed
            // shadow area.
            Assert.Equal(HandArea, Area((IEnumerable<Point3d>)outline.Args[0]!), HandArea * 0.002);

            // The stroke preview reads the stack directly, with bias off.
            Assert.True(Execute("shadow.capture.stroke-preview",
                new() { ["Stack"] = rt.GetOutput("stack", "Stack"), ["Enabled"] = true, ["BiasMode"] = "Off", ["BiasFraction"] = -1.0 }).Success);
            var edges = Assert.Single(Drawn(doc), c => c.Method == "DrawLines");
            Assert.Equal((Color.Black.ToArgb(), 1), (((Color)edges.Args[1]!).ToArgb(), (int)edges.Args[2]!));
            var tower = Plugin.Box(0, 0, 0, 10, 10, 30).GetBoundingBox(true);
            // Black lines of weight 1 come from MassEdgeColor and MassEdgeWeight, and every line
            // lies within the tower's box: they are its edges.
            Assert.All((IEnumerable<Line>)edges.Args[0]!, l => Assert.True(tower.Contains(l.From) && tower.Contains(l.To)));

            // Master off removes all three preview methods from the redraw, though the nodes that
            // fed them were not rerun.
            Assert.StartsWith("preview: off (Rhino display)", (string)Execute("shadow.preview.master", new() { ["Enabled"] = false }).Outputs["Status"]!);
            Assert.DoesNotContain(Drawn(doc), c => preview.Contains(c.Method));
            Assert.StartsWith("preview: on", (string)Execute("shadow.preview.master", new() { ["Enabled"] = true }).Outputs["Status"]!);
            // Master on brings back all three, drawn in the order fill, outline, edges.
            Assert.Equal(preview, Drawn(doc).Select(c => c.Method).Where(preview.Contains));

            // The live raster traces the bake under the document's sun and, with a frame on screen, owns the shadow.
            doc.Lights.Sun.Altitude = 45;
            // The document's sun takes the same altitude and azimuth as Sun(45, 135); the raster
            // traces under it.
            doc.Lights.Sun.Azimuth = 135;
            // The raster follows the viewport's 120×80 pixels.
            doc.Views.ActiveView.ActiveViewport.Size = new Size(120, 80);
            doc.Views.ActiveView.ActiveViewport.Camera35mmLensLength = 150;  // close enough that the shadow has an inside beyond its stroke
            Assert.StartsWith("live-raster: settle 120x80, 1/1 caster(s) shadowing, trace cpu", (string)Execute("shadow.preview.live-raster",
                new() { ["Stack"] = rt.GetOutput("bake", "BakedStack"), ["Enabled"] = true }).Outputs["Status"]!);
            calls = Drawn(doc);
            // The raster arrives as a DrawBitmap call carrying a bitmap the size of the viewport.
            var raster = ((DisplayBitmap)Assert.Single(calls, c => c.Method == "DrawBitmap").Args[0]!).Bitmap;
            Assert.Equal(new Size(120, 80), raster.Size);
            // Pixel i sits at x = i % 120, y = i / 120; at least one pixel must be
            // non-transparent.
            Assert.Contains(Enumerable.Range(0, 120 * 80), i => raster.GetPixel(i % 120, i / 120).A > 0);
            // Inside the shadow (its most common colour) the fill shows its own colour, to the unit, at its 60 % opacity.
            var shade = Enumerable.Range(0, 120 * 80).Select(i => raster.GetPixel(i % 120, i / 120)).Where(c => c.A > 0)
                .GroupBy(c => c.ToArgb()).MaxBy(c => c.Count())!.First();
            // 60 % of 255 is 153.
            Assert.Equal(153, shade.A);
            // Each channel lies within 1 of the fill's 0x20, 0x30 and 0x40.
            Assert.All(new[] { shade.R - 0x20, shade.G - 0x30, shade.B - 0x40 }, d => Assert.InRange(d, -1, 1));
            // With the raster showing, the mass edges are the only vector preview still drawn; the
            // shaded fill and outline are gone.
            Assert.Equal(["DrawLines"], calls.Select(c => c.Method).Where(preview.Contains));
        }
        finally { PreviewOff(); }
    }

    [Fact]
    public void GatedNodesRefuseWithoutALicence()
    {
        var doc = TowerOnGround();
        // Node ids of the six gated nodes added below.
        string[] gated = ["v2", "strokes", "master", "raster", "csv", "batch"];
        var rt = Bake(Layers(), g =>
        {
            // Each gated node gets its inputs from the bake or stack output, as in the other
            // tests.
            g.AddNode("shadow.v2.shadow-mesh-per-layer", "V2", 0, 0, new() { ["SunDir"] = Sun(45, 135), ["Enabled"] = true }, "v2");
            g.AddNode("shadow.capture.stroke-preview", "Strokes", 0, 0, new() { ["Enabled"] = true, ["BiasMode"] = "Off", ["BiasFraction"] = -1.0 }, "strokes");
            g.AddNode("shadow.preview.master", "Master", 0, 0, new() { ["Enabled"] = false }, "master");
            g.AddNode("shadow.preview.live-raster", "Raster", 0, 0, new() { ["Enabled"] = true }, "raster");
            g.AddNode("shadow.capture.areas-csv", "Csv", 0, 0, nodeId: "csv");
            g.AddNode("shadow.capture.areas-csv-batch", "Batch", 0, 0, new() { ["Location"] = Toronto(), ["Times"] = new List<DateTime> { new(2024, 6, 21, 12, 0, 0) } }, "batch");
            g.AddEdge("bake", "BakedStack", "v2", "BakedStack");
            g.AddEdge("stack", "Stack", "strokes", "Stack");
            g.AddEdge("bake", "BakedStack", "batch", "Stack");
            g.AddEdge("bake", "BakedStack", "raster", "Stack");
        });
        // The two export nodes are triggered as well, so every gated node is given a run.
        rt.TriggerNode("csv");
        rt.TriggerNode("batch");
        // No gated node leaves a result in the runtime, and the redraw has nothing to draw.
        Assert.All(gated, id => Assert.Null(rt.GetResult(id)));
        Assert.Empty(Drawn(doc));

        // The exports check the licence themselves too, before writing anything.
        Assert.Equal("Sign in to Aperture to export areas.", Execute("shadow.capture.areas-csv", new()).Error);
        // Called directly, outside the runtime, both export nodes still refuse with their sign-in
        // error.
        Assert.Equal("Sign in to Aperture to batch export areas.", Execute("shadow.capture.areas-csv-batch", new()).Error);
    }
}
