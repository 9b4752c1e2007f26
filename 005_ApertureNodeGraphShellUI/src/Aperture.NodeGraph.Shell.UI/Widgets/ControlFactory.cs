/*
 * Builds the Eto widgets for a node-graph form from FormControl and FormAction descriptions and
 * binds each one to a FormBridge. Build picks a builder from the control's Type string, applies
 * ApplyEnableWhen, then wraps the widget in a label row or in padding. BuildForRepeatableItem does
 * the same for widgets that edit a plain dictionary item and report through an onChange callback
 * instead of the bridge. Live widgets read their starting value from the bridge, send user edits
 * back through SetParameter or SetNodeParameters, and re-read on every GraphExecuted event,
 * marshalled to the UI thread with Application.Instance.Invoke. Local suppress flags keep those
 * programmatic refreshes from being written straight back to the graph.
 */
using System.Globalization;
using Aperture.NodeGraph.Shell.Models;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Aperture.NodeGraph.Core.Progress;

namespace Aperture.NodeGraph.Shell.Widgets;

/// <summary>
/// Stateless apart from DefaultLabelWidth: every builder keeps its per-widget state in closures
/// captured by the event handlers it attaches, and those handlers stay subscribed to the bridge.
/// </summary>
public static class ControlFactory
{
    // ── ProgressBar (display-only) ───────────────────────────────────

    private static Control BuildProgressBar(FormControl control, FormBridge bridge)
    {
        // The bar runs from 0 to 100, so a node output in the 0..1 range maps onto it as a
        // percentage.
        var bar = new Eto.Forms.ProgressBar { MinValue = 0, MaxValue = 100, Value = 0, Width = 200 };
        // Without both a node and an output port there is nothing to follow, so the bar stays at
        // zero and no GraphExecuted handler is attached.
        if (control.OutputPort != null && control.NodeId != null)
        {
            void Refresh()
            {
                // GraphExecuted may be raised off the UI thread, so the bar is read and set inside
                // Invoke.
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    var val = bridge.GetOutput(control.NodeId!, control.OutputPort!);
                    // Only a double output moves the bar, and the cast truncates: 0.456 becomes
                    // 45. Any other type, including null, leaves the last value in place.
                    if (val is double d) bar.Value = (int)(d * 100);
                });
            }

