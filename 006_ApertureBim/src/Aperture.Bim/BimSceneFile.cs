using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.Bim;

/// <summary>
/// A scene file: what a source answers (the scene with its site, the sources, the filter values), as the plain JSON
/// of those types. Read whole on every call, so an edit to the file is what the next read sees.
/// </summary>
public sealed record BimSceneFile(BimScene Scene, IReadOnlyList<BimSourceInfo> Sources,
    IReadOnlyDictionary<BimFilterKind, IReadOnlyList<string>> FilterValues)
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Reads the file; a scene without a stamp is stamped with the file's content.</summary>
    public static BimSceneFile Read(string path)
    {
        var text = File.ReadAllText(path);
        var file = JsonSerializer.Deserialize<BimSceneFile>(text, Json) ?? throw new JsonException("The file is empty.");
        var scene = file.Scene ?? BimScene.Empty("The scene file holds no scene.");
        return file with
        {
            Scene = new BimScene(scene.Layers, scene.Site, scene.Stamp.IsNone ? BimStamp.FromText(text) : scene.Stamp, scene.Warnings, scene.Tally),
            Sources = file.Sources is { Count: > 0 } ? file.Sources : BimSources.FromScene(scene),
            FilterValues = file.FilterValues ?? new Dictionary<BimFilterKind, IReadOnlyList<string>>(),
        };
    }

    /// <summary>The source's probe: available with the file as its document, or why the file cannot be read.</summary>
    public static BimProbe Probe(string path, string hostName, string hostVersion)
    {
        if (!File.Exists(path)) return BimProbe.NoHost($"No scene file at '{path}'.");
        try { Read(path); }
        catch (Exception ex) { return BimProbe.NoHost($"The scene file '{path}' could not be read: {ex.Message}"); }
        return new BimProbe(true, hostName, hostVersion, Path.GetFullPath(path), null);
    }

    /// <summary>The scene as asked: a scoped read keeps only the meshes of the asked elements.</summary>
    public BimScene SceneFor(BimReadOptions options)
    {
        if (!options.IsScoped) return Scene;
        var ids = options.ElementIds.ToHashSet();
        var layers = new List<BimLayer>();
        foreach (var layer in Scene.Layers)
        {
            var kept = Enumerable.Range(0, layer.Meshes.Count).Where(i => layer.ElementIdAt(i) is { } id && ids.Contains(id)).ToList();
            if (kept.Count > 0)
                layers.Add(new BimLayer(layer.Name, kept.Select(i => layer.Meshes[i]).ToList(), null, layer.SourceKey, layer.Origin,
                    kept.Select(i => layer.ElementIds[i]).ToList()));
        }
        return new BimScene(layers, Scene.Site, Scene.Stamp, Scene.Warnings, Scene.Tally);
    }
}
