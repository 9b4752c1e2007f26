/*
 * Builds an Eto.Forms user interface from a FormSchema and binds its widgets to node parameters
 * and outputs through a FormBridge. The constructor puts a scrollable inside a fixed outer panel
 * and installs a static EULA prompt handler. Build, UpdateBridge and Rebuild each regenerate the
 * content through BuildContent, which orders the sections, sends each to a builder chosen by its
 * type, and stacks the results in a table or a vertical stack. The repeatable section builders
 * keep their item lists in closures and rebuild their own containers after each add, reorder or
 * removal. UpdateBridge and Rebuild run on the UI thread through Invoke and raise Rebuilt when
 * they finish.
 */
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Shell.Models;
using Aperture.NodeGraph.Shell.Widgets;
using Aperture.NodeGraph.Core.License;
using Eto.Drawing;
using Eto.Forms;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// Keeps the current schema and bridge in mutable fields, and every rebuild reads them again, so
/// replacing either one and then rebuilding is how the form is refreshed. Dispose releases only the
/// bridge.
/// </summary>
public sealed class FormRenderer : IFormRenderer, IDisposable
{
    /// <summary>
    /// Callers hold on to this panel through OuterPanel, so only its Content changes; Rebuild
    /// places a new scrollable inside it instead of replacing the panel.
    /// </summary>
    private readonly Panel _outerPanel = new();       // never replaced — owns the scrollable
    /// <summary>
    /// Rebuild replaces this with a new instance whose ExpandContentWidth depends on the layout,
    /// while Build and UpdateBridge fill whichever instance is current.
    /// </summary>
    private Scrollable _scrollable = new() { Border = BorderType.None };
    /// <summary>
    /// All toggles built by BuildDevToggle share this flag, so a toggle recreated during a rebuild
    /// starts with the label that matches the current mode.
    /// </summary>
    private bool _graphEditing;
    /// <summary>
    /// Widget handlers go through this field when an event fires rather than through a captured
    /// copy, so they use whichever bridge UpdateBridge last installed.
    /// </summary>
    private FormBridge _bridge;
    /// <summary>
    /// Rebuild replaces this; BuildContent and the section builders read its sections, actions,
    /// styles and license gate each time they run.
    /// </summary>
    private FormSchema _schema;

    // ── IFormRenderer ────────────────────────────────────────────────────
    public Eto.Forms.Panel OuterPanel => _outerPanel;

    /// <summary>
    /// Fires after the form content has been rebuilt by UpdateBridge() or Rebuild().
    /// </summary>
    public event EventHandler? Rebuilt;

    /// <summary>
    /// Raised with the new mode on every toggle click; true means graph editing has just been
    /// turned on.
    /// </summary>
    public event Action<bool>? DevModeToggled;

    /// <summary>
    /// The label names the action the next click will take: "Lock Graph" while editing is on and
    /// "Edit Graph" while it is off.
    /// </summary>
    private Control BuildDevToggle()
    {
        var btn = new LinkButton
        {
            Text = _graphEditing ? "Lock Graph" : "Edit Graph",
            TextColor = ShellTheme.MutedText,
            Font = ShellTheme.Paragraph,
        };
        btn.Click += (_, _) =>
        {
            // The shared flag is flipped first so that the new label and the raised event both
            // reflect the new mode.
            _graphEditing = !_graphEditing;
            btn.Text = _graphEditing ? "Lock Graph" : "Edit Graph";
            DevModeToggled?.Invoke(_graphEditing);
        };
        return new Panel { Content = btn, Padding = new Padding(12, 4) };
    }

