// Stand-in for RhinoCommon (Rhino 8): commands. Not the real library.
// A plug-in's commands are created when it loads (PlugIn.LoadPlugIn) and run through RhinoApp.RunScript.
namespace Rhino.Commands;

public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

public enum RunMode { Interactive = 0, Scripted = 1 }

public abstract class Command
{
    internal static readonly List<Command> Loaded = new();

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal static Command? Find(string englishName) =>
        Loaded.Find(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}
