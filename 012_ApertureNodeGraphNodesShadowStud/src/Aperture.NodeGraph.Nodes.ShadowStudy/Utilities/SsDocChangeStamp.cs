using System.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Document-change counter over object add/delete/undelete/replace/attribute-modify/transform,
/// layer-table changes and document open. It bumps when such an event fires,
/// except while the live preview applies its own changes, so a reader of scene content may
/// cache on it.
/// </summary>
internal static class SsDocChangeStamp
{
    /// <summary>
    /// Starts at 1 and only increments, so a cached value of 0 never equals a live stamp.
    /// </summary>
    private static long _stamp = 1;

    /// <summary>
    /// Handlers attach on first access of this class. Events raised before then are not counted.
    /// </summary>
    static SsDocChangeStamp()
    {
        RhinoDoc.AddRhinoObject      += (_, _) => Bump();
        RhinoDoc.DeleteRhinoObject   += (_, _) => Bump();
        RhinoDoc.UndeleteRhinoObject += (_, _) => Bump();
        RhinoDoc.ReplaceRhinoObject  += (_, _) => Bump();
        RhinoDoc.ModifyObjectAttributes += (_, _) => Bump();
        RhinoDoc.BeforeTransformObjects += (_, _) => Bump();
        RhinoDoc.LayerTableEvent     += (_, _) => Bump();
        RhinoDoc.EndOpenDocument     += (_, _) => Bump();
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic on 32-bit processes.
    /// </summary>
    public static long Value => Interlocked.Read(ref _stamp);

    private static void Bump()
    {
        // The preview's own edits are skipped so they do not invalidate caches keyed on this
        // stamp.
        if (SsLivePreviewState.IsApplyingOwnChanges) return;
        Interlocked.Increment(ref _stamp);
    }
}
