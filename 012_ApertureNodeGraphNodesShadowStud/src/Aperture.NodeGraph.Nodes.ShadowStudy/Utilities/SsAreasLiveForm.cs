/*
 * Sends the shadow-areas form section its live value as compact JSON through FormLiveValueHub.
 * Configure sets the target node id, the unit, the conversion factor and the orientation toggles.
 * Each Push takes a snapshot of these under a lock and does nothing while the node id is null, so
 * Configure must run first. MarkPending and MarkStale push a null areas value flagged pending, and
 * RestoreLastReported re-sends whatever NoteReported last stored.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;
using Rhino.Geometry;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

internal static class SsAreasLiveForm
{
    private static readonly object _lock = new();

    private static string? _nodeId;

    private static SsShadowAreas? _lastReported;

    /// <summary>
    /// These defaults apply until Configure runs: unit m², factor 1, and all three orientations
    /// included.
    /// </summary>
    private static string? _unit = "m²";

    private static double _areaToM = 1;

    private static bool _includeH = true;

    private static bool _includeV = true;

    private static bool _includeA = true;

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Passing a null nodeId stops later pushes until Configure is called again with a non-null id.
    /// </summary>
    public static void Configure(string? nodeId, string? unit, double areaToM, bool includeHorizontal, bool includeVertical, bool includeAngled)
    {
        lock (_lock)
        {
            _nodeId = nodeId;
            _unit = unit;
            _areaToM = areaToM;
            _includeH = includeHorizontal;
            _includeV = includeVertical;
            _includeA = includeAngled;
        }
    }

    /// <summary>
    /// Pushes the pending marker to the form and clears the areas overlay.
    /// </summary>
    public static void MarkStale()
    {
        MarkPending();
        try
        {
            // Clearing the overlay is guarded, so a failure there does not undo the push already
            // sent.
            SsShadowAreasConduit.Instance.Clear();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pushes an empty payload with the pending marker set.
    /// </summary>
    public static void MarkPending()
    {
        // The node id is read here without the lock, and only for the log line.
        DiagLog.Info("[AreasLive] MarkStale — pending push, section=" + (_nodeId ?? "<unregistered>"));
        Push(null, pending: true);
    }

    /// <summary>
    /// Records the most recently reported areas, including null.
    /// </summary>
    public static void NoteReported(SsShadowAreas? areas)
    {
        lock (_lock)
        {
            _lastReported = areas;
        }
    }

    /// <summary>
    /// Re-pushes the most recently reported areas without the pending marker.
    /// </summary>
    public static void RestoreLastReported()
    {
        SsShadowAreas? lastReported;
        lock (_lock)
        {
            lastReported = _lastReported;
        }
        // If nothing has been noted yet, this pushes null areas with pending false.
        Push(lastReported, pending: false);
    }

    public static void Push(SsShadowAreas? areas, bool pending = false)
    {
        string? nodeId;
        string? unit;
        double factor;
        bool h;
        bool v;
        bool a;
        lock (_lock)
        {
            nodeId = _nodeId;
            unit = _unit;
            factor = _areaToM;
            h = _includeH;
            v = _includeV;
            a = _includeA;
        }
        if (nodeId == null)
        {
            return;
        }
        // With default naming, the JSON keys are unit, factor, pending, toggles (with h, v, a) and
        // tree. The tree is built using the same toggle snapshot.
        var payload = new
        {
            unit,
            factor,
            pending,
            toggles = new
            {
                h,
                v,
                a
            },
            tree = Nodes.Form.ShadowAreasSectionNode.BuildTreePayload(areas, h, v, a)
        };
        FormLiveValueHub.Post(nodeId, JsonSerializer.Serialize(payload, _jsonOpts));
    }
}
