using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace AvaDevTools;

/// <summary>
/// Contrast between an element's text and what it sits on.
///
/// What is behind the text is whatever is solid and opaque, walking up the visual
/// tree. A translucent brush is composited over what is behind it first.
/// </summary>
internal readonly record struct ContrastResult(
    double Ratio,
    double Threshold,
    Color Foreground,
    Color Background,
    bool IsLargeText)
{
    /// <summary>Whether the text clears the threshold.</summary>
    public bool Passes => Ratio >= Threshold;

    /// <summary>One line describing the result.</summary>
    public string Describe() => Passes
        ? $"{Ratio:0.0}:1 against {Threshold:0.0}:1 required"
        : $"{Ratio:0.0}:1 — below the {Threshold:0.0}:1 WCAG asks for at this size";
}

internal static class ContrastCheck
{
    // WCAG AA thresholds.
    private const double LargePx = 24;      // ≥18pt at 96dpi
    /// <summary>
    /// 14pt at 96dpi is 14 × 96 / 72 ≈ 18.67px, and 18pt is 24px.
    /// </summary>
    private const double LargeBoldPx = 18.67; // ≥14pt bold = bold ≥ 700

    /// <summary>
    /// The contrast for an element's own text, or null when there's no text or no
    /// solid colour to measure against.
    /// </summary>
    public static ContrastResult? For(AvaloniaObject element)
    {
        var (brush, fontSize, fontWeight, hasText) = TextFacts(element);
        if (!hasText || element is not Visual v)
            return null;

        var fg = SolidOf(brush);
        // A fully transparent or non-solid foreground has no colour to measure, so there is no
        // result.
        if (fg is not { A: > 0 })
            return null;

        var bg = BackgroundBehind(v);
        if (bg is null)
            return null;

        // A translucent foreground shows the field it is over, so that is the pair it
        // actually makes. A translucent background never reaches this point — the walk
        // below composites each rung over what is behind it before returning.
        var foreground = fg.Value.A == 255 ? fg.Value : Composite(fg.Value, bg.Value);
        // A 20px bold (700) run is large and needs 3.0. At normal weight it needs 4.5.
        var large = fontSize >= LargePx || (fontSize >= LargeBoldPx && (int)fontWeight >= 700);
        return new ContrastResult(
            Ratio(foreground, bg.Value),
            large ? 3.0 : 4.5,
            foreground, bg.Value, large);
    }

    /// <summary>
    /// The text facts for an element — brush, size, weight and whether there is
    /// visible text. Only TextBlock and TextBox answer; anything else has no single
    /// text property to read.
    /// </summary>
    private static (IBrush? Brush, double FontSize, FontWeight FontWeight, bool HasText) TextFacts(AvaloniaObject element) => element switch
    {
        TextBlock tb => (tb.Foreground, tb.FontSize, tb.FontWeight, !string.IsNullOrWhiteSpace(tb.Text)),
        TextBox tx => (tx.Foreground, tx.FontSize, tx.FontWeight, !string.IsNullOrWhiteSpace(tx.Text)),
        _ => (null, 0, FontWeight.Normal, false),
    };

    /// <summary>
    /// What an element's text is composited against: walk up until something solid is
    /// found, compositing each translucent rung over it on the way back down.
    /// </summary>
    internal static Color? BackgroundBehind(Visual element)
    {
        var stack = new List<Color>();
        for (Visual? v = element; v is not null; v = v.GetVisualParent())
        {
            // A brush with zero opacity paints nothing, so the walk looks past it.
            if (BackgroundOf(v) is not { } brush || brush.Opacity <= 0)
                continue;
            // A gradient or image here hides the choice of colour, so there is none
            // to report rather than a guess.
            var c = SolidOf(brush);
            if (c is null)
                return null;
            if (brush.Opacity < 1)
                c = Color.FromArgb((byte)Math.Round(c.Value.A * brush.Opacity), c.Value.R, c.Value.G, c.Value.B);
            // A fully transparent solid colour hides nothing and is skipped like a missing
            // background.
            if (c.Value.A == 0)
                continue;
            stack.Add(c.Value);
            // The first opaque rung ends the walk. The stack runs from the element outward, so the
            // translucent rungs are composited from the one nearest the opaque rung back down to
            // the element's own.
            if (c.Value.A == 255)
            {
                var bg = c.Value;
                for (var i = stack.Count - 2; i >= 0; i--)
                    bg = Composite(stack[i], bg);
                return bg;
            }
        }
        // Reaching the root without an opaque rung leaves nothing solid to measure against.
        return null;
    }

    /// <summary>The background brush a visual paints, for borders, panels and templated controls.</summary>
    private static IBrush? BackgroundOf(Visual visual) => visual switch
    {
        Border b => b.Background,
        Panel p => p.Background,
        TemplatedControl tc => tc.Background,
        _ => null,
    };

    /// <summary>A brush's colour, or null when it is not a solid one.</summary>
    private static Color? SolidOf(IBrush? brush) => brush is ISolidColorBrush s ? s.Color : (Color?)null;

    /// <summary>Source-over compositing of a translucent colour onto a solid one.</summary>
    private static Color Composite(Color over, Color under)
    {
        // The result is always opaque. Each channel is a weighted mix of two bytes, so it stays
        // within 0..255.
        var a = over.A / 255.0;
        return Color.FromRgb(
            (byte)Math.Round(over.R * a + under.R * (1 - a)),
            (byte)Math.Round(over.G * a + under.G * (1 - a)),
            (byte)Math.Round(over.B * a + under.B * (1 - a)));
    }

    /// <summary>WCAG contrast ratio, 1..21.</summary>
    public static double Ratio(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // The lighter colour goes on top, so argument order doesn't matter.
        if (lb > la)
            (la, lb) = (lb, la);
        // White on black gives (1 + 0.05) / (0 + 0.05) = 21, and equal colours give 1.
        return (la + 0.05) / (lb + 0.05);
    }

    private static double Luminance(Color color)
    {
        double Channel(byte raw)
        {
            var c = raw / 255.0;
            // This turns an sRGB channel byte into linear light, with a straight segment near
            // black.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }
}
