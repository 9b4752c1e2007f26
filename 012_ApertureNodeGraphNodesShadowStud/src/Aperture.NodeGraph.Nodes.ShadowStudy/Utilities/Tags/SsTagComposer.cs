/*
 * Runs the tag renderer over a captured image and, when it returns a new bitmap, swaps it into the
 * caller's variable and disposes the old one. Renderer warnings are returned and also published to
 * a process-wide hub that other code reads. Bad input, an empty layout or any exception yields the
 * shared empty list, with the exception logged.
 */
using System.Collections.Generic;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

internal static class SsTagComposer {
    /// <summary>
    /// Shared empty list returned for the no-work and failure paths.
    /// </summary>
    private static readonly List<string> None = new();

    /// <summary>
    /// The image is passed by ref because the renderer may return a different bitmap; the old one
    /// is then disposed and any dispose error ignored.
    /// </summary>
    public static List<string> Apply(ref System.Drawing.Bitmap image, SsTagLayout layout, SsTagFacts facts,
        SsTagPlan? plan = null, INodeProfileReporter? profile = null) {
        if (image == null!
            || layout == null!
            || facts == null!
            || !layout.HasWork) {
            return None;
        }

        try {
            using ProfileTimer scope = ProfileTimer.Start(profile, "tag.render-ms");
            SsTagResult result = SsTagRenderer.Render(image, layout, facts, plan);
            if (result.Tagged && !ReferenceEquals(result.Image, image)) {
                System.Drawing.Bitmap old = image;
                image = result.Image;
                try {
                    old.Dispose();
                }
                catch { }
            }

            SsTagWarningHub.Publish(result.Warnings);
            return result.Warnings;
        }
        catch (System.Exception ex) {
            DiagLog.Warn("[SS] tag compose failed — image saved untagged: " + ex.Message);
            return None;
        }
    }
}

/// <summary>
/// Holds the most recent warnings behind a lock; Publish copies the list into a new array, so later
/// edits to the caller's list do not change it, and null or empty input stores an empty array.
/// </summary>
internal static class SsTagWarningHub {
    private static readonly object Gate = new();
    private static string[] _latest = System.Array.Empty<string>();

    public static void Publish(IReadOnlyList<string>? warnings) {
        lock (Gate)
            _latest = warnings == null || warnings.Count == 0
                ? System.Array.Empty<string>()
                : new List<string>(warnings).ToArray();
    }

    /// <summary>
    /// Returns the stored array itself, not a copy.
    /// </summary>
    public static string[] Latest() {
        lock (Gate) return _latest;
    }

    public static void Clear() {
        Publish(null);
    }
}
