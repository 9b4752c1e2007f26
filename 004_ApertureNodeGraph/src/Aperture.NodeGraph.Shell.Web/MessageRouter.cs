/*
 * Turns each message from the form-worker WebView into an action on the graph, the Rhino document
 * or the license subsystem. Dispatch switches on the message's Action string and hands the JSON
 * payload in msg.Data to a handler. Each handler reads its own fields and returns silently when a
 * required one is missing. Handlers then call GraphRuntime for form values, FormBridge for graph
 * edits and execution, or static managers. Many handlers defer their work to Rhino's UI thread
 * with RhinoApp.InvokeOnUiThread, and replies to the worker go out through WebFormHost. The array
 * handlers do a read-modify-write: they read a node's value as a JSON array, edit its elements as
 * raw JSON strings and write back a rebuilt array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Runtime;
using Rhino;

namespace Aperture.NodeGraph.Shell.Web;

/// <summary>
/// Routes JS → C# messages from the form-worker WebView.
/// </summary>
internal sealed class MessageRouter
{
    /// <summary>
    /// These three collaborators are set once in the constructor and read by every instance
    /// handler: the runtime holds node values and outputs, the bridge makes structural graph edits
    /// and drives execution, and the host carries replies back to the worker.
    /// </summary>
    private readonly GraphRuntime _runtime;
    private readonly FormBridge   _bridge;
    private readonly WebFormHost  _host;

    // Wire action "formAction" — the form's own first-class actions (IFormActionHandler).
    private void OnFormAction(WvMessage msg)
    {
        // nodeId and actionId are required. args is kept only when present and not JSON null, so
        // the handler receives a null argument rather than a Null-kind element.
        string? nodeId   = msg.Data.TryGetProperty("nodeId",   out var nid) ? nid.GetString() : null;
        string? actionId = msg.Data.TryGetProperty("actionId", out var aid) ? aid.GetString() : null;
        JsonElement? args = msg.Data.TryGetProperty("args", out var ag) && ag.ValueKind != JsonValueKind.Null
            ? ag : (JsonElement?)null;
        // Empty strings count as missing here as well as null. Such a message is dropped without
        // any reply being pushed.
        if (string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(actionId)) return;

        // The action runs on Rhino's UI thread, where the active document is passed to the
        // handler. Every branch inside the callback ends in a PushActionResult, so the worker gets
        // an answer for this nodeId and actionId.
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                // A missing node (null) and a node without IFormActionHandler both fall into this
                // branch.
                if (_runtime.TryGetNode(nodeId!) is not IFormActionHandler handler)
                {
                    _host.PushActionResult(nodeId!, actionId!, false, null,
                        $"Node '{nodeId}' does not implement IFormActionHandler.");
                    return;
                }

                var result = handler.ExecuteAction(actionId!, args, RhinoDoc.ActiveDoc);
                // Writes are applied before any value change. A non-null NewValue takes precedence
                // over Resolve: for example, NewValue "x" with Resolve true only sets the value,
                // with origin Action, and never calls RequestResolve.
                if (result.Writes.Count > 0)
                    _runtime.ApplyActionWrites(nodeId!, result.Writes);
                if (result.NewValue is not null)
                    _runtime.SetFormValue(nodeId!, result.NewValue, FormValueOrigin.Action);
                else if (result.Resolve)
                    _runtime.RequestResolve(nodeId!);

                // Success only affects logging and the reply. Writes and values from the result
                // have already been applied above, whatever Success is.
                if (!result.Success)
                    DiagLog.Error($"[FormAction] '{actionId}' failed: {result.Error}", null);
                else if (result.Feedback is not null)
                    DiagLog.Info($"[FormAction] '{actionId}': {result.Feedback}");

                _host.PushActionResult(nodeId!, actionId!, result.Success, result.Feedback, result.Error);
            }
            catch (Exception ex)
            {
                // Any exception, including one from ExecuteAction, becomes a failed reply whose
                // error text is the exception message.
                DiagLog.Error($"[WebForm] formAction '{actionId}' on '{nodeId}' failed", ex);
                _host.PushActionResult(nodeId!, actionId!, false, null, ex.Message);
            }
        });
    }

    /// <summary>
    /// Maps a JSON value onto a plain CLR value for SetFormValue. Every number becomes a double, so
    /// 3 arrives as 3.0, and it becomes null when TryGetDouble fails. Arrays and objects are passed
    /// on as their raw JSON text, not parsed.
    /// </summary>
    private static object? UnwrapJsonValue(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetDouble(out var d) ? (object)d : null,
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        JsonValueKind.Null   => null,
        JsonValueKind.Array  => el.GetRawText(),
        JsonValueKind.Object => el.GetRawText(),
        _ => null,
    };

    // ------ Canonical outline edit actions -------------------------------
    // Item-provider edits go through the FormBridge primitives on the UI thread.

    private void OnAddChild(WvMessage msg)
    {
        string? hostNodeId = msg.Data.TryGetProperty("hostNodeId", out var h) ? h.GetString() : null;
        string? typeId     = msg.Data.TryGetProperty("typeId", out var t) ? t.GetString() : null;
        string? port       = msg.Data.TryGetProperty("port", out var p) ? p.GetString() : null;
        // All three fields must be present. Otherwise the request is ignored with no log line.
        if (hostNodeId is null || typeId is null || port is null) return;

        // The new id is the first 8 of the 32 hex digits of a GUID in "N" format. For example,
        // 3f2a9c1e-… gives "3f2a9c1e". It is fixed here, before the UI-thread hop.
        string newNodeId = Guid.NewGuid().ToString("N")[..8];
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                // Creates a node of typeId with the new id and wires its "fragment" output into
                // the host node's given port.
                _bridge.CreateNodeAndWire(typeId, newNodeId, null, hostNodeId, port, wireFromPort: "fragment");
            }
            catch (Exception ex)
            {
                DiagLog.Error("[WebForm] add-child failed", ex);
            }
        });
    }

    private void OnRemoveChild(WvMessage msg)
    {
        string? nodeId = msg.Data.TryGetProperty("nodeId", out var n) ? n.GetString() : null;
        if (nodeId is null) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            try { _bridge.RemoveNode(nodeId); }
            catch (Exception ex) { DiagLog.Error("[WebForm] remove-child failed", ex); }
        });
    }

    private void OnReorderChild(WvMessage msg)
    {
        string? childNodeId = msg.Data.TryGetProperty("childNodeId", out var c) ? c.GetString() : null;
        string? hostNodeId  = msg.Data.TryGetProperty("hostNodeId", out var h) ? h.GetString() : null;
        string? port        = msg.Data.TryGetProperty("port", out var p) ? p.GetString() : null;
        // A missing direction defaults to 0 and is passed on unchanged to ReorderItemEdge.
        int direction       = msg.Data.TryGetProperty("direction", out var d) ? d.GetInt32() : 0;
        if (childNodeId is null || hostNodeId is null || port is null) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            try { _bridge.ReorderItemEdge(childNodeId, hostNodeId, port, direction); }
            catch (Exception ex) { DiagLog.Error("[WebForm] reorder-child failed", ex); }
        });
    }

    // ------ Pick-request callbacks pending -------------------------------
    private readonly Dictionary<string, Action<object?>> _pickCallbacks = new();

    public MessageRouter(GraphRuntime runtime, FormBridge bridge, WebFormHost host)
    {
        _runtime = runtime;
        _bridge  = bridge;
        _host    = host;
    }

    // ------ JS → C# dispatch ----------------------------------------------
    public void Dispatch(WvMessage msg)
    {
        // Matching is exact and case-sensitive, so "formAction" and "requestSolve" must arrive in
        // that casing. Cases without an InvokeOnUiThread hop run on whatever thread delivers the
        // message. Unknown actions are only logged.
        switch (msg.Action)
        {
            case "ready":           _host.Refresh(); break;
            case "set-value":       OnSetValue(msg); break;
            case "trigger":         OnTrigger(msg); break;
            case "add-child":       OnAddChild(msg); break;
            case "remove-child":    OnRemoveChild(msg); break;
            case "reorder-child":   OnReorderChild(msg); break;
            case "pick-request":    OnPickRequest(msg); break;
            case "select-on-canvas": OnSelectOnCanvas(msg); break;
            case "array-add-item":  OnArrayAddItem(msg); break;
            case "array-remove-item": OnArrayRemoveItem(msg); break;
            case "array-reorder-item": OnArrayReorderItem(msg); break;
            case "set-city":        OnSetCity(msg); break;
            // The consent decision on the pending McpChangeGate proposal is applied on the UI
            // thread.
            case "consent-apply":   RhinoApp.InvokeOnUiThread(() => McpChangeGate.Instance.Grant());  break;
            case "consent-reject":  RhinoApp.InvokeOnUiThread(() => McpChangeGate.Instance.Reject());  break;
            case "formAction":      OnFormAction(msg); break;             // IFormActionHandler.ExecuteAction()
            case "cancel-capture":  NodeProgressState.RequestCancel(); break;
            case "open-path":       OnOpenPath(msg); break;
            case "open-url":        OnOpenUrl(msg); break;
            case "cancel-solver":   _bridge.CancelExecution(); break;
            case "requestSolve":     _bridge.RequestExecution(); break;
            case "hover":            OnHover(msg); break;
            case "license-activation-cancel": LicenseManager.CancelActivation(); break;
            case "license-activation-reopen": OnReopenActivation(); break;
            case "license-accept-eula":       OnAcceptEula(); break;
            case "license-open-eula":         OnOpenEula(); break;
            case "license-recheck":           LicenseManager.RecheckInBackground(userInitiated: true); break;
            default: DiagLog.Info("[WebForm] Unknown message action: " + msg.Action); break;
        }
    }

    private void OnSetValue(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeId", out var nidEl)) return;
        string? nodeId = nidEl.GetString();
        if (nodeId is null) return;

        // A missing "value" leaves value null, and null is still written, which sets the field to
        // null.
        object? value = null;
        if (msg.Data.TryGetProperty("value", out var valEl))
        {
            value = UnwrapJsonValue(valEl);
        }

        // viewOnly: previews the selection on the form WITHOUT dirtying the field.
        bool viewOnly = msg.Data.TryGetProperty("viewOnly", out var voEl)
            && voEl.ValueKind == JsonValueKind.True;

        // The View origin is chosen only for a literal JSON true. A string "true" or a number 1
        // still counts as a Ui edit.
        try   { _runtime.SetFormValue(nodeId, value, viewOnly ? FormValueOrigin.View : FormValueOrigin.Ui); }
        catch (Exception ex) { DiagLog.Error("[WebForm] set-value failed", ex); }
    }

    private void OnSetCity(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeId", out var nidEl)) return;
        string? nodeId = nidEl.GetString();
        if (nodeId is null) return;
        // A missing name writes null as the form value.
        string? name = msg.Data.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
        try { _runtime.SetFormValue(nodeId, name, FormValueOrigin.Ui); }
        catch (Exception ex) { DiagLog.Error("[WebForm] set-city failed", ex); }
    }

    private void OnTrigger(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeId", out var nidEl)) return;
        string? nodeId = nidEl.GetString();
        if (nodeId is null) return;

        try { _bridge.Trigger(nodeId); }
        catch (Exception ex) { DiagLog.Error("[WebForm] trigger failed", ex); }
    }

    /// <summary>Hover-link: the worker reports which key the cursor sits over. Null clears.
    /// Fed into <see cref="FormHoverHub"/>.</summary>
    private static void OnHover(WvMessage msg)
    {
        // A non-object payload, a missing key or a non-string key all post null, which clears the
        // hover.
        string? key = msg.Data.ValueKind == JsonValueKind.Object &&
                      msg.Data.TryGetProperty("key", out var ke) && ke.ValueKind == JsonValueKind.String
            ? ke.GetString() : null;
        FormHoverHub.Post(key);
    }

    private void OnPickRequest(WvMessage msg)
    {
        string? requestId = msg.Data.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
        string? kind      = msg.Data.TryGetProperty("kind", out var k) ? k.GetString() : null;
        // Only the request id is required. A missing or unknown kind still produces a reply, with
        // a null result, so the worker's request is answered.
        if (requestId is null) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                object? result = kind switch
                {
                    "file"   => PickFile(),
                    "folder" => PickFolder(),
                    "geometry-selection" => PickGeometrySelection(),
                    _ => null,
                };
                _host.PushPickResult(requestId, result);
            }
            catch (Exception ex)
            {
                DiagLog.Error("[WebForm] pick-request failed", ex);
                _host.PushPickResult(requestId, null);
            }
        });
    }

    /// <summary>
    /// The dialogs are modal and shown on the UI thread. Cancelling returns null.
    /// </summary>
    private static string? PickFile()
    {
        using var dlg = new OpenFileDialog { Title = "Select File", CheckFileExists = true };
        return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
    }

    private static string? PickFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Select Folder", ShowNewFolderButton = true };
        return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
    }

    private static string[] PickGeometrySelection()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return Array.Empty<string>();

        // Both flags are false, so lights and grips are left out. Ids are sent as GUID strings,
        // and with no active document an empty array is sent instead.
        return doc.Objects.GetSelectedObjects(false, false)
            .Select(o => o.Id.ToString())
            .ToArray();
    }

    private static void OnOpenPath(WvMessage msg)
    {
        string? path = msg.Data.TryGetProperty("path", out var p) ? p.GetString() : null;
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            // For a file, Explorer opens with that file highlighted, and the path is quoted so
            // spaces survive. For a directory, the shell opens the folder. Anything else does
            // nothing and logs nothing.
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                {
                    UseShellExecute = true,
                });
            }
            else if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            DiagLog.Error("[WebForm] open-path failed", ex);
        }
    }

    /// <summary>
    /// Open an external http/https URL in the SYSTEM default browser.
    /// The scheme is validated BEFORE it ever reaches Process.Start:
    /// anything else is refused quietly with a log line.
    /// </summary>
    private static void OnOpenUrl(WvMessage msg)
    {
        string? url = msg.Data.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (string.IsNullOrWhiteSpace(url)) return;

        // Relative URLs and other schemes, such as file: or javascript:, stop here and are only
        // logged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            DiagLog.Error("[WebForm] open-url refused (not an http/https URL): " + url, null);
            return;
        }

        try
        {
            // The normalised AbsoluteUri is launched, not the raw string the worker sent.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            DiagLog.Error("[WebForm] open-url failed", ex);
        }
    }
    private void OnSelectOnCanvas(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeIds", out var arr)) return;
        // Null entries become "" rather than being dropped, so the count of ids matches the count
        // sent.
        var nodeIds = arr.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Broadcasting on the UI thread means SelectionRequested subscribers also run there.
            try   { FormWebSelectionBroadcaster.Broadcast(nodeIds); }
            catch (Exception ex) { DiagLog.Error("[WebForm] select-on-canvas failed", ex); }
        });
    }

    // ---- Value-provider array edits -------------
    private void OnArrayAddItem(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeId", out var nidEl)) return;
        string? nodeId = nidEl.GetString();
        if (nodeId is null) return;

        // Plus appends a BLANK Layer region element.
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                // Reading inside the UI callback means the edit applies to the value current when
                // the callback runs, not when the message arrived.
                var elements = ReadJsonArray(_runtime, nodeId);
                elements.Add(DefaultLayerElement());
                _runtime.SetFormValue(nodeId, BuildJsonArray(elements), FormValueOrigin.Ui);
            }
            catch (Exception ex) { DiagLog.Error("[WebForm] array-add-item failed", ex); }
        });
    }

    private void OnArrayRemoveItem(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeId", out var nidEl)) return;
        string? nodeId = nidEl.GetString();
        if (nodeId is null) return;

        // A missing index becomes -1 and drops the request. An index at or past the end leaves the
        // list unchanged, but the array is still written back. For example, 3 elements with index
        // 5 writes the same 3 elements.
        int index = msg.Data.TryGetProperty("index", out var idxEl) ? idxEl.GetInt32() : -1;
        if (index < 0) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var elements = ReadJsonArray(_runtime, nodeId);
                if (index < elements.Count) elements.RemoveAt(index);
                _runtime.SetFormValue(nodeId, BuildJsonArray(elements), FormValueOrigin.Ui);
            }
            catch (Exception ex) { DiagLog.Error("[WebForm] array-remove-item failed", ex); }
        });
    }

    private void OnArrayReorderItem(WvMessage msg)
    {
        if (!msg.Data.TryGetProperty("nodeId", out var nidEl)) return;
        string? nodeId = nidEl.GetString();
        if (nodeId is null) return;

        int fromIndex = msg.Data.TryGetProperty("fromIndex", out var fEl) ? fEl.GetInt32() : -1;
        int toIndex   = msg.Data.TryGetProperty("toIndex", out var tEl) ? tEl.GetInt32() : -1;
        if (fromIndex < 0 || toIndex < 0) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var elements = ReadJsonArray(_runtime, nodeId);
                // This is a move: remove, then insert at toIndex within the shortened list. For
                // example, [A,B,C] moving 0 to 2 gives [B,C,A], and moving 2 to 0 gives [C,A,B].
                // An out-of-range index skips the move but still writes the array back.
                if (fromIndex < elements.Count && toIndex < elements.Count)
                {
                    var item = elements[fromIndex];
                    elements.RemoveAt(fromIndex);
                    elements.Insert(toIndex, item);
                }
                _runtime.SetFormValue(nodeId, BuildJsonArray(elements), FormValueOrigin.Ui);
            }
            catch (Exception ex) { DiagLog.Error("[WebForm] array-reorder-item failed", ex); }
        });
    }

    private static List<string> ReadJsonArray(GraphRuntime runtime, string nodeId)
    {
        // The node's string form value is tried first. If it is empty or not a string, the Value
        // of its "fragment" output is used. If both are empty, the result is an empty list.
        string json = runtime.GetFormValue(nodeId) as string ?? "";
        if (string.IsNullOrEmpty(json))
        {
            // Fall back to fragment value
            var frag = runtime.GetOutput(nodeId, "fragment") as FormFragment;
            json = frag?.Value as string ?? "";
        }
        if (string.IsNullOrEmpty(json)) return new List<string>();

        try
        {
            using var doc = JsonDocument.Parse(json);
            // Each element is kept as its raw JSON text. Malformed JSON, or a root that is not an
            // array, is caught and yields an empty list. An add on such a value therefore replaces
            // it with a one-element array.
            return doc.RootElement.EnumerateArray().Select(e => e.GetRawText()).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static string BuildJsonArray(List<string> elements)
    {
        // Joining raw element texts gives valid JSON again, and an empty list gives "[]".
        return $"[{string.Join(",", elements)}]";
    }

    /// <summary>A blank Layer region — no mass-set claim at birth.</summary>
    private static string DefaultLayerElement() =>
        """{"name":"Layer","massIds":[],"shadowFill":"#000000","shadowOpacity":80,"shadowStroke":"#000000","shadowStrokeWeight":0,"shadowStrokeOpacity":100,"massFill":"#3A3A3A","massStroke":"#00000000","massStrokeWeight":1,"receivesShadow":true,"depth":0,"collapsed":false}""";

    // ---- EULA accept + license page-open -----------------------------
    //
    // Accept runs OFF the UI bridge thread so EulaManager.AcceptAsync does not
    // stall the WebView message pump.
    private static void OnAcceptEula()
    {
        // This runs in the background and nobody awaits it. Failures are only logged as warnings,
        // so the worker gets no reply from this path.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            bool ok;
            try { ok = await EulaManager.AcceptAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                DiagLog.Warn($"[WebForm] EULA accept failed: {ex.Message}");
                return;
            }
            if (!ok)
            {
                // Not accepted — the accept step stays up.
                DiagLog.Warn("[WebForm] EULA accept was not recorded — leaving the accept step up.");
                return;
            }
            DiagLog.Info("[License] EULA accepted.");
            // License state listeners are notified only after the acceptance was actually
            // recorded.
            LicenseManager.NotifyStateChanged();
        });
    }

    private static void OnOpenEula()
    {
        try
        {
            // The client is built only to read WebRootUrl. Trimming '/' means a root ending in a
            // slash still gets a single slash before legal/eula.
            string root = new LicenseClient(null).WebRootUrl;
            Process.Start(new ProcessStartInfo
            {
                FileName = root.TrimEnd('/') + "/legal/eula",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            DiagLog.Warn($"[WebForm] Open EULA page failed: {ex.Message}");
        }
    }

    private static void OnReopenActivation()
    {
        string? url = LicenseManager.ActivationUrl;
        // With no activation URL set, the request does nothing.
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagLog.Warn($"[WebForm] Reopen activation URL failed: {ex.Message}");
        }
    }
}
