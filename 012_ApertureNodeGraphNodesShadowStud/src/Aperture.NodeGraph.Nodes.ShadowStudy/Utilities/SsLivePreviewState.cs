using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Live-preview support for the ShadowStudy canvas panel — the "Object" half.
/// While the panel is open in Preview mode, each layer's mass objects are
/// painted its per-layer <see cref="SsMassLayer.MassFill"/> colour, material
/// is forced to come from the layer, and the shadow-display mode is set via a
/// <see cref="SsLivePreviewState.RequestShadedMode"/> claim. Everything is
/// reverted on exit.
///
/// CORRECTNESS — the "paint leaks out" rule:
/// <list type="bullet">
///   <item><b>Event hooks</b> to the doc-modification events:
///     <list type="bullet">
///       <item><c>AddRhinoObject</c> — new object → queue a paint.</item>
///       <item><c>DeleteRhinoObject</c> — explicit no-op; the Rhino object's
///         attributes are already gone and the layer record persists, so a
///         fresh read picks up the post-delete set.</item>
///       <item><c>UndeleteRhinoObject</c> — undeleted object → queue a paint.</item>
///       <item><c>ModifyObjectAttributes</c> — paint-field edits refresh the
///         snapshot and mark dirty; an object moved to another layer is
///         queued for a paint.</item>
///       <item><c>LayerTableEvent</c> — a mass layer renamed / deleted /
///         reparented → dirty-mark.</item>
///     </list>
///   </item>
///   <item><b>Capture at enter, restore at exit.</b> Before painting, capture
///     each existing mass object's <c>(ColorSource, Color)</c>; at exit,
///     restore the exact captured value. Objects that show up on a mass layer
///     while live are captured before they are painted.</item>
///   <item><b>Track materials separately.</b> Paint and materials live in two
///     different attribute fields (<see cref="ObjectColorSource"/> /
///     <see cref="ObjectMaterialSource"/>). Restoring only one leaves the
///     other behind.</item>
///   <item><b>Own-change guard.</b> Every paint helper / doc mutation toggles
///     <c>_applyingOurOwnChanges = true/finally</c> around our writes so the
///     event hooks ignore the events our own writes fire.</item>
/// </list>
/// </summary>
internal static class SsLivePreviewState
{
    private static readonly object _lock = new();
    private static bool _entered;
    private static Dictionary<Guid, (ObjectColorSource source, Color color)>? _colorSnapshot;
    private static Dictionary<Guid, ObjectMaterialSource>? _materialSourceSnapshot;
    // Start dirty so the first EnterPreviewMode call always paints — the
    // document's mass set may have changed since we last painted.
    // Incremental repaint (Cut 9): _LayerFillSig is the per-layer fill; when
    // nothing but fills changed we repaint only the changed layers instead
    // of nuking and re-applying the whole set (which flickered).
    private static volatile bool _paintDirty = true;
    private static string? _lastFillSignature;
    private static bool _applyingOurOwnChanges;
    private static Dictionary<string, Color>? _lastLayerFills;
    // layer -> fill signature at last paint; feeds the incremental repaint (Cut 9).
    private static Dictionary<string, string>? _lastPerLayerSigs;

    // Coalesced per-object paint queue — driven by the event hooks below. The
    // idle handler drains the set, repainting only the affected mass objects
    // instead of walking the whole document on every single Rhino edit.
    private static readonly HashSet<Guid> _pendingPaint = new();
    private static bool _idleHooked;

    /// <summary>
    /// True while we're in the middle of one of our own doc mutations, so
    /// callers can tell our own attribute writes from user edits.
    /// </summary>
    internal static bool IsApplyingOwnChanges => _applyingOurOwnChanges;

