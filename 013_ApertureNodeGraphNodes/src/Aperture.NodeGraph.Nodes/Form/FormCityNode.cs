/*
 * Turns the form's chosen city string into a picker control description, a form fragment, and
 * coordinates plus a time zone looked up in a built-in table. Execute reads the default and
 * display inputs and takes the current form value, falling back to the default. It looks that
 * string up in Cities. The same string goes unchanged into Value, into the fragment's Value and
 * into the lookup. The lookup result feeds only Lat, Lon and Tz, so a string missing from the
 * table still passes through as Value. Cities is static and shared by every instance, and nothing
 * else is kept between calls.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.Form;

/// <summary>
/// City picker with typeahead. Value + Lat + Lon + Tz, so business nodes can consume all
/// four without a plugin call on the hot path. An unknown city yields 0/0 and no time zone.
/// </summary>
[NodeComponent(Category = "Form", Subcategory = "Input", Description = "City picker with typeahead. Wire Value/Lat/Lon/Tz to business nodes, Control to a section.")]
public sealed class FormCityNode : INode, IFormInputNode
{
    public string NodeTypeId => "core.form.city";
    public string DisplayName => "Form: City";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        // The lowercase "default" port wins, and the capitalised "Default" is read only when the
        // first gives null, with an empty string as the last fallback.
        string defaultValue = ctx.Get<string?>("default", null)
            ?? ctx.Get<string>("Default", "");
        // The form value takes precedence over the default. The ?? "" keeps selected non-null,
        // which matters because Dictionary.TryGetValue throws on a null key.
        string selected = ctx.GetFormValue<string>(defaultValue) ?? "";
        bool enabled = ctx.Get<bool>("Enabled", true);
        bool visible = ctx.Get<bool>("Visible", true);
        string label = ctx.Get<string>("Label", "City");
        int order = ctx.Get<int>("Order", 0);
        string helpText = ctx.Get<string>("HelpText", "");

        // Matching is ordinal and ignores case but is otherwise exact: "tokyo, japan" hits, while
        // " Tokyo, Japan" with a leading space, or "Bogota, Colombia" without the accent, misses.
        // On a miss, city is the default tuple, so Lat and Lon become 0 and Tz is null.
        Cities.TryGetValue(selected, out var city);

        // This is the lightweight description a section consumes. It carries order, which is not
        // placed in the fragment's Params.
        var control = new Dictionary<string, object?>
        {
            ["type"] = "CityPicker",
            ["label"] = label,
            ["order"] = order,
            ["helpText"] = helpText,
        };

        // The fragment's Value is the raw selected string, whether or not it matched a table
        // entry. Only label and help text go into Params, and the enabled and visible flags are
        // folded into Meta by the shared helper.
        var fragment = new FormFragment(
            NodeId: ctx.NodeId,
            TypeId: NodeTypeId,
            Role: "control",
            Value: selected,
            Params: new Dictionary<string, object?>
            {
                ["label"] = label,
                ["helpText"] = helpText,
            },
            Meta: FormNodeHelpers.BuildMeta(enabled, visible, ctx),
            Children: Array.Empty<FormFragment>(), AddCommand: null
        );

        // The keys match the Outputs port names exactly, including the lowercase "fragment", and
        // Value is the same unchecked string as the fragment's.
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Value"] = selected,
            ["Lat"] = city.Lat,
            ["Lon"] = city.Lon,
            ["Tz"] = city.Tz,
            ["Control"] = control,
            ["fragment"] = fragment,
        });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Label", "Text", false, true, null, false, null),
        new PortDefinition("Enabled", "Boolean", false, true, null, false, null),
        new PortDefinition("Visible", "Boolean", false, true, null, false, null),
        new PortDefinition("default", "Text", false, true, null, false, null),
        new PortDefinition("Validate", "Object", false, true, null, false, null),
        new PortDefinition("Style", "Style", false, true, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new PortDefinition("Value", "Text", false, false, null, false, null),
        new PortDefinition("Lat", "Number", false, false, null, false, null),
        new PortDefinition("Lon", "Number", false, false, null, false, null),
        new PortDefinition("Tz", "Text", false, false, null, false, null),
        new PortDefinition("Control", "Control", false, false, null, false, null),
        new PortDefinition("fragment", "FormFragment", false, false, null, false, null),
    };

    /// <summary>
    /// Keys are "City, Country" display strings, and the lookup works only when the form value is
    /// exactly one of them, apart from letter case. Each tuple holds latitude and longitude in
    /// decimal degrees, negative for south and west, and an IANA time zone identifier. The
    /// identifier need not name the city itself, as Delhi mapping to Asia/Kolkata shows.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (double Lat, double Lon, string Tz)> Cities =
        new Dictionary<string, (double, double, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Toronto, Canada"] = (43.6532, -79.3832, "America/Toronto"),
            ["New York, United States"] = (40.7128, -74.0060, "America/New_York"),
            ["Chicago, United States"] = (41.8781, -87.6298, "America/Chicago"),
            ["Denver, United States"] = (39.7392, -104.9903, "America/Denver"),
            ["Los Angeles, United States"] = (34.0522, -118.2437, "America/Los_Angeles"),
            ["Phoenix, United States"] = (33.4484, -112.0740, "America/Phoenix"),
            ["Vancouver, Canada"] = (49.2827, -123.1207, "America/Vancouver"),
            ["Mexico City, Mexico"] = (19.4326, -99.1332, "America/Mexico_City"),
            ["Bogotá, Colombia"] = (4.7110, -74.0721, "America/Bogota"),
            ["Lima, Peru"] = (-12.0464, -77.0428, "America/Lima"),
            ["São Paulo, Brazil"] = (-23.5505, -46.6333, "America/Sao_Paulo"),
            ["Buenos Aires, Argentina"] = (-34.6037, -58.3816, "America/Argentina/Buenos_Aires"),
            ["Santiago, Chile"] = (-33.4489, -70.6693, "America/Santiago"),
            ["London, United Kingdom"] = (51.5074, -0.1278, "Europe/London"),
            ["Paris, France"] = (48.8566, 2.3522, "Europe/Paris"),
            ["Berlin, Germany"] = (52.5200, 13.4050, "Europe/Berlin"),
            ["Madrid, Spain"] = (40.4168, -3.7038, "Europe/Madrid"),
            ["Rome, Italy"] = (41.9028, 12.4964, "Europe/Rome"),
            ["Amsterdam, Netherlands"] = (52.3676, 4.9041, "Europe/Amsterdam"),
            ["Zurich, Switzerland"] = (47.3769, 8.5417, "Europe/Zurich"),
            ["Moscow, Russia"] = (55.7558, 37.6173, "Europe/Moscow"),
            ["Istanbul, Türkiye"] = (41.0082, 28.9784, "Europe/Istanbul"),
            ["Cairo, Egypt"] = (30.0444, 31.2357, "Africa/Cairo"),
            ["Johannesburg, South Africa"] = (-26.2041, 28.0473, "Africa/Johannesburg"),
            ["Nairobi, Kenya"] = (-1.2921, 36.8219, "Africa/Nairobi"),
            ["Dubai, United Arab Emirates"] = (25.2048, 55.2708, "Asia/Dubai"),
            ["Riyadh, Saudi Arabia"] = (24.7136, 46.6753, "Asia/Riyadh"),
            ["Karachi, Pakistan"] = (24.8607, 67.0011, "Asia/Karachi"),
            ["Delhi, India"] = (28.6139, 77.2090, "Asia/Kolkata"),
            ["Bangkok, Thailand"] = (13.7563, 100.5018, "Asia/Bangkok"),
            ["Singapore, Singapore"] = (1.3521, 103.8198, "Asia/Singapore"),
            ["Jakarta, Indonesia"] = (-6.2088, 106.8456, "Asia/Jakarta"),
            ["Hong Kong, Hong Kong SAR"] = (22.3193, 114.1694, "Asia/Hong_Kong"),
            ["Shanghai, China"] = (31.2304, 121.4737, "Asia/Shanghai"),
            ["Taipei, Taiwan"] = (25.0330, 121.5654, "Asia/Taipei"),
            ["Seoul, South Korea"] = (37.5665, 126.9780, "Asia/Seoul"),
            ["Tokyo, Japan"] = (35.6762, 139.6503, "Asia/Tokyo"),
            ["Sydney, Australia"] = (-33.8688, 151.2093, "Australia/Sydney"),
            ["Melbourne, Australia"] = (-37.8136, 144.9631, "Australia/Melbourne"),
            ["Auckland, New Zealand"] = (-36.8485, 174.7633, "Pacific/Auckland"),
            ["Honolulu, United States"] = (21.3069, -157.8583, "Pacific/Honolulu"),
        };
}
