// Stand-in for RhinoCommon (Rhino 8): display modes. Not the real library.
namespace Rhino.Display;

public class DisplayModeDescription
{
    // The modes a fresh Rhino 8 install registers.
    private static readonly string[] BuiltIn =
        ["Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced", "Monochrome"];

    private DisplayModeDescription(string englishName) => EnglishName = englishName;

    public string EnglishName { get; }

    public static DisplayModeDescription[] GetDisplayModes() => BuiltIn.Select(n => new DisplayModeDescription(n)).ToArray();
}
