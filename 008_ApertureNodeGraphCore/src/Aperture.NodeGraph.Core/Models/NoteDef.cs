using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Serializable definition of a sticky note attached to a NodeGraph canvas.
/// Notes are inert annotations; they don't participate in execution or expose ports.
/// </summary>
public sealed class NoteDef
{
    [JsonInclude] public string Id { get; private set; } = Guid.NewGuid().ToString();
    [JsonInclude] public string Text { get; private set; } = "";
    [JsonInclude] public double X { get; private set; }
    [JsonInclude] public double Y { get; private set; }
    [JsonInclude] public double Width { get; private set; } = 160;
    [JsonInclude] public string Color { get; private set; } = "#3a3a2a";

    /// <summary>
    /// Author-set category tag (e.g., "Conditions"). <c>null</c> (or empty)
    /// means the note has no category.
    /// </summary>
    [JsonInclude] public string? Category { get; set; }

    /// <summary>
    /// Author-toggled collapsed state of the note. Persisted alongside the
    /// other note fields.
    /// </summary>
    [JsonInclude] public bool Collapsed { get; set; }

    [JsonConstructor]
    public NoteDef() { }

    public NoteDef(string text, double x, double y, double width = 160, string color = "#3a3a2a",
                   string? id = null, string? category = null, bool collapsed = false)
    {
        Id = id ?? Guid.NewGuid().ToString();
        Text = text;
        X = x;
        Y = y;
        Width = width;
        Color = color;
        Category = category;
        Collapsed = collapsed;
    }
}
