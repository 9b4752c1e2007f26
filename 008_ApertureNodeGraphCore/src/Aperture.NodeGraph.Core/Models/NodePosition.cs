/*
 * Holds a node's canvas coordinates with private setters, so a position changes only by replacing
 * the object, as SetPosition does.
 */
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

public sealed class NodePosition
{
    [JsonInclude] public double X { get; private set; }
    [JsonInclude] public double Y { get; private set; }

    [JsonConstructor]
    public NodePosition() { }

    public NodePosition(double x, double y)
    {
        X = x;
        Y = y;
    }
}
