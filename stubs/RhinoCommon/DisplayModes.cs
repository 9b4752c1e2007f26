// Stand-in for RhinoCommon (Rhino 8): the display mode list (find, import from an .ini file, delete), a viewport's
// display mode, and view captures. Not the real library. Import reads only the mode's id and name from the file's
// "[DisplayMode\<id>]" section ("Name=..."); the other settings are not kept. A capture draws nothing: it returns a
// blank bitmap of the asked size.
using System.Drawing;

namespace Rhino.Display;

public partial class DisplayModeDescription
{
    private static List<DisplayModeDescription>? _registry;

    private static List<DisplayModeDescription> Registry => _registry ??= BuiltIn.Select(n =>
        new DisplayModeDescription(n) { Id = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(n))) }).ToList();

    public Guid Id { get; private init; }
    public string LocalName => EnglishName;

    public static DisplayModeDescription? GetDisplayMode(Guid id) { lock (Registry) return Registry.Find(m => m.Id == id); }

    public static DisplayModeDescription? FindByName(string englishName)
    {
        lock (Registry) return Registry.Find(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public static bool DeleteDisplayMode(Guid id) { lock (Registry) return Registry.RemoveAll(m => m.Id == id) > 0; }

    /// <summary>Adds (or replaces) the mode an exported .ini file describes; its id, or Guid.Empty when it names none.</summary>
    public static Guid ImportFromFile(string filename)
    {
        Guid id = Guid.Empty;
        string? name = null;
        foreach (var raw in File.ReadLines(filename))
        {
            var line = raw.Trim();
            if (line.StartsWith("[DisplayMode\\", StringComparison.OrdinalIgnoreCase) && id == Guid.Empty)
                Guid.TryParse(line[13..].TrimEnd(']'), out id);
            else if (id != Guid.Empty && name is null && line.StartsWith("Name=", StringComparison.OrdinalIgnoreCase))
                name = line[5..].Trim();
        }
        if (id == Guid.Empty || string.IsNullOrEmpty(name)) return Guid.Empty;
        lock (Registry)
        {
            Registry.RemoveAll(m => m.Id == id);
            Registry.Add(new DisplayModeDescription(name) { Id = id });
        }
        return id;
    }
}

public partial class RhinoView
{
    private static uint _serials;

    public uint RuntimeSerialNumber { get; } = Interlocked.Increment(ref _serials);

    /// <summary>A blank bitmap of the asked size.</summary>
    public Bitmap? CaptureToBitmap(Size size, bool grid, bool worldAxes, bool cplaneAxes) => new(size.Width, size.Height);
}

public partial class RhinoViewport
{
    public string Name { get; set; } = "Perspective";
    public DisplayModeDescription? DisplayMode { get; set; } = DisplayModeDescription.FindByName("Shaded");
}

public class ViewCapture
{
    public int Width { get; set; }
    public int Height { get; set; }
    public bool DrawGrid { get; set; }
    public bool DrawAxes { get; set; }
    public bool DrawGridAxes { get; set; }
    public bool TransparentBackground { get; set; }
    public bool ScaleScreenItems { get; set; }

    /// <summary>A blank bitmap of <see cref="Width"/> by <see cref="Height"/>.</summary>
    public Bitmap? CaptureToBitmap(RhinoView sourceView) => new(Math.Max(1, Width), Math.Max(1, Height));
}