    /// <summary>
    /// The static constructor runs once per load of this assembly, so each hook below is attached
    /// exactly once. Nothing in this class detaches them.
    /// </summary>
    static SsLivePreviewState()
    {
        // Master-exit fail-safe: rescue our paint if the host add-in unloads.
        AssemblyLoadContext? alc = AssemblyLoadContext.GetLoadContext(typeof(SsLivePreviewState).Assembly);
        if (alc != null)
        {
            alc.Unloading += _ =>
            {
                // ActiveDoc may be null during unload, and ExitPreviewMode returns early on null.
                // Any exception is swallowed so it cannot escape the unloading callback.
                try { ExitPreviewMode(RhinoDoc.ActiveDoc); }
                catch { }
            };
        }

        // Doc-modification event hooks. Subscribed once for the lifetime of
        // the static.

        // New geometry → paint it (Rhino File→Import, AddObject, etc.).
        RhinoDoc.AddRhinoObject += (_, e) => QueuePaint(e.TheObject.Id);

        // Deletion: no paint write (the Rhino object is gone — its attributes
        // can't carry the paint state anymore).
        RhinoDoc.DeleteRhinoObject += (_, _) => { };

        // Undelete → paint (the restored attributes carry none of our paint).
        RhinoDoc.UndeleteRhinoObject += (_, e) => QueuePaint(e.TheObject.Id);

        // Modify: an edit to one of our paint fields outside our own apply
        // path refreshes the snapshot, so a mid-session user recolour survives
        // the revert. An object moved to another layer is queued for a paint.
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;

        // Replace: a single event for an attributes+geometry replace. Without
        // this, a replaced object would land without our repaint, leaving the
        // new wrapper with the OLD paint state. Paint-field differences mark
        // dirty, and the replaced object is queued for a paint.
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;

        // Layer-table edits (rename, delete, parent re-route) — a user editing
        // an SS-managed layer in the Rhino Layers panel can change which
        // objects are enumerated: renaming "SS::Polygon" to "SS::Polygon-1"
        // means NO object reads as a mass any more. Mark dirty so the next
        // EnterPreviewMode repaints in full.
        RhinoDoc.LayerTableEvent += OnLayerTableEvent;

        // EndOpenDocument → dirty-mark: a full-document load invalidates the snapshot.
        RhinoDoc.EndOpenDocument += (_, _) => DirtyPaint("EndOpenDocument");

        // Save guard (Cut 9): strip the paint out of the document for the
        // duration of a save so preview colours are never saved into the
        // model; End restores it.
        RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
        RhinoDoc.EndSaveDocument += OnEndSaveDocument;
    }

