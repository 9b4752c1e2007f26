namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// Central gate that validates a <see cref="LicenseToken"/> against a required
/// entitlement. Returns a disabled-reason string, or null when allowed.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Check whether the token has the required entitlement and hasn't expired.
    /// Returns null if allowed, or a disabled-reason string.
    /// </summary>
    public static string? Check(LicenseToken? token, string requiredEntitlement)
    {
        if (token == null)
        {
            return "License required: no token provided. Needs '" + requiredEntitlement + "' entitlement.";
        }

        // Dev tokens skip both the expiry and the entitlement checks.
        if (token.IsDev)
        {
            return null;
        }

        // Expiry is checked first, so an expired token reports expiry even when it also lacks the
        // entitlement.
        if (!token.CanExecute)
        {
            return $"License expired on {token.ExpiresAt:yyyy-MM-dd}. Please renew.";
        }

        if (!token.HasEntitlement(requiredEntitlement))
        {
            return $"License missing '{requiredEntitlement}' entitlement. " +
                   $"Current entitlements: [{string.Join(", ", token.Entitlements)}]";
        }

        return null;
    }
}
