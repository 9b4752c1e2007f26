namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>How the live raster is put on screen.</summary>
internal enum SsLiveRasterDrawMode
{
    Auto,
    Blit,
    Sprite
}

/// <summary>Row order of a raster.</summary>
internal enum SsRasterOrigin
{
    TopDown,
    BottomUp
}

/// <summary>How strokes are kept in front of the surfaces they outline.</summary>
internal enum SsStrokeBiasMode
{
    Geometric,
    ZBias,
    Both,
    None
}
