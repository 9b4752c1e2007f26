namespace Aperture.NodeGraph.Shell.Web;

/// <summary>What a pulse on the form says is happening to its nodes; sent to the page in lower case.</summary>
public enum PulseKind { Read, Propose, Apply, Writing, Removing }
