namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>The sun state of one sample.</summary>
public enum SsSunState : byte
{
    NotPossible,
    Sunlit,
    Shadowed,
    Unresolved
}
