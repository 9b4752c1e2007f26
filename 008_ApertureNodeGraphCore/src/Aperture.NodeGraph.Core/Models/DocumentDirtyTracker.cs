namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// One-way status channel that lets Aperture.NodeGraph.Shell signal to
/// Aperture.Runtime (ScriptCompiler) whether the open document has unsaved changes,
/// so compile requests are not silently executed against a stale disk revision.
///
/// Bootstrap assigns <see cref="GetIsDirty"/> once during startup:
///   using Aperture.NodeGraph.Core.Models;
///   DocumentDirtyProvider.GetIsDirty = () => DirtyTracker.IsDirty;
///
/// Shell code calls <see cref="DirtyTracker.MarkDirty"/> / <see cref="DirtyTracker.MarkClean"/>
/// at commit and save boundaries; ScriptCompiler reads this provider lazily on each
/// non-cached compile request.
/// </summary>
public static class DocumentDirtyProvider
{
    /// <summary>
    /// Returns true when the open document has unsaved changes.
    /// Assigned by bootstrap:
    ///   DocumentDirtyProvider.GetIsDirty = () => DirtyTracker.IsDirty;
    /// ScriptCompiler checks this property on every non-cached compile request and
    /// throws an actionable error rather than compiling a stale disk copy.
    /// Null or a lambda that returns false causes ScriptCompiler to always proceed.
    /// </summary>
    public static Func<bool>? GetIsDirty { get; set; }
}
