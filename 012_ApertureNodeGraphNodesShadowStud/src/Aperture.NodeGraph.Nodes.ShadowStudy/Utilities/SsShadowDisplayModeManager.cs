using Aperture.Core;
using Aperture.NodeGraph.Core;
using Rhino;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Manages the custom 'ShadowShaded' display mode. <see cref="EnterShadowMode"/> switches each open viewport
/// to the mode once, remembering the display mode it held before; <see cref="ExitShadowMode"/> restores those
/// prior modes.
/// <para>
/// A 400ms idle watcher follows the user: a view switched away from 'ShadowShaded' is released
/// (<see cref="DetectAndReleaseDrift"/>) and is not stamped again until it is reclaimed; a released view the user
/// switches back to 'ShadowShaded' is taken over again (<see cref="ReclaimSelfHealedViews"/>).
/// <see cref="ForceReapply"/> and <see cref="ReclaimReleasedViews"/> let a caller stamp views deliberately.
/// </para>
/// </summary>
internal static class SsShadowDisplayModeManager
{
    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by the view's runtime serial number. A value of Guid.Empty means the view is forgotten
    /// on exit without changing its mode.
    /// </summary>
    private static readonly Dictionary<uint, Guid> _previousModeByView = new();

    /// <summary>
    /// Views the user switched away from 'ShadowShaded', keyed by the view's runtime serial number, with
    /// a readable label ("name (mode)"). Such views are left alone by <see cref="EnterShadowMode"/>.
    /// </summary>
    private static readonly Dictionary<uint, string> _driftReleased = new();

    private static bool _watcherHooked;
    private static long _lastPollTicks;

    /// <summary>Minimum interval between two idle passes of the drift watcher.</summary>
    private const int PollIntervalMs = 400;

    /// <summary>
    /// Whether the mode was installed at the previous idle pass; null before the first pass.
    /// A change triggers a form refresh.
    /// </summary>
    private static bool? _lastInstalled;

    static SsShadowDisplayModeManager()
    {
        var context = AssemblyLoadContext.GetLoadContext(typeof(SsShadowDisplayModeManager).Assembly);
        if (context != null)
        {
            // Managed viewports are returned to their prior modes before the plugin's code goes
            // away.
            context.Unloading += _ =>
            {
                RestoreAll();
            };
        }
    }

    /// <summary>
    /// Switches every open viewport that is not yet managed and not released by the user to
    /// 'ShadowShaded', remembering its prior display mode. Does nothing when the mode is not installed.
    /// </summary>
    /// <param name="doc">The document to sweep its open viewports.</param>
    /// <param name="suppressRedraw">True to skip the redraw after switching.</param>
    public static void EnterShadowMode(RhinoDoc doc, bool suppressRedraw = false)
    {
        if (doc == null) return;
        var shadowMode = DisplayModeDescription.FindByName("ShadowShaded");
        if (shadowMode == null) return;
        EnsureDriftWatcher();

        lock (_lock)
        {
            var appliedAny = false;
            foreach (var view in doc.Views)
            {
                var viewport = view.ActiveViewport;
                if (viewport == null) continue;
                var viewSn = view.RuntimeSerialNumber;
                if (_previousModeByView.ContainsKey(viewSn)) continue; // already ours — never re-capture the SS mode as "previous"
                if (_driftReleased.ContainsKey(viewSn)) continue; // the user changed it away — leave the view as they chose
                var priorMode = viewport.DisplayMode;
                // Storing ShadowShaded as the target would leave the view unchanged on exit, so
                // the neutral mode is recorded instead.
                if (priorMode?.Id == shadowMode.Id)
                {
                    // Already ShadowShaded: never store it as a restore target.
                    _previousModeByView[viewSn] = NeutralModeId();
                    continue; // already SS — nothing to stamp
                }

                // A viewport with no display mode gets Guid.Empty, so exit forgets it without
                // switching it.
                _previousModeByView[viewSn] = priorMode?.Id ?? Guid.Empty;
                viewport.DisplayMode = shadowMode;
                appliedAny = true;
            }

            if (appliedAny && !suppressRedraw) Redraw(doc);
        }
    }

