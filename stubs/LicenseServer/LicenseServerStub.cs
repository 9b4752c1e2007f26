// Stand-in licence and telemetry server for running and testing Aperture: it refuses every licence request
// and accepts (and counts) telemetry events. Aperture is pointed at it by APERTURE_BASE_URL.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public sealed class LicenseServerStub : IDisposable
{
    public const string Code = "licensing_unavailable";
    public const string Reason = "This is a stand-in licence server: it issues no licences.";

    HttpListener? _listener;
    int _events;

    /// <summary>Telemetry events received so far.</summary>
    public int TelemetryEvents => Volatile.Read(ref _events);

    /// <summary>Starts serving on 127.0.0.1:<paramref name="port"/> (0 picks a free port); returns the base URL.</summary>
    public string Start(int port = 0)
    {
        for (int attempt = 0; ; attempt++)
        {
            int p = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try { listener.Start(); }
            catch (HttpListenerException) when (port == 0 && attempt < 5) { listener.Close(); continue; }
            _listener = listener;
            _ = Task.Run(() => Serve(listener));
            return $"http://127.0.0.1:{p}/";
        }
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    public void Dispose() => Stop();

    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            catch { ctx.Response.Abort(); }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath.TrimEnd('/');
        string method = req.HttpMethod;

        if (method == "POST" && path == "/api/telemetry/events")
        {
            int n = 0;
            try
            {
                using var doc = JsonDocument.Parse(req.InputStream);
                if (doc.RootElement.TryGetProperty("events", out var ev) && ev.ValueKind == JsonValueKind.Array)
                    n = ev.GetArrayLength();
            }
            catch (JsonException) { Reply(ctx, 400, new { code = "bad_request", error = "Body is not JSON." }); return; }
            Interlocked.Add(ref _events, n);
            Reply(ctx, 202, new { accepted = n });
        }
        // The poll loop retries on any HTTP error, so a refused poll answers 200 with status "error", which ends it.
        else if (method == "GET" && path == "/api/plugin/activate/poll")
            Reply(ctx, 200, new { status = "error", message = Reason, code = Code, error = Reason });
        else if (method == "POST" && path is "/api/plugin/activate/start" or "/api/plugin/license/renew"
                 or "/api/plugin/license/release" or "/api/plugin/license/reacquire"
                 or "/api/legal/eula/status" or "/api/legal/eula/accept")
            // The reason phrase carries the reason too: a failed EnsureSuccessStatusCode quotes it in its message.
            Reply(ctx, 403, new { code = Code, error = Reason }, Reason);
        else
            Reply(ctx, 404, new { code = "not_found", error = $"No route {method} {path}." });
    }

    static void Reply(HttpListenerContext ctx, int status, object body, string? reasonPhrase = null)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        var res = ctx.Response;
        res.StatusCode = status;
        if (reasonPhrase != null) res.StatusDescription = reasonPhrase;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }
}
