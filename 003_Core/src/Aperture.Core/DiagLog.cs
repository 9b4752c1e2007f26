using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Aperture.Core;

/// <summary>
/// Process-wide diagnostic log written to %LOCALAPPDATA%\Aperture\aperture.log,
/// with an optional console sink for warnings, errors and [License] lines.
/// </summary>
public static class DiagLog
{
    static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aperture");
    static readonly string LogPath = Path.Combine(LogDir, "aperture.log");
    static readonly object Lock = new();
    static bool _sessionStarted;

    // Last N lines kept in memory so callers can show them without
    // re-reading the whole file.
    static readonly List<string> _recentLines = new();
    const int MaxRecentLines = 200;

    public static string FilePath => LogPath;

    public static void Info(string message) => Write("INFO ", message);

    /// <summary>
    /// High-volume tracing: only compiled in when APERTURE_VERBOSE is defined.
    /// </summary>
    [Conditional("APERTURE_VERBOSE")]
    public static void Trace(string message) => Write("TRACE", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? ex = null)
    {
        if (ex == null)
        {
            Write("ERROR", message);
            return;
        }
        var detail = $"{message}\n  {ex.GetType().Name}: {ex.Message}";
        if (ex.StackTrace != null)
            detail += "\n  " + ex.StackTrace.TrimEnd();
        if (ex.InnerException != null)
            detail += "\n  Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
        Write("ERROR", detail);
    }

    public static void Raw(string text) => Append(text);

    public static List<string> GetRecentLines(int count = 50)
    {
        lock (Lock)
        {
            var skip = Math.Max(0, _recentLines.Count - count);
            return _recentLines.GetRange(skip, _recentLines.Count - skip);
        }
    }

    // The console only receives errors, warnings and [License] lines, and only
    // on the UI thread. The file gets every line that passes the tag check.
    public static Action<string>? ConsoleSink { get; set; }
    // Raised for every written line with its trimmed level and the message.
    public static event Action<string, string>? LineWritten;

    private static bool ShouldShowInConsole(string level, string message)
    {
        // For WARN/ERROR, the level itself is the routing key.
        if (level.StartsWith("ERROR") || level.StartsWith("WARN "))
            return true;
        // For INFO (and other categories), only [License] lines reach the console.
        if (message.StartsWith("[License]"))
        {
            return true;
        }
        return false;
    }

    private static void Write(string level, string message)
    {
        // INFO lines whose leading [Tag] is not one of the known tags are
        // dropped before anything is composed or written.
        if (level.StartsWith("INFO") && message.StartsWith("["))
        {
            var closing = message.IndexOf(']');
            if (closing > 1)
            {
                var tag = message.AsSpan(1, closing - 1);
                if (!(tag.SequenceEqual("Shell") || tag.SequenceEqual("License")
                    || tag.SequenceEqual("Capture") || tag.SequenceEqual("Release")
                    || tag.SequenceEqual("Startup") || tag.SequenceEqual("TIME")))
                {
                    return; // unknown tag — file + console both skip
                }
            }
        }

        // One record shape for everything.
        var stamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var line = $"[{stamp}] {level} {message}";

        // Console writes only on the UI thread.
        if (IsOnUiThread && ShouldShowInConsole(level, message))
        {
            try { ConsoleSink?.Invoke("[Aperture] " + message); } catch { }
        }

        try { LineWritten?.Invoke(level.TrimEnd(), message); } catch { }
        Append(line);
    }

    private static void Append(string line)
        {
        try
        {
            lock (Lock)
            {
                _recentLines.Add(line);
                if (_recentLines.Count > MaxRecentLines)
                    _recentLines.RemoveAt(0);

                Directory.CreateDirectory(LogDir);
                if (!_sessionStarted)
                {
                    _sessionStarted = true;
                    Truncate();
                    var header = "\n" + new string('=', 72) + "\n"
                        + $"  Session {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n"
                        + new string('=', 72) + "\n";
                    File.AppendAllText(LogPath, header);
                }
                File.AppendAllText(LogPath, line + "\n");
            }
        }
        catch
        {
            // The diagnostic log must never be able to break a component.
        }
    }

    /// <summary>
    /// Caps how big the log can grow.
    /// </summary>
    private const int HugeLines = 20_000;
    private const int CheckEvery = 1_000;
    private static int _linesThisSession;

    private static void TruncateIfHuge()
    {
        try
        {
            if (!File.Exists(LogPath)) return;
            int count = File.ReadAllLines(LogPath).Length;
            if (count < HugeLines) return;
            Truncate();
        }
        catch { }
    }

    // Keep aperture.log readable: at session start, trim to the last 2000 lines
    // so one file always holds the recent history plus a clean header break.
    private static void Truncate()
    {
        try
        {
            if (!File.Exists(LogPath)) return;
            var lines = File.ReadAllLines(LogPath);
            const int keep = 2000;
            if (lines.Length <= keep) return;
            File.WriteAllLines(LogPath, lines[^keep..]);
        }
        catch { }
    }

    // Startup clock for the Mark lines; starting it also records the UI thread.
    private static System.Diagnostics.Stopwatch? _startupClock;
    public static void StartStartupClock()
    {
        _startupClock = System.Diagnostics.Stopwatch.StartNew();
        _uiThreadId = Environment.CurrentManagedThreadId;
    }

    public static long StartupElapsedMs => _startupClock?.ElapsedMilliseconds ?? -1;

    public static void Mark(string label)
        => Write("MARK ", $"+{StartupElapsedMs}ms {label}");

    public static void Timing(string label, long milliseconds)
        => Write("TIME ", $"{label}: {milliseconds}ms");

    public static IDisposable Time(string label) => new TimingScope(label);

    private sealed class TimingScope : IDisposable
    {
        private readonly string _label;
        private readonly System.Diagnostics.Stopwatch _sw;
        public TimingScope(string label) { _label = label; _sw = System.Diagnostics.Stopwatch.StartNew(); }
        public void Dispose() { _sw.Stop(); Timing(_label, _sw.ElapsedMilliseconds); }
    }

    // UI-thread keying: the console sink must only fire on the UI thread.
    private static int _uiThreadId;
    public static bool IsOnUiThread => _uiThreadId == 0 || Environment.CurrentManagedThreadId == _uiThreadId;
}

/// <summary>
/// Recognises exceptions that mean a node was loaded against a core that
/// doesn't match it.
/// </summary>
public static class HostMismatch
{
    public static string? Describe(Exception ex)
    {
        var e = (ex as System.Reflection.TargetInvocationException)?.InnerException ?? ex;
        return e switch
        {
            MissingMethodException or MissingFieldException or MissingMemberException
            or TypeLoadException => HostMessage(e),
            _ => null,
        };
    }

    /// <summary>
    /// True when the exception means a node assembly is loaded against a core
    /// that doesn't match it.
    /// </summary>
    public static bool IsStaleHost(Exception ex) => Describe(ex) != null;

    internal static string HostMessage(Exception e)
        => "This node was built against a newer Aperture than the one running. "
         + "Rhino holds the core assemblies open, so a rebuild of them cannot take "
         + "effect until it restarts — the node DLL reloaded, the core did not. "
         + $"Restart Rhino. ({e.GetType().Name}: {e.Message})";
}
