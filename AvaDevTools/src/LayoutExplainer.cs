using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace AvaDevTools;

/// <summary>
/// Why did the layout engine size an element the way it did?
///
/// Avalonia kept the ingredients of every measure and arrange pass — the size
/// the parent offered, the element's desired size, the slot it got, the
/// constraints (Width/Height/Min/Max) and the parent's placement rules — but
/// nothing ever assembled them into an answer. This is that assembly: a
/// step-by-step account of “measured &lt; parent offer → … → final”, with the
/// property deciding each axis named up front.
///
/// The explanation replays nothing and measures nothing: it is a reading of
/// how the engine's own rules apply to values the engine already computed, so
/// it can never disagree with what the window actually did.
/// </summary>
internal static class LayoutExplainer
{
    /// <summary>Tolerance for "these two sizes are the same" — values are doubles
    /// that went through a few additions and a clamp, so exact equality is wrong.</summary>
    private const double Eps = 0.5;

    /// <summary>Assembles the explanation, or null when the element was never
    /// measured and arranged — a collapsed element, or one not in the tree yet.</summary>
    public static LayoutExplanation? Explain(Layoutable element)
    {
        // A element that was never measured has no previous constraint, so there is nothing to
        // explain. Both this and the arrange bounds must exist, because every later step reads
        // both.
        if (LayoutInformation.GetPreviousMeasureConstraint(element) is not {} offered) return null;
        if (LayoutInformation.GetPreviousArrangeBounds(element) is not {} slotRect) return null;
        // Null for a root. DescribeOffer treats that as a top level, and the verdicts then carry
        // no parent.
        var parent = element.GetVisualParent();

        var margin = element.Margin;
        var desired = element.DesiredSize;
        // Bounds is compared to margin-free sizes below, while DesiredSize and the slot have the
        // margin subtracted in ExplainAxis before that comparison.
        var final = element.Bounds;

        // The two axes go through one rule set, parameterised by which size is
        // being decided: Stretch fills the slot, anything else keeps the
        // desired size — and only an explicit size or a Min/Max clamp can have
        // decided it instead.
        var width = ExplainAxis(new("Width", offered.Width, desired.Width, slotRect.Width, final.Width,
            margin.Left + margin.Right, element.Width, element.MinWidth, element.MaxWidth,
            element.HorizontalAlignment == HorizontalAlignment.Stretch,
            element.HorizontalAlignment.ToString(),
            Layoutable.WidthProperty, Layoutable.MinWidthProperty, Layoutable.MaxWidthProperty, parent));
        var height = ExplainAxis(new("Height", offered.Height, desired.Height, slotRect.Height, final.Height,
            margin.Top + margin.Bottom, element.Height, element.MinHeight, element.MaxHeight,
            element.VerticalAlignment == VerticalAlignment.Stretch,
            element.VerticalAlignment.ToString(),
            Layoutable.HeightProperty, Layoutable.MinHeightProperty, Layoutable.MaxHeightProperty, parent));

        // Runs after both verdicts because it marks the steps by their StepIndex.
        var steps = BuildSteps(element, parent, offered, desired, slotRect, margin, width, height);
        return new()
        {
            Steps = steps, Width = width, Height = height,
            Notes = BuildNotes(element, parent, offered, desired),
        };
    }

    // ── One axis ───────────────────────────────────────────────────────────

    /// Every input the two deciding rules read for one axis, gathered up front
    /// so the rules below are written once instead of once per axis.
    private sealed record AxisData(string Axis,
        double Offered, double Desired, double Slot, double Final, double Margin,
        double Explicit, double Min, double Max, bool Stretch, string AlignName,
        AvaloniaProperty ExplicitProperty, AvaloniaProperty MinProperty,
        AvaloniaProperty MaxProperty, Visual? Parent);

