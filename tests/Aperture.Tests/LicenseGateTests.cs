/*
 * Checks that LicenseGate refuses a null token, an expired one and one lacking the asked
 * entitlement, each with its own message prefix. It also checks that LicenseToken.FromJwt throws
 * on a token whose signature segment is not a real signature. Tokens for the gate are built by
 * reflection through the non-public constructor and property setters, so FromJwt is never
 * involved.
 */
using System.Reflection;
using Aperture.NodeGraph.Core.License;
using Xunit;

namespace Aperture.Tests;

public class LicenseGateTests
{
    // A token object with the given claims, unsigned: it never comes from FromJwt.
    private static LicenseToken Unsigned(DateTime expires, params string[] entitlements)
    {
        var t = (LicenseToken)Activator.CreateInstance(typeof(LicenseToken), nonPublic: true)!;
        void Set(string name, object value) => typeof(LicenseToken).GetProperty(name)!.SetValue(t, value);
        Set(nameof(LicenseToken.ExpiresAt), expires);
        Set(nameof(LicenseToken.Entitlements), entitlements.ToList());
        Set(nameof(LicenseToken.HasEntitlementClaim), true);
        return t;
    }

    [Fact]
    public void GateRefusesMissingExpiredAndUnentitledTokens()
    {
        Assert.StartsWith("License required", LicenseGate.Check(null, "shadow-study"));
        // Expiry 30 days back gives "License expired" even with the entitlement present. Expiry 30
        // days ahead with only "bim" gives the missing-entitlement message.
        Assert.StartsWith("License expired", LicenseGate.Check(Unsigned(DateTime.UtcNow.AddDays(-30), "shadow-study"), "shadow-study"));
        Assert.StartsWith("License missing 'shadow-study'", LicenseGate.Check(Unsigned(DateTime.UtcNow.AddDays(30), "bim"), "shadow-study"));
    }

    [Fact]
    public void ForgedJwtIsRefused()
    {
        // Base64url encoding as JWT segments use: padding trimmed, with + and / replaced by - and
        // _.
        static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Header, payload and a third segment that is just encoded text, so no RS256 check can
        // pass and FromJwt must throw.
        var jwt = B64("{\"alg\":\"RS256\"}") + "." + B64("{\"tier\":\"dev\",\"exp\":4102444800}") + "." + B64("sig");
        Assert.ThrowsAny<Exception>(() => LicenseToken.FromJwt(jwt));
    }
}
