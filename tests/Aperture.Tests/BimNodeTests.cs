/*
 * Exercises the BIM nodes from start to finish, against a JSON scene file and against the host
 * adapter the plug-in loads. Run builds a one-node graph and solves it through the plug-in
 * runtime, where the licence check refuses unlicensed work. Execute calls a node's own Execute, so
 * a test can reach the work behind that check. Several tests make a fresh RhinoDoc the active
 * document so that object counts start from zero. The follow test needs a host in BimHost.Current
 * and runs the adapter test first when none is loaded.
 */
using System.Reflection;
using Aperture.Bim;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Rhino;
using Xunit;

namespace Aperture.Tests;

public class BimNodeTests
{
    /// <summary>
    /// Builds a graph holding one node with id "n", whose inputs are the given literal values, then
    /// solves it and returns that node's result; the null-forgiving GetResult assumes the solve
    /// produced one.
    /// </summary>
    private static NodeResult Run(string typeId, Dictionary<string, object?> inputs)
    {
        var g = new GraphDefinition("bim");
        g.AddNode(typeId, typeId, 0, 0, inputs!, "n");
        return Plugin.Solve(g).GetResult("n")!;
    }

    /// <summary>What the node's guarded code does once the licence check has passed: the node's own Execute.</summary>
    private static NodeResult Execute(INode node, Dictionary<string, object?> inputs) =>
        node.Execute(new NodeExecutionContext(inputs, new Dictionary<string, object?>()) { NodeId = "n" });

    [Fact]
    public void DetectListsASceneFilesSourcesAndSaysWhyWithoutOne()
    {
        // With a scene path the node reports a scene-file host, but unlicensed it reports Entitled
        // false and a status explaining why.
        var scene = Plugin.Data("bim-scene.json");
        var detect = Run("bim.source.detect", new() { ["ScenePath"] = scene });
        Assert.Equal("Scene file", detect.Outputs["HostName"]);
        Assert.Equal(false, detect.Outputs["Entitled"]);
        Assert.StartsWith("Bringing a BIM model in needs an active Aperture licence", (string)detect.Outputs["Status"]!);

        // JsonBimSource is looked up by full name in the assembly that holds the detect node, and
        // it is built with the scene path as its one constructor argument.
        var source = (IBimSource)Activator.CreateInstance(
            Plugin.Node("bim.source.detect").GetType().Assembly.GetType("Aperture.NodeGraph.Nodes.Bim.JsonBimSource")!, scene)!;
        Assert.True(source.Probe().Available);
        Assert.Contains(source.ListSources(new BimReadOptions(), default), s => s.Key == "Host");
        // The category filter values the source offers must come back in exactly this order.
        Assert.Equal(["Mass", "Walls", "Topography"], source.ListFilterValues(new BimReadOptions(), default)[BimFilterKind.Category]);

        // After the host is cleared and no scene path is given, detect reports that no host is
        // present; a scene path that does not exist gives a status about the missing scene file
        // instead.
        BimHost.Clear();
        var none = Run("bim.source.detect", new());
        Assert.Equal(false, none.Outputs["HostPresent"]);
        Assert.Equal("No BIM host is running.", none.Outputs["Status"]);
        Assert.Contains("No scene file", (string)Run("bim.source.detect", new() { ["ScenePath"] = "/no/such.json" }).Outputs["Status"]!);
    }

    [Fact]
    public void SiteGivesTheLocationAndReportsADisagreeingNorth()
    {
        // A fresh active document gives the site node a document to check against; the scene's
        // true north of 12.5 makes NorthAgrees false.
        RhinoDoc.ActiveDoc = new RhinoDoc();
        var site = Run("bim.site.location", new() { ["ScenePath"] = Plugin.Data("bim-scene.json") }).Outputs;
        Assert.Equal(51.5072, site["Latitude"]);
        Assert.Equal(-0.1276, site["Longitude"]);
        Assert.Equal("Europe/London", site["TimeZoneId"]);
        Assert.Equal(12.5, site["TrueNorth"]);
        Assert.Equal(false, site["NorthAgrees"]);
    }

    [Fact]
    public void IngestIsRefusedWithoutLicenceAndWritesRoleLayersOnceBehindIt()
    {
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var inputs = new Dictionary<string, object?>
            { ["ScenePath"] = Plugin.Data("bim-scene.json"), ["LayerPrefix"] = "BIM", ["Roles"] = "Host=proposal" };
        var g = new GraphDefinition("ingest");
        g.AddNode("bim.ingest.context", "Ingest", 0, 0, inputs!, "ingest");
        // Triggering the node through the runtime goes through the licence check, which refuses,
        // so the document stays empty.
        var rt = Plugin.Solve(g);
        rt.TriggerNode("ingest");
        Assert.Empty(doc.Objects);

        var ingest = Plugin.Node("bim.ingest.context");
        // The direct Execute skips that check; with Host given the proposal role, three objects
        // land on the prefixed proposal layer and one on the terrain layer, and the run also
        // stores two document strings and sets the earth anchor latitude from the scene.
        Assert.True(Execute(ingest, inputs).Success);
        int Count(string layer) => doc.Objects.Count(o => doc.Layers[o.Attributes.LayerIndex].FullPath == layer);
        Assert.Equal(3, Count("BIM::Proposal Subject Site"));
        Assert.Equal(1, Count("BIM::Terrain"));
        Assert.NotNull(doc.Strings.GetValue("aperture.bim.attribution"));
        Assert.NotNull(doc.Strings.GetValue("Aperture::BimTally"));
        Assert.Equal(51.5072, doc.EarthAnchorPoint.EarthBasepointLatitude);

        // A second ingest of the same scene leaves the total at four, so re-running does not add a
        // second copy of the layers.
        Execute(ingest, inputs);
        Assert.Equal(4, doc.Objects.Count());
    }