    /// <summary>
    /// Restores every managed viewport to the display mode it held before <see cref="EnterShadowMode"/>
    /// and forgets it.
    /// </summary>
    /// <param name="doc">The document hosting the views to restore.</param>
    /// <param name="suppressRedraw">True to skip the redraw after restoring.</param>
    public static void ExitShadowMode(RhinoDoc doc, bool suppressRedraw = false)
    {
        if (doc == null) return;
        lock (_lock)
        {
            var restoredAny = false;
            foreach (var view in doc.Views)
            {
                var sn = view.RuntimeSerialNumber;
                if (!_previousModeByView.TryGetValue(sn, out var priorId)) continue;
                // The entry is removed before the checks below, so a view whose prior mode is gone
                // is still forgotten rather than retried.
                _previousModeByView.Remove(sn);

                var viewport = view.ActiveViewport;
                if (viewport == null || priorId == Guid.Empty) continue;
                var prior = DisplayModeDescription.GetDisplayMode(priorId);
                if (prior == null) continue; // mode uninstalled — nothing to restore

                viewport.DisplayMode = prior;
                restoredAny = true;
            }

            if (restoredAny && !suppressRedraw) Redraw(doc);
        }
    }

    /// <summary>
    /// The fallback restore target used when a view's prior mode was already 'ShadowShaded'.
    /// </summary>
    /// <returns><see cref="Guid.Empty"/> when even 'Shaded' is absent.</returns>
    private static Guid NeutralModeId() =>
        DisplayModeDescription.FindByName("Shaded")?.Id ?? Guid.Empty;

    /// <summary>Redraws the document's views, ignoring failures.</summary>
    private static void Redraw(RhinoDoc doc)
    {
        try { doc.Views.Redraw(); } catch { /* no shell around — mode change still took */ }
    }

