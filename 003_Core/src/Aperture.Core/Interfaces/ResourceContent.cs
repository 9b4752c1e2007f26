namespace Aperture.Core.Interfaces;

/// <summary>
/// The content of a resource: its URI, MIME type and text.
/// </summary>
public record ResourceContent(string Uri, string MimeType, string Text);
