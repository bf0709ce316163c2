using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaDevTools.Tree;

namespace AvaDevTools.Variants;

/// <summary>
/// Per-element text checks for the variant sweep. For every text-bearing element this records whether its text
/// is clipped, whether it sticks out of the window's client area, and how its contrast reads.
/// </summary>
internal static class VariantChecks
{
    /// <summary>
    /// How far an element may stick out past the window's client edge before it reads as hidden. Bounds are
    /// fractional after layout, so an exact 0-px edge line shows up as a few tenths of a pixel out; anything
    /// real (the shapes these checks exist for) is tens of pixels.
    /// </summary>
    private const double Tolerance = 0.5;

    /// <summary>
    /// What the element is, in a word a finding can carry: its name beats its text, which beats a bare type.
    /// </summary>
    public static string LabelFor(AvaloniaObject? element)
    {
        // a name says which part of the surface this is, where the text may be whatever was put in it
        if (element is StyledElement { Name: { Length: > 0 } name } styled)
        {
            return $"{styled.GetType().Name} \"{name}\"";
        }

        // an anonymous element (a lone TextBlock): its text says what is there
        if (TextOf(element) is { Length: > 0 } text)
        {
            // element is non-null here, because TextOf returns text only for a TextBlock or
            // TextBox.
            return element!.GetType().Name + " “" + Ellipsis(text) + "”";
        }

        return element?.GetType().Name ?? "(no element)";
    }

    private static string? TextOf(AvaloniaObject? element) => element switch
    {
        TextBlock block => block.Text, TextBox box => box.Text, _ => null
    };

    private static string Ellipsis(string text)
    {
        // multi-line text flattened to one line, and bounded: this is a tooltip row, not a log message
        var oneLine = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        // A 50-character line becomes its first 42 characters plus the ellipsis.
        return oneLine.Length > 42 ? oneLine[..42] + "…" : oneLine;
    }

    /// <summary>
    /// Reads every text-bearing element under <paramref name="roots"/>, keyed by reference.
    /// </summary>
    public static Dictionary<AvaloniaObject, ElementObservation> Observe(IReadOnlyList<TopLevel> roots)
    {
        // Keyed by instance, so two distinct elements never merge into one entry, and lookups need
        // the very same object.
        var observed = new Dictionary<AvaloniaObject, ElementObservation>(
            ReferenceEqualityComparer.Instance);

        foreach (var root in roots)
        {
            // the client area: the surface a variant is measured against
            var clientSize = root.ClientSize;
            foreach (var element in TreeStructure.DescendantsWithContent(root))
            {
                if (element is not Visual visual || !IsTextBearing(element))
                {
                    continue;
                }

                // a disabled element draws its text dimmed on purpose, so its contrast is not read
                var reads = visual.IsEffectivelyVisible;
                var contrast = reads && element is not Control { IsEffectivelyEnabled: false }
                    ? ContrastCheck.For(element)
                    : null;
                // Later roots overwrite an element already seen. An invisible element is never
                // reported as clipped or outside, and without a contrast reading Ratio is null and
                // Threshold is 0.
                observed[element] = new ElementObservation(reads, reads && IsTextClipped(element),
                    FontSizeOf(element), reads && IsOutsideRoot(visual, root, clientSize),
                    contrast?.Ratio, contrast?.Threshold ?? 0);
            }
        }

        return observed;
    }

    /// <summary>Only the two built-in text-bearing kinds, which carry the text as an ordinary property. A blank
    /// string counts for neither.</summary>
    private static bool IsTextBearing(AvaloniaObject element) => element switch
    {
        TextBlock block => !string.IsNullOrWhiteSpace(block.Text),
        TextBox box => !string.IsNullOrWhiteSpace(box.Text),
        _ => false
    };

    /// <summary>
    /// Whether any of the element's text is cut off by its box: elided lines, text taller than the box, or
    /// wrapped rows that run past it. For a <see cref="TextBox"/> the text is measured against its presenter.
    /// </summary>
    private static bool IsTextClipped(AvaloniaObject element)
    {
        try
        {
            if (element is TextBox box)
            {
                return IsBoxClipped(box);
            }

            if (element is not TextBlock block)
            {
                return false;
            }

            var layout = block.TextLayout;

            // a line Avalonia elided against MaxLines/TextTrimming has lost text
            if (layout.TextLines.Any(line => line.HasCollapsed))
            {
                return true;
            }

            // heights are pixel-snapped and fractional, so compare with the same tolerance as the edge check
            // rather than exactly
            if (layout.Height > InnerHeight(block) + Tolerance)
            {
                return true;
            }

            // wrapped text can still run past the block's own box
            return OverflowsVertically(block);
        }
        catch
        {
            return false; // unmeasurable counts as unclipped rather than aborting the audit
        }
    }

