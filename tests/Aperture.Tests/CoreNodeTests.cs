/*
 * Exercises form and time-list node types through GraphRuntime. Each test builds a GraphDefinition
 * in code and solves it, either directly or through Plugin.Solve. It then pushes form values and
 * reads outputs by node id and port name. The form tests check that each node returns its value on
 * "Value" and a FormFragment on "fragment", and that fragments nest along fragment edges. The
 * time-list tests check slot labels and sun altitudes for a fixed London date, one test checks
 * number clamping, and the last triggers licence activation and reads LicenseManager's static
 * state.
 */
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using LicenseServer;
using Xunit;

namespace Aperture.Tests;

public class CoreNodeTests
{
    [Fact]
    public void FormNodesEmitTheirValueAndFragment()
    {
        // Each key serves both as node type id and as node id, so every output lookup below can
        // use the key as the node id.
        var values = new Dictionary<string, object?>
        {
            ["core.form.text"] = "hello",
            ["core.form.number"] = 4.5,
            ["core.form.dropdown"] = "b",
            ["core.form.boolean"] = true,
            ["core.form.folder"] = "/tmp/out",
            ["core.form.display-mode"] = "Shaded",
            ["core.form.color"] = "#ff8800",
            ["core.form.city"] = "London, United Kingdom",
        };
        var g = new GraphDefinition("form");
        // The three extra types get no form value. Only the dropdown gets an Options parameter,
        // "a|b", which includes the "b" it is given above. The last argument makes the type string
        // the node id.
        foreach (var type in values.Keys.Concat(["core.form.date-list", "core.form.button", "core.form.style"]))
            g.AddNode(type, type, 0, 0, type == "core.form.dropdown" ? new() { ["Options"] = "a|b" } : null, type);
        g.AddNode("core.form.section", "Section", 0, 0, nodeId: "section");
        g.AddNode("core.form.root", "Root", 0, 0, nodeId: "root");
        // Wires text into section and section into root, so root's fragment holds one section
        // whose single child is the text fragment, as the last assertion checks.
        g.AddEdge("core.form.text", "fragment", "section", "fragment");
        g.AddEdge("section", "fragment", "root", "fragment");
        var rt = new GraphRuntime(g, Plugin.Registry);
        rt.SetFormValues(values.Select(kv => (kv.Key, kv.Value)), FormValueOrigin.Ui);
        rt.Execute();

        // core.form.style is left out. Every other node, including section and root, must emit a
        // FormFragment tagged with its own type id.
        foreach (var node in g.Nodes.Where(n => n.TypeId != "core.form.style"))
        {
            var fragment = Assert.IsType<FormFragment>(rt.GetOutput(node.Id, "fragment"));
            Assert.Equal(node.TypeId, fragment.TypeId);
        }
        foreach (var (type, value) in values)
            Assert.Equal(value, rt.GetOutput(type, "Value"));
        // The city node also yields a latitude: "London, United Kingdom" must come out as 51.5,
        // compared to one decimal place.
        Assert.Equal(51.5, (double)rt.GetOutput("core.form.city", "Lat")!, 1);
        var root = (FormFragment)rt.GetOutput("root", "fragment")!;
        Assert.Equal("hello", root.Children.Single().Children.Single().Value);
    }

    [Fact]
    public void SetFormValueResolvesItsDownstream()
    {
        var g = new GraphDefinition("form");
        g.AddNode("core.form.text", "Name", 0, 0, nodeId: "name");
        g.AddNode("core.form.output", "Echo", 0, 0, new() { ["Format"] = "Hi {0}" }, "echo");
        g.AddEdge("name", "Value", "echo", "value");
        var rt = Plugin.Solve(g);

        // No second Execute is needed. Setting the value updates the echo node through the
        // Value-to-value edge, giving "Hi {0}" formatted as "Hi Ada".
        rt.SetFormValue("name", "Ada", FormValueOrigin.Ui);

        Assert.Equal("Hi Ada", ((FormFragment)rt.GetOutput("echo", "fragment")!).Value);
        // Setting a value on the output node is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => rt.SetFormValue("echo", "x", FormValueOrigin.Ui));
    }

