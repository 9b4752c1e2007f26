namespace Aperture.NodeGraph.Core.Models;

/// <summary>Port type ids used by the built-in nodes (see PortTypeRegistry).</summary>
public static class PortType
{
    public const string Text = "Text";
    public const string Boolean = "Boolean";
    public const string Number = "Number";
    public const string Integer = "Integer";
    public const string Object = "Object";
    public const string FormFragment = "FormFragment";
    public const string Style = "Style";
}
