using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading.Tasks;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Version-proofs the shared WebView2 initialise step.
///
/// The control is driven entirely by reflection: this project cannot reference the WebView2 SDK, and the
/// hosts may load different SDK builds. Calling whichever <c>EnsureCoreWebView2Async</c> overload is actually
/// present, rather than one compiled into this project, means no SDK version can be missing the member
/// being called. The describe helpers report which SDK assemblies were actually loaded, for diagnostics.
/// </summary>
public static class WebView2Compat
{
    /// <summary>
    /// Initializes a WebView2 control's CoreWebView2 by reflection.
    /// <para/>
    /// <paramref name="webView"/> must be a WebView2 control. It is taken as an <see cref="object"/>
    /// because this project does not reference <c>Microsoft.Web.WebView2.*</c>.
    /// </summary>
    /// <param name="webView">the WebView2 control to initialise.</param>
    /// <param name="userDataFolder">folder for the runtime's user data.</param>
    /// <returns>A task completing once <c>CoreWebView2</c> is ready.</returns>
    public static async Task EnsureCoreAsync(object webView, string userDataFolder)
    {
        ArgumentNullException.ThrowIfNull(webView);
        Type t = webView.GetType();
        SetUserDataFolder(t, webView, userDataFolder);

        MethodInfo method = t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                             .Where(m => m.Name == "EnsureCoreWebView2Async")
        // Fewest parameters first.
                             .OrderBy(m => m.GetParameters().Length)
            .FirstOrDefault() ?? throw new MissingMethodException(t.FullName, "EnsureCoreWebView2Async");

        // Default only value-typed parameters. A reference-typed parameter - such as the environment - is
        // passed as null so the control creates its own.
        object?[] args = method.GetParameters()
            .Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
            .ToArray();

        if (method.Invoke(webView, args) is Task task)
            await task.ConfigureAwait(true);
    }

    /// <summary>
    /// Sets <c>CreationProperties.UserDataFolder</c> by reflection, creating the properties object
    /// if needed. When the properties type has no parameterless constructor the control's default is left
    /// alone.
    /// </summary>
    private static void SetUserDataFolder(Type controlType, object webView, string folder)
    {
        var creationProps = controlType.GetProperty("CreationProperties");
        if (creationProps == null) return;

        var props = creationProps.GetValue(webView);
        if (props == null)
        {
            Type propsType = creationProps.PropertyType;
            if (propsType.GetConstructor(Type.EmptyTypes) == null)
                return;
            props = Activator.CreateInstance(propsType);
            if (props == null)
                return;
            creationProps.SetValue(webView, props);
        }

        props.GetType().GetProperty("UserDataFolder")?.SetValue(props, folder);
    }

    /// <summary>
    /// Lists, per WebView2 SDK assembly name, every copy currently loaded in the process with its version,
    /// location and load context - or "none".
    /// </summary>
    public static string DescribeLoadedSdk()
    {
        var parts = new List<string>();
        foreach (string name in SdkAssemblyNames)
        {
            string[] found = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == name)
                .Select(Describe)
                .ToArray();

            // More than one entry means two builds of the same SDK are resident.
            parts.Add($"{name.Split('.').Last()}={(found.Length == 0 ? "none" : string.Join(" + ", found))}");
        }
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Describes this assembly, the app base directory, and what the Default load context resolves for each
    /// SDK assembly name (or the exception type when it cannot).
    /// </summary>
    public static string DescribeSdkResolution()
    {
        var parts = new List<string>
        {
            "self=" + Describe(typeof(WebView2Compat).Assembly),
            "appBase=" + AppContext.BaseDirectory,
        };
        foreach (string name in SdkAssemblyNames)
        {
            string desc;
            try
            {
                desc = Describe(AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name)));
            }
            catch (Exception ex)
            {
                desc = ex.GetType().Name;
            }
            parts.Add($"default[{name.Split('.').Last()}]={desc}");
        }
        return string.Join("; ", parts);
    }

    internal static string Describe(Assembly a)
    {
        string version = a.GetName().Version?.ToString() ?? "?";
        string loc = string.IsNullOrEmpty(a.Location) ? "<byte-loaded>" : a.Location;
        string alc = AssemblyLoadContext.GetLoadContext(a)?.Name ?? "Default";
        return $"{version} @ {loc} [alc:{alc}]";
    }

    /// <summary>
    /// The WebView2 SDK assemblies the control's setup path depends on.
    /// </summary>
    internal static readonly string[] SdkAssemblyNames =
    {
        "Microsoft.Web.WebView2.Core",
        "Microsoft.Web.WebView2.WinForms",
        "Microsoft.Web.WebView2.Wpf",
    };
}
