namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Details of one document event: what happened, to which object, with
/// which object type flags, and on which layer.
/// </summary>
public readonly record struct DocEventInfo(DocEventKinds Kind, Guid ObjectId, uint ObjectTypeFlags, string LayerPath);