    [Fact]
    public void FollowWithoutLicenceSaysWhyInOneSentence()
    {
        var follow = Run("bim.live.follow", new() { ["Follow"] = true });
        Assert.Equal("Bringing a BIM model in needs an active Aperture licence. Sign in to enable it.", follow.Outputs["Status"]);
    }

    [Fact]
    public void StartLoadsTheRevitAdapterAndRefusesAnOldRevit()
    {
        // Unloading the plug-in leaves no host, and reloading it registers the adapter, whose
        // probe reports the fixture's scene path as its document key.
        Plugin.Loaded.UnloadPlugIn();
        Assert.Null(BimHost.Current);
        Plugin.Reload();
        Assert.Equal("Aperture.Bim.Revit.RevitSceneSource", BimHost.Current!.GetType().FullName);
        Assert.Equal(Plugin.RevitScene, BimHost.Current.Probe().DocumentKey);

        // The floor is major 26, minor 5, with display text; version 26.5 passes with null and
        // 26.4 is refused by a message that names both the required and the running version.
        var floor = new BimVersionFloor(26, 5, "2026.5");
        Assert.Null(floor.Refuse(new Version(26, 5), "Revit"));
        Assert.Equal("Aperture needs Revit 2026.5 or newer for BIM ingest. This is Revit 2026.4.", floor.Refuse(new Version(26, 4), "Revit"));
    }

    [Fact]
    public void FollowAppliesAnEditedElementAsOneUndoStep()
    {
        if (BimHost.Current is null) StartLoadsTheRevitAdapterAndRefusesAnOldRevit();
        // Resets the adapter's scene from the data file so that an earlier run's edit does not
        // carry over.
        File.Copy(Plugin.Data("bim-scene.json"), Plugin.RevitScene, true);
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        var inputs = new Dictionary<string, object?> { ["LayerPrefix"] = "BIM", ["Roles"] = "Host=proposal" };
        Assert.True(Execute(Plugin.Node("bim.ingest.context"), inputs).Success);
        // Ids present before following starts, so that objects the follow adds can be told apart.
        var before = doc.Objects.Select(o => o.Id).ToHashSet();

        var undoSerials = new List<uint>();
        // Records the undo record serial current at every object add; the lock is there because
        // adds arrive on the follow's thread while the test thread reads the list.
        EventHandler<Rhino.DocObjects.RhinoObjectEventArgs> record = (_, e) => { lock (undoSerials) undoSerials.Add(doc.CurrentUndoRecordSerialNumber); };
        RhinoDoc.AddRhinoObject += record;
        var follow = Plugin.Node("bim.live.follow");
        // StartListening is invoked by reflection with a context, the shared driver and the scene
        // path, which starts following without the licence-checked node run.
        follow.GetType().GetMethod("StartListening", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(follow,
            [new NodeExecutionContext(inputs, new Dictionary<string, object?>()), BimLiveDriver.Instance, Plugin.RevitScene]);
        try
        {
            Assert.True(BimLiveDriver.Instance.IsFollowing);
            Assert.True(BimLiveGate.ApplyingAllowed, "the study lets edits apply (preview on, solver unlocked)");
            // Raising one element's Z from 18 to 24 in the scene file is the edit the follow
            // should pick up.
            File.WriteAllText(Plugin.RevitScene, File.ReadAllText(Plugin.RevitScene).Replace("\"Z\": 18", "\"Z\": 24"));
            bool Followed(Rhino.DocObjects.RhinoObject o) => !before.Contains(o.Id) && o.Attributes.GetUserString("aperture.bim.elementId") != null;
            // The table holds an object a moment before its add event has run on the follow's thread.
            Assert.True(SpinWait.SpinUntil(() => { lock (undoSerials) return doc.Objects.Any(Followed) && undoSerials.Count >= doc.Objects.Count(Followed); }, TimeSpan.FromSeconds(20)));

            // All followed objects carry one element id, their mesh now tops out at 24 to six
            // decimal places, and exactly one distinct non-zero undo serial was current across the
            // adds.
            var added = doc.Objects.Where(Followed).ToList();
            Assert.Single(added.Select(o => o.Attributes.GetUserString("aperture.bim.elementId")).Distinct());
            Assert.Equal(24, ((Rhino.Geometry.Mesh)added[0].Geometry).GetBoundingBox(true).Max.Z, 6);
            lock (undoSerials) Assert.Single(undoSerials.Distinct(), s => s != 0);
        }
        finally
        {
            // Stopping the shared driver and unhooking the handler run even when an assertion
            // fails, so later tests receive no follow events.
            BimLiveDriver.Instance.Stop("test over");
            RhinoDoc.AddRhinoObject -= record;
        }
    }
}
