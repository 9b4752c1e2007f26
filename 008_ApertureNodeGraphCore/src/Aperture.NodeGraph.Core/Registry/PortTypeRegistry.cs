/*
 * Maps port type ids to CLR types, matched case-insensitively, and keeps a separate case-sensitive
 * set of ids that count as geometry. The static constructor seeds scalar types and maps Control,
 * Section and Style to string-keyed object dictionaries. Register replaces an existing entry of
 * the same id rather than failing.
 */
namespace Aperture.NodeGraph.Core.Registry;

public static class PortTypeRegistry
{
    private static readonly Dictionary<string, Type> _types =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Geometry ids are compared ordinally, so unlike the type map they must match case exactly.
    /// </summary>
    private static readonly HashSet<string> _geometryTypeIds =
        new(StringComparer.Ordinal)
        {
            "Point3d", "Vector3d", "Plane", "Line", "Curve", "Surface",
            "Brep", "Mesh", "Box",
            "GeometryBase", "TextEntity", "TextDot", "Leader",
            "Dimension", "Hatch", "AnnotationBase"
        };

    static PortTypeRegistry()
    {
        Register("Number", typeof(double));
        Register("Integer", typeof(int));
        Register("Boolean", typeof(bool));
        Register("Text", typeof(string));
        Register("Control", typeof(Dictionary<string, object>));
        Register("Section", typeof(Dictionary<string, object>));
        Register("Style", typeof(Dictionary<string, object>));
    }

    public static void Register(string typeId, Type clrType) => _types[typeId] = clrType;

    public static bool TryGetType(string typeId, out Type? clrType)
        => _types.TryGetValue(typeId, out clrType);

    public static bool IsRegistered(string typeId) => _types.ContainsKey(typeId);

    /// <summary>
    /// All exposes the live dictionary, so later Register calls show through it.
    /// </summary>
    public static IReadOnlyDictionary<string, Type> All => _types;

    public static void RegisterGeometryType(string typeId) => _geometryTypeIds.Add(typeId);

    public static bool IsGeometryType(string typeId) => _geometryTypeIds.Contains(typeId);
}
