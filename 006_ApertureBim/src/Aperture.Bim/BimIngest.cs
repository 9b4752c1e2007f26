using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.Bim;

/// <summary>
/// The outcome of bringing one host-side revision into the document.
/// </summary>
/// <param name="LayerNames">Full layer paths the new geometry went onto.</param>
/// <param name="MeshesAdded">Meshes added.</param>
/// <param name="CurvesAdded">Curves added.</param>
/// <param name="ObjectsRemoved">Previously ingested geometry removed.</param>
/// <param name="Stamp">What the host stamped the model with, when it did.</param>
/// <param name="Warnings">Non-fatal notes — for example a model the host could not report.</param>
public sealed record BimIngestResult(
    IReadOnlyList<string> LayerNames,
    int MeshesAdded,
    int CurvesAdded,
    int ObjectsRemoved,
    BimStamp Stamp,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Zero counts and no stamp, with the reason as the only warning. Summary then reads "Nothing
    /// was brought in. " plus the reason, or stops at the first sentence when the reason is blank.
    /// Summary checks Unchanged first, so any ObjectsUnchanged above zero picks the "Unchanged"
    /// sentence. For example, 2 meshes and 1 curve on one layer give "3 objects on 1 layer."
    /// </summary>
    public static BimIngestResult Nothing(string reason) =>
        new(Array.Empty<string>(), 0, 0, 0, BimStamp.None, new[] { reason });

    /// <summary>
    /// Objects reported unchanged since the previous pull and therefore left
    /// untouched. Zero unless set.
    /// </summary>
    public int ObjectsUnchanged { get; init; }

    /// <summary>True when any object was reported unchanged since the previous pull.</summary>
    public bool Unchanged => ObjectsUnchanged > 0;

    /// <summary>Meshes and curves brought in this pull.</summary>
    public int ObjectsAdded => MeshesAdded + CurvesAdded;

    /// <summary>
    /// One sentence on what the pull produced.
    /// </summary>
    public string Summary => Unchanged
        ? $"Unchanged — {ObjectsUnchanged} object{(ObjectsUnchanged == 1 ? "" : "s")} on {LayerNames.Count} layer{(LayerNames.Count == 1 ? "" : "s")} already current."
        : ObjectsAdded == 0 ? NothingBroughtIn
        : $"{ObjectsAdded} object{(ObjectsAdded == 1 ? "" : "s")} on {LayerNames.Count} layer{(LayerNames.Count == 1 ? "" : "s")}.";

    /// <summary>
    /// Why nothing was brought in, followed by the first warning when there is
    /// one that is not blank.
    /// </summary>
    private string NothingBroughtIn =>
        Warnings.Count > 0 && !string.IsNullOrWhiteSpace(Warnings[0])
            ? $"Nothing was brought in. {Warnings[0]}"
            : "Nothing was brought in.";
}

/// <summary>
/// Finds and creates nested document layers from <c>::</c>-separated paths.
/// </summary>
public static class BimLayerTable
{
    /// <summary>
    /// Rhino's separator between parent and child in a full layer path.
    /// </summary>
    const string Separator = "::";

    /// <summary>
    /// Finds or creates every level of <paramref name="fullPath"/>, top first,
    /// and returns the index of the layer it names.
    ///
    /// Each level is sanitised before use. Returns <c>-1</c> when the path is
    /// empty or any level of it could not be created.
    /// </summary>
    public static int FindOrCreate(RhinoDoc doc, string fullPath)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (string.IsNullOrWhiteSpace(fullPath)) return -1;

        var levels = Split(fullPath);
        // A path made only of separators and blanks, such as ":: ::", leaves no levels and returns
        // -1.
        if (levels.Count == 0) return -1;

        var parent = -1;
        var walked = "";
        foreach (var level in levels)
        {
            // The path is rebuilt from sanitised levels, so lookups match the names the layers
            // were actually created with.
            walked = walked.Length == 0 ? level : walked + Separator + level;

            // A miss returns the not-found value passed in.
            var found = doc.Layers.FindByFullPath(walked, RhinoMath.UnsetIntIndex);
            // Any negative index is treated as a miss, not only the unset value.
            if (found != RhinoMath.UnsetIntIndex && found >= 0)
            {
                parent = found;
                continue;
            }

            var layer = new Layer { Name = level };
            if (parent >= 0)
            {
                var parentLayer = doc.Layers[parent];
                // With no parent layer found, the new layer is created at the top level.
                if (parentLayer is not null)
                    layer.ParentLayerId = parentLayer.Id;
            }

            var made = doc.Layers.Add(layer);
            // Stops at the first failure. Levels created before it stay in the document.
            if (made < 0) return -1;
            parent = made;
        }
        return parent;
    }

    /// <summary>The path rebuilt from its sanitised levels.</summary>
    public static string Normalise(string fullPath) =>
        string.Join(Separator, Split(fullPath));

    /// <summary>
    /// Splits a path, sanitising each level and discarding the empty and
    /// whitespace-only ones.
    /// </summary>
    public static List<string> Split(string fullPath)
    {
        // Splitting keeps empty pieces, and the loop drops them. For example, "A::::B" gives "A",
        // "", "B" and then the levels A and B.
        var parts = fullPath.Split(Separator, StringSplitOptions.None);
        var levels = new List<string>(parts.Length);
        foreach (var raw in parts)
        {
            var cleaned = Sanitise(raw);
            if (cleaned.Length > 0) levels.Add(cleaned);
        }
        return levels;
    }

    /// <summary>
    /// Removes the parts of a name Rhino will not accept, returning <c>""</c>
    /// when the whole thing is unusable.
    ///
    /// Each colon becomes <c> - </c>, so a name cannot bring in a level of its
    /// own. Characters invalid in file names become spaces, except slashes.
    /// </summary>
    public static string Sanitise(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment)) return "";
        // A leftover single colon cannot form a separator. For example, "a:::b" splits into "a"
        // and ":b", and ":b" becomes "- b" after trimming.
        var cleaned = segment.Replace(":", " - ");
        foreach (var bad in System.IO.Path.GetInvalidFileNameChars())
        {
            // Every other invalid file-name character becomes a space, and the loop below
            // collapses the runs this can create.
            if (bad is '/' or '\\') continue;   // slashes are kept
            cleaned = cleaned.Replace(bad, ' ');
        }
        // Collapse runs of spaces.
        while (cleaned.Contains("  ")) cleaned = cleaned.Replace("  ", " ");
        return cleaned.Trim();
    }
}