    /// <summary>
    /// Idempotent enter / persistent refresh of preview mode. Snapshots
    /// ObjectColorSource + Color + MaterialSource for every existing
    /// Mass-layer object the FIRST time it runs in a session (later entries
    /// don't overwrite — they would corrupt the restore), then applies the
    /// per-layer fill every call.
    /// </summary>
    /// <param name="doc">Active RhinoDoc — caller must verify not null.</param>
    /// <param name="layersInOrder">
    /// All SS mass layers in display order. Layers with no objects contribute nothing.
    /// </param>
    /// <param name="respectPreviewFlags">
    /// True for the live-preview canvas: per-layer
    /// <see cref="SsMassLayer.PreviewObject"/> controls whether that layer gets
    /// the painted preview or is left as its original color. False paints
    /// every layer and claims the display mode as a render claim.
    /// </param>
    public static void EnterPreviewMode(RhinoDoc doc, IReadOnlyList<SsMassLayer> layersInOrder,
        bool respectPreviewFlags = true)
    {
        if (doc == null) return;
        // The claim is taken under _shadedLock, not _lock. forRender is the inverse of
        // respectPreviewFlags, so a paint-every-layer entry moves the "object" owner into the
        // render set, which outranks the master toggle.
        RequestShadedMode(doc, OwnerObject, wanted: true, forRender: !respectPreviewFlags);

        lock (_lock)
        {
            // Cut 9: include the respect flag in the signature.
            string fillSig = string.Join("|", layersInOrder.Select(l => l.Name + ":" + _LayerFillSig(l, respectPreviewFlags)));
            // Fast path: same layers, same fills and nothing dirtied since the last paint. The
            // display mode is reasserted, and there are no document writes and no redraw.
            if (_entered && !_paintDirty && fillSig == _lastFillSignature)
            {
                ReassertShadedMode(doc);
                return;
            }

            // C2-7: incremental repaint only when the layer SET is unchanged;
            // any layer add/remove (or a dirty rescan) takes the full path.
            if (TryIncrementalRepaint(doc, layersInOrder, respectPreviewFlags, fillSig))
            {
                return;
            }

            // Build per-layer object-id buckets for the layers that should
            // actually paint. Layers opted out of the preview contribute their
            // objects to the "restore" bucket below.
            var buckets = new List<(List<Guid> ids, System.Drawing.Color fill)>(layersInOrder.Count);
            var paintlessIds = new List<Guid>();
            var allSsIds = new List<Guid>();
            var layerFills = new Dictionary<string, System.Drawing.Color>();
            foreach (var layer in layersInOrder)
            {
                // Ids are gathered for every layer, including opted-out ones, so the first
                // snapshot covers objects that are not painted now. A layer that opts back in
                // later can then be painted without a fresh capture.
                var ids = SsCaptureEngine.GetLayerObjectIds(doc, layer.Name);
                allSsIds.AddRange(ids);
                // Per-layer preview opt-out: an excluded layer's objects go in
                // the "restore" bucket (their snapshotted original colors come
                // back) instead of getting painted.
                if (respectPreviewFlags && !layer.PreviewObject) { paintlessIds.AddRange(ids); continue; }
                // White is passed to FromHex as its fallback colour for MassFill.
                var fill = ColorHelper.FromHex(layer.MassFill, System.Drawing.Color.White);
                buckets.Add((ids, fill));
                // Only painted layers enter layerFills. PaintPending and the end-of-save repaint
                // read this map, so they never paint objects on opted-out layers.
                layerFills[layer.Name] = fill;
            }
            _lastLayerFills = layerFills;
            // ToDictionary throws on duplicate keys, so layer names must be unique here.
            _lastPerLayerSigs = layersInOrder.ToDictionary(l => l.Name, l => _LayerFillSig(l, respectPreviewFlags));

            // Dedupe in case an object is returned for two layers.
            allSsIds = allSsIds.Distinct().ToList();

            // This is set before any write so that hooks fired synchronously by these writes are
            // ignored. It is reset in finally so a throwing write cannot leave the hooks muted.
            _applyingOurOwnChanges = true;
            try
            {
                // The scope is disposed at the end of the try block, before finally clears the
                // flag. Events raised by restoring undo recording and Modified are therefore still
                // treated as our own.
                using var quiet = new SsPaintQuietScope(doc);
                // The snapshot is taken only on the first entry and before any write, so it holds
                // the user's values. Re-snapshotting on a later entry would capture our own paint
                // as the original.
                if (!_entered)
                {
                    _colorSnapshot = SsViewStyles.TakeColorSnapshot(doc, allSsIds);
                    _materialSourceSnapshot = SsViewStyles.TakeMaterialSourceSnapshot(doc, allSsIds);
                    // Material is forced from the layer only after its source was captured, so
                    // exit can put the previous source back.
                    SsViewStyles.ForceMaterialFromLayer(doc, allSsIds);
                    _entered = true;
                }
                else if (_colorSnapshot != null)
                {
                    // Objects that reached a mass layer since entry are captured before they are
                    // painted. Ids already in the snapshot keep their first captured value.
                    var newIds = allSsIds.Where(id => !_colorSnapshot.ContainsKey(id)).ToList();
                    if (newIds.Count > 0)
                    {
                        foreach (var kv in SsViewStyles.TakeColorSnapshot(doc, newIds)) _colorSnapshot[kv.Key] = kv.Value;
                        if (_materialSourceSnapshot != null)
                            foreach (var kv in SsViewStyles.TakeMaterialSourceSnapshot(doc, newIds)) _materialSourceSnapshot[kv.Key] = kv.Value;
                        SsViewStyles.ForceMaterialFromLayer(doc, newIds);
                    }
                }

                // Paint each layer's objects with its per-layer fill.
                foreach (var (ids, fill) in buckets)
                {
                    if (ids.Count > 0)
                        SsViewStyles.SetObjectColor(doc, ids, fill, suppressRedraw: false);
                }

                // Opted-out layers get their snapshotted colours back.
                if (paintlessIds.Count > 0 && _colorSnapshot != null)
                {
                    var paintlessValues = new Dictionary<Guid, (ObjectColorSource, System.Drawing.Color)>();
                    foreach (var id in paintlessIds)
                    {
                        if (_colorSnapshot.TryGetValue(id, out var v)) paintlessValues[id] = v;
                    }
                    if (paintlessValues.Count > 0)
                        SsViewStyles.RestoreColors(doc, paintlessValues, suppressRedraw: false);
                }
            }
            finally { _applyingOurOwnChanges = false; }

            // These are recorded only after the writes succeed. If a write throws, _paintDirty
            // stays true and the next call takes the full path again.
            _paintDirty = false;
            _lastFillSignature = fillSig;

            ReassertShadedMode(doc);
            try { doc.Views.Redraw(); } catch { }
        }
    }

    /// <summary>
    /// Restore every snapshotted mass object's pre-preview color + material
    /// source. Idempotent: a second call without a fresh EnterPreviewMode
    /// between does nothing.
    /// </summary>
    public static void ExitPreviewMode(RhinoDoc doc)
    {
        if (doc == null) return;
        // The claim is released before the _entered check, so exit always drops the "object"
        // claim, even when nothing was painted.
        RequestShadedMode(doc, OwnerObject, wanted: false);
        lock (_lock)
        {
            // A second exit finds _entered false and restores nothing. This is the idempotency the
            // summary relies on.
            if (!_entered) return;
            _applyingOurOwnChanges = true;
            try
            {
                using var quiet = new SsPaintQuietScope(doc);
                if (_colorSnapshot != null) SsViewStyles.RestoreColors(doc, _colorSnapshot, suppressRedraw: false);
                if (_materialSourceSnapshot != null) SsViewStyles.RestoreMaterialSource(doc, _materialSourceSnapshot);
            }
            catch (Exception ex) { DiagLog.Warn($"[LivePreviewState] restore failed: {ex.Message}"); }
            finally { _applyingOurOwnChanges = false; }

            // State is reset even when the restore threw and was logged. A failed restore is not
            // retried, and the snapshot is discarded.
            _colorSnapshot = null;
            _materialSourceSnapshot = null;
            _entered = false;
            // Dirty again so the next entry takes the full path and snapshots from scratch.
            _paintDirty = true;
            _lastFillSignature = null;
            _lastLayerFills = null;
            _lastPerLayerSigs = null;
            // A drain that is already scheduled then finds an empty queue, or sees _entered false
            // and returns.
            lock (_pendingPaint) _pendingPaint.Clear();

            try { doc.Views.Redraw(); } catch { }
        }
    }

