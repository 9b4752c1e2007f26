/*
 * Reads size, display-mode name and transparency from the execution context, then inside
 * RhinoApp.InvokeOnUiThread applies the mode to the active document and asks
 * SsViewStyles.CaptureBitmap for a bitmap. The lambda passes its outcome back through the captured
 * locals result and error. The node then fails with the exception message or a null-result
 * message, or else emits the bitmap on the "Bitmap" port.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Capture;

/// <summary>
/// SS_ViewportCapture: capture active viewport to Bitmap.
/// Applies to ActiveDoc -- caller should set View/Projection upstream.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Capture",
    Description = "Capture the active Rhino viewport to a bitmap.")]
public sealed class ViewportCaptureNode : INode
{
    public string NodeTypeId => "shadow.capture.viewport";
    public string DisplayName => "SS Viewport Capture";

    public IReadOnlyList<PortDefinition> Inputs { get; } = Array.Empty<PortDefinition>();

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("Bitmap", "Bitmap"),
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // Settings absent from the context fall back to these defaults, so an empty context
        // captures at 1920x1080, "Shaded", opaque.
        int width = ctx.Get<int>("Width", 1920);
        int height = ctx.Get<int>("Height", 1080);
        string displayMode = ctx.Get<string>("DisplayMode", "Shaded");
        bool transparent = ctx.Get<bool>("Transparent", false);

        System.Drawing.Bitmap? result = null;
        Exception? error = null;
        // Exceptions are caught inside the lambda and stored in error, so they come back as a
        // failed NodeResult instead of being thrown from the UI-thread callback.
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc is null)
                {
                    error = new InvalidOperationException("No active Rhino document.");
                    return;
                }

                // Apply display mode specified by parameter (defaults to "Shaded")
                if (!string.IsNullOrWhiteSpace(displayMode))
                {
                    // A blank or whitespace mode name skips this step, and the capture uses
                    // whatever display mode the view already has.
                    SsViewStyles.ApplyMode(doc, displayMode);
                }

                // Capture viewport using the exported CaptureBitmap helper
                result = SsViewStyles.CaptureBitmap(doc, width, height, transparent);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });

        // Error is checked before result, so a thrown exception's message takes precedence over
        // the generic null-capture message.
        if (error != null)
        {
            return NodeResult.Fail(error.Message);
        }

        if (result == null)
        {
            return NodeResult.Fail("Capture returned null.");
        }

        return NodeResult.Ok(new()
        {
            ["Bitmap"] = result,
        });
    }
}
