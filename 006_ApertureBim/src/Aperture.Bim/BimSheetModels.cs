namespace Aperture.Bim;

/// <summary>The outcome of a setup step: whether it succeeded, what it refers to, and why.</summary>
public sealed record BimSetupResult(bool Ok, string Id, string Message, bool Conflict = false)
{
    /// <summary>A failed result carrying its message.</summary>
    internal static BimSetupResult Fail(string message, string id = "") => new(false, id, message);
}
