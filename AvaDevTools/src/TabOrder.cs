using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace AvaDevTools;

/// <summary>
/// How Tab travels from one control to the next.
///
/// When the framework's own <c>TabNavigation.GetNextTab</c> can be found by reflection, the walk
/// follows it. Otherwise the order is computed from the visual tree, using
/// <c>KeyboardNavigation.TabIndex</c> and the containers' <c>TabNavigation</c> modes.
/// </summary>
internal static class TabOrder
{
    /// <summary>
    /// Upper bound on stops collected by either walk, so a tree that keeps yielding new controls
    /// ends here instead of growing without limit.
    /// </summary>
    private const int MaxStops = 4000;

    // Framework route. When the member can't be resolved, this stays null and the computed walk
    // below is used instead.
    private static readonly MethodInfo? s_getNextTab = ResolveGetNextTab();

    /// <summary>
    /// Looks the member up by name and by the exact signature (IInputElement, bool), static and
    /// public. Any mismatch gives null, and the computed walk takes over.
    /// </summary>
    private static MethodInfo? ResolveGetNextTab()
    {
        // Any exception while resolving counts the same as a missing member.
        try
        {
            // Internal type in Avalonia.Input.Navigation — reflection into framework internals.
            return typeof(KeyboardNavigation).Assembly
                .GetType("Avalonia.Input.Navigation.TabNavigation")?
                .GetMethod("GetNextTab", BindingFlags.Static | BindingFlags.Public,
                    binder: null, types: new[] { typeof(IInputElement), typeof(bool) },
                    modifiers: null);
        }
        catch { return null; }
    }

    /// <summary>Whether the focus walk is the one the framework itself would use.</summary>
    public static bool UsesFrameworkWalker => s_getNextTab != null;

    public static TabOrderReport For(TopLevel root)
    {
        List<Control> reached;
        bool cycles;

        if (s_getNextTab is not null)
        {
            (reached, cycles) = FrameworkWalk(root);
        }
        else
        {
            (reached, cycles) = ComputedWalk(root);
        }

        // A framework walk that surfaces nothing is treated as one that failed.
        TabOrderSource source = s_getNextTab is null ? TabOrderSource.Computed : TabOrderSource.Framework;
        // If both walks come back empty, the report still names the framework as its source, and
        // Cycles comes from the computed walk.
        if (source == TabOrderSource.Framework && reached.Count == 0)
        {
            (reached, cycles) = ComputedWalk(root);
            if (reached.Count > 0) source = TabOrderSource.Computed;
        }

        // Identity set, so a control that overrides Equals still counts once. It decides what
        // Unreachable leaves out.
        var seen = new HashSet<Control>(ControlReferenceComparer.Instance);
        foreach (Control element in reached) seen.Add(element);

        // Numbers start at 1: the third control reached becomes stop 3.
        var stops = reached.Select((element, i) =>
            new TabStop(i + 1, element, Describe(element))).ToList();

        return new TabOrderReport(source, stops, Unreachable(root, seen), cycles, HasCustomNavigation(root));
    }

    /// <summary>The computed walk, exposed for tests.</summary>
    internal static IReadOnlyList<Control> ComputedOrderForTest(TopLevel root) => ComputedWalk(root).Reached;

    /// <summary>
    /// Follow Avalonia's own walk from the root, stop by stop. A stop that comes round again ends
    /// the walk; if it is the first stop, the order cycles. The walk is bounded by <c>MaxStops</c>.
    /// </summary>
    private static (List<Control> Reached, bool Cycles) FrameworkWalk(TopLevel root)
    {
        var reached = new List<Control>();
        var seen = new HashSet<Control>(ControlReferenceComparer.Instance);
        var cycles = false;

        // The first step is tried with goDownOnly set, then without it. Whichever yields an
        // element starts the walk.
        var current = NextTab(root, true) ?? NextTab(root, false);
        // The walk ends on null, on a result that is not a Control, or at MaxStops.
        while (current is Control control && reached.Count < MaxStops)
        {
            if (!seen.Add(control))
            {
                // Only a return to the first stop counts as cycling. A,B,C,B ends at the second B
                // with Cycles false.
                cycles = reached.Count > 0 && ReferenceEquals(control, reached[0]);
                break;
            }

            reached.Add(control);
            current = NextTab(control, false);
        }

        return (reached, cycles);
    }

    private static IInputElement? NextTab(IInputElement from, bool goDownOnly)
    {
        // A failed invoke, or a result that is not an IInputElement, gives null, which ends the
        // walk.
        try { return s_getNextTab!.Invoke(null, new object[] { from, goDownOnly }) as IInputElement; }
        catch { return null; }
    }

