using System.Text.Json;
using Rhino;

namespace Aperture.NodeGraph.Shell;

/// <summary>A node that runs the form's own actions (buttons, pickers) addressed to it by id.</summary>
public interface IFormActionHandler
{
    FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc? doc);
}
