using System.Collections.Concurrent;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    /// <summary>
    /// Holds the layer fingerprints of the most recent bake together with a stamp that is unique to that bake.
    /// </summary>
    internal static class SsBakeStampRegistry
    {
        /// <summary>The stamp of the most recent bake, or 0 before anything was published.</summary>
        public static long Stamp => _current?.Stamp ?? 0L;

        /// <summary>
        /// The fingerprint the named layer had at the most recent bake, or <c>null</c> when that bake did not cover it.
        /// </summary>
        /// <remarks>
        /// Captured at bake time and held until the next bake replaces it.
        /// </remarks>
        public static string? LastBaked(string layerName) =>
            _current is { } s && s.PrintsByName.TryGetValue(layerName, out var p) ? p : null;

        public static void Publish(IReadOnlyList<Models.SsMassLayer> layers, string[] prints)
        {
            // The default comparer is case-sensitive and ordinal, so LastBaked must be given the
            // exact layer name. If a name appears twice, the later print wins.
            var byName = new Dictionary<string, string>(layers.Count);
            // Only pairs present in both inputs are recorded, so extra layers or extra prints are
            // ignored.
            for (int i = 0; i < layers.Count && i < prints.Length; i++) byName[layers[i].Name] = prints[i];
            // The increment starts from 0, so published stamps begin at 1 and 0 can mean nothing
            // published. Each publish gets a distinct stamp.
            _current = new Snapshot(byName, Interlocked.Increment(ref _stamp));
        }

        private static long _stamp;

        // An immutable pair behind a reference, not a setter behind a lock: the prints and the stamp that guards them
        // are always replaced together.
        private static volatile Snapshot? _current;

        private sealed record Snapshot(IReadOnlyDictionary<string, string> PrintsByName, long Stamp);
    }
}