    // ---- Snapshotted display-mode claim (the Cut 2.5 mutex, C2-2..C2-5) -----

    private static readonly object _shadedLock = new();
    private static readonly HashSet<string> _shadedModeOwners = new();
    private static readonly HashSet<string> _renderOwners = new();
    private static bool _masterWantsShaded = true;

    public const string OwnerObject = "object";
    public const string OwnerShadow = "shadow";

    /// <summary>
    /// A render claim alone turns shaded on. Otherwise the master toggle must be on and at least
    /// one plain owner present. For example, master off with only "shadow" holding a plain claim
    /// gives false.
    /// </summary>
    private static bool _EffectiveWantsShaded =>
        _renderOwners.Count > 0 || (_masterWantsShaded && _shadedModeOwners.Count > 0);

    /// <summary>
    /// Adds (<paramref name="wanted"/> true) or removes the owner's claim on Shaded
    /// mode, then re-applies via <see cref="_ApplyShadedMode"/> iff the set actually
    /// changed. <paramref name="forRender"/> = a render claim, which takes
    /// precedence over the master toggle; the owner's claim in the other set is
    /// always cleared.
    /// </summary>
    public static void RequestShadedMode(RhinoDoc doc, string owner, bool wanted, bool forRender = false)
    {
        if (doc == null) return;
        lock (_shadedLock)
        {
            var target = forRender ? _renderOwners : _shadedModeOwners;
            var other = forRender ? _shadedModeOwners : _renderOwners;
            // An owner is held in at most one of the two sets. Removing it from the other set
            // first lets a single call move a claim between plain and render.
            bool changed = other.Remove(owner);
            // The Add/Remove sits on the left of || so it always runs. With changed on the left, a
            // true value from the Remove above would short-circuit it and the claim would never be
            // added or removed.
            changed = (wanted ? target.Add(owner) : target.Remove(owner)) || changed;
            // The mode is re-applied only on an actual change, so repeating the same request does
            // not re-enter the mode.
            if (changed) _ApplyShadedMode(doc);
        }
    }

    /// <summary>End one render claim held by <paramref name="owner"/>, turning it
    /// into a plain shaded claim.</summary>
    public static void EndRenderClaim(RhinoDoc doc, string owner)
        => RequestShadedMode(doc, owner, wanted: true, forRender: false);

    /// <summary>Master pill toggle (C2-3, idempotent).</summary>
    public static void SetMasterWantsShadedMode(RhinoDoc doc, bool on)
    {
        if (doc == null) return;
        lock (_shadedLock)
        {
            if (_masterWantsShaded == on) return;
            _masterWantsShaded = on;
            if (on)
            {
                SsShadowDisplayModeManager.ReclaimReleasedViews(doc);
                return;
            }
            _ApplyShadedMode(doc);
        }
    }

    // ---- Save guard (C2-4) ---------------------------------------------------

    private static bool _saveSuspendedShaded;
    /// <summary>
    /// This counts repair attempts for the lifetime of the static. It is never decremented here, so
    /// HealMissingMode installs at most three times.
    /// </summary>
    private static int _saveHeals;

    // Cut 9: painted color + material source are stripped for the duration of
    // a save so preview colors are never saved into the model; the end of the
    // save repaints from the captured per-layer fills.
    private static bool _saveStripped;

    internal static void SuspendShadedModeForSave(RhinoDoc doc)
    {
        if (doc == null) return;
        lock (_shadedLock)
        {
            // The flag both blocks a second suspend and tells the resume whether the mode was on
            // before the save.
            if (_saveSuspendedShaded || !_EffectiveWantsShaded) return;
            _saveSuspendedShaded = true;
            SsShadowDisplayModeManager.ExitShadowMode(doc, true);
        }
    }

    internal static void ResumeShadedModeAfterSave(RhinoDoc doc)
    {
        if (doc == null) return;
        lock (_shadedLock)
        {
            if (!_saveSuspendedShaded) return;
            _saveSuspendedShaded = false;
            // If every claim was dropped during the save, the mode stays off.
            if (!_EffectiveWantsShaded) return;
            SsShadowDisplayModeManager.EnterShadowMode(doc);
        }
    }

