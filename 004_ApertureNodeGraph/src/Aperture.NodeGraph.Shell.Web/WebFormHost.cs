using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Aperture.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Conduit;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Aperture.NodeGraph.Shell.Web
{
    /// <summary>
    /// WebView2-based form host.
    /// Hosts the Angular UI and bridges form events to GraphRuntime via FormBridge.
    /// </summary>
    public sealed class WebFormHost
    {
        private readonly WebView2 _wv2;
        private GraphRuntime? _runtime;
        private FormBridge? _bridge;
        private MessageRouter? _router;
        private Action? _progressHandler;
        private Action<string, string>? _liveValueHandler;
        private Action? _solverProgressHandler;
        private string? _lastLicenseJson;
        // Track last-pushed fragment for diffing.
        public FormFragment? LastTree => _lastTree;
        private FormFragment? _lastTree;

        // Per-fragment fingerprint map. Keyed by NodeId (fragment identity).
        // Used by OnStateChanged to compute the minimal set of
        // changed fragments and push them via a single `update-fragments` message.
        private readonly Dictionary<string, string> _fingerprints = new();
        // The set of NodeIds in the order last pushed. If the shape changes
        // (fragments added/removed/reordered) fall back to a full tree push.
        private List<string> _lastFragmentOrder = new();
        // Last pushed node-error payload. Error-only recomputes leave the form
        // tree unchanged, so the tree-push diff alone never delivers them. When
        // the payload changes we send it as its own 'node-errors' message.
        private Dictionary<string, string> _lastErrors = new();
        /// <summary>
        /// This lock guards the fingerprint, order and error snapshots. It is held across the whole
        /// compare-and-push.
        /// </summary>
        private readonly object _pushLock = new();

        public WebFormHost(WebView2 wv2)
        {
            _wv2 = wv2;
            _wv2.WebMessageReceived += OnWebMessageReceived;
        }

        public void Attach(GraphRuntime runtime, FormBridge bridge)
        {
            // Detach runs first, while _bridge still points at the old bridge. This keeps
            // re-attaching from the RuntimeSwapped or Changed handlers from stacking a second
            // subscription on any event.
            Detach();
            _runtime = runtime;
            _bridge = bridge;
            _router = new MessageRouter(runtime, bridge, this);

            _runtime.StateChanged += OnStateChanged;

            // Follow a runtime replacement on the bridge — re-hook onto the
            // live runtime exactly as ActiveBridgeProvider.Changed does for an
            // active-bridge switch.
            _bridge.RuntimeSwapped += OnBridgeRuntimeSwapped;

            // Re-attach whenever the active bridge swaps, so the docked form
            // follows whichever canvas the user selects.
            ActiveBridgeProvider.Changed += OnActiveBridgeChanged;

            // Forward the canvas's selection into the form webview.
            CanvasSelectionBroadcaster.SelectionChanged += OnCanvasSelectionChanged;

            // Forward batch progress state changes into the JS side.
            _progressHandler = PushBatchProgress;
            // This is a single-slot callback, not an event, so the last host to attach wins.
            // Detach clears it only if the slot still holds this host's delegate.
            NodeProgressState.OnProgressChanged = _progressHandler;
            // A batch may already be running when the (re)attach completes. Catch up now.
            if (NodeProgressState.IsRunning)
                PushBatchProgress();

            // Forward per-node live values from FormLiveValueHub into the JS side.
            _liveValueHandler = (nodeId, valueJson) => PushLiveValue(nodeId, valueJson);
            FormLiveValueHub.Listener = _liveValueHandler;

            // Solver progress — pushed on state transitions, plus a
            // once-per-second tick from a timer while running so the panel's
            // elapsed-time fields keep updating.
            _solverProgressHandler = PushSolverProgress;
            SolverProgressState.OnProgressChanged = _solverProgressHandler;
            if (SolverProgressState.IsRunning)
                PushSolverProgress();

            // MCP consent — propagate the McpChangeGate state to the panel.
            McpChangeGate.Instance.OnPendingChanged += OnConsentPendingChanged;
            McpChangeGate.Instance.OnQueued += OnConsentQueued;
            McpChangeGate.Instance.OnResolved += OnConsentResolved;

            // This is the initial push. Fingerprints survive Detach, so after a runtime swap an
            // unchanged shape goes out as a delta, not a full tree.
            OnStateChanged();  // initial push

            // Catch the panel up if a change is already pending.
            var startupChange = McpChangeGate.Instance.Pending;
            if (startupChange != null)
                PushConsentState(startupChange, McpChangeGate.Instance.QueueDepth);
        }

        private void OnBridgeRuntimeSwapped(GraphRuntime runtime)
        {
            var bridge = _bridge;
            if (bridge == null) return;
            // The hash is logged in hex so successive runtimes can be told apart in the log.
            DiagLog.Info($"[WebFormHost] runtime swapped — re-attaching (runtime={runtime.GetHashCode():x})");
            Attach(runtime, bridge);
        }

        private void OnActiveBridgeChanged(FormBridge bridge)
        {
            // A null bridge, or the bridge already attached, is ignored. Without this check, every
            // Changed raised for the current bridge would tear down and rebuild all subscriptions.
            if (bridge == null || ReferenceEquals(bridge, _bridge)) return;
            // The host follows bridge switches only after its first explicit Attach. It never
            // attaches itself.
            if (_runtime == null) return;  // not yet attached
            DiagLog.Info($"[WebFormHost] active bridge changed — re-attaching (runtime={bridge.Runtime.GetHashCode():x})");
            // Re-attach to the new bridge's runtime.
            Attach(bridge.Runtime, bridge);
        }

        public void Detach()
        {
            if (_runtime != null)
            {
                _runtime.StateChanged -= OnStateChanged;
                // Detach from the SPECIFIC bridge we attached to (not the global
                // active bridge). When this runs from Attach _bridge is still the
                // old bridge, so this removes its stale hook before re-attaching.
                if (_bridge != null) _bridge.RuntimeSwapped -= OnBridgeRuntimeSwapped;
                ActiveBridgeProvider.Changed -= OnActiveBridgeChanged;
                CanvasSelectionBroadcaster.SelectionChanged -= OnCanvasSelectionChanged;
                // Another host may have taken the slot since this one attached. Clearing it
                // unconditionally would silence that host.
                if (NodeProgressState.OnProgressChanged == _progressHandler)
                    NodeProgressState.OnProgressChanged = null;
                _progressHandler = null;
                if (FormLiveValueHub.Listener == _liveValueHandler)
                    FormLiveValueHub.Listener = null;
                _liveValueHandler = null;
                if (SolverProgressState.OnProgressChanged == _solverProgressHandler)
                    SolverProgressState.OnProgressChanged = null;
                _solverProgressHandler = null;
                // The elapsed-time timer is tied to this attachment and stopped with it.
                _solverElapsedTimer?.Dispose();
                _solverElapsedTimer = null;
                McpChangeGate.Instance.OnPendingChanged -= OnConsentPendingChanged;
                McpChangeGate.Instance.OnQueued -= OnConsentQueued;
                McpChangeGate.Instance.OnResolved -= OnConsentResolved;
                _runtime = null;
                _bridge = null;
                _router = null;
            }
        }

        /// <summary>
        /// Collects failure messages from all nodes with Success == false.
        /// Keyed by both fully-qualified ID and short ID so the frontend can
        /// match by either key without needing to know the nesting depth.
        /// </summary>
        private Dictionary<string, string> CollectNodeErrors()
        {
            // Keys compare case-insensitively here. DictEqual looks keys up with the other map's
            // comparer, which is also this one.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_runtime == null) return result;
            foreach (var node in _runtime.Graph.Nodes)
            {
                var nr = _runtime.GetResult(node.Id);
                if (nr != null && !nr.Success)
                {
                    var msg = nr.Error ?? "Unknown error";
                    // Cascaded failures are left out of the map, so they never count as an error
                    // change either.
                    if (msg.StartsWith("Upstream node '")) continue; // cascade — not user-facing
                    result[node.Id] = msg;
                    var lastSlash = node.Id.LastIndexOf('/');
                    // The short id is the segment after the last '/'. For example
                    // "group/sub/solve" is also stored as "solve". Two failing nodes sharing a
                    // last segment overwrite each other's alias, and the later node in Graph.Nodes
                    // wins. An id without '/' gets only its full key.
                    if (lastSlash >= 0) result[node.Id[(lastSlash + 1)..]] = msg; // short-ID alias
                }
            }
            return result;
        }

        private static bool DictEqual(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Values compare ordinally, so a change in message text alone counts as a change.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
                if (!b.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
            return true;
        }

        /// <summary>
        /// This is a depth-first pre-order walk: parent first, then children in list order. That
        /// order is what _lastFragmentOrder records and what the shape check compares.
        /// </summary>
        private static void FlattenFragments(FormFragment frag, List<FormFragment> result)
        {
            result.Add(frag);
            if (frag.Children != null)
                foreach (var child in frag.Children)
                    FlattenFragments(child, result);
        }

        // -------- Push to JS --------

        public void PushTree(FormFragment root, object? errors = null)
        {
            _lastTree = root;
            var treeJson = FragmentSerializer.Serialize(root);
            PostToJs(WvMessage.ToJson("tree", treeJson, errors: errors));
        }

        /// <summary>
        /// Push a subset of updated fragments without resending the whole tree.
        /// </summary>
        public void PushFragmentUpdates(IReadOnlyList<FormFragment> changed, object? errors = null)
        {
            // An empty list produces "[]".
            var elementsJson = "[" + string.Join(",",
                changed.Select(FragmentSerializer.Serialize)) + "]";
            PostToJs(WvMessage.ToJson("update-fragments", elementsJson, errors: errors));
        }

        public void PushLicense()
        {
            var canonical = LicenseManager.CurrentToken;
            // A dev token counts as EULA-accepted, so canExecute can be true before the EULA is
            // accepted.
            var eulaOk = EulaManager.IsAccepted || (canonical?.IsDev ?? false);
            var payload = new Dictionary<string, object?>
            {
                ["canExecute"] = (canonical?.CanExecute ?? false) && eulaOk,
                ["signedIn"] = canonical != null,
                ["status"] = LicenseManager.Status,
                ["statusText"] = LicenseManager.StatusText,
                ["email"] = canonical?.Email ?? "",
                ["hasSignedInBefore"] = AccountHistory.HasSignedInBefore,
                ["entitled"] = canonical?.IsEntitled ?? false,
                // Lets the panel highlight "expired" separately from "no token at all".
                ["leaseExpired"] = canonical?.IsExpired ?? false,
                // Whether the underlying licence allows execution (ignores entitlement
                // and EULA gates) — lets the panel name the real blocker.
                ["licenceOk"] = canonical?.CanExecute ?? false,
                ["eulaAccepted"] = eulaOk,
                // A token with a non-null org_id is a floating-seat lease.
                ["floatingSeat"] = canonical?.OrgId != null,
                // Check-again affordance — `rechecking` disables the button while a
                // check is in flight; `recheckMessage` shows the result.
                ["canRecheck"] = LicenseManager.CanRecheck,
                ["rechecking"] = LicenseManager.IsRechecking,
                ["recheckMessage"] = LicenseManager.RecheckMessage,
            };
            var json = WvMessage.ToJson("license", payload);
            // Dedup against the last pushed JSON so a no-op call doesn't repost.
            if (json == _lastLicenseJson) return;
            _lastLicenseJson = json;
            PostToJs(json);
        }

        public void PushPulse(string[] nodeIds, PulseKind kind, bool on)
        {
            PostToJs(WvMessage.ToJson("pulse", new
            {
                nodeIds,
                kind = kind.ToString().ToLowerInvariant(),
                on,
            }));
        }

        public void PushSelection(string[] nodeIds)
        {
            // Subscribed to CanvasSelectionBroadcaster — runs on every selection change.
            PostToJs(WvMessage.ToJson("selection", new { nodeIds }));
        }

        public void PushPickResult(string requestId, object result)
        {
            PostToJs(WvMessage.ToJson("pick-result", new { requestId, result }));
        }

        public void PushActionResult(string nodeId, string actionId, bool success,
            string? feedback = null, string? error = null)
        {
            PostToJs(WvMessage.ToJson("action-result", new
            {
                nodeId, actionId, success, feedback, error,
            }));
        }

        /// <summary>
        /// Forwards a per-node live value (terminal status, color, etc.) to the
        /// form-host as a JSON payload.
        /// </summary>
        private void PushLiveValue(string nodeId, string valueJson)
        {
            PostToJs(WvMessage.ToJson("live-value", new { nodeId, valueJson }));
        }

        /// <summary>
        /// Push the pending consent change and the queue depth to the form-host.
        /// </summary>
        public void PushConsentState(PendingChangeSet change, int queueDepth)
        {
            PostToJs(WvMessage.ToJson("consent", new
            {
                active = true,
                toolName = change.ToolName,
                summary = change.Summary,
                queueDepth,
                diff = change.Diff.Take(8).Select(d => new
                {
                    kind = d.Kind.ToString(),
                    label = d.Label,
                    param = d.ParamName,
                    newValue = d.NewValue,
                }),
            }));
        }

        private void PushBatchProgress()
        {
            PostToJs(WvMessage.ToJson("batch-progress", new
            {
                isRunning    = NodeProgressState.IsRunning,
                isBatch      = NodeProgressState.IsBatch,
                progress     = NodeProgressState.Progress,
                completed    = NodeProgressState.CompletedItems,
                total        = NodeProgressState.TotalItems,
                etaSeconds   = NodeProgressState.EtaSeconds,
                finalStatus  = NodeProgressState.FinalStatus,
                errorCount   = NodeProgressState.ErrorCount,
                verb         = NodeProgressState.Verb,
                stage        = NodeProgressState.Stage,
                resultPath   = NodeProgressState.ResultPath,
            }));
        }

        /// <summary>
        /// Timer for the elapsed-time tick (1Hz, only while a solve is running).
        /// Between state-transition pushes, the elapsed timer re-pushes so the
        /// panel's elapsed counter advances without solver cooperation.
        /// </summary>
        private System.Threading.Timer? _solverElapsedTimer;

        private void PushSolverProgress()
        {
            var running = SolverProgressState.IsRunning;
            // Start/stop the elapsed timer.
            if (running && _solverElapsedTimer == null)
            {
                // The callback runs on a thread-pool thread. PostToJs marshals the post onto the
                // control's thread.
                _solverElapsedTimer = new System.Threading.Timer(_ =>
                {
                    // Once the solve has ended, the timer posts the final state once more and then
                    // disposes itself. This covers a stop that arrived without a transition push.
                    if (SolverProgressState.IsRunning) PostSolverPayload();
                    else
                    {
                        PostSolverPayload();
                        _solverElapsedTimer?.Dispose();
                        _solverElapsedTimer = null;
                    }
                }, null, dueTime: 1000, period: 1000);
            }
            else if (!running && _solverElapsedTimer != null)
            {
                _solverElapsedTimer.Dispose();
                _solverElapsedTimer = null;
            }
            // Every call posts the current state, whether or not the timer was started or stopped.
            PostSolverPayload();
        }

        private void PostSolverPayload()
        {
            PostToJs(WvMessage.ToJson("solver-progress", new
            {
                isRunning            = SolverProgressState.IsRunning,
                isAmbient            = SolverProgressState.IsAmbient,
                cancelRequested      = SolverProgressState.CancelRequested,
                supersedeRequested   = SolverProgressState.SupersedeRequested,
                currentNodeId        = SolverProgressState.CurrentNodeId,
                currentNodeDisplay   = SolverProgressState.CurrentNodeDisplay,
                currentNodeType      = SolverProgressState.CurrentNodeType,
                completedNodes       = SolverProgressState.CompletedNodes,
                totalNodes           = SolverProgressState.TotalNodes,
                elapsedSeconds       = SolverProgressState.ElapsedSeconds,
                currentNodeElapsed   = SolverProgressState.CurrentNodeElapsedSeconds,
                currentNodeFraction  = SolverProgressState.CurrentNodeFraction,
                currentNodeEta       = SolverProgressState.CurrentNodeEtaSeconds,
                currentNodeStatus    = SolverProgressState.CurrentNodeStatus,
                totalEtaSeconds      = SolverProgressState.TotalEtaSeconds,
                finalStatus          = SolverProgressState.FinalStatus,
            }));
        }

        private void OnCanvasSelectionChanged(string[] nodeIds) => PushSelection(nodeIds);

        private void OnConsentPendingChanged(PendingChangeSet change, int depth) => PushConsentState(change, depth);

        private void OnConsentQueued(int depth)
        {
            // Queue depth only changed; surface it without re-emitting the diff.
            PostToJs(WvMessage.ToJson("consent", new { active = true, queueOnly = true, queueDepth = depth }));
        }

        private void OnConsentResolved(bool _) =>
            PostToJs(WvMessage.ToJson("consent", new { active = false }));

        /// <summary>
        /// Drop all cached fragment fingerprints and force a full tree push.
        /// </summary>
        public void Refresh()
        {
            lock (_pushLock)
            {
                _fingerprints.Clear();
                _lastFragmentOrder.Clear();
                _lastErrors.Clear();
            }
            // OnStateChanged takes the lock again here. A state change that runs in between sees
            // the empty snapshot and also does a full push.
            OnStateChanged(); // re-runs with empty snapshot → full tree push
        }

        private void OnStateChanged()
        {
            // StateChanged may fire off the UI thread. Serialise the
            // compare-and-push critical section so two overlapping solves
            // can't both clobber _fingerprints with stale state.
            lock (_pushLock)
            {
                OnStateChangedCore();
            }
        }

        private void OnStateChangedCore()
        {
            if (_runtime == null)
            {
                DiagLog.Info("[WebFormHost] OnStateChanged — no runtime, skipped");
                return;
            }
            DiagLog.Info($"[WebFormHost] OnStateChanged — runtime={_runtime.GetHashCode():x}");
            PushLicense();
            // Suppress pushes for solves that have been superseded — a newer
            // execution is pending, and its completion will push the form state
            // instead. The license push above is kept because license state is
            // independent of graph execution.
            //
            // The fingerprints-empty check lets a fresh attach push the form
            // even while an execution is pending.
            if (_fingerprints.Count > 0 && _bridge?.HasPendingExecution == true)
            {
                DiagLog.Info("[WebFormHost] OnStateChanged — suppressed (newer solve pending)");
                return;
            }
            // Find the root form node and extract its FormFragment.
            var rootNode = _runtime.Graph.Nodes.FirstOrDefault(n => n.TypeId == "core.form.root");
            if (rootNode == null) return;

            // A missing or non-FormFragment output means the root has not produced a fragment yet.
            // Nothing is pushed and no fingerprints change, so the first successful solve still
            // gets a full push.
            var tree = _runtime.GetOutput(rootNode.Id, "fragment") as FormFragment;
            if (tree == null) { DiagLog.Info("[WebFormHost] OnStateChanged — root fragment null (runtime not executed yet), skipped"); return; }

            var errors = CollectNodeErrors();
            var errorsChanged = !DictEqual(errors, _lastErrors);
            // The error map is captured once per pass. It rides along with whichever tree or
            // fragment message goes out, and gets its own message only when no fragment changed.
            _lastErrors = errors;
            // An empty map is passed as null rather than as an empty object.
            object? errorsPayload = errors.Count > 0 ? errors : null;

            // Flatten the tree into a list of fragments, preserving order, and
            // compute per-fragment fingerprints. Only fragments whose
            // fingerprint changed since the last push go out in the message.
            var allFragments = new List<FormFragment>();
            FlattenFragments(tree, allFragments);
            var currentIds = allFragments.Select(f => f.NodeId).ToList();

            var idSet = new HashSet<string>(currentIds);
            var lastIdSet = new HashSet<string>(_fingerprints.Keys);
            // Shape is compared both as a set and as an order, so a pure reorder with the same ids
            // still forces a full push. Duplicate NodeIds collapse to one fingerprint entry, and
            // the last one in flattened order wins.
            var shapeChanged = !idSet.SetEquals(lastIdSet)
                || !currentIds.SequenceEqual(_lastFragmentOrder);

            if (shapeChanged || _fingerprints.Count == 0)
            {
                // Shape change (new node, removal, or reorder) or cold start → full tree push.
                var newFp = new Dictionary<string, string>();
                foreach (var f in allFragments)
                    newFp[f.NodeId] = FragmentSerializer.Fingerprint(f);
                DiagLog.Info($"[WebFormHost] OnStateChanged — full push, rootNode='{rootNode.Id}', fragments={allFragments.Count}");
                // Commit only once the push has completed without throwing.
                if (!TryPush(() => PushTree(tree, errorsPayload), "full"))
                    return;
                _fingerprints.Clear();
                foreach (var kv in newFp) _fingerprints[kv.Key] = kv.Value;
                _lastFragmentOrder = currentIds;
            }
            else
            {
                // Delta push: only fragments whose fingerprint changed.
                var changed = new List<FormFragment>();
                var changedFpUpdates = new List<KeyValuePair<string, string>>();
                foreach (var f in allFragments)
                {
                    var fp = FragmentSerializer.Fingerprint(f);
                    if (!_fingerprints.TryGetValue(f.NodeId, out var lastFp) || lastFp != fp)
                    {
                        changedFpUpdates.Add(new KeyValuePair<string, string>(f.NodeId, fp));
                        changed.Add(f);
                    }
                }

                if (changed.Count > 0)
                {
                    // Log which fragments changed (by NodeId) for diagnostics.
                    DiagLog.Info($"[WebFormHost] OnStateChanged — delta push, {changed.Count} fragment(s): " +
                        string.Join(", ", changed.Take(6).Select(f => f.NodeId.Split('/').Last())));
                    // Same rule as the full-push path: only commit once the push has completed.
                    if (!TryPush(() => PushFragmentUpdates(changed, errorsPayload), "delta"))
                        return;
                    // Only the entries that were sent advance. Unchanged fragments keep their
                    // stored fingerprint.
                    foreach (var kv in changedFpUpdates) _fingerprints[kv.Key] = kv.Value;
                    // PushTree sets _lastTree itself, but a delta push does not, so it is
                    // refreshed here after the push succeeds.
                    _lastTree = tree; // keep _lastTree roughly in sync for late-joining consumers
                }
                else if (errorsChanged)
                {
                    // Error-only change: the fragments are unchanged, so the
                    // delta above has nothing to send. Delivering just the error
                    // map lets the UI surface it without re-rendering the form.
                    PostToJs(WvMessage.ToJson("node-errors", errors: errorsPayload));
                }
                else
                {
                    DiagLog.Info($"[WebFormHost] OnStateChanged — no change, {allFragments.Count} fragment(s) already current");
                }
            }
        }

        // A push that throws must not be silent: the fingerprints stay un-advanced
        // so the NEXT solve re-sends, and every caller does its own bookkeeping
        // only once the push has completed.
        private bool TryPush(Action push, string kind)
        {
            // Only exceptions thrown while building the message reach this catch. PostToJs logs
            // and swallows its own failures, and it posts asynchronously off the UI thread, so
            // such a post counts as a success here.
            try { push(); return true; }
            catch (Exception ex)
            {
                DiagLog.Error($"[WebFormHost] {kind} push failed — fingerprints left unchanged so the next solve re-sends it", ex);
                return false;
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Parse and dispatch exceptions are logged here and never propagate into the
                // WebView2 event.
                var msg = WvMessage.FromJson(e.TryGetWebMessageAsString());
                if (msg == null) return;
                // After Detach, _router is null and incoming messages are dropped.
                _router?.Dispatch(msg);
            }
            catch (Exception ex)
            {
                DiagLog.Error("[WebFormHost] WebMessageReceived error", ex);
            }
        }

        private void PostToJs(string json)
        {
            try
            {
                // Messages posted after disposal are dropped instead of throwing.
                if (_wv2.IsDisposed) return;
                if (_wv2.InvokeRequired)
                {
                    // BeginInvoke keeps runtime and timer threads from blocking on the UI thread.
                    // The control may be disposed, or not yet initialised, by the time the queued
                    // call runs, so both are checked again inside.
                    _wv2.BeginInvoke(new Action(() =>
                    {
                        if (_wv2.IsDisposed || _wv2.CoreWebView2 == null) return;
                        _wv2.CoreWebView2.PostWebMessageAsString(json);
                    }));
                    return;
                }
                // CoreWebView2 is null until the webview has initialised. Messages sent before
                // then are dropped, not queued.
                if (_wv2.CoreWebView2 == null) return;
                _wv2.CoreWebView2.PostWebMessageAsString(json);
            }
            catch (Exception ex) { DiagLog.Error("[WebFormHost] PostToJs error", ex); }
        }
    }

    /// <summary>
    /// Orphan-safe WebView2: swallows the COM exceptions thrown from focus and
    /// window-message handling once the underlying CoreWebView2 has been torn
    /// down (e.g. while a drawer is being destroyed).
    /// </summary>
    internal sealed class SafeFormWebView2 : WebView2
    {
        protected override void OnGotFocus(EventArgs e)
        {
            // Only COMException is swallowed. Any other exception still propagates.
            try { base.OnGotFocus(e); }
            catch (System.Runtime.InteropServices.COMException) { }
        }

        protected override void WndProc(ref Message m)
        {
            try { base.WndProc(ref m); }
            catch (System.Runtime.InteropServices.COMException) { }
        }
    }

    /// <summary>
    /// This wraps a raw window handle so it can be passed where WinForms expects an IWin32Window.
    /// </summary>
    internal sealed class RhinoFormWindowWrapper : IWin32Window
    {
        public IntPtr Handle { get; }
        public RhinoFormWindowWrapper(IntPtr hwnd) { Handle = hwnd; }
    }
}
