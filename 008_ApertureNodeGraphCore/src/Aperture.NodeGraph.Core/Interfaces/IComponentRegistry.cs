namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Which registry entries were added, removed or updated by a reload. Empty
/// lists when the change carries no diff.
/// </summary>
public sealed class RegistryChangedEventArgs : EventArgs
{
    /// <summary>
    /// Defaults are empty arrays, so handlers can enumerate all three lists without null checks
    /// unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Removed { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Updated { get; init; } = Array.Empty<string>();
}
