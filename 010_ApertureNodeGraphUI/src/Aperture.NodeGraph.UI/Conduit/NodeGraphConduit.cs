using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Runtime;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

// System.Drawing.Color used throughout
using Color = System.Drawing.Color;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Viewport display conduit that draws the live output geometry of all executed nodes.
/// Geometry coloring is derived deterministically from each node's FlatId — no shared
/// mutable state, so concurrent viewports render independently correct colors.
///
/// Passes per geometry item:
///   1. Shaded    — drawn at configurable opacity
///   2. Wires     — edges and isocurves
///   3. Annotations — dimensions, text, leaders
/// </summary>
public sealed class NodeGraphConduit : DisplayConduit
{
    /// <summary>
    /// Error state overrides both the palette color and the selection highlight in every pass.
    /// </summary>
    private static readonly Color ErrorColor = Color.Red;
    private static readonly Color SelectionHighlightColor = Color.FromArgb(255, 170, 50);

    private static readonly Color[] Palette =
    [
        Color.FromArgb(255, 100, 100),
        Color.FromArgb(100, 255, 100),
        Color.FromArgb(100, 150, 255),
        Color.FromArgb(255, 200, 100),
        Color.FromArgb(200, 100, 255),
        Color.FromArgb(100, 255, 255),
        Color.FromArgb(255, 100, 200),
        Color.FromArgb(255, 255, 100),
        Color.FromArgb(150, 255, 200),
        Color.FromArgb(200, 200, 200)
    ];

