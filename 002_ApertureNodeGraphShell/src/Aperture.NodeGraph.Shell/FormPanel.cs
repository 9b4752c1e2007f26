using System;
using System.Linq;
using System.Runtime.InteropServices;
using Aperture.Core;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Models;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace Aperture.NodeGraph.Shell;

[Guid("f2a3b4c5-0002-0000-0000-000000000001")]
public sealed class FormPanel : Panel, IPanel
{
    /// <summary>
    /// Must stay equal to the Guid attribute on the class, which uses the same literal.
    /// </summary>
    public static Guid PanelId { get; } = new("f2a3b4c5-0002-0000-0000-000000000001");

    private static FormPanel? _instance;

    private ShellHost? _activeHost;
    private Panel? _stablePanel;
    private Control? _boundLayout;
    private McpConsentBar? _consentBar;
    private string? _lastSchemaSignature;
    private Label? _splashStatus;
    private ProgressBar? _splashProgress;
    private Action<string, string>? _splashHandler;
    private System.Threading.Timer? _splashTimeout;
    private const int SplashTimeoutMs = 10000;

    public FormPanel()
    {
        // Only the most recently constructed panel is reachable from the static API. Every static
        // member is a no-op, or returns false or null, until a panel exists.
        _instance = this;
        DiagLog.Info("[Shell] FormPanel ctor");

        _splashStatus = new Label
        {
            Text = "Initializing Aperture Shadow…",
            TextColor = Colors.Gray,
        };
        _splashProgress = new ProgressBar { Indeterminate = true };

        Content = new StackLayout
        {
            Padding = 16,
            Spacing = 8,
            Items =
            {
                new StackLayoutItem(_splashStatus),
                new StackLayoutItem(_splashProgress),
            }
        };

        // Tail DiagLog so the splash shows whatever is currently happening
        // rather than a frozen "Initializing…" + empty spinner. Trim messages
        // so the splash stays a one-liner, and surface only errors +
        // shell-level milestones. Marshals back to the UI thread via Eto.
        _splashHandler = (level, message) =>
        {
            if (_splashStatus == null) return;
            if (!ShouldShowInSplash(level, message)) return;

            // Trimmed for the splash (1 line max).
            var display = message.Length > 120 ? message.Substring(0, 120) + "…" : message;

            try
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    // Checked again on the UI thread, because DetachSplash may have run between
                    // posting and executing this.
                    if (_splashStatus != null) _splashStatus.Text = display;
                });
            }
            catch { /* UI torn down */ }
        };
        DiagLog.LineWritten += _splashHandler;

        // Hard timeout: if no host has been bound by then, replace the
        // spinner with the restart hint instead of spinning forever.
        _splashTimeout = new System.Threading.Timer(_ =>
        {
            // Runs on a thread-pool thread, once, SplashTimeoutMs after construction, since the
            // period is Infinite.
            if (_splashStatus == null) return;
            try
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    FallbackToInstallHint();
                });
            }
            catch { /* UI torn down */ }
        }, null, SplashTimeoutMs, System.Threading.Timeout.Infinite);
    }

    /// <summary>Re-derive the bound graph's form and push it to the active shell host.</summary>
    public static void RebuildFromGraph(GraphDefinition graph, GraphRuntime runtime)
    {
        if (_instance == null) return;

        var schema = FormDeriver.Derive(graph, runtime);
        if (schema == null)
        {
            _instance.Content = new Label { Text = "No form in this graph", TextColor = Colors.Gray };
            DiagLog.Info("[Shell] FormPanel: no form nodes in graph.");
            return;
        }

        if (_instance._activeHost != null)
        {
            // A previous derive with no form nodes swapped Content for a placeholder label. This
            // puts the bound layout back.
            if (_instance._boundLayout != null && _instance.Content != _instance._boundLayout)
                _instance.Content = _instance._boundLayout;

            // Structure-aware path: if the shape of the form (sections, control
            // types, action ids — ignoring values + state) hasn't changed,
            // the host is told it's a data-only update. Only a differing shape
            // counts as structural.
            var sig = SchemaSignature(schema);
            // The first derive after startup is always structural, because the stored signature
            // starts as null.
            bool structural = sig != _instance._lastSchemaSignature;

            _instance._activeHost.UpdateDerivedForm(schema, runtime, structural);
            if (structural)
            {
                // Recorded only after the host has received the structural update.
                _instance._lastSchemaSignature = sig;
                DiagLog.Info($"[Shell] FormPanel re-derived '{schema.Title}' (structure changed).");
            }
            else
            {
                DiagLog.Info($"[Shell] FormPanel re-derived '{schema.Title}' (data only — skipped full rebuild).");
            }
        }
        else
        {
            DiagLog.Info($"[Shell] FormPanel: derived '{schema.Title}' but no active host.");
        }
    }

    /// <summary>
    /// Stable string identifying the shape of a FormSchema — excludes value-shaped
    /// fields so a value tick doesn't look like a structural change. Includes
    /// IDs, types, scale widths, orders, children and action labels.
    /// </summary>
    private static string SchemaSignature(FormSchema s)
    {
        var sb = new System.Text.StringBuilder();
        // For example, a form "Box" with no style and one section "dims" of type "group", order 1,
        // holding control "w" of type "slider", gives "Box||[dims:group:1:" followed by
        // ScaleWidth, then "(w=slider,)A()/]".
        sb.Append(s.Title).Append('|').Append(s.Style?.Layout ?? "").Append('|');
        foreach (var section in s.Sections)
        {
            sb.Append('[').Append(section.Id).Append(':').Append(section.Type)
              .Append(':').Append(section.Order).Append(':').Append(section.ScaleWidth);
            // node-repeatable sections skip the control walk.
            if (section.Type == "node-repeatable") { sb.Append(']'); continue; }
            // Controls inside a node-repeatable section never affect the signature, so changing
            // them is reported as data-only.
            sb.Append('(');
            foreach (var c in section.Controls)
                sb.Append(c.Id).Append('=').Append(c.Type).Append(',');
            sb.Append(")A(");
            foreach (var a in section.Actions) sb.Append(a.Id).Append('=').Append(a.Label).Append(',');
            sb.Append(")/");
            // A null Children list and an empty one produce the same signature.
            if (section.Children != null) sb.Append(string.Join(",", section.Children));
            sb.Append(']');
        }
        foreach (var a in s.Actions)
            sb.Append('A').Append(a.Id).Append('=').Append(a.Label).Append('/');
        return sb.ToString();
    }

    /// <summary>True when a shell host is bound.</summary>
    public static bool HasContent => _instance?._activeHost != null;

    /// <summary>Live form bridge for toolbar → shell actions (Undo/Redo/Export). Returns null before bind.</summary>
    public static FormBridge? ActiveBridge => _instance?._activeHost?.ActiveBridge;

    // =================================================================
    // IPanel lifecycle — Rhino tells us when the panel is shown / hidden / closing
    // =================================================================

    void IPanel.PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
    }

    void IPanel.PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
    }

    void IPanel.PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
    }

    // =================================================================
    // Splash diagnostic helpers
    // =================================================================

    /// <summary>Replace the splash spinner with a restart hint once the timeout elapses.</summary>
    private void FallbackToInstallHint()
    {
        // A timeout queued just before binding lands here after DetachSplash and must not
        // overwrite the bound layout.
        if (_splashStatus == null) return;
        _splashStatus.Text = "Please restart Rhino.";
        _splashStatus.Wrap = WrapMode.Word;
        // Distinct accent color + larger, bold, centered text helps it
        // stand out from the grey tail lines.
        _splashStatus.TextColor = Color.FromArgb(200, 120, 80, 255);
        _splashStatus.Font = SystemFonts.Bold(18);
        _splashStatus.TextAlignment = TextAlignment.Center;
        if (_splashProgress != null) _splashProgress.Visible = false;
    }

    /// <summary>
    /// Decide which log lines are worth surfacing on the splash. The
    /// goal is to make the splash informative during a long load *without*
    /// leaking through every diagnostic line.
    /// </summary>
    private static bool ShouldShowInSplash(string level, string message)
    {
        // Errors / warnings always — users need to see them.
        if (level == "ERROR" || level == "WARN") return true;

        // Shell lifecycle lines.
        if (message.StartsWith("[Shell]", StringComparison.Ordinal)) return true;

        // [Startup] markers are the user-facing progress log.
        if (message.StartsWith("[Startup]", StringComparison.Ordinal)) return true;

        // Heavy-load completion marker.
        if (message.StartsWith("[NodeGraph] Heavy load complete", StringComparison.Ordinal)) return true;

        // Info lines from other subsystems stay hidden so the splash does not flicker through
        // every diagnostic.
        return false;
    }

    /// <summary>Bind a shell host and replace the splash with its panel.</summary>
    public static void BindToHost(ShellHost host)
    {
        // With no panel constructed, the host is dropped and never bound.
        if (_instance == null) return;

        _instance._activeHost = host;
        // Dispose any previous consent bar (drops its change-gate subscriptions) before replacing.
        _instance._consentBar?.Dispose();

        // Wrap the render control + consent bar in a vertical layout.
        _instance._stablePanel = host.BuildPanel();
        _instance._consentBar = new McpConsentBar(() => host.ActiveBridge);
        // The same layout is kept in _boundLayout so RebuildFromGraph can restore it after a
        // placeholder.
        _instance.Content = _instance._boundLayout = new TableLayout
        {
            Rows =
            {
                new TableRow(new TableCell(_instance._stablePanel, true)) { ScaleHeight = true },
                new TableRow(new TableCell(_instance._consentBar, true)) { ScaleHeight = false },
            },
        };

        // Must come after the content swap. It stops the timeout so the restart hint cannot
        // replace a bound shell. Calling it again on a later bind is harmless.
        _instance.DetachSplash();
        DiagLog.Info($"[Shell] FormPanel bound to '{host.Schema.Title}'");
    }

    /// <summary>Stop tailing the log and cancel the timeout — shell is bound.</summary>
    private void DetachSplash()
    {
        if (_splashHandler != null)
        {
            DiagLog.LineWritten -= _splashHandler;
            _splashHandler = null;
        }
        // Disposing the timer does not stop a callback that is already running. That callback can
        // still post FallbackToInstallHint, which is why the label is nulled below.
        _splashTimeout?.Dispose();
        _splashTimeout = null;
        // Nulling these turns any log handler or timeout callback still in flight into a no-op,
        // because each one checks _splashStatus first.
        _splashStatus = null;
        _splashProgress = null;
    }
}
