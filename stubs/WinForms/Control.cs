// Stand-in for Windows Forms (System.Windows.Forms): controls and their tree. Not the real library.
// Nothing is drawn. A control holds its properties and raises its events when they change; its handle is a number
// given out when the control is created (CreateControl, or showing its form). There is no message loop: InvokeRequired
// is false and BeginInvoke runs the work at once on the calling thread.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms;

public interface IWin32Window
{
    IntPtr Handle { get; }
}

public enum DockStyle { None, Top, Bottom, Left, Right, Fill }

public readonly record struct Padding(int All);

public struct Message
{
    public int Msg { get; set; }
}

public class Control : Component, IWin32Window
{
    private static long _lastHandle;
    private IntPtr _handle;
    private Point _location;

    public Control() => Controls = new ControlCollection(this);

    public ControlCollection Controls { get; }
    public Control? Parent { get; internal set; }
    public string Text { get; set; } = "";
    public DockStyle Dock { get; set; }
    public Padding Padding { get; set; }
    public bool AutoSize { get; set; }
    public bool Visible { get; set; } = true;
    public int Width { get; set; }
    public int Height { get; set; }
    public Size MinimumSize { get; set; }
    public bool IsDisposed { get; private set; }
    public bool InvokeRequired => false;
    public bool IsHandleCreated => _handle != IntPtr.Zero;

    public IntPtr Handle
    {
        get { CreateControl(); return _handle; }
    }

    public Point Location
    {
        get => _location;
        set { if (_location == value) return; _location = value; Move?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler? HandleCreated;
    public event EventHandler? Move;

    /// <summary>Creates the handle of this control and of its children, raising HandleCreated for each.</summary>
    public void CreateControl()
    {
        if (!IsHandleCreated)
        {
            _handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            OnHandleCreated(EventArgs.Empty);
        }
        foreach (var child in Controls.ToArray()) child.CreateControl();
    }

    public IAsyncResult BeginInvoke(Delegate method)
    {
        method.DynamicInvoke();
        return Task.CompletedTask;
    }

    public void BringToFront() => Parent?.Controls.ToFront(this);

    protected virtual void OnHandleCreated(EventArgs e) => HandleCreated?.Invoke(this, e);
    protected virtual void OnGotFocus(EventArgs e) { }
    protected virtual void WndProc(ref Message m) { }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (var child in Controls.ToArray()) child.Dispose();
        IsDisposed = true;
        base.Dispose(disposing);
    }

    public class ControlCollection(Control owner) : Collection<Control>
    {
        protected override void InsertItem(int index, Control item)
        {
            base.InsertItem(index, item);
            item.Parent = owner;
            if (owner.IsHandleCreated) item.CreateControl();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }

        internal void ToFront(Control item)
        {
            Items.Remove(item);
            Items.Insert(0, item);
        }
    }
}

public class Panel : Control { }

public class Label : Control { }

public class LinkLabel : Label
{
    public event EventHandler? LinkClicked;
}
