namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// Central per-user license state. Lives in Core so Manager, Composition,
/// and other executing surfaces all read from one place. Persists the
/// JWT at %APPDATA%\Aperture\license.jwt and runs the activation /
/// renewal state machine.
/// </summary>
public static class LicenseManager
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Aperture");
    private static readonly string JwtCachePath = Path.Combine(CacheDir, "license.jwt");
    private static readonly LicenseClient _client = new(null);

    private static System.Threading.Timer? _renewalTimer;
    private static System.Threading.Timer? _pollTimer;
    /// <summary>
    /// These flags are written from timer callbacks and pool tasks as well as the calling thread;
    /// volatile keeps each read current without a lock.
    /// </summary>
    private static volatile bool _activationStarted;
    private static volatile bool _initialized;
    private static string? _lastError;
    private static string? _activationUserCode;
    private static string? _activationUrl;

    // Status string: "none" | "checking" | "activating" | "active" | "offline-grace"
    //   | "expired" | "revoked" | "trial-expired" | "seat-cap-reached" | "dev"
    public static string Status { get; private set; } = "none";
    public static LicenseToken? CurrentToken { get; private set; }
    public static string StatusText { get; private set; } = "Not licensed";
    public static string ExpiresText { get; private set; } = "";
    public static string ActivationUrl => _activationUrl ?? "";
    public static string? LastError => _lastError;
    /// <summary>
    /// Activation counts as in progress exactly while a user code is held. Polling clears it on
    /// completion, expiry or error, and CancelActivation and SignOut clear it too.
    /// </summary>
    public static bool IsActivating => _activationUserCode is not null;

    /// <summary>True when user has tapped Re-check from any login dialog and
    /// the background task is still in flight. Dialogs watch this flag in
    /// OnUpdate to flip their Re-check button to "Checking…" until the task
    /// completes.</summary>
    public static bool IsRechecking { get; private set; }

    /// <summary>Most recent message from the Re-check attempt — "" after
    /// success, a short human string after a non-throw failure (seat cap,
    /// no active license, etc.). Surfaced in dialogs + the settings page.</summary>
    public static string RecheckMessage { get; private set; } = "";

    /// <summary>True when there's a saved JWT — gates the Re-check button so
    /// it doesn't fire during the brand-new-install pre-signin window.</summary>
    public static bool CanRecheck => !IsRechecking && TryLoadCachedJwt() is not null;

    /// <summary>Background task that re-acquires the cached license without
    /// disturbing the existing token on failure (so the user isn't bounced
    /// to the "checking" state on every transient retry). Quietly logs and
    /// stays put on errors so the dialog can surface them via RecheckMessage.
    /// Called automatically when the app window loses + regains focus, and
    /// from the manual Re-check buttons on each "couldn't verify" dialog.</summary>
    private static DateTime _lastRecheckUtc = DateTime.MinValue;
    private static readonly TimeSpan AutoRecheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Manual rechecks skip the 30-second throttle but never start while one is running. Automatic
    /// calls within 30 s of the last start are dropped, e.g. a focus change 12 s after the previous
    /// recheck does nothing.
    /// </summary>
    public static void RecheckInBackground(bool userInitiated)
    {
        if (IsRechecking) return;
        if (!userInitiated && DateTime.UtcNow - _lastRecheckUtc < AutoRecheckInterval)
            return;
        // Stamped before the task starts, so the throttle counts from the attempt, not its
        // outcome. A recheck that failed still holds off automatic ones for 30 s.
        _lastRecheckUtc = DateTime.UtcNow;
        _ = Task.Run(RecheckAsync);
    }

    private static async Task RecheckAsync()
    {
        var cached = TryLoadCachedJwt();
        if (cached is null)
        {
            SetRecheckState(running: false, "Sign in to activate your license.");
            return;
        }

        LicenseToken cachedToken;
        // A cached file that no longer parses or fails the signature check is deleted, and the
        // user falls back to the signed-out state.
        try { cachedToken = LicenseToken.FromJwt(cached); }
        catch { TryDeleteCache(); SetRecheckState(running: false, ""); SetNoToken("Sign in to activate your license"); return; }

        // Set only after the cached token parses, so a missing or corrupt cache never leaves
        // IsRechecking at true.
        SetRecheckState(running: true, "");

        try
        {
            // Org (floating-seat) tokens go through reacquire and personal tokens through renew,
            // matching the split in Initialize.
            LicenseClient.RenewResponse resp = cachedToken.OrgId is not null
                ? await _client.ReacquireTokenAsync(cached, default).ConfigureAwait(false)
                : await _client.RenewTokenAsync(cached, default).ConfigureAwait(false);
            SaveCachedJwt(resp.LicenseToken);
            var fresh = LicenseToken.FromJwt(resp.LicenseToken);
            SetToken(fresh, "active");
            // The renewal timer captures this JWT, so it is rescheduled from the fresh one rather
            // than the superseded cache.
            ScheduleBackgroundRenewal(resp.LicenseToken);
            // A successful response can still hold a token that cannot execute. Status is still
            // "active", but FormatStatusText then shows "No active license", and this message says
            // why.
            SetRecheckState(running: false, fresh.CanExecute ? "" : "No active license on this account yet.");
        }
        catch (LicenseRenewalException rex)
        {
            HandleRecheckFailure(rex);
        }
        catch
        {
            // Network/parse failures — keep the user's existing token so we
            // don't downgrade them mid-session, but tell them we couldn't
            // verify so they can decide whether to retry.
            SetRecheckState(running: false, "Couldn't reach licensing.example. Check your connection.");
        }
    }

    /// <summary>
    /// Maps server codes to outcomes. Seat cap drops the token but keeps the cache for another try.
    /// Identity codes delete the cache and force sign-in. Plan codes keep both the token and the
    /// cache. Unknown codes count as transient.
    /// </summary>
    private static void HandleRecheckFailure(LicenseRenewalException ex)
    {
        switch (ex.Code)
        {
            case "seat_cap_reached":
                SetRecheckState(running: false, "All seats are still in use.");
                // CurrentToken is cleared but the JWT stays on disk, which keeps CanRecheck true
                // for a later attempt.
                SetSeatCapReached();
                break;
            case "revoked":
            case "released":
            case "activation_missing":
            case "invalid_token":
            case "not_floating":
                // These codes mean the cached JWT can never be renewed, so the file goes and
                // CanRecheck stays false until the next sign-in.
                TryDeleteCache();
                SetRecheckState(running: false, "");
                SetNoToken("Sign in to activate your license");
                break;
            // Unlike the same codes in ReacquireOrgTokenBackground, here the cache and the current
            // token are left in place.
            case "no_seats":
            case "period_ended":
            case "subscription_inactive":
            case "entitlement_missing":
                SetRecheckState(running: false, "No active license on this account yet.");
                break;
            default:
                SetRecheckState(running: false, "Couldn't check right now. Try again shortly.");
                break;
        }
    }

    /// <summary>
    /// Every transition raises StateChanged so dialogs watching IsRechecking re-render. Rechecks
    /// run under Task.Run, so subscribers may be invoked on a pool thread.
    /// </summary>
    private static void SetRecheckState(bool running, string message)
    {
        IsRechecking = running;
        RecheckMessage = message;
        StateChanged?.Invoke();
    }

    /// <summary>Fires when license state changes; UI subscribes and renders.</summary>
    public static event Action? StateChanged;

    /// <summary>
    /// Forces UI subscribers (Status text, Edition label, etc.) to re-render
    /// without any state change. Used by LicenseDialog when it opens so
    /// returning users always see up-to-date info even if their cached JWT
    /// hasn't been polled recently.
    /// </summary>
    public static void NotifyStateChanged() => StateChanged?.Invoke();

    public static bool IsInitialized => _initialized;

    /// <summary>
    /// Synchronous floating-seat release on app shutdown. Awaiting the
    /// normal SignOut() flow is too slow during Inno's `taskkill` (which
    /// only gives ~3s). This blocks for at most 2.5s — typical release
    /// completes in 100-300ms.
    /// </summary>
    public static void ReleaseFloatingSeatOnShutdown()
    {
        try
        {
            // Read once so the null checks and the release use the same token even if a renewal
            // replaces CurrentToken meanwhile.
            var token = CurrentToken;
            if (token is null || token.OrgId is null) return; // personal license doesn't need release

            var jwt = token.RawJwt;
            if (string.IsNullOrEmpty(jwt)) return;

            try
            {
                // Wait returns false after 2500 ms without cancelling the request. Faults arrive
                // as AggregateException and are swallowed below.
                _client.ReleaseTokenAsync(jwt, default).Wait(2500);
            }
            catch
            {
                // Best-effort. Heartbeat will reap on its own timeout.
            }
        }
        catch
        {
            // Never throw during shutdown.
        }
    }

    /// <summary>
    /// Reads the cached JWT from disk and verifies it. Does NOT auto-start
    /// activation — that's the user's choice (dialog button / banner click).
    /// Idempotent via the internal <c>_initialized</c> flag; repeat calls in
    /// the same session are no-ops.
    /// </summary>
    public static void Initialize()
    {
        // The flag is set before any work, so a second call never retries a failed or
        // still-running start. Only ResetForTests clears it.
        if (_initialized) return;
        _initialized = true;

        if (IsDevMode())
        {
            SetToken(LicenseToken.CreateDev(), "dev");
            return;
        }

        var cached = TryLoadCachedJwt();
        if (cached is not null)
        {
            try
            {
                var token = LicenseToken.FromJwt(cached);

                // An expired trial keeps its token so the UI can show "Trial ended" instead of a
                // sign-in prompt. No renewal is scheduled.
                if (token.IsTrialExpired)
                {
                    SetToken(token, "trial-expired");
                    return;
                }

                // Floating-seat (org) tokens are TTL-bound — they expire when the
                // session they bound to ends or idle-reaps. After plugin restart
                // we MUST reacquire a fresh JWT through the reacquire endpoint;
                // renewing an expired org token returns errors and the old code
                // wrongly fell back to the dead token, leaving the plugin stuck
                // on "Plugin expired" forever. Personal tokens renew locally
                // (current path) so we leave those untouched.
                if (token.OrgId is not null)
                {
                    // CurrentToken stays null until the background reacquire finishes, so org
                    // users cannot execute during that window.
                    SetChecking("Reconnecting to your organization license…");
                    _ = Task.Run(() => ReacquireOrgTokenBackground(cached, token));
                    return;
                }

                // A personal token that cannot execute, e.g. past its grace or with an empty
                // entitlements claim, falls through to the signed-out state. Its cache file is
                // kept.
                if (token.CanExecute)
                {
                    SetToken(token, token.Status);
                    // Renewal starts only once 80% of the lifetime has passed. For a 10-day token
                    // this means from day 8 onward.
                    if (ShouldRenew(token))
                        ScheduleBackgroundRenewal(cached);
                    return;
                }
            }
            catch
            {
                // A parse or signature failure makes the cache unusable, so it is removed before
                // falling through to sign-in.
                TryDeleteCache();
            }
        }

        SetNoToken("Sign in to activate your license");
    }

    private static async Task ReacquireOrgTokenBackground(string cachedJwt, LicenseToken cachedToken)
    {
        try
        {
            var resp = await _client.ReacquireTokenAsync(cachedJwt, default).ConfigureAwait(false);
            SaveCachedJwt(resp.LicenseToken);
            SetToken(LicenseToken.FromJwt(resp.LicenseToken), "active");
            ScheduleBackgroundRenewal(resp.LicenseToken);
        }
        catch (LicenseRenewalException ex)
        {
            // Distinguish "permanently revoked" (delete cache, lock out) from
            // "temporarily blocked" (e.g. seat cap reached during a transient
            // peak load — cached JWT is still valid and a retry will succeed
            // once another seat frees up).
            if (ex.Code == "seat_cap_reached")
            {
                // Don't tear down a (potentially still-valid) cached token.
                // Surface a clear "try again" state; user can retry via the
                // settings cog or the periodic re-check.
                SetSeatCapReached();
                return;
            }
            if (ex.Code is "revoked" or "released" or "activation_missing" or "invalid_token" or "not_floating")
            {
                TryDeleteCache();
                SetNoToken("Sign in to activate your license");
                return;
            }
            // Unlike HandleRecheckFailure, plan-level codes here delete the cache and sign the
            // user out with a message aimed at the admin.
            if (ex.Code is "subscription_inactive" or "period_ended" or "entitlement_missing" or "no_seats")
            {
                TryDeleteCache();
                SetNoToken("Your organization's plan isn't active. Contact your admin.");
                return;
            }
            // Anything else from the server: fall back to cached token if
            // still valid, otherwise lock out so the user knows to retry.
            if (cachedToken.CanExecute) SetToken(cachedToken, cachedToken.Status);
            else SetNoToken("Couldn't reacquire floating license. Retry when online.");
        }
        catch
        {
            // Network / parse failures: graceful fallback to the cached
            // token if its expiry is still in the future, otherwise lock
            // out so users get a recovery path (Re-check button).
            if (cachedToken.CanExecute) SetToken(cachedToken, cachedToken.Status);
            else SetNoToken("Couldn't reacquire floating license. Retry when online.");
        }
    }

    /// <summary>
    /// Drops only the in-memory token. The JWT on disk survives so a Re-check can try the same seat
    /// again.
    /// </summary>
    private static void SetSeatCapReached()
    {
        CurrentToken = null;
        Status = "seat-cap-reached";
        StatusText = "All floating seats are in use. Try again in a moment.";
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Dev-mode bypass is disabled in release builds: returns false
    /// unconditionally.
    /// </summary>
    private static bool IsDevMode() => false;

    /// <summary>
    /// Returns the timers, activation fields and status to their starting values and clears
    /// _initialized so Initialize runs again.
    /// </summary>
    internal static void ResetForTests()
    {
        _renewalTimer?.Dispose();
        _renewalTimer = null;
        _pollTimer?.Dispose();
        _pollTimer = null;
        _activationStarted = false;
        _activationUserCode = null;
        _activationUrl = null;
        _lastError = null;
        CurrentToken = null;
        Status = "none";
        StatusText = "Not licensed";
        ExpiresText = "";
        _initialized = false;
    }

    /// <summary>
    /// Kicks off the activation flow: calls /start and polls /poll until
    /// completed or expired. Returns the activation URL.
    /// </summary>
    public static string? StartActivation()
    {
        return StartActivationInternal(
            flow: "device-code",
            source: null,
            r => r.VerificationUrl);
    }

    /// <summary>
    /// Starts the hosted signup flow. Same polling/JWT delivery as device-code;
    /// the user lands on the website to create an account, verifies email,
    /// and the existing /poll endpoint returns Completed once signup lands.
    /// UTM tags are baked into the URL so plugin-attributed signups can be
    /// distinguished from web-direct signups in analytics.
    /// </summary>
    public static string? StartTrialSignup()
    {
        // UTM tags attribute plugin-driven trial signups so marketing can
        // distinguish them from web-direct /signup traffic in analytics.
        return StartActivationInternal(
            flow: "signup",
            source: "plugin",
            r => _client.WebRootUrl + "/?request_id=" + Uri.EscapeDataString(r.RequestId)
                 + "&source=plugin&utm_source=plugin&utm_medium=app&utm_campaign=plugin-trial-start#pricing");
    }

    public static void CancelActivation()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
        _activationUserCode = null;
        _activationUrl = null;
        _activationStarted = false;
        SetNoToken("Sign in to activate your license");
    }

    private static string? StartActivationInternal(
        string flow,
        string? source,
        Func<LicenseClient.ActivationStartResponse, string> urlBuilder)
    {
        if (IsDevMode())
        {
            SetToken(LicenseToken.CreateDev(), "dev");
            return null;
        }

        // A repeat click while polling returns the same URL without a new server request. All
        // three conditions must hold, so a half-started attempt begins again.
        if (_activationStarted && !string.IsNullOrEmpty(_activationUrl) && _pollTimer is not null)
            return _activationUrl;

        // A different flow (device-code ↔ signup) being chosen while an
        // earlier poll is in flight is treated as a fresh request: the new
        // flow's request_id replaces the old one and the previous poll is
        // cancelled.
        _pollTimer?.Dispose();
        _pollTimer = null;
        _activationUserCode = null;
        _activationUrl = null;
        _activationStarted = true;

        try
        {
            Directory.CreateDirectory(CacheDir);

            string machineHash = MachineFingerprint.ComputeHash();
            // Runs the async start on the pool and blocks on it, so this synchronous entry point
            // can return the URL without its continuations needing the caller's synchronization
            // context.
            var resp = Task.Run(() => _client.StartActivationAsync(machineHash, null, null, flow: flow, source: source)).GetAwaiter().GetResult();
            _activationUserCode = resp.UserCode;
            _activationUrl = urlBuilder(resp);
            _lastError = null;
            SetActivating();

            StartPolling(resp.RequestId, machineHash, resp.PollAfterMs);
            return _activationUrl;
        }
        catch (Exception ex)
        {
            // The exception type and message become the status text the user sees.
            // _activationStarted is cleared so the next call starts fresh.
            _lastError = $"Activation failed: {ex.GetType().Name}: {ex.Message}";
            _activationStarted = false;
            SetNoToken(_lastError);
            return null;
        }
    }

    private static void StartPolling(string requestId, string machineHash, int intervalMs)
    {
        _pollTimer?.Dispose();
        SchedulePoll(requestId, machineHash, intervalMs);
    }

    /// <summary>
    /// One-shot timer (period Infinite). Each tick reschedules itself from RunPollAsync, so ticks
    /// in one chain never overlap.
    /// </summary>
    private static void SchedulePoll(string requestId, string machineHash, int nextMs)
    {
        _pollTimer?.Dispose();
        _pollTimer = new System.Threading.Timer(async _ =>
        {
            await RunPollAsync(requestId, machineHash, nextMs);
        }, null, nextMs, Timeout.Infinite);
    }

    private static async Task RunPollAsync(string requestId, string machineHash, int nextMs)
    {
        int reSchedule = nextMs;
        try
        {
            var resp = await _client.PollActivationAsync(requestId, machineHash);
            // A "completed" status without a token falls through and keeps polling.
            if (resp.Status == "completed" && resp.LicenseToken is not null)
            {
                SaveCachedJwt(resp.LicenseToken);
                _activationUserCode = null;
                _activationUrl = null;
                _pollTimer?.Dispose();
                _pollTimer = null;
                SetToken(LicenseToken.FromJwt(resp.LicenseToken), "active");
                ScheduleBackgroundRenewal(resp.LicenseToken);
                return;
            }

            if (resp.Status is "expired" or "error")
            {
                _activationUserCode = null;
                _activationUrl = null;
                _activationStarted = false;
                _pollTimer?.Dispose();
                _pollTimer = null;
                SetNoToken("Activation expired. Try again.");
                return;
            }

            // The server may change the interval. Zero, negative or missing values keep the
            // previous one, e.g. 5000 followed by null keeps polling every 5000 ms.
            if (resp.PollAfterMs is > 0) reSchedule = resp.PollAfterMs.Value;
        }
        catch
        {
            // Transient network error — keep polling.
        }
        // Reached for pending statuses and for any exception, so polling continues until the
        // server reports completed, expired or error.
        SchedulePoll(requestId, machineHash, reSchedule);
    }

    public static void SignOut()
    {
        // Yield the floating seat back to the org so the next free seat
        // doesn't have to wait out the heartbeat-timeout reap. Best-effort:
        // even if the call fails (offline, server hiccup) the heartbeat
        // reaper will clean up after the session goes idle.
        var jwt = TryLoadCachedJwt();
        if (jwt is not null)
        {
            try
            {
                // Waits at most 5 s, so an unreachable server delays sign-out by no more than
                // that. Unlike the shutdown path, this releases any cached JWT, whether personal
                // or org.
                _ = Task.Run(() => _client.ReleaseTokenAsync(jwt)).Wait(5000);
            }
            catch
            {
                // Don't block local sign-out on a release that fails.
            }
        }

        // Local state is cleared after the release attempt, whether it succeeded or not.
        TryDeleteCache();
        _renewalTimer?.Dispose();
        _renewalTimer = null;
        _pollTimer?.Dispose();
        _pollTimer = null;
        _activationStarted = false;
        _activationUserCode = null;
        _activationUrl = null;
        _lastError = null;
        SetNoToken("Sign in to activate your license");
    }

    /// <summary>
    /// True once more than 80% of the iat-to-exp span has passed, e.g. iat at 0 h and exp at 100 h
    /// gives true after 80 h. A zero or negative span never renews.
    /// </summary>
    private static bool ShouldRenew(LicenseToken token)
    {
        var total = (token.ExpiresAt - token.IssuedAt).TotalSeconds;
        var elapsed = (DateTime.UtcNow - token.IssuedAt).TotalSeconds;
        return total > 0 && elapsed > total * 0.8;
    }

    /// <summary>
    /// One-shot renewal 5 s after scheduling. On success the next one is scheduled from the new
    /// JWT. The closure captures jwt, so callers pass the newest one.
    /// </summary>
    private static void ScheduleBackgroundRenewal(string jwt)
    {
        _renewalTimer?.Dispose();
        _renewalTimer = new System.Threading.Timer(async delegate
        {
            try
            {
                var resp = await _client.RenewTokenAsync(jwt);
                SaveCachedJwt(resp.LicenseToken);
                SetToken(LicenseToken.FromJwt(resp.LicenseToken), "active");
                ScheduleBackgroundRenewal(resp.LicenseToken);
            }
            catch (LicenseRenewalException rex) when (rex.Code is "revoked" or "released" or "activation_missing")
            {
                TryDeleteCache();
                _activationStarted = false;
                SetNoToken("License revoked. Please sign in again.");
            }
            catch
            {
                // Transient: leave current status as is.
            }
            finally
            {
                _renewalTimer?.Dispose();
                _renewalTimer = null;
            }
        }, null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
    }

    private static void SetToken(LicenseToken token, string status)
    {
        CurrentToken = token;
        Status = status;
        StatusText = FormatStatusText(token, status);
        ExpiresText = FormatExpiresText(token, status);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Order matters. dev, offline-grace and trial-expired win over the entitlement check. Under
    /// any other status, a token that cannot execute reads "No active license".
    /// </summary>
    private static string FormatStatusText(LicenseToken token, string status) => status switch
    {
        "dev" => "Developer Mode",
        "offline-grace" => "License expired",
        "trial-expired" => "Trial ended",
        _ when !token.CanExecute => "No active license",
        _ when token.IsTrial => "Trial",
        _ => "Pro license"
    };

    private static string FormatExpiresText(LicenseToken token, string status)
    {
        if (status == "dev") return "";
        if (status == "active")
        {
            if (token.IsTrial && token.TrialExpiresAt.HasValue)
            {
                // Rounded up and floored at 0. 1.2 days left shows "2 days remaining", 0.4 shows
                // "1 day remaining", and past expiry shows "0 days remaining".
                var days = Math.Max(0, (int)Math.Ceiling((token.TrialExpiresAt.Value - DateTime.UtcNow).TotalDays));
                return $"{days} day{(days == 1 ? "" : "s")} remaining";
            }
            // ExpiresAt is UTC, so it is converted before the date is taken.
            return $"Expires {token.ExpiresAt.ToLocalTime():yyyy-MM-dd}";
        }
        if (status == "offline-grace")
        {
            // Grace ends at exp plus GracePeriodDays, e.g. exp on the 10th with 7 days gives the
            // 17th.
            var graceEnd = token.ExpiresAt.AddDays(token.GracePeriodDays).ToLocalTime();
            return $"Offline grace until {graceEnd:yyyy-MM-dd}";
        }
        return "";
    }

    private static void SetChecking(string message)
    {
        CurrentToken = null;
        Status = "checking";
        StatusText = message;
        ExpiresText = "";
        StateChanged?.Invoke();
    }

    private static void SetActivating()
    {
        CurrentToken = null;
        Status = "activating";
        StatusText = "Sign in to activate your license";
        ExpiresText = "";
        StateChanged?.Invoke();
    }

    private static void SetNoToken(string message)
    {
        CurrentToken = null;
        Status = "none";
        StatusText = message;
        ExpiresText = "";
        StateChanged?.Invoke();
    }

    private static string? TryLoadCachedJwt()
    {
        try
        {
            if (!File.Exists(JwtCachePath)) return null;
            // Empty or whitespace-only files count as no cache.
            var jwt = File.ReadAllText(JwtCachePath).Trim();
            return string.IsNullOrEmpty(jwt) ? null : jwt;
        }
        catch
        {
            // Any IO or access error also counts as no cache. Callers cannot tell it apart from a
            // missing file.
            return null;
        }
    }

    private static void SaveCachedJwt(string jwt)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(JwtCachePath, jwt);
            // Reached only after the write succeeded.
            AccountHistory.Mark();
        }
        catch
        {
            // Best-effort.
        }
    }

    private static void TryDeleteCache()
    {
        try
        {
            if (File.Exists(JwtCachePath))
                File.Delete(JwtCachePath);
        }
        catch { }
    }
}