    private static (List<Control> Reached, bool Cycles) ComputedWalk(TopLevel root)
    {
        var reached = new List<Control>();
        // The root is never a stop itself; only its descendants are added.
        Descend(root, reached, 0);
        // The order wraps round when the root itself cycles.
        return (reached, ModeOf(root) == KeyboardNavigationMode.Cycle);
    }

    /// <summary>Descend into <paramref name="container"/>: children by TabIndex, or the remembered
    /// active element of a TabOnce container.</summary>
    private static void Descend(Visual container, List<Control> elements, int depth)
    {
        // Depth beyond 64 or a full list stops the descent silently, leaving the order partial.
        if (depth > 64 || elements.Count >= MaxStops) return; // bound the depth and the walk

        KeyboardNavigationMode mode = ModeOf(container);

        // None: the container's children are out of the walk entirely.
        if (mode == KeyboardNavigationMode.None) return;

        // Once: re-entering the container picks up the element that was active last time, not the
        // first child. Only when that element is still a tab stop — otherwise fall through to the
        // ordinary walk.
        if (mode == KeyboardNavigationMode.Once
            && container is InputElement ie
            && KeyboardNavigation.GetTabOnceActiveElement(ie) is Control remembered
            && IsTabStop(remembered))
        {
            // The remembered element is added alone; its own children are not descended into.
            elements.Add(remembered);
            return;
        }

        // Visible children in TabIndex order; within the container's own children only.
        var children = container.GetVisualChildren().OfType<Control>()
            .Where(c => c.IsEffectivelyVisible)
            .OrderBy(KeyboardNavigation.GetTabIndex)
            .ToList();

        // Where this container's stops begin in the shared list, so a Once container can be cut
        // back to its first stop.
        int containerStart = elements.Count;

        // OrderBy is stable, so children with equal TabIndex keep their visual-tree order.
        foreach (Control child in children)
        {
            // Pre-order: a child comes before its descendants. A child that is not a stop is still
            // descended into.
            if (IsTabStop(child)) elements.Add(child);
            Descend(child, elements, depth + 1);

            // Once: the container keeps only its first stop.
            if (mode == KeyboardNavigationMode.Once && elements.Count > containerStart)
            {
                // Keeps exactly one stop. With containerStart 3 and 7 elements, the 3 entries from
                // index 4 go, leaving 4.
                elements.RemoveRange(containerStart + 1, elements.Count - containerStart - 1);
                break;
            }
        }
    }

    /// <summary>
    /// Enabled, visible, focusable controls of this window with a positive size that the walk
    /// never reached.
    ///
    /// Skipped: a control inside a TabOnce or None container, whose children are not expected to
    /// appear in the walk one by one.
    /// </summary>
    private static IReadOnlyList<Control> Unreachable(TopLevel root, HashSet<Control> visited)
    {
        var unreached = new List<Control>();

        foreach (Control element in root.GetVisualDescendants().OfType<Control>())
        {
            if (visited.Contains(element) || !IsTabStop(element)) continue;
            // Zero-width or zero-height controls are skipped; the adorner could not mark them
            // anyway.
            if (element.Bounds.Width <= 0 || element.Bounds.Height <= 0) continue;

            // A Popup is its own top-level; an element inside one belongs to that window's walk.
            if (!ReferenceEquals(TopLevel.GetTopLevel(element), root)) continue;

            if (InGroupThatKeepsOneStop(element, root)) continue;

            unreached.Add(element);
        }

        return unreached;
    }

    /// <summary>
    /// True when any ancestor strictly between the element and the root is Once or None. The root's
    /// own mode is not consulted.
    /// </summary>
    private static bool InGroupThatKeepsOneStop(Visual element, TopLevel root)
    {
        for (Visual? parent = element.GetVisualParent(); parent is not null && parent != root; parent = parent.GetVisualParent())
        {
            KeyboardNavigationMode mode = ModeOf(parent);
            if (mode is KeyboardNavigationMode.Once or KeyboardNavigationMode.None) return true;
        }
        return false;
    }

