// Stand-in for the Revit adapter (Aperture.Bim.Revit, Revit 2026), part of the Revit stand-in. Not the real adapter:
// the open Revit model is a scene file (BimSceneFile) named by the setting APERTURE_REVIT_SCENE, and an edit of that
// file is reported as a committed Revit edit of the elements whose meshes were added, changed or removed.
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Aperture.Bim.Revit;

public sealed class RevitSceneSource : IBimSource, IBimWatcher
{
    public const string Setting = "APERTURE_REVIT_SCENE";

    private static string Scene => Environment.GetEnvironmentVariable(Setting) ?? "";

    private readonly object _gate = new();
    private Timer? _timer;
    private string _text = "";
    private Dictionary<long, string> _elements = new();

    public BimProbe Probe()
    {
        if (Scene.Trim().Length == 0) return BimProbe.NoHost($"No Revit model is open ({Setting} names no scene file).");
        var version = typeof(Document).Assembly.GetName().Version!;
        return BimSceneFile.Probe(Scene, "Revit", $"{2000 + version.Major}.{version.Minor}");
    }

    public BimScene ReadScene(BimReadOptions options, CancellationToken ct = default) => BimSceneFile.Read(Scene).SceneFor(options);

    public IReadOnlyList<BimSourceInfo> ListSources(BimReadOptions options, CancellationToken ct = default) => BimSceneFile.Read(Scene).Sources;

    public IReadOnlyDictionary<BimFilterKind, IReadOnlyList<string>> ListFilterValues(BimReadOptions options, CancellationToken ct = default) =>
        BimSceneFile.Read(Scene).FilterValues;

    /// <summary>Watches the scene file, checking it every 200 ms, and reports each change against the last read.</summary>
    public BimWatchResult Start(string documentKey, Action<BimChangeNotice> onChange)
    {
        var probe = Probe();
        if (!probe.Available) return BimWatchResult.No(probe.Reason);
        if (probe.DocumentKey != documentKey) return BimWatchResult.No($"The open Revit model is {probe.DocumentKey}, not {documentKey}.");
        lock (_gate)
        {
            _timer?.Dispose();
            _text = File.ReadAllText(Scene);
            _elements = Elements(BimSceneFile.Read(Scene).Scene);
            _timer = new Timer(_ => Check(documentKey, onChange), null, 200, 200);
        }
        return BimWatchResult.Fine($"Following {documentKey}.");
    }

    public void Stop()
    {
        lock (_gate) { _timer?.Dispose(); _timer = null; }
    }

    private void Check(string documentKey, Action<BimChangeNotice> onChange)
    {
        lock (_gate)
        {
            if (_timer is null) return;
            Dictionary<long, string> now;
            try
            {
                var text = File.ReadAllText(Scene);
                if (text == _text) return;
                now = Elements(BimSceneFile.Read(Scene).Scene);
                _text = text;
            }
            catch (Exception) { return; } // missing or half written: looked at again on the next check
            var added = now.Keys.Where(id => !_elements.ContainsKey(id)).ToList();
            var modified = now.Keys.Where(id => _elements.TryGetValue(id, out var was) && was != now[id]).ToList();
            var deleted = _elements.Keys.Where(id => !now.ContainsKey(id)).ToList();
            _elements = now;
            if (added.Count + modified.Count + deleted.Count > 0)
                onChange(new BimChangeNotice(documentKey, BimChangeOp.Committed, ["Edit"], added, modified, deleted, DateTime.UtcNow));
        }
    }

    /// <summary>Each element's content: the layers and meshes it has.</summary>
    private static Dictionary<long, string> Elements(BimScene scene)
    {
        var elements = new Dictionary<long, string>();
        foreach (var layer in scene.Layers)
            for (int i = 0; i < layer.Meshes.Count; i++)
                if (layer.ElementIdAt(i) is { } id)
                    elements[id] = elements.GetValueOrDefault(id) + layer.Name + JsonSerializer.Serialize(layer.Meshes[i], BimSceneFile.Json);
        return elements;
    }
}
