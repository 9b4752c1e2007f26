/*
 * Maps hover keys from the form to highlight rings and sends the matching entry to the shared
 * hover conduit. Publish swaps in a whole new table under a lock and clears any current highlight.
 * EnsureHooked installs HandleHover as the form hover listener once. Lookups and swaps share one
 * lock, and the conduit is called only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Loader;
using System.Threading;
using Aperture.NodeGraph.Core.Diagnostics;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

internal static class SsAreasHoverRegistry
{
    internal readonly record struct Entry(System.Collections.Generic.List<Rhino.Geometry.Polyline> Rings, System.Drawing.Color Color, int Weight);

    private static readonly object _lock;

    private static Dictionary<string, Entry> _byKey;

    private static int _generation;

    private static bool _hooked;

    static SsAreasHoverRegistry()
    {
        _lock = new object();
        _byKey = new Dictionary<string, Entry>();
    }

    /// <summary>
    /// The increment is atomic, so concurrent callers each get a distinct value.
    /// </summary>
    public static int NextGeneration() => Interlocked.Increment(ref _generation);

    /// <summary>
    /// Replaces the highlight table looked up by hover keys and clears any current highlight.
    /// </summary>
    public static void Publish(Dictionary<string, Entry> byKey)
    {
        lock (_lock)
        {
            _byKey = byKey;
        }
        SsAreasHoverConduit.Instance.Clear();
    }

    public static void Clear() => Publish(new());

    /// <summary>
    /// Subscribes the hover listener to the form hover hub exactly once, and unhooks it
    /// when this assembly unloads.
    /// </summary>
    public static void EnsureHooked()
    {
        // _hooked is set inside the lock, so a second caller returns even while the first is still
        // assigning the listener.
        lock (_lock)
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
        }
        Action<string?> action = HandleHover;
        FormHoverHub.Listener = action;
        AssemblyLoadContext? assemblyLoadContext = AssemblyLoadContext.GetLoadContext(typeof(SsAreasHoverRegistry).Assembly);
        if (assemblyLoadContext != null)
        {
            assemblyLoadContext.Unloading += delegate
            {
                // The listener is removed only if it is still this delegate, which leaves any
                // later listener in place.
                if (FormHoverHub.Listener == (object)action)
                {
                    FormHoverHub.Listener = null;
                }
            };
        }
    }

    /// <summary>
    /// A null key, an unknown key, or an entry with no rings each clear the highlight. Otherwise
    /// the entry's list is passed to the conduit as is.
    /// </summary>
    private static void HandleHover(string? key)
    {
        if (key != null)
        {
            Entry value;
            bool flag;
            lock (_lock)
            {
                flag = _byKey.TryGetValue(key, out value);
            }
            if (flag && value.Rings.Count > 0)
            {
                SsAreasHoverConduit.Instance.Set(value.Rings, value.Color, value.Weight);
                return;
            }
        }
        SsAreasHoverConduit.Instance.Clear();
    }
}
