using Rhino;
using System;
using System.Threading;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Pump Rhino's main thread after destructive display state changes so the first capture
/// after a run does not read stale viewport buffers.
/// </summary>
public static class SsViewportSettle
{
    public static void Wait(RhinoDoc doc, int milliseconds = 120)
    {
        try { doc?.Views?.Redraw(); } catch { }

        // Pumps messages for a fixed time rather than waiting for a redraw signal.
        int end = Environment.TickCount + Math.Max(0, milliseconds);
        while (Environment.TickCount < end)
        {
            // Stop pumping early if message processing throws.
            try { RhinoApp.Wait(); }
            catch { break; }
            Thread.Sleep(5);
        }
    }
}
