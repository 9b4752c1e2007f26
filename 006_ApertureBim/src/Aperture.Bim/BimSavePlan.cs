using System;
using System.IO;

namespace Aperture.Bim;

/// <summary>Refuse, save over the document's own file, or save to another file.</summary>
public enum BimSaveMode { Refuse, InPlace, SaveAs }

/// <summary>
/// How bim_save should save, decided without a host.
///
/// Pure on purpose. Nothing here touches Rhino's doc.
/// </summary>
public sealed record BimSavePlan(BimSaveMode Mode, string Target, string Reason)
{
    public const string NeverSaved =
        "This document has never been saved, so there is no file to save it over, and " +
        "asking the host to save it anyway raises its own Save As dialog, which wedges " +
        "the verb. Call again with 'path' set to the absolute file path you want written.";

    /// <summary>
    /// Decide how to save.
    /// folderExists is injected so the verb passes Directory.Exists and the tests pass a fake,
    /// without this file importing a filesystem it does not otherwise need.
    /// </summary>
    public static BimSavePlan Decide(string currentPath, string askedPath, Func<string, bool> folderExists)
    {
        if (folderExists == null) throw new ArgumentNullException(nameof(folderExists));

        // No destination asked for: save where the document already lives.
        if (string.IsNullOrWhiteSpace(askedPath))
        {
            if (string.IsNullOrWhiteSpace(currentPath))
                return new BimSavePlan(BimSaveMode.Refuse, "", NeverSaved);
            return new BimSavePlan(BimSaveMode.InPlace, currentPath, "");
        }

        string full;
        try { full = Path.GetFullPath(askedPath); }
        catch (Exception ex)
        {
            return new BimSavePlan(BimSaveMode.Refuse, "", $"'{askedPath}' is not a usable file path: {ex.Message}");
        }

        string folder = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(folder) || !folderExists(folder))
            return new BimSavePlan(BimSaveMode.Refuse, "",
                $"Nothing was written: the folder '{folder}' does not exist. " +
                $"The host will not create it, and a Save As into a missing folder raises a dialog.");

        if (!string.IsNullOrWhiteSpace(currentPath) && SamePath(currentPath, full))
            return new BimSavePlan(BimSaveMode.InPlace, currentPath, "");

        return new BimSavePlan(BimSaveMode.SaveAs, full, "");
    }

    // GetFullPath is what stops ".\x.3dm" and "X:\proj\x.3dm" being treated as two files.
    static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
