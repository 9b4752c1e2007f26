// Stand-in for Windows Forms (System.Windows.Forms): top-level windows, screens, dialogs and the application.
// Not the real library. Nothing is drawn and no user is present: dialogs answer Cancel, and there is one screen
// of 1920x1080 pixels.
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms;

public enum FormStartPosition { Manual, CenterScreen }

public class FormClosingEventArgs : CancelEventArgs { }

public class Form : Control
{
    public Form() => Visible = false;

    public FormStartPosition StartPosition { get; set; }

    public event EventHandler? Activated;
    public event EventHandler? ResizeEnd;
    public event EventHandler<FormClosingEventArgs>? FormClosing;

    /// <summary>Shows the window: it becomes visible, its handles are created and it is activated.</summary>
    public void Show()
    {
        Visible = true;
        CreateControl();
        Activate();
    }

    public void Show(IWin32Window? owner) => Show();

    public void Hide() => Visible = false;

    public void Activate() => Activated?.Invoke(this, EventArgs.Empty);

    /// <summary>Closes the window unless a FormClosing handler cancels; a closed window is disposed.</summary>
    public void Close()
    {
        if (IsHandleCreated)
        {
            var e = new FormClosingEventArgs();
            FormClosing?.Invoke(this, e);
            if (e.Cancel) return;
        }
        Visible = false;
        Dispose();
    }
}

public sealed class Screen
{
    public static Screen[] AllScreens { get; } = [new Screen()];

    public Rectangle WorkingArea { get; } = new(0, 0, 1920, 1080);
}

public enum DialogResult { None, OK, Cancel }

public abstract class CommonDialog : Component
{
    public DialogResult ShowDialog() => DialogResult.Cancel;
}

public class OpenFileDialog : CommonDialog
{
    public string Title { get; set; } = "";
    public string Filter { get; set; } = "";
    public bool CheckFileExists { get; set; } = true;
    public string FileName { get; set; } = "";
}

public class FolderBrowserDialog : CommonDialog
{
    public string Description { get; set; } = "";
    public bool ShowNewFolderButton { get; set; } = true;
    public string SelectedPath { get; set; } = "";
}

public static class Application
{
    /// <summary>Processes the window messages waiting in the queue; there is no message queue here.</summary>
    public static void DoEvents() { }
}
