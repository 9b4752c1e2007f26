using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Hides hidden-cutaway layers' <i>scene</i> geometry while the viewport is in the
/// ShadowShaded display mode.
///
/// <para><b>What this does.</b> PreDraw-suppresses any object whose layer is currently
/// flagged as a cutaway, but ONLY while the viewport's display mode is exactly
/// «ShadowShaded» — every other mode, including the user's normal shaded views,
/// is left untouched.</para>
/// <para>The layer set is refreshed whenever the layer list is handed in (<see cref="Set"/>)
/// rather than re-queried per object — PreDraw is far too hot a path for that.</para>
/// <para><b>Activation.</b> Enabled when the type is first used, and disabled on assembly
/// unload. With no cutaway layer, <see cref="PreDrawObject"/> bails on the first check.</para>
/// </summary>
internal sealed class SsGhostCullConduit : DisplayConduit
{
    public static readonly SsGhostCullConduit Instance = new();

    // A previous load can survive in a collectible context. See SsConduitGeneration.
    private static readonly object _generation = SsConduitGeneration.Claim(nameof(SsGhostCullConduit));

    static SsGhostCullConduit()
    {
        Instance.Enabled = true;

        // Clear the layer set on teardown so culling does not persist.
        NodeConduitRegistry.RegisterTeardown(Instance.Clear);

        var alc = AssemblyLoadContext.GetLoadContext(typeof(SsGhostCullConduit).Assembly);
        if (alc is not null)
            alc.Unloading += _ => { try { Instance.Enabled = false; } catch { /* engine already torn down */ } Instance.Clear(); };
    }

    /// <summary>
    /// Layer indexes currently flagged as cutaways, recomputed whenever a new layer list is
    /// pushed (see <see cref="Set"/>).
    /// </summary>
    private readonly object _lock = new();
    private HashSet<int> _ghostLayers = new();

    // Diagnostics: per-frame cull count (logged only when it CHANGES, so the log stays a state
    // trail), and whether the viewport's display mode matched.
    private int _culledThisPass;
    private int _seenThisPass;                    // objects offered this frame
    private bool? _lastModeMatch;                 // null = never asked
    private int _lastReported = -1;
    private static Guid _shadedId = Guid.Empty;

    /// <summary>
    /// Replace the cutaway layer set; the actual suppression runs in <see cref="PreDrawObject"/>.
    /// </summary>
    public void Set(IEnumerable<SsMassLayer>? layers, RhinoDoc? doc)
    {
        var ghostIndexes = new HashSet<int>();
        if (layers is not null && doc is not null)
        {
            foreach (var l in layers)
            {
                if (l is null || !l.IsCutaway || string.IsNullOrEmpty(l.Name)) continue;
                var idx = doc.Layers.FindByFullPath(l.Name, -1);
                if (idx >= 0) ghostIndexes.Add(idx);
            }
        }

        lock (_lock)
        {
            if (_ghostLayers.SetEquals(ghostIndexes)) return;     // nothing changed
            _ghostLayers = ghostIndexes;
        }
        DiagLog.Info($"[GhostCull] tracking {ghostIndexes.Count} hidden layer(s)");
        _lastReported = -1;             // set changed — make sure the next frame's count is logged
        doc?.Views.Redraw();            // the state changed — the next PreDraw pass needs to see it
    }

    /// <summary>Clear the set entirely.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            if (_ghostLayers.Count == 0) return;
            _ghostLayers = new HashSet<int>();
        }
    }

    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        _seenThisPass++;

        HashSet<int> set;
        lock (_lock) { if (_ghostLayers.Count == 0) return; set = _ghostLayers; }

        // ONLY in the ShadowShaded view mode — every other mode is left exactly as Rhino draws it.
        if (!InShadowShadedMode(e)) return;

        // Match on the object's layer index, so no per-object name lookup happens here.
        var ro = e.RhinoObject;
        if (ro is null) return;
        if (set.Contains(ro.Attributes.LayerIndex))
        {
            e.DrawObject = false;
            _culledThisPass++;
        }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        int culled = _culledThisPass, seen = _seenThisPass;
        _culledThisPass = 0;
        _seenThisPass = 0;
        if (culled == _lastReported) return;          // count unchanged — a steady state stays out of the log
        _lastReported = culled;
        DiagLog.Info($"[GhostCull] redraw: {seen} object(s) offered, {culled} hidden" +
                     $" (mode match: {(Instance._lastModeMatch?.ToString() ?? "never asked")})");
    }

    private static bool InShadowShadedMode(DrawObjectEventArgs e)
    {
        if (_shadedId == Guid.Empty)
        {
            var desc = DisplayModeDescription.FindByName("ShadowShaded");
            if (desc is null) return false;   // mode not registered — nothing to cull against
            _shadedId = desc.Id;
        }
        // Compare the viewport's display mode id with the ShadowShaded mode; log only when the
        // answer changes.
        bool match = e.Viewport?.DisplayMode?.Id is { } id && id == _shadedId;
        if (Instance._lastModeMatch != match)
        {
            Instance._lastModeMatch = match;
            DiagLog.Info($"[GhostCull] viewport is {(match ? "" : "NOT ")}in ShadowShaded" +
                         $"{(match ? "" : $" ({e.Viewport?.DisplayMode?.EnglishName ?? "unknown"})")}{(match ? "" : " — culling nothing")}");
        }
        return match;
    }
}

/// <summary>
/// Tripwire for a ghost layer that still carries a shadow opacity: a ghost paints no fill, so
/// such a layer means an enforcement point was bypassed.
/// </summary>
public static class SsGhostInvariant
{
    private static readonly object _lock = new();
    private static readonly HashSet<string> _reported = new();

    /// <summary>
    /// Count of <see cref="Check"/> hits since launch, so a capture tells you whether this
    /// tripwire ever fired without grepping the log.
    /// </summary>
    public static int Violations { get; private set; }

    /// <summary>
    /// True when <paramref name="layer"/> is a ghost that still has a shadow opacity. Logs ONCE
    /// per (composer, layer) so a flagged layer does not flood, but COUNTS every hit.
    /// </summary>
    public static bool Check(SsMassLayer layer, string composer)
    {
        if (layer is null || !layer.Ghost || layer.ShadowOpacity <= 0) return false;

        lock (_lock)
        {
            Violations++;
            if (!_reported.Add(composer + "\0" + layer.Name)) return true;
        }

        DiagLog.Warn($"[GhostInvariant] {composer}: layer '{layer.Name}' is a ghost with " +
                     $"ShadowOpacity {layer.ShadowOpacity} — a ghost paints no fill, so an " +
                     $"enforcement point was bypassed and this layer's shadow is being attributed " +
                     $"to someone else. See specs/ghost-behaviour-separation.md §2.");
        return true;
    }

    internal static void ResetForTests()
    {
        lock (_lock)
        {
            _reported.Clear();
            Violations = 0;
        }
    }
}
