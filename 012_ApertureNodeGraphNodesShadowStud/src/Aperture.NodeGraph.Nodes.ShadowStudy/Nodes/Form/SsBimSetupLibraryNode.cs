/*
 * Shows the user's saved BIM setups as a form control and runs library actions on them. Execute
 * reads the form value as the selected id, lists setups from both preset roots, clears a selection
 * whose setup no longer exists, and emits a fragment carrying rows, unreadable entries, the store
 * folder and tab metadata. ExecuteAction takes an action id and optional JSON arguments, and
 * resolves the target from an "id" argument or from the selection cached by the last Execute.
 * Import, duplicate, rename and delete report through Written, which requests a form refresh and
 * returns the id the panel should select.
 */
using System.Text.Json;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Aperture.NodeGraph.Shell;
using Rhino;
using Rhino.UI;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form
{
    /// <summary>
    /// The "Your BIM setups" tab — the user's own named rule sets, listed alongside the shipped
    /// library. Setups can be imported, exported, duplicated, renamed and deleted.
    /// </summary>
    [NodeComponent(
        Category = "ShadowStudy",
        Subcategory = "Form",
        Description = "Rename, duplicate, delete, export and import saved BIM setups.")]
    public sealed class SsBimSetupLibraryNode : IFormInputNode, IFormActionHandler
    {
        /// <summary>
        /// Sent as the "id" of the libraryTab entry in the fragment params.
        /// </summary>
        internal const string TabId = "bim-setups";

        /// <summary>
        /// Import, export, duplicate, rename and delete.
        /// </summary>
        public IReadOnlyList<FragmentAction> GetActions() => new[]
        {
            new FragmentAction("bim-setup-import", "Import…",
                "Load a setup file someone sent you into your own library.", "secondary"),
            new FragmentAction("bim-setup-export", "Export…",
                "Write the selected setup to a file you can hand to a colleague.", "secondary"),
            new FragmentAction("bim-setup-duplicate", "Duplicate",
                "Copy the selected setup into your own library, where it can be renamed.", "secondary"),
            new FragmentAction("bim-setup-rename", "Rename…",
                "Give the selected setup a different name. Studies that loaded it are unaffected.", "secondary"),
            new FragmentAction("bim-setup-delete", "Delete",
                "Remove the selected setup from your library. Demo setups are untouched.", "danger"),
        };

        /// <summary>
        /// Each case either calls the store directly or fails early with a message for the panel; a
        /// cancelled file dialog returns a plain Ok, not a failure.
        /// </summary>
        public FormActionResult ExecuteAction(string actionId, JsonElement? args, RhinoDoc doc)
        {
            // Both roots are resolved for every action, including delete and rename, which only
            // pass the user root to the store.
            var root = SsUserPresetStore.DefaultUserPresetsRoot();
            var presetsRoot = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
            // Arguments without a string "id" fall back to the selection from the last Execute,
            // which is "" when nothing is selected or a stale selection was cleared.
            string id = Arg(args, "id") ?? _selectedId;

            switch (actionId)
            {
                case "bim-setup-import":
                {
                    string? path = Arg(args, "path");
                    // A path in the arguments skips the dialog, so the action can run without UI.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        var dlg = new OpenFileDialog
                        {
                            Title = "Import BIM setup",
                            Filter = "BIM setup (*.json)|*.json",
                        };
                        if (!dlg.ShowOpenDialog()) return FormActionResult.Ok();   // cancelled
                        path = dlg.FileName;
                    }
                    // The imported setup becomes the selection.
                    return Written(BimSetupStore.Import(root, presetsRoot, path), select: true);
                }

                case "bim-setup-export":
                {
                    // Load is given both roots, so the lookup is not limited to the user's own
                    // library.
                    var setup = BimSetupStore.Load(id, presetsRoot, root);
                    if (setup is null) return FormActionResult.Fail("Pick a setup to export.");
                    string? path = Arg(args, "path");
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        var dlg = new SaveFileDialog
                        {
                            Title = "Export BIM setup",
                            Filter = "BIM setup (*.json)|*.json",
                            FileName = setup.Id + ".json",
                        };
                        if (!dlg.ShowSaveDialog()) return FormActionResult.Ok();
                        path = dlg.FileName;
                    }
                    // Export does not go through Written: nothing in the library changes, so no
                    // refresh is requested and the selection is left as it is.
                    var res = BimSetupStore.Export(setup, path);
                    return res.Ok
                        ? FormActionResult.Ok(feedback: res.Message)
                        : FormActionResult.Fail(res.Message);
                }

                case "bim-setup-duplicate":
                {
                    var setup = BimSetupStore.Load(id, presetsRoot, root);
                    if (setup is null) return FormActionResult.Fail("Pick a setup to duplicate.");
                    // A shipped setup "Office (demo)" becomes "Office", with every "(demo)"
                    // removed and the result trimmed; a user setup "Office" becomes "Office copy".
                    string name = setup.Shipped ? setup.Name.Replace("(demo)", "").Trim()
                                                : setup.Name + " copy";
                    // The copy is saved in CopyOfBase mode with the source's description and
                    // rules, and is then selected.
                    return Written(BimSetupStore.Save(root, presetsRoot, name, setup.Description,
                                                      setup.Rules, BimSetupSaveMode.CopyOfBase), select: true);
                }

                case "bim-setup-rename":
                {
                    // A missing or whitespace-only name fails here, before the store is called.
                    string name = (Arg(args, "name") ?? "").Trim();
                    if (name.Length == 0) return FormActionResult.Fail("Give the setup a name.");
                    return Written(BimSetupStore.Rename(root, id, name), select: true);
                }

                case "bim-setup-delete":
                    // select false makes Written return an empty new value, so the deleted setup
                    // is no longer selected.
                    return Written(BimSetupStore.Delete(root, id), select: false);

                default:
                    // The message includes the unrecognised id.
                    return FormActionResult.Fail($"Unknown action '{actionId}'.");
            }
        }

        /// <summary>Refresh the client, then say what happened in the panel.</summary>
        private static FormActionResult Written(BimSetupResult result, bool select)
        {
            // On failure the store's message is returned unchanged, with no refresh and no log
            // entry.
            if (!result.Ok)
                return FormActionResult.Fail(result.Message);

            // The refresh makes the next Execute list the changed library.
            GraphRefreshNotifier.RequestFormRefresh();
            DiagLog.Info($"[BimSetups] {result.Message} ('{result.Id}')");
            // With select true the panel's value becomes the affected setup's id, e.g. the new
            // copy after Duplicate; with select false it becomes "".
            return FormActionResult.Ok(newValue: select ? result.Id : "", feedback: result.Message);
        }

        /// <summary>
        /// Returns a value only when the arguments are a JSON object and the key holds a string; a
        /// numeric "id" of 5 gives null, so the caller falls back to the selection.
        /// </summary>
        private static string? Arg(JsonElement? args, string key) =>
            args is { ValueKind: JsonValueKind.Object } a &&
            a.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public string NodeTypeId => "shadow.form.bim-setup-library";
        public string DisplayName => "BIM Setup Library";

        /// <summary>
        /// Every input is optional; Execute reads Label, Visible and Enabled with defaults, and
        /// Style is not read in this node.
        /// </summary>
        public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
        {
            new PortDefinition("Label",   PortType.Text,    IsOptional: true),
            new PortDefinition("Visible", PortType.Boolean, IsOptional: true),
            new PortDefinition("Enabled", PortType.Boolean, IsOptional: true),
            new PortDefinition("Style",   PortType.Style,   IsOptional: true),
        };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("fragment", PortType.FormFragment),
        };

        /// <summary>
        /// The highlighted row, read from the form value on each execution. Actions fall back to
        /// it when their arguments carry no id.
        /// </summary>
        private string _selectedId = "";

        /// <summary>
        /// The cached selection written here is what ExecuteAction falls back on, so a later action
        /// without an id acts on the row highlighted at this run.
        /// </summary>
        public Aperture.NodeGraph.Core.Models.NodeResult Execute(NodeExecutionContext ctx)
        {
            // A null form value is stored as "", meaning no selection.
            _selectedId = ctx.GetFormValue<string>("") ?? "";

            // If listing throws, the list comes back empty, so any stored selection is cleared by
            // the check below.
            var listing = List();
            // The stored id is dropped when its setup is gone, so the panel's input never shows a
            // deleted file's name as though it were selectable.
            if (_selectedId.Length > 0 && !listing.Setups.Any(s => s.Id == _selectedId))
                _selectedId = "";

            // A leaf control with no children and no add command; Value and "selected" carry the
            // same checked id.
            var fragment = new FormFragment(
                NodeId: ctx.NodeId, TypeId: NodeTypeId,
                Role: FormFragmentKind.Control,
                Value: _selectedId,
                Params: new Dictionary<string, object?>
                {
                    ["label"]      = ctx.Get<string>("Label", "Your BIM setups"),
                    ["setups"]     = listing.Setups.Select(Row).ToList(),
                    ["selected"]   = _selectedId,
                    ["unreadable"] = listing.Unreadable.ToList(),
                    // The folder rather than a file, so the panel can say where the library lives
                    // without implying there's a single file to open by hand.
                    ["storePath"]  = BimSetupStore.FolderOf(SsUserPresetStore.DefaultUserPresetsRoot()) ?? "",
                    ["libraryTab"] = new Dictionary<string, object?>
                    {
                        ["id"] = TabId, ["label"] = "Your BIM setups", ["order"] = 20,
                        ["section"] = "sec-bim-setups",
                    },
                },
                Meta: new Dictionary<string, object?>
                {
                    ["enabled"] = ctx.Get<bool>("Enabled", true),
                    ["visible"] = ctx.Get<bool>("Visible", true),
                },
                Children: Array.Empty<FormFragment>(), AddCommand: null);

            // The fragment is the node's only output, under the "fragment" port.
            return NodeResult.Ok(new Dictionary<string, object?> { ["fragment"] = fragment });
        }

        /// <summary>One row of the setup listing.</summary>
        internal static object Row(Aperture.Bim.BimSetup s) => new Dictionary<string, object?>
        {
            ["id"]     = s.Id,
            ["label"]  = s.Name,
            ["note"]   = s.Shipped ? $"demo · {(s.Rules.Count == 1 ? "1 filter" : $"{s.Rules.Count} filters")}"
                                   : (s.Rules.Count == 1 ? "1 filter" : $"{s.Rules.Count} filters"),
            ["title"]  = s.Description,
            ["shipped"] = s.Shipped,
        };

        /// <summary>
        /// Any exception from the store yields an empty listing with no unreadable entries, so the
        /// panel renders an empty list instead of the node failing.
        /// </summary>
        private static BimSetupListing List()
        {
            try
            {
                return BimSetupStore.List(SsJurisdictionPresetLoader.FindDefaultPresetsRoot(),
                                          SsUserPresetStore.DefaultUserPresetsRoot());
            }
            catch (Exception) { return new BimSetupListing(Array.Empty<BimSetup>(), Array.Empty<string>()); }
        }
    }
}
