/*
 * Collectible AssemblyLoadContext for one tool DLL. It defers the listed host, Rhino and framework
 * names to the default context and resolves every other dependency through the tool's own
 * dependency data.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Aperture.Plugin;

/// <summary>
/// Collectible load context for a tool assembly. Host, Rhino and framework
/// assemblies are shared with the default context; everything else is
/// resolved from the tool's own dependency file.
/// </summary>
internal sealed class ToolAssemblyContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// isCollectible lets the context and its assemblies be unloaded. The resolver reads the
    /// .deps.json that sits beside dllPath.
    /// </summary>
    public ToolAssemblyContext(string dllPath, string name) : base(name, isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(dllPath);
    }

    protected override Assembly? Load(AssemblyName name)
    {
        // Returning null hands the request to the default context, so shared types keep one
        // identity across the host and the tool.
        if (IsShared(name.Name))
            return null;

        string? path = _resolver.ResolveAssemblyToPath(name);
        if (path != null)
            return LoadFromAssemblyPath(path);

        // Names the resolver cannot place also fall back to the default context.
        return null;
    }

    /// <summary>
    /// Uses ordinal prefix tests. "Rhino." needs the dot, which is why RhinoCommon is listed
    /// separately, while "Eto" matches any name starting with those letters.
    /// </summary>
    private static bool IsShared(string? name)
    {
        return name != null &&
               (name.StartsWith("Aperture.Core", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.NodeGraph.Core", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.NodeGraph.Runtime", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.NodeGraph.Conduit", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.NodeGraph.Shell", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.NodeGraph.UI", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.McpHost", StringComparison.Ordinal) ||
                name.StartsWith("Aperture.Plugin", StringComparison.Ordinal) ||
                name.StartsWith("RhinoCommon", StringComparison.Ordinal) ||
                name.StartsWith("Rhino.", StringComparison.Ordinal) ||
                name.StartsWith("Eto", StringComparison.Ordinal) ||
                name.StartsWith("System.", StringComparison.Ordinal) ||
                name.StartsWith("Microsoft.", StringComparison.Ordinal) ||
                name.StartsWith("netstandard", StringComparison.Ordinal));
    }
}
