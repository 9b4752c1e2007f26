using System;
using System.Collections.Concurrent;

namespace Aperture.NodeGraph.Core.Profile;

/// <summary>
/// Per-name sample cap configuration for profile accumulators.
/// Default cap is 32; individual names override via <see cref="SetCap"/>.
/// </summary>
public static class ProfileSampleConfig
{
    /// <summary>Default per-name sample cap applied when no override has
    /// been registered. An override of 0 disables sampling for that name.</summary>
    public const int DefaultCap = 32;

    private static readonly ConcurrentDictionary<string, int> _caps =
        new(StringComparer.Ordinal);

    /// <summary>Sets the per-name cap. Subsequent
    /// <see cref="INodeProfileReporter.Sample(string, Func{object})"/>
    /// calls under <paramref name="name"/> respect the new value.</summary>
    public static void SetCap(string name, int cap)
        => _caps[name] = cap;

    /// <summary>Clears a per-name override, falling back to
    /// <see cref="DefaultCap"/>.</summary>
    public static void ClearCap(string name)
        => _caps.TryRemove(name, out _);

    /// <summary>Clears every registered override. Used by tests to keep
    /// the static registry from leaking between test cases.</summary>
    public static void Reset()
        => _caps.Clear();

    /// <summary>Returns the configured cap for <paramref name="name"/>,
    /// or <see cref="DefaultCap"/> when none is registered.</summary>
    public static int GetCap(string name)
        => _caps.TryGetValue(name, out int v) ? v : DefaultCap;
}
