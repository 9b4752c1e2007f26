/*
 * Shows the proposal currently held by the shared McpChangeGate in a bar that stays hidden until
 * needed, and lets the user grant or reject it. The constructor subscribes to the gate's pending,
 * queued and resolved events, and each handler moves its work onto the Eto UI thread. Show fills
 * the labels and diff rows, passes proposed parameter values to the current FormBridge, and makes
 * the bar visible. A resolution clears those values and hides the bar. Dispose detaches from the
 * gate, whose event lists otherwise keep referencing this bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Conduit;
using Eto.Drawing;
using Eto.Forms;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// MCP consent bar — embedded in FormPanel to show graph change proposals
/// and receive user consent (Apply / Reject). Appears as an amber-tinted
/// status bar at the bottom of the panel when a proposal is gated.
/// </summary>
public sealed class McpConsentBar : Panel, IDisposable
{
    /// <summary>
    /// Called on each use rather than captured once, so proposals reach whichever bridge is
    /// current, and a null result just skips the bridge calls.
    /// </summary>
    private readonly Func<FormBridge?> _getBridge;
    private readonly Label _toolLabel;
    private readonly Label _summaryLabel;
    private readonly StackLayout _diffList;
    private readonly Label _queueBadge;
    private readonly Button _applyBtn;
    private readonly Button _rejectBtn;

    private static readonly Color AmberColor = Color.FromArgb(240, 192, 64);
    private static readonly Color BarBg = Color.FromArgb(36, 30, 12);
    private static readonly Color ModifyColor = Color.FromArgb(200, 160, 80);
    private static readonly Color RemoveColor = Color.FromArgb(224, 80, 80);
    private static readonly Color AddColor = Color.FromArgb(80, 200, 120);

    public McpConsentBar(Func<FormBridge?> getBridge)
    {
        _getBridge = getBridge;
        // Starts hidden; only Show makes it visible, and OnResolved hides it again.
        Visible = false;

        _toolLabel = new Label
        {
            Font = SystemFonts.Bold(),
            TextColor = AmberColor,
        };

        _summaryLabel = new Label
        {
            TextColor = Colors.Silver,
            Wrap = WrapMode.Word,
        };

        _diffList = new StackLayout { Spacing = 2 };

        _queueBadge = new Label
        {
            TextColor = AmberColor,
            Font = new Font(SystemFonts.Default().FamilyName, 10, FontStyle.Italic),
            Visible = false,
        };

        _rejectBtn = new Button { Text = "Reject" };
        _applyBtn = new Button
        {
            Text = "Apply",
            BackgroundColor = AmberColor,
            TextColor = Colors.Black,
        };

        // The buttons only notify the gate; the bar stays visible until the gate raises
        // OnResolved, which hides it.
        _rejectBtn.Click += (_, _) => McpChangeGate.Instance.Reject();
        _applyBtn.Click += (_, _) => McpChangeGate.Instance.Grant();

        var header = new Label { Text = "⚠", TextColor = AmberColor, Font = SystemFonts.Bold() };
        var titleStack = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { header, _toolLabel },
        };
        var buttonStack = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items =
            {
                new StackLayoutItem(_rejectBtn, true),
                new StackLayoutItem(_applyBtn, true),
            },
        };

        var layout = new TableLayout
        {
            Rows =
            {
                new TableRow(new TableCell(new Panel { Height = 2, BackgroundColor = AmberColor })),
                new TableRow(new TableCell(new Panel
                {
                    BackgroundColor = BarBg,
                    Content = new StackLayout
                    {
                        Padding = new Padding(12, 8),
                        Spacing = 6,
                        Items =
                        {
                            titleStack,
                            _summaryLabel,
                            _diffList,
                            _queueBadge,
                            buttonStack,
                        }
                    }
                })),
            }
        };

        Content = layout;

        // These subscriptions to the long-lived gate are undone in Dispose; without that, the gate
        // would keep calling into a disposed control.
        McpChangeGate.Instance.OnPendingChanged += OnPendingChanged;
        McpChangeGate.Instance.OnQueued += OnQueued;
        McpChangeGate.Instance.OnResolved += OnResolved;

        // Close the race where a proposal was enqueued before this bar subscribed:
        // the gate broadcast it once and we missed it. Replay the current pending
        // (if any) on the Eto UI thread.
        var existing = McpChangeGate.Instance.Pending;
        if (existing != null)
        {
            Application.Instance.AsyncInvoke(() =>
                Show(existing, McpChangeGate.Instance.QueueDepth));
        }
    }

    /// <summary>
    /// Wrapped in AsyncInvoke so control updates run on the Eto UI thread, whichever thread raised
    /// the gate event.
    /// </summary>
    private void OnPendingChanged(PendingChangeSet change, int queueDepth)
    {
        Application.Instance.AsyncInvoke(() => Show(change, queueDepth));
    }

    private void OnQueued(int depth)
    {
        Application.Instance.AsyncInvoke(() => UpdateQueueBadge(depth));
    }

    /// <summary>
    /// The granted/rejected flag is ignored: either outcome clears the bridge's pending values and
    /// hides the bar.
    /// </summary>
    private void OnResolved(bool _)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            _getBridge()?.ClearPendingProposals();
            Visible = false;
        });
    }

    private void Show(PendingChangeSet change, int queueDepth)
    {
        _toolLabel.Text = change.ToolName;
        _summaryLabel.Text = change.Summary;

        // Cleared first so a new proposal replaces the previous proposal's rows instead of
        // appending to them.
        _diffList.Items.Clear();
        // At most five entries get rows; with eight entries, five rows are shown and the block
        // below adds "+3 more".
        foreach (var entry in change.Diff.Take(5))
        {
            // Remove kinds get a cross in red and add kinds a plus in green; every other kind
            // falls through to the arrow and the modify colour.
            var mark = entry.Kind switch
            {
                DiffKind.RemoveNode or DiffKind.RemoveEdge => "✕",
                DiffKind.AddNode or DiffKind.AddEdge => "+",
                _ => "↔",
            };
            var color = entry.Kind switch
            {
                DiffKind.RemoveNode or DiffKind.RemoveEdge => RemoveColor,
                DiffKind.AddNode or DiffKind.AddEdge => AddColor,
                _ => ModifyColor,
            };
            // Entries with a parameter name also show the proposed value after the label, in the
            // form "mark label  (param: value)"; entries without one show only the mark and label.
            var text = entry.ParamName != null
                ? $"{mark} {entry.Label}  ({entry.ParamName}: {entry.NewValue})"
                : $"{mark} {entry.Label}";
            _diffList.Items.Add(new Label
            {
                Text = text,
                TextColor = color,
                Font = new Font(SystemFonts.Default().FamilyName, 11, FontStyle.None),
            });
        }
        if (change.Diff.Count > 5)
        {
            _diffList.Items.Add(new Label
            {
                Text = $"+{change.Diff.Count - 5} more",
                TextColor = Color.FromArgb(140, 140, 140, 255),
                Font = new Font(SystemFonts.Default().FamilyName, 10, FontStyle.Italic),
            });
        }

        // Report pending param values to the bridge
        var bridge = _getBridge();
        // Unlike the display, this walks the whole diff, not just the first five entries. Only
        // ModifyNode entries with both a parameter name and a new value are kept, keyed by entity
        // and parameter, so a later entry for the same pair overwrites an earlier one.
        var pendingMap = new System.Collections.Generic.Dictionary<(string entityId, string paramName), string>();
        foreach (var entry in change.Diff)
        {
            if (entry.Kind == DiffKind.ModifyNode && entry.ParamName != null && entry.NewValue != null)
                pendingMap[(entry.EntityId, entry.ParamName)] = entry.NewValue;
        }
        bridge?.SetPendingProposals(pendingMap);

        UpdateQueueBadge(queueDepth);
        Visible = true;
    }

    private void UpdateQueueBadge(int depth)
    {
        // Depth counts operations waiting behind the one shown: 1 gives "1 more operation queued",
        // 3 gives "3 more operations queued", and 0 empties and hides the badge.
        _queueBadge.Text = depth > 0
            ? $"{depth} more operation{(depth > 1 ? "s" : "")} queued"
            : "";
        _queueBadge.Visible = depth > 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            McpChangeGate.Instance.OnPendingChanged -= OnPendingChanged;
            McpChangeGate.Instance.OnQueued -= OnQueued;
            McpChangeGate.Instance.OnResolved -= OnResolved;
        }
        base.Dispose(disposing);
    }
}