    // If SS's display mode has gone missing (Modo off, or a new version replacing its
    // file so Rhino dropped it), put it back. Three tries per session — never a loop.
    internal static void HealMissingMode()
    {
        if (SsShadowDisplayModeManager.IsModeInstalled) return;
        if (_saveHeals >= 3)
        {
            DiagLog.Warn("[SS] Display mode still missing after " + _saveHeals
                + " repairs this session — leaving it to the panel's Reinstall.");
            return;
        }
        _saveHeals++;
        // An empty progress list means the install succeeded, as the log below reads it.
        var progress = SsDisplayModeInstaller.InstallIfMissing();
        DiagLog.Info(progress.Count == 0
            ? "[SS] Display mode had gone missing — reinstalled (repair " + _saveHeals + ")."
            : "[SS] Display mode had gone missing and could not be reinstalled: "
                + string.Join(", ", progress));
    }

    // Caller holds _shadedLock.
    private static void _ApplyShadedMode(RhinoDoc doc)
    {
        if (_EffectiveWantsShaded)
        {
            SsShadowDisplayModeManager.EnterShadowMode(doc);
            return;
        }
        SsShadowDisplayModeManager.ExitShadowMode(doc);
    }

    // Re-enters the shadow display mode when some claim wants it, healing a
    // missing mode first.
    private static void ReassertShadedMode(RhinoDoc doc)
    {
        if (doc == null) return;
        lock (_shadedLock)
        {
            // The heal runs only when some claim wants the mode, so nothing is installed while
            // nobody wants shaded.
            if (!_EffectiveWantsShaded) return;
            // Per-cycle self-heal
            HealMissingMode();
            SsShadowDisplayModeManager.EnterShadowMode(doc);
        }
    }

    /// <summary>
    /// Guard each save against SS's preview paint (Cut 9): on Begin, restore
    /// the snapshot colors + material source into the document (so the
    /// save path sees the user's real colours); on End, repaint from the
    /// captured per-layer fills.
    /// </summary>
    private static void OnBeginSaveDocument(object? sender, DocumentSaveEventArgs e)
    {
        // Display mode first (C2-4): it overrides the rendered colours, so mode-off
        // must precede the colour strip for the model view to show true backing.
        SuspendShadedModeForSave(e.Document);

        lock (_lock)
        {
            // With preview not entered, _saveStripped stays false. The End handler then skips the
            // repaint but still resumes the display mode.
            if (!_entered || _colorSnapshot == null || e.Document == null) return;
            _applyingOurOwnChanges = true;
            try
            {
                using var quiet = new SsPaintQuietScope(e.Document);
                SsViewStyles.RestoreColors(e.Document, _colorSnapshot, suppressRedraw: false);
                if (_materialSourceSnapshot != null)
                    SsViewStyles.RestoreMaterialSource(e.Document, _materialSourceSnapshot);
            }
            finally { _applyingOurOwnChanges = false; }
            _saveStripped = true;
            // (no redraw here — an inline Redraw during Save-As drove an
            // endless-repaint crash)
            DiagLog.Info("[LivePreviewState] save guard — paint stripped for save");
        }
    }

    private static void OnEndSaveDocument(object? sender, DocumentSaveEventArgs e)
    {
        // Display mode back on first (C2-4).
        ResumeShadedModeAfterSave(e.Document);

        lock (_lock)
        {
            // The flag is cleared before the remaining checks, so a later End cannot repaint from
            // a stale strip.
            if (!_saveStripped) return;
            _saveStripped = false;
            // Ids are re-read from the document per layer name, so objects added or removed during
            // the save follow current membership. Opted-out layers are absent from _lastLayerFills
            // and stay restored.
            if (!_entered || _lastLayerFills == null || e.Document == null) return;
            _applyingOurOwnChanges = true;
            try
            {
                using var quiet = new SsPaintQuietScope(e.Document);
                foreach (var (layerName, fill) in _lastLayerFills)
                {
                    var objs = SsCaptureEngine.GetLayerObjectIds(e.Document, layerName);
                    if (objs.Count == 0) continue;
                    // Re-assert MaterialFromLayer FIRST: per-object material
                    // overrides are exactly what killed the paint before
                    // (Cut 9 root cause), so the repaint must restore layer
                    // material too.
                    SsViewStyles.ForceMaterialFromLayer(e.Document, objs);
                    SsViewStyles.SetObjectColor(e.Document, objs, fill, suppressRedraw: false);
                }
            }
            finally { _applyingOurOwnChanges = false; }
            try { e.Document.Views.Redraw(); } catch { }
        }
    }

