/*
 * Turns a node graph into a form schema for a client to render. Derive finds the first form root
 * node, takes the sections wired into it, sorts them by their Order parameter and adds them to one
 * flat section list, recursing into the children of columns sections. Each section collects the
 * controls and buttons wired to its Controls port. Styles come from Style-port edges and are
 * merged down from form to section to control. Control descriptors come from the runtime's last
 * output when present, otherwise from node parameters. Every parameter read goes through
 * ReadParam, which falls back to a default when a conversion fails.
 */
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using Aperture.NodeGraph.Shell.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Aperture.NodeGraph.Shell
{
    public static class FormDeriver
    {
        /// <summary>
        /// Returns null when no node has the root type id. Otherwise FormId falls back to the root
        /// node's own Id and Title falls back to "Untitled". Version is a fixed string, not read
        /// from the graph.
        /// </summary>
        public static FormSchema Derive(GraphDefinition graph, GraphRuntime runtime)
        {
            // Find root
            var rootNode = graph.Nodes.FirstOrDefault(n => n.TypeId == "core.form.root");
            if (rootNode == null) return null;

            var schema = new FormSchema
            {
                FormId = ReadParam<string>(rootNode, "FormId")
                         ?? rootNode.Id,
                Title = ReadParam<string>(rootNode, "Title") ?? "Untitled",
                Icon  = ReadParam<string>(rootNode, "Icon"),
                Version = "1.0"
            };

            // Read form style from upstream StyleProvider
            schema.Style = ResolveStyle(graph, runtime, rootNode.Id);

            // Collect sections wired into the root, in Order.
            var seen = new HashSet<string>();
            // Any edge ending at the root counts, whatever its port; sources that are missing or
            // not of the section type are dropped. OrderBy is stable, so sections with the same
            // Order keep the order of their edges in graph.Edges.
            var sectionNodes = graph.Edges
                .Where(e => e.To.NodeId == rootNode.Id)
                .Select(e => graph.Nodes.FirstOrDefault(n => n.Id == e.From.NodeId))
                .Where(n => n != null && n.TypeId == "core.form.section")
                .OrderBy(n => ReadParam<int>(n, "Order", 0))
                .ToList();
            // The seen set is shared across the whole walk, so a section reachable both from the
            // root and as a column child is emitted only once, at its first visit.
            foreach (var sectionNode in sectionNodes)
                AddSectionToSchema(graph, runtime, sectionNode, schema.Style, schema, seen);

            // Surface the licence provider as a form-level marker so the client
            // knows which ports report CanExecute / IsTrial.
            var licenseProvider = graph.Nodes.FirstOrDefault(n => n.TypeId == "core.license.provider");
            // The first licence provider in node order is used, and its port names are fixed
            // strings rather than read from any edge.
            if (licenseProvider != null)
            {
                schema.LicenseGate = new LicenseGateConfig
                {
                    NodeId = licenseProvider.Id,
                    CanExecutePort = "CanExecute",
                    IsTrialPort = "IsTrial"
                };
            }

            return schema;
        }

        /// <summary>
        /// Appends a section and, for columns sections, the sections named in its Children, depth
        /// first. Children therefore follow their parent in schema.Sections instead of being nested
        /// inside it.
        /// </summary>
        private static void AddSectionToSchema(
            GraphDefinition graph,
            GraphRuntime runtime,
            NodeInstanceDef sectionNodeDef,
            FormStyle parentStyle,
            FormSchema schema,
            HashSet<string> seen)
        {
            // The id is marked seen before the type check, so a child id of a non-section type is
            // recorded and then ignored.
            if (!seen.Add(sectionNodeDef.Id)) return; // already added (cycle / multiple parents)

            if (sectionNodeDef.TypeId == "core.form.section")
            {
                var section = BuildSection(graph, runtime, sectionNodeDef, parentStyle);
                schema.Sections.Add(section);

                // If this section is a Columns section, recurse to its column children.
                if (section.Type == "columns" && section.Children != null && section.Children.Count > 0)
                {
                    foreach (var childId in section.Children)
                    {
                        var childNodeDef = graph.Nodes.FirstOrDefault(n => n.Id == childId);
                        if (childNodeDef == null) continue;
                        // Children take the columns section's merged style as their parentStyle,
                        // or the incoming parent style when that is null.
                        AddSectionToSchema(graph, runtime, childNodeDef, section.Style ?? parentStyle, schema, seen);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the graph contains a Form Root node.
        /// </summary>
        public static bool HasFormRoot(GraphDefinition graph)
        {
            // Lets callers test for a root before calling Derive, which returns null in the same
            // case.
            return graph.Nodes.Any(n => n.TypeId == "core.form.root");
        }

        /// <summary>
        /// Builds one section. Its style is the parent style merged with any style wired into this
        /// section's Style port, and that merged style becomes the parent style of every control in
        /// the section.
        /// </summary>
        private static FormSection BuildSection(GraphDefinition graph, GraphRuntime runtime, NodeInstanceDef sectionNode, FormStyle parentStyle)
        {
            var sectionStyle = ResolveStyle(graph, runtime, sectionNode.Id);
            var mergedStyle = StyleResolver.Merge(parentStyle, sectionStyle);

            var section = new FormSection
            {
                Id = sectionNode.Id,
                Title = ReadParam<string>(sectionNode, "Title") ?? "",
                Type = ReadParam<string>(sectionNode, "Type") ?? "default",
                Order = ReadParam<int>(sectionNode, "Order", 0),
                Style = mergedStyle,
                ScaleWidth = ReadParam<bool>(sectionNode, "ScaleWidth", false)
            };

            // Child sections wired into the fragment port.
            var fragmentEdges = graph.Edges
                .Where(e => e.To.NodeId == sectionNode.Id && e.To.Port == "fragment")
                .ToList();
            // Children stays null when nothing feeds the fragment port, and the caller checks for
            // null before recursing. Each fragment edge adds one entry, so two wires from the same
            // node give a duplicate id, which the seen set later skips.
            if (fragmentEdges.Count > 0)
                section.Children = fragmentEdges.Select(e => e.From.NodeId).ToList();

            // Find Controls and Actions connected directly to this section.
            var controlEdges = graph.Edges
                .Where(e => e.To.NodeId == sectionNode.Id && e.To.Port == "Controls")
                .ToList();

            foreach (var controlEdge in controlEdges)
            {
                var ctrlNode = graph.Nodes.FirstOrDefault(n => n.Id == controlEdge.From.NodeId);
                if (ctrlNode == null) continue;

                // Nodes without the core.form. prefix that are wired to Controls are skipped
                // without any error.
                if (!ctrlNode.TypeId.StartsWith("core.form.")) continue;

                // Buttons become actions rather than controls, so they are neither given a merged
                // style nor sorted with the controls.
                if (ctrlNode.TypeId == "core.form.button")
                {
                    var action = BuildAction(graph, runtime, ctrlNode);
                    if (action != null) section.Actions.Add(action);
                }
                else
                {
                    var control = BuildControl(graph, runtime, ctrlNode, mergedStyle);
                    if (control != null) section.Controls.Add(control);
                }
            }

            // Controls are added in edge order and only ordered here, by the Order parameter read
            // again from each node rather than from the descriptor.
            SortControlsByOrder(section.Controls, graph);

            return section;
        }

        /// <summary>
        /// Builds a control and its binding. By default the binding is its own node's Value
        /// parameter, but output nodes and wired city or time-list pickers are rebound to another
        /// node below.
        /// </summary>
        private static FormControl BuildControl(GraphDefinition graph, GraphRuntime runtime, NodeInstanceDef controlNode, FormStyle parentStyle)
        {
            // Resolve the control descriptor via port outputs
            var descRaw = runtime.GetOutput(controlNode.Id, "Control");
            // Only a Dictionary<string, object> output is used. Any other output type, or no
            // output, falls back to a descriptor built from the node's parameters.
            var descriptor = descRaw as Dictionary<string, object>;
            if (descriptor == null)
            {
                // No runtime output yet — derive descriptor from node type and parameters
                descriptor = InferControlDescriptor(controlNode);
            }

            // A missing or non-string type falls back to TextBox, and a missing or non-string
            // label falls back to an empty string.
            var type = descriptor.GetValueOrDefault("type") as string ?? "TextBox";
            var label = descriptor.GetValueOrDefault("label") as string ?? "";
            var order = 0;
            if (descriptor.GetValueOrDefault("order") is int o) order = o;
            var helpText = descriptor.GetValueOrDefault("helpText") as string;

            var control = new FormControl
            {
                Id = controlNode.Id,
                Type = type,
                Label = label,
                HelpText = helpText
            };

            // Form-input nodes keep their value on the "Value" input port, so that is
            // the parameter driven. The output-display node is a pure readout.
            control.NodeId = controlNode.Id;
            control.Parameter = controlNode.TypeId == "core.form.output"
                ? null
                : "Value";

            // Output-display node: the value comes from the upstream node feeding its
            // Value port, so bind the control to that node's output.
            if (controlNode.TypeId == "core.form.output")
            {
                // Only the first edge into the Value port is used. With no such edge, NodeId stays
                // on the output node itself and OutputPort stays unset, while ReadOnly is still
                // set to true.
                var upstreamEdge = graph.Edges.FirstOrDefault(e =>
                    e.To.NodeId == controlNode.Id && e.To.Port == "Value");
                if (upstreamEdge != null)
                {
                    control.NodeId     = upstreamEdge.From.NodeId;
                    control.OutputPort = upstreamEdge.From.Port;
                }
                control.ReadOnly = true;
            }

            // City and time-list pickers: when their Value output is wired, the control
            // targets the downstream node and has no Parameter binding.
            if (controlNode.TypeId == "core.form.city"
                || controlNode.TypeId == "core.form.time-list")
            {
                // If the Value output fans out to several nodes, only the target of the first
                // matching edge in graph.Edges is used.
                var valueEdge = graph.Edges.FirstOrDefault(e =>
                    e.From.NodeId == controlNode.Id && e.From.Port == "Value");
                if (valueEdge != null)
                {
                    control.NodeId = valueEdge.To.NodeId;
                    control.Parameter = null;
                }
            }

            // Numeric constraints
            if (descriptor.TryGetValue("min", out var minVal) && minVal is double mn) control.Min = mn;
            // Like min above, each constraint needs the exact boxed type. A max stored as an int
            // fails the double pattern and stays unset, and decimals is taken only when it is a
            // boxed int.
            if (descriptor.TryGetValue("max", out var maxVal) && maxVal is double mx) control.Max = mx;
            if (descriptor.TryGetValue("step", out var stepVal) && stepVal is double st) control.Step = st;
            if (descriptor.TryGetValue("decimals", out var decVal) && decVal is int dc) control.Decimals = dc;

            // Readonly
            if (descriptor.TryGetValue("readOnly", out var roVal) && roVal is bool ro) control.ReadOnly = ro;

            // Options (for DropDown)
            if (descriptor.TryGetValue("options", out var optVal))
            {
                // Options accept a list of strings as is, or a list of objects with each item
                // turned into its string and null items into empty strings. Any other type leaves
                // Options unset.
                if (optVal is List<string> stringOpts) control.Options = stringOpts;
                else if (optVal is List<object> objOpts) control.Options = objOpts.Select(o => o?.ToString() ?? "").ToList();
            }

            // Style — defaults from parent, optionally overridden by per-control Style
            var controlStyle = ResolveStyle(graph, runtime, controlNode.Id);
            // The control's own Style-port style is merged over the section's merged style, which
            // completes the form, section, control chain.
            control.Style = StyleResolver.Merge(parentStyle, controlStyle);

            // Conditional enable — the control is enabled by the value of another node;
            // EnableWhenInverse=true flips the relation.
            var enableNode = ReadParam<string>(controlNode, "EnableWhenNodeId");
            // Both fields stay unset when EnableWhenNodeId is missing or empty, so the inverse
            // flag has no effect without a node id.
            if (!string.IsNullOrEmpty(enableNode))
            {
                control.EnableWhenNodeId  = enableNode;
                control.EnableWhenInverse = ReadParam<bool>(controlNode, "EnableWhenInverse", false);
            }

            // Pass through tooltip from descriptor
            control.HelpText = control.HelpText; // already set

            return control;
        }

        /// <summary>
        /// Builds a button's action from its parameters and wiring. Label defaults to Run and Style
        /// defaults to primary.
        /// </summary>
        private static FormAction BuildAction(GraphDefinition graph, GraphRuntime runtime, NodeInstanceDef buttonNode)
        {
            var action = new FormAction
            {
                Id = buttonNode.Id,
                Label = ReadParam<string>(buttonNode, "Label") ?? "Run",
                Style = ReadParam<string>(buttonNode, "ButtonStyle") ?? "primary"
            };

            // Visible gate: any node whose port drives the Button's Visible input.
            var visibleEdge = graph.Edges.FirstOrDefault(e => e.To.NodeId == buttonNode.Id && e.To.Port == "Visible");
            // Records which node and port drive the button's visibility, so the client can follow
            // that source.
            if (visibleEdge != null)
            {
                action.VisibleNodeId = visibleEdge.From.NodeId;
                action.VisiblePort   = visibleEdge.From.Port;
                var visibleVal = runtime.GetOutput(visibleEdge.From.NodeId, visibleEdge.From.Port);
                if (visibleVal is bool vb && !vb)
                {
                    action.LicenseGated = action.LicenseGated;  // preserve flag
                }
            }

            // Trigger
            var trigEdge = graph.Edges.FirstOrDefault(e => e.From.NodeId == buttonNode.Id && e.From.Port == "Trigger");
            // TriggerNodeId is the target of the first edge leaving the Trigger port; an unwired
            // button leaves it null.
            if (trigEdge != null) action.TriggerNodeId = trigEdge.To.NodeId;

            // License gate
            var licenseEdge = graph.Edges.FirstOrDefault(e => e.To.NodeId == buttonNode.Id && e.To.Port == "LicenseGate");
            // The gate depends only on a wire being present; the value carried on that wire is not
            // read here.
            if (licenseEdge != null) action.LicenseGated = true;

            // Two ways to point a button at its progress bar:
            //   (a) explicit ProgressNodeId parameter — takes precedence
            //   (b) a wire from the bar's output to the button's ProgressSource input
            var explicitProgress = ReadParam<string>(buttonNode, "ProgressNodeId");
            if (!string.IsNullOrEmpty(explicitProgress))
            {
                action.ProgressNodeId = explicitProgress;
            }
            else
            {
                // This fallback runs only when ProgressNodeId is null or empty, and it stores the
                // bar's node id, not its port.
                var progSrcEdge = graph.Edges.FirstOrDefault(e => e.To.NodeId == buttonNode.Id && e.To.Port == "ProgressSource");
                if (progSrcEdge != null) action.ProgressNodeId = progSrcEdge.From.NodeId;
            }

            return action;
        }

        /// <summary>
        /// Type ids not listed map to TextBox. A number node becomes Slider or NumberBox depending
        /// on UseSlider. Label falls back to the node's DisplayName. No min, max, options or
        /// readOnly entries are produced, so those control fields stay unset on this path.
        /// </summary>
        private static Dictionary<string, object> InferControlDescriptor(NodeInstanceDef node)
        {
            // Fallback when the node hasn't run Compute yet.
            // Returns a descriptor based on the node type and current parameter values.
            var desc = new Dictionary<string, object>
            {
                ["label"] = ReadParam<string>(node, "Label") ?? node.DisplayName,
                ["order"] = ReadParam<int>(node, "Order", 0),
                ["helpText"] = ReadParam<string>(node, "HelpText")
            };

            desc["type"] = node.TypeId switch
            {
                "core.form.number"        => ReadParam<bool>(node, "UseSlider", false) ? "Slider" : "NumberBox",
                "core.form.text"          => "TextBox",
                "core.form.boolean"       => "CheckBox",
                "core.form.dropdown"      => "DropDown",
                "core.form.color"         => "ColorPicker",
                "core.form.file"          => "FilePicker",
                "core.form.folder"        => "FolderPicker",
                "core.form.object"        => "ObjectPicker",
                "core.form.date-list"     => "DateList",
                "core.form.city"          => "CityPicker",
                "core.form.time-list"     => "TimeList",
                "core.form.display-mode"  => "DisplayModeDropDown",
                "core.form.output"        => "TextLabel",
                "core.form.button"        => "Button",
                _ => "TextBox"
            };

            return desc;
        }

        /// <summary>
        /// Returns null when nothing is wired to the node's Style port. Only the first such edge
        /// counts, and the upstream node's Style output is read whatever port the edge actually
        /// leaves from.
        /// </summary>
        private static FormStyle ResolveStyle(GraphDefinition graph, GraphRuntime runtime, string nodeId)
        {
            // Find style edge into this node's Style port.
            var styleEdge = graph.Edges.FirstOrDefault(e =>
                e.To.NodeId == nodeId && e.To.Port == "Style");

            if (styleEdge == null) return null;

            var styleRaw = runtime.GetOutput(styleEdge.From.NodeId, "Style");
            return StyleResolver.FromDictionary(styleRaw);
        }

        private static void SortControlsByOrder(List<FormControl> controls, GraphDefinition graph)
        {
            // For example, Order 2 against Order 1 puts the second control first, and equal Orders
            // fall back to Position.Y with the smaller first. A control whose node is missing, or
            // has no Position, counts as Order 0 and Y 0. List.Sort is not stable, so full ties
            // may come out in any order.
            controls.Sort((a, b) =>
            {
                var nodeA = graph.Nodes.FirstOrDefault(n => n.Id == a.Id);
                var nodeB = graph.Nodes.FirstOrDefault(n => n.Id == b.Id);
                var orderA = ReadParam<int>(nodeA, "Order", 0);
                var orderB = ReadParam<int>(nodeB, "Order", 0);
                return orderA != orderB ? orderA.CompareTo(orderB) : (nodeA?.Position?.Y ?? 0).CompareTo(nodeB?.Position?.Y ?? 0);
            });
        }

        /// <summary>
        /// Converts a raw parameter to T. It returns defaultValue when the node is null, the key is
        /// absent or null, or any conversion throws.
        /// </summary>
        private static T ReadParam<T>(NodeInstanceDef node, string key, T defaultValue = default)
        {
            if (node == null) return defaultValue;
            if (!node.Parameters.TryGetValue(key, out var raw) || raw == null) return defaultValue;

            // Values that already have type T, such as ones set in memory, are returned unchanged.
            if (raw is T typed) return typed;
            // Parameters loaded from JSON arrive as JsonElement. The Get calls throw on a
            // mismatched kind, for example GetInt32 on a string element, and the catch turns that
            // into defaultValue.
            if (raw is JsonElement je)
            {
                try
                {
                    // Unwrapping Nullable lets int? use GetInt32, whose boxed int then casts to
                    // int?.
                    var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    if (t == typeof(string)) return (T)(object)je.GetString();
                    if (t == typeof(int)) return (T)(object)je.GetInt32();
                    if (t == typeof(double)) return (T)(object)je.GetDouble();
                    if (t == typeof(bool)) return (T)(object)je.GetBoolean();
                    if (t == typeof(long)) return (T)(object)je.GetInt64();
                    // Any other type goes through a full JSON round trip of the element's raw
                    // text.
                    return JsonSerializer.Deserialize<T>(je.GetRawText());
                }
                catch { return defaultValue; }
            }

            // Other raw values use Convert.ChangeType. A long 5 read as int gives 5 and the string
            // "3" gives 3, while "abc" throws FormatException and yields defaultValue. Because
            // typeof(T) is passed directly, a nullable T throws here and also falls back to the
            // default.
            try { return (T)Convert.ChangeType(raw, typeof(T)); }
            catch { return defaultValue; }
        }
    }
}
