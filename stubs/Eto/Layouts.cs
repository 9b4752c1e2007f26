// Stand-in for Eto.Forms (Rhino's UI toolkit): containers and layouts. Not the real library.
// Nothing is laid out or drawn; each container keeps its children and settings as given.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public class Panel : Control
{
    public Control? Content { get; set; }
    public Padding Padding { get; set; }
}

public class Scrollable : Panel
{
    public BorderType Border { get; set; } = BorderType.Bezel;
    public bool ExpandContentWidth { get; set; } = true;
}

public class GroupBox : Panel { }

public enum BorderType { Bezel, Line, None }

public class StackLayoutItem
{
    public Control? Control { get; set; }
    public HorizontalAlignment? HorizontalAlignment { get; set; }
    public bool Expand { get; set; }

    public StackLayoutItem() { }
    public StackLayoutItem(Control? control, bool expand = false) { Control = control; Expand = expand; }
    public StackLayoutItem(Control? control, HorizontalAlignment? alignment, bool expand = false)
        : this(control, expand) => HorizontalAlignment = alignment;

    public static implicit operator StackLayoutItem(Control control) => new(control);
}

public class StackLayout : Panel
{
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public int Spacing { get; set; }
    public VerticalAlignment VerticalContentAlignment { get; set; }
    public Collection<StackLayoutItem> Items { get; } = new();
}

public class TableCell
{
    public Control? Control { get; set; }
    public bool ScaleWidth { get; set; }

    public TableCell(Control? control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }
}

public class TableRow
{
    public Collection<TableCell> Cells { get; } = new();
    public bool ScaleHeight { get; set; }

    public TableRow(params TableCell[] cells) { foreach (var c in cells) Cells.Add(c); }
}

public class TableLayout : Control
{
    public Size Spacing { get; set; }
    public Padding Padding { get; set; }
    public Collection<TableRow> Rows { get; } = new();
}

/// <summary>Places each child at a fixed position.</summary>
public class PixelLayout : Control
{
    public List<(Control Control, int X, int Y)> Children { get; } = new();
    /// <summary>
    /// Only appends the control and its position to Children; Eto's PixelLayout.Add also makes the
    /// control a child of the layout and places it, which this stub leaves out.
    /// </summary>
    public void Add(Control control, int x, int y) => Children.Add((control, x, y));
}