    /// <summary>
    /// When padded is true this is the form-level row, which takes its horizontal padding from the
    /// schema style (default 12) with 8 above and below; section rows use a fixed 0 by 4 padding.
    /// Spacing falls back to 6 when the schema has no style.
    /// </summary>
    private Control BuildActionRow(IEnumerable<FormAction> actions, bool padded)
    {
        var style = _schema.Style;
        var panel = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = style?.Spacing ?? 6,
            Padding = padded ? new Padding(style?.Padding ?? 12, 8) : new Padding(0, 4),
        };
        // Each button receives the bridge and schema that are current at build time, so a later
        // UpdateBridge reaches them only through a rebuild.
        foreach (var a in actions)
            panel.Items.Add(ControlFactory.BuildActionButton(a, _bridge, _schema));
        return panel;
    }

    /// <summary>
    /// Lays out three full-width rows: a title bar on the group background, the body on the card
    /// background, and a one-pixel separator line.
    /// </summary>
    private static Control WrapInCard(string title, Control body)
    {
        // Spacing is zeroed so the colored cell panels paint edge-to-edge.
        var titleLabel = new Label
        {
            Text = title,
            Font = ShellTheme.Bold,
            TextColor = ShellTheme.HeaderText,
        };
        var layout = new TableLayout { Spacing = Size.Empty };
        layout.Rows.Add(new TableRow(new TableCell(new Panel
        {
            Content = titleLabel,
            Padding = new Padding(12, 8, 12, 4),
            BackgroundColor = ShellTheme.GroupBackground,
        }, true)));
        layout.Rows.Add(new TableRow(new TableCell(new Panel
        {
            Content = body,
            BackgroundColor = ShellTheme.CardBackground,
        }, true)));
        layout.Rows.Add(new TableRow(new TableCell(new Panel
        {
            Height = 1,
            BackgroundColor = ShellTheme.Separator,
        }, true)));
        return layout;
    }

    /// <summary>
    /// The constructor does not build any content; Build or a rebuild must be called before the
    /// scrollable shows anything.
    /// </summary>
    public FormRenderer(FormSchema schema, FormBridge bridge)
    {
        _schema = schema;
        _bridge = bridge;
        // The scrollable goes into the outer panel at once, so OuterPanel can be placed in a
        // window before Build runs.
        _outerPanel.Content = _scrollable;
        // EulaPrompt.Handler is a static property, so each new renderer replaces the handler
        // installed by an earlier one.
        RegisterEulaPromptHandler();
    }

    /// <summary>
    /// Wire <see cref="EulaPrompt.Handler"/> so the EULA dialog is shown on the UI thread
    /// and its result is handed back as a task.
    /// </summary>
    private static void RegisterEulaPromptHandler()
    {
        // The handler returns a task that completes later on the UI thread. Its result is true
        // only if the dialog was accepted and AcceptAsync then also returned true.
        EulaPrompt.Handler = () =>
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                // AsyncInvoke queues the lambda and returns immediately, so the caller gets the
                // task back before the dialog appears.
                Eto.Forms.Application.Instance.AsyncInvoke(async () =>
                {
                    try
                    {
                        var accepted = EulaDialog.Show();
                        if (accepted)
                            accepted = await EulaManager.AcceptAsync();
                        // TrySetResult and TrySetException are used so the task is completed once,
                        // by whichever path finishes first.
                        tcs.TrySetResult(accepted);
                    }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                });
            }
            catch
            {
                // If queuing the work on the UI thread throws, the prompt resolves as declined
                // instead of faulting.
                tcs.TrySetResult(false);
            }
            return tcs.Task;
        };
    }

    /// <summary>
    /// Builds synchronously on the calling thread into the current scrollable and does not raise
    /// Rebuilt.
    /// </summary>
    public Panel Build()
    {
        _scrollable.Content = BuildContent();
        return _outerPanel;
    }

    public void UpdateBridge(FormBridge newBridge)
    {
        // The bridge is swapped before the rebuild so that every widget in the new content binds
        // to the new bridge.
        _bridge = newBridge;

        // Invoke runs the rebuild on the UI thread and waits for it, so Rebuilt subscribers see
        // the finished content.
        Eto.Forms.Application.Instance.Invoke(() =>
        {
            _scrollable.Content = BuildContent();
            Rebuilt?.Invoke(this, EventArgs.Empty);
        });
    }

    public void Rebuild(Aperture.NodeGraph.Shell.Models.FormSchema updatedSchema)
    {
        // The schema is replaced before the UI-thread work so that BuildContent and the layout
        // check below both read the new one.
        _schema = updatedSchema;

        Eto.Forms.Application.Instance.Invoke(() =>
        {
            // Recreate the scrollable so ExpandContentWidth can change per layout: table layouts
            // keep their minimum content width instead of being compressed to the viewport.
            bool isTable = _schema.Style?.Layout == "table";
            // With ExpandContentWidth false, a table layout keeps its own width and scrolls
            // sideways; a stack layout is stretched to the width of the viewport.
            _scrollable = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = !isTable,
            };
            _scrollable.Content = BuildContent();
            // The new scrollable must be attached to the outer panel before Rebuilt is raised, or
            // handlers would still see the old one.
            _outerPanel.Content = _scrollable;
            Rebuilt?.Invoke(this, EventArgs.Empty);
            DiagLog.Info($"[Shell] FormRenderer.Rebuild completed — replaced scrollable");
        });
    }

    /// <summary>
    /// Only the current bridge is disposed; the panels and the static EULA handler stay as they
    /// are.
    /// </summary>
    public void Dispose() => _bridge.Dispose();

    // ── Content assembly ─────────────────────────────────────────────────

    private int S(int? controlVal, int? sectionVal, int? rootVal, int hardDefault) =>
        controlVal ?? sectionVal ?? rootVal ?? hardDefault;

    /// <summary>
    /// Assembles the form in this order: title, visible top-level sections, the form action row,
    /// and the dev toggle. With no schema style, spacing and padding both default to 5.
    /// </summary>
    private Control BuildContent()
    {
        var style = _schema.Style;
        int spacing = style?.Spacing ?? 5;
        bool isTable = style?.Layout == "table";

        // Any section referenced by a columns section is cell content only — it must NOT
        // also be rendered at the top level (prevents double-render / duplicate IDs).
        var columnsChildIds = new HashSet<string>();
        // Children is non-null here because the filter already checked it.
        foreach (var s in _schema.Sections.Where(x => x.Type == "columns" && x.Children != null))
            foreach (var childId in s.Children!)
                columnsChildIds.Add(childId);

        var children = new List<Control>();

        if (!string.IsNullOrWhiteSpace(_schema.Title))
            children.Add(new Label { Text = _schema.Title, Font = ShellTheme.Title, TextColor = ShellTheme.HeaderText });

        // Sections are sorted by Order, and OrderBy is stable, so sections with the same Order
        // keep their order from the schema.
        foreach (var section in _schema.Sections.OrderBy(s => s.Order))
        {
            // Hidden sections are never rendered.
            if (section.Type == "hidden") continue;
            // For example, a columns section with Children ["a","b"] causes sections a and b to be
            // skipped here; they are drawn only inside that columns section.
            if (columnsChildIds.Contains(section.Id)) continue;

            var ctrl = BuildSection(section);
            if (ctrl != null) children.Add(ctrl);
        }

        // Form-level actions come after every section, as a padded row.
        if (_schema.Actions.Any())
            children.Add(BuildActionRow(_schema.Actions, padded: true));

        // Edit/Lock Graph toggle — only shown when a debugger is attached or
        // the APERTURE_DEV env var is set.
        if (System.Diagnostics.Debugger.IsAttached || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("APERTURE_DEV")))
            children.Add(BuildDevToggle());

        if (isTable)
        {
            // Each child gets a full-width row of its own with ScaleHeight false, so rows keep
            // their natural height.
            var table = new TableLayout
            {
                Spacing = new Size(spacing, spacing),
                Padding = new Padding(style?.Padding ?? 5),
            };
            foreach (var c in children)
                table.Rows.Add(new TableRow(new TableCell(c, true)) { ScaleHeight = false });
            // Sentinel row with ScaleHeight=true consumes leftover vertical space so the
            // real rows above stay at their natural height instead of getting stretched.
            table.Rows.Add(new TableRow { ScaleHeight = true });
            return table;
        }
        else
        {
            // The vertical stack uses the same spacing and padding defaults as the table branch.
            var stack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = spacing,
                Padding = new Padding(style?.Padding ?? 5),
            };
            foreach (var c in children) stack.Items.Add(c);
            // Trailing empty item with Expand=true consumes leftover vertical space so all
            // section controls keep their natural height and don't stretch to fill the panel.
            stack.Items.Add(new StackLayoutItem(null, true));
            return stack;
        }
    }

    private Control BuildSection(FormSection section)
    {
        // Any type not listed, including a missing type, is drawn as a plain card; "hidden"
        // sections never reach this point.
        return section.Type switch
        {
            "license-header" => BuildLicenseHeaderSection(section),
            "repeatable"      => BuildRepeatableSection(section),
            "node-repeatable" => BuildNodeRepeatableSection(section),
            "collapsible"     => BuildCollapsibleSection(section),
            "columns"         => BuildColumnsSection(section),
            _                 => BuildDefaultSection(section),
        };
    }

    // ── Node-backed repeatable (one card per wired node) ──────────────────

    private Control BuildNodeRepeatableSection(FormSection section)
    {
        // Without both a node template and an item schema, the section is drawn as a plain card of
        // its controls.
        if (section.NodeTemplate is null || section.ItemSchema is null)
            return BuildDefaultSection(section);

        var nt = section.NodeTemplate;
        var itemStyle = section.ItemSchema?.Style;
        StackLayout? container = null;
        // Holds the most recently fetched node list; the add handler reads its Count to number the
        // new node.
        List<string> itemNodeIds;

        // Asks the bridge for nodes of the template's type that are wired to the target node and
        // port, then builds one card per node in the returned order. It passes itself to each card
        // so the card's buttons can refresh the whole list.
        void RebuildContainer()
        {
            container!.Items.Clear();
            // Reassigning the captured list here keeps the add button's count in step with every
            // refresh.
            itemNodeIds = _bridge.GetNodesWiredTo(nt.WireToNode, nt.WireToPort, nt.TypeId);
            for (int li = 0; li < itemNodeIds.Count; li++)
            {
                var nodeId = itemNodeIds[li];
                container!.Items.Add(BuildNodeRepeatableItemCard(section, nodeId, li, nt, RebuildContainer));
            }
        }

        var addBtn = section.AddAction is not null ? new Button { Text = section.AddAction.Label, Font = ShellTheme.Paragraph } : null;
        // The container has to exist before the first call to RebuildContainer, because that call
        // clears it and fills it.
        container = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = itemStyle?.ItemSpacing ?? section.Style?.ItemSpacing ?? 4,
        };
        itemNodeIds = _bridge.GetNodesWiredTo(nt.WireToNode, nt.WireToPort, nt.TypeId);

        RebuildContainer();

        // Outer panel wraps container so we can add header + add-button chrome.
        var outer = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            Padding = new Padding(12, 8),
        };
        if (!string.IsNullOrEmpty(section.Description))
            outer.Items.Add(new Label
            {
                Text = section.Description,
                Font = ShellTheme.Paragraph,
                Wrap = WrapMode.Word,
                Width = section.Style?.Width ?? _schema.Style?.Width ?? 300,
            });
        outer.Items.Add(container);

        if (addBtn is not null)
        {
            // The new node's id is "layer-" followed by the first 8 of the 32 hex digits of a
            // fresh GUID.
            addBtn.Click += (_, _) =>
            {
                // New nodes start from the item schema's defaults.
                var newNodeId = "layer-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // For example, with 2 nodes already wired the index is 3, so the new node is named
                // "Layer 3".
                var defaults = BuildNodeDefaults(section, itemNodeIds.Count + 1);  // +1: about to be appended
                _bridge.CreateNodeAndWire(nt.TypeId, newNodeId, defaults,
                    nt.WireToNode, nt.WireToPort, nt.WireFromPort);
                // The refresh is queued rather than run inline, so the container is cleared only
                // after this click handler has returned.
                Eto.Forms.Application.Instance.AsyncInvoke(RebuildContainer);
            };
            outer.Items.Add(addBtn);
        }

        if (section.Actions.Any())
            outer.Items.Add(BuildActionRow(section.Actions, padded: false));

        // The description, cards, add button and section actions are all wrapped together in one
        // titled card.
        return WrapInCard(section.Title, outer);
    }

    /// <summary>Resolve an item schema's Default values for a new node.</summary>
    private static Dictionary<string, object?> BuildNodeDefaults(FormSection section, int index)
    {
        // Precedence is template DefaultParameters first, then per-type fallbacks for parameters
        // still missing, and finally a forced Name.
        var defaults = new Dictionary<string, object?>();
        if (section.ItemSchema is null) return defaults;

        // Template-level defaults first
        if (section.NodeTemplate?.DefaultParameters is not null)
            foreach (var kv in section.NodeTemplate.DefaultParameters)
                defaults[kv.Key] = kv.Value;

        // Item schema defaults — fall back through a per-type chain
        foreach (var ctrl in section.ItemSchema.Controls)
        {
            // Template defaults win, because parameters already present are skipped; controls with
            // no Parameter are skipped too.
            if (ctrl.Parameter is null || defaults.ContainsKey(ctrl.Parameter)) continue;
            // NumberBox uses Min or else 0.0, and ColorPicker gives black for names containing
            // "Shadow" and white otherwise (ShadowFill gets "#000000", MassFill gets "#FFFFFF").
            // DropDown takes its first option, and unknown types store null. Any Name set here is
            // then overwritten with "Layer {index}".
            defaults[ctrl.Parameter] = ctrl.Type switch
            {
                "TextBox"    => ctrl.Parameter == "Name" ? $"Layer {index}" : "",
                "NumberBox"  => ctrl.Min ?? 0.0,
                "CheckBox"   => false,
                "ColorPicker"=> ctrl.Parameter.Contains("Shadow") ? "#000000" : "#FFFFFF",
                "DropDown"   => ctrl.Options?.FirstOrDefault() ?? "",
                _             => null,
            };
        }

        // Every new node always gets a default Name.
        defaults["Name"] = $"Layer {index}";
        return defaults;
    }

    /// <summary>Card for one toolbar instance — many-controls version.
    /// Body has labeled widgets (Geometry, Mass Fill, Overlay, Shadow Fill, Shadow Opacity,
    /// Shadow Stroke, Weight) on the left and ▲/▼/✕ reorder buttons on the right.</summary>
    // A PixelLayout places each child exactly, so the button cluster keeps a fixed position.
    private Control BuildNodeRepeatableItemCard(FormSection section, string nodeId, int index, NodeRepeatableTemplate nt, Action rebuildContainer)
    {
        // Pull every per-layer control out of the schema by Parameter, so we can lay them
        // out explicitly on the pixel layout below.
        var ctrlByParam = new Dictionary<string, FormControl>(StringComparer.Ordinal);
        // Keys are matched ordinally, and a later control with the same Parameter replaces an
        // earlier one.
        if (section.ItemSchema is not null)
            foreach (var c in section.ItemSchema.Controls)
                if (c.Parameter is not null) ctrlByParam[c.Parameter] = c;

        // A fixed 600 by 86 canvas; every child below is placed at absolute pixel coordinates.
        var pixel = new PixelLayout
        {
            BackgroundColor = ShellTheme.ItemCardBackground,
            Size = new Size(600, 86),  // initial dims
        };

        // Build a small "label-above-control" cell, place it on the pixel canvas, and advance the cursor.
        var labelFont = ShellTheme.Paragraph;
        // A horizontal cursor shared with PlaceCol, which moves it right after each column.
        var x = 6; // initial x
        // Generic small lambda: place a column with its label and widget, return the column's width
        int PlaceCol(int colWidth, params (string? label, Control? ctrl)[] cells)
        {
            // Each label takes a 16 px row. Each control is sized 22 px high and advances the
            // column by 24 px. A null label or null control is skipped, but the other half of that
            // pair is still placed.
            int yInCol = 6;
            foreach (var (label, ctrl) in cells)
            {
                if (label is not null)
                {
                    var lbl = new Label { Text = label, Font = labelFont, Size = new Size(colWidth, 16) };
                    pixel.Add(lbl, x, yInCol);
                    yInCol += 16;
                }
                if (ctrl is not null)
                {
                    ctrl.Size = new Size(colWidth, 22);
                    pixel.Add(ctrl, x, yInCol);
                    yInCol += 24;
                }
            }
            // Columns are separated by 10 px. For widths 170, 80, 90 and 95 starting at 6, the
            // columns begin at x = 6, 186, 276 and 376, and the cursor ends at 481.
            x += colWidth + 10;
            return colWidth;
        }

        Button MakeReorderButton(string text, string tip, Action onClick)
        {
            var b = new Button { Text = text, Font = labelFont, ToolTip = tip };
            b.Click += (_, _) => onClick();
            return b;
        }

        // Column 1: Name + Set Geometry button.
        var nameCtrl = ctrlByParam.GetValueOrDefault("Name");
        // This is null when the item schema has no Name control, and PlaceCol then places nothing
        // in that slot.
        Control? nameWidget = nameCtrl is not null ? BuildToolbarWidget(nameCtrl, nodeId) : null;

        var geomCtrl = ctrlByParam.GetValueOrDefault("MassIds");
        // The button label shows how many ids are stored now, read from the JSON array in the
        // parameter.
        int massIdCount = geomCtrl is not null
            ? CountSelectedMassIds(_bridge.GetParameterString(nodeId, geomCtrl.Parameter!, "")) : 0;
        var geomBtn = geomCtrl is not null ? new Button
        {
            Text = massIdCount > 0 ? $"Set Geometry ({massIdCount})" : "Set Geometry",
            Font = labelFont,
        } : null;
        // Geometry button picks shapes and stores their ids as JSON.
        if (geomBtn is not null && geomCtrl is not null)
        {
            // A null result from the picker means nothing was chosen, and nothing changes.
            // Otherwise the ids are stored as a JSON array of strings, the label is updated at
            // once, and a container refresh is queued.
            geomBtn.Click += (_, _) =>
            {
                var selectedIds = Aperture.NodeGraph.Shell.Widgets.ControlFactory.PickGeometry("Set geometry for this layer");
                if (selectedIds is null) return;
                var json = JsonSerializer.Serialize(selectedIds.Select(g => g.ToString()).ToList());
                // A throwaway FormControl with only NodeId and Parameter set serves as the key
                // that tells the bridge what to write.
                _bridge.SetParameter(new FormControl { NodeId = nodeId, Parameter = geomCtrl.Parameter }, json);
                var count = selectedIds.Count;
                geomBtn.Text = count > 0 ? $"Set Geometry ({count})" : "Set Geometry";
                Eto.Forms.Application.Instance.AsyncInvoke(rebuildContainer);
            };
        }

        // Column 1 has no labels: the name field sits above the geometry button.
        PlaceCol(170, (null, nameWidget), (null, (Control?)geomBtn));

        // Column 2: Mass Fill + Overlay
        var fillCtrl = ctrlByParam.GetValueOrDefault("MassFill");
        var overlayCtrl = ctrlByParam.GetValueOrDefault("Overlay");
        PlaceCol(80,
            ("Mass Fill:", fillCtrl is null ? null : BuildToolbarWidget(fillCtrl, nodeId)),
            ("Overlay:", overlayCtrl is null ? null : BuildToolbarWidget(overlayCtrl, nodeId)));

        // Column 3 (OPTIONAL): Shadow Fill + Shadow Opacity
        var shadowFillCtrl = ctrlByParam.GetValueOrDefault("ShadowFill");
        var shadowOpCtrl = ctrlByParam.GetValueOrDefault("ShadowOpacity");
        PlaceCol(90,
            ("Shadow Fill:", shadowFillCtrl is null ? null : BuildToolbarWidget(shadowFillCtrl, nodeId)),
            ("Shadow Opacity:", shadowOpCtrl is null ? null : BuildToolbarWidget(shadowOpCtrl, nodeId)));

        // Column 4 (OPTIONAL): Shadow Stroke + Stroke Weight
        var shadowStrokeCtrl = ctrlByParam.GetValueOrDefault("ShadowStroke");
        var shadowStrokeWeightCtrl = ctrlByParam.GetValueOrDefault("ShadowStrokeWeight");
        PlaceCol(95,
            ("Shadow Stroke:", shadowStrokeCtrl is null ? null : BuildToolbarWidget(shadowStrokeCtrl, nodeId)),
            ("Stroke Weight:", shadowStrokeWeightCtrl is null ? null : BuildToolbarWidget(shadowStrokeWeightCtrl, nodeId)));

        // Right-side reorder buttons (absolute fixtures)
        int rightEdge = 572;
        // With the right edge at 572, the up and down buttons sit at x = 548, at y = 20 and y =
        // 44. The remove button at (572, 32) is centred vertically on that pair, whose span runs
        // from 20 to 66.
        int btnsTotalW = 22 + 2;  // up/down at 22 wide + 2px gap
        int btnsLeftX = rightEdge - btnsTotalW;
        int btnsTopY = 20;
        // The node id for this card is captured so each reorder and remove closure acts on its own
        // node.
        var capturedNodeId = nodeId;
        var upBtn = MakeReorderButton("▲", "Move up", () =>
        {
            // Passes -1 for "Move up" and 1 for "Move down" on the edge that connects this node to
            // the target port, then queues a refresh so the cards come back in the new order.
            _bridge.ReorderItemEdge(capturedNodeId, nt.WireToNode, nt.WireToPort, -1);
            Eto.Forms.Application.Instance.AsyncInvoke(rebuildContainer);
        });
        upBtn.Size = new Size(22, 22);
        pixel.Add(upBtn, btnsLeftX, btnsTopY);
        var dwBtn = MakeReorderButton("▼", "Move down", () =>
        {
            _bridge.ReorderItemEdge(capturedNodeId, nt.WireToNode, nt.WireToPort, 1);
            Eto.Forms.Application.Instance.AsyncInvoke(rebuildContainer);
        });
        dwBtn.Size = new Size(22, 22);
        pixel.Add(dwBtn, btnsLeftX, btnsTopY + 22 + 2);
        var removeBtn = MakeReorderButton("✕", "Remove layer", () =>
        {
            // Removes the node itself, then queues a refresh so its card disappears.
            _bridge.RemoveNode(capturedNodeId);
            Eto.Forms.Application.Instance.AsyncInvoke(rebuildContainer);
        });
        removeBtn.Size = new Size(22, 22);
        pixel.Add(removeBtn, rightEdge, 32);

        return pixel;
    }

    /// <summary>Parses a JSON array string and returns the element count. Returns 0 on invalid/empty input.</summary>
    private static int CountSelectedMassIds(string json)
    {
        // For example, "[\"a\",\"b\"]" gives 2, while "{}", blank input or malformed JSON all give
        // 0.
        if (string.IsNullOrWhiteSpace(json)) return 0;
        try { using var doc = System.Text.Json.JsonDocument.Parse(json); return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0; }
        catch { return 0; }
    }

    /// <summary>Compact label for toolbar columns. Falls back to schema label for unmapped params.</summary>
    private static string ToolbarLabel(FormControl ctrl) => ctrl.Parameter switch
    {
        "Name"              => "Name",
        "MassIds"           => "Geometry",
        "MassFill"          => "Mass Fill",
        "Overlay"           => "Overlay",
        "ShadowFill"        => "Shadow Fill",
        "ShadowOpacity"     => "Opacity",
        "ShadowStroke"      => "Stroke",
        "ShadowStrokeWeight" => "Weight",
        _                   => ctrl.Label,
    };

    /// <summary>
    /// Returns a compact widget bound to one node parameter, or null for unknown types. The initial
    /// value is loaded only when both the node id and the parameter are set.
    /// </summary>
    private Control? BuildToolbarWidget(FormControl ctrl, string? nodeId)
    {
        var width = ToolbarWidth(ctrl);
        // A minimal binding key holding only the node id and parameter, shared by the change
        // handler of whichever widget is built.
        var bound = new FormControl { NodeId = nodeId, Parameter = ctrl.Parameter };
        switch (ctrl.Type)
        {
            case "TextBox":
            {
                var tb = new TextBox
                {
                    Font = ShellTheme.Paragraph,
                    ToolTip = ctrl.Label,
                };
                if (nodeId is not null && ctrl.Parameter is not null)
                    tb.Text = _bridge.GetParameterString(nodeId, ctrl.Parameter, "") ?? "";
                // The handler is attached after the initial text is set, so loading the stored
                // value does not write it straight back; the other widget types follow the same
                // order.
                tb.TextChanged += (_, _) => _bridge.SetParameter(bound, tb.Text);
                return tb;
            }
            case "NumberBox":
            {
                // Without Min or Max the stepper is unbounded; the step defaults to 1 and decimal
                // places to 0.
                var ns = new NumericStepper
                {
                    MinValue = ctrl.Min ?? double.MinValue,
                    MaxValue = ctrl.Max ?? double.MaxValue,
                    Increment = ctrl.Step ?? 1,
                    DecimalPlaces = ctrl.Decimals ?? 0,
                    Font = ShellTheme.Paragraph,
                    ToolTip = ctrl.Label,
                };
                if (nodeId is not null && ctrl.Parameter is not null)
                    ns.Value = _bridge.GetParameterDouble(nodeId, ctrl.Parameter, 0);
                ns.ValueChanged += (_, _) => _bridge.SetParameter(bound, ns.Value);
                return ns;
            }
            case "CheckBox":
            {
                var cb = new CheckBox { ToolTip = ctrl.Label };
                if (nodeId is not null && ctrl.Parameter is not null)
                {
                    var raw = (_bridge.GetParameterString(nodeId, ctrl.Parameter, "") ?? "").Trim();
                    // Only "true" in any letter case, or "1", counts as checked; every other
                    // stored value leaves the box unchecked.
                    cb.Checked = raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1";
                }
                // Checked is nullable, and an indeterminate state is written as false.
                cb.CheckedChanged += (_, _) => _bridge.SetParameter(bound, cb.Checked ?? false);
                return cb;
            }
            case "ColorPicker":
            {
                var picker = new ColorPicker { ToolTip = ctrl.Label };
                if (nodeId is not null && ctrl.Parameter is not null)
                {
                    // The "#000000" fallback applies only to a null result; an empty string still
                    // reaches HexToEtoColor, which turns it into black.
                    var hex = _bridge.GetParameterString(nodeId, ctrl.Parameter, "") ?? "#000000";
                    picker.Value = HexToEtoColor(hex);
                }
                picker.ValueChanged += (_, _) => _bridge.SetParameter(bound, EtoColorToHex(picker.Value));
                return picker;
            }
            case "DropDown":
            {
                var dd = new DropDown { Font = ShellTheme.Paragraph, ToolTip = ctrl.Label };
                // Options are added as plain strings before the stored value is selected.
                if (ctrl.Options is not null) foreach (var opt in ctrl.Options) dd.Items.Add(opt);
                if (nodeId is not null && ctrl.Parameter is not null)
                    dd.SelectedKey = _bridge.GetParameterString(nodeId, ctrl.Parameter, "") ?? "";
                dd.SelectedKeyChanged += (_, _) => _bridge.SetParameter(bound, dd.SelectedKey ?? "");
                return dd;
            }
            case "ObjectPicker":
            {
                // Compact button labeled "G" — picks Rhino geometry, writes GUIDs.
                var btn = new Button { Text = "G", Font = ShellTheme.Paragraph, ToolTip = "Set geometry" };
                // Stores the picked ids as a JSON array of strings; cancelling the pick leaves the
                // parameter unchanged.
                btn.Click += (_, _) =>
                {
                    var selectedIds = Aperture.NodeGraph.Shell.Widgets.ControlFactory.PickGeometry("Set geometry for this layer");
                    if (selectedIds is null) return;
                    var json = JsonSerializer.Serialize(selectedIds.Select(g => g.ToString()).ToList());
                    _bridge.SetParameter(bound, json);
                };
                return btn;
            }
        }
        // Reached for any Type not handled above; PlaceCol then places only the label for that
        // slot.
        return null;
    }

    private static Eto.Drawing.Color HexToEtoColor(string hex)
    {
        // Accepts "RRGGBB" with or without leading '#' characters, for example "#FF8000" gives
        // 255, 128, 0. Any other length or a non-hex digit gives black.
        if (string.IsNullOrEmpty(hex)) return Eto.Drawing.Colors.Black;
        try
        {
            var s = hex.TrimStart('#');
            if (s.Length == 6)
            {
                byte r = Convert.ToByte(s[..2], 16), g = Convert.ToByte(s[2..4], 16), b = Convert.ToByte(s[4..6], 16);
                return Eto.Drawing.Color.FromArgb(r, g, b);
            }
        }
        catch { }
        return Eto.Drawing.Colors.Black;
    }

    /// <summary>
    /// Writes two upper-case hex digits per channel and drops alpha; for example, channels 255,
    /// 128, 0 become "#FF8000".
    /// </summary>
    private static string EtoColorToHex(Eto.Drawing.Color c)
        => $"#{c.Rb:X2}{c.Gb:X2}{c.Bb:X2}";

    /// <summary>Pick a column width. Ensures Name fits without wrapping, DropDowns stay compact, etc.</summary>
    private static int ToolbarWidth(FormControl ctrl) => ctrl.Parameter switch
    {
        "Name"               => 120,        // wider for layer names like "Diamond Tacos"
        "MassIds"            => 26,         // tiny geometry pick button
        "MassFill"           => 38,         // compact color swatch
        "Overlay"            => 50,
        "ShadowFill"         => 38,
        "ShadowOpacity"      => 60,
        "ShadowStroke"       => 38,
        "ShadowStrokeWeight" => 60,
        _ => ctrl.Type switch
        {
            "TextBox"      => 80,
            "ObjectPicker" => 26,
            "ColorPicker"  => 32,
            "NumberBox"    => 50,
            "CheckBox"     => 24,
            "DropDown"     => 80,
            _              => 60,
        }
    };


    // ── Repeatable (items stored as JSON on one parameter) ────────────

    private Control BuildRepeatableSection(FormSection section)
    {
        // The section is drawn as a plain card unless it has an item schema, a node id and a
        // parameter to store the items in.
        if (section.ItemSchema is null || section.NodeId is null || section.Parameter is null)
            return BuildDefaultSection(section);

        var raw = _bridge.GetParameterString(section.NodeId, section.Parameter, "[]");
        // This list is the single working copy of the items. Every card's closures change it in
        // place, and FlushAndSync sends the whole list back to the bridge.
        var items = DeserializeItems(raw);

        var itemStyle = section.ItemSchema?.Style;
        // The container is declared before RebuildContainer captures it and assigned before the
        // first call to it.
        StackLayout container = null!;

        // Every change writes the full item list, never just the item that changed.
        void FlushAndSync() =>
            _bridge.SetRepeatableItems(section.NodeId, section.Parameter, items);

        // Every card is rebuilt from index 0, so the index captured by each card matches its
        // position in the list after any add, remove or swap.
        void RebuildContainer()
        {
            container.Items.Clear();
            for (int i = 0; i < items.Count; i++)
                container.Items.Add(BuildRepeatableItemCard(section, i, items, RebuildContainer, FlushAndSync));
        }

        var addBtn = section.AddAction is not null ? new Button { Text = section.AddAction.Label, Font = ShellTheme.Paragraph } : null;
        container = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = itemStyle?.ItemSpacing ?? section.Style?.ItemSpacing ?? 4,
        };

        RebuildContainer();

        // Wrapper: description, items, add button
        var wrapper = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            Padding = new Padding(12, 8),
        };

        if (!string.IsNullOrEmpty(section.Description))
            wrapper.Items.Add(new Label
            {
                Text = section.Description,
                Font = ShellTheme.Paragraph,
                Wrap = WrapMode.Word,
                Width = section.Style?.Width ?? _schema.Style?.Width ?? 300,
            });
        wrapper.Items.Add(container);

        if (addBtn is not null)
        {
            // Appends a default item, redraws at once, and then writes the list, so the new card
            // appears and is saved in the same click.
            addBtn.Click += (_, _) =>
            {
                items.Add(MakeDefaultItem(section));
                RebuildContainer();
                FlushAndSync();
            };
            wrapper.Items.Add(addBtn);
        }

        return WrapInCard(section.Title, wrapper);
    }

    private static List<Dictionary<string, object?>> DeserializeItems(string json)
    {
        // Blank input, "[]", a JSON null or any parse failure, such as a top-level object, all
        // give a new empty list.
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return new();
        try
        {
            var parsed = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json);
            if (parsed is null) return new();
            // Loaded values stay as boxed JsonElement, while items created by MakeDefaultItem hold
            // plain values, so both kinds can appear in the same list.
            return parsed.Select(item => item.ToDictionary(kvp => kvp.Key, kvp => (object?)kvp.Value)).ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Fills each parameter with a per-type default and then overrides a few known parameters, but
    /// only if the item schema declares them; for example, ShadowOpacity becomes 80.0 whatever its
    /// Min is.
    /// </summary>
    private static Dictionary<string, object?> MakeDefaultItem(FormSection section)
    {
        var item = new Dictionary<string, object?>();
        // ItemSchema is known to be non-null, because BuildRepeatableSection returns early without
        // it.
        foreach (var ctrl in section.ItemSchema!.Controls)
        {
            if (ctrl.Parameter is null) continue;
            item[ctrl.Parameter] = ctrl.Type switch
            {
                "NumberBox"  => ctrl.Min ?? 0.0,
                "CheckBox"   => false,
                "ColorPicker"=> "#000000",
                _            => (object?)"",
            };
        }
        if (item.ContainsKey("Name")) item["Name"] = "New Layer";
        if (item.ContainsKey("MassFill")) item["MassFill"] = "#FFFFFF";
        if (item.ContainsKey("ShadowFill")) item["ShadowFill"] = "#000000";
        if (item.ContainsKey("ShadowOpacity")) item["ShadowOpacity"] = 80.0;
        if (item.ContainsKey("MassIds")) item["MassIds"] = new List<string>();
        return item;
    }

    private Control BuildRepeatableItemCard(FormSection section, int index,
        List<Dictionary<string, object?>> items, Action rebuildContainer, Action flush)
    {
        // The index must be within items; the only caller loops from 0 to Count - 1.
        var item = items[index];

        // Layout is compared case-insensitively, and any value other than "horizontal" gives the
        // vertical body.
        bool isHorizontal = section.ItemSchema!.Layout.Equals("horizontal", StringComparison.OrdinalIgnoreCase);
        Control itemBody;

        if (isHorizontal)
        {
            itemBody = BuildHorizontalItemBody(section, item, index, items, rebuildContainer, flush);
        }
        else
        {
            itemBody = BuildVerticalItemBody(section, item, index, items, rebuildContainer, flush);
        }

        if (isHorizontal)
        {
            // With ExpandContentWidth false, a wide row of columns keeps its width and scrolls
            // sideways instead of being squeezed.
            var scroller = new Scrollable
            {
                Content = itemBody,
                Border = BorderType.None,
                ExpandContentWidth = false,
            };
            return new GroupBox
            {
                Content = scroller,
                Padding = new Padding(3),
                BackgroundColor = ShellTheme.ItemCardBackground,
            };
        }

        return new Panel { Content = itemBody, BackgroundColor = ShellTheme.ItemCardBackground, Padding = new Padding(0) };
    }

    private Control BuildVerticalItemBody(FormSection section, Dictionary<string, object?> item,
        int index, List<Dictionary<string, object?>> items, Action rebuildContainer, Action flush)
    {
        // Vertical layout: each item control stacked top-to-bottom, followed by the item's action row.
        var stack = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4, Padding = new Padding(8) };
        // Each control receives the item dictionary itself, which is the same object held in
        // items, so whatever is written into it is part of what flush sends to the bridge.
        foreach (var ctrl in section.ItemSchema!.Controls)
        {
            if (ctrl.Parameter is null) continue;
            var built = ControlFactory.BuildForRepeatableItem(ctrl, item, () => flush(), false);
            if (built is not null) stack.Items.Add(built);
        }

        // The item's action buttons are placed last, below every control.
        stack.Items.Add(BuildItemActionRow(section, index, items, rebuildContainer, flush));
        return stack;
    }

    // Horizontal layout: controls are grouped by their Group field (or Id), and each group
    // renders as one column with labels above the controls.
    private Control BuildHorizontalItemBody(FormSection section, Dictionary<string, object?> item,
        int index, List<Dictionary<string, object?>> items, Action rebuildContainer, Action flush)
    {
        // Collect controls into logical groups first (using FormControl.Group), keeping their order.
        var columnGroups = new List<(string Key, List<FormControl> Members)>();
        // Each key maps to the same list object held in columnGroups, so adding to a bucket grows
        // its column. For example, controls A (Group "fill"), B (Id "b") and C (Group "fill") give
        // columns fill [A, C] and b [B], in first-seen order.
        var groupIndex = new Dictionary<string, List<FormControl>>();

        foreach (var ctrl in section.ItemSchema!.Controls)
        {
            if (ctrl.Parameter is null) continue;
            // A control with no Group becomes a column of its own, keyed by its Id.
            var key = ctrl.Group ?? ctrl.Id;
            if (!groupIndex.TryGetValue(key, out var bucket))
            {
                bucket = new List<FormControl>();
                groupIndex[key] = bucket;
                columnGroups.Add((key, bucket));
            }
            bucket.Add(ctrl);
        }

        var itemStyle = section.ItemSchema?.Style;
        var groupLayout = new StackLayout { Orientation = Orientation.Horizontal,
            Spacing = itemStyle?.GroupSpacing ?? 10,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Padding(itemStyle?.ItemPadding ?? 3) };

        foreach (var (key, members) in columnGroups)
        {
            // Each group is a StackLayout with Vertical orientation → label above control.
            var col = new StackLayout { Orientation = Orientation.Vertical, Spacing = 1, VerticalContentAlignment = VerticalAlignment.Top };
            foreach (var mm in members)
            {
                // CheckBox gets no separate label
                if (mm.Type != "CheckBox")
                {
                    // Every type except CheckBox gets a "Label:" line above its control.
                    col.Items.Add(new Label { Text = (mm.Label) + ":", Font = ShellTheme.Paragraph });
                }
                var built = ControlFactory.BuildForRepeatableItem(mm, item, () => flush(), true);
                if (built is not null) col.Items.Add(new StackLayoutItem(built, HorizontalAlignment.Stretch));
            }
            groupLayout.Items.Add(col);
        }

        // The action buttons form the last column, to the right of all the groups.
        groupLayout.Items.Add(BuildItemActionRow(section, index, items, rebuildContainer, flush));
        return groupLayout;
    }

    private Control BuildItemActionRow(FormSection section, int index,
        List<Dictionary<string, object?>> items, Action rebuildContainer, Action flush)
    {
        // With no item actions, an empty panel keeps the layout slot.
        if (!section.ItemSchema!.Actions.Any())
            return new Panel(); // extremely defensive

        var actionRow = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, VerticalContentAlignment = VerticalAlignment.Top };
        foreach (var action in section.ItemSchema.Actions)
        {
            // Each button's closure works on this card's position at build time, which the full
            // rebuild after every change keeps accurate.
            var capturedIndex = index; // already local via param — but explicit is safer
            var btn = new Button
            {
                Text = action.Label,
                Width = 30,
                Font = ShellTheme.Paragraph,
            };
            btn.Click += (_, _) =>
            {
                // Unknown intents do nothing. Each intent checks its bounds before changing the
                // list; for example, with 3 items, "reorder-down" at index 2 stops because 2 >= 2,
                // and "reorder-up" at index 1 swaps items 0 and 1.
                switch (action.Intent)
                {
                    case "remove-item":
                        if (capturedIndex >= items.Count) break;
                        items.RemoveAt(capturedIndex);
                        // The list is redrawn before it is flushed, so the UI shows the change
                        // even if the write through the bridge is slow.
                        rebuildContainer();
                        flush();
                        break;
                    case "reorder-up":
                        if (capturedIndex <= 0) break;  // already at top
                        (items[capturedIndex - 1], items[capturedIndex]) = (items[capturedIndex], items[capturedIndex - 1]);
                        rebuildContainer();
                        flush();
                        break;
                    case "reorder-down":
                        if (capturedIndex >= items.Count - 1) break;  // already at bottom
                        (items[capturedIndex], items[capturedIndex + 1]) = (items[capturedIndex + 1], items[capturedIndex]);
                        rebuildContainer();
                        flush();
                        break;
                }
            };
            actionRow.Items.Add(btn);
        }
        return actionRow;
    }

    // ── Standard sections (plain card) ───────────────────────────────

    private Control BuildDefaultSection(FormSection section)
    {
        // Section controls and actions in a titled card with a separator below.
        var body = BuildSectionBody(section);
        return WrapInCard(section.Title, body);
    }

    /// <summary>
    /// Starts expanded, and unlike the default card it has no card background or separator line.
    /// </summary>
    private Control BuildCollapsibleSection(FormSection section)
    {
        var body = BuildSectionBody(section);
        var collapsed = false;

        var header = new Label
        {
            Text = $"▼  {section.Title}",
            Font = ShellTheme.Bold,
            TextColor = ShellTheme.HeaderText,
        };

        // Wrap body in a Panel so it can be hidden when collapsed.
        var bodyWrapper = new Panel { Content = body };

        // A mouse press on the header toggles the body; ▼ marks the expanded state and ► the
        // collapsed one.
        header.MouseDown += (_, _) =>
        {
            collapsed = !collapsed;
            header.Text = $"{(collapsed ? "►" : "▼")}  {section.Title}";
            bodyWrapper.Visible = !collapsed;
        };

        var wrapper = new StackLayout { Orientation = Orientation.Vertical, Spacing = 0 };
        wrapper.Items.Add(new Panel { Content = header, Padding = new Padding(12, 8, 12, 4), BackgroundColor = ShellTheme.GroupBackground });
        wrapper.Items.Add(bodyWrapper);
        return wrapper;
    }

    // ── Columns (recursive) ───────────────────────────────────────────

    private Control BuildColumnsSection(FormSection section)
    {
        // A columns section with no children is drawn as a plain card of its own controls.
        if (section.Children is null || section.Children.Count == 0)
            return BuildDefaultSection(section);

        // Section ids must be unique here, because ToDictionary throws on a duplicate key.
        var lookup = _schema.Sections.ToDictionary(s => s.Id);
        var row = new TableRow();
        foreach (var childId in section.Children)
        {
            // Child ids with no matching section are skipped without any message.
            if (lookup.TryGetValue(childId, out var child))
            {
                // Each column cell: card (header bar + body in a single panel) wrapped in a Table.
                // Zero table spacing means children here fill the cell exactly.
                var cellBody = BuildSectionBody(child);
                // The child's Type is not consulted: its controls and actions are built as a plain
                // body, and the header is added below.
                var cardWrapper = new Panel { Content = cellBody, BackgroundColor = ShellTheme.GroupBackground };
                var cardLayout = new TableLayout { Spacing = Size.Empty };
                cardLayout.Rows.Add(new TableRow(new TableCell(new Panel
                {
                    Content = new Label { Text = child.Title, Font = ShellTheme.Bold, TextColor = ShellTheme.HeaderText },
                    Padding = new Padding(12, 8, 12, 4),
                    BackgroundColor = ShellTheme.GroupBackground,
                }, false)) { ScaleHeight = false });
                // The body row takes any extra height while the header keeps its natural height,
                // so cells of different heights line up at the top.
                cardLayout.Rows.Add(new TableRow(new TableCell(cardWrapper, false)) { ScaleHeight = true });
                // The child's ScaleWidth decides whether its column gets a share of any extra
                // width.
                row.Cells.Add(new TableCell(cardLayout, child.ScaleWidth));
            }
        }

        // Spacing comes from the section style, then the schema style, and is otherwise 5.
        int spacing = section.Style?.Spacing ?? _schema.Style?.Spacing ?? 5;
        return new TableLayout { Spacing = new Size(spacing, spacing), Rows = { row } };
    }

    // ── Section body (shared) ─────────────────────────────────────────

    private Control BuildSectionBody(FormSection section)
    {
        // Defaults are spacing 6 and padding 12 horizontally by 8 vertically; a single Padding
        // value sets both directions.
        var sStyle = section.Style;
        var stack = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = sStyle?.Spacing ?? 6,
            Padding = new Padding(sStyle?.Padding ?? 12, sStyle?.Padding ?? 8),
        };

        // Apply style overrides — set static properties on ControlFactory before building controls
        int? labelW = sStyle?.LabelWidth ?? _schema.Style?.LabelWidth;
        // The static width is not reset afterwards, so a later section with no label width of its
        // own or from the schema uses whatever width was set last.
        if (labelW.HasValue) ControlFactory.DefaultLabelWidth = labelW.Value;

        if (!string.IsNullOrEmpty(section.Description))
            stack.Items.Add(new Label
            {
                Text = section.Description,
                Font = ShellTheme.Paragraph,
                Wrap = WrapMode.Word,
                Width = sStyle?.Width ?? _schema.Style?.Width ?? 300,
            });

        // Each control is built with the current bridge, and a null result from the factory is
        // left out.
        foreach (var ctrl in section.Controls)
        {
            var built = ControlFactory.Build(ctrl, _bridge);
            if (built != null) stack.Items.Add(built);
        }

        if (section.Actions.Any())
            stack.Items.Add(BuildActionRow(section.Actions, padded: false));

        return stack;
    }

    // ── License header section ───────────────────────────────────────

    private Control BuildLicenseHeaderSection(FormSection section)
    {
        // The "Sign In" button opens the activation URL in the default browser, then re-runs the gate node.
        string gateNodeId = _schema.LicenseGate?.NodeId ?? "";

        // Shows this placeholder until the first UpdateLicenseUi call replaces it with the gate
        // node's StatusText.
        var statusLabel = new Label
        {
            Text = "Checking license…",
            TextColor = ShellTheme.MutedText,
            Font = ShellTheme.Paragraph,
        };

        // All three buttons start hidden; UpdateLicenseUi shows them from the gate node's boolean
        // outputs.
        var actionBtn = new Button { Text = "Sign In", Visible = false };
        var signOutBtn = new Button { Text = "Sign Out", Visible = false };
        var eulaBtn = new Button { Text = "Accept EULA", Visible = false };

        actionBtn.Click += (_, _) =>
        {
            // Reuses an existing activation URL and starts a new activation only when there is
            // none.
            var url = LicenseManager.ActivationUrl;
            if (string.IsNullOrEmpty(url))
            {
                // No activation URL yet — start a fresh activation.
                url = LicenseManager.StartActivation();
            }
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // UseShellExecute hands the URL to the operating system, which opens it in the
                    // default browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true,
                    });
                }
                catch { /* silent — don't break the dialog if the OS can't open a browser */ }
            }
            // Re-run the license gate node so its status refreshes.
            _bridge.TriggerExecute(gateNodeId);
        };

        signOutBtn.Click += (_, _) =>
        {
            // Signing out clears both the license and the locally stored EULA acceptance before
            // the gate node runs again.
            LicenseManager.SignOut();
            EulaManager.ClearLocal();
            _bridge.TriggerExecute(gateNodeId);
        };

        eulaBtn.Click += (_, _) =>
        {
            var ok = EulaDialog.Show();
            if (ok)
            {
                // Waits up to 5 seconds for the acceptance to finish, then runs the gate again
                // whether or not it has completed.
                Task.Run(() => EulaManager.AcceptAsync()).Wait(5000);
                _bridge.TriggerExecute(gateNodeId);
            }
        };

        // Refresh the UI whenever the graph executes.
        _bridge.GraphExecuted += UpdateLicenseUi;

        // Prime the UI once on the next idle.
        Eto.Forms.Application.Instance.AsyncInvoke(UpdateLicenseUi);

        // Order from left to right: status text, action button, EULA button, sign-out button.
        var headerLayout = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Padding(12, 8),
            VerticalContentAlignment = VerticalAlignment.Top,
            Items =
            {
                new StackLayoutItem(statusLabel),
                new StackLayoutItem(actionBtn),
                new StackLayoutItem(eulaBtn),
                new StackLayoutItem(signOutBtn),
            },
        };

        return WrapInCard("License", headerLayout);

        // A local function declared after the return can still be used above, both as the
        // GraphExecuted handler and for the first update. Invoke moves each update onto the UI
        // thread. A flag counts only if the output is a boxed true; a missing or non-bool output
        // hides the button.
        void UpdateLicenseUi() => Eto.Forms.Application.Instance.Invoke(() =>
        {
            statusLabel.Text = (_bridge.GetOutput(gateNodeId, "StatusText") as string) ?? "Checking…";
            actionBtn.Text = (_bridge.GetOutput(gateNodeId, "ActionLabel") as string) ?? "";
            actionBtn.Visible = _bridge.GetOutput(gateNodeId, "ShowAction") is true;
            signOutBtn.Visible = _bridge.GetOutput(gateNodeId, "ShowSignOut") is true;
            eulaBtn.Visible = _bridge.GetOutput(gateNodeId, "ShowEula") is true;
        });
    }
}