    /// <summary>
    /// Sums characters with a multiply-by-31 hash instead of string.GetHashCode, which .NET
    /// randomizes per process, so an ID keeps the same color across sessions. Example: "ab" gives
    /// 97, then 97*31+98 = 3105, and 3105 % 10 = 5, so Palette[5]. Null or empty IDs always map to
    /// Palette[0].
    /// </summary>
    public static Color ColorForNodeId(string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId)) return Palette[0];
        int hash = 0;
        foreach (char c in nodeId)
            hash = hash * 31 + c;
        int index = Math.Abs(hash) % Palette.Length;
        return Palette[index];
    }

    private readonly GraphRuntime _runtime;

    /// <summary>Semi-transparent shaded opacity (0–1). Default 0.85.</summary>
    public double DisplayOpacity { get; set; } = 0.85;

    // Node ID of the hovered port dot (for isolated wire display).
    private string? _hoveredPortNodeId;
    private string? _hoveredPortName;
    private HashSet<string> _selectedNodeIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Interval of the simulation tick in milliseconds. While any simulation is active,
    /// the conduit calls <see cref="GraphRuntime.TickSimulations"/> on the UI thread.
    /// The interval defaults to 33 ms (~30 fps) and is adjustable.
    /// </summary>
    public double SimulationInterval { get; set; } = 33.0;

    private System.Timers.Timer? _simTimer;
    private bool _disposed;
    private Rhino.Geometry.BoundingBox _cachedBounds = Rhino.Geometry.BoundingBox.Empty;

    public NodeGraphConduit(GraphRuntime runtime)
    {
        _runtime = runtime;
        _runtime.StateChanged += OnStateChanged;
    }

    public void Dispose()
    {
        // Set first so SetHoveredPort and SetSelectedNodes stop scheduling redraws while teardown
        // runs.
        _disposed = true;
        StopSimulationTimer();
        _runtime.StateChanged -= OnStateChanged;
        Enabled = false;
    }

    /// <summary>
    /// Sets the hovered port dot so the conduit draws isolated geometry for that output.
    /// </summary>
    public void SetHoveredPort(string? flatNodeId, string? portName)
    {
        if (_disposed) return;
        _hoveredPortNodeId = flatNodeId;
        _hoveredPortName = portName;
        RedrawOnUiThread();
    }

    /// <summary>
    /// Sets the set of selected node IDs for selection highlighting
    /// and recomputes the cached bounding box.
    /// </summary>
    public void SetSelectedNodes(IEnumerable<string> nodeIds)
    {
        if (_disposed) return;
        // Builds a fresh ordinal set rather than mutating the current one, so later changes to the
        // caller's collection don't affect drawing.
        _selectedNodeIds = new HashSet<string>(nodeIds, StringComparer.Ordinal);
        // Bounds are cached because CalculateBoundingBox runs on every redraw. They must be
        // recomputed whenever selection or runtime state changes.
        _cachedBounds = ComputeBounds();
        RedrawOnUiThread();
    }

    /// <summary>
    /// Zooms to selected node outputs, or all outputs if nodeIds is null or empty.
    /// Returns false if no geometry outputs exist or no active viewport could be resolved.
    /// </summary>
    public bool ZoomToGeometry(IReadOnlySet<string>? nodeIds = null)
    {
        var bbox = Rhino.Geometry.BoundingBox.Empty;

        if (nodeIds != null && nodeIds.Count > 0)
        {
            foreach (var (_, _, geo) in _runtime.GetSelectedGeometryOutputs(nodeIds))
            {
                bbox.Union(GeometryDrawer.GetBounds(geo));
            }
        }
        else
        {
            foreach (var (_, _, geo) in _runtime.GetAllGeometryOutputs())
            {
                bbox.Union(GeometryDrawer.GetBounds(geo));
            }
        }

        // An Empty box stays invalid when no output contributed bounds.
        if (!bbox.IsValid)
        {
            // Nothing to zoom
            return false;
        }

        // Apply 7% margin so geometry doesn't touch viewport edges
        double margin = bbox.Diagonal.Length * 0.07;
        // Inflate grows each side by the margin. A diagonal of 100 adds 7 units in every
        // direction.
        bbox.Inflate(margin);

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return false;

        var view = doc.Views.ActiveView;
        if (view == null) return false;

        view.ActiveViewport.ZoomBoundingBox(bbox);
        doc.Views.Redraw();
        return true;
    }

    // ── Redraw helper ─────────────────────────────────────────────
    private static void RedrawOnUiThread()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        // State changes may arrive off the UI thread, and viewport redraws must run on it.
        if (RhinoApp.InvokeRequired)
            RhinoApp.InvokeOnUiThread(() => doc.Views.Redraw());
        else
            doc.Views.Redraw();
    }

    private void OnStateChanged()
    {
        _cachedBounds = ComputeBounds();
        RedrawOnUiThread();

        // (Re)start simulation timer when simulations are active
        if (_runtime.HasActiveSimulations && _simTimer == null)
            StartSimulationTimer();
        else if (!_runtime.HasActiveSimulations && _simTimer != null)
            StopSimulationTimer();
    }

    private void StartSimulationTimer()
    {
        if (_simTimer != null) return;
        // The interval is read only here. Changing SimulationInterval takes effect only the next
        // time the timer starts.
        _simTimer = new System.Timers.Timer(SimulationInterval);
        _simTimer.Elapsed += (_, _) =>
        {
            // Elapsed fires on a thread-pool thread, so ticks are marshalled to the UI thread.
            // Activity is re-checked there because it may have ended while the call was queued.
            RhinoApp.InvokeOnUiThread(() =>
            {
                if (!_runtime.HasActiveSimulations)
                {
                    StopSimulationTimer();
                    return;
                }
                _runtime.TickSimulations();
            });
        };
        _simTimer.Start();
    }

    private void StopSimulationTimer()
    {
        _simTimer?.Stop();
        _simTimer?.Dispose();
        _simTimer = null;
    }

    /// <summary>
    /// Computes the bounding box of all displayed geometry, including the selected outputs.
    /// </summary>
    private Rhino.Geometry.BoundingBox ComputeBounds()
    {
        var bbox = Rhino.Geometry.BoundingBox.Empty;

        foreach (var (_, _, geo) in _runtime.GetAllGeometryOutputs())
        {
            bbox.Union(GeometryDrawer.GetBounds(geo));
        }

        // Selected outputs are unioned on top of all outputs. The cached box therefore still
        // covers geometry that the selection hides from drawing.
        if (_selectedNodeIds.Count > 0)
        {
            foreach (var (_, _, geo) in _runtime.GetSelectedGeometryOutputs(_selectedNodeIds))
            {
                bbox.Union(GeometryDrawer.GetBounds(geo));
            }
        }

        return bbox;
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        if (_cachedBounds.IsValid)
            e.IncludeBoundingBox(_cachedBounds);
    }

    protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
    {
        if (_cachedBounds.IsValid)
            e.IncludeBoundingBox(_cachedBounds);
    }

    /// <summary>
    /// License-gated suppression — when there is no license token or it cannot execute,
    /// the conduit draws nothing in PostDrawObjects or DrawForeground.
    /// </summary>
    private static bool SuppressForLicense => Aperture.NodeGraph.Core.License.LicenseManager.CurrentToken?.CanExecute != true;

    // ── Shaded pass (PostDrawObjects) ────────

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (SuppressForLicense) return;

        bool hasSelection = _selectedNodeIds.Count > 0;
        // Isolation applies only when the hovered port belongs to a selected node. Otherwise,
        // every selected output is drawn.
        bool isolated = hasSelection && _hoveredPortNodeId != null
                        && _selectedNodeIds.Contains(_hoveredPortNodeId);

        // With any selection active, unselected outputs are not drawn at all, in either pass.
        if (!hasSelection)
        {
            foreach (var (nodeId, portName, geo) in _runtime.GetAllGeometryOutputs())
            {
                Color nodeColor = _runtime.GetNodeState(nodeId) == NodeState.Error ? ErrorColor : ColorForNodeId(nodeId);
                GeometryDrawer.DrawShaded(e.Display, geo, nodeColor, DisplayOpacity);
                GeometryDrawer.DrawWires(e.Display, geo, nodeColor);
                // Annotations (dimensions, text, leaders) are drawn in DrawForeground.
            }
        }

        if (hasSelection)
        {
            foreach (var (nodeId, portName, geo) in _runtime.GetSelectedGeometryOutputs(_selectedNodeIds))
            {
                // In isolation, both node ID and port name must match, so other ports of the same
                // node stay hidden.
                if (!isolated || (nodeId == _hoveredPortNodeId && portName == _hoveredPortName))
                {
                    Color nodeColor = _runtime.GetNodeState(nodeId) == NodeState.Error ? ErrorColor : SelectionHighlightColor;
                    GeometryDrawer.DrawShaded(e.Display, geo, nodeColor, DisplayOpacity);
                    GeometryDrawer.DrawWires(e.Display, geo, nodeColor);
                }
            }
        }
    }

    // ── Wires + Annotations pass (DrawForeground — on top of shaded surfaces) ──

    protected override void DrawForeground(DrawEventArgs e)
    {
        if (SuppressForLicense) return;

        bool hasSelection = _selectedNodeIds.Count > 0;
        bool isolated = hasSelection && _hoveredPortNodeId != null
                        && _selectedNodeIds.Contains(_hoveredPortNodeId);

        // Wires are redrawn on top only when the shading is dimmed.
        if (!hasSelection && DisplayOpacity < 0.999)
        {
            foreach (var (nodeId, portName, geo) in _runtime.GetAllGeometryOutputs())
            {
                Color nodeColor = _runtime.GetNodeState(nodeId) == NodeState.Error ? ErrorColor : ColorForNodeId(nodeId);
                GeometryDrawer.DrawWires(e.Display, geo, nodeColor);
            }
        }

        // Wires on top for selected nodes (highlight color)
        if (hasSelection)
        {
            foreach (var (nodeId, portName, geo) in _runtime.GetSelectedGeometryOutputs(_selectedNodeIds))
            {
                if (!isolated || (nodeId == _hoveredPortNodeId && portName == _hoveredPortName))
                {
                    Color nodeColor = _runtime.GetNodeState(nodeId) == NodeState.Error ? ErrorColor : SelectionHighlightColor;
                    GeometryDrawer.DrawWires(e.Display, geo, nodeColor);
                }
            }
        }

        // Annotations (dimensions, text, leaders)
        if (!hasSelection)
        {
            // Annotations are drawn after all wires so they stay on top of them.
            foreach (var (nodeId, portName, geo) in _runtime.GetAllGeometryOutputs())
            {
                Color nodeColor = _runtime.GetNodeState(nodeId) == NodeState.Error ? ErrorColor : ColorForNodeId(nodeId);
                GeometryDrawer.DrawAnnotations(e.Display, geo, nodeColor);
            }
        }

        // Annotations for selected nodes (overlay in highlight color)
        if (hasSelection)
        {
            foreach (var (nodeId, portName, geo) in _runtime.GetSelectedGeometryOutputs(_selectedNodeIds))
            {
                if (!isolated || (nodeId == _hoveredPortNodeId && portName == _hoveredPortName))
                {
                    Color nodeColor = _runtime.GetNodeState(nodeId) == NodeState.Error ? ErrorColor : SelectionHighlightColor;
                    GeometryDrawer.DrawAnnotations(e.Display, geo, nodeColor);
                }
            }
        }
    }
}
