// Does Rhino's part for the Aperture plug-in and no more: loads Aperture.dll from the plug-in folder as Rhino loads a
// plug-in, creates the plug-in and loads it, serves the UI thread and Idle on the main thread, opens a model file as
// the active document, runs the plug-in's commands typed on stdin (and Rhino's Save), and unloads it on Exit.
// Usage: RhinoHost [<plug-in folder> | --plugin <folder>] [--model <file.json>] [--revit]
// --revit: runs as Rhino inside Revit, with Revit's RevitAPI (the stand-in beside this program) loaded first.
using System.Reflection;
using System.Runtime.Loader;
using Rhino;
using Rhino.PlugIns;

string? pluginDir = null, model = null;
var revit = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--plugin") pluginDir = args[++i];
    else if (args[i] == "--model") model = args[++i];
    else if (args[i] == "--revit") revit = true;
    else pluginDir = args[i];
}
pluginDir = Path.GetFullPath(pluginDir ?? typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "PluginDir").Value!);

Console.WriteLine($"Rhino {RhinoApp.Version} (RhinoHost)");
Console.WriteLine($"Plug-in folder: {pluginDir}");
Console.WriteLine($"Model: {(model is null ? "new document" : Path.GetFullPath(model))}");

// The plug-in's own assemblies resolve from its folder.
AssemblyLoadContext.Default.Resolving += (context, name) =>
    Path.Combine(pluginDir, name.Name + ".dll") is var path && File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;

RhinoApp.ClaimUiThread();
RhinoDoc.ActiveDoc = new RhinoDoc();
if (revit) Console.WriteLine($"Revit: {Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RevitAPI.dll")).GetName().Version}");
var assembly = Assembly.LoadFrom(Path.Combine(pluginDir, "Aperture.dll"));
var plugIn = (PlugIn)Activator.CreateInstance(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract))!;
if (plugIn.LoadPlugIn(out var error) != LoadReturnCode.Success)
{
    Console.Error.WriteLine($"Unable to load {assembly.GetName().Name}: {error}");
    return 1;
}
if (model is not null && RhinoDoc.Open(model, out _) is null)
    Console.Error.WriteLine($"Model not found: {model}");

using var exit = new CancellationTokenSource();
new Thread(() =>
{
    while (Console.ReadLine()?.Trim() is { } line && !line.Equals("Exit", StringComparison.OrdinalIgnoreCase))
    {
        var words = line.Split(' ', 2);
        if (words[0].Equals("Save", StringComparison.OrdinalIgnoreCase)) // Save [file.json]
            RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc!.SaveAs(words.Length > 1 ? words[1] : RhinoDoc.ActiveDoc.Path));
        else if (line.Length > 0)
            RhinoApp.InvokeOnUiThread(() => RhinoApp.RunScript(line, false));
    }
    exit.Cancel();
}) { IsBackground = true }.Start();

RhinoApp.RunUiLoop(exit.Token);
plugIn.UnloadPlugIn();
return 0;
