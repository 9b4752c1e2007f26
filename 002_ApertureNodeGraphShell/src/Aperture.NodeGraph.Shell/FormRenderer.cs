using System;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Shell.Models;
using Eto.Forms;

namespace Aperture.NodeGraph.Shell;

/// <summary>Outcome of a form-action invocation — success or error, with optional new value and feedback.</summary>
public sealed class FormActionResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? NewValue { get; init; }
    public bool Resolve { get; init; }
    public string? Feedback { get; init; }

    /// <summary>Values written by the action, if any.</summary>
    public System.Collections.Generic.IReadOnlyList<FormValueSeed> Writes { get; init; } = System.Array.Empty<FormValueSeed>();

    public static FormActionResult Ok(string? newValue = null, string? feedback = null, bool resolve = false) =>
        new() { Success = true, NewValue = newValue, Feedback = feedback, Resolve = resolve };

    public static FormActionResult Fail(string error) =>
        new() { Success = false, Error = error };
}

/// <summary>
/// Factory for creating form renderer instances.
/// </summary>
public static class FormRendererFactory
{
    /// <summary>
    /// Create a form renderer instance. Currently always returns a placeholder renderer.
    /// </summary>
    public static IFormRenderer Create(FormSchema schema, FormBridge bridge)
    {
        return new NullFormRenderer();
    }
}

/// <summary>Placeholder renderer used when the form schema has no active layout implementation.</summary>
internal sealed class NullFormRenderer : IFormRenderer
{
    private readonly Panel _panel = new();
    public Panel OuterPanel => _panel;
    public Panel Build() => _panel;
    public void UpdateBridge(FormBridge newBridge) { }
    public void Rebuild(FormSchema updatedSchema) => Rebuilt?.Invoke(this, EventArgs.Empty);
    public void Dispose() { }
    public event EventHandler? Rebuilt;

    // Required by IFormRenderer; never raised here.
    public event Action<bool>? DevModeToggled;
}
