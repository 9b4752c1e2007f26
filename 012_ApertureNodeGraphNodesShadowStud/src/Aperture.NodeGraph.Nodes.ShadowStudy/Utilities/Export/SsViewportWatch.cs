using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;

/// <summary>
/// Watches the active view while the tag composer asks it to: on each idle the view's key is compared with the last
/// one seen, and the callback is given the new key when the view has changed.
/// </summary>
internal static class SsViewportWatch
{
    private static Action<string>? _onChange;
    private static string _last = "";

    /// <summary>Starts watching (replacing any earlier watch).</summary>
    public static void Start(Action<string> onChange)
    {
        Stop();
        _onChange = onChange;
        _last = SsViewportShot.CurrentKey(RhinoDoc.ActiveDoc);
        RhinoApp.Idle += OnIdle;
    }

    public static void Stop()
    {
        RhinoApp.Idle -= OnIdle;
        _onChange = null;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        string key = SsViewportShot.CurrentKey(RhinoDoc.ActiveDoc);
        if (key == _last) return;
        _last = key;
        _onChange?.Invoke(key);
    }
}
