using System;
using System.Text.Json;

namespace Aperture.NodeGraph.Conduit;

/// <summary>String constants for <see cref="ControlPanelEventEnvelope.Category"/>.</summary>
public static class EventCategories
{
    public const string Primary = "primary";
    public const string Secondary = "secondary";
}

/// <summary>String constants for <see cref="ControlPanelEventEnvelope.Origin"/>.
/// Used by MCP bridging so an agent's change can be distinguished from a user's.</summary>
public static class EventOrigins
{
    public const string Unknown = "unknown";
    /// <summary>The editable graph-authoring session (<c>GraphSession</c>).</summary>
    public const string GraphSession = "graphSession";
    /// <summary>The active runtime (<c>GraphRuntime</c>).</summary>
    public const string Runtime = "runtime";
    /// <summary>The live Rhino viewport canvas.</summary>
    public const string Canvas = "canvas";
    /// <summary>The standalone sibling shell, a separate process. Distinct from Canvas.</summary>
    public const string Shell = "shell";
    /// <summary>A headless/system operation.</summary>
    public const string System = "system";
    /// <summary>An AI agent acting via MCP.</summary>
    public const string Agent = "agent";
}

/// <summary>
/// String constants for <see cref="ControlPanelEventEnvelope.Type"/>. Kept as string
/// constants rather than an enum so other layers can mirror the same names.
/// </summary>
public static class EventTypes
{
    /// <summary>Synthetic first event delivered when a client subscribes.</summary>
    public const string Bootstrap = "bootstrap";

    public const string NodeAdded = "nodeAdded";
    public const string NodeRemoved = "nodeRemoved";
    public const string NodeMoved = "nodeMoved";
    public const string NodeParamChanged = "nodeParamChanged";
    public const string EdgeAdded = "edgeAdded";
    public const string EdgeRemoved = "edgeRemoved";

    public const string NodeStateChanged = "nodeStateChanged";
    public const string NodeOutputsChanged = "nodeOutputsChanged";
    public const string NodeProfileSnapshot = "nodeProfileSnapshot";

    /// <summary>Subnetwork crumb stack changed (push / pop / clear).</summary>
    public const string SubnetworkPathChanged = "subnetworkPathChanged";

    /// <summary>Subnetwork card metadata changed.</summary>
    public const string SubnetworkCardsChanged = "subnetworkCardsChanged";

    /// <summary>The module-catalogue update list changed.</summary>
    public const string AvailableUpdatesChanged = "availableUpdatesChanged";

    /// <summary>The materialised form tree changed.</summary>
    public const string FormControlledChanged = "formControlledChanged";

    public const string FileStateChanged = "fileStateChanged";
    public const string ViewportRestoreRequested = "viewportRestoreRequested";
    public const string RegistryChanged = "registryChanged";

    /// <summary>A sticky note was added. Distinct from NodeAdded.</summary>
    public const string NoteAdded = "noteAdded";
    public const string NoteRemoved = "noteRemoved";

    public const string GroupAdded = "groupAdded";
    public const string GroupRemoved = "groupRemoved";

    public const string NodeEnabledChanged = "nodeEnabledChanged";
    /// <summary>Distinct from NodeParamChanged so the display-name path doesn't
    /// share the typed-parameter dispatch.</summary>
    public const string NodeDisplayNameChanged = "nodeDisplayNameChanged";

    // MCP bridging — proposed/queued/applied/rejected cycle for agent-driven changes.
    public const string McpChangeProposed = "mcpChangeProposed";
    public const string McpChangeQueued = "mcpChangeQueued";
    public const string McpChangeApplied = "mcpChangeApplied";
    public const string McpChangeRejected = "mcpChangeRejected";

    /// <summary>Session undo/redo stack depths changed.</summary>
    public const string HistoryStateChanged = "historyStateChanged";

    /// <summary>In-canvas notification from the host.</summary>
    public const string CanvasNotification = "canvasNotification";

    /// <summary>Camera export progress.</summary>
    public const string CameraRenderProgress = "cameraRenderProgress";

    /// <summary>An MCP agent just acted on a specific node.</summary>
    public const string AgentNodeActivity = "agentNodeActivity";
}