    [Fact]
    public void TimeListGivesSunAltitudesOfItsSlots()
    {
        var g = new GraphDefinition("times");
        g.AddNode("core.form.time-list", "Times", 0, 0, new()
        {
            ["StartHour"] = 12.0, ["EndHour"] = 14.0, ["IntervalMinutes"] = 60,
            ["Location"] = new { Latitude = 51.5074, Longitude = -0.1278, TimeZoneId = "Europe/London" },
            ["Dates"] = "2024-06-21",
        }, "times");
        var rt = Plugin.Solve(g);

        var fragment = (FormFragment)rt.GetOutput("times", "fragment")!;
        // 12:00 to 14:00 at 60-minute steps gives three slots, with both ends included.
        Assert.Equal(new[] { "12:00", "13:00", "14:00" }, (IEnumerable<string>)fragment.Params["slots"]!);
        var altitudes = (List<double>)fragment.Params["slotAltitudes"]!;
        // Solar noon in London on the June solstice falls at 13:02 BST: 90 - (51.51 - 23.44) = 61.9 degrees.
        Assert.InRange(altitudes[1], 61.6, 62.2);
        // The 12:00 and 14:00 slots must both sit lower than 13:00, the slot nearest solar noon.
        Assert.True(altitudes[0] < altitudes[1] && altitudes[2] < altitudes[1]);
    }

    [Fact]
    public void TimeListLabelsTwentyMinuteSlotsOnTheHour()
    {
        var g = new GraphDefinition("times");
        g.AddNode("core.form.time-list", "Times", 0, 0, new() { ["StartHour"] = 6.0, ["EndHour"] = 8.0, ["IntervalMinutes"] = 20 }, "times");
        var rt = Plugin.Solve(g);

        // 6:00 to 8:00 in 20-minute steps gives seven labels, end included, joined by commas with
        // zero-padded hours.
        Assert.Equal("06:00,06:20,06:40,07:00,07:20,07:40,08:00", rt.GetOutput("times", "EffectiveTimes"));
    }

    [Fact]
    public void TimeListGivesOneAltitudePerCustomTime()
    {
        var g = new GraphDefinition("times");
        g.AddNode("core.form.time-list", "Times", 0, 0, new()
        {
            ["Location"] = new { Latitude = 51.5074, Longitude = -0.1278, TimeZoneId = "Europe/London" },
            ["Dates"] = "2024-06-21",
        }, "times");
        var rt = Plugin.Solve(g);

        // A JSON list of times replaces the generated slots. The node gives one altitude per
        // custom time, so three, and 13:00 sits at index 1 in the same range as the hourly test.
        rt.SetFormValue("times", """{"times":["09:00","13:00","13:30"]}""", FormValueOrigin.Ui);

        var altitudes = (List<double>)((FormFragment)rt.GetOutput("times", "fragment")!).Params["slotAltitudes"]!;
        Assert.Equal(3, altitudes.Count);
        Assert.InRange(altitudes[1], 61.6, 62.2);
    }

    [Fact]
    public void NumberClampsToAWholeNumberMax()
    {
        var g = new GraphDefinition("number");
        g.AddNode("core.form.number", "Number", 0, 0, new() { ["Max"] = 10 }, "n");
        var rt = Plugin.Solve(g);

        // 50 exceeds Max 10, so Value reads back 10.0 as a double, although Max was given as an
        // int.
        rt.SetFormValue("n", 50.0, FormValueOrigin.Ui);

        Assert.Equal(10.0, rt.GetOutput("n", "Value"));
    }

    [Fact]
    public void ActivationAgainstTheLicenceStandInEndsRefused()
    {
        var g = new GraphDefinition("licence");
        g.AddNode("core.license.activate-trigger", "Activate", 0, 0, nodeId: "activate");
        var rt = Plugin.Solve(g);

        // After the trigger, the test expects an empty Url output, a status text containing
        // LicenseServerStub.Reason, and no current token. All three are read from static or node
        // state, not from a return value.
        rt.TriggerNode("activate");

        Assert.Equal("", rt.GetOutput("activate", "Url"));
        Assert.Contains(LicenseServerStub.Reason, LicenseManager.StatusText);
        Assert.Null(LicenseManager.CurrentToken);
    }
}