    /// <summary>
    /// One axis, and the names are the whole point of the feature: the verdict
    /// says which property's value the engine actually ran with, and says so
    /// before anyone reads the maths — clamps and explicit sizes are exactly
    /// the properties you can set, so they are explained first.
    /// </summary>
    private static LayoutAxisVerdict ExplainAxis(AxisData d)
    {
        // Floored at 0 so a margin larger than the desired size can't give a negative content
        // size. For example, desired 120 with margin 10+10 gives content 100.
        var content = Math.Max(0, d.Desired - d.Margin);   // what the content asked for, margin aside
        var slot = Math.Max(0, d.Slot - d.Margin);
        var v = new LayoutAxisVerdict { Axis = d.Axis, Final = d.Final };

        // 1 · Explicit — Width/Height set a size, but the Min/Max band may
        //     still have overruled it (last step wins).
        if (!double.IsNaN(d.Explicit))
        {
            // Max is tested before Min, so when both contradict the explicit size, Max is named.
            // For example, Width 200 with MaxWidth 150 and final 150 gives a Max verdict.
            if (d.Max < d.Explicit && Near(d.Final, d.Max))
                Deciding(v, LayoutDecider.Max, d.MaxProperty, 2,
                    $"{d.Axis} = {Fmt(d.Final)} — {d.Axis} is set to {Fmt(d.Explicit)}, but Max{d.Axis} clamps it.");
            else if (d.Min > d.Explicit && Near(d.Final, d.Min))
                Deciding(v, LayoutDecider.Min, d.MinProperty, 2,
                    $"{d.Axis} = {Fmt(d.Final)} — {d.Axis} is set to {Fmt(d.Explicit)}, but Min{d.Axis} pushes it up.");
            else
                Deciding(v, LayoutDecider.Explicit, d.ExplicitProperty, 2,
                    $"{d.Axis} = {Fmt(d.Final)} — set explicitly ({d.Axis} = {Fmt(d.Explicit)}).");
            // An explicit size ends the axis here, so the content and Stretch rules below never
            // see it.
            return v;
        }

        // 2 · Content — the desired size, unless Stretch grew it to the slot,
        //     unless Max shrank it, unless Min grew it.
        var unclamped = d.Stretch && !double.IsInfinity(d.Offered)   // Stretch with infinite space just asks for the desired size
            ? slot : content;

        // The Eps allowance keeps rounding noise from being reported as a clamp. An infinite Max
        // never clamps. The engine has already clamped the desired size into the Min band, so a
        // content size sitting at a MinWidth above 0 is Min's doing.
        if (!double.IsInfinity(d.Max) && unclamped > d.Max + Eps && Near(d.Final, d.Max))
            Deciding(v, LayoutDecider.Max, d.MaxProperty, 2,
                $"{d.Axis} = {Fmt(d.Final)} — would be {Fmt(unclamped)}, clamped by Max{d.Axis}.");
        else if (d.Min > 0 && d.Min + Eps >= unclamped && Near(d.Final, d.Min))
            Deciding(v, LayoutDecider.Min, d.MinProperty, 2,
                $"{d.Axis} = {Fmt(d.Final)} — content wanted no more, Min{d.Axis} pushes it up.");
        // Stretch grew it to the slot — the parent allotted the element more
        // room than its content asked for.
        else if (d.Stretch && !double.IsInfinity(d.Offered)
                          && Near(d.Final, slot) && slot > content + Eps)
        {
            // Step 3 is the alignment step. No property is named because the slot comes from the
            // parent's layout, not a setting on the element.
            Deciding(v, LayoutDecider.ParentSlot, null, 3, d.Axis + " = " + Fmt(d.Final) + " — Stretch fills the slot the parent allotted.");
            v.Element = d.Parent;   // the thing that set the slot is the parent's measure, not the element's own
        }
        // Desired clamped to the offer — the content asked for more than the
        // parent granted, so the element reports what it was given: a squeezed
        // element can never report a desired size above the offer.
        else if (d.Stretch && !double.IsInfinity(d.Offered)
                          && Near(d.Final, slot) && Near(d.Desired, d.Offered))
        {
            // Step 0 is the offer step. Desired and Offered both include the margin, so they are
            // compared directly. This is reached only when the slot is not larger than the
            // content, because the previous branch takes that case first.
            Deciding(v, LayoutDecider.ParentSlot, null, 0, d.Axis + " = " + Fmt(d.Final) +
                " — capped by the parent's offer (the content may have wanted more).");
            v.Element = d.Parent;
        }
        else
        {
            // The alignment is named only when it is not Stretch, since that alignment is what
            // kept the desired size.
            var note = d.Stretch ? "" : $" (alignment {d.AlignName} keeps it at its desired size)";
            Deciding(v, LayoutDecider.Content, null, 1,
                $"{d.Axis} = {Fmt(d.Final)} — sized by its content{note}.");
        }
        return v;
    }

