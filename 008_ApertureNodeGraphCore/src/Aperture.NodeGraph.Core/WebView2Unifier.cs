using System.Reflection;
using System.Runtime.Loader;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Same-ALC version convergence for the WebView2 SDK assemblies.
///
/// Each SDK assembly is made resident in the load context that holds this assembly: a copy already there
/// is kept, otherwise one is loaded from the first probe directory that contains it. Loading into that
/// context, never a fresh one, keeps every WebView2 type resolving to a single identity.
/// </summary>
public static class WebView2Unifier
{
    /// <summary>
    /// Makes every WebView2 SDK assembly resident in this assembly's load context and returns a
    /// per-assembly description of what was kept, loaded, not found or failed.
    /// </summary>
    /// <param name="probeDirs">
    /// Directories to load a missing assembly from, in preference order.
    /// </param>
    public static string Unify(params string[] probeDirs)
    {
        // The load context this class lives in; Default when it cannot be determined.
        AssemblyLoadContext self = AssemblyLoadContext.GetLoadContext(typeof(WebView2Unifier).Assembly)
                                   ?? AssemblyLoadContext.Default;

        var parts = new List<string> { $"ctx={self.Name ?? "Default"}" };
        foreach (string name in WebView2Compat.SdkAssemblyNames)
        {
            string shortName = name.Split('.').Last();
            parts.Add($"{shortName}={Resolve(self, name, probeDirs)}");
        }
        return string.Join("; ", parts);
    }

    private static string Resolve(AssemblyLoadContext target, string name, string[] probeDirs)
    {
        // A copy already in the target context stays: replacing it would swap handles out from under
        // types that have already been resolved against it.
        Assembly? resident = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == name
                && ReferenceEquals(AssemblyLoadContext.GetLoadContext(a), target));
        if (resident != null) return "kept " + WebView2Compat.Describe(resident);

        string? path = probeDirs.Where(d => !string.IsNullOrEmpty(d))
            .Select(d => Path.Combine(d, name + ".dll"))
            .FirstOrDefault(File.Exists);
        if (path == null)
            return "NOT FOUND in [" + string.Join(", ", probeDirs) + "]";

        try
        {
            // Into `target`, never a fresh context, or unifying one assembly manufactures the
            // type-identity error it exists to prevent.
            return "loaded " + WebView2Compat.Describe(target.LoadFromAssemblyPath(path));
        }
        catch (Exception ex)
        {
            return $"FAILED {ex.GetType().Name} from {path}: {ex.Message}";
        }
    }
}
