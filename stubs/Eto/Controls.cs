// Stand-in for Eto.Forms (Rhino's UI toolkit): controls. Not the real library.
// Nothing is drawn. Each control holds what it is given; setting a value raises its change event when the value
// changes, as Eto does. There is no user, so clicks, key and mouse events are never raised.
#pragma warning disable CS0067
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public class Control : IDisposable
{
    public Size Size { get; set; } = new(-1, -1);
    public int Width { get => Size.Width; set => Size = Size with { Width = value }; }
    public int Height { get => Size.Height; set => Size = Size with { Height = value }; }
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public Color BackgroundColor { get; set; }
    public string? ToolTip { get; set; }
    public Cursor? Cursor { get; set; }

    public event EventHandler<MouseEventArgs>? MouseDown;
    public event EventHandler<KeyEventArgs>? KeyDown;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    /// <summary>Stores <paramref name="value"/> and raises <paramref name="changed"/> when it differs.</summary>
    protected void Set<T>(ref T field, T value, EventHandler<EventArgs>? changed)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        changed?.Invoke(this, EventArgs.Empty);
    }
}

public class CommonControl : Control
{
    public Font? Font { get; set; }
}

public class TextControl : CommonControl
{
    private string _text = "";
    public event EventHandler<EventArgs>? TextChanged;
    public string Text { get => _text; set => Set(ref _text, value, TextChanged); }
    public Color TextColor { get; set; }
}

public class Label : TextControl
{
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}

public class Button : TextControl
{
    public event EventHandler<EventArgs>? Click;
}

public class LinkButton : TextControl
{
    public event EventHandler<EventArgs>? Click;
}

public class CheckBox : TextControl
{
    private bool? _checked = false;
    public event EventHandler<EventArgs>? CheckedChanged;
    public bool? Checked { get => _checked; set => Set(ref _checked, value, CheckedChanged); }
}

public class TextBox : TextControl
{
    public bool ReadOnly { get; set; }
    public string? PlaceholderText { get; set; }
}

public class NumericStepper : CommonControl
{
    private double _value;
    public event EventHandler<EventArgs>? ValueChanged;
    public double MinValue { get; set; } = double.MinValue;
    public double MaxValue { get; set; } = double.MaxValue;
    public double Increment { get; set; } = 1;
    public int DecimalPlaces { get; set; }
    public double Value { get => _value; set => Set(ref _value, Math.Max(MinValue, Math.Min(MaxValue, value)), ValueChanged); }
}

public class Slider : Control
{
    private int _value;
    public event EventHandler<EventArgs>? ValueChanged;
    public int MinValue { get; set; }
    public int MaxValue { get; set; } = 100;
    public int TickFrequency { get; set; }
    public int Value { get => _value; set => Set(ref _value, Math.Max(MinValue, Math.Min(MaxValue, value)), ValueChanged); }
}

public class ProgressBar : Control
{
    public int MinValue { get; set; }
    public int MaxValue { get; set; } = 100;
    public int Value { get; set; }
    public bool Indeterminate { get; set; }
}

public class ColorPicker : CommonControl
{
    private Color _value;
    public event EventHandler<EventArgs>? ValueChanged;
    public Color Value { get => _value; set => Set(ref _value, value, ValueChanged); }
}

public class DateTimePicker : CommonControl
{
    private DateTime? _value;
    public event EventHandler<EventArgs>? ValueChanged;
    public DateTimePickerMode Mode { get; set; } = DateTimePickerMode.Date;
    public DateTime? Value { get => _value; set => Set(ref _value, value, ValueChanged); }
}

public interface IListItem
{
    string Text { get; set; }
    string Key { get; }
}

public class ListItem : IListItem
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Key is always the item's Text in this stub and cannot be set on its own, so two items with
    /// the same text share a key; Eto's ListItem has a settable Key that falls back to Text only
    /// when unset.
    /// </summary>
    public string Key => Text;
    public override string ToString() => Text;
}

public class ListItemCollection : Collection<IListItem>
{
    public void Add(string text) => Add(new ListItem { Text = text });
}

public abstract class ListControl : CommonControl
{
    private int _selectedIndex = -1;
    public event EventHandler<EventArgs>? SelectedIndexChanged;
    public event EventHandler<EventArgs>? SelectedValueChanged;
    public event EventHandler<EventArgs>? SelectedKeyChanged;
    public ListItemCollection Items { get; } = new();

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex == value) return;
            var key = SelectedKey;
            _selectedIndex = value;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            SelectedValueChanged?.Invoke(this, EventArgs.Empty);
            if (SelectedKey != key) SelectedKeyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The selected item, or null.</summary>
    public object? SelectedValue => SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex] : null;

    public string? SelectedKey
    {
        get => (SelectedValue as IListItem)?.Key;
        set => SelectedIndex = Items.ToList().FindIndex(i => i.Key == value);
    }
}

public class DropDown : ListControl { }

/// <summary>A drop-down whose text may also be typed; text matching no item leaves nothing selected.</summary>
public class ComboBox : DropDown
{
    private string _text = "";
    public bool AutoComplete { get; set; }

    public string Text
    {
        get => SelectedValue is IListItem item ? item.Text : _text;
        set { _text = value; SelectedIndex = Items.ToList().FindIndex(i => i.Text == value); }
    }
}

public enum Orientation { Horizontal, Vertical }
public enum HorizontalAlignment { Left, Center, Right, Stretch }
public enum VerticalAlignment { Top, Center, Bottom, Stretch }
public enum TextAlignment { Left, Center, Right }
public enum WrapMode { None, Word, Character }
public enum DateTimePickerMode { Date, Time, DateTime }
public enum Keys { None, Enter }

public sealed class Cursor { }

public static class Cursors
{
    public static Cursor Pointer { get; } = new();
}

public class MouseEventArgs : EventArgs { }

public class KeyEventArgs(Keys key) : EventArgs
{
    public Keys Key { get; } = key;
}