    // ── The narrative ──────────────────────────────────────────────────────

    private static List<LayoutExplainStep> BuildSteps(Layoutable element, Visual? parent,
        Size offered, Size desired, Rect slot, Thickness margin,
        LayoutAxisVerdict width, LayoutAxisVerdict height)
    {
        var steps = new List<LayoutExplainStep>
        {
            // The single most important ingredient: every outcome here is a
            // consequence of this one number, and usually it exists nowhere else.
            new() { Title = "The parent offered",
                    Detail = DescribeOffer(element, parent) + " Offered: " + FmtSize(offered) + "." },
            new() { Title = "The element desired",
                    Detail = margin == default
                        ? "It measured its content and asked for " + FmtSize(desired) + "."
                        : $"It measured its content and asked for {FmtSize(desired)} — that includes margin {FmtThickness(margin)}." },
            new() { Title = "Constraints applied", Detail = DescribeConstraints(element) },
            new() { Title = "Alignment placed it", Detail = DescribePlacement(element, slot, margin) },
        };
        // StepIndex is a position in the list above (0 offer, 1 desired, 2 constraints, 3
        // placement). Reordering or inserting steps means updating every Deciding call. Both axes
        // may mark the same step.
        steps[width.StepIndex].IsDeciding = true;
        steps[height.StepIndex].IsDeciding = true;
        return steps;
    }

    /// <summary>What kind of panel offered what — each Avalonia panel has its
    /// own rule, and the offered value only means something in the context of that rule.</summary>
    private static string DescribeOffer(Layoutable element, Visual? parent)
    {
        // A TopLevel is explained as sized by the window system even when it has a visual parent.
        if (parent is null || element is TopLevel)
            return "Top level — sized by the window system, not by a parent panel.";

        switch (parent)
        {
            case StackPanel sp:
            {
                var vertical = sp.Orientation == Orientation.Vertical;
                var stacked = vertical ? "height" : "width";
                return $"StackPanel stacks {(vertical ? "vertically" : "horizontally")}: it offers unbounded {stacked} " +
                       $"and never stretches children along the stacking axis beyond their desired {stacked}.";
            }
            // Grid.GetColumn and GetRow take a Control, so other Layoutables fall through to the
            // default case.
            case Grid grid when element is Control gridCell:
                return DescribeGridCell(gridCell, grid);
            case DockPanel dp when element is Control dc:
            {
                var dock = DockPanel.GetDock(dc);
                // Only the last child fills, and only when LastChildFill is on. Every other child
                // gets the docking text.
                var fillsRemainingSpace = dp.LastChildFill
                    && dp.Children.LastOrDefault() == element;
                return fillsRemainingSpace
                    ? "DockPanel: this is the last child — it gets all the remaining space."
                    : $"DockPanel, docked {dock}: it gets its desired size on the docking axis, the full panel on the other.";
            }
            case Canvas:
                return "Canvas offers unbounded space in both axes — size comes from the element itself.";
            case WrapPanel:
                return "WrapPanel offers the remaining space on the current line, wrapping when it runs out.";
            // This case must stay above ContentPresenter, because ScrollContentPresenter derives
            // from it.
            case ScrollContentPresenter or ScrollViewer:
                return "ScrollViewer offers unbounded space along the scrollable axis — content is never squeezed there.";
            // The plain Border case must precede the general Border case, and both must precede
            // Decorator, since Border is a Decorator.
            case Border border when border.Padding == default && border.BorderThickness == default:
                return "Border passes its own space straight through.";
            case Border:
                return "Border passes its own space minus Padding and BorderThickness.";
            case ContentPresenter or Decorator:
                return parent.GetType().Name + " passes its own space through to the content.";
            default:
                return parent.GetType().Name + " measured it.";
        }
    }

