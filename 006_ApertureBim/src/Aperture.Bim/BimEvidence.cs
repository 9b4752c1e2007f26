namespace Aperture.Bim;

/// <summary>A category's count and its signature.</summary>
public sealed record BimCategoryTally(int Count, string Signature);
