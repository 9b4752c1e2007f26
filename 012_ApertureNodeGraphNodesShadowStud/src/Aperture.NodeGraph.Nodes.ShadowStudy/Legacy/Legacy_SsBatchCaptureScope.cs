using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Rhino;
using System;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

internal sealed class SsCaptureQuietScope : IDisposable
{
    // Defensive: remember original state + Modified flag; restore on dispose so a partial crash
    // doesn't leave the doc half-enabled. Also triggers a final Views.Redraw() because we disabled
    // live redraw while the scope was open.
    private static int s_depth;
    private readonly RhinoDoc _doc;
    private readonly bool _owner;     // outermost scope only — only it toggles/restores
    private readonly bool _undoWas;
    private readonly bool _redrawWas;
    private readonly bool _wasModified;
    private bool _disposed;
    public SsCaptureQuietScope(RhinoDoc doc)
    {
        _doc = doc;
        // Only the outermost scope owns the doc toggle; nested scopes leave the state to it.
        _owner = ++s_depth == 1;
        if (!_owner) return;
        _undoWas = doc.UndoRecordingEnabled;
        _redrawWas = doc.Views.RedrawEnabled;
        _wasModified = doc.Modified;
        doc.UndoRecordingEnabled = false;
        doc.Views.RedrawEnabled = false;
    }
    public void Dispose()
    {
        // The guard keeps a second Dispose from decrementing the shared depth twice.
        if (_disposed) return;
        _disposed = true;
        s_depth--;
        if (!_owner) return;
        // Restore undo + redraw before the closing Redraw.
        try { _doc.UndoRecordingEnabled = _undoWas; } catch { /* ignore */ }
        try { _doc.Views.RedrawEnabled = _redrawWas; } catch { /* ignore */ }
        // Modified is cleared only if the doc was clean on entry, so edits made before the scope
        // stay flagged.
        try { if (!_wasModified) _doc.Modified = false; } catch { /* ignore */ }
        // One redraw once the scope closes.
        try { _doc.Views.Redraw(); } catch { /* ignore */ }
    }
}

/// <summary>
/// Batch-scope capture state: mute the live doc's event fan-out, quiet undo/redraw around the loop,
/// switch cast shadows off on the shaded mode, and commit the shaded-base cache and the layer color
/// memo on dispose.
/// </summary>
internal sealed class SsBatchCaptureScope : IDisposable
{
    private readonly IDisposable _mute;
    private readonly SsCaptureQuietScope? _quiet;
    private readonly IDisposable _castShadowsOff;
    private readonly RhinoDoc? _doc;
    private bool _disposed;

    public SsBatchCaptureScope(SsLegacyCaptureOptions opts)
    {
        string modeName = SsViewStyles.EnsureMode(opts.ShadedDisplayMode, "Shaded");
        _mute = DocEventSuppression.Enter();
        _doc = RhinoDoc.ActiveDoc;
        // With no active doc there is no quiet scope, and the cache commits in Dispose are
        // skipped.
        _quiet = _doc is null ? null : new SsCaptureQuietScope(_doc);
        _castShadowsOff = SsCastShadowsToggle.Off(modeName);
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cast shadows come back before the quiet scope's closing redraw, and the mute is released
        // last so the commits run while doc events are still muted.
        try { _castShadowsOff.Dispose(); } catch { }
        try { _quiet?.Dispose(); } catch { }
        if (_doc is not null)
        {
            SsShadedBaseCache.Commit(_doc);
            SsLayerColorOverride.Commit(_doc);
        }
        try { _mute.Dispose(); } catch { }
    }
}