    /// <summary>The snapshot can no longer be trusted (undo / close / doc swap /
    /// full-doc state change) — mark dirty so the next EnterPreviewMode repaints.</summary>
    private static void DirtyPaint(string source)
    {
        // Our own writes and suppressed-event windows never mark dirty. _paintDirty is volatile
        // because it is written here without _lock.
        if (_applyingOurOwnChanges) return;
        if (Aperture.NodeGraph.Core.DocEventSuppression.IsActive) return;
        if (!_paintDirty) DiagLog.Info($"[LivePreviewState] paint dirtied by {source}");
        _paintDirty = true;
    }

    /// <summary>
    /// ReplaceRhinoObject: an operation that replaces one of our mass objects
    /// (attributes and geometry) in a single tick. When the layer or any
    /// paint field differs between the old and the new object, mark
    /// _paintDirty so the next EnterPreviewMode repaints from the live
    /// document; the replaced object is queued for a paint either way.
    /// </summary>
    private static void OnReplaceRhinoObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        var oldAttrs = e.OldRhinoObject?.Attributes;
        var newAttrs = e.NewRhinoObject?.Attributes;
        // Missing attributes on either side count as a change.
        if (oldAttrs == null || newAttrs == null
            || oldAttrs.LayerIndex != newAttrs.LayerIndex
            || oldAttrs.ColorSource != newAttrs.ColorSource
            || oldAttrs.ObjectColor.ToArgb() != newAttrs.ObjectColor.ToArgb()
            || oldAttrs.MaterialSource != newAttrs.MaterialSource)
            DirtyPaint("ReplaceRhinoObject");
        // Replace can keep the same Rhino GUID (undo/redo on geometry edit) —
        // paint the current object's guid, falling back to the old guid.
        if ((e.NewRhinoObject?.Id ?? e.OldRhinoObject?.Id) is Guid id) QueuePaint(id);
    }

    /// <summary>
    /// ModifyObjectAttributes hook. A change to the layer or to one of our
    /// paint fields (Color, ColorSource, MaterialSource) marks dirty. An
    /// object with a snapshot entry gets its snapshot refreshed so the user's
    /// edit is treated as the new base — otherwise the revert would write OUR
    /// pre-edit value back and clobber it. An object moved to another layer
    /// is queued for a paint.
    /// </summary>
    private static void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        var oldAttrs = e.OldAttributes;
        var newAttrs = e.NewAttributes;
        bool layerChanged = oldAttrs.LayerIndex != newAttrs.LayerIndex;
        // A layer move counts as a paint change because it can take an object onto or off a mass
        // layer.
        bool paintChanged = layerChanged
            || oldAttrs.ColorSource != newAttrs.ColorSource
            || oldAttrs.ObjectColor.ToArgb() != newAttrs.ObjectColor.ToArgb()
            || oldAttrs.MaterialSource != newAttrs.MaterialSource;
        if (paintChanged) DirtyPaint("ModifyObjectAttributes");

        // This runs whether or not paint fields changed, and it only overwrites entries for ids
        // already in the snapshot.
        RefreshSnapshotFromUserEdit(e);
        // An object moved onto an SS layer should pick up the fill too.
        // Queued so a burst of edits coalesces into one repaint pass.
        if (layerChanged) QueuePaint(e.RhinoObject.Id);
    }

    /// <summary>
    /// LayerTableEvent hook — a mass layer was renamed, parent-rerouted, or
    /// deleted out-of-band by a user. Renaming "SS::Polygon" to
    /// "SS::Polygon-1" means the layer filter no longer matches that layer.
    /// Mark dirty so the next EnterPreviewMode re-snapshots and repaints.
    /// Modifications that keep name and parent, sorting and current-layer
    /// changes are ignored.
    /// </summary>
    private static void OnLayerTableEvent(object? sender, LayerTableEventArgs e)
    {
        var evt = e.EventType;
        // Only a Modified event that keeps both name and parent is ignored. A Modified event
        // lacking either state falls through to the dirty-mark.
        if (evt == LayerTableEventType.Modified
            && e.OldState != null && e.NewState != null
            && e.OldState.Name == e.NewState.Name
            && e.OldState.ParentLayerId == e.NewState.ParentLayerId)
            return;
        if (evt == LayerTableEventType.Sorted
            || evt == LayerTableEventType.Current) return;

        DirtyPaint($"LayerTableEvent:{evt}");
    }

    /// <summary>
    /// Update <see cref="_colorSnapshot"/> + <see cref="_materialSourceSnapshot"/>
    /// for a single object the user edited (our own writes are wrapped in
    /// <see cref="_applyingOurOwnChanges"/> and skipped). No-op for objects we
    /// don't have a snapshot entry for.
    /// </summary>
    private static void RefreshSnapshotFromUserEdit(RhinoModifyObjectAttributesEventArgs e)
    {
        // This is a cheap check outside the lock. It is repeated inside because _entered can
        // change in between.
        if (_applyingOurOwnChanges || !_entered) return;
        if (Aperture.NodeGraph.Core.DocEventSuppression.IsActive) return;
        lock (_lock)
        {
            if (!_entered) return;
            var id = e.RhinoObject.Id;
            if (_colorSnapshot != null && _colorSnapshot.ContainsKey(id))
            {
                _colorSnapshot[id] = (e.NewAttributes.ColorSource, e.NewAttributes.ObjectColor);
            }
            if (_materialSourceSnapshot != null && _materialSourceSnapshot.ContainsKey(id))
            {
                _materialSourceSnapshot[id] = e.NewAttributes.MaterialSource;
            }
        }
    }

    /// <summary>
    /// Queue one mass object for repaint and make sure the idle drain is
    /// hooked. A burst of events coalesces into one repaint pass. No-op when
    /// the preview isn't active or one of our own writes is running.
    /// </summary>
    private static void QueuePaint(Guid id)
    {
        if (!_entered || _applyingOurOwnChanges) return;
        if (Aperture.NodeGraph.Core.DocEventSuppression.IsActive) return;
        bool needWakeup;
        lock (_pendingPaint)
        {
            _pendingPaint.Add(id);
            // _idleHooked is set under the same lock as the queue, so concurrent callers subscribe
            // Idle once per batch.
            needWakeup = !_idleHooked;
            _idleHooked = true;
        }
        if (needWakeup)
        {
            RhinoApp.Idle += PaintPendingOnIdle;
            // C2-6: Rhino may idle rarely, so also wake the drain on the UI
            // thread after a short delay.
            System.Threading.Tasks.Task.Delay(1).ContinueWith(_ =>
            {
                try { RhinoApp.InvokeOnUiThread(new Action(PaintPending)); }
                catch { }
            });
        }
    }

    private static void PaintPendingOnIdle(object? sender, EventArgs e) => PaintPending();

    private static void PaintPending()
    {
        // Unsubscribing first makes each wakeup drain at most once.
        RhinoApp.Idle -= PaintPendingOnIdle;
        List<Guid> ids;
        lock (_pendingPaint)
        {
            // The queue is copied and cleared under its own lock and painted outside it, so events
            // raised while painting start a new batch.
            ids = _pendingPaint.ToList();
            _pendingPaint.Clear();
            _idleHooked = false;
        }
        var doc = RhinoDoc.ActiveDoc;
        lock (_lock)
        {
            if (!_entered || doc == null || _lastLayerFills == null || ids.Count == 0) return;
            // Group the queued objects by their CURRENT layer fill so each
            // distinct fill is one batch.
            var byFill = new Dictionary<System.Drawing.Color, List<Guid>>();
            foreach (var id in ids)
            {
                var ro = doc.Objects.FindId(id);
                if (ro == null) continue;
                var layer = doc.Layers[ro.Attributes.LayerIndex];
                // Objects whose layer FullPath is not a key of _lastLayerFills are skipped. This
                // covers opted-out and non-mass layers.
                if (layer == null || !_lastLayerFills.TryGetValue(layer.FullPath, out var fill)) continue;
                if (!byFill.TryGetValue(fill, out var bucket)) byFill[fill] = bucket = new List<Guid>();
                bucket.Add(id);
            }
            if (byFill.Count == 0) return;
            _applyingOurOwnChanges = true;
            try
            {
                using var quiet = new SsPaintQuietScope(doc);
                // If a queued object was NOT in the paint snapshot (e.g.
                // user-added on an SS layer), snapshot it now so the revert
                // restores it to its own pre-SS state instead of leaving the
                // new colour behind.
                var newIds = byFill.Values.SelectMany(v => v)
                    .Where(id => _colorSnapshot == null || !_colorSnapshot.ContainsKey(id))
                    .ToList();
                if (newIds.Count > 0 && _colorSnapshot != null)
                {
                    var freshColors = SsViewStyles.TakeColorSnapshot(doc, newIds);
                    foreach (var kv in freshColors) _colorSnapshot[kv.Key] = kv.Value;
                    var freshMats = SsViewStyles.TakeMaterialSourceSnapshot(doc, newIds);
                    foreach (var kv in freshMats) _materialSourceSnapshot![kv.Key] = kv.Value;
                    SsViewStyles.ForceMaterialFromLayer(doc, newIds);
                }
                foreach (var (fill, bucket) in byFill)
                    SsViewStyles.SetObjectColor(doc, bucket, fill, suppressRedraw: false);
            }
            finally { _applyingOurOwnChanges = false; }
            try { doc.Views.Redraw(); } catch { }
        }
    }

    // --------------------------------------------------------- Cut 9 helpers

    /// <summary>Per-layer fill signature — the respect rule (per-layer preview opt-out)
    /// is part of the cache contract.</summary>
    private static string _LayerFillSig(SsMassLayer l, bool respectPreviewFlags)
        => l.MassFill + ":" + ((respectPreviewFlags && !l.PreviewObject));

    /// <summary>
    /// Cut 9 incremental repaint (C2-6/C2-7): when paint is live and the layer SET
    /// is unchanged, repaint only the layers whose effective fill changed instead
    /// of nuking and re-applying the whole set (the full-repaint flicker world).
    /// Returns false (full path) on any case that isn't exactly "same set, some
    /// fills changed". Caller holds _lock.
    /// </summary>
    private static bool TryIncrementalRepaint(RhinoDoc doc, IReadOnlyList<SsMassLayer> layersInOrder,
        bool respectPreviewFlags, string fillSig)
    {
        if (!_entered || _paintDirty || _lastPerLayerSigs == null) return false;
        // A different layer count means the set changed, so the full path runs.
        if (_lastPerLayerSigs.Count != layersInOrder.Count) return false;
        var changed = new List<SsMassLayer>();
        foreach (var layer in layersInOrder)
        {
            if (!_lastPerLayerSigs.TryGetValue(layer.Name, out var sig)) return false; // layer set changed
            if (sig != _LayerFillSig(layer, respectPreviewFlags)) changed.Add(layer);
        }
        // Equal per-layer signatures with a different overall signature, such as reordered layers,
        // return false so the full path runs.
        if (changed.Count == 0) return false;
        _applyingOurOwnChanges = true;
        try
        {
            using var quiet = new SsPaintQuietScope(doc);
            foreach (var layer in changed)
            {
                var objs = SsCaptureEngine.GetLayerObjectIds(doc, layer.Name);
                // The signature is updated even for an empty layer, so that layer is not reported
                // as changed again.
                _lastPerLayerSigs[layer.Name] = _LayerFillSig(layer, respectPreviewFlags);
                if (objs.Count == 0) continue;
                if (respectPreviewFlags && !layer.PreviewObject)
                {
                    // Newly excluded → revert to snapshotted original colours.
                    if (_colorSnapshot != null)
                    {
                        var dict = new Dictionary<Guid, (ObjectColorSource, System.Drawing.Color)>();
                        foreach (var id in objs)
                            if (_colorSnapshot.TryGetValue(id, out var v)) dict[id] = v;
                        if (dict.Count > 0) SsViewStyles.RestoreColors(doc, dict, suppressRedraw: false);
                    }
                    // Removing the fill stops PaintPending and the end-of-save repaint from
                    // painting this layer.
                    _lastLayerFills?.Remove(layer.Name);
                    continue;
                }
                // No snapshot capture here — the layer's objects were
                // snapshotted when the preview was entered.
                var fill = ColorHelper.FromHex(layer.MassFill, System.Drawing.Color.White);
                SsViewStyles.SetObjectColor(doc, objs, fill, suppressRedraw: false);
                if (_lastLayerFills != null) _lastLayerFills[layer.Name] = fill;
            }
        }
        finally { _applyingOurOwnChanges = false; }
        // _paintDirty is left false, so an unchanged next call takes the fast path.
        _lastFillSignature = fillSig;
        DiagLog.Info($"[LivePreviewState] incremental fill repaint — {changed.Count} layer(s)");
        // Shaded-mode self-heal reasserts (the repaint alone cannot touch the mode).
        ReassertShadedMode(doc);
        try { doc.Views.Redraw(); } catch { }
        return true;
    }

    /// <summary>
    /// Quiet-mutation scope (Cut 9): turns undo recording off for the scope,
    /// then restores <c>UndoRecordingEnabled</c> AND, when the doc wasn't
    /// dirty going in, clears the <c>Modified</c> flag, so our paint leaves
    /// no undo step and no dirty marker the user never asked for.
    /// </summary>
    private sealed class SsPaintQuietScope : IDisposable
    {
        private readonly RhinoDoc _doc;
        private readonly bool _undoWas;
        private readonly bool _wasModified;
        public SsPaintQuietScope(RhinoDoc doc)
        {
            _doc = doc;
            _undoWas = doc.UndoRecordingEnabled;
            // Modified is read before undo recording is touched, so the clean or dirty state going
            // in is what Dispose restores.
            _wasModified = doc.Modified;
            doc.UndoRecordingEnabled = false;
        }
        public void Dispose()
        {
            try { _doc.UndoRecordingEnabled = _undoWas; } catch { }
            // Modified is cleared only when the document was clean going in. A document that was
            // already dirty stays dirty.
            try { if (!_wasModified) _doc.Modified = false; } catch { }
        }
    }
}