    /// <summary>
    /// Containers whose Tab navigation traps keyboard focus: Cycle and Contained keep it from leaving.
    /// </summary>
    public static IReadOnlyList<Control> Traps(TopLevel root)
    {
        var traps = new List<Control>();

        foreach (Control element in root.GetVisualDescendants().OfType<Control>())
        {
            // Nested top-levels and invisible containers are never reported.
            if (element is TopLevel || !element.IsEffectivelyVisible) continue;

            KeyboardNavigationMode mode = ModeOf(element);
            if (mode is not (KeyboardNavigationMode.Cycle or KeyboardNavigationMode.Contained)) continue;

            // Only a container of this window; a popup or nested window has its own walk.
            if (!ReferenceEquals(TopLevel.GetTopLevel(element), root)) continue;

            // Nothing inside a popup.
            if (element is PopupRoot || element.GetVisualAncestors().Any(a => a is PopupRoot)) continue;

            // Only one with a tab stop inside — an empty container on Cycle traps nothing.
            bool hasTarget = element.GetVisualDescendants().OfType<Control>().Any(IsTabStop);
            if (hasTarget) traps.Add(element);
        }

        return traps;
    }

    /// <summary>Adds the walk's findings to an audit's list.</summary>
    public static void Audit(TopLevel root, List<A11yFinding> findings)
    {
        // Builds a fresh report, so both walks run again here.
        foreach (Control element in For(root).Unreachable)
        {
            // The identity hash stays fixed for the control's lifetime, so the same control gets
            // the same id across audits. Two controls may still share a hash.
            findings.Add(new A11yFinding(
                "a11y|notabstop|" + RuntimeHelpers.GetHashCode(element),
                ProblemSeverity.Warning,
                "focusable and enabled, but pressing Tab never reaches it — the mouse is the only way in",
                element));
        }

        foreach (Control element in Traps(root))
        {
            // Read again so the message names Cycle or Contained.
            KeyboardNavigationMode mode = ModeOf(element);
            findings.Add(new A11yFinding(
                "a11y|tabtrap|" + RuntimeHelpers.GetHashCode(element),
                ProblemSeverity.Warning,
                $"TabNavigation is {mode}, so keyboard focus that enters it never leaves with Tab"
                + $" — a mouse user walks out, a keyboard user does not",
                element));
        }
    }

    /// <summary>
    /// A null control is never a stop. All four conditions must hold together.
    /// </summary>
    private static bool IsTabStop(Control? control) =>
        control is not null
        && control.Focusable
        && control.IsEffectivelyVisible
        && control.IsEffectivelyEnabled
        && KeyboardNavigation.GetIsTabStop(control);

    /// <summary>
    /// A visual that is not an InputElement counts as Continue and is walked through.
    /// </summary>
    private static KeyboardNavigationMode ModeOf(Visual visual) =>
        visual is InputElement ie ? KeyboardNavigation.GetTabNavigation(ie) : KeyboardNavigationMode.Continue;

    /// <summary>Whether the root or anything below it does its own keyboard navigation.</summary>
    private static bool HasCustomNavigation(TopLevel root) =>
        root is ICustomKeyboardNavigation
        || root.GetVisualDescendants().Any(v => v is ICustomKeyboardNavigation);

    /// <summary>What a stop is called in the report: its accessible name, else its Name, else its
    /// text content, else its type.</summary>
    private static string Describe(Control element)
    {
        // An accessible name that looks like a type name is skipped.
        string accessibleName = AutomationInspector.NameOf(element);
        // A name such as "App.Views.Pane" is skipped; "Save file" is kept.
        if (accessibleName.Length > 0 && !LooksLikeATypeName(accessibleName))
            return Trim(accessibleName);

        string? name = element.Name;
        // E.g. Button "saveButton".
        if (!string.IsNullOrEmpty(name))
            return $"{element.GetType().Name} \"{name}\"";

        // Only string content is used. A control or other object as content falls through to the
        // bare type name.
        if (element is ContentControl cc && cc.Content is string text && text.Length > 0)
            return $"{element.GetType().Name} '{Trim(text)}'";

        return element.GetType().Name;
    }

    // A qualified type name contains a dot and no whitespace. Single tokens (SearchBox, ErrorBox)
    // stay — those are ordinary names.
    private static bool LooksLikeATypeName(string name) =>
        name.Contains('.', StringComparison.Ordinal) && !name.Any(char.IsWhiteSpace);

    /// <summary>
    /// Newlines become spaces so a label stays on one line. A 40-character text shows its first 28
    /// characters plus "…".
    /// </summary>
    private static string Trim(string text)
    {
        text = text.Replace('\n', ' ').Replace('\r', ' ');
        return text.Length <= 28 ? text : text[..28] + "…";
    }
}

/// <summary>
/// Pure identity comparison that ignores any Equals override. The two members agree, as a HashSet
/// needs.
/// </summary>
internal sealed class ControlReferenceComparer : IEqualityComparer<Control>
{
    public static readonly ControlReferenceComparer Instance = new();
    public bool Equals(Control? x, Control? y) => ReferenceEquals(x, y);
    public int GetHashCode(Control obj) => RuntimeHelpers.GetHashCode(obj);
}

