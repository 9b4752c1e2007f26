/*
 * Switches all Aperture viewport drawing on or off from one boolean. On the UI thread it sets the
 * conduits' draw flag and passes the same value to the live-preview state for the active document.
 * The status is then read back from the conduits and joined with the frame clock report.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture
{
    /// <summary>
    /// Master switch for every Aperture viewport drawing: off hands the viewport back to plain Rhino display.
    /// </summary>
    [NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
        RequiredEntitlement = "shadow-study",
        Description = "Master switch for all Aperture viewport drawing. Off returns the plain Rhino display.")]
    public sealed class LivePreviewMasterNode : INode
    {
        public string NodeTypeId => "shadow.preview.master";
        public string DisplayName => "SS Preview Master";

        public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
        {
            new("Enabled", "Boolean", false, true, (object?)true),
        };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
        {
            new("Status", "String"),
        };

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            // An unconnected input defaults to true, so preview drawing stays on.
            bool on = ctx.Get<bool>("Enabled", true);
            RhinoUi.Invoke(() =>
            {
                SsLivePreviewConduits.SetDrawEnabled(on);
                SsLivePreviewState.SetMasterWantsShadedMode(RhinoDoc.ActiveDoc, on);
            }, "preview master toggle");
            // The status is read from the conduit's current flag rather than from the input value.
            string status = SsLivePreviewConduits.DrawEnabled ? "preview: on" : "preview: off (Rhino display)";
            return NodeResult.Ok(new Dictionary<string, object?>
            {
                ["Status"] = status + " | " + SsFrameClockConduit.Report(),
            });
        }
    }
}