    /// <summary>A TextBox's text against its presenter; inside a ScrollViewer the text scrolls instead of being lost.</summary>
    private static bool IsBoxClipped(TextBox box)
    {
        // With no presenter or no layout there is nothing to measure, so the box counts as
        // unclipped.
        var presenter = box.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        var layout = presenter?.TextLayout;
        if (layout is null)
        {
            return false;
        }

        if (layout.TextLines.Any(line => line.HasCollapsed))
        {
            return true;
        }

        // Only ancestors between the presenter and its own box count; a ScrollViewer further out
        // does not excuse text cut off inside the box.
        foreach (var ancestor in presenter!.GetVisualAncestors())
        {
            if (ancestor == box)
            {
                break;
            }

            if (ancestor is ScrollViewer)
            {
                return false;
            }
        }

        // Overflow in either dimension past the presenter counts.
        return layout.Height > presenter.Bounds.Height + Tolerance
            || layout.Width > presenter.Bounds.Width + Tolerance;
    }

    /// <summary>Whether the block's text, wrapped at its inner width, needs more height than the block has.</summary>
    private static bool OverflowsVertically(TextBlock block)
    {
        var width = InnerWidth(block);
        var height = InnerHeight(block);
        // Unwrapped text has no rows to re-flow, and padding that leaves no inner width or height
        // gives nothing to measure against.
        if (block.TextWrapping == TextWrapping.NoWrap || width <= 0 || height <= 0)
        {
            return false;
        }

        var text = block.Text;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Re-measured at the inner width; the brush is null because only the size is used.
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, block.FlowDirection,
            new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch), block.FontSize, null)
        {
            MaxTextWidth = width
        };
        // Only a positive line height is passed on; NaN or zero keeps the font's own spacing.
        if (block.LineHeight > 0)
        {
            formatted.LineHeight = block.LineHeight;
        }

        // part of a line of slack, so rounding between the two measurements is not read as overflow
        var slack = Math.Max(Tolerance, block.FontSize * 0.6);
        return formatted.Height > height + slack;
    }

    private static double InnerWidth(TextBlock block) =>
        block.Bounds.Width - block.Padding.Left - block.Padding.Right;

    private static double InnerHeight(TextBlock block) =>
        block.Bounds.Height - block.Padding.Top - block.Padding.Bottom;

    /// <summary>
    /// NaN for any other kind, which Observe never stores because it keeps only text-bearing
    /// elements.
    /// </summary>
    private static double FontSizeOf(AvaloniaObject element) => element switch
    {
        TextBlock block => block.FontSize, TextBox box => box.FontSize, _ => double.NaN
    };

    /// <summary>Whether the element's bounds stick out of the window's client area.</summary>
    private static bool IsOutsideRoot(Visual visual, TopLevel root, Size clientSize)
    {
        // An empty client area has no edge to measure against, so nothing is reported as outside
        // it.
        if (clientSize.Width <= 0 || clientSize.Height <= 0)
        {
            return false;
        }

        // inside a scroller, lying past the visible area is ordinary scrolling
        if (visual.GetVisualAncestors().OfType<ScrollViewer>().Any())
        {
            return false;
        }

        // With no transform to the root there is nothing to place the element against.
        if (visual.TransformToVisual(root) is not { } transform)
        {
            return false;
        }

        // The element's own box at the origin, mapped into window coordinates; a rotated or scaled
        // element is judged by the upright box that encloses it.
        var bounds = new Rect(visual.Bounds.Size).TransformToAABB(transform);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        // Either side counts, so an element at x = 750 that is 100 wide in an 800-wide client ends
        // at 850 and is out, and so is one starting left of or above 0.
        return bounds.Right > clientSize.Width + Tolerance || bounds.Bottom > clientSize.Height + Tolerance
            || bounds.X < -Tolerance || bounds.Y < -Tolerance;
    }
}

/// <summary>
/// What to look at for a variant: where it is, what is wrong, and which variant it is.
/// </summary>
/// <param name="Others">How many further elements showed the same problem in this variant.</param>
/// <param name="WhyNoShot">Why the finding comes without a picture; null when there is one.</param>
internal sealed record VariantFinding(string Key, ProblemSeverity Severity, string Title, string Reason,
    AvaloniaObject? Element, string ElementLabel, string VariantId, string VariantName,
    Avalonia.Media.Imaging.Bitmap? Shot = null, Avalonia.Media.Color? Backdrop = null,
    bool ShotInContext = false, int Others = 0, string? WhyNoShot = null);

/// <summary>What one variant produced, narrowed to what the dialog reports.</summary>
/// <remarks>
/// <see cref="Applied"/> tells whether the variant was applied; when it was not, <see cref="Refusal"/> says why.
/// </remarks>
internal sealed record VariantResult(string VariantId, string VariantName, bool Applied, string? Refusal,
    int FindingCount, string? Note = null);