            bridge.GraphExecuted += Refresh;
            // Called once at build time so the bar shows the current output before the next graph
            // run.
            Refresh();
        }
        return bar;
    }

    // ── Action button ────────────────────────────────────────────────

    public static Control BuildActionButton(FormAction action, FormBridge bridge, FormSchema schema)
    {
        // An action that names a progress node gets the composite button, bar and Cancel layout
        // instead of a plain button.
        if (action.ProgressNodeId != null)
            return BuildProgressAction(action, bridge, schema);

        var btn = new Button { Text = action.Label, Font = ShellTheme.Paragraph };
        ApplyButtonStyle(btn, action.Style);

        if (action.Toggle)
        {
            // Toggle actions flip a parameter through the bridge; all other actions trigger
            // execution of the action's trigger node.
            btn.Click += (_, _) => bridge.ToggleParameter(action);
        }
        else
        {
            btn.Click += (_, _) => bridge.TriggerExecute(action.TriggerNodeId);
        }

        // Gating applies only when the action opts in and the schema defines a gate, and it is
        // rechecked after every graph run because GetCanExecute may change as the graph produces
        // new outputs.
        if (action.LicenseGated && schema.LicenseGate != null)
        {
            void RefreshEnabled() => Eto.Forms.Application.Instance.Invoke(() =>
                btn.Enabled = bridge.GetCanExecute(schema.LicenseGate));

            bridge.GraphExecuted += RefreshEnabled;
            RefreshEnabled();
        }

        if (action.VisibleNodeId != null && action.VisiblePort != null)
        {
            void RefreshVisibility() => Eto.Forms.Application.Instance.Invoke(() =>
            {
                var val = bridge.GetOutput(action.VisibleNodeId!, action.VisiblePort!);
                // Visibility follows a boolean output, which may arrive as a CLR bool or as a
                // JsonElement. Anything else, including null, a missing value or a JSON string
                // such as "false", keeps the button visible.
                bool show = val switch
                {
                    bool b => b,
                    System.Text.Json.JsonElement jel => jel.ValueKind == System.Text.Json.JsonValueKind.True,
                    _ => true,
                };
                // Visible is assigned only when it changes, so a graph run that leaves the flag
                // unchanged does not touch the layout.
                if (btn.Visible != show) btn.Visible = show;
            });

            bridge.GraphExecuted += RefreshVisibility;
            // The first call sets visibility from the current output; after that each
            // GraphExecuted repeats it.
            RefreshVisibility();
        }

        return btn;
    }

    /// <summary>
    /// Build a button with an inline progress bar and cancel button.
    /// </summary>
    private static Control BuildProgressAction(FormAction action, FormBridge bridge, FormSchema schema)
    {
        // Four widgets share this closure: the trigger button, a bar and Cancel button shown only
        // while a run is active, and a status label that stays visible after the run with the
        // final counts.
        var btn = new Button { Text = action.Label, Font = ShellTheme.Paragraph };
        var bar = new Eto.Forms.ProgressBar { MinValue = 0, MaxValue = 100, Value = 0, Visible = false };
        var cancelBtn = new Button { Text = "Cancel", Visible = false, Font = ShellTheme.Paragraph };
        var statusLabel = new Label { Text = "", Visible = false, TextColor = ShellTheme.MutedText, Font = ShellTheme.Paragraph };

        ApplyButtonStyle(btn, action.Style);

        // Cancel only sets the shared NodeProgressState cancel request; the running execution has
        // to notice it, and this button keeps no state of its own.
        cancelBtn.Click += (_, _) => NodeProgressState.RequestCancel();

        // The handler is async, so the UI thread is released during the await while the bar and
        // counters keep updating through the progress callback.
        btn.Click += async (_, _) =>
        {
            bar.Value = 0;
            bar.Visible = true;
            cancelBtn.Visible = true;
            statusLabel.Text = "Starting…";
            statusLabel.Visible = true;
            // Disabling the button during the run keeps a second click from starting another run
            // on the same shared progress state.
            btn.Enabled = false;

            // Hook progress updates to the bar while the trigger runs
            var prevHandler = NodeProgressState.OnProgressChanged;
            // NodeProgressState holds a single static callback, so this run takes it over and
            // keeps the previous one in prevHandler to restore afterwards. The callback may fire
            // off the UI thread, hence the Invoke.
            NodeProgressState.OnProgressChanged = () => Eto.Forms.Application.Instance.Invoke(() =>
            {
                // Progress is treated as a 0..1 fraction and truncated to a whole percent, e.g.
                // 0.999 shows as 99.
                bar.Value = (int)(NodeProgressState.Progress * 100);
                statusLabel.Text = $"{NodeProgressState.CompletedItems} / {NodeProgressState.TotalItems}";
            });

            // The queued run goes on off the UI thread; the bar and Cancel stay up until it has finished.
            try
            {
                await bridge.TriggerExecuteAsync(action.TriggerNodeId);
            }
            finally
            {
                // The finally block restores the prior callback and resets the widgets even when
                // the awaited call throws, so a failed run never leaves the bar showing or the
                // button disabled.
                NodeProgressState.OnProgressChanged = prevHandler;
                bar.Visible = false;
                cancelBtn.Visible = false;
                btn.Enabled = true;
                // The final text is chosen by CancelRequested, and the item counts shown are those
                // reached when the run stopped, e.g. "Cancelled — 3 / 10".
                statusLabel.Text = NodeProgressState.CancelRequested
                    ? $"Cancelled — {NodeProgressState.CompletedItems} / {NodeProgressState.TotalItems}"
                    : $"Done — {NodeProgressState.CompletedItems} / {NodeProgressState.TotalItems}";
            }
        };

        // License gate
        if (action.LicenseGated && schema.LicenseGate != null)
        {
            // The progress variant also requires that no run is in progress, so a graph execution
            // finishing mid-run does not re-enable the button.
            void RefreshEnabled() =>
                Eto.Forms.Application.Instance.Invoke(() =>
                    btn.Enabled = !NodeProgressState.IsRunning && bridge.GetCanExecute(schema.LicenseGate));

            bridge.GraphExecuted += RefreshEnabled;
            RefreshEnabled();
        }

        // Status and Cancel share a row under the bar; both are hidden until the first click, and
        // the status label is the only part left visible afterwards.
        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { statusLabel, cancelBtn },
        };
        var col = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Items = { btn, bar, row },
        };
        return col;
    }

    /// <summary>
    /// Only "ghost" changes the look, by making the background transparent; "primary", null and any
    /// other string keep the platform default.
    /// </summary>
    private static void ApplyButtonStyle(Button btn, string? style)
    {
        switch (style)
        {
            case "primary":
                break;
            case "ghost":
                btn.BackgroundColor = Colors.Transparent;
                break;
        }
    }

    // ── City picker ─────────────────────────────────────────────────

    private static Control BuildCityPicker(FormControl control, FormBridge bridge)
    {
        // The node id is captured once, and every read and write for this picker goes through the
        // ...FollowingEdges bridge calls on it.
        var nodeId = control.NodeId;
        // Each entry is label, latitude, longitude and IANA time-zone id, and the array index is
        // the combo-box index, so items and entries must stay in the same order.
        var cities = new[]
        {
            ("Toronto, Canada", 43.6532, -79.3832, "America/Toronto"),
            ("New York, United States", 40.7128, -74.006, "America/New_York"),
            ("Chicago, United States", 41.8781, -87.6298, "America/Chicago"),
            ("Denver, United States", 39.7392, -104.9903, "America/Denver"),
            ("Los Angeles, United States", 34.0522, -118.2437, "America/Los_Angeles"),
            ("Phoenix, United States", 33.4484, -112.074, "America/Phoenix"),
            ("Vancouver, Canada", 49.2827, -123.1207, "America/Vancouver"),
            ("Mexico City, Mexico", 19.4326, -99.1332, "America/Mexico_City"),
            ("Bogotá, Colombia", 4.711, -74.0721, "America/Bogota"),
            ("Lima, Peru", -12.0464, -77.0428, "America/Lima"),
            ("São Paulo, Brazil", -23.5505, -46.6333, "America/Sao_Paulo"),
            ("Buenos Aires, Argentina", -34.6037, -58.3816, "America/Argentina/Buenos_Aires"),
            ("Santiago, Chile", -33.4489, -70.6693, "America/Santiago"),
            ("London, United Kingdom", 51.5074, -0.1278, "Europe/London"),
            ("Paris, France", 48.8566, 2.3522, "Europe/Paris"),
            ("Berlin, Germany", 52.52, 13.405, "Europe/Berlin"),
            ("Madrid, Spain", 40.4168, -3.7038, "Europe/Madrid"),
            ("Rome, Italy", 41.9028, 12.4964, "Europe/Rome"),
            ("Amsterdam, Netherlands", 52.3676, 4.9041, "Europe/Amsterdam"),
            ("Zurich, Switzerland", 47.3769, 8.5417, "Europe/Zurich"),
            ("Moscow, Russia", 55.7558, 37.6173, "Europe/Moscow"),
            ("Istanbul, Türkiye", 41.0082, 28.9784, "Europe/Istanbul"),
            ("Cairo, Egypt", 30.0444, 31.2357, "Africa/Cairo"),
            ("Johannesburg, South Africa", -26.2041, 28.0473, "Africa/Johannesburg"),
            ("Nairobi, Kenya", -1.2921, 36.8219, "Africa/Nairobi"),
            ("Dubai, United Arab Emirates", 25.2048, 55.2708, "Asia/Dubai"),
            ("Riyadh, Saudi Arabia", 24.7136, 46.6753, "Asia/Riyadh"),
            ("Karachi, Pakistan", 24.8607, 67.0011, "Asia/Karachi"),
            ("Delhi, India", 28.6139, 77.209, "Asia/Kolkata"),
            ("Bangkok, Thailand", 13.7563, 100.5018, "Asia/Bangkok"),
            ("Singapore, Singapore", 1.3521, 103.8198, "Asia/Singapore"),
            ("Jakarta, Indonesia", -6.2088, 106.8456, "Asia/Jakarta"),
            ("Hong Kong, Hong Kong SAR", 22.3193, 114.1694, "Asia/Hong_Kong"),
            ("Shanghai, China", 31.2304, 121.4737, "Asia/Shanghai"),
            ("Taipei, Taiwan", 25.033, 121.5654, "Asia/Taipei"),
            ("Seoul, South Korea", 37.5665, 126.978, "Asia/Seoul"),
            ("Tokyo, Japan", 35.6762, 139.6503, "Asia/Tokyo"),
            ("Sydney, Australia", -33.8688, 151.2093, "Australia/Sydney"),
            ("Melbourne, Australia", -37.8136, 144.9631, "Australia/Melbourne"),
            ("Auckland, New Zealand", -36.8485, 174.7633, "Pacific/Auckland"),
            ("Honolulu, United States", 21.3069, -157.8583, "Pacific/Honolulu")
        };

        var cb = new ComboBox { Width = control.Style?.Width ?? 200, AutoComplete = true, Font = ShellTheme.Paragraph };
        // Set while SyncUI writes to the combo box, so the SelectedIndexChanged handler ignores
        // those programmatic changes instead of sending the values back to the node.
        bool suppress = false;

        // Only labels go into the list; the coordinates and time zone are looked up again by index
        // when a selection is made.
        foreach (var (label, _, _, _) in cities)
            cb.Items.Add(label);

        void SyncUI()
        {
            suppress = true;
            try
            {
                // With an inverse enable-when node whose Value is true, the location comes from
                // elsewhere, so the box shows "Overridden" and the stored name is not shown.
                // ApplyEnableWhen disables the box in that same state.
                if (!string.IsNullOrEmpty(control.EnableWhenNodeId) && control.EnableWhenInverse
                    && bridge.GetParameterBool(control.EnableWhenNodeId, "Value", false))
                {
                    cb.Text = "Overridden";
                    // Returning from inside try still runs the finally block, so suppress is
                    // always cleared.
                    return;
                }

                var curName = bridge.GetParameterStringFollowingEdges(nodeId!, "Name", "");
                // The stored Name is matched to the table without regard to case, so "toronto,
                // canada" selects the first entry.
                int idx = Array.FindIndex(cities, c => string.Equals(c.Item1, curName, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    cb.SelectedIndex = idx;
                }
                else
                {
                    // A name that is not in the table is shown as free text with no selection, so
                    // a location set elsewhere stays readable.
                    cb.Text = curName;
                }
            }
            finally
            {
                suppress = false;
            }
        }

        // SyncUI is re-run after every graph execution so the box follows Name changes made
        // elsewhere in the graph.
        bridge.GraphExecuted += () => Eto.Forms.Application.Instance.Invoke(SyncUI);
        SyncUI();

        cb.SelectedIndexChanged += (_, _) =>
        {
            if (suppress) return;
            int i = cb.SelectedIndex;
            // Typed text that matches no item leaves SelectedIndex at -1, and this guard makes
            // such input write nothing.
            if (i < 0 || i >= cities.Length) return;
            var (label, lat, lon, tz) = cities[i];
            
            // All four values go in one call so name, coordinates and time zone are updated
            // together. For example, index 1 writes New York, 40.7128, -74.006 and
            // America/New_York.
            bridge.SetParametersFollowingEdges(nodeId!, new (string, object)[] { ("Name", label), ("Latitude", lat), ("Longitude", lon), ("TimeZoneId", tz) });
            
            if (!string.IsNullOrEmpty(control.EnableWhenNodeId) && control.EnableWhenInverse)
            {
                // Choosing a city clears the override flag, which re-enables the box through
                // ApplyEnableWhen on the next refresh and makes the picked city the active
                // location.
                bridge.SetNodeParameters(control.EnableWhenNodeId, new (string, object)[] { ("Value", false) });
            }
        };

        return cb;
    }

    // ── Control builders ─────────────────────────────────────────────

    /// <summary>
    /// Default width of the shared label column.
    /// </summary>
    public static int DefaultLabelWidth = 110;

    public static Control? Build(FormControl control, FormBridge bridge)
    {
// Unknown or missing Type strings give null, and Build then returns null, so the caller can skip
// controls it cannot render.
Control? widget = control.Type switch
        {
            "TextBox"           => BuildTextBox(control, bridge),
            "NumberBox"         => BuildNumberBox(control, bridge),
            "Slider"            => BuildSlider(control, bridge),
            "CheckBox"          => BuildCheckBox(control, bridge),
            "DropDown"          => BuildDropDown(control, bridge),
            "ColorPicker"       => BuildColorPicker(control, bridge),
            "FolderPicker"      => BuildFolderPicker(control, bridge),
            "FilePicker"        => BuildFilePicker(control, bridge),
            "TextLabel"         => BuildTextLabel(control, bridge),
            "DateList"          => BuildDateList(control, bridge),
            "ObjectPicker"      => BuildObjectPicker(control, bridge),
            "CityPicker"        => BuildCityPicker(control, bridge),
            "TimeList"          => BuildTimeList(control, bridge),
            "ProgressBar"       => BuildProgressBar(control, bridge),
            "DisplayModeDropDown" => BuildDisplayModeDropDown(control, bridge),
            _                   => null,
        };

        if (widget == null)
            return null;

        // Visual gating: enable the control only while the named boolean
        // node's Value is true (inverted when enableWhenInverse is set).
        ApplyEnableWhen(widget, control, bridge);

        // These controls draw their own label, so wrap with padding only
        if (control.Type == "CheckBox" || control.Type == "TextLabel" || control.Type == "TimeList" || control.Type == "DateList")
            return WrapWithPadding(widget);

        return WrapWithLabel(control.Label, widget);
    }

    /// <summary>
    /// If the control declares <c>enableWhenNodeId</c>, subscribe to
    /// GraphExecuted and enable the widget only while that node's Value is true.
    /// Inverted when <c>enableWhenInverse</c> is set.
    /// </summary>
    private static void ApplyEnableWhen(Control widget, FormControl control, FormBridge bridge)
    {
        // Controls without an enable-when node are left enabled and get no GraphExecuted handler.
        if (string.IsNullOrEmpty(control.EnableWhenNodeId)) return;

        void Refresh()
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                // A missing parameter reads as false, so a non-inverted control starts disabled
                // and an inverted one starts enabled.
                bool val = bridge.GetParameterBool(control.EnableWhenNodeId!, "Value", false);
                // For example, with the node's Value true the widget is enabled normally and
                // disabled when inverted.
                widget.Enabled = control.EnableWhenInverse ? !val : val;
            });
        }

        bridge.GraphExecuted += Refresh;
        Refresh();
    }

    /// <summary>
    /// Build a widget bound to a per-item dictionary in a repeatable field.
    /// Returns null for unsupported types.
    /// </summary>
    public static Control? BuildForRepeatableItem(
        FormControl ctrl,
        Dictionary<string, object> item,
        Action onChange,
        bool skipLabel = false)
    {
        // Repeatable widgets read and write item[ctrl.Parameter] directly, so a control without a
        // parameter name has nothing to bind to and yields null.
        if (ctrl.Parameter == null) return null;
Control? widget = ctrl.Type switch
        {
            "TextBox"           => BuildRepeatableTextBox(ctrl, item, onChange),
            "NumberBox"         => BuildRepeatableNumberBox(ctrl, item, onChange),
            "CheckBox"          => BuildRepeatableCheckBox(ctrl, item, onChange),
            "ColorPicker"       => BuildRepeatableColorPicker(ctrl, item, onChange),
            "ObjectPicker"      => BuildRepeatableObjectPicker(ctrl, item, onChange),
            _                   => null,
        };

        if (widget == null) return null;

        // A checkbox shows its own text, and skipLabel lets the caller lay out labels itself; both
        // cases get padding only.
        if (skipLabel || ctrl.Type == "CheckBox") return WrapWithPadding(widget);
        return WrapWithLabel(ctrl.Label, widget);
    }

    /// <summary>
    /// Returns "" for a missing key or null value; a JsonElement, as produced when items come from
    /// System.Text.Json, is read with GetString and other values with ToString.
    /// </summary>
    internal static string ItemString(Dictionary<string, object> item, string key)
    {
        if (!item.TryGetValue(key, out var raw)) return "";
        if (raw is System.Text.Json.JsonElement jel) return jel.GetString() ?? "";
        return raw?.ToString() ?? "";
    }

    /// <summary>
    /// Plain numeric types convert directly. A JsonElement number is read with TryGetDouble, and
    /// otherwise its raw text is parsed. Any other value is formatted and parsed with the invariant
    /// culture and NumberStyles.Any, so the string "1,000" gives 1000 and an unparsable value gives
    /// the fallback.
    /// </summary>
    internal static double ItemDouble(Dictionary<string, object> item, string key, double fallback = 0)
    {
        if (!item.TryGetValue(key, out var raw)) return fallback;
        return raw switch
        {
            double d => d,
            float f => f,
            int i => i,
            System.Text.Json.JsonElement jel => jel.TryGetDouble(out var d) ? d : double.TryParse(jel.GetRawText(), out var r) ? r : fallback,
            _ => double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : fallback,
        };
    }

    /// <summary>
    /// Only a real bool or a JsonElement of kind True counts as true; a missing key, null or the
    /// string "true" all read as false.
    /// </summary>
    internal static bool ItemBool(Dictionary<string, object> item, string key)
    {
        if (!item.TryGetValue(key, out var raw)) return false;
        return raw switch
        {
            bool b => b,
            System.Text.Json.JsonElement jel => jel.ValueKind == System.Text.Json.JsonValueKind.True,
            _ => false,
        };
    }

    // ── Shared label wrapper ─────────────────────────────────────────

    internal static Control WrapWithLabel(string labelText, Control content)
    {
        // Every labelled widget uses the same fixed-width label column, so inputs line up across
        // rows, and the content takes the remaining width.
        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        row.Items.Add(new Label { Text = labelText, Width = DefaultLabelWidth, Font = ShellTheme.Paragraph });
        row.Items.Add(new StackLayoutItem(content, expand: true));
        return row;
    }

    internal static Control WrapWithPadding(Control content)
    {
        // Adds two pixels above and below with no horizontal inset, keeping unlabelled widgets
        // spaced like labelled rows.
        return new Panel
        {
            Content = content,
            Padding = new Padding(0, 2)
        };
    }

    // ── Live widgets ─────────────────────────────────────────────────

    private static Control BuildNumberBox(FormControl control, FormBridge bridge)
    {
        // With no Min or Max the stepper spans the whole double range; the default step is 1 and
        // the default display is 2 decimal places.
        var stepper = new NumericStepper
        {
            MinValue      = control.Min  ?? double.MinValue,
            MaxValue      = control.Max  ?? double.MaxValue,
            Increment     = control.Step ?? 1,
            DecimalPlaces = control.Decimals ?? 2,
            Width         = control.Style?.Width ?? 120,
            Font          = ShellTheme.Paragraph,
        };

        // Load current value from graph if bound.
        bool suppressNext = false;
        // The initial value is set while suppressNext is true and before ValueChanged is attached,
        // so loading from the graph never sends the same value back as an edit.
        if (control.NodeId != null && control.Parameter != null)
        {
            suppressNext = true;
            stepper.Value = bridge.GetParameterDouble(control.NodeId, control.Parameter);
            suppressNext = false;
        }

        stepper.ValueChanged += (_, _) =>
        {
            if (suppressNext) return;
            // Every user change is sent at once through SetParameter, with no batching.
            bridge.SetParameter(control, stepper.Value);
        };

        // Sync from graph outputs.
        // Use OutputPort when explicitly declared, otherwise fall back to
        // reading the bound Parameter value.
        if (control.OutputPort != null)
        {
            bridge.GraphExecuted += () =>
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    var output = bridge.GetOutput(control.NodeId!, control.OutputPort!);
                    if (output is double d)
                    {
                        suppressNext = true;
                        stepper.Value = d;
                        suppressNext = false;
                    }
                });
            };
        }
        else if (control.NodeId != null && control.Parameter != null)
        {
            bridge.GraphExecuted += () =>
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    var v = bridge.GetParameterDouble(control.NodeId!, control.Parameter!);
                    // The 1e-9 tolerance skips writes when the only difference is rounding noise,
                    // so an unchanged parameter does not reset the stepper.
                    if (Math.Abs(v - stepper.Value) > 1e-9)
                    {
                        suppressNext = true;
                        stepper.Value = v;
                        suppressNext = false;
                    }
                });
            };
        }

        return stepper;
    }

    private static Control BuildSlider(FormControl control, FormBridge bridge)
    {
        // Bounds and step are truncated to ints because Slider works in whole numbers, e.g. a Min
        // of 0.5 becomes 0.
        int min = (int)(control.Min ?? 0);
        int max = (int)(control.Max ?? 100);
        int step = (int)(control.Step ?? 1);

        var slider = new Eto.Forms.Slider
        {
            MinValue = min,
            MaxValue = max,
            TickFrequency = step,
            Width = control.Style?.Width ?? 160,
        };

        var valueLabel = new Label { Width = 40 };
        // The handler updates the value label and sends the position as a double, so bound
        // parameters receive the same type as a NumberBox gives them.
        slider.ValueChanged += (_, _) =>
        {
            valueLabel.Text = slider.Value.ToString();
            bridge.SetParameter(control, (double)slider.Value);
        };

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Items = { slider, valueLabel },
        };
    }

    private static Control BuildRepeatableNumberBox(FormControl ctrl, Dictionary<string, object> item, Action onChange)
    {
        var stepper = new NumericStepper
        {
            MinValue      = ctrl.Min ?? double.MinValue,
            MaxValue      = ctrl.Max ?? double.MaxValue,
            Increment     = ctrl.Step ?? 1,
            DecimalPlaces = ctrl.Decimals ?? 2,
            Width         = 120,
        };
        // The item value is loaded before ValueChanged is attached, so building the row never
        // calls onChange. A missing key shows 0.
        stepper.Value = ItemDouble(item, ctrl.Parameter!);
        stepper.ValueChanged += (_, _) =>
        {
            // The dictionary is changed in place and stored as a double, then onChange tells the
            // owner that the item changed.
            item[ctrl.Parameter!] = stepper.Value;
            onChange();
        };
        return stepper;
    }

    // ── ObjectPicker ─────────────────────────────────────────────────

    private static Control BuildObjectPicker(FormControl control, FormBridge bridge)
    {
        var countLabel = new Label { Text = "0 objects", Font = ShellTheme.Paragraph };
        var pickBtn = new Button { Text = "Set Geometry", Font = ShellTheme.Paragraph };

        // PickGeometry blocks on the Rhino prompt and returns null when the user cancels, leaving
        // the stored ids as they were.
        pickBtn.Click += (_, _) =>
        {
            var ids = PickGeometry("Set geometry for this layer");
            if (ids == null) return;

            // The ids are stored as a JSON array of GUID strings, the same format RefreshCount
            // reads back.
            var json = System.Text.Json.JsonSerializer.Serialize(ids.Select(g => g.ToString()).ToList());
            bridge.SetParameter(control, json);
            Eto.Forms.Application.Instance.Invoke(() => RefreshCount(json, control, countLabel));
        };

        // Refresh the count whenever the graph runs so the label reflects the stored state.
        Action refresh = () => Eto.Forms.Application.Instance.Invoke(() =>
        {
            var current = bridge.GetParameterString(control.NodeId!, control.Parameter!, "[]");
            RefreshCount(current, control, countLabel);
        });
        bridge.GraphExecuted += refresh;

        // Initial count from current parameter
        var initial = bridge.GetParameterString(control.NodeId!, control.Parameter!, "[]");
        RefreshCount(initial, control, countLabel);

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { pickBtn, countLabel },
        };
    }

    /// <summary>
    /// Parse the stored GUID array and update the count label.
    /// </summary>
    private static void RefreshCount(string json, FormControl control, Label countLabel)
    {
        try
        {
            // An empty string, whitespace or a literal "[]" shows zero without trying to parse.
            if (string.IsNullOrWhiteSpace(json) || json == "[]")
            {
                countLabel.Text = "0 objects";
                return;
            }
            var ids = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
            countLabel.Text = $"{ids?.Count ?? 0} objects";
        }
        catch
        {
            // Text that is not a JSON string array, e.g. a single bare GUID, also shows zero
            // instead of throwing out of a UI handler.
            countLabel.Text = "0 objects";
        }
    }

    private static Control BuildRepeatableObjectPicker(
        FormControl ctrl, Dictionary<string, object> item, Action onChange)
    {
        var countLabel = new Label { Text = "0 objects", Font = ShellTheme.Paragraph };
        var pickBtn = new Button { Text = "Set Geometry", Font = ShellTheme.Paragraph };

        pickBtn.Click += (_, _) =>
        {
            var ids = PickGeometry("Set geometry for this layer");
            if (ids == null) return;

            // Repeatable items hold the picked ids as a List<string>, not as a JSON string like
            // the bound picker, and RefreshItemCount reads either.
            item[ctrl.Parameter!] = ids.Select(g => g.ToString()).ToList();
            onChange();
            Eto.Forms.Application.Instance.Invoke(() => RefreshItemCount(item, ctrl, countLabel));
        };

        // Initial count
        RefreshItemCount(item, ctrl, countLabel);

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { pickBtn, countLabel },
        };
    }

    private static void RefreshItemCount(Dictionary<string, object> item, FormControl ctrl, Label countLabel)
    {
        if (!item.TryGetValue(ctrl.Parameter!, out var val)) { countLabel.Text = "0 objects"; return; }

        // A List<string> comes from a pick in this widget, and a string may hold a JSON array; any
        // other type counts as zero.
        int count = val switch
        {
            List<string> list => list.Count,
            IEnumerable<object> enumerable => enumerable.Count(),
            string s => CountJsonArray(s),
            _ => 0,
        };
        countLabel.Text = $"{count} objects";
    }

    /// <summary>
    /// Returns 0 for null, empty or malformed JSON, so callers never see an exception.
    /// </summary>
    internal static int CountJsonArray(string json)
    {
        try
        {
            var doc = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
            return doc?.Count ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Prompt the user to pick mesh or brep objects with pre-select enabled.
    /// Clears the selection afterwards.
    /// </summary>
    internal static List<Guid>? PickGeometry(string prompt)
    {
        // Sets up a Rhino object prompt that takes meshes and breps, selects whole groups, allows
        // no sub-object picks and accepts objects already selected before the prompt.
        var go = new GetObject();
        go.SetCommandPrompt(prompt);
        go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep;
        go.GroupSelect = true;
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, false);

        // A minimum of 1 and a maximum of 0 means at least one object and no upper limit.
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Rhino.Commands.Result.Success) return null;

        // Empty ids are dropped, so the list holds only real object ids.
        var ids = go.Objects().Select(r => r.ObjectId).Where(id => id != Guid.Empty).ToList();
        var doc = RhinoDoc.ActiveDoc;
        // The selection is cleared and the views redrawn so the picked objects do not stay
        // highlighted after the prompt.
        doc?.Objects.UnselectAll();
        doc?.Views.Redraw();

        return ids;
    }

    private static Control BuildColorPicker(FormControl control, FormBridge bridge)
    {
        var cp = new ColorPicker();

        // Set initial value from the bound parameter (stored as "#RRGGBB").
        if (control.NodeId != null && control.Parameter != null)
        {
            var hex = bridge.GetParameterString(control.NodeId, control.Parameter);
            // Only values that start with "#" are parsed; anything else leaves the picker at its
            // default color.
            if (!string.IsNullOrEmpty(hex) && hex.StartsWith("#"))
            {
                try
                {
                    var h = hex[1..];
                    // Eight hex digits are read as AARRGGBB. Shorter values are left-padded to six
                    // digits and made opaque: "#FF8000" gives 0xFFFF8000, and "#ABC" is read as
                    // 000ABC.
                    int argb = h.Length == 8
                        ? int.Parse(h, System.Globalization.NumberStyles.HexNumber)
                        : unchecked((int)0xFF000000) | int.Parse(h.PadLeft(6, '0'), System.Globalization.NumberStyles.HexNumber);
                    cp.Value = Color.FromArgb(argb);
                }
                catch { /* ignore malformed hex */ }
            }
        }

        // Set while a graph refresh assigns the color, so the change is not sent back as a user
        // edit.
        bool suppress = false;
        cp.ValueChanged += (_, _) =>
        {
            if (suppress) return;
            var c = cp.Value;
            // Only red, green and blue are written, so alpha is dropped: an opaque orange becomes
            // "#FF8000".
            var hex = $"#{c.Rb:X2}{c.Gb:X2}{c.Bb:X2}";
            bridge.SetParameter(control, hex);
        };

        if (control.OutputPort != null)
        {
            bridge.GraphExecuted += () =>
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    var output = bridge.GetOutput(control.NodeId!, control.OutputPort!);
                    suppress = true;
                    // Output may be a "#..." hex string, parsed the same way as the initial value,
                    // or a System.Drawing.Color converted to an Eto color component by component.
                    if (output is string hex && hex.StartsWith("#"))
                    {
                        try
                        {
                            var h = hex[1..];
        int argb = h.Length == 8
                                ? int.Parse(h, System.Globalization.NumberStyles.HexNumber)
                                : unchecked((int)0xFF000000) | int.Parse(h.PadLeft(6, '0'), System.Globalization.NumberStyles.HexNumber);
                            cp.Value = Color.FromArgb(argb);
                        }
                        catch { }
                    }
                    else if (output is System.Drawing.Color dc)
                    {
                        cp.Value = Color.FromArgb(dc.A, dc.R, dc.G, dc.B);
                    }
                    // Reset after both branches, and also when the output is of neither type, so
                    // later user edits are sent again.
                    suppress = false;
                });
            };
        }

        return cp;
    }

    private static Control BuildFolderPicker(FormControl control, FormBridge bridge)
    {
        var tb = new TextBox { Width = control.Style?.Width ?? 150, Font = ShellTheme.Paragraph };

        if (control.NodeId != null && control.Parameter != null)
        {
            var cur = bridge.GetParameterString(control.NodeId, control.Parameter);
            // The text is loaded before TextChanged is attached, so showing the stored path does
            // not write it back.
            tb.Text = cur;
        }

        var doc = RhinoDoc.ActiveDoc;
        // The default folder is only shown as placeholder text: it is the document's folder plus
        // "shadowstudy" and is never written to the parameter.
        if (string.IsNullOrEmpty(tb.Text) && doc != null && !string.IsNullOrEmpty(doc.Path))
        {
            var defaultPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.Path)!, "shadowstudy");
            tb.PlaceholderText = defaultPath;
        }
        else if (string.IsNullOrEmpty(tb.Text))
        {
            tb.PlaceholderText = "Default: {doc folder}/shadowstudy";
        }

        var btn = new Button { Text = "…", Width = 30, Font = ShellTheme.Paragraph };
        btn.Click += (_, _) =>
        {
            var dlg = new SelectFolderDialog();
            // The dialog opens at the folder currently typed in, if there is one.
            if (!string.IsNullOrEmpty(tb.Text)) dlg.Directory = tb.Text;
            if (dlg.ShowDialog(null) == DialogResult.Ok)
            {
                tb.Text = dlg.Directory;
                bridge.SetParameter(control, dlg.Directory!);
            }
        };

        // Each keystroke is sent as a parameter change, so partly typed paths reach the graph as
        // well.
        tb.TextChanged += (_, _) =>
        {
            bridge.SetParameter(control, tb.Text);
        };

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Items = { new StackLayoutItem(tb, expand: true), btn }
        };
    }

    private static Control BuildFilePicker(FormControl control, FormBridge bridge)
    {
        var tb = new TextBox { Width = control.Style?.Width ?? 150, Font = ShellTheme.Paragraph };
        var btn = new Button { Text = "…", Width = 30, Font = ShellTheme.Paragraph };
        
        btn.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog();
            // The control's Filter is split on ';' into one "Files" filter with several
            // extensions.
            if (!string.IsNullOrEmpty(control.Filter)) dlg.Filters.Add(new FileFilter("Files", control.Filter.Split(';')));
            if (dlg.ShowDialog(null) == DialogResult.Ok)
            {
                tb.Text = dlg.FileName;
                bridge.SetParameter(control, dlg.FileName);
            }
        };

        tb.TextChanged += (_, _) =>
        {
            bridge.SetParameter(control, tb.Text);
        };

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Items = { new StackLayoutItem(tb, expand: true), btn }
        };
    }

    // ── Repeatable ColorPicker ──────────────────────────────────────

    private static Control BuildRepeatableColorPicker(
        FormControl ctrl, Dictionary<string, object> item, Action onChange)
    {
        var cp = new ColorPicker();
        // Colors in repeatable items use the same "#RRGGBB" or "#AARRGGBB" string format and
        // parsing rules as the bound color picker.
        var hex = ItemString(item, ctrl.Parameter!);
        if (!string.IsNullOrEmpty(hex) && hex.StartsWith("#"))
        {
            try
            {
                var h = hex[1..];
                int argb = h.Length == 8
                    ? int.Parse(h, System.Globalization.NumberStyles.HexNumber)
                    : unchecked((int)0xFF000000) | int.Parse(h.PadLeft(6, '0'), System.Globalization.NumberStyles.HexNumber);
                cp.Value = Color.FromArgb(argb);
            }
            catch { }
        }
        cp.ValueChanged += (_, _) =>
        {
            var c = cp.Value;
            // Alpha is dropped on write, the same as in the bound color picker.
            var h = $"#{c.Rb:X2}{c.Gb:X2}{c.Bb:X2}";
            item[ctrl.Parameter!] = h;
            onChange();
        };
        return cp;
    }

    // ── DateList ────────────────────────────────────────────────────

    private static Control BuildDateList(FormControl control, FormBridge bridge)
    {
        // The control's parameter holds the dates as one comma- or semicolon-separated string; the
        // list is rebuilt from that string after each change.
        var listContainer = new StackLayout { Spacing = 6 };
        var selectedIndex = 0;
        // Selection is reported to a node found downstream of this one through its "Value" port;
        // if none is found, selection stays local to the widget.
        var scheduleNodeId = bridge.FindDownstreamNode(control.NodeId!, "Value");
        var datePicker = new DateTimePicker { Mode = DateTimePickerMode.Date, Value = DateTime.Now.Date };
        var addBtn = new Button { Text = "Add Date", Font = ShellTheme.Paragraph };

        void SyncSelectedIndex()
        {
            if (scheduleNodeId == null) return;
            // The selected index, with -1 meaning no dates, is written as SelectedDateIndex on the
            // downstream node.
            bridge.SetNodeParameters(scheduleNodeId, new (string, object)[] { ("SelectedDateIndex", selectedIndex) });
        }

        string[] GetDates()
        {
            var csv = bridge.GetParameterString(control.NodeId!, control.Parameter!, "");
            // Entries are split on commas or semicolons and trimmed, and empty pieces are dropped:
            // "a; b,,c" gives three entries.
            return (csv ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .ToArray();
        }

        void RefreshList()
        {
            // Every refresh discards all cells and builds them again, so cells never hold stale
            // dates or stale highlights.
            listContainer.Items.Clear();
            var dates = GetDates();

            if (dates.Length == 0)
            {
                selectedIndex = -1;
                return;
            }

            // The index is clamped into range: with three dates and an index of 5 it becomes 2,
            // and after the list was empty, -1 becomes 0.
            if (selectedIndex >= dates.Length)
            {
                selectedIndex = dates.Length - 1;
            }

            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }

            for (int i = 0; i < dates.Length; i++)
            {
                var date = dates[i];
                var idx = i;
                bool isSelected = (i == selectedIndex);

                // Entries that DateTime.TryParse accepts are shown in the short date format of the
                // current culture; others are shown as stored.
                var dateLabel = new Label { Text = DateTime.TryParse(date, out var parsed) ? parsed.ToShortDateString() : date, VerticalAlignment = VerticalAlignment.Center, Font = ShellTheme.Paragraph };
                var removeBtn = new Button { Text = "✖", Width = 28 };
                removeBtn.Click += (_, _) =>
                {
                    // Remove and update
                    var existing = bridge.GetParameterString(control.NodeId!, control.Parameter!, "");
                    // Removal compares strings, so every entry equal to this date is dropped, and
                    // the rest are joined with commas even if they were separated by semicolons.
                    var newCsv = string.Join(",",
                        existing.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(d => d.Trim())
                                .Where(d => d != date));

                    bridge.SetParameter(control, newCsv);

                    // With two dates left and index 2 selected, the index drops to 1; with none
                    // left it becomes 0, and RefreshList then sets -1.
                    if (selectedIndex >= GetDates().Length)
                    {
                        selectedIndex = Math.Max(0, GetDates().Length - 1);
                    }

                    RefreshList();
                };

                var row = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    Items = { dateLabel, new StackLayoutItem(null, expand: true), removeBtn }
                };

                var cell = new Panel();
                cell.Cursor = Cursors.Pointer;
                cell.Content = new Panel
                {
                    Padding = new Padding(6),
                    BackgroundColor = isSelected ? ShellTheme.SelectionHighlight : Colors.Transparent,
                    Content = row,
                };

                // Clicking anywhere on a row other than the remove button selects it, reports the
                // index downstream and redraws so the highlight moves.
                cell.MouseDown += (_, _) =>
                {
                    if (selectedIndex != idx)
                    {
                        selectedIndex = idx;
                        SyncSelectedIndex();
                        RefreshList();
                    }
                };

                listContainer.Items.Add(cell);
            }
        }

        addBtn.Click += (_, _) =>
        {
            if (datePicker.Value == null) return;
            // Dates are stored as year-month-day, e.g. "2000-01-31", a format that
            // DateTime.TryParse accepts when the list is shown.
            var newDate = datePicker.Value.Value.ToString("yyyy-MM-dd");
            
            var existing = bridge.GetParameterString(control.NodeId!, control.Parameter!, "");
            // A date already in the list is ignored, so the same date is never stored twice from
            // this button.
            if (GetDates().Contains(newDate)) return;

            var newCsv = string.IsNullOrEmpty(existing) ? newDate : existing + "," + newDate;
            bridge.SetParameter(control, newCsv);

            // The added date goes last in the list, so it becomes the selection.
            selectedIndex = GetDates().Length - 1;
            SyncSelectedIndex();
            RefreshList();
        };

        // Listen to graph updates to refresh UI if modified elsewhere
        bridge.GraphExecuted += () => Eto.Forms.Application.Instance.Invoke(RefreshList);

        // Initial sync
        SyncSelectedIndex();
        RefreshList();

        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            Items =
            {
                new Label { Text = "List of Dates:", Font = ShellTheme.Bold },
                new Scrollable
                {
                    Border = BorderType.Line,
                    Content = listContainer,
                    Padding = new Padding(5)
                },
                datePicker,
                addBtn
            }
        };
    }

        // ── TimeList ────────────────────────────────────────────────────

    private static Control BuildTimeList(FormControl control, FormBridge bridge)
    {
        var timesContainer = new StackLayout { Spacing = 4 };
        // Range and interval are read once at build time from StartHour, EndHour and
        // IntervalMinutes, with defaults of 9, 17 and 60. After that the pickers and the Enter key
        // keep the local copies and the node in step.
        double startHour = bridge.GetParameterDouble(control.NodeId!, "StartHour", 9);
        double endHour = bridge.GetParameterDouble(control.NodeId!, "EndHour", 17);
        double interval = bridge.GetParameterDouble(control.NodeId!, "IntervalMinutes", 60);

        var startPicker = new DateTimePicker { Mode = DateTimePickerMode.Time, Font = ShellTheme.Paragraph };
        var endPicker = new DateTimePicker { Mode = DateTimePickerMode.Time, Font = ShellTheme.Paragraph };
        var intervalBox = new TextBox { Font = ShellTheme.Paragraph, Width = 60 };
        var selectedIndex = 0;

        // Sync from graph
        startPicker.Value = DateTime.Today.AddHours(startHour);
        endPicker.Value = DateTime.Today.AddHours(endHour);
        // The interval is shown as whole minutes; a stored 7.5 is displayed as "7".
        intervalBox.Text = ((int)interval).ToString();

        startPicker.ValueChanged += (_, _) =>
        {
            if (startPicker.Value == null) return;
            // Hours are kept as decimal fractions: 9:30 becomes 9.5.
            startHour = startPicker.Value.Value.Hour + (startPicker.Value.Value.Minute / 60.0);
            // An end earlier than the new start is moved up to the start, so the range is never
            // reversed; this handler writes only StartHour to the node.
            if (endHour < startHour)
            {
                endHour = startHour;
                endPicker.Value = startPicker.Value;
            }
            bridge.SetNodeParameters(control.NodeId!, new (string, object)[] { ("StartHour", startHour) });
            RefreshList();
        };

        endPicker.ValueChanged += (_, _) =>
        {
            if (endPicker.Value == null) return;
            endHour = endPicker.Value.Value.Hour + (endPicker.Value.Value.Minute / 60.0);
            if (endHour < startHour)
            {
                endHour = startHour;
                endPicker.Value = startPicker.Value;
            }
            bridge.SetNodeParameters(control.NodeId!, new (string, object)[] { ("EndHour", endHour) });
            RefreshList();
        };

        intervalBox.KeyDown += (_, e) =>
        {
            // The interval is committed only on Enter, and only positive numbers are accepted. The
            // node receives the value truncated to whole minutes.
            if (e.Key == Keys.Enter)
            {
                if (double.TryParse(intervalBox.Text, out double val) && val > 0)
                {
                    interval = val;
                    bridge.SetNodeParameters(control.NodeId!, new (string, object)[] { ("IntervalMinutes", (int)val) });
                    RefreshList();
                }
            }
        };

        void RefreshList()
        {
            timesContainer.Items.Clear();

            double current = startHour;
            // Minutes are converted to hours, so a 45-minute interval gives a step of 0.75.
            double step = interval / 60.0;
            if (step <= 0) step = 1;

            var timesList = new List<DateTime>();
            // The small tolerance keeps the end time in the list when repeated additions overshoot
            // it slightly. From 9 to 17 at 45 minutes there are 11 slots, ending at 16:30.
            while (current <= endHour + 1e-9)
            {
                // Each slot is rounded to whole minutes: 9.75 hours gives 585 minutes, which is
                // 9:45. The hour is capped at 23 so a DateTime can always be built.
                int total = (int)Math.Round(current * 60);
                int h = Math.Min(total / 60, 23);
                int m = total % 60;
                if (m > 59) m = 59;
                // Only the time of day matters; the fixed calendar date just makes the value valid
                // for ToShortTimeString.
                timesList.Add(new DateTime(2000, 1, 1, h, m, 0));
                current += step;
            }

            // A shorter range moves the selection to its last slot, e.g. index 10 becomes 3 when
            // only four slots remain.
            if (selectedIndex >= timesList.Count) selectedIndex = Math.Max(0, timesList.Count - 1);

            for (int i = 0; i < timesList.Count; i++)
            {
                var t = timesList[i];
                var idx = i;
                bool isSelected = (i == selectedIndex);

                var row = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    Items =
                    {
                        new StackLayoutItem(new Label { Text = t.ToShortTimeString(), VerticalAlignment = VerticalAlignment.Center, Font = ShellTheme.Paragraph }),
                        new StackLayoutItem(null, expand: true),
                    }
                };

                var cell = new Panel
                {
                    Cursor = Cursors.Pointer,
                    Content = new Panel
                    {
                        Padding = new Padding(1),
                        BackgroundColor = isSelected ? ShellTheme.SelectionHighlight : Colors.Transparent,
                        Content = row,
                    }
                };

                // The list is redrawn first and then SelectedTimeIndex is sent, so the highlight
                // moves even before the graph reacts.
                cell.MouseDown += (_, _) =>
                {
                    if (selectedIndex != idx)
                    {
                        selectedIndex = idx;
                        RefreshList();
                        bridge.SetNodeParameters(control.NodeId!, new (string, object)[] { ("SelectedTimeIndex", idx) });
                    }
                };

                timesContainer.Items.Add(cell);
            }
        }

        // Initial list
        RefreshList();

        var settings = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Items =
            {
                new Label { Text = "From:", Font = ShellTheme.Paragraph },
                startPicker,
                new Label { Text = "To:", Font = ShellTheme.Paragraph },
                endPicker,
                new Label { Text = "Interval (min):", Font = ShellTheme.Paragraph },
                intervalBox
            }
        };

        // Range settings sit on the left; the list of times on the right expands to fill the rest
        // of the row.
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items =
            {
                settings,
                new StackLayoutItem(
                    new Scrollable { Border = BorderType.Line, Content = timesContainer, Padding = new Padding(5) },
                    expand: true)
            }
        };
    }

    private static Control BuildCheckBox(FormControl control, FormBridge bridge)
    {
        var cb = new Eto.Forms.CheckBox { Text = control.Label, Font = ShellTheme.Paragraph };

        if (control.NodeId != null && control.Parameter != null)
        {
            var current = bridge.GetParameterString(control.NodeId, control.Parameter);
            // The parameter is read as a string, and only "true" in any letter case checks the
            // box.
            cb.Checked = current.Equals("true", StringComparison.OrdinalIgnoreCase) || current == "True";
        }

        // Set while a graph output is being shown, so that change is not sent back as a user
        // click.
        bool suppress = false;
        cb.CheckedChanged += (_, _) =>
        {
            if (suppress) return;
            // A null Checked state, possible with three-state boxes, is sent as false.
            bridge.SetParameter(control, cb.Checked ?? false);
        };

        if (control.OutputPort != null)
        {
            bridge.GraphExecuted += () =>
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    var output = bridge.GetOutput(control.NodeId!, control.OutputPort!);
                    suppress = true;
                    // Only a bool true output checks the box; null or any other type clears it.
                    cb.Checked = output is bool b && b;
                    suppress = false;
                });
            };
        }

        return cb;
    }

    private static Control BuildDropDown(FormControl control, FormBridge bridge)
    {
        var dd = new DropDown { Font = ShellTheme.Paragraph };
        // A width is applied only when the style gives a positive int; otherwise the drop-down
        // sizes itself.
        if (control.Style?.Width is int w && w > 0)
            dd.Width = w;
        foreach (var opt in control.Options ?? Enumerable.Empty<string>())
            dd.Items.Add(opt);

        if (control.NodeId != null && control.Parameter != null)
        {
            var current = bridge.GetParameterString(control.NodeId, control.Parameter);
            // The stored string is matched to the option text without regard to case; no match
            // leaves nothing selected.
            int idx = dd.Items.ToList().FindIndex(i => string.Equals(i.Text, current, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) dd.SelectedIndex = idx;
        }

        dd.SelectedValueChanged += (_, _) =>
        {
            var val = dd.SelectedValue?.ToString();
            bridge.SetParameter(control, val!);

            // Per-option parameter presets: when control.Presets is set, the
            // selected option's mapped parameters get written alongside the
            // main value so the downstream graph reacts.
            if (control.Presets != null && val != null
                && control.NodeId != null
                && control.Presets.TryGetValue(val, out var preset))
            {
                var pairs = preset.Select(kv => (kv.Key, kv.Value)).ToArray();
                bridge.SetNodeParameters(control.NodeId, pairs);
            }
        };

        if (control.NodeId != null && control.Parameter != null)
        {
            bridge.GraphExecuted += () => Eto.Forms.Application.Instance.Invoke(() =>
            {
                var val = bridge.GetParameterString(control.NodeId, control.Parameter);
                int i = dd.Items.ToList().FindIndex(item => string.Equals(item.Text, val, StringComparison.OrdinalIgnoreCase));
                // Only a real change is applied, so re-running the graph with the same value
                // leaves the selection alone.
                if (i >= 0 && dd.SelectedIndex != i) dd.SelectedIndex = i;
            });
        }

        return dd;
    }

    private static Control BuildDisplayModeDropDown(FormControl control, FormBridge bridge)
    {
        var dd = new DropDown { Font = ShellTheme.Paragraph };
        if (control.Style?.Width is int w && w > 0)
            dd.Width = w;

        // The options are Rhino's display modes, listed by English name, and the chosen name is
        // stored as a string parameter.
        var descriptions = DisplayModeDescription.GetDisplayModes();
        foreach (var desc in descriptions)
            dd.Items.Add(desc.EnglishName);

        if (control.NodeId != null && control.Parameter != null)
        {
            var current = bridge.GetParameterString(control.NodeId, control.Parameter);
            int idx = dd.Items.ToList().FindIndex(i => string.Equals(i.Text, current, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) dd.SelectedIndex = idx;
        }

        dd.SelectedValueChanged += (_, _) =>
        {
            bridge.SetParameter(control, dd.SelectedValue?.ToString()!);
        };

        return dd;
    }

    private static Control BuildRepeatableCheckBox(
        FormControl ctrl, Dictionary<string, object> item, Action onChange)
    {
        var cb = new Eto.Forms.CheckBox { Text = ctrl.Label };
        // Loaded before CheckedChanged is attached, so building the row never calls onChange.
        cb.Checked = ItemBool(item, ctrl.Parameter!);
        cb.CheckedChanged += (_, _) =>
        {
            item[ctrl.Parameter!] = cb.Checked ?? false;
            onChange();
        };
        return cb;
    }

    // ---------------------------------------------------------------
    // Text widgets (TextBox / TextLabel)
    // ---------------------------------------------------------------

    private static Control BuildTextBox(FormControl control, FormBridge bridge)
    {
        // ReadOnly comes from the control description, and when it is set the TextChanged handler
        // below is never attached.
        var tb = new TextBox { Width = control.Style?.Width ?? 180, Font = ShellTheme.Paragraph, ReadOnly = control.ReadOnly };

        // Editable text boxes push typed text to the graph; read-only ones
        // are pure displays. Either way they refresh from the declared
        // output port on every graph execution.
        bool suppress = false;
        if (!control.ReadOnly)
        {
            tb.TextChanged += (_, _) =>
            {
                // Set while output text is written into the box, so the graph's own result is not
                // sent back as typed input.
                if (suppress) return;
                bridge.SetParameter(control, tb.Text!);
            };
        }

        if (control.OutputPort != null)
        {
            void RefreshText() => Eto.Forms.Application.Instance.Invoke(() =>
            {
                suppress = true;
                // Shows "—" as the fallback passed to GetOutputText, and the finally block clears
                // suppress even if the read throws.
                try { tb.Text = bridge.GetOutputText(control.NodeId!, control.OutputPort!, "—"); }
                finally { suppress = false; }
            });

            bridge.GraphExecuted += RefreshText;
            RefreshText();
        }

        return tb;
    }

    private static Control BuildTextLabel(FormControl control, FormBridge bridge)
    {
        var valueCell = new Label { Text = "—", Font = ShellTheme.Paragraph, TextColor = ShellTheme.MutedText };

        // The handler can be attached before RefreshValue because local functions are visible
        // throughout their enclosing method.
        bridge.GraphExecuted += () => Eto.Forms.Application.Instance.Invoke(() => RefreshValue());

        void RefreshValue()
        {
            // Without a node and output port the value stays at its placeholder dash.
            if (control.OutputPort != null && control.NodeId != null)
            {
                valueCell.Text = bridge.GetOutputText(control.NodeId, control.OutputPort, "—");
            }
        }

        RefreshValue();

        // An empty label returns the bare value text; otherwise it sits beside a muted label in
        // the shared label column.
        if (string.IsNullOrEmpty(control.Label))
            return valueCell;

        // Label + value row
        var layout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8 };
        layout.Items.Add(new Label { Text = control.Label, Width = DefaultLabelWidth, TextColor = ShellTheme.MutedText, Font = ShellTheme.Paragraph });
        layout.Items.Add(valueCell);
        return layout;
    }

    private static Control BuildRepeatableTextBox(
        FormControl ctrl, Dictionary<string, object> item, Action onChange)
    {
        var tb = new TextBox { Width = 180 };
        // Loaded before TextChanged is attached; each later keystroke writes the text into the
        // item and calls onChange.
        tb.Text = ItemString(item, ctrl.Parameter!);
        tb.TextChanged += (_, _) =>
        {
            item[ctrl.Parameter!] = tb.Text;
            onChange();
        };
        return tb;
    }

}
