// Stand-in for RhinoCommon (Rhino 8): the plug-in base class. Not the real library.
// Rhino creates the plug-in and loads it; here the host does, through LoadPlugIn and UnloadPlugIn.
using Rhino.Commands;

namespace Rhino.PlugIns;

public enum LoadReturnCode { ErrorNoDialog = -1, ErrorShowDialog = 0, Success = 1 }

public abstract class PlugIn
{
    /// <summary>The plug-in assembly's version.</summary>
    public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "";

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    // ── For hosts ────────────────────────────────────────────────

    /// <summary>
    /// Calls OnLoad (on the UI thread, as Rhino does); once it succeeds, creates every command of the plug-in's
    /// assembly, which RhinoApp.RunScript then runs by name.
    /// </summary>
    public LoadReturnCode LoadPlugIn(out string errorMessage)
    {
        errorMessage = "";
        var code = OnLoad(ref errorMessage);
        if (code == LoadReturnCode.Success)
            foreach (var type in GetType().Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
                Command.Loaded.Add((Command)Activator.CreateInstance(type, nonPublic: true)!);
        return code;
    }

    /// <summary>Removes the plug-in's commands and calls OnShutdown.</summary>
    public void UnloadPlugIn()
    {
        Command.Loaded.RemoveAll(c => c.GetType().Assembly == GetType().Assembly);
        OnShutdown();
    }
}
