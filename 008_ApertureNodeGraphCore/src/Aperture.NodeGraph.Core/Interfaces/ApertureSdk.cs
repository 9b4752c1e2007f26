namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Marks a consumer assembly as targeting the consumer SDK with the given
/// major version.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
public sealed class ApertureNodeSdkAttribute : Attribute
{
    /// <summary>
    /// AllowMultiple is false, so an assembly declares exactly one SDK major version.
    /// </summary>
    public ApertureNodeSdkAttribute(int version)
    {
        Version = version;
    }

    /// <summary>The consumer SDK major version this assembly was built
    /// against.</summary>
    public int Version { get; }
}
