namespace Aperture.Core.Interfaces;

/// <summary>
/// A read-only document the MCP server lists in <c>resources/list</c> and serves by URI.
/// </summary>
public interface IResource
{
    /// <summary>
    /// Uri is the key a read is matched against.
    /// </summary>
    string Uri { get; }
    string Name { get; }
    string Description { get; }
    string MimeType { get; }
    ResourceContent Read();
}
