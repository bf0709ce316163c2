/*
 * Turns a named icon into an Avalonia control. A table maps each name to an optional stroked
 * outline and an optional filled shape, both written as path data in a 12x12 coordinate space. On
 * the first request for a name, Get parses both strings into geometry and caches the pair. It then
 * layers the filled shape under the outline in a fixed 12x12 panel and wraps that panel in a
 * Viewbox when another size is asked for. The same brush colours both layers and defaults to the
 * palette's primary text colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace AvaDevTools;

// ---------------------------------------------------------------------------
// Stroke icons: 12x12 path-data glyphs, the single source of truth for every
// toolbar / row-action / banner icon.
internal static class Icons
{
    // 'd' is stroked with the passed brush; 'flat' is a second path filled
    // with the same brush.
    static readonly Dictionary<string, (string? d, string? flat)> s_paths = new()
    {
        ["step-down"] = ("M6 2 V9.5 M3 6.8 L6 9.8 L9 6.8", null),
        ["step-up"] = ("M6 10 V2.5 M3 5.2 L6 2.2 L9 5.2", null),
        // Expander glyphs.
        ["expand-one"] = ("M6 2.5 V9.5 M2.5 6 H9.5", null),
        ["expand-all"] = ("M3 2.5 L6 5.5 L9 2.5 M3 6.5 L6 9.5 L9 6.5", null),
        ["fold"] = ("M3 6 L6 3 L9 6 M2.5 9.5 H9.5", null),
        ["fold-views"] = ("M3 4.5 L6 1.5 L9 4.5 M1.8 8.8 C3.5 6.6 8.5 6.6 10.2 8.8", "M6 8.6 A1.2 1.2 0 1 0 6 11 A1.2 1.2 0 1 0 6 8.6"),
        ["keep-one"] = ("M2.5 4 H9.5 M2.5 7 H7.5 M2.5 10 H5", null),
        ["collapse-all"] = ("M3 9.5 L6 6.5 L9 9.5 M3 5.5 L6 2.5 L9 5.5", null),
        ["collapse"] = ("M2.5 2.5 H9.5 M4 6.2 L6 8.2 L8 6.2 M6 8.2 V5", null),
        // Eye with a slash: the "hide" glyph.
        ["hide"] = ("M1.8 6 C3.6 3.2 8.4 3.2 10.2 6 C8.4 8.8 3.6 8.8 1.8 6 Z M2.5 9.5 L9.5 2.5", null),
        ["eye"] = ("M1.8 6 C3.6 3.2 8.4 3.2 10.2 6 C8.4 8.8 3.6 8.8 1.8 6 Z", "M6 4.7 A1.3 1.3 0 1 0 6 7.3 A1.3 1.3 0 1 0 6 4.7"),
        ["focus"] = ("M6 1 V2.6 M6 9.4 V11 M1 6 H2.6 M9.4 6 H11 M6 3.6 A2.4 2.4 0 1 0 6 8.4 A2.4 2.4 0 1 0 6 3.6", "M6 5.1 A0.9 0.9 0 1 0 6 6.9 A0.9 0.9 0 1 0 6 5.1"),
        ["scope"] = ("M4 1.5 H1.5 V4 M8 1.5 H10.5 V4 M10.5 8 V10.5 H8 M1.5 8 V10.5 H4", null),
        ["into-view"] = ("M6 1.5 V6.8 M3.5 4.6 L6 7.1 L8.5 4.6 M2 10 H10", null),
        ["focus-el"] = (null, "M3.4 1.4 L9.6 6.9 L6.6 7.3 L8.1 10.4 L6.6 11.1 L5.2 8 L3.4 9.6 Z"),
        ["repaint"] = (null, "M6 1.3 C7.8 4 9.3 5.6 9.3 7.7 A3.3 3.3 0 1 1 2.7 7.7 C2.7 5.6 4.2 4 6 1.3 Z"),
        // The exit glyph is a plain × (banner, settings, panel close).
        ["exit"] = ("M3 3 L9 9 M9 3 L3 9", null),
        ["chain-up"] = ("M2.5 1.8 H9.5 M6 10.2 V5 M3.5 7.2 L6 4.7 L8.5 7.2", null),
        ["chain-down"] = ("M2.5 10.2 H9.5 M6 1.8 V7 M3.5 4.8 L6 7.3 L8.5 4.8", null),
        ["copy"] = ("M4.2 4.2 H10.2 V10.2 H4.2 Z M2 7.9 V1.8 H8.1", null),
        ["path"] = ("M2.5 3 L5.5 6 L2.5 9 M6.5 3 L9.5 6 L6.5 9", null),
        ["xaml"] = ("M4 3 L1.5 6 L4 9 M8 3 L10.5 6 L8 9", null),
        ["camera"] = ("M1.5 3.8 H4 L5 2.3 H7 L8 3.8 H10.5 V9.7 H1.5 Z M6 4.9 A1.7 1.7 0 1 0 6 8.3 A1.7 1.7 0 1 0 6 4.9", null),
        ["report"] = ("M3 2.5 H9 V10.5 H3 Z M4.7 5.4 H7.3 M4.7 7.4 H7.3", "M4.6 1.3 H7.4 V3.2 H4.6 Z"),
        ["editor"] = ("M2 10 L2.6 7.9 L8.3 2.2 L9.8 3.7 L4.1 9.4 Z M7.2 3.3 L8.7 4.8", null),
        ["properties"] = ("M2 3.5 H10 M2 8.5 H10", "M7.4 2.2 A1.3 1.3 0 1 0 7.4 4.8 A1.3 1.3 0 1 0 7.4 2.2 M4.6 7.2 A1.3 1.3 0 1 0 4.6 9.8 A1.3 1.3 0 1 0 4.6 7.2"),
        ["timeline"] = ("M6 1.8 A4.2 4.2 0 1 0 6 10.2 A4.2 4.2 0 1 0 6 1.8 M6 3.6 V6 L7.9 7.1", null),
        ["data"] = ("M2 3.2 C2 1.8 10 1.8 10 3.2 V8.8 C10 10.2 2 10.2 2 8.8 Z M2 3.2 C2 4.6 10 4.6 10 3.2", null),
        ["track"] = ("M6 2 A4 4 0 1 0 6 10 A4 4 0 1 0 6 2", "M6 4.7 A1.3 1.3 0 1 0 6 7.3 A1.3 1.3 0 1 0 6 4.7"),
        ["stop"] = (null, "M3 3 H9 V9 H3 Z"),
        ["fold-changes"] = ("M2.5 3 H9.5 M2.5 6 H6.2 M2.5 9 H9.5", null),
        ["layout"] = ("M1.8 1.8 H10.2 V10.2 H1.8 Z M4.2 4.2 H7.8 V7.8 H4.2 Z", null),
        ["styles"] = ("M2 2.2 H8.2 V4.9 H2 Z M8.2 3.6 H10 V6.5 H6 V9.8", null),
        ["cube"] = ("M6 1.4 L10.4 3.9 V8.1 L6 10.6 L1.6 8.1 V3.9 Z M6 6.4 L10.4 3.9 M6 6.4 L1.6 3.9 M6 6.4 V10.6", null),
        ["problems"] = ("M6 1.9 L10.9 10.1 H1.1 Z M6 4.7 V7.2", "M6 8.4 A0.75 0.75 0 1 0 6 9.9 A0.75 0.75 0 1 0 6 8.4"),
        ["logs"] = ("M1.8 3.2 L4.8 6 L1.8 8.8 M6.2 8.8 H10.2", null),
        // Pick element on the Visual tree: crosshair
        ["pick"] = ("M6 1 V2.7 M6 9.3 V11 M1 6 H2.7 M9.3 6 H11 M6 2.7 A3.3 3.3 0 1 0 6 9.3 A3.3 3.3 0 1 0 6 2.7", null),
        // Heartbeat pulse line.
        ["live"] = ("M1 6.4 H3.1 L4.5 3.2 L7.2 9 L8.6 6.4 H11", null),
        ["refresh"] = ("M9.9 6.5 A4 4 0 1 1 8.9 3.1 M9.4 0.9 V3.4 H6.9", null),
        ["highlight"] = ("M1.8 2.3 H10.2 V9.7 H1.8 Z", "M3.7 4.2 H8.3 V7.8 H3.7 Z"),
        ["overlays"] = ("M6 1.4 L10.8 4.3 L6 7.2 L1.2 4.3 Z M1.2 7.3 L6 10.2 L10.8 7.3", null),
        ["pin"] = ("M6 7.2 V11", "M4.2 1.2 H7.8 V4.6 L9.4 6.4 L2.6 6.4 L4.2 4.6 Z"),
        // Speech callout with a tail.
        ["feedback"] = ("M1.8 2 H10.2 V8.2 H6.6 L4.4 10.4 V8.2 H1.8 Z", null),
        ["update"] = ("M6 8.6 V1.8 M3.4 4.4 L6 1.8 L8.6 4.4 M2.4 10.6 H9.6", null),
        ["cause"] = ("M2.1 6.5 A4 4 0 1 0 3.1 3.1 M2.6 0.9 V3.4 H5.1", null),
        // Settings gear: eight teeth around a ring hole, drawn as one path.
        ["gear"] = ("M4.56 2.76 L4.90 1.23 L7.10 1.23 L7.44 2.76 L8.09 3.13 L9.58 2.66 L10.69 4.57 L9.53 5.63 L9.53 6.37 L10.69 7.43 L9.58 9.34 L8.09 8.87 L7.44 9.24 L7.10 10.77 L4.90 10.77 L4.56 9.24 L3.91 8.87 L2.42 9.34 L1.31 7.43 L2.47 6.37 L2.47 5.63 L1.31 4.57 L2.42 2.66 L3.91 3.13 Z M4.2 6 A1.8 1.8 0 1 0 7.8 6 A1.8 1.8 0 1 0 4.2 6 Z", null),
    };

    /// <summary>
    /// Starts empty and is filled lazily by Get, one entry per icon name actually requested. An
    /// icon without a stroked or filled part stores null in that slot.
    /// </summary>
    static readonly Dictionary<string, (Geometry g, Geometry? flat)> s_geometry = new();

    // Parsed geometry is cached per icon name.
    public static Control Get(string name, IBrush? brush = null, double size = 12)
    {
        // Only the first call for a name parses its strings. Later calls reuse the same Geometry
        // objects across every Path control created for that icon.
        if (!s_geometry.TryGetValue(name, out var geometry))
        {
            // The dictionary indexer throws KeyNotFoundException for a name that is not in
            // s_paths, so callers must pass one of the listed names.
            var (path, flat) = s_paths[name];
            // The null-forgiving nulls are deliberate: "stop" has only a fill, so its g stays
            // null, and the checks below skip whichever layer is missing.
            geometry = (path is { } p ? StreamGeometry.Parse(p) : null!,
                flat is { } f ? StreamGeometry.Parse(f) : null!);
            // The parsed pair is stored only after both strings parse, so a parse exception leaves
            // no cache entry behind for that name.
            s_geometry[name] = geometry;
        }
        // A null brush falls back here, so one brush argument colours both the fill and the
        // stroke.
        brush ??= Palette.TextPrimary;
        // All icon shapes share one 12x12 viewport; other sizes scale it
        // through a Viewbox.
        var panel = new Panel { Width = 12, Height = 12 };
        // The filled shape is added first because Panel draws later children on top. For "eye",
        // the pupil is drawn first and the outline is then stroked over it.
        if (geometry.flat is not null)
            panel.Children.Add(new global::Avalonia.Controls.Shapes.Path
            {
                // This is used as a fill only, with no stroke, so its edge lines up exactly with
                // the path data.
                Data = geometry.flat,
                Fill = brush
            });
        // Icons such as "focus-el" and "repaint" have only a fill, so this layer is skipped for
        // them and the panel holds a single child.
        if (geometry.g is not null)
            panel.Children.Add(new global::Avalonia.Controls.Shapes.Path
            {
                // The outline is drawn 1.1 units wide in the 12-unit space, with round caps and
                // joins so short segments and corners read cleanly at small sizes.
                Data = geometry.g,
                Stroke = brush,
                StrokeThickness = 1.1,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            });
        // The small tolerance treats sizes within 0.01 of 12 as native, and those return the bare
        // panel with no extra wrapper.
        if (Math.Abs(size - 12) < 0.01) return panel;
        // The Viewbox scales the whole 12x12 panel, stroke width included. For example, size 18
        // gives a scale of 18/12 = 1.5, so the 1.1 stroke renders about 1.65 wide.
        return new Viewbox { Width = size, Height = size, Child = panel };
    }
}
