namespace Aperture.Bim;

/// <summary>Whether a source is the host model or a linked one; Unknown when it is known only by its key.</summary>
public enum BimSourceKind { Unknown, Host, Linked }

/// <summary>One source the study's layers come from.</summary>
public readonly record struct BimSourceInfo(string Key, string DisplayName, BimSourceKind Kind, string? Note = null)
{
    /// <summary>A source known only by its key.</summary>
    public static BimSourceInfo Derived(string key) => new(key, key, BimSourceKind.Unknown, null);
}
