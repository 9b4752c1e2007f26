/*
 * Turns a three-part JWT string into a token object. FromJwt checks the RS256 signature with the
 * embedded key, decodes the base64url payload, and reads claims through the JsonElement helpers,
 * which treat missing, non-string or empty values as absent. The computed properties then compare
 * those claims with the current UTC clock, so one parsed token can move from active to grace to
 * expired without being parsed again. ToJson and FromJson round-trip the object through
 * System.Text.Json, with JsonInclude exposing the private setters.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// Parsed representation of a signed license JWT.
///
/// The JWT signature is verified against an embedded public key; the payload
/// carries the tier, entitlement keys, trial and expiry claims.
/// </summary>
public sealed class LicenseToken
{
    // Embedded public key — verifiable offline without network.
    private const string EmbeddedPublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA5aQ1tnAfEZsXxBKs7tjd\n" +
        "k2/8isTui/mS6HrZm/t+qapzfENhwASFez845vA66gL72Lwc3M11KoO0Fg0c64fv\n" +
        "/Jd0CLPt/dHmtGXHk2XVRrXxFBTLvQMMKEO6jcPrSCLVkr0SymK1cvTw78M19/xu\n" +
        "pP+F2iYFAnUtk55jvYXZz0kA5jwd8dpc6996I+x5YtiZtqafhztV+4Z5sCDqDCU+\n" +
        "RMuFkHBExbbGl07si9nj4wI/U6s3tO9q1U5DBelUnAKhosQxcS2VEU3/AcoD0Ejs\n" +
        "L/zyy3ooaW9hfrFW7/GXciam9JvCC+CSVLBVXsb9Gq1BI9BlTAgRTPqTJBWc1DMl\n" +
        "IofnxxRQ3awLUICGc6c9RUwVkU0Pjs5ZLgJZ2SwmrftemoKmilFE8/RBoeYxWyE6\n" +
        "JlSnx2YtB3zCqvmebdfewfHNKKo2TfNAePtgy11+N0l4PO5mOQrwSwdKcLo2vfD6\n" +
        "KDY//8mUfPOuCcuVkMUx4JZMlW5fvOTC5RFiI8tjV28LAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    // ------------------------------------------------------------------
    // Embedded public key access
    // ------------------------------------------------------------------

    private static RSA? _cachedRsa;

    /// <summary>
    /// Imports the PEM once and keeps the RSA instance in _cachedRsa, so later verifications reuse
    /// it instead of parsing the PEM again.
    /// </summary>
    private static RSA GetPublicKey()
    {
        if (_cachedRsa is not null) return _cachedRsa;
        var rsa = RSA.Create();
        rsa.ImportFromPem(EmbeddedPublicKeyPem);
        _cachedRsa = rsa;
        return rsa;
    }

    /// <summary>
    /// Internal, so code outside the assembly gets tokens from FromJwt rather than new; FromJwt
    /// fills the private setters with an object initializer.
    /// </summary>
    internal LicenseToken()
    {
    }

    // ------------------------------------------------------------------
    // Raw claims (serialised to license.jwt payload)
    // ------------------------------------------------------------------

    /// <summary>Organization/workspace ID. Null for personal activation.</summary>
    [JsonInclude]
    public string? OrgId { get; private set; }
    /// <summary>Entitled user ID. Null when the JWT doesn't carry one.</summary>
    [JsonInclude]
    public string? EntitledUserId { get; private set; }
    /// <summary>Activation record ID.</summary>
    [JsonInclude]
    public string ActivationId { get; private set; } = "";
    /// <summary>Hardware fingerprint bound at issuance.</summary>
    [JsonInclude]
    public string MachineHash { get; private set; } = "";
    /// <summary>User ID claim.</summary>
    [JsonInclude]
    public string? UserId { get; private set; }
    /// <summary>
    /// Stored in UTC, converted from the iat and exp Unix-second claims; FromJwt requires both, so
    /// the MinValue defaults never survive a successful FromJwt.
    /// </summary>
    [JsonInclude]
    public DateTime IssuedAt { get; private set; } = DateTime.MinValue;
    [JsonInclude]
    public DateTime ExpiresAt { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// Non-null only when the payload had a numeric trial_expires_at claim; its presence alone
    /// makes IsTrial true and, with no tier claim, sets Tier to trial.
    /// </summary>
    [JsonInclude]
    public DateTime? TrialExpiresAt { get; private set; }
    /// <summary>
    /// The exact string given to FromJwt; LicenseManager sends it back to the server when releasing
    /// a floating seat.
    /// </summary>
    [JsonInclude]
    public string RawJwt { get; private set; } = "";

    // ------------------------------------------------------------------
    // Resolved fields
    // ------------------------------------------------------------------

    /// <summary>Human-readable display name.</summary>
    [JsonInclude]
    public string DisplayName { get; private set; } = "";
    /// <summary>
    /// Tier string. Kept for binary-compatibility; prefer HasEntitlement.
    /// </summary>
    [JsonInclude]
    public string Tier { get; private set; } = "pro";
    /// <summary>User email. Null when the JWT doesn't carry one.</summary>
    [JsonInclude]
    public string? Email { get; private set; }
    /// <summary>Grace period in days after expiry (default: 7).</summary>
    [JsonInclude]
    public int GracePeriodDays { get; private set; } = 7;
    /// <summary>Resolved entitlement keys. Empty list = no features allowed.</summary>
    [JsonInclude]
    public List<string> Entitlements { get; private set; } = new();
    /// <summary>
    /// Separates a missing entitlements claim (false: everything allowed) from an empty array (true
    /// with no keys: nothing allowed); IsEntitled and HasEntitlement both depend on this split.
    /// </summary>
    [JsonInclude]
    public bool HasEntitlementClaim { get; private set; }
    // ------------------------------------------------------------------
    // Computed properties
    // ------------------------------------------------------------------

    public bool IsExpired => DateTime.UtcNow > ExpiresAt;
    /// <summary>
    /// Grace runs from just after ExpiresAt up to and including ExpiresAt plus GracePeriodDays;
    /// with exp at noon on day 10 and the default 7, the token is in grace until noon on day 17.
    /// </summary>
    public bool IsInGracePeriod => IsExpired && DateTime.UtcNow <= ExpiresAt.AddDays(GracePeriodDays);
    public bool IsEntitled => !HasEntitlementClaim || Entitlements.Count > 0;
    /// <summary>
    /// Dev bypasses every check; otherwise the token needs entitlements, no ended trial, and either
    /// an unexpired exp or the grace window. Example: a non-trial token with no entitlements claim,
    /// two days past exp, still returns true with the default 7-day grace.
    /// </summary>
    public bool CanExecute => IsDev || (IsEntitled && !IsTrialExpired && (!IsExpired || IsInGracePeriod));
    public bool IsDev => Tier == "dev";

    /// <summary>
    /// True when this token's JWT carried a trial_expires_at claim.
    /// </summary>
    public bool IsTrial => TrialExpiresAt.HasValue;

    /// <summary>
    /// Strict greater-than, so at the exact trial_expires_at instant the trial still counts as
    /// running.
    /// </summary>
    public bool IsTrialExpired => TrialExpiresAt.HasValue && DateTime.UtcNow > TrialExpiresAt.Value;
    /// <summary>
    /// Rounds partial days up and clamps at zero: 1.2 days left gives 2, a trial that ended
    /// yesterday gives 0, and a non-trial token gives null.
    /// </summary>
    public int? TrialDaysLeft => TrialExpiresAt is null ? null
        : (int)Math.Max(0, Math.Ceiling((TrialExpiresAt.Value - DateTime.UtcNow).TotalDays));

    public string Status
    {
        get
        {
            // Checks run in priority order, so a trial token reports trialing even after exp has
            // passed, as long as its trial has not ended; only non-trial tokens reach active,
            // offline-grace or expired.
            if (IsDev) return "dev";
            if (IsTrialExpired) return "trial-expired";
            if (IsTrial) return "trialing";
            if (!IsExpired) return "active";
            if (IsInGracePeriod) return "offline-grace";
            return "expired";
        }
    }

    /// <summary>
    /// No claim grants every key, an exact "*" entry grants every key, and otherwise the key is
    /// compared case-insensitively against the list.
    /// </summary>
    public bool HasEntitlement(string key) =>
        !HasEntitlementClaim || Entitlements.Contains("*") || Entitlements.Contains(key, StringComparer.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // Parsing + verification
    // ------------------------------------------------------------------

    public static LicenseToken FromJwt(string jwt)
    {
        // Splits on every dot, so any string with fewer or more than three segments is rejected
        // before decoding or signature work.
        var parts = jwt.Split('.');
        if (parts.Length != 3)
            throw new FormatException("Invalid JWT: expected 3 dot-separated parts.");

        // Verify RS256 signature: header.payload signed with server RSA private key.
        // The embedded public key can verify this offline without network.
        VerifyRs256(parts[0], parts[1], parts[2]);

        // Runs only after VerifyRs256 returned; a bad signature throws CryptographicException and
        // nothing below executes.
        var payload = JsonSerializer.Deserialize<JsonElement>(Base64UrlDecode(parts[1]));
        // GetPropertyOrNull maps missing, non-string and empty claims to null, so an empty org_id
        // yields a personal token.
        var orgId = payload.GetPropertyOrNull("org_id");
        var entitledUserId = payload.GetPropertyOrNull("entitled_user_id");
        var email = payload.GetPropertyOrNull("email");
        var orgName = payload.GetPropertyOrNull("org_name");

        DateTime? trialExpiresAt = null;
        if (payload.TryGetProperty("trial_expires_at", out var trialEl) &&
            trialEl.ValueKind == JsonValueKind.Number)
        {
            // Only a JSON number is read; a trial_expires_at sent as a string or null is ignored
            // and the token is treated as non-trial.
            trialExpiresAt = DateTimeOffset.FromUnixTimeSeconds(trialEl.GetInt64()).UtcDateTime;
        }

        // Parse entitlements: array of feature keys from the JWT.
        bool hasEntitlementClaim = payload.TryGetProperty("entitlements", out var entsEl) &&
            entsEl.ValueKind == JsonValueKind.Array;
        var ents = new List<string>();
        if (hasEntitlementClaim)
            foreach (var e in entsEl.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String)
                {
                    // Non-string elements and blank strings are skipped, so an array like ["", 5]
                    // gives an empty list with HasEntitlementClaim still true, which makes
                    // IsEntitled false.
                    var s = e.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) ents.Add(s);
                }

        // Tier from JWT claim (server embeds current resolved tier).
        var tier = payload.GetPropertyOrNull("tier");
        // A dev tier from the payload is dropped, so a token's claims cannot make IsDev true; Tier
        // then falls back to trial or pro below.
        if (string.Equals(tier, "dev", StringComparison.OrdinalIgnoreCase)) tier = null;

        // Display name — build from email + org if available.
        var displayParts = new List<string>();
        // Up to two parts joined by an em-dash: org_name or a generic organization label, then
        // email or a generic personal label; a payload with none of those four claims yields
        // "Licensed".
        if (orgName is not null) displayParts.Add(orgName);
        else if (orgId is not null) displayParts.Add("Organization License");
        if (email is not null) displayParts.Add(email);
        else if (entitledUserId is not null) displayParts.Add("Personal License");

        // iat and exp are read with GetProperty and GetInt64, so a payload missing either claim,
        // or holding a non-integer value, throws here instead of producing a token.
        return new LicenseToken
        {
            RawJwt = jwt,
            ActivationId = payload.GetPropertyOrDefault("activation_id", ""),
            MachineHash = payload.GetPropertyOrDefault("machine_hash", ""),
            OrgId = orgId,
            EntitledUserId = entitledUserId,
            UserId = payload.GetPropertyOrNull("user_id"),
            Email = email,
            IssuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.GetProperty("iat").GetInt64()).UtcDateTime,
            ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.GetProperty("exp").GetInt64()).UtcDateTime,
            TrialExpiresAt = trialExpiresAt,
            Tier = tier ?? (trialExpiresAt.HasValue ? "trial" : "pro"),
            DisplayName = displayParts.Count > 0 ? string.Join(" — ", displayParts) : "Licensed",
            Entitlements = ents,
            HasEntitlementClaim = hasEntitlementClaim
        };
    }

    public static LicenseToken CreateDev(string displayName = "Developer")
    {
        // Always throws InvalidOperationException; no dev token can be built through this method.
        throw new InvalidOperationException(
            "Dev tokens are not available in release builds.");
    }

    /// <summary>
    /// Uses the shared indented, case-insensitive options; JsonInclude lets the private setters
    /// take part in the round trip.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, _jsonOpts);

    /// <summary>
    /// A JSON literal null deserialises to null and is turned into InvalidOperationException rather
    /// than returned.
    /// </summary>
    public static LicenseToken FromJson(string json) =>
        JsonSerializer.Deserialize<LicenseToken>(json, _jsonOpts) ??
        throw new InvalidOperationException("Failed to deserialize LicenseToken.");

    /// <summary>
    /// Shows at most the first eight characters of ActivationId; Math.Min keeps Substring in range
    /// for shorter or empty IDs.
    /// </summary>
    public override string ToString() =>
        $"LicenseToken(tier={Tier}, status={Status}, " +
        $"expires={ExpiresAt:yyyy-MM-dd}, activation={ActivationId.Substring(0, Math.Min(8, ActivationId.Length))}…)";

    // ------------------------------------------------------------------
    // Internal helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Verifies the JWT's RS256 signature using the embedded server public key.
    /// The JWT format is: base64url(header) + "." + base64url(payload) + "." + base64url(signature).
    /// </summary>
    private static void VerifyRs256(string header, string payload, string signature)
    {
        var rsa = GetPublicKey();

        // Build the canonical JWT signing input: header.payload
        var signingInput = Encoding.ASCII.GetBytes(header + "." + payload);
        // The signing input above uses the raw base64url text of header and payload, not their
        // decoded bytes; only the signature segment is decoded, and malformed text throws
        // FormatException before any RSA work.
        var signatureBytes = Base64UrlDecode(signature);

        // Verify using PKCS#1 v1.5 + SHA-256 (RS256).
        var valid = rsa.VerifyData(signingInput, signatureBytes,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Failure is reported by exception, not a return value; LicenseManager's catch around
        // FromJwt deletes the cached file.
        if (!valid)
            throw new CryptographicException("JWT signature verification failed.");
    }

    private static byte[] Base64UrlDecode(string input)
    {
        // Maps the URL-safe alphabet back to standard Base64 and restores padding: a length mod 4
        // of 2 adds "==", 3 adds "=", 0 adds nothing, so a 6-character segment becomes 8. A
        // remainder of 1 gets no padding and Convert throws FormatException.
        var s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Shared by ToJson and FromJson; PropertyNameCaseInsensitive lets FromJson accept the names
    /// ToJson writes in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}

internal static class JsonElementExtensions
{
    /// <summary>
    /// Returns the fallback for a missing or non-string property, but keeps an empty string value,
    /// unlike GetPropertyOrNull.
    /// </summary>
    public static string GetPropertyOrDefault(this JsonElement el, string name, string fallback)
    {
        if (el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String)
            return p.GetString() ?? fallback;
        return fallback;
    }

    public static string? GetPropertyOrNull(this JsonElement el, string name)
    {
        if (el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String)
        {
            var v = p.GetString();
            // Empty strings collapse to null, so callers test presence with a single null check.
            return string.IsNullOrEmpty(v) ? null : v;
        }
        return null;
    }
}
