namespace Aperture.Bim;

/// <summary>
/// Where a rule came from: its id, its display name and its signature.
/// </summary>
/// <param name="Id">The rule's identity.</param>
/// <param name="Name">Human label for the rule.</param>
/// <param name="Signature">The rule's signature.</param>
public sealed record BimRuleOrigin(string Id, string Name, string Signature);