    /// <summary>The cell the element occupies — which is why a button stuck at
    /// Auto width in an Auto column ignores Stretch: Auto columns size to content.</summary>
    private static string DescribeGridCell(Control element, Grid grid)
    {
        var column = Grid.GetColumn(element);
        var row = Grid.GetRow(element);
        // An index past the definitions falls back to Star, matching a Grid with no definitions
        // acting as one star cell.
        var columnLength = column < grid.ColumnDefinitions.Count ? grid.ColumnDefinitions[column].Width : GridLength.Star;
        var rowLength = row < grid.RowDefinitions.Count ? grid.RowDefinitions[row].Height : GridLength.Star;
        return $"Grid cell (column {column}: {FmtGridLength(columnLength)}, row {row}: {FmtGridLength(rowLength)}) — " +
               "Auto sizes to content (offers ∞), * shares the leftover space.";
    }

    /// <summary>The explicit size and the Min/Max band the measure ran inside.</summary>
    private static string DescribeConstraints(Layoutable element)
    {
        var parts = new List<string>();
        // NaN means unset for Width and Height. Min is listed only above 0, and Max only when
        // finite. This mirrors the defaults, so an untouched element gets the "nothing clamps"
        // text.
        if (!double.IsNaN(element.Width)) parts.Add("Width = " + Fmt(element.Width));
        if (!double.IsNaN(element.Height)) parts.Add("Height = " + Fmt(element.Height));
        if (element.MinWidth > 0) parts.Add("MinWidth = " + Fmt(element.MinWidth));
        if (!double.IsInfinity(element.MaxWidth)) parts.Add("MaxWidth = " + Fmt(element.MaxWidth));
        if (element.MinHeight > 0) parts.Add("MinHeight = " + Fmt(element.MinHeight));
        if (!double.IsInfinity(element.MaxHeight)) parts.Add("MaxHeight = " + Fmt(element.MaxHeight));
        return parts.Count == 0
            ? "No explicit size, no Min/Max — nothing clamps the measured size."
            : string.Join(" · ", parts) + " — explicit size wins over content, Min/Max clamp everything.";
    }

    private static string DescribePlacement(Layoutable element, Rect slot, Thickness margin)
    {
        static string AxisPlacement(string axis, string name, bool stretch) =>
            stretch ? axis + ": Stretch fills the slot."
                    : axis + ": " + name + " keeps the desired size and positions it in the remainder.";
        var h = element.HorizontalAlignment;
        var v = element.VerticalAlignment;
        // Margin is appended after both axes so the sentence reads slot, placement, then margin.
        var m = margin == default ? "" : " Margin takes " + FmtThickness(margin) + " out of the slot first.";
        return $"The parent allotted a {FmtSize(slot.Size)} slot. " +
               AxisPlacement("Horizontally", h.ToString(), h == HorizontalAlignment.Stretch) + " " +
               AxisPlacement("Vertically", v.ToString(), v == VerticalAlignment.Stretch) + m;
    }

