using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Describes a named, typed input or output port on a node.
/// Wire format is pure strings — no SVG/XAML type references.
/// </summary>
/// <param name="Name">Display name shown in the Inspector, e.g. "Source Image"</param>
/// <param name="TypeId">TypeId string, e.g. "core.Image", "script.MeshList"</param>
/// <param name="IsList">True if this port accepts/emits a list of values</param>
/// <param name="IsOptional">True if the port can be left unconnected</param>
/// <param name="Default">Default value serialised as a string, or null</param>
/// <param name="IsDebug">True if this is a debug output (visible in inspector extras section)</param>
/// <param name="Widget">Optional inline widget that renders inside the node body when this is an input port with no connection.</param>
public record PortDefinition(
    string Name,
    string TypeId,
    bool IsList = false,
    bool IsOptional = false,
    object? Default = null,
    bool IsDebug = false,
    WidgetHint? Widget = null)
{
    /// <summary>
    /// Not a positional parameter, so it stays empty unless set by an initializer or a
    /// with-expression; ToShape emits it unchanged.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Returns an anonymous object suitable for serialising to JSON so the JS browser
    /// widget renderer can consume port descriptors directly.
    /// Widget serialises as {type:'slider',min,max,step} so the browser side can map
    /// it to WidgetRenderers without needing to know the .NET type names.
    /// </summary>
    public object ToShape() => new
    {
        id        = Id,
        name      = Name,
        typeId    = TypeId,
        isList    = IsList,
        isOptional = IsOptional,
        isDebug   = IsDebug,
        widget    = Widget is null ? null : SerializeWidget(Widget),
        default_  = FormatDefault(Default),
    };

    /// <summary>
    /// Reduces a port default value to a compact string for ERD display.
    /// Doubles and floats whose value is a whole number are shown without decimal places
    /// (e.g. 2.0 → "2"); others use two decimal places (F2). Booleans become "true"/"false".
    /// Everything else uses the value's ToString().
    /// </summary>
    private static object? FormatDefault(object? val) => val switch
    {
        null              => (string?)null,
        double d          => d % 1.0 == 0.0 ? $"{d:F0}" : $"{d:F2}",
        float f           => f % 1f == 0f ? $"{f:F0}" : $"{f:F2}",
        int  i            => i.ToString(),
        bool b            => b ? "true" : "false",
        string s          => s,
        _                 => val.ToString(),
    };

    /// <summary>
    /// Hint types without a case here map to null, which the browser receives the same as no widget
    /// at all. The type strings are written literally, not read from WidgetType.
    /// </summary>
    private static object? SerializeWidget(WidgetHint w) => w switch
    {
        SliderHint  h => new { type = "slider",   min = h.Min,   max = h.Max, step = h.Step },
        ToggleHint    => new { type = "toggle" },
        ButtonHint  h => new { type = "button",   label = h.Label },
        DropdownHint h => new { type = "dropdown", options = h.Options },
        ColorHint     => new { type = "color" },
        TextHint      => new { type = "text" },
        _             => null,
    };

    /// <summary>
    /// Produces a compact textual summary for M021 copilot context.
    /// Example: "Source Image (core.Image, list)"
    /// </summary>
    public string ToSummary()
    {
        // Null entries are dropped so only the flags that are set get joined. IsOptional is not
        // summarised. With both flags set this gives "list, debug".
        var flags = string.Join(", ", new[]
        {
            IsList ? "list" : null,
            IsDebug ? "debug" : null,
        }.Where(f => f is not null));

        // With no flags the parentheses hold only the type, e.g. "Source Image (core.Image)", with
        // no trailing comma.
        return flags.Length > 0
            ? $"{Name} ({TypeId}, {flags})"
            : $"{Name} ({TypeId})";
    }
}
