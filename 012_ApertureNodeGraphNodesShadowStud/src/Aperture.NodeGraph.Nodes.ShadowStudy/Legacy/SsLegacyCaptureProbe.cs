using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// Entry point for automated verification: capture the named layers (created by the caller) and run the
/// full legacy capture pipeline to <paramref name="folder"/>, without the dialog.
/// </summary>
public static class SsLegacyCaptureProbe
{
    public static string RunFromLayers(
        IEnumerable<string> layerNames, string folder,
        int width = 1920, int height = 1080,
        DateTime? when = null, SsLegacyCaptureOptions? opts = null)
    {
        // A null list counts as empty, and blank names are dropped before the count check. Only
        // whitespace names therefore also throw.
        var names = (layerNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (names.Count == 0) throw new ArgumentException("At least one layer name is required.", nameof(layerNames));
        // One mass layer per remaining name, in the order given.
        var stack = new SsMassStack(names.Select(BuildLayer).ToList(), null);
        var output = new OutputSettings(folder, width, height, true, "#000000", 55);
        // Without a time, the capture uses the local clock at the call. Without options, it uses a
        // fresh default set.
        return SsLegacyCaptureEngine.RunCapturePipeline(stack, output, opts ?? new SsLegacyCaptureOptions(), when ?? DateTime.Now);
    }

    /// <summary>Plain casting + receiving mass.</summary>
    private static SsMassLayer BuildLayer(string name) =>
        new(name, "#000000", 80, "#000000", 1, "#FFFFFF", "#00000000", 1, true, 100, "", false, false, false, false, false, "#000000", 0);
}