    /// <summary>Observations about the parent or the element that are true of
    /// this layout but easy to misread — only ever about things that were
    /// actually observed, never speculation.</summary>
    private static IReadOnlyList<string> BuildNotes(Layoutable element, Visual? parent, Size offered, Size desired)
    {
        var notes = new List<string>();

        // && binds tighter than ||, so this is (width squeezed) or (height squeezed). An infinite
        // offer is skipped because nothing can equal it.
        if (!double.IsInfinity(offered.Width) && Near(desired.Width, offered.Width) ||
            !double.IsInfinity(offered.Height) && Near(desired.Height, offered.Height))
            notes.Add("The desired size equals the offer — the content may have wanted more: a squeezed element never reports a desired size above what was offered.");

        switch (parent)
        {
            case Canvas:
                notes.Add("Canvas ignores alignment — position comes from Canvas.Left / Canvas.Top.");
                break;
            case Grid grid when element is Control cell:
            {
                var column = Grid.GetColumn(cell);
                var row = Grid.GetRow(cell);
                // The bounds check comes before indexing. A column past the definitions is never
                // treated as Auto, so it gets no note.
                if (element.HorizontalAlignment == HorizontalAlignment.Stretch && column < grid.ColumnDefinitions.Count
                    && grid.ColumnDefinitions[column].Width.IsAuto)
                    notes.Add("An Auto column sizes to content, so horizontal Stretch has nothing to fill — use a * column to make Stretch matter.");
                if (element.VerticalAlignment == VerticalAlignment.Stretch && row < grid.RowDefinitions.Count
                    && grid.RowDefinitions[row].Height.IsAuto)
                    notes.Add("An Auto row sizes to content, so vertical Stretch has nothing to fill — use a * row to make Stretch matter.");
                break;
            }
            // The guard picks the alignment on the stacking axis, so Stretch on the cross axis
            // adds no note.
            case StackPanel sp when sp.Orientation == Orientation.Vertical
                                        ? element.VerticalAlignment == VerticalAlignment.Stretch
                                        : element.HorizontalAlignment == HorizontalAlignment.Stretch:
                notes.Add("A StackPanel never stretches children along its stacking axis — Stretch there behaves like the desired size.");
                break;
        }
        return notes;
    }

    // ── Tiny helpers ────────────────────────────────────────────────────────

    private static bool Near(double a, double b) => Math.Abs(a - b) <= Eps;

    /// <summary>NaN reads as “Auto”; infinity as the unbounded offer it is.</summary>
    private static string Fmt(double value) =>
        double.IsNaN(value) ? "Auto" : double.IsPositiveInfinity(value) ? "∞" : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private static string FmtSize(Size size) => Fmt(size.Width) + " × " + Fmt(size.Height);

    /// <summary>
    /// A uniform thickness prints as one number. Otherwise the order is Left, Top, Right, Bottom,
    /// for example 4,8,4,8.
    /// </summary>
    private static string FmtThickness(Thickness t) =>
        t.Left == t.Right && t.Top == t.Bottom && t.Left == t.Top
            ? Fmt(t.Left)
            : $"{Fmt(t.Left)},{Fmt(t.Top)},{Fmt(t.Right)},{Fmt(t.Bottom)}";

    /// <summary>
    /// Anything neither Auto nor Star is an absolute length, so it gets a px suffix.
    /// </summary>
    private static string FmtGridLength(GridLength length) =>
        length.IsAuto ? "Auto" : length.IsStar ? Fmt(length.Value) + "*" : Fmt(length.Value) + " px";

    /// <summary>Records the deciding rule on a verdict.</summary>
    internal static void Deciding(LayoutAxisVerdict v, LayoutDecider decider, AvaloniaProperty? property, int step, string text)
    {
        // Every branch of ExplainAxis calls this exactly once, so these four fields are always set
        // together.
        v.Decider = decider;
        v.Property = property;
        v.StepIndex = step;
        v.Text = text;
    }
}