    /// <summary>
    /// Restores the managed viewports of the active document when the plugin unloads. During a shell
    /// teardown <see cref="RhinoDoc.ActiveDoc"/> can be null; the restore is then a no-op.
    /// </summary>
    private static void RestoreAll()
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null) ExitShadowMode(doc);
        }
        catch { }
    }

    // ---------------------------------------------------------------------
    // Viewport-change watcher
    // ---------------------------------------------------------------------

    /// <summary>
    /// Hooks the idle watcher once per session.
    /// </summary>
    private static void EnsureDriftWatcher()
    {
        if (_watcherHooked) return;
        _watcherHooked = true;
        // The handler is never unhooked; it returns early while nothing is managed or released.
        RhinoApp.Idle += OnIdlePollDrift;
    }

    /// <summary>
    /// Idle pass, at most every <see cref="PollIntervalMs"/>: sweeps drifted and self-healed views and
    /// requests a form refresh when anything changed, including the mode's installed state.
    /// </summary>
    private static void OnIdlePollDrift(object sender, System.EventArgs e)
    {
        var now = Environment.TickCount64;
        // TickCount64 is monotonic milliseconds. Since _lastPollTicks starts at 0, the first idle
        // pass always runs.
        if (now - _lastPollTicks < PollIntervalMs) return;
        _lastPollTicks = now;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var installed = IsModeInstalled;
        bool changed, quiet;
        // Before the first pass the value is null, so the first pass always counts as a change and
        // refreshes the form.
        changed = _lastInstalled != installed;
        _lastInstalled = installed;
        lock (_lock)
        {
            quiet = _previousModeByView.Count == 0 && _driftReleased.Count == 0;
        }
        if (!quiet && installed)
        {
            // Drift runs before reclaim: a view released in this pass is not ShadowShaded, so
            // reclaim can't take it back in the same pass. The |= operator evaluates both calls
            // every time.
            changed |= DetectAndReleaseDrift(doc).Count > 0;
            changed |= ReclaimSelfHealedViews(doc);
        }

        if (changed)
        {
            // A failed refresh is only logged, so an exception never escapes the idle handler.
            try { GraphRefreshNotifier.RequestFormRefresh(); }
            catch (Exception ex) { DiagLog.Warn($"[SS] drift refresh failed: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Takes back released views that the user switched to 'ShadowShaded' again; their restore target
    /// becomes the neutral mode.
    /// </summary>
    /// <returns>True when at least one view was reclaimed.</returns>
    private static bool ReclaimSelfHealedViews(RhinoDoc doc)
    {
        var shadowMode = DisplayModeDescription.FindByName("ShadowShaded");
        if (shadowMode == null) return false;

        var reclaimedAny = false;
        lock (_lock)
        {
            if (_driftReleased.Count == 0) return false;
            foreach (var view in doc.Views)
            {
                var viewport = view.ActiveViewport;
                if (viewport == null) continue;
                var viewSn = view.RuntimeSerialNumber;
                if (!_driftReleased.ContainsKey(viewSn)) continue;
                if (viewport.DisplayMode?.Id != shadowMode.Id) continue;
                _driftReleased.Remove(viewSn);
                // The view's mode before the user picked ShadowShaded again is unknown, so the
                // neutral mode becomes its restore target.
                _previousModeByView[viewSn] = NeutralModeId();
                reclaimedAny = true;
            }
        }

        return reclaimedAny;
    }

    /// <summary>Whether the 'ShadowShaded' display mode is installed.</summary>
    public static bool IsModeInstalled => DisplayModeDescription.FindByName("ShadowShaded") != null;

    /// <summary>
    /// The drift sweep: every managed view that no longer shows 'ShadowShaded' is released — forgotten
    /// as managed and recorded as released by the user.
    /// </summary>
    /// <returns>Labels of the views released; empty ⇒ nothing drifted.</returns>
    public static IReadOnlyList<string> DetectAndReleaseDrift(RhinoDoc doc)
    {
        if (doc == null) return Array.Empty<string>();
        var shadowMode = DisplayModeDescription.FindByName("ShadowShaded");
        if (shadowMode == null) return Array.Empty<string>();

        var released = new List<string>();
        lock (_lock)
        {
            foreach (var view in doc.Views)
            {
                var viewport = view.ActiveViewport;
                if (viewport == null) continue;
                var currentSn = view.RuntimeSerialNumber;
                if (!_previousModeByView.ContainsKey(currentSn)) continue; // not ours — leave it alone
                if (viewport.DisplayMode?.Id == shadowMode.Id) continue; // still ours
                _previousModeByView.Remove(currentSn);
                // Example: "Top (Wireframe)". A missing name or mode falls back to placeholder
                // text.
                var viewLabel = (viewport.Name ?? "A viewport") + " (" + (viewport.DisplayMode?.EnglishName ?? "unknown mode") + ")";
                _driftReleased[currentSn] = viewLabel;
                released.Add(viewLabel);
            }
        }

        return released;
    }

    /// <summary>Labels of the views the user switched away from 'ShadowShaded'.</summary>
    public static IReadOnlyList<string> ReleasedViewLabels
    {
        get
        {
            lock (_lock)
            {
                // A copy is returned so callers can enumerate it without holding the lock.
                return _driftReleased.Values.ToList();
            }
        }
    }

    /// <summary>
    /// Forgets all managed and released views and stamps every viewport again.
    /// </summary>
    public static void ForceReapply(RhinoDoc doc)
    {
        if (doc == null) return;
        lock (_lock)
        {
            // Restore targets are discarded. Views already in ShadowShaded are re-captured with
            // the neutral target, and all others record their current mode.
            _previousModeByView.Clear();
            _driftReleased.Clear();
        }

        // EnterShadowMode takes the lock itself, so it is called after the clear has been
        // released.
        EnterShadowMode(doc);
    }

    /// <summary>
    /// Forgets the released views so that they are stamped again.
    /// </summary>
    public static void ReclaimReleasedViews(RhinoDoc doc)
    {
        if (doc == null) return;
        lock (_lock)
        {
            // Only released views are forgotten; managed views keep their original restore
            // targets.
            _driftReleased.Clear();
        }

        EnterShadowMode(doc);
    }
}
