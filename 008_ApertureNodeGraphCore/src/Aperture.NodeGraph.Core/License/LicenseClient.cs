/*
 * Wraps one HttpClient that exchanges JSON with a license server: device-code activation (one
 * start call, then repeated polls), silent token renewal, release and re-acquire, and EULA status
 * and acceptance. Every URL is built from a single base ending in "/api/plugin/", and the EULA
 * calls swap that segment for "/api/legal/". A failing HTTP status throws. Renew and re-acquire
 * read the server's error body into a LicenseRenewalException, and the other calls throw from
 * EnsureSuccessStatusCode. A body that deserializes to null throws InvalidOperationException,
 * except the EULA status, which falls back to a not-accepted default.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// HTTP client for the license server's plugin-auth endpoints.
///
/// Endpoints used:
///   POST /api/plugin/activate/start          -- begin device-code activation
///   GET  /api/plugin/activate/poll?request_id=&machine_hash= -- poll for JWT
///   POST /api/plugin/license/renew           -- silent token refresh
///   POST /api/plugin/license/release         -- release token
///   POST /api/plugin/license/reacquire       -- re-acquire token
///   POST /api/legal/eula/status              -- check EULA acceptance
///   POST /api/legal/eula/accept              -- submit EULA acceptance
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private const string ProdBaseUrl = "https://www.licensing.example";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public LicenseClient(string? baseUrl = null)
    {
        // Precedence is the explicit argument, then the environment variable, then the built-in
        // production URL; an empty string argument is not null, so it is used as given.
        var normalizedBaseUrl = baseUrl
            ?? Environment.GetEnvironmentVariable("APERTURE_BASE_URL")
            ?? ProdBaseUrl;
        _baseUrl = normalizedBaseUrl.TrimEnd('/') + "/api/plugin/";
        // The 15-second timeout covers every request made by this instance, including reading the
        // response.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Web root, derived by stripping "/api/plugin/" from the configured base URL.
    /// </summary>
    public string WebRootUrl
    {
        get
        {
            return _baseUrl.EndsWith("/api/plugin/")
                ? _baseUrl[..^"/api/plugin/".Length]
                : _baseUrl.TrimEnd('/');
        }
    }

    // -- machine activation ------------------------------------------------------------

    public async Task<ActivationStartResponse> StartActivationAsync(
        string machineHash, string? rhinoVersion = null, string? pluginVersion = null,
        string flow = "device-code", string? source = null,
        CancellationToken ct = default)
    {
        // Required fields are always sent, while optional ones are added only when non-null, so an
        // omitted value is absent from the JSON rather than sent as null.
        var body = new Dictionary<string, string>
        {
            ["machine_hash"] = machineHash,
            ["flow"] = flow,
        };
        if (rhinoVersion != null)
        {
            body["rhino_version"] = rhinoVersion;
        }

        if (pluginVersion != null)
        {
            body["plugin_version"] = pluginVersion;
        }

        if (source != null)
        {
            body["source"] = source;
        }

        var resp = await _http.PostAsJsonAsync(_baseUrl + "activate/start", body, ct);
        resp.EnsureSuccessStatusCode();
        // A literal JSON null body deserializes to null and is turned into an exception, so
        // callers never receive a null response.
        return await resp.Content.ReadFromJsonAsync<ActivationStartResponse>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Empty activation response.");
    }

    public async Task<PollResponse> PollActivationAsync(
        string requestId, string machineHash, CancellationToken ct = default)
    {
        // Both values are escaped so that characters such as '&' or '=' in an id or hash cannot
        // split the query string.
        var url = $"{_baseUrl}activate/poll?request_id={Uri.EscapeDataString(requestId)}&machine_hash={Uri.EscapeDataString(machineHash)}";
        var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<PollResponse>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Empty poll response.");
    }

    // -- token renewal (silent) --------------------------------------------------------

    public async Task<RenewResponse> RenewTokenAsync(string jwt, CancellationToken ct = default)
    {
        var req = new { license_token = jwt };
        var resp = await _http.PostAsJsonAsync(_baseUrl + "license/renew", req, ct);

        // On failure the body is read as a RenewError before throwing, so the caller gets the
        // server's code and message. If it parses to null, the code becomes "unknown" and the
        // message names the status, e.g. "Renewal failed with HTTP 401". A non-JSON error body
        // makes the read itself throw instead.
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadFromJsonAsync<RenewError>(cancellationToken: ct);
            throw new LicenseRenewalException(err?.Code ?? "unknown", err?.Error ?? $"Renewal failed with HTTP {(int)resp.StatusCode}");
        }

        return await resp.Content.ReadFromJsonAsync<RenewResponse>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Empty renewal response.");
    }

    // -- release & re-acquire ----------------------------------------------------------

    public async Task ReleaseTokenAsync(string jwt, CancellationToken ct = default)
    {
        // Release checks only the status code; no response body is read.
        var req = new { license_token = jwt };
        var resp = await _http.PostAsJsonAsync(_baseUrl + "license/release", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<RenewResponse> ReacquireTokenAsync(string jwt, CancellationToken ct = default)
    {
        var req = new { license_token = jwt };
        var resp = await _http.PostAsJsonAsync(_baseUrl + "license/reacquire", req, ct);

        // This uses the same error handling as renewal, with "Reacquire failed" in the fallback
        // message.
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadFromJsonAsync<RenewError>(cancellationToken: ct);
            throw new LicenseRenewalException(err?.Code ?? "unknown", err?.Error ?? $"Reacquire failed with HTTP {(int)resp.StatusCode}");
        }

        return await resp.Content.ReadFromJsonAsync<RenewResponse>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Empty reacquire response.");
    }

    // -- legal / EULA ------------------------------------------------------------------

    public async Task<EulaStatusResponse> CheckEulaStatusAsync(
        string jwt, string machineHash, CancellationToken ct = default)
    {
        // Note: legal routes are at /api/legal/ not /api/plugin/
        var legalUrl = _baseUrl.Replace("/api/plugin/", "/api/legal/");
        // These legal routes send the token under the JSON name "jwt", unlike "license_token" in
        // the license routes.
        var req = new { jwt, machine_hash = machineHash };
        var resp = await _http.PostAsJsonAsync(legalUrl + "eula/status", req, ct);
        resp.EnsureSuccessStatusCode();
        // Unlike the other calls, a null body yields a default response with Accepted false rather
        // than throwing.
        return await resp.Content.ReadFromJsonAsync<EulaStatusResponse>(cancellationToken: ct)
            ?? new EulaStatusResponse();
    }

    public async Task AcceptEulaAsync(
        string jwt, string machineHash, CancellationToken ct = default)
    {
        // This is the same segment swap as in the status check, so acceptance posts to
        // ".../api/legal/eula/accept".
        var legalUrl = _baseUrl.Replace("/api/plugin/", "/api/legal/");
        var req = new { jwt, machine_hash = machineHash };
        var resp = await _http.PostAsJsonAsync(legalUrl + "eula/accept", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// This disposes the owned HttpClient, and the instance cannot send requests afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // -- wire types ---------------------------------------------------------------------

    public sealed class ActivationStartResponse
    {
        /// <summary>
        /// Missing string fields keep their empty-string defaults instead of becoming null.
        /// </summary>
        [JsonPropertyName("request_id")] public string RequestId { get; set; } = "";
        [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
        [JsonPropertyName("verification_url")] public string VerificationUrl { get; set; } = "";
        [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
        /// <summary>
        /// If the server omits poll_after_ms, the default of 1500 ms is kept.
        /// </summary>
        [JsonPropertyName("poll_after_ms")] public int PollAfterMs { get; set; } = 1500;
    }

    public sealed class PollResponse
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("license_token")] public string? LicenseToken { get; set; }
        [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
        /// <summary>
        /// This property is nullable, so a poll reply without an interval leaves it null and the
        /// caller picks the wait.
        /// </summary>
        [JsonPropertyName("poll_after_ms")] public int? PollAfterMs { get; set; }
    }

    public sealed class RenewResponse
    {
        [JsonPropertyName("license_token")] public string LicenseToken { get; set; } = "";
        [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
    }

    public sealed class RenewError
    {
        /// <summary>
        /// Code is nullable, so a reply without it falls back to "unknown" where the exception is
        /// thrown.
        /// </summary>
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("error")] public string Error { get; set; } = "";
    }

    public sealed class EulaStatusResponse
    {
        /// <summary>
        /// An absent "accepted" field stays false, so an empty or partial status reply reads as not
        /// accepted.
        /// </summary>
        [JsonPropertyName("accepted")] public bool Accepted { get; set; }
        [JsonPropertyName("required_version")] public string? RequiredVersion { get; set; }
    }
}

/// <summary>
/// The exception carries the server's error code alongside the message, so callers can branch on
/// Code; it is "unknown" when the error body had none.
/// </summary>
public sealed class LicenseRenewalException : Exception
{
    public string Code { get; }
    public LicenseRenewalException(string code, string message) : base(message) => Code = code;
}
