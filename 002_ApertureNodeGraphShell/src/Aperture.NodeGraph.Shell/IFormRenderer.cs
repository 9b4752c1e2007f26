using Aperture.NodeGraph.Shell.Models;
using Eto.Forms;

namespace Aperture.NodeGraph.Shell;

/// <summary>Builds a shell's form as Eto controls and keeps it in step with the bridge and schema.</summary>
public interface IFormRenderer : IDisposable
{
    /// <summary>The panel that holds the form; it stays the same across rebuilds.</summary>
    Panel OuterPanel { get; }

    Panel Build();
    void UpdateBridge(FormBridge newBridge);
    void Rebuild(FormSchema updatedSchema);

    event EventHandler? Rebuilt;

    /// <summary>Raised with true when graph editing is unlocked, false when locked again.</summary>
    event Action<bool>? DevModeToggled;
}
