// Stand-in for Eto.Forms (Rhino's UI toolkit): the application, windows and dialogs. Not the real library.
// There is no message loop and no user: invoked work runs at once on the calling thread; modal dialogs and
// file/folder pickers close at once as if dismissed (Cancel), so ShowModal returns the unset Result.
using System.Collections.ObjectModel;

namespace Eto.Forms;

public class Application
{
    public static Application Instance { get; } = new();

    public Form? MainForm { get; set; }

    public void Invoke(Action action) => action();
    public void AsyncInvoke(Action action) => action();
}

public class Window : Panel
{
    public string? Title { get; set; }
    public void Close() { }
}

public class Form : Window { }

public class Dialog<T> : Window
{
    public T Result { get; set; } = default!;
    public T ShowModal(Control? owner = null) => Result;
}

public enum DialogResult { None, Ok, Cancel }

public abstract class CommonDialog
{
    public DialogResult ShowDialog(Control? parent) => DialogResult.Cancel;
}

public class SelectFolderDialog : CommonDialog
{
    public string? Title { get; set; }
    public string? Directory { get; set; }
}

public class FileFilter(string name, params string[] extensions)
{
    public string Name { get; } = name;
    public string[] Extensions { get; } = extensions;
}

public class OpenFileDialog : CommonDialog
{
    public Collection<FileFilter> Filters { get; } = new();
    public string? FileName { get; set; }
}
