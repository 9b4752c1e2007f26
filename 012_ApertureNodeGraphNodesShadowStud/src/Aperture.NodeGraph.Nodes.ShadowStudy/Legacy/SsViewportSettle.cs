using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// Flushes pending redraw and pumps Rhino's UI queue briefly before reading the active view's screen
/// port. Runs on demand — never from inside a <c>PostDrawObjects</c>.
/// </summary>
public static class SsViewportSettle
{
    public static void Wait(RhinoDoc doc, int milliseconds = 120)
    {
        try { doc?.Views?.Redraw(); } catch { }
        // A negative wait is clamped to zero, which leaves only the redraw.
        int end = Environment.TickCount + Math.Max(0, milliseconds);
        while (Environment.TickCount < end)
        {
            // Stop pumping once Wait throws. The short sleep keeps the loop from spinning.
            try { RhinoApp.Wait(); } catch { break; }
            System.Threading.Thread.Sleep(5);
        }
    }
}
