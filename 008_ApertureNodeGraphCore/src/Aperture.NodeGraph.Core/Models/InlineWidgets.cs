namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Base record for all inline widget hints.
/// When a matching widget is set on a PortDefinition, the node host replaces the
/// native XAML input field for that port with the corresponding WPF control.
/// </summary>
public abstract record WidgetHint(string WidgetType);

/// <summary>
/// Continuous or stepped numeric slider. Min/Max/Step mirror the ParameterDescriptor fields
/// so they can be populated from the same data source.
/// </summary>
public record SliderHint(double Min = 0, double Max = 1, double Step = 0) : WidgetHint("slider");

/// <summary>Boolean on/off toggle (CheckBox). Reads/writes ToggleButton.IsChecked.</summary>
public record ToggleHint() : WidgetHint("toggle");

/// <summary>
/// Trigger-only button. Fires TriggerReady on click with the label as the value.
/// Never writeable — the runtime only receives the event, not a value.
/// </summary>
public record ButtonHint(string Label = "Run") : WidgetHint("button");
