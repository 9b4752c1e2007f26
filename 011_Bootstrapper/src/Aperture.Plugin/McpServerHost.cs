/*
 * Runs a local HTTP server for Rhino that answers JSON-RPC on POST /mcp, reports status on GET
 * /health and streams events as server-sent events on GET /events. Start loads tools and resources
 * from Aperture.Tools.*.dll files beside the plugin, each in its own load context, adds the host's
 * built-in tools, and watches the folder so changed DLLs are reloaded. It then opens an
 * HttpListener whose accept loop hands each request to HandleRequest on the thread pool. A
 * tools/call waits for readiness on nodegraph_ tools, asks McpChangeGate for consent on
 * destructive names, then runs the tool on a background task or on the Rhino UI thread through
 * UiToolDispatch, recording current and recent tasks for diagnostics. The tool and resource
 * dictionaries, the tracking fields and the UI idle timestamp are shared by request handlers, the
 * Rhino idle event and the reload timer.
 */
#pragma warning disable CA1416

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using Aperture.Core;
using Aperture.Core.Dispatch;
using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.NodeGraph.Conduit;
using Rhino;
namespace Aperture.Plugin;

/// <summary>
/// Each constructed host becomes the static Instance; Start must run before any request is served,
/// and Stop or Dispose ends the listener and every open event stream.
/// </summary>
public sealed class McpServerHost : IDisposable
{
    /// <summary>
    /// One entry in the rolling history of finished tools/call requests; Status is "ok" when the
    /// tool's response reported success and "error" in every other case, including thrown
    /// exceptions.
    /// </summary>
    internal record CompletedTask(string Tool, string Status, double DurationMs, DateTime CompletedAt);
    /// <summary>
    /// One entry in the rolling history of UI-thread dispatches that ran past their timeout, as
    /// reported by UiToolDispatch through RecordUiDispatchTimeout.
    /// </summary>
    internal record UiDispatchTimeout(string Tool, double WaitedMs, DateTime AtUtc);
    /// <summary>
    /// Negotiation returns this version only when the client asks for exactly this string; every
    /// other requested version, older or newer, gets FallbackProtocolVersion.
    /// </summary>
    private const string LatestProtocolVersion = "2025-03-26";
    private const string FallbackProtocolVersion = "2024-11-05";
    public int Port { get; }
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Completed only by SignalReady and never faulted or cancelled here, so IsReady turns true
    /// only after SignalReady. WaitForReady finishes on whichever comes first, readiness or the
    /// timeout, and does not say which, so callers go on either way.
    /// </summary>
    private readonly TaskCompletionSource<bool> _readyTcs = new();
    public bool IsReady => _readyTcs.Task.IsCompletedSuccessfully;

    /// <summary>Block until the plugin has fully initialized, or timeout.</summary>
    public Task WaitForReady(int timeoutMs = 30_000) =>
        Task.WhenAny(_readyTcs.Task, Task.Delay(timeoutMs));

    /// <summary>
    /// TrySetResult makes repeated calls harmless; only the first one has an effect.
    /// </summary>
    public void SignalReady() => _readyTcs.TrySetResult(true);
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Tool names are matched case-insensitively, so "Foo" and "foo" share one slot and the last
    /// registration replaces the earlier one. Resource URIs, in contrast, must match exactly.
    /// </summary>
    private readonly Dictionary<string, ITool> _tools = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IResource> _resources = new(StringComparer.Ordinal);
    private string? _currentRequestToolName;
    /// <summary>
    /// TrackStart writes this and TrackEnd subtracts it from the current time to get a call's
    /// duration.
    /// </summary>
    private DateTime _currentRequestStarted;
    /// <summary>
    /// Kept as raw UTC ticks in a long so it can be read and written atomically with Interlocked
    /// from the UI thread and from diagnostic callers.
    /// </summary>
    private long _lastUiIdleTicksUtc = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Non-null while a UI-thread tool is running; written under _uiDiagLock and read by
    /// GetCurrentTaskInfo.
    /// </summary>
    private string? _currentUiToolName;
    private DateTime _currentUiToolStarted;
    /// <summary>
    /// Guarded by locking the list itself and capped at MaxRecentTasks by dropping the oldest
    /// entry.
    /// </summary>
    private readonly List<CompletedTask> _recentTasks = new();
    private readonly List<UiDispatchTimeout> _recentUiDispatchTimeouts = new();
    /// <summary>
    /// Guards the current UI tool fields and the UI dispatch timeout list; _recentTasks has its own
    /// lock.
    /// </summary>
    private readonly object _uiDiagLock = new();
    private const int MaxRecentTasks = 20;
    private const int MaxRecentUiDispatchTimeouts = 20;

    /// <summary>
    /// Used for every response envelope and for parsing tool arguments.
    /// AllowNamedFloatingPointLiterals writes NaN and Infinity as strings instead of throwing
    /// during serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Same settings but indented; used only for the text form of a successful tool result.
    /// </summary>
    private static readonly JsonSerializerOptions JsonResultOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Points at the most recently constructed host and is not cleared by Stop or Dispose.
    /// </summary>
    public static McpServerHost? Instance { get; private set; }

    public McpServerHost(int port = 0)
    {
        // Zero or a negative value means McpEndpoint.Port. For example, new McpServerHost()
        // listens on McpEndpoint.Port, while new McpServerHost(9000) listens on 9000.
        Port = port > 0 ? port : McpEndpoint.Port;
        Instance = this;
    }

    /// <summary>
    /// Rebuilds a UTC DateTime from the ticks read atomically, so a concurrent MarkUiIdleNow never
    /// yields a torn value.
    /// </summary>
    internal DateTime GetLastUiIdleUtc()
        => new DateTime(Interlocked.Read(ref _lastUiIdleTicksUtc), DateTimeKind.Utc);

