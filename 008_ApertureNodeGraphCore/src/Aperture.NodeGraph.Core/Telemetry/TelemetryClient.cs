using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Telemetry;

/// <summary>
/// Fire-and-forget usage telemetry. Events queue in memory and are sent in batches by a periodic flush and a
/// best-effort final flush at shutdown; every failure is swallowed so telemetry can never disturb the host.
/// <para>
/// The empty-queue check runs before anything slower than a field read, so frequent flush calls are cheap
/// while nothing has been tracked.
/// </para>
/// <para>
/// Privacy: the machine is identified only by a hash from the license fingerprint, so no host name, MAC, or
/// volume serial leaves in the clear.
/// </para>
/// </summary>
/// <remarks>
/// The queue is a <c>ConcurrentQueue</c> because <c>Track</c> may be called from any thread while the flush
/// timer dequeues on another.
/// </remarks>
public static class Telemetry
{
    const string ProdBaseUrl = "https://www.usage-metrics.example";
    const int MaxBatch = 100; // events per request
    const int MaxQueued = 200; // oldest events drop past this so a tracking bug can burn neither memory nor bandwidth

    static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(2); // a dead network must not stall the host at exit
    static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(5);
    static readonly ConcurrentQueue<Event> _queue = new();
    static readonly HttpClient _http = new() { Timeout = SendTimeout };
    static readonly Guid _sessionId = Guid.NewGuid();
    static readonly object _flushLock = new();
    static Timer? _timer;
    static bool _started;
    static int _dropped;

    /// <summary>Plugin version, stamped on every event as <c>plugin_version</c>. Set once during host Start.</summary>
    public static string PluginVersion { get; set; } = "";

    /// <summary>Host app version, stamped on every event as <c>rhino_version</c>. Set once during host Start.</summary>
    public static string RhinoVersion { get; set; } = "";

    /// <summary>
    /// Call once at host start. Marks the first run, emits session_started, arms the periodic flush.
    /// Later calls are ignored.
    /// </summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        if (!TelemetrySettings.Enabled) return;

        try
        {
            if (TelemetrySettings.MarkFirstRunIfNeeded()) Track("plugin_first_run");
            Track("session_started");
            _timer = new Timer(_ => Flush(), null, FlushInterval, FlushInterval);
        }
        catch { /* telemetry must never disturb the host */ }
    }

    /// <summary>Tear down the flushing schedule and make a best-effort final send.</summary>
    public static void Shutdown()
    {
        try
        {
            _timer?.Dispose();
            _timer = null;
            // Bounded: waits at most SendTimeout so the host process is never held open.
            Task.Run(Flush).Wait(SendTimeout);
        }
        catch { /* never block host exit */ }
    }

    /// <summary>
    /// Queue an event. <paramref name="props"/> values should be primitives.
    /// </summary>
    public static void Track(string eventName, Dictionary<string, object?>? props = null, string? timezoneId = null)
    {
        if (!TelemetrySettings.Enabled) return;
        if (string.IsNullOrWhiteSpace(eventName)) return;
        try
        {
            // Oldest-first eviction once the queue is at its cap.
            while (_queue.Count >= MaxQueued)
            {
                if (_queue.TryDequeue(out _)) _dropped++;
                else break;
            }

            Event evt = new()
            {
                EventName = eventName,
                PluginVersion = NullIfBlank(PluginVersion),
                RhinoVersion = NullIfBlank(RhinoVersion),
                OsVersion = NullIfBlank(Environment.OSVersion.Version.ToString(2)),
                TimezoneId = NullIfBlank(timezoneId),
                Props = props,
            };
            _queue.Enqueue(evt);
        }
        catch { /* swallow - a tracking bug must never reach the user */ }
    }

    /// <summary>A capture attempt ended without producing geometry.</summary>
    public static void TrackFailure(string errorCode)
        => Track("capture_failed", new Dictionary<string, object?> { ["error_code"] = errorCode });

    /// <summary>Record the optional post-capture rating with an optional comment.</summary>
    public static void TrackFeedback(string answer, string? comment = null)
    {
        Dictionary<string, object?> props = new() { ["answer"] = answer };
        if (!string.IsNullOrWhiteSpace(comment)) props["comment"] = comment!.Trim();
        Track("capture_feedback", props);
    }

    /// <summary>
    /// Send up to <see cref="MaxBatch"/> queued events. A no-op while telemetry is off or the queue is empty.
    /// </summary>
    public static void Flush()
    {
        if (!TelemetrySettings.Enabled) return;
        if (_queue.IsEmpty) return;
        // Never block the caller: skip if another flush is in progress.
        if (!Monitor.TryEnter(_flushLock)) return;
        try
        {
            var logical = new List<Event>();
            while (logical.Count < MaxBatch && _queue.TryDequeue(out Event? evt)) logical.Add(evt);
            if (logical.Count == 0) return;

            SendAsync(logical).Wait(); // held here, so Shutdown's bounded wait covers the send
        }
        catch { /* swallow */ }
        finally
        {
            Monitor.Exit(_flushLock);
        }
    }

    static async Task SendAsync(List<Event> events)
    {
        try
        {
            string baseUrl = Environment.GetEnvironmentVariable("APERTURE_BASE_URL") ?? ProdBaseUrl;
            var url = baseUrl.TrimEnd('/') + "/api/telemetry/events";

            using HttpRequestMessage request = new(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new Batch
                {
                    MachineHash = Aperture.NodeGraph.Core.License.MachineFingerprint.ComputeHash(),
                    Events = events,
                }),
            };
            string? token = Aperture.NodeGraph.Core.License.LicenseManager.CurrentToken?.RawJwt;
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using CancellationTokenSource cts = new(SendTimeout);
            await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
        }
        catch { /* swallow - telemetry never surfaces an error */ }
    }

    static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    sealed class Event
    {
        [JsonPropertyName("client_event_id")] public string ClientEventId { get; init; } = Guid.NewGuid().ToString();
        [JsonPropertyName("event_name")] public string EventName { get; init; } = "";
        [JsonPropertyName("occurred_at")] public string OccurredAt { get; init; } = DateTime.UtcNow.ToString("o");
        [JsonPropertyName("session_id")] public string SessionId { get; init; } = _sessionId.ToString();
        [JsonPropertyName("plugin_version")] public string? PluginVersion { get; init; }
        [JsonPropertyName("rhino_version")] public string? RhinoVersion { get; init; }
        [JsonPropertyName("os_version")] public string? OsVersion { get; init; }
        [JsonPropertyName("timezone_id")] public string? TimezoneId { get; init; }
        [JsonPropertyName("props")] public Dictionary<string, object?>? Props { get; init; }
    }

    sealed class Batch
    {
        [JsonPropertyName("machine_hash")] public string MachineHash { get; init; } = "";
        [JsonPropertyName("events")] public List<Event> Events { get; init; } = new();
    }
}