/// <summary>
/// Draws the walk itself: a badge at each stop's top-left, a thread through them in order, and a
/// heavier mark around anything the walk never reaches.
/// </summary>
internal sealed class TabOrderAdorner : Control
{
    private static readonly IBrush s_badgeBrush = new SolidColorBrush(Color.FromArgb(0xF0, 0x5B, 0x8C, 0xFF));
    private static readonly IBrush s_badgeText = Brushes.White;

    private static readonly IPen s_stopPen = new Pen(new SolidColorBrush(Color.FromArgb(0x90, 0x5B, 0x8C, 0xFF)), 1);
    private static readonly IPen s_threadPen = new Pen(new SolidColorBrush(Color.FromArgb(0x70, 0x7F, 0xA7, 0xFF)), 1.5);
    private static readonly IPen s_cyclePen = new Pen(new SolidColorBrush(Color.FromArgb(0x55, 0x7F, 0xA7, 0xFF)), 1.5, new DashStyle(new double[] { 4, 3 }, 0));

    private static readonly IPen s_unreachablePen = new Pen(new SolidColorBrush(Color.FromArgb(0xD0, 0xE5, 0x39, 0x35)), 1.5, new DashStyle(new double[] { 3, 2 }, 0));
    private static readonly IBrush s_unreachableFill = new SolidColorBrush(Color.FromArgb(0x22, 0xE5, 0x39, 0x35));

    private static readonly Typeface s_badgeFace = new(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);

    /// <summary>
    /// All drawing is in this visual's coordinates; each rectangle is translated into it.
    /// </summary>
    private readonly Visual _anchor;

    public TabOrderAdorner(Visual anchor, TabOrderReport report)
    {
        _anchor = anchor;
        Report = report;
        IsHitTestVisible = false; // the adorner must not steal the click it is showing
    }

    public TabOrderReport Report { get; private set; }

    /// <summary>
    /// Swaps the report and asks for a redraw only; layout is untouched.
    /// </summary>
    public void Update(TabOrderReport report)
    {
        Report = report;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // Unreachable marks first, so the stops and badges draw over them.
        foreach (Control element in Report.Unreachable)
        {
            if (RectOf(element) is not { } rect) continue;

            context.FillRectangle(s_unreachableFill, rect);
            context.DrawRectangle(null, s_unreachablePen, rect);
        }

        // A null entry is kept for a stop with no rectangle, so index i still matches
        // Report.Stops[i].
        var points = new List<Point?>();

        foreach (TabStop stop in Report.Stops)
        {
            Rect? rect = RectOf(stop.Element);
            points.Add(rect?.TopLeft);
            if (rect is { } r) context.DrawRectangle(null, s_stopPen, r);
        }

        // A segment is drawn only between two consecutive drawn stops; a hidden stop leaves a gap
        // in the thread.
        for (int i = 1; i < points.Count; i++)
        {
            if (points[i] is { } to && points[i - 1] is { } from)
                context.DrawLine(s_threadPen, from, to);
        }

        // The dashed closing segment needs a cycle and both ends drawn.
        if (Report.Cycles && points.Count > 1 && points[0] is { } first && points[^1] is { } last)
            context.DrawLine(s_cyclePen, last, first);

        // Badges go last so they sit above the outlines and the thread.
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i] is { } corner)
                DrawBadge(context, corner, Report.Stops[i].Number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private void DrawBadge(DrawingContext context, Point corner, string number)
    {
        var text = new FormattedText(number, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, s_badgeFace, 10, s_badgeText);

        // At least 16 wide, else the text plus 4 on each side: text 14 wide gives 22.
        double width = Math.Max(16, text.Width + 8);
        var rect = new Rect(corner.X - 2, corner.Y - 2, width, 15);

        // A radius of 7 at height 15 gives round ends.
        context.DrawRectangle(s_badgeBrush, null, rect, 7, 7);
        context.DrawText(text, new Point(rect.X + (rect.Width - text.Width) / 2, rect.Y + 1));
    }

    private Rect? RectOf(Visual element)
    {
        // Null for hidden or zero-size controls, and when no translation into the anchor exists.
        if (!element.IsEffectivelyVisible || element.Bounds.Width <= 0 || element.Bounds.Height <= 0) return null;
        if (element.TranslatePoint(new Point(), _anchor) is not { } origin) return null;

        return new Rect(origin, element.Bounds.Size);
    }
}