    /// <summary>
    /// Returns a sorted copy, so callers can enumerate it even if tools are reloaded meanwhile.
    /// </summary>
    internal IReadOnlyList<string> GetRegisteredToolNames()
        => _tools.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Called on each Rhino idle event and once at Start. Comparing GetLastUiIdleUtc with the
    /// current time shows how long the UI thread has gone without an idle event.
    /// </summary>
    internal void MarkUiIdleNow()
        => Interlocked.Exchange(ref _lastUiIdleTicksUtc, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Subscribed in Start and removed in Stop.
    /// </summary>
    private void OnRhinoIdle(object? sender, EventArgs e)
        => MarkUiIdleNow();

    // ── Start / Stop ─────────────────────────────────────────────────────────

    public void Start()
    {
        // Tools load before the listener opens, so the first tools/list already sees the full set.
        using (DiagLog.Time("McpServerHost.LoadTools"))
            LoadTools();

        using (DiagLog.Time("McpServerHost.HttpListener.Start"))
        {
            _listener = new HttpListener();
            // The prefix binds only localhost on Port; _listener.Start throws if the prefix cannot
            // be registered, leaving IsRunning false and no accept loop.
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
        }
        // The token created here also bounds every /events stream, so cancelling it in Stop closes
        // those streams.
        _cts = new CancellationTokenSource();
        IsRunning = true;
        Rhino.RhinoApp.Idle += OnRhinoIdle;
        MarkUiIdleNow();
        // Started without awaiting; ListenLoop catches its own errors, so the returned task is
        // never observed.
        _ = Task.Run(() => ListenLoop(_cts.Token));
    }

    /// <summary>
    /// Cancelling first and then stopping the listener makes a pending GetContextAsync fail, which
    /// ends ListenLoop through its catch blocks. Null-conditional calls make a second Stop a no-op.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _listener?.Close();
        _listener = null;
        _cts = null;
        IsRunning = false;
        Rhino.RhinoApp.Idle -= OnRhinoIdle;
    }

    /// <summary>
    /// Dispose only stops the listener and shares Stop's behavior.
    /// </summary>
    public void Dispose() => Stop();

    // ── Tool registry ────────────────────────────────────────────────────────

    private void LoadTools()
    {
        // Clearing lets LoadTools rebuild the registry from scratch when it is called again.
        _tools.Clear();
        _resources.Clear();

        // Load Aperture.Tools.*.dll plugins from the same directory as this plugin.
        var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        // Directory.GetFiles searches only the top level of the plugin folder, not its subfolders.
        var toolDlls = Directory.GetFiles(pluginDir, "Aperture.Tools.*.dll");
        DiagLog.Info($"[Aperture] LoadTools: scanning {toolDlls.Length} tool DLL(s)");
        foreach (var dll in toolDlls)
        {
            var dllName = Path.GetFileName(dll);
            var sw = Stopwatch.StartNew();
            try
            {
                // A DLL that throws is logged and skipped; the remaining DLLs still load, and each
                // load is timed either way.
                LoadToolDll(dll);
            }
            catch (Exception ex)
            {
                DiagLog.Warn($"[MCP] Failed to load from {dllName}: {ex.Message}");
            }
            finally
            {
                sw.Stop();
                DiagLog.Timing($"  LoadTool {dllName}", sw.ElapsedMilliseconds);
            }
        }

        // Also register host-owned internal tools
        RegisterTool(new SolverStatusTool());

        // Host-owned tools register after the DLL scan, so a DLL tool with the same name (ignoring
        // case) is replaced by the host's tool.
        RegisterTool(new CaptureFreezeSnapshotTool());
        RegisterTool(new UiThreadDiagnosticsTool());
        RegisterTool(new DispatchStatusTool());

        RegisterTool(new ApertureOpenTool());

        // MCP consent tools
        RegisterTool(new McpConsentGrantTool());
        RegisterTool(new McpConsentRejectTool());
        RegisterTool(new McpSetAutoConsentTool());

        RegisterTool(new InspectFormTreeTool());

        // Installs the folder watcher only once; later LoadTools calls return early inside
        // InstallToolWatcher.
        InstallToolWatcher(pluginDir);

        DiagLog.Info($"[MCP] {_tools.Count} tool(s), {_resources.Count} resource(s) registered.");
    }

    /// <summary>
    /// Adds or replaces a tool by name. Tools added here are not recorded in _dllRegistrations, so
    /// unloading a DLL never removes them.
    /// </summary>
    public void RegisterTool(ITool tool)
    {
        _tools[tool.Name] = tool;
        DiagLog.Info($"[MCP] Registered dynamic tool: {tool.Name}");
    }

