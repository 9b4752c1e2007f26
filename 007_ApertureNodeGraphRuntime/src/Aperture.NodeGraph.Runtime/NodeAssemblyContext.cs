using System.Reflection;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Collectible AssemblyLoadContext for user node DLLs.
/// Unknown: collectible so hot reload can actually free old assemblies.
/// Contract: non-collectible would pin forever; collectible obliges us to make
///           sure no live references cross the boundary.
/// AC: AssemblyLoadContext — https://learn.microsoft.com/dotnet/api/system.runtime.loader.assemblyloadcontext
/// </summary>
internal sealed class NodeAssemblyContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// Directory to probe for dependency DLLs that <see cref="AssemblyDependencyResolver"/> didn't find
    /// (e.g. user nodes where deps/ wasn't copied). Null disables probe fallback.
    /// </summary>
    private readonly string? _probeFallbackDir;

    public NodeAssemblyContext(string dllPath, string? probeFallbackDir = null)
        : base(Path.GetFileNameWithoutExtension(dllPath), isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(dllPath);
        _probeFallbackDir = probeFallbackDir;
    }

    protected override Assembly? Load(AssemblyName name)
    {
        // Unknown: return null for assemblies we want shared (default context or host context).
        // Contract: must not load NodeGraph.Core/Runtime/Shell into this ALC — shared types break.
        if (IsShared(name.Name))
            return null; // fall back to Default or host ALC

        var path = _resolver.ResolveAssemblyToPath(name);
        if (path is not null)
            return LoadFromAssemblyPath(path);

        // Probe fallback: AssemblyDependencyResolver reads deps.json and may fail to resolve
        // dependencies for nuances like missing deps.json (e.g. unit-test fixtures).
        // Contract: we MUST try a conventional probe in the source output directory before giving up.
        if (_probeFallbackDir is not null)
        {
            var tryDll = Path.Combine(_probeFallbackDir, name.Name + ".dll");
            if (File.Exists(tryDll))
                return LoadFromAssemblyPath(tryDll);
        }

        return null; // fall back to default load context
    }

    private static bool IsShared(string? name)
    {
        if (name is null) return false;
        return name.StartsWith("Aperture.NodeGraph.Core",    StringComparison.Ordinal)
            || name.StartsWith("Aperture.NodeGraph.Runtime", StringComparison.Ordinal)
            || name.StartsWith("Aperture.NodeGraph.Shell",   StringComparison.Ordinal)
            || name.StartsWith("Aperture.Core",      StringComparison.Ordinal)
            || name.StartsWith("Aperture.Bim",       StringComparison.Ordinal)
            || name.StartsWith("RhinoCommon",        StringComparison.Ordinal)
            || name.StartsWith("Rhino.",             StringComparison.Ordinal)
            || name.StartsWith("Grasshopper",        StringComparison.Ordinal)
            || name.StartsWith("GH_IO",              StringComparison.Ordinal)
            || name.StartsWith("System.",            StringComparison.Ordinal)
            || name.StartsWith("Microsoft.",         StringComparison.Ordinal)
            || name.StartsWith("netstandard",        StringComparison.Ordinal);
    }
}
