using System;
using System.IO;
using System.Linq;
using System.Reflection;
namespace Aperture.Bim;
/// <summary>
/// What happened when the shell tried to load BIM-source `.dll`s from a folder.
/// </summary>
/// <param name="Loaded">True when a source is now registered.</param>
/// <param name="Reason">Human-readable: which source registered, or why nothing loaded.</param>
public readonly record struct BimAdapterLoad(bool Loaded, string Reason);
/// <summary>
/// Loads a BIM-source adapter `.dll` and registers its `<see cref="IBimSource"/>` with the
/// shell's `<see cref="BimHost"/>`, together with the optional parts it declares. Kept apart
/// from `BimHost` (a registry of already-constructed instances) because this is where the shell
/// reflects over an external assembly.
/// </summary>
public static class BimAdapterLoader
{
    /// <summary>
    /// Load the one BIM-source implementation from a single adapter `.dll`, and register both its
    /// source and any sink, watcher or stale marker it declares.
    /// </summary>
    public static BimAdapterLoad LoadFrom(string dllPath)
    {
        if (string.IsNullOrWhiteSpace(dllPath)) return new(false, "No adapter path was given.");
        // This is checked before loading so a wrong path gets its own message instead of the
        // loader's exception text.
        if (!File.Exists(dllPath)) return new(false, $"No adapter at '{dllPath}'.");

        //A bad adapter must never take the shell it sits inside with it.
        Assembly assembly;
        try { assembly = Assembly.LoadFrom(dllPath); }
        catch (Exception e) { return new(false, $"Adapter '{Path.GetFileName(dllPath)}' could not be loaded: {e.Message}"); }

        Type[] types;
        // GetTypes throws ReflectionTypeLoadException when only some types fail to load. That case
        // is handled apart from other failures, so usable types survive.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e)
        {
            //A partially broken assembly can still carry a perfectly good class. Use what
            //loaded; only fail if nothing did, and then say why the rest could not.
            types = e.Types.Where(t => t != null).ToArray()!;
            // Null loader exceptions are skipped and at most three distinct messages are kept, so
            // repeated failures do not flood the reason.
            string detail = string.Join(" ", e.LoaderExceptions.Where(x => x != null).Select(x => x!.Message).Distinct().Take(3));
            if (types.Length == 0)
                return new(false, $"Adapter '{Path.GetFileName(dllPath)}' loaded no types: {detail}");
        }
        catch (Exception e) { return new(false, $"Adapter '{Path.GetFileName(dllPath)}' could not be inspected: {e.Message}"); }

        //Find the source among the public, concrete classes.
        Type? candidate = types.FirstOrDefault(IsSource);
        // Only the first matching type in GetTypes order is used. Any further source class in the
        // same file is ignored.
        if (candidate is null)
            return new(false, $"'{Path.GetFileName(dllPath)}' defines no {nameof(IBimSource)}.");

        // The source is registered first. If it cannot be constructed, the call fails before any
        // sink, watcher or marker is registered, so no optional part is ever left registered
        // without its source.
        try { BimHost.Register((IBimSource)Activator.CreateInstance(candidate)!, Path.GetFileName(dllPath)); }
        catch (Exception e) { return new(false, $"{candidate.FullName} could not be constructed: {e.Message}"); }

        //Sink, watcher and stale marker are optional, because not every format has them.
        string sink = RegisterSink(types, dllPath);
        string watcher = RegisterWatcher(types, dllPath);
        string marker = RegisterStaleMarker(types, dllPath);
        // Each optional part's text starts with a space, so the pieces join into one readable
        // reason.
        return new(true, $"Registered {candidate.FullName} from '{Path.GetFileName(dllPath)}'." + sink + watcher + marker);
    }
    /// <summary>Adds the stale marker when the adapter provides one.</summary>
    private static string RegisterStaleMarker(Type[] types, string dllPath)
    {
        Type? candidate = types.FirstOrDefault(IsStaleMarker);
        if (candidate is null) return " No stale marker.";
        try
        {
            BimHost.RegisterStaleMarker((IBimStaleMarker)Activator.CreateInstance(candidate)!, Path.GetFileName(dllPath));
            return $" Stale marker: {candidate.FullName}.";
        }
        catch (Exception e) { return $" Stale marker {candidate.FullName} could not be constructed: {e.Message}"; }
    }
    /// <summary>
    /// Activator.CreateInstance needs a public parameterless constructor. Types without one are
    /// filtered out here rather than failing later at construction.
    /// </summary>
    private static bool IsStaleMarker(Type type) => type is { IsPublic: true, IsAbstract: false, IsClass: true }
        && typeof(IBimStaleMarker).IsAssignableFrom(type)
        && type.GetConstructor(Type.EmptyTypes) is not null;
    /// <summary>Adds the host's event listener when the adapter provides one.</summary>
    private static string RegisterWatcher(Type[] types, string dllPath)
    {
        Type? candidate = types.FirstOrDefault(IsWatcher);
        if (candidate is null) return " No watcher.";
        try
        {
            BimHost.RegisterWatcher((IBimWatcher)Activator.CreateInstance(candidate)!, Path.GetFileName(dllPath));
            return $" Watcher: {candidate.FullName}.";
        }
        catch (Exception e) { return $" Watcher {candidate.FullName} could not be constructed: {e.Message}"; }
    }
    private static bool IsWatcher(Type type) => type is { IsPublic: true, IsAbstract: false, IsClass: true }
        && typeof(IBimWatcher).IsAssignableFrom(type)
        && type.GetConstructor(Type.EmptyTypes) is not null;
    /// <summary>Adds the source's exporter when it declares one, and says what was added.</summary>
    private static string RegisterSink(Type[] types, string dllPath)
    {
        Type? candidate = types.FirstOrDefault(IsSink);
        if (candidate is null) return " No sink.";     //a source alone
        try
        {
            BimHost.RegisterSink((IBimSink)Activator.CreateInstance(candidate)!, Path.GetFileName(dllPath));
            return $" Sink: {candidate.FullName}.";
        }
        catch (Exception e) { return $" Sink {candidate.FullName} could not be constructed: {e.Message}"; }
    }
    /// <summary>A concrete public class carrying a parameterless constructor, implementing <see cref="IBimSink"/>.</summary>
    private static bool IsSink(Type type) => type is { IsPublic: true, IsAbstract: false, IsClass: true }
        && typeof(IBimSink).IsAssignableFrom(type)
        && type.GetConstructor(Type.EmptyTypes) is not null;
    /// <summary>A concrete public class carrying a parameterless constructor, implementing the contract.</summary>
    private static bool IsSource(Type type) => type is { IsPublic: true, IsAbstract: false, IsClass: true }
        && typeof(IBimSource).IsAssignableFrom(type)
        && type.GetConstructor(Type.EmptyTypes) is not null;
}