    /// <summary>
    /// Streams events to one client until the server token is cancelled or a write fails: an
    /// optional resync notice, then a replay from the hub's buffer after since, then live events
    /// pulled from a bounded queue, with a comment-line heartbeat every 15 seconds.
    /// </summary>
    private async Task HandleEventsSse(HttpListenerResponse resp, long since, CancellationToken ct)
    {
        resp.ContentType = "text/event-stream";
        resp.Headers.Add("Cache-Control", "no-cache");
        resp.Headers.Add("Connection", "keep-alive");
        resp.Headers.Add("X-Accel-Buffering", "no");
        // Chunked encoding is needed because the stream has no known length; the X-Accel-Buffering
        // header asks buffering proxies to pass each frame through at once.
        resp.SendChunked = true;

        // All writes to the response stream must be serialized: envelope writes and
        // the heartbeat below must not interleave on the stream. Guard with a semaphore.
        var writeLock = new System.Threading.SemaphoreSlim(1, 1);

        try
        {
            // Catchup
            if (since > 0 && EventStreamHub.IsBeyondBuffer(since))
            {
                // Sent when the hub reports that since lies outside its buffer, so the client
                // knows it missed events; the replay below still follows with whatever the buffer
                // holds.
                var resync = System.Text.Encoding.UTF8.GetBytes(
                    "event: resync\ndata: {\"reason\":\"requested seq beyond buffer\"}\n\n");
                await resp.OutputStream.WriteAsync(resync, ct);
                await resp.OutputStream.FlushAsync(ct);
            }

            // Replay runs before the live subscription, writing each buffered envelope in the
            // order GetSince returns them.
            foreach (var env in EventStreamHub.GetSince(since))
                await WriteEnvelope(env);

            // Live push
            var queue = new System.Collections.Concurrent.BlockingCollection<EventEnvelope>(
                new System.Collections.Concurrent.ConcurrentQueue<EventEnvelope>(),
                boundedCapacity: 500);

            Action unsub = EventStreamHub.Subscribe(env =>
            {
                // The hub callback never blocks the publisher: TryAdd fails at once when full. It
                // then drops the oldest envelope and tries once more; if that retry also fails,
                // the new envelope is lost. With 500 queued, the 501st envelope evicts the first.
                if (!queue.TryAdd(env))
                {
                    // Queue is full: evict the oldest envelope and retry once.
                    queue.TryTake(out _);
                    queue.TryAdd(env);
                }
            });

            try
            {
                // A line starting with ':' is an SSE comment that clients ignore, so the ping
                // keeps an idle connection open without producing an event.
                var heartbeat = DateTime.UtcNow.AddSeconds(15);
                while (!ct.IsCancellationRequested)
                {
                    // The 250 ms timeout lets the loop recheck cancellation and the heartbeat
                    // deadline about four times a second even when no events arrive.
                    if (queue.TryTake(out var env, 250))  // 250ms poll
                        await WriteEnvelope(env);

                    if (DateTime.UtcNow >= heartbeat)
                    {
                        var ping = System.Text.Encoding.UTF8.GetBytes(": ping\n\n");
                        await writeLock.WaitAsync(ct);
                        try
                        {
                            await resp.OutputStream.WriteAsync(ping, ct);
                            await resp.OutputStream.FlushAsync(ct);
                        }
                        finally { writeLock.Release(); }
                        heartbeat = DateTime.UtcNow.AddSeconds(15);
                    }
                }
            }
            finally
            {
                // Unsubscribing before Dispose stops the hub from calling into a queue that is
                // about to be disposed.
                unsub();
                queue.Dispose();
            }
        }
        catch (OperationCanceledException) { /* client disconnected — fine */ }
        catch (Exception) { /* connection lost */ }
        finally
        {
            // The client may already be gone, so a failing Close is ignored.
            try { resp.Close(); } catch { }
        }

        // Local function that shares resp, writeLock and ct with the enclosing method; each
        // envelope becomes one "data:" line, and the blank line that follows ends the SSE event.
        async Task WriteEnvelope(EventEnvelope env)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                type = env.Type,
                seq = env.Seq,
                category = env.Category,
                origin = env.Origin,
                payload = env.Payload
            }, EventStreamHub.JsonOpts);

            var frame = System.Text.Encoding.UTF8.GetBytes($"data: {json}\n\n");

            // Taking the same lock as the heartbeat keeps a frame and a ping from interleaving
            // their bytes on the stream.
            await writeLock.WaitAsync(ct);
            try
            {
                await resp.OutputStream.WriteAsync(frame, ct);
                await resp.OutputStream.FlushAsync(ct);
            }
            finally
            {
                writeLock.Release();
            }
        }
    }

    // ── HTTP listener ─────────────────────────────────────────────────────────

    private async Task ListenLoop(CancellationToken ct)
    {
        // Exits when cancelled or when the listener is gone or no longer listening. Each accepted
        // context is handled on the thread pool, so a slow tool call never holds up accepting the
        // next request.
        while (!ct.IsCancellationRequested && _listener?.IsListening == true)
        {
            try
            {
                var ctx = await _listener.GetContextAsync();
                _ = Task.Run(() => HandleRequest(ctx), ct);
            }
            catch (HttpListenerException) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop goes on accepting.
                DiagLog.Warn($"[MCP] Listener error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Steps run in a fixed order: Origin check, CORS headers, preflight reply, then routing by
    /// method and path. Errors from any handler become a 500.
    /// </summary>
    private async Task HandleRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        try
        {
            var origin = req.Headers["Origin"];
            // Requests with no Origin header, as sent by non-browser clients, pass. A browser page
            // is allowed only when its origin is a loopback host; for example, an origin of
            // localhost on port 3000 passes, while any remote host gets 403.
            if (!string.IsNullOrEmpty(origin) && !IsLoopbackOrigin(origin))
            {
                resp.StatusCode = 403;
                resp.Close();
                return;
            }
            // Echoes the caller's own origin rather than a wildcard, and only after it passed the
            // loopback check.
            if (!string.IsNullOrEmpty(origin))
                resp.AddHeader("Access-Control-Allow-Origin", origin);
            resp.AddHeader("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            resp.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept");

            // Preflight requests are answered with 200 and the CORS headers for any path, before
            // routing.
            if (req.HttpMethod == "OPTIONS")
            {
                resp.StatusCode = 200;
                resp.Close();
                return;
            }

            // Trailing slashes are trimmed, so "/mcp/" routes like "/mcp"; a bare "/" becomes
            // empty and falls through to 404.
            var path = req.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;

            // MCP Streamable HTTP transport (2025-03-26): single POST /mcp for all requests/responses.
            // GET /mcp is spec'd for server→client SSE push, but we don't implement that —
            // return 405 so clients explicitly know not to send GET requests to this endpoint.
            if (req.HttpMethod == "POST" && path == "/mcp")
            {
                await HandleMcpPost(req, resp);
            }
            else if (req.HttpMethod == "GET" && path == "/mcp")
            {
                // 405 with an Allow header tells the client that this path takes only POST.
                resp.StatusCode = 405;
                resp.AddHeader("Allow", "POST, OPTIONS");
                await WriteJson(resp, new { error = "This MCP server uses Streamable HTTP (POST-only). " +
                    "GET /mcp is not supported. Set type=http in your MCP client config." });
            }
            else if (req.HttpMethod == "GET" && path == "/health")
            {
                // Reports only the listening port and the number of registered tools.
                await WriteJson(resp, new { status = "ok", port = Port, tools = _tools.Count });
            }
            else if (req.HttpMethod == "GET" && path == "/events")
            {
                long since = 0;
                var sinceArg = req.QueryString["since"];
                // A missing or unparsable since leaves 0. A negative value parses but skips the
                // resync check, which requires since > 0.
                if (!string.IsNullOrEmpty(sinceArg) && long.TryParse(sinceArg, out var s)) since = s;

                // The request task stays busy for the whole life of the stream; the server token
                // ends it on Stop.
                await HandleEventsSse(resp, since, _cts?.Token ?? CancellationToken.None);
            }
            else
            {
                // 404 for every other method and path.
                resp.StatusCode = 404;
                resp.Close();
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn($"[MCP] Request error: {ex.Message}");
            // The response may already be closed or partly sent, so setting the status can throw;
            // that failure is ignored.
            try { resp.StatusCode = 500; resp.Close(); } catch { }
        }
    }

    private static bool IsLoopbackOrigin(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;

    // ── MCP endpoint ──────────────────────────────────────────────────────────

    private async Task HandleMcpPost(HttpListenerRequest req, HttpListenerResponse resp)
    {
        // The request's declared content encoding decides how the body bytes are decoded.
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
        var body = await reader.ReadToEndAsync();

        JsonDocument doc;
        // Invalid JSON gets HTTP 400 with JSON-RPC error -32700 and a null id, because no id can
        // be read.
        try { doc = JsonDocument.Parse(body); }
        catch { resp.StatusCode = 400; await WriteJson(resp, MakeError(-32700, "Parse error", null)); return; }

        var root = doc.RootElement;
        // A missing method leaves null and falls to "Method not found". A non-string method, or a
        // root that is not an object, such as a batch array, makes the JSON API throw, which
        // HandleRequest turns into a 500.
        var method = root.TryGetProperty("method", out var m) ? m.GetString() : null;

        // Requests have an "id"; notifications do not.
        // Per Streamable HTTP spec, notifications MUST be acknowledged with 202 Accepted and no body.
        if (!root.TryGetProperty("id", out var idProp) || idProp.ValueKind == JsonValueKind.Undefined)
        {
            // Any body without an id is acknowledged with 202 whatever its method. An explicit
            // null id counts as a request, because only a missing property is checked.
            resp.StatusCode = 202;
            resp.Close();
            return;
        }

        // Clone keeps the id usable on its own apart from the parsed document, and it serializes
        // back as the same JSON number or string.
        var id = idProp.Clone();

        object result;
        switch (method)
        {
            case "initialize":
                result = HandleInitialize(id, root);
                break;
            case "tools/list":
                result = HandleToolsList(id);
                break;
            case "tools/call":
                result = await HandleToolCall(id, root);
                break;
            case "resources/list":
                result = HandleResourcesList(id);
                break;
            case "resources/read":
                result = HandleResourcesRead(id, root);
                break;
            // Unknown methods get JSON-RPC -32601. Like every result here, this error is sent with
            // HTTP status 200.
            default:
                result = MakeError(-32601, $"Method not found: {method}", id);
                break;
        }

        await WriteJson(resp, result);
    }

    private static string SafeAssemblyPath()
    {
        // Any failure yields an empty string so initialize never fails over this field.
        try { return typeof(AperturePlugin).Assembly.Location ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static string SafeHostTitle()
    {
        // MainWindowTitle is empty when the process has no main window; exceptions are also turned
        // into an empty string.
        try { return System.Diagnostics.Process.GetCurrentProcess().MainWindowTitle ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Missing params or protocolVersion selects the fallback version; otherwise only an exact
    /// match with the latest version keeps it. A protocolVersion that is not a string makes
    /// GetString throw, which HandleRequest turns into a 500.
    /// </summary>
    private static object HandleInitialize(object? id, JsonElement root)
    {
        // Negotiate protocol version — return the client's version if we support it,
        // otherwise fall back to our latest supported version (2024-11-05).
        string negotiatedVersion;
        if (!root.TryGetProperty("params", out var p) ||
            !p.TryGetProperty("protocolVersion", out var pv))
        {
            negotiatedVersion = FallbackProtocolVersion;
        }
        else
        {
            var clientVersion = pv.GetString() ?? FallbackProtocolVersion;
            negotiatedVersion = clientVersion == LatestProtocolVersion
                ? LatestProtocolVersion
                : FallbackProtocolVersion;
        }

        // serverInfo reports McpEndpoint.Port, which can differ from Port when a non-zero port was
        // passed to the constructor.
        return MakeResult(id, new
        {
            protocolVersion = negotiatedVersion,
            capabilities = new { tools = new { }, resources = new { } },
            serverInfo = new
            {
                name = "aperture",
                version = "1.0.0",
                variant = "Public",
                port = McpEndpoint.Port,
                pid = Environment.ProcessId,
                assemblyLocation = SafeAssemblyPath(),
                hostTitle = SafeHostTitle()
            },
            instructions = "You are connected to a live Rhino 8 session via Aperture. You can create geometry, query documents, run scripts, and build parametric node graphs. The node graph is a visual programming system — search for nodes with nodegraph_search_registry, then place and wire them. Read aperture://docs/graph-authoring before building your first graph. For complex graphs, use nodegraph_load_graph with inline JSON instead of calling add_node repeatedly. Custom nodes can be created as .node.cs scripts via nodegraph_create_script_node. Graphs can be graduated into form-driven Shells via shell_create. When working with Shell form UI (adding controls, building column layouts, debugging empty sections), read aperture://docs/shell-authoring first — it covers the fragment→fragment wiring contract, FormSectionNode layout types, fragment tree debugging, and the commit/refresh workflow. SESSION START: call nodegraph_subscribe_events at the start of every session to begin receiving live graph events. Node errors are emitted as nodeStateChanged events with state='Error', an error message, and a human-readable 'path' field (e.g. 'Shadow Analysis > Capture') so you can locate the failing node without entering subnets. Check nodegraph_get_recent_events after any evaluation to catch errors that fired before you subscribed.",
        });
    }

    private object HandleToolsList(object? id)
    {
        // Order follows dictionary enumeration, and InputSchema is passed to the serializer
        // unchanged.
        var tools = _tools.Values.Select(t => new
        {
            name = t.Name,
            description = t.Description,
            inputSchema = t.InputSchema
        });

        return MakeResult(id, new { tools });
    }

    /// <summary>
    /// Only UI-thread tools show up here, because background calls never set _currentUiToolName.
    /// StartedAt keeps the last start time even after the name is cleared.
    /// </summary>
    internal (string ToolName, DateTime StartedAt, bool IsRunning) GetCurrentTaskInfo()
    {
        return (
            _currentUiToolName,
            _currentUiToolStarted,
            _currentUiToolName is not null
        );
    }

    internal IReadOnlyList<CompletedTask> GetRecentTasks()
    {
        // Returns a copy taken under the lock, so callers can enumerate while new entries arrive.
        lock (_recentTasks)
            return _recentTasks.ToList();
    }

    internal IReadOnlyList<UiDispatchTimeout> GetRecentUiDispatchTimeouts()
    {
        lock (_uiDiagLock)
            return _recentUiDispatchTimeouts.ToList();
    }

    /// <summary>
    /// The request fields are set for every tool; the UI fields are set only when the tool runs on
    /// the UI thread.
    /// </summary>
    private void TrackStart(string toolName, bool isUiThreadTool)
    {
        _currentRequestToolName  = toolName;
        _currentRequestStarted   = DateTime.UtcNow;

        if (!isUiThreadTool) return;

        lock (_uiDiagLock)
        {
            _currentUiToolName    = toolName;
            _currentUiToolStarted = DateTime.UtcNow;
        }
    }

    private void TrackEnd(string toolName, bool success, bool isUiThreadTool)
    {
        // Duration is the time since the most recent TrackStart, read from the shared start field.
        var durationMs = (DateTime.UtcNow - _currentRequestStarted).TotalMilliseconds;
        _currentRequestToolName = null;

        if (isUiThreadTool)
        {
            lock (_uiDiagLock)
            {
                // Cleared only if the marker still names this tool, so ending one UI call does not
                // erase the marker of a different UI tool that started later.
                if (string.Equals(_currentUiToolName, toolName, StringComparison.Ordinal))
                    _currentUiToolName = null;
            }
        }

        lock (_recentTasks)
        {
            _recentTasks.Add(new CompletedTask(
                Tool: toolName,
                Status: success ? "ok" : "error",
                DurationMs: durationMs,
                CompletedAt: DateTime.UtcNow));

            // Keeps at most MaxRecentTasks entries: the 21st addition drops index 0, leaving the
            // newest 20.
            if (_recentTasks.Count > MaxRecentTasks)
                _recentTasks.RemoveAt(0);
        }
    }

    /// <summary>
    /// Called back by UiToolDispatch.RunWithTimeout when a UI dispatch passes its timeout. History
    /// is capped at MaxRecentUiDispatchTimeouts the same way as recent tasks, and a 10,000 ms wait
    /// is logged as "10.0s".
    /// </summary>
    internal void RecordUiDispatchTimeout(string toolName, TimeSpan waitTime)
    {
        lock (_uiDiagLock)
        {
            _recentUiDispatchTimeouts.Add(new UiDispatchTimeout(
                Tool: toolName,
                WaitedMs: waitTime.TotalMilliseconds,
                AtUtc: DateTime.UtcNow));

            if (_recentUiDispatchTimeouts.Count > MaxRecentUiDispatchTimeouts)
                _recentUiDispatchTimeouts.RemoveAt(0);
        }

        DiagLog.Warn($"[MCP] UI dispatch timeout after {waitTime.TotalSeconds:F1}s while waiting for '{toolName}'.");
    }

    // ── Tool DLL hot-swap (Aperture.Tools.*.dll) ──────────────────────────────

    // Per-DLL load contexts and registered tool/resource names so we can unload/reload by file name.
    private readonly Dictionary<string, AssemblyLoadContext> _toolContexts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by file name without a directory, ignoring case; lists exactly the tool names and
    /// resource URIs each DLL added, so UnloadToolDll can remove just those.
    /// </summary>
    private readonly Dictionary<string, (List<string> Tools, List<string> Resources)> _dllRegistrations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards only _pendingReloads, which the watcher callbacks and the debounce timer touch from
    /// different threads.
    /// </summary>
    private readonly object _toolReloadLock = new();
    /// <summary>
    /// A set, so a burst of events for one file queues a single reload.
    /// </summary>
    private readonly HashSet<string> _pendingReloads = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Load tools from a single DLL in an isolated AssemblyLoadContext so the file
    /// isn't locked when we want to replace it. Track registrations by file name.
    /// </summary>
    private void LoadToolDll(string dllPath)
    {
        var dllName = Path.GetFileName(dllPath);
        var contextName = "Tools:" + Path.GetFileNameWithoutExtension(dllName);
        // Each DLL gets its own ToolAssemblyContext named "Tools:" plus the file name without its
        // extension.
        var context = new ToolAssemblyContext(dllPath, contextName);

        // Open with FileShare.ReadWrite so an in-flight build can still overwrite.
        Assembly asm;
        // LoadFromStream reads the assembly from the opened stream, and the using block closes the
        // file once loading is done.
        using (var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            asm = context.LoadFromStream(fs);

        var addedTools = new List<string>();
        var addedResources = new List<string>();

        // Only public types are scanned. IsAbstract is also true for interfaces, so interface and
        // abstract types are skipped.
        foreach (var type in asm.GetExportedTypes())
        {
            if (type.IsAbstract)
                continue;

            // The type needs a public parameterless constructor; if Activator throws, the
            // remaining types in this DLL are skipped and the caller logs the failure. A type that
            // implements both ITool and IResource is created twice, once for each role.
            if (typeof(ITool).IsAssignableFrom(type))
            {
                var tool = (ITool)Activator.CreateInstance(type)!;
                // A tool whose name another DLL already registered replaces that entry.
                _tools[tool.Name] = tool;
                addedTools.Add(tool.Name);
                DiagLog.Info($"[MCP] Registered tool: {tool.Name}");
            }

            if (typeof(IResource).IsAssignableFrom(type))
            {
                var resource = (IResource)Activator.CreateInstance(type)!;
                _resources[resource.Uri] = resource;
                addedResources.Add(resource.Uri);
                DiagLog.Info($"[MCP] Registered resource: {resource.Uri}");
            }
        }

        // Both maps are written only after every type loaded, keyed by file name to match
        // UnloadToolDll.
        _toolContexts[dllName] = context;
        _dllRegistrations[dllName] = (addedTools, addedResources);
    }

    /// <summary>
    /// Removes the names this DLL registered, then asks its load context to unload. Unloading a
    /// collectible context only completes once nothing references its types. An unknown key does
    /// nothing.
    /// </summary>
    private void UnloadToolDll(string dllKey)
    {
        if (_dllRegistrations.TryGetValue(dllKey, out var regs))
        {
            foreach (var n in regs.Tools) _tools.Remove(n);
            foreach (var u in regs.Resources) _resources.Remove(u);
            _dllRegistrations.Remove(dllKey);
        }
        if (_toolContexts.TryGetValue(dllKey, out var ctx))
        {
            try { ctx.Unload(); }
            catch (Exception ex) { DiagLog.Warn($"[Aperture] Tool DLL unload failed for {dllKey}: {ex.Message}"); }
            _toolContexts.Remove(dllKey);
        }
    }

    private void InstallToolWatcher(string pluginDir)
    {
        if (_toolDllWatcher is not null) return;

        // Watches only the plugin folder, reacting to writes, size changes, renames and creations
        // of matching files.
        _toolDllWatcher = new FileSystemWatcher(pluginDir, "Aperture.Tools.*.dll")
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };

        FileSystemEventHandler handler = (_, e) =>
        {
            // Only paths ending in .dll are queued.
            if (!e.FullPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return;
            lock (_toolReloadLock) { _pendingReloads.Add(e.FullPath); }
            _toolReloadDebounce?.Dispose();
            // Each event replaces the previous timer with a one-shot 300 ms timer, so a burst of
            // writes gives one flush 300 ms after the last event. For example, events at 0, 100
            // and 250 ms flush at about 550 ms, on a thread-pool thread.
            _toolReloadDebounce = new Timer(_ => FlushPendingReloads(), null, 300, Timeout.Infinite);
        };
        _toolDllWatcher.Changed += handler;
        _toolDllWatcher.Created += handler;
        // Uses the new name from the rename, so a file renamed into the pattern is loaded under
        // that name.
        _toolDllWatcher.Renamed += (_, e) =>
        {
            if (!e.FullPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return;
            lock (_toolReloadLock) { _pendingReloads.Add(e.FullPath); }
            _toolReloadDebounce?.Dispose();
            _toolReloadDebounce = new Timer(_ => FlushPendingReloads(), null, 300, Timeout.Infinite);
        };
    }

    private FileSystemWatcher? _toolDllWatcher;
    private Timer? _toolReloadDebounce;

    private void FlushPendingReloads()
    {
        string[] paths;
        lock (_toolReloadLock)
        {
            // The set is copied and cleared under the lock, and reloads run outside it, so new
            // events can queue while DLLs are reloading.
            paths = _pendingReloads.ToArray();
            _pendingReloads.Clear();
        }
        foreach (var path in paths)
            ReloadToolDll(path);
    }

    private void ReloadToolDll(string dllPath)
    {
        // A deleted file is skipped without unloading its tools.
        if (!File.Exists(dllPath)) return;
        var dllName = Path.GetFileName(dllPath);
        try
        {
            // Unload, collect, then load, in that order. If LoadToolDll throws after the unload,
            // that DLL's tools stay unregistered until a later reload succeeds.
            UnloadToolDll(dllName);
            // Force GC so the prior load context can be collected before the new one is loaded.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            LoadToolDll(dllPath);
            DiagLog.Info($"[Aperture] Hot-reloaded tool DLL: {dllName}");
        }
        catch (Exception ex)
        {
            DiagLog.Error($"[Aperture] Tool DLL reload failed for {dllName}: {ex.Message}", null);
        }
    }

    private object HandleResourcesList(object? id)
    {
        // Lists every registered resource in dictionary order, with its metadata only.
        var resources = _resources.Values.Select(r => new
        {
            uri = r.Uri,
            name = r.Name,
            description = r.Description,
            mimeType = r.MimeType
        });

        return MakeResult(id, new { resources });
    }

    private object HandleResourcesRead(object? id, JsonElement root)
    {
        string? uri = null;
        if (root.TryGetProperty("params", out var p) &&
            p.TryGetProperty("uri", out var u))
            uri = u.GetString();

        // A missing or empty uri returns JSON-RPC -32602 inside a normal HTTP 200 response.
        if (string.IsNullOrEmpty(uri))
            return MakeError(-32602, "Missing required parameter: uri", id);

        if (!_resources.TryGetValue(uri, out var resource))
            return MakeError(-32602, $"Unknown resource: {uri}", id);

        try
        {
            // A Read failure is turned into error -32603 below. The returned uri comes from the
            // content, not from the request.
            var content = resource.Read();
            return MakeResult(id, new
            {
                contents = new[]
                {
                    new
                    {
                        uri = content.Uri,
                        mimeType = content.MimeType,
                        text = content.Text
                    }
                }
            });
        }
        catch (Exception ex)
        {
            return MakeError(-32603, $"Failed to read resource {uri}: {ex.Message}", id);
        }
    }

    /// <summary>
    /// Runs a tool directly, skipping the readiness wait, the consent gate, task tracking and the
    /// audit log; any exception becomes a failed ToolResponse instead of being thrown.
    /// </summary>
    internal async Task<ToolResponse> ExecuteToolForDiagnosticsAsync(
        string toolName,
        Dictionary<string, object>? parameters = null,
        int timeoutMs = 10_000)
    {
        if (!_tools.TryGetValue(toolName, out var tool))
            return ToolResponse.Fail($"Unknown tool: {toolName}");

        var request = new ToolRequest(toolName, parameters ?? new Dictionary<string, object>());

        try
        {
            // Background tools run on the caller's thread; every other threading mode goes through
            // the UI-thread dispatcher with the given timeout.
            if (tool.ThreadingMode == ToolThreadingMode.Background)
            {
                return await tool.ExecuteAsync(request);
            }

            return await DispatchToUiThread(tool, request, timeoutMs);
        }
        catch (Exception ex)
        {
            return ToolResponse.Fail(ex);
        }
    }

    // ── tools/call dispatch ───────────────────────────────────────────────────

    private Task<ToolResponse> DispatchToUiThread(ITool tool, ToolRequest request, int timeoutMs = 10000)
        => UiToolDispatch.RunWithTimeout(
            tool,
            request,
            action => RhinoApp.InvokeOnUiThread(action),
            timeoutMs,
            RecordUiDispatchTimeout);

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static object MakeResult(object? id, object result)
        => new { jsonrpc = "2.0", id, result };

    /// <summary>
    /// When id is null it serializes as JSON null.
    /// </summary>
    private static object MakeError(int code, string message, object? id)
        => new { jsonrpc = "2.0", id, error = new { code, message } };

    /// <summary>
    /// Writes the whole payload with an exact Content-Length, then closes the response, so nothing
    /// can be written after. The status code is whatever the caller set, or 200 by default.
    /// </summary>
    private static async Task WriteJson(HttpListenerResponse resp, object payload)
    {
        var json = JsonSerializer.Serialize(payload, JsonOpts);
        var bytes = Encoding.UTF8.GetBytes(json);
        resp.ContentType = "application/json";
        resp.ContentEncoding = Encoding.UTF8;
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
        resp.Close();
    }

    /// <summary>
    /// Handles an incoming tools/call JSON-RPC request.
    /// Applies the McpChangeGate consent gate BEFORE executing destructive operations,
    /// then dispatches to UI or Background thread and wraps the result in MCP content format.
    /// </summary>
    private async Task<object> HandleToolCall(object? id, JsonElement root)
    {
        try
        {
            // GetProperty throws when params or name is missing; the outer catch turns that into
            // JSON-RPC -32603 with the exception message.
            var paramsEl = root.GetProperty("params");
            var toolName = paramsEl.GetProperty("name").GetString() ?? string.Empty;

            JsonElement argsEl;
            // When arguments is absent, argsEl stays default with ValueKind Undefined, so the call
            // gets an empty parameter dictionary.
            _ = paramsEl.TryGetProperty("arguments", out argsEl);

            if (!_tools.TryGetValue(toolName, out var tool))
                return MakeError(-32602, $"Unknown tool: {toolName}", id);

            // Deserializing into Dictionary<string, object> leaves each value as a JsonElement;
            // tools must convert values themselves.
            var parameters = argsEl.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<Dictionary<string, object>>(argsEl.GetRawText(), JsonOpts)
                    ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();

            var request = new ToolRequest(toolName, parameters);
            ToolResponse? response = null;

            // ── Gate: wait for host readiness on node-graph tools ──────────
            if (toolName.StartsWith("nodegraph_") && !IsReady)
            {
                DiagLog.Info($"[MCP] Tool '{toolName}' waiting for plugin readiness...");
                // Waits up to the default 30 seconds and then continues even if the plugin never
                // became ready.
                await WaitForReady();
            }

            // ── Gate: consent for destructive operations ────────────────────
            if (McpOperationClassifier.IsDestructive(toolName))
            {
                // The diff is built from the raw arguments before consent is asked. With no
                // arguments, the default element makes TryGetProperty throw, which ends in -32603.
                var changeSet = BuildDiff(toolName, argsEl);
                // Waits until the gate returns a decision. Rejected maps to "user_rejected" and
                // any other non-granted result to "queue_flushed"; both come back as a normal text
                // result, not isError.
                var decision = await McpChangeGate.Instance.ProposeAsync(changeSet);
                if (decision != ConsentResult.Granted)
                {
                    var reason = decision == ConsentResult.Rejected ? "user_rejected" : "queue_flushed";
                    return MakeResult(id, new
                    {
                        content = new[] { new { type = "text", text = $"{{\"status\":\"rejected\",\"operationId\":\"{changeSet.OperationId}\",\"reason\":\"{reason}\"}}" } }
                    });
                }
            }

            // ── Execute ───────────────────────────────────────────────────────
            var isUiThreadTool = tool.ThreadingMode != ToolThreadingMode.Background;
            // auditStart measures only execution, after the readiness and consent waits.
            var succeeded      = false;
            var auditStart     = DateTime.UtcNow;

            // TrackStart runs before the try, so the finally always pairs it with exactly one
            // TrackEnd.
            TrackStart(toolName, isUiThreadTool);
            try
            {
                if (tool.ThreadingMode == ToolThreadingMode.Background)
                {
                    response = await tool.ExecuteAsync(request);
                }
                else
                {
                    response = await DispatchToUiThread(tool, request);
                }

                // An exception from the tool leaves succeeded false; the finally still records and
                // audits the call, and the outer catch then returns -32603.
                succeeded = response.Success;
            }
            finally
            {
                TrackEnd(toolName, succeeded, isUiThreadTool);
                // The audit entry records the parsed arguments, the execution time in whole
                // milliseconds, success and any error text.
                McpAuditLog.Log(
                    toolName,
                    parameters,
                    (long)(DateTime.UtcNow - auditStart).TotalMilliseconds,
                    succeeded,
                    response?.Error);
            }

            // A failed tool becomes an MCP result with isError true and an "Error:" text, not a
            // JSON-RPC error.
            if (response == null || !response.Success)
            {
                return MakeResult(id, new
                {
                    content = new[] { new { type = "text", text = $"Error: {response?.Error ?? "Tool execution failed."}" } },
                    isError = true
                });
            }

            // Serialize with indentation so AI agents can read structured results easily
            var json = JsonSerializer.Serialize(response.Result, JsonResultOpts).Replace("\r\n", "\n");

            // CRLF line endings from indented serialization are normalized to LF before the text
            // is wrapped as MCP content.
            return MakeResult(id, new
            {
                content = new[] { new { type = "text", text = json } }
            });
        }
        catch (Exception ex)
        {
            // Any exception, including ones from the gates or from parsing arguments, becomes
            // JSON-RPC -32603 with the exception message.
            return MakeError(-32603, ex.Message, id);
        }
    }

    // ── Diff builder ──────────────────────────────────────────────────────────

    private static PendingChangeSet BuildDiff(string toolName, JsonElement args)
    {
        // Tool names not matched below give an empty diff, with the tool name itself as the
        // summary.
        var diff = new List<DiffEntry>();
        var summary = toolName;

        switch (toolName)
        {
            case "nodegraph_remove_node":
                // A nodeId that is present but not a string makes GetString throw. A missing
                // nodeId gives an empty id, which ResolveNodeLabel shows as "(unknown)".
                var nodeId = args.TryGetProperty("nodeId", out var nEl) ? nEl.GetString() ?? "" : "";
                var nodeName = ResolveNodeLabel(nodeId);
                diff.Add(new DiffEntry { Kind = DiffKind.RemoveNode, EntityId = nodeId, Label = nodeName });
                summary = nodeName;
                break;

            case "nodegraph_remove_edge":
                var edgeId = args.TryGetProperty("edgeId", out var eEl) ? eEl.GetString() ?? "" : "";
                // Math.Min keeps the slice in range for short ids: "abc" gives "edge abc" and an
                // empty id gives "edge ".
                diff.Add(new DiffEntry { Kind = DiffKind.RemoveEdge, EntityId = edgeId, Label = $"edge {edgeId[..Math.Min(8, edgeId.Length)]}" });
                summary = "Remove edge";
                break;

            case "nodegraph_clear":
                summary = "Clear entire graph";
                // Clearing the graph has no single target, so the entry uses an empty EntityId.
                diff.Add(new DiffEntry { Kind = DiffKind.RemoveNode, EntityId = "", Label = "All nodes and edges" });
                break;

            case "nodegraph_extract_subnetwork":
                var extractNodeId = args.TryGetProperty("nodeId", out var eNodeEl) ? eNodeEl.GetString() ?? "" : "";
                var extractNodeName = ResolveNodeLabel(extractNodeId);
                diff.Add(new DiffEntry { Kind = DiffKind.SubnetExtract, EntityId = extractNodeId, Label = extractNodeName });
                summary = extractNodeName;
                break;

            case "nodegraph_inline_subnetwork":
                var inlineNodeId = args.TryGetProperty("nodeId", out var iNodeEl) ? iNodeEl.GetString() ?? "" : "";
                var inlineNodeName = ResolveNodeLabel(inlineNodeId);
                diff.Add(new DiffEntry { Kind = DiffKind.SubnetInline, EntityId = inlineNodeId, Label = inlineNodeName });
                summary = inlineNodeName;
                break;

            case "nodegraph_remove_group":
                var groupId = args.TryGetProperty("groupId", out var gEl) ? gEl.GetString() ?? "" : "";
                diff.Add(new DiffEntry { Kind = DiffKind.RemoveNode, EntityId = groupId, Label = $"group {groupId[..Math.Min(8, groupId.Length)]}" });
                summary = "Remove group";
                break;

            case "nodegraph_remove_note":
                var noteId = args.TryGetProperty("noteId", out var noEl) ? noEl.GetString() ?? "" : "";
                diff.Add(new DiffEntry { Kind = DiffKind.RemoveNode, EntityId = noteId, Label = $"note {noteId[..Math.Min(8, noteId.Length)]}" });
                summary = "Remove note";
                break;

            case "graph_commit":
                summary = "Commit graph";
                diff.Add(new DiffEntry { Kind = DiffKind.ModifyNode, EntityId = "", Label = "Commit graph" });
                break;

            case "nodegraph_set_parameter":
                var spNodeId = args.TryGetProperty("nodeId", out var spEl) ? spEl.GetString() ?? "" : "";
                var spParam = args.TryGetProperty("paramName", out var paEl) ? paEl.GetString() ?? "" : "";
                // ToString returns the text of a JSON string and the raw JSON of a number, object
                // or array.
                var spVal = args.TryGetProperty("value", out var pvEl) ? pvEl.ToString() : "";
                var spNameHint = ResolveNodeLabel(spNodeId);
                // Values longer than 60 characters are cut: a 61-character value becomes its first
                // 60 characters plus an ellipsis.
                var spValPreview = spVal.Length > 60 ? spVal[..60] + "…" : spVal;
                diff.Add(new DiffEntry { Kind = DiffKind.ModifyNode, EntityId = spNodeId, Label = $"{spNameHint} · {spParam} = {spValPreview}" });
                summary = $"{spNameHint} · {spParam}";
                break;

            case "nodegraph_set_form_value":
                var sfvNodeId = args.TryGetProperty("nodeId", out var sfvEl) ? sfvEl.GetString() ?? "" : "";
                var sfvVal = args.TryGetProperty("value", out var sfvValEl) ? sfvValEl.ToString() : "";
                var sfvName = ResolveNodeLabel(sfvNodeId);
                var sfvPreview = sfvVal.Length > 60 ? sfvVal[..60] + "…" : sfvVal;
                diff.Add(new DiffEntry { Kind = DiffKind.ModifyNode, EntityId = sfvNodeId, Label = $"{sfvName} = {sfvPreview}" });
                summary = sfvName;
                break;

            case "nodegraph_create_script_node":
                var csNodeId = args.TryGetProperty("nodeId", out var csIdEl) ? csIdEl.GetString() ?? "" : "";
                var csName = ResolveNodeLabel(csNodeId);
                var csCode = args.TryGetProperty("code", out var csCodeEl) ? csCodeEl.GetString() ?? "" : "";
                var csPreview = csCode.Length > 60 ? csCode[..60] + "…" : csCode;
                // Unlike the other entries, the code preview goes in NewValue while the label
                // carries only the node name.
                diff.Add(new DiffEntry { Kind = DiffKind.ModifyNode, EntityId = csNodeId, Label = csName, NewValue = csPreview });
                summary = csName;
                break;
        }

        return new PendingChangeSet
        {
            ToolName = toolName,
            Summary = summary,
            Diff = diff
        };
    }

    /// <summary>
    /// Turns a node id into a readable label. An empty id gives "(unknown)". With no active graph,
    /// or with no top-level node matching the id or no display name, it returns the first 8
    /// characters of the id, so "a1b2c3d4e5" becomes "a1b2c3d4".
    /// </summary>
    private static string ResolveNodeLabel(string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId)) return "(unknown)";
        var graph = NodeGraphPlugin.Instance?.ActiveRuntime?.Graph;
        if (graph == null) return nodeId[..Math.Min(8, nodeId.Length)];
        var node = graph.Nodes.FirstOrDefault(n => n.Id == nodeId);
        return node?.DisplayName ?? nodeId[..Math.Min(8, nodeId.Length)];
    }
}
