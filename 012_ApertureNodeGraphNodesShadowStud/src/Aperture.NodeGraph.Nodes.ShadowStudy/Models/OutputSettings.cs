/*
 * Holds export output settings: folder, image size, overwrite flag, and night-shade colour and
 * opacity. Its private setters are filled by System.Text.Json through JsonInclude.
 */
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

public class OutputSettings
{
    [JsonInclude]
    public string Folder { get; private set; } = "";
    [JsonInclude]
    public int Width { get; private set; } = 1920;
    [JsonInclude]
    public int Height { get; private set; } = 1080;
    [JsonInclude]
    public bool Overwrite { get; private set; } = true;
    [JsonInclude]
    public string NightShadeColor { get; private set; } = "#000000";
    [JsonInclude]
    public int NightShadeOpacity { get; private set; } = 50;

    public OutputSettings() { }

    /// <summary>
    /// Values are stored as given, without checks. Omitting nightShadeOpacity here gives 55,
    /// whereas the parameterless constructor keeps the initializer's 50.
    /// </summary>
    public OutputSettings(string folder, int width, int height, bool overwrite = true, string nightShadeColor = "#000000", int nightShadeOpacity = 55)
    {
        Folder = folder;
        Width = width;
        Height = height;
        Overwrite = overwrite;
        NightShadeColor = nightShadeColor;
        NightShadeOpacity = nightShadeOpacity;
    }
}
