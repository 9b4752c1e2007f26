// Stand-in for RhinoCommon (Rhino 8): the application, its UI thread, units and constants. Not the real library.
// The UI thread is whichever thread a host claims (RunUiLoop, or ClaimUiThread + ProcessUiQueue); work invoked onto
// it from other threads waits in a queue until the host drains it. While no thread has claimed it, invoked work runs
// at once on the calling thread. There is no main window. RunScript runs a loaded plug-in's command by its English
// name (a leading "-" runs it scripted, "_" is ignored) on the active document; Rhino's own commands are not here.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Rhino.Commands;

namespace Rhino;

public static partial class RhinoApp
{
    private static readonly ConcurrentQueue<(Delegate Method, object[] Args)> Queue = new();
    private static readonly AutoResetEvent Wake = new(false);
    private static readonly StringBuilder History = new();
    private static int _uiThread; // managed id of the claiming thread; 0 while none has

    public static Version Version { get; } = new(8, 0);

    /// <summary>Raised on the UI thread each time the host loop has run what was queued.</summary>
    public static event EventHandler? Idle;

    /// <summary>Every line written to the command line, as Rhino's command history window shows it.</summary>
    public static string CommandHistoryWindowText { get { lock (History) return History.ToString(); } }

    public static void WriteLine(string message)
    {
        Console.WriteLine(message);
        lock (History) History.AppendLine(message);
    }

    public static bool InvokeRequired => _uiThread != 0 && _uiThread != Environment.CurrentManagedThreadId;

    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        if (!InvokeRequired) { Run(method, args); return; }
        Queue.Enqueue((method, args));
        Wake.Set();
    }

    /// <summary>Runs the plug-in command the script names; false (after saying so) when no loaded plug-in has it.</summary>
    public static bool RunScript(string script, bool echo)
    {
        if (echo) WriteLine("Command: " + script);
        var name = script.Trim();
        var command = Command.Find(name.TrimStart('-', '_'));
        if (command is null)
        {
            WriteLine("Unknown command: " + script);
            return false;
        }
        command.Run(RhinoDoc.ActiveDoc!, name.StartsWith('-') ? RunMode.Scripted : RunMode.Interactive);
        return true;
    }

    /// <summary>The handle of Rhino's main window; zero, as there is none.</summary>
    public static IntPtr MainWindowHandle() => IntPtr.Zero;

    // ── For hosts: the UI thread ─────────────────────────────────

    /// <summary>Makes the calling thread the UI thread.</summary>
    public static void ClaimUiThread() => _uiThread = Environment.CurrentManagedThreadId;

    /// <summary>Leaves no UI thread: invoked work runs at once again on the calling thread.</summary>
    public static void ReleaseUiThread() => _uiThread = 0;

    /// <summary>Runs the queued work on the calling thread, then raises <see cref="Idle"/>.</summary>
    public static void ProcessUiQueue()
    {
        while (Queue.TryDequeue(out var work))
        {
            try { Run(work.Method, work.Args); }
            catch (Exception ex) { WriteLine(ex.ToString()); }
        }
        Idle?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Claims the UI thread and serves it until <paramref name="cancel"/> is signalled.</summary>
    public static void RunUiLoop(CancellationToken cancel)
    {
        ClaimUiThread();
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                ProcessUiQueue();
                WaitHandle.WaitAny([Wake, cancel.WaitHandle], 50);
            }
            ProcessUiQueue();
        }
        finally { ReleaseUiThread(); }
    }

    private static void Run(Delegate method, object[]? args)
    {
        try { method.DynamicInvoke(args); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null) { ExceptionDispatchInfo.Throw(ex.InnerException); }
    }
}

public static partial class RhinoMath
{
    /// <summary>An index no table ever holds.</summary>
    public const int UnsetIntIndex = -2147483647;
    public const double ZeroTolerance = 1.0e-12;
}

public enum UnitSystem
{
    None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7,
    Inches = 8, Feet = 9, Miles = 10, Decimeters = 14, Dekameters = 15, Hectometers = 16, Yards = 19, NauticalMiles = 22,
}
