using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.VisualTree;

namespace AvaDevTools.Mcp;

/// <summary>
/// The part of the agent server that can change the application being inspected, and the half
/// of it that has to be opted into rather than switched on.
/// </summary>
/// <remarks>
/// <para>
/// Reading an application needed nothing from the server. Acting needs something: a click can
/// run handlers that do anything the application can do. So the server switch stays a switch
/// and the input switch is a second one, off by default and lit by
/// <c>AVA_DEVTOOLS_MCP_INPUT=1</c>.
/// </para>
/// <para>
/// Input is injected through <see cref="RawInputEventArgs"/> aimed at the window's
/// <c>InputRoot</c>, which is the same door mouse and keyboard come through. Going through the
/// door means the control runs exactly the code it would run for a mouse.
/// </para>
/// <para>
/// Hit-testing needs a result already on the raw event — an injected event with none reaches
/// nothing — so the result is resolved first and stored on it. And <c>KeyboardDevice</c> keeps
/// the focused element behind an internal method, so it is reached through reflection, once.
/// </para>
/// <para>
/// Everything an injected input leaves behind is published on the timeline, so an agent's input
/// shows up there like one a person made.
/// </para>
/// </remarks>
internal static class McpInput
{
    /// <summary>Whether this server will inject input at all.</summary>
    /// <remarks>
    /// The gate is one property so that nothing here can forget to check it.
    /// </remarks>
    public static bool Allowed { get; set; }

    /// <summary>A click is being sent, or the interface is still settling after one.</summary>
    internal static bool ClickInFlight => s_clicksInFlight > 0;

    /// <summary>Keys or typed text are being sent, or the interface is still settling after them.</summary>
    internal static bool KeyInFlight => s_keysInFlight > 0;

    private static int s_clicksInFlight;
    private static int s_keysInFlight;

    /// <summary>
    /// Clicks <paramref name="element"/>, or the point inside it at
    /// (<paramref name="x"/>, <paramref name="y"/>); the centre when both are omitted.
    /// </summary>
    /// <remarks>
    /// <paramref name="count"/> is how many full button presses to make in quick succession,
    /// clamped to 1–3: 2 is a double-click, 3 a triple-click. <see cref="UiSettle"/> after the
    /// whole lot is what lets selection, caret movement and focus settle before the answer is
    /// composed.
    /// </remarks>
    public static async Task<(string Reply, bool IsError)> ClickAsync(
        AvaloniaObject? element,
        string? button,
        int? count,
        string? modifiers,
        double? x,
        double? y)
    {
        // Input being off is refused before anything else, so a server with input disabled says
        // that rather than reporting a problem with the element.
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        if (!Resolve(element, x, y, out var target, out var error))
        {
            return (error, true);
        }

        if (!ParseButton(button, out var pressed, out var released, out var flag, out var buttonError))
        {
            return (buttonError, true);
        }

        if (!Bridge.Ready(out var bridgeError))
        {
            return (bridgeError, true);
        }

        // A missing, zero or negative count becomes 1, and anything above 3 becomes 3: count 5
        // makes a triple-click.
        var presses = Math.Clamp(count ?? 1, 1, 3);
        var held = ParseModifiers(modifiers);
        // Taken before any event is sent, because Report compares this with the state after the
        // act to say what changed.
        var before = Observe(target);
        // Capitalize turns this into the reply's verb by adding "ed": "double-click" becomes
        // "Double-clicked".
        var what = presses == 2 ? "double-click" : presses == 1 ? "click" : "triple-click";
        Mark(target.Root, $"click {Describe(target.Element)}");
        Record(what, target, held, flag);
        s_clicksInFlight++;

        // The pointer moves onto the point before the first press, as a real mouse would arrive,
        // so enter and over handling runs before the press does.
        Send(target, RawPointerEventType.Move, held);

        var handled = false;
        for (var i = 0; i < presses; i++)
        {
            // The button flag goes on the press only: putting it on the release as well reports
            // the button as still down.
            handled |= Send(target, pressed, held | flag);
            handled |= Send(target, released, held);
        }

        // Settling happens once, after the last release, so a double- or triple-click is not
        // broken up by a wait between presses.
        await UiSettle.SettleAsync(target.Root);
        s_clicksInFlight--;

        // Invariant culture keeps the coordinates the same whatever the machine's locale is.
        var point = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({target.Point.X:0}, {target.Point.Y:0})");
        return (Report($"{Capitalize(what)}ed {Describe(target.Element)} at {point}", handled, before, target), false);
    }

    /// <summary>
    /// Puts the pointer over <paramref name="element"/> without pressing anything.
    /// </summary>
    /// <remarks>
    /// An injected hover runs the control's own enter/move code, so the style the control turns
    /// on is the one a mouse turns on and the tooltip it would raise raises.
    /// </remarks>
    public static async Task<(string Reply, bool IsError)> HoverAsync(
        AvaloniaObject? element, double? x, double? y)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        if (!Resolve(element, x, y, out var target, out var error))
        {
            return (error, true);
        }

        if (!Bridge.Ready(out var bridgeError))
        {
            return (bridgeError, true);
        }

        var before = Observe(target);
        Mark(target.Root, $"hover {Describe(target.Element)}");
        Record("hover", target, RawInputModifiers.None, RawInputModifiers.None);

        // A hover carries no modifiers and no button flag; it is a bare move to the resolved
        // point.
        var handled = Send(target, RawPointerEventType.Move, RawInputModifiers.None);
        await UiSettle.SettleAsync(target.Root);

        var reply = new StringBuilder(Report(
            "The pointer is over " + Describe(target.Element)
            + " at " + At(target.Point),
            handled, before, target));
        reply.Append(
            " This is the real thing rather than pin_class: the app's own handlers ran, so a tooltip will appear on its own delay and a hover style is set because the control set it. The pointer stays here until something moves it.");
        return (reply.ToString(), false);
    }

    /// <summary>
    /// Presses the mouse down on <paramref name="element"/>, moves it to
    /// <paramref name="destination"/> (or by <paramref name="dx"/>,<paramref name="dy"/> from
    /// where it went down), and releases there.
    /// </summary>
    public static async Task<(string Reply, bool IsError)> DragAsync(
        AvaloniaObject? element,
        AvaloniaObject? destination,
        double? dx,
        double? dy,
        string? modifiers,
        double? x = null,
        double? y = null)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        if (!Resolve(element, x, y, out var target, out var error))
        {
            return (error, true);
        }

        if (!Bridge.Ready(out var bridgeError))
        {
            return (bridgeError, true);
        }

        Point to;
        // A named destination takes precedence, and any dx or dy given alongside it is ignored.
        if (destination is not null)
        {
            // A drag that crosses windows has to leave one top level and be taken up by another,
            // which the pointer's own rules do not allow: it belongs to the window the press
            // began in.
            if (!Resolve(destination, null, null, out var second, out var secondError))
            {
                return (secondError, true);
            }

            // The destination is resolved with the same checks as the start, so it must itself be
            // visible, enabled and uncovered.
            if (!ReferenceEquals(second.Root, target.Root))
            {
                return ("A drag cannot cross windows: the two elements are in different top levels, and a pointer belongs to one of them.", true);
            }

            to = second.Point;
        }
        else if (dx is not null || dy is not null)
        {
            // A missing dx or dy counts as 0: from (50, 20) with dx 100 and no dy, the drag ends
            // at (150, 20).
            to = target.Point + new Vector(dx ?? 0, dy ?? 0);
        }
        else
        {
            // With neither a destination nor a distance the drag is refused before anything is
            // sent.
            return ("Say where to drag to: toElementId for another element, or dx/dy for a distance in pixels from where the drag starts.", true);
        }

        var held = ParseModifiers(modifiers);
        var before = Observe(target);
        Mark(target.Root, $"drag {Describe(target.Element)}");
        Record("drag", target, held, RawInputModifiers.LeftMouseButton, $" → {At(to)}");

        Send(target, RawPointerEventType.Move, held);
        // The press carries the left-button flag, as in a click; the release at the end does not.
        var handled = Send(target, RawPointerEventType.LeftButtonDown, held | RawInputModifiers.LeftMouseButton);

        // Twelve moves of equal length are sent between press and release, so handlers that track
        // movement see a path rather than a jump.
        const int Steps = 12;
        for (var step = 1; step <= Steps; step++)
        {
            // The path is linear. From (0, 0) to (120, 60), step 1 is at (10, 5), and step 12
            // lands exactly on the destination, where the release then happens.
            var point = target.Point + (to - target.Point) * (step / (double)Steps);
            // The button flag stays on every move, so the moves read as movement with the button
            // held.
            handled |= SendAt(target.Root, point, RawPointerEventType.Move, held | RawInputModifiers.LeftMouseButton);
        }

        // The release is sent at the destination, not at the start point, which is what makes it a
        // drop there.
        handled |= SendAt(target.Root, to, RawPointerEventType.LeftButtonUp, held);
        await UiSettle.SettleAsync(target.Root);

        var moved = "Dragged " + Describe(target.Element) + " from " + At(target.Point) + " to " + At(to)
            + $" in {Steps} steps";
        return (Report(moved, handled, before, target), false);
    }

    /// <summary>
    /// Scrolls <paramref name="element"/> by a number of lines with the wheel. Positive
    /// <paramref name="lines"/> scrolls down.
    /// </summary>
    public static async Task<(string Reply, bool IsError)> ScrollAsync(
        AvaloniaObject? element, double? lines, double? horizontal, string? modifiers)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        if (!Resolve(element, null, null, out var target, out var error))
        {
            return (error, true);
        }

        if (!Bridge.Ready(out var bridgeError))
        {
            return (bridgeError, true);
        }

        var vertical = lines ?? 3;
        var across = horizontal ?? 0;
        if (vertical == 0 && across == 0)
        {
            return ("Nothing to scroll: lines and horizontal are both zero.", true);
        }

        var held = ParseModifiers(modifiers);
        var before = Observe(target);

        // Prefer the application's own scroll offset as evidence of movement: a wheel that was
        // delivered and changed nothing is exactly what an agent needs to tell apart from one
        // that worked, and the offset property is the truth in a way a screenshot is not.
        var offsetBefore = ScrollOffsetOf(target.Element);

        Mark(target.Root, $"scroll {Describe(target.Element)}");
        Record("scroll", target, held, RawInputModifiers.None,
            $" {vertical:0.#} line(s) down{(across != 0 ? $", {across:0.#} across" : "")}");

        Send(target, RawPointerEventType.Move, held);
        var handled = SendWheel(target, new Vector(across, -vertical), held);
        await UiSettle.SettleAsync(target.Root);

        var reply = new StringBuilder(Report(
            $"Scrolled {vertical:0.#} line(s) over {Describe(target.Element)}",
            handled, before, target));
        var offsetAfter = ScrollOffsetOf(target.Element);
        // The offset is only compared when both readings found a scroll viewer.
        if (offsetBefore is { } from && offsetAfter is { } to)
        {
            reply.Append(from == to
                ? $" The scroll offset did not move — it is still {At(to)}: already at the end, or the wheel is being handled by something else."
                : $" The scroll offset moved from {At(from)} to {At(to)}.");
        }

        return (reply.ToString(), false);
    }

    /// <summary>
    /// Presses a keyboard key, on the element that currently has focus unless
    /// <paramref name="element"/> is given.
    /// </summary>
    public static async Task<(string Reply, bool IsError)> PressKeyAsync(
        AvaloniaObject? element, string? keys, int? repeat)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        if (keys is not { Length: > 0 } given)
        {
            return ("keys is required, e.g. \"Enter\", \"Escape\", \"Ctrl+A\" or \"Shift+Tab\".", true);
        }

        if (!ParseChord(given, out var key, out var modifiers, out var chordError))
        {
            return (chordError, true);
        }

        if (!Bridge.Ready(out var bridgeError))
        {
            return (bridgeError, true);
        }

        if (!PrepareKeyboard(element, out var root, out var focused, out var note, out var prepareError))
        {
            return (prepareError, true);
        }

        // A missing, zero or negative repeat becomes 1, and the count is capped at 50.
        var times = Math.Clamp(repeat ?? 1, 1, 50);
        // Observed against the element that will receive the keys, not against any pointer target.
        var before = Observe(root, focused as Visual);
        Mark(root, $"key {given}");
        Publish("⌁ key " + given, $"agent pressed {given}{(times > 1 ? $" ×{times}" : "")} · focus was {Describe(focused)}", focused);
        s_keysInFlight++;

        var handled = false;
        for (var i = 0; i < times; i++)
        {
            // Each repetition is a full key down followed by key up, with the same modifiers on
            // both.
            handled |= SendKey(root, RawKeyEventType.KeyDown, key, modifiers);
            handled |= SendKey(root, RawKeyEventType.KeyUp, key, modifiers);
        }

        await UiSettle.SettleAsync(root);
        s_keysInFlight--;

        var reply = Report(
            (times > 1 ? $"Pressed {given} {times} times" : $"Pressed {given}") + ", with focus on " + Describe(focused),
            handled, before, root, focused as Visual);
        return (reply + note, false);
    }

    /// <summary>
    /// Types <paramref name="text"/> as ordinary characters, into the control that has focus.
    /// </summary>
    /// <remarks>
    /// Text goes in as <c>TextInput</c>, which is what a keyboard produces, and not as a key per
    /// character. Line breaks and tabs are refused: as characters they arrive as text a
    /// <see cref="TextBox"/> may not accept, which is why the reply asks for them as their own key.
    /// </remarks>
    public static async Task<(string Reply, bool IsError)> TypeTextAsync(AvaloniaObject? element, string? text)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        if (text is not { Length: > 0 } typed)
        {
            return ("text is required — the string to type.", true);
        }

        if (!Bridge.Ready(out var bridgeError))
        {
            return (bridgeError, true);
        }

        // Checked before PrepareKeyboard, because that can move focus to a named element; a
        // refused string leaves focus where it was.
        if (typed.Contains('\n') || typed.Contains('\r') || typed.Contains('\t'))
        {
            return ("That string contains a newline or a tab. Those are keys, not text: type the line, then press_key Enter (or Tab). Sending them as text inserts control characters that only some controls accept, which is a bug an agent cannot see.", true);
        }

        if (!PrepareKeyboard(element, out var root, out var focused, out var note, out var prepareError))
        {
            return (prepareError, true);
        }

        var before = Observe(root, focused as Visual);
        Mark(root, $"type \"{Ellipsis(typed, 24)}\"");
        Publish($"⌁ type \"{Ellipsis(typed, 40)}\"", $"agent typed {typed.Length} character(s) into {Describe(focused)}", focused);

        // The whole string goes in as one text event, not one per character.
        s_keysInFlight++;
        var handled = SendText(root, typed);
        await UiSettle.SettleAsync(root);
        s_keysInFlight--;

        var reply = Report($"Typed \"{Ellipsis(typed, 60)}\" into {Describe(focused)}", handled, before, root, focused as Visual);
        return (reply + note, false);
    }

    /// <summary>
    /// Moves keyboard focus to <paramref name="element"/> without a pointer and without
    /// activating the window.
    /// </summary>
    /// <remarks>
    /// Focusing one control is the same move a keyboard user makes with Tab, and it only refuses
    /// when focus genuinely cannot go there, which says something true about the application.
    /// </remarks>
    public static async Task<(string Reply, bool IsError)> FocusAsync(AvaloniaObject? element)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        // The announcement runs inside TryFocus once the element has passed every check, so the
        // pill and the timeline entry appear only for a focus move that is actually attempted.
        if (!TryFocus(element, out var root, out var input, out var error, owner =>
            {
                Mark(owner, $"focus {Describe(element)}");
                Publish("⌁ focus " + Describe(element), "agent moved keyboard focus to " + Describe(element), element);
            }))
        {
            return (error, true);
        }

        // Settling first gives handlers that react to the focus change a chance to run before the
        // result is checked.
        await UiSettle.SettleAsync(root);

        // Focus can be set and then settle somewhere else — a window activation handler, or a
        // parent that moves it back — and that has to be said rather than reported as success.
        var actual = root.FocusManager?.GetFocusedElement();
        // Success means focus is still on the element after settling, not only that Focus()
        // returned true.
        if (!ReferenceEquals(actual, input))
        {
            return (
                $"Focus did not land on {Describe(element)} — it is on {Describe(actual)} instead. "
                + "Something moved it back, or the element is not in a focus scope that is currently active.",
                true);
        }

        return (
            Describe(element) + " has keyboard focus. This moves focus inside the application rather than activating its window with the operating system — which is what press_key and type_text need.",
            false);
    }

    /// <summary>
    /// Gives <paramref name="element"/> keyboard focus, after checking it can take it.
    /// <paramref name="announce"/> runs once the element is known to be focusable, before focus
    /// is moved.
    /// </summary>
    private static bool TryFocus(
        AvaloniaObject? element, out TopLevel? root, out Avalonia.Input.InputElement? input, out string error,
        Action<TopLevel>? announce = null)
    {
        root = null;
        input = null;
        error = "";

        if (element is null)
        {
            error = "elementId is required — the element to give keyboard focus to.";
            return false;
        }

        if (element is not Avalonia.Input.InputElement candidate)
        {
            error = Describe(element) + " is not an input element, so it cannot take keyboard focus. Focus the control that contains it.";
            return false;
        }

        var owner = TopLevel.GetTopLevel(candidate);
        if (owner is null)
        {
            error = Describe(element) + " is not in a window — there is nothing to focus it in.";
            return false;
        }

        // DevTools' own window is refused before the enabled and focusable checks, so the reply
        // says why in DevTools' terms.
        if (owner is DevToolsWindow)
        {
            error = NotDevTools;
            return false;
        }

        if (!candidate.IsEffectivelyEnabled)
        {
            error = Describe(element) + " is disabled: focus does not go to disabled controls.";
            return false;
        }

        if (!candidate.Focusable)
        {
            error = Describe(element) + " is not focusable — Focusable is false, which is the default for most non-interactive controls. get_tab_order lists what can take focus in this window.";
            return false;
        }

        root = owner;
        input = candidate;
        // Runs after every check and before Focus() is called, so the act is announced even if the
        // application then refuses it.
        announce?.Invoke(owner);

        // Focus() returns false when focus did not move; that is reported as a refusal by the
        // application.
        if (!candidate.Focus(NavigationMethod.Unspecified, KeyModifiers.None))
        {
            error = Describe(element) + " refused focus. It is focusable and enabled, so something in the application is holding focus elsewhere — a modal dialog, or a handler that puts it back.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Whether an element could be acted on at all, without acting.
    /// </summary>
    /// <remarks>
    /// True when the element is visible, effectively enabled, has a size, is inside its window,
    /// is hit-testable, is not covered, and is not inside DevTools. Says nothing about whether
    /// input injection is turned on, which is a property of the host rather than of the element
    /// and is refused later, in words.
    /// </remarks>
    internal static bool Actionable(AvaloniaObject? element)
    {
        if (element is null)
        {
            return false;
        }

        // The same checks as an act, aimed at the centre; the resolved target is discarded, and
        // nothing is sent or recorded.
        return Resolve(element, null, null, out _, out _);
    }

    private static bool Resolve(
        AvaloniaObject? element, double? x, double? y, out Target? target, out string error)
    {
        target = null;
        error = "";

        if (element is null)
        {
            error = "elementId is required — the element to act on. find_elements turns a name, a class or a piece of visible text into one.";
            return false;
        }

        // Non-visual elements such as inlines have no bounds; when one has a visual anchor, the
        // error names that anchor so it can be targeted instead.
        if (element is not Visual visual)
        {
            // A run of text has no rectangle of its own — it is laid out by whatever renders it.
            // Clicking "the text" is clicking something that is not there, so the report names
            // the thing that is.
            var anchor = global::AvaDevTools.Tree.TreeStructure.VisualAnchorOf(element);
            error = element is Avalonia.Controls.Documents.Inline && anchor is not null
                ? $"{Describe(element)} is a text inline: it has no rectangle of its own to click. The element that renders it is #{ElementHandles.For(anchor)} {anchor.GetType().Name}."
                : Describe(element) + " is not visual — there is nothing on screen to aim at.";
            return false;
        }

        var root = TopLevel.GetTopLevel(visual);
        if (root is null)
        {
            error = Describe(element) + " is not in a window: it was removed from the tree, or never added to one.";
            return false;
        }

        if (root is DevToolsWindow)
        {
            error = NotDevTools;
            return false;
        }

        // Checked before visibility and size, because without an input root no event can be built
        // for this window at all.
        if (Bridge.InputRootOf(root) is not { } inputRoot)
        {
            error = "This window does not expose an input root, so nothing can be injected into it. Every other tool still works on it.";
            return false;
        }

        if (!visual.IsEffectivelyVisible)
        {
            error = Describe(element) + " is not visible: IsVisible is false on it or on something above it, so no pointer can reach it.";
            return false;
        }

        if (visual is Avalonia.Input.InputElement inputElement && !inputElement.IsEffectivelyEnabled)
        {
            error = Describe(element) + " is disabled, so input does nothing to it: the click would land on whatever is behind it. get_element says which property turned IsEnabled off — it is often inherited from a parent.";
            return false;
        }

        var bounds = visual.Bounds;
        // A zero or negative width or height has no point to aim at.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            error = $"{Describe(element)} has no size on screen ({bounds.Width:0}x{bounds.Height:0}) — explain_layout says why.";
            return false;
        }

        // x and y are relative to the element's top-left corner, and the default is its centre: an
        // 80x30 element gives (40, 15). The edges are included, so x = 80 is accepted.
        var point = new Point(x ?? bounds.Width / 2, y ?? bounds.Height / 2);
        if (point.X < 0 || point.Y < 0 || point.X > bounds.Width || point.Y > bounds.Height)
        {
            error = $"({point.X:0}, {point.Y:0}) is outside {Describe(element)}, which is {bounds.Width:0}x{bounds.Height:0}. x and y are measured from its top-left corner.";
            return false;
        }

        // TranslatePoint gives null when the element and the window share no visual tree.
        if (visual.TranslatePoint(point, root) is not { } translated)
        {
            error = Describe(element) + " is no longer connected to its window — there is no point on screen for it.";
            return false;
        }

        // The same point in window coordinates has to fall inside the window, or a pointer could
        // not reach it.
        if (translated.X < 0 || translated.Y < 0 || translated.X > root.Bounds.Width || translated.Y > root.Bounds.Height)
        {
            error = Describe(element) + $" is at {At(translated)}, outside the window it belongs to "
                  + $"({root.Bounds.Width:0}x{root.Bounds.Height:0}): it is scrolled out of view or "
                  + "clipped away. Scroll it into view first — a pointer cannot reach where a person's could not.";
            return false;
        }

        // Hit-testing at the window point finds what is really on top there, which may not be the
        // element asked for.
        var hit = root.InputHitTest(translated);
        if (hit is null)
        {
            error = $"Nothing is hit at {At(translated)}, where {Describe(element)} is. The element is "
                  + "there but not hit-testable — IsHitTestVisible is false on it or on a parent.";
            return false;
        }

        // A hit on the element itself, on something inside it such as a button's text, or on one
        // of its ancestors counts as reaching it. Anything else means the element is covered.
        if (!Related(visual, hit))
        {
            error = Describe(element) + " is at " + At(translated)
                  + ", but what is on top there is " + Describe(hit as Visual)
                  + ". A click would go to that, not to this. Something is covering the element — a dialog, a flyout, an overlay.";
            return false;
        }

        // Worked out before the check below, so the refusal can name what would receive the click
        // instead.
        var enabled = FirstEnabled(hit);
        if (!IsEnabled(hit))
        {
            error = Describe(element) + " is disabled, so input does nothing to it. What would receive the click instead is "
                  + Describe(enabled as Visual) + ". get_element says which property turned IsEnabled off.";
            return false;
        }

        target = new Target(visual, root, inputRoot, translated, hit, enabled);
        return true;
    }

    private static bool Related(Visual target, IInputElement hit) =>
        hit is Visual v && (ReferenceEquals(v, target) || target.IsVisualAncestorOf(v) || v.IsVisualAncestorOf(target));

    /// <summary>
    /// Anything that is not an InputElement counts as enabled, since it has no IsEffectivelyEnabled
    /// to consult.
    /// </summary>
    private static bool IsEnabled(IInputElement element) =>
        element is not Avalonia.Input.InputElement live || live.IsEffectivelyEnabled;

    /// <summary>The nearest element that is enabled, walking up from the hit.</summary>
    /// <remarks>
    /// A disabled control gets no input, but its surroundings do: a press on the padding inside
    /// a disabled button is caught by whatever the button is inside. Both are named, because the
    /// first answers "why did my click not work" and the second says what would have caught it.
    /// </remarks>
    private static IInputElement FirstEnabled(IInputElement hit)
    {
        // Walks visual parents from the hit; only visuals can be walked, so a hit that is not a
        // Visual falls through.
        for (var current = hit as Visual; current is not null; current = current.GetVisualParent())
        {
            if (current is IInputElement element && IsEnabled(element))
            {
                return element;
            }
        }

        // When nothing on the way up is enabled, the hit itself is returned.
        return hit;
    }

    /// <summary>
    /// Resolves where keyboard input goes: <paramref name="element"/> when one was named,
    /// otherwise whatever already has focus.
    /// </summary>
    private static bool PrepareKeyboard(
        AvaloniaObject? element, out TopLevel? root, out IInputElement? focused,
        out string note, out string error)
    {
        root = null;
        focused = null;
        note = "";
        error = "";

        if (element is not null)
        {
            if (!TryFocus(element, out root, out var input, out error))
            {
                return false;
            }

            focused = input;
        }
        else
        {
            // Whatever already has focus in one of the application's windows, DevTools' own
            // window skipped.
            if (DevToolsSession.Current(out var sessionError) is not { } current)
            {
                error = sessionError;
                return false;
            }

            // The first application window that has a focused element wins, in the order the
            // session lists its top levels.
            foreach (var top in current.Scope.TopLevels)
            {
                if (top is DevToolsWindow)
                {
                    continue;
                }

                if (top.FocusManager?.GetFocusedElement() is { } has)
                {
                    root = top;
                    focused = has;
                    break;
                }
            }

            if (focused is null)
            {
                error = "Nothing in the application has keyboard focus, so a keystroke has nowhere to go. Pass elementId to focus something first, or click the control you mean.";
                return false;
            }
        }

        // The bridge aims keystrokes and text at wherever the keyboard is currently pointing,
        // which is often the DevTools window — and a press that lands there has no connection to
        // anything the agent asked for. Point it at the target first; the note says when that
        // took the keyboard away from DevTools.
        if (!ReferenceEquals(Bridge.FocusedElement(), focused))
        {
            // Captured before redirecting, so the error or the note can name where the keyboard
            // was.
            var previous = Bridge.FocusedElement();
            if (!Bridge.PointKeyboardAt(focused))
            {
                error = $"The keyboard is pointing at {Describe(previous)}, not at {Describe(focused)}, "
                      + "and it could not be redirected — so nothing was sent rather than typing into the "
                      + "wrong place. Click the control you want to type into.";
                return false;
            }

            // A previous element that is not a Visual is looked up through root, which is never
            // DevTools here, so it earns no note.
            if (previous is not null
                && TopLevel.GetTopLevel(previous as Visual ?? root) is DevToolsWindow)
            {
                note = " The DevTools window had the keyboard, so it was pointed at the application for this — click back into DevTools before typing there yourself.";
            }
        }

        return true;
    }

    private static bool Send(Target target, RawPointerEventType type, RawInputModifiers modifiers) =>
        SendAt(target.Root, target.Point, type, modifiers);

    private static bool SendAt(TopLevel root, Point point, RawPointerEventType type, RawInputModifiers modifiers)
    {
        if (Bridge.InputRootOf(root) is not { } inputRoot)
        {
            return false;
        }

        var args = Bridge.NewPointerEvent(inputRoot, type, point, modifiers);
        if (args is null)
        {
            return false;
        }

        // Must run after the event is built and before dispatch; an event without a hit-test
        // result reaches nothing.
        Bridge.SetHitTest(args, root, point);
        return Bridge.Dispatch(args);
    }

    private static bool SendWheel(Target target, Vector delta, RawInputModifiers modifiers)
    {
        // The wheel event is built for the target's input root and point, with the hit test set
        // below just as for pointer events.
        var args = Bridge.NewWheelEvent(target.InputRoot, target.Point, delta, modifiers);
        if (args is null)
        {
            return false;
        }

        Bridge.SetHitTest(args, target.Root, target.Point);
        return Bridge.Dispatch(args);
    }

    private static bool SendKey(TopLevel root, RawKeyEventType type, Key key, RawInputModifiers modifiers)
    {
        if (Bridge.InputRootOf(root) is not { } inputRoot)
        {
            return false;
        }

        // The physical key is derived from the logical key, since an injected press has no
        // hardware behind it.
        var args = Bridge.NewKeyEvent(inputRoot, type, key, modifiers, PhysicalKeyOf(key));
        return args is not null && Bridge.Dispatch(args);
    }

    private static bool SendText(TopLevel root, string text)
    {
        if (Bridge.InputRootOf(root) is not { } inputRoot)
        {
            return false;
        }

        var args = Bridge.NewTextEvent(inputRoot, text);
        return args is not null && Bridge.Dispatch(args);
    }

    /// <summary>
    /// Milliseconds since system start, which is never negative, so the checked conversion does not
    /// throw.
    /// </summary>
    private static ulong Timestamp() => checked((ulong)Environment.TickCount64);

    /// <summary>The application's observable state, before and after an act.</summary>
    /// <remarks>
    /// Only things the application itself reports and an agent can act on without asking for
    /// another round-trip: what has focus, how many popups are open, and the text of anything
    /// that is a text control.
    /// </remarks>
    private readonly record struct Moment(
        IInputElement? Focus,
        int Popups,
        string? Text);

    private static Moment Observe(Target target) => Observe(target.Root, target.Element);

    private static Moment Observe(TopLevel root, Visual? element)
    {
        var popups = 0;
        try
        {
            // Only the count of open popups is kept; a failed scan leaves it at 0.
            popups = global::AvaDevTools.Hold.PopupDiagnostics.ScanOpen(root).Item1.Count;
        }
        catch
        {
            // Popups are read best-effort: a failed scan must not fail the act that follows it.
        }

        return new Moment(root.FocusManager?.GetFocusedElement(), popups, TextOf(element));
    }

    /// <summary>Whether anything in the application handled the last injected input.</summary>
    /// <remarks>
    /// A routed event still reaches the application when nothing handles it — delivery is not
    /// the same as anything catching it — and a tool that reports success for a click that
    /// changed nothing is worse than one that says what it did. This is read from
    /// <c>RawInputEventArgs.Handled</c> after dispatch.
    /// </remarks>
    internal static bool LastHandled { get; private set; }

    private static string Report(string what, bool handled, Moment before, Target target) =>
        Report(what, handled, before, target.Root, target.Element);

    private static string Report(string what, bool handled, Moment before, TopLevel root, Visual? element)
    {
        // Set when the reply is composed, so it holds the outcome of the act reported last.
        LastHandled = handled;
        var after = Observe(root, element);
        var reply = new StringBuilder(what).Append('.');

        reply.Append(handled
            ? " The application handled it."
            : " Nothing in the application handled it — the input was delivered and no handler took it, which is a real answer: the control may have no handler for this.");

        // Compared by reference: focus moving away and back within one act counts as no change.
        if (!ReferenceEquals(before.Focus, after.Focus))
        {
            reply.Append($" Focus moved from {Describe(before.Focus)} to {Describe(after.Focus)}.");
        }

        // Only the net count is compared, so one popup closing while another opens reports
        // nothing.
        if (after.Popups > before.Popups)
        {
            reply.Append($" {after.Popups - before.Popups} popup(s) opened — list_popups has them, and hold keeps them open while you look.");
        }
        else if (after.Popups < before.Popups)
        {
            reply.Append($" {before.Popups - after.Popups} popup(s) closed.");
        }

        // TextOf gives null for empty text, so text that has just become empty adds nothing here.
        if (!string.Equals(before.Text, after.Text, StringComparison.Ordinal) && after.Text is { } text)
        {
            reply.Append($" Its text is now \"{Ellipsis(text, 60)}\".");
        }

        reply.Append(" Read what followed with get_timeline; nothing else about the application has been touched.");
        return reply.ToString();
    }

    /// <summary>
    /// Puts an input onto the record a round-trip later reads, as the same sort of moment a
    /// property change or a command is.
    /// </summary>
    /// <remarks>
    /// What the application does in response is already on the record once the session is
    /// attached. What is not there is the agent doing it, so the input is announced as an act of
    /// its own.
    /// </remarks>
    private static void Publish(string title, string detail, object? subject)
    {
        var timeline = DevToolsSession.Current(out _)?.Timeline;

        // Not gated on the `timeline` capture flag: that flag governs what *this tool* records
        // reading a tree, and this is not a read — it is an act.
        TimelineCapture.PublishInput(title, detail, subject);
    }

    /// <summary>
    /// Puts the act itself on the timeline, so the step an agent takes is a step rather than
    /// something that has to be inferred from the value that came out the other end.
    /// </summary>
    private static void Record(string action, Target target, RawInputModifiers modifiers, RawInputModifiers button, string extra = "")
    {
        var keys = ModifierText(modifiers);
        // A left button gets no prefix; only right and middle are named.
        var buttonName = button == RawInputModifiers.RightMouseButton ? "right " : button == RawInputModifiers.MiddleMouseButton ? "middle " : "";
        Publish(
            $"⌁ {buttonName}{action} {Describe(target.Element)}",
            $"agent {action} at {At(target.Point)}{extra}{(keys.Length > 0 ? " with " + keys : "")} · hit {Describe(target.Hit as Visual)}",
            target.Element);
    }

    /// <summary>The text a control is showing, for the controls where that is its <c>Text</c>.</summary>
    private static string? TextOf(Visual? element) => element switch
    {
        TextBlock { Text.Length: > 0 } block => block.Text,
        TextBox { Text.Length: > 0 } box => box.Text,
        ContentControl { Content: string s } => s,
        _ => null,
    };

    /// <summary>
    /// The offset of whichever scroll viewer the element is — or is inside — which is the one
    /// number that says a wheel event did something.
    /// </summary>
    private static Point? ScrollOffsetOf(Visual element)
    {
        // Searches depth-first through visual children, at most six levels below the element, and
        // returns the first ScrollViewer found.
        Point? Inside(Visual visual, int depth)
        {
            if (visual is ScrollViewer viewer)
            {
                return new Point(viewer.Offset.X, viewer.Offset.Y);
            }

            // A visual at depth 6 is still tested for being a ScrollViewer before the search stops
            // going deeper.
            if (depth >= 6)
            {
                return null;
            }

            foreach (var child in visual.GetVisualChildren())
            {
                if (Inside(child, depth + 1) is { } found)
                {
                    return found;
                }
            }

            return null;
        }

        if (Inside(element, 0) is { } within)
        {
            return within;
        }

        // Ancestors are searched only when nothing was found inside the element, so a viewer
        // within it is preferred to one around it.
        for (var current = element.GetVisualParent(); current is not null; current = current.GetVisualParent())
        {
            if (current is ScrollViewer viewer)
            {
                return new Point(viewer.Offset.X, viewer.Offset.Y);
            }
        }

        return null;
    }

    private static readonly TimeSpan MarkerLinger = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// One pill per window, raised over everything while the agent is working and cleared a
    /// short while after it stops — because a permanent overlay would sit on top of the record
    /// the agent is left to read.
    /// </summary>
    private sealed class Marker
    {
        public required Avalonia.Controls.Border Pill;
        public required Avalonia.Controls.TextBlock Text;
        public required global::Avalonia.Controls.Primitives.AdornerLayer Layer;
        public required global::Avalonia.Threading.DispatcherTimer Timer;
    }

    /// <summary>
    /// One entry per window. An entry is removed when its timer fires, and the next Mark on that
    /// window builds a new pill.
    /// </summary>
    private static readonly Dictionary<TopLevel, Marker> s_markers = new();
    private static bool s_markersHidden;

    /// <summary>Takes the "agent:" pill off every window, for a screenshot a person means to read.</summary>
    /// <remarks>
    /// The pill is raised into an adorner layer, so it paints over anything drawn on the window
    /// afterwards. It lingers a few seconds; a frame taken inside that window shows a control
    /// under an explanation nobody asked for.
    /// </remarks>
    internal static void HideMarkers()
    {
        // The flag outlives this call, so a Mark made while hidden keeps its pill invisible until
        // ShowMarkers.
        s_markersHidden = true;
        foreach (var marker in s_markers.Values)
        {
            marker.Pill.IsVisible = false;
        }
    }

    /// <summary>Puts the pill back where it was, after a frame that had to be clean.</summary>
    internal static void ShowMarkers()
    {
        s_markersHidden = false;
        foreach (var marker in s_markers.Values)
        {
            marker.Pill.IsVisible = true;
        }
    }

    /// <summary>Whether an element is one of this tool's own marker pills, not the application.</summary>
    /// <remarks>
    /// Every walk over the application's visuals has to be able to say "that thing is ours":
    /// the pill is an adorner over the window, and counting it as the window's content would
    /// misreport the window's layout.
    /// </remarks>
    internal static bool IsOwnMarker(AvaloniaObject? element)
    {
        if (element is null || s_markers.Count == 0)
        {
            return false;
        }

        foreach (var marker in s_markers.Values)
        {
            if (ReferenceEquals(marker.Pill, element))
            {
                return true;
            }
        }

        return false;
    }

    private static void Mark(TopLevel root, string text)
    {
        try
        {
            if (!s_markers.TryGetValue(root, out var marker))
            {
                // The pill is made once per window, on first use; a window with nothing to
                // anchor it to gets none.
                if (Create(root) is not { } fresh)
                {
                    return;
                }

                // The pill is stored before its text is set, so a later act on the same window
                // updates this pill rather than adding a second one.
                s_markers[root] = marker = fresh;
            }

            marker.Text.Text = "⌁ agent: " + text;
            marker.Pill.IsVisible = !s_markersHidden;
            // Stopping and starting again restarts the linger, so the pill stays up until 2.5
            // seconds after the last act.
            marker.Timer.Stop();
            marker.Timer.Start();
        }
        catch
        {
            // The work being done next is what was asked for; a label that cannot be drawn must
            // not cost it.
        }
    }

    private static Marker? Create(TopLevel root)
    {
        // The window's presenter is the preferred anchor; otherwise the first Control found under
        // the window. Without one of those that has an adorner layer, no pill is made.
        Visual? anchor = root.Presenter ?? root.GetVisualDescendants().OfType<Control>().FirstOrDefault();
        if (anchor is null || AdornerLayer.GetAdornerLayer(anchor) is not { } layer)
        {
            return null;
        }

        var text = new global::Avalonia.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromRgb(242, 234, 255)),
        };
        var pill = new global::Avalonia.Controls.Border
        {
            Background = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(226, 34, 20, 51)),
            BorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(176, 180, 124, 255)),
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(13),
            Padding = new global::Avalonia.Thickness(13, 5),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new global::Avalonia.Thickness(0, 0, 0, 12),
            // The pill exists to show that the agent is in here; it must never be what the agent
            // acts on, least of all the act that is being flagged.
            IsHitTestVisible = false,
            Child = text,
        };
        // Adorned to the anchor, so the bottom-centre alignment and the 12-pixel margin place the
        // pill relative to it.
        global::Avalonia.Controls.Primitives.AdornerLayer.SetAdornedElement(pill, anchor);
        layer.Children.Add(pill);

        var timer = new global::Avalonia.Threading.DispatcherTimer { Interval = MarkerLinger };
        var marker = new Marker { Pill = pill, Text = text, Layer = layer, Timer = timer };
        // When the timer fires, the pill leaves the adorner layer and the window's entry is
        // dropped.
        timer.Tick += (_, _) => Remove(root, marker);
        return marker;
    }

    private static void Remove(TopLevel root, Marker marker)
    {
        marker.Timer.Stop();
        marker.Layer.Children.Remove(marker.Pill);
        s_markers.Remove(root);
    }

    // ---- parsing -----------------------------------------------------------

    private static bool ParseButton(
        string? button, out RawPointerEventType down, out RawPointerEventType up, out RawInputModifiers flag, out string error)
    {
        error = "";
        // Trimmed and case-insensitive. A missing or blank button means left.
        switch (button?.Trim().ToLowerInvariant())
        {
            case null or "" or "left":
                down = RawPointerEventType.LeftButtonDown;
                up = RawPointerEventType.LeftButtonUp;
                flag = RawInputModifiers.LeftMouseButton;
                return true;
            case "right":
                down = RawPointerEventType.RightButtonDown;
                up = RawPointerEventType.RightButtonUp;
                flag = RawInputModifiers.RightMouseButton;
                return true;
            case "middle":
                down = RawPointerEventType.MiddleButtonDown;
                up = RawPointerEventType.MiddleButtonUp;
                flag = RawInputModifiers.MiddleMouseButton;
                return true;
            default:
                // The out values must be assigned even on failure; these are never used.
                down = RawPointerEventType.Move;
                up = RawPointerEventType.Move;
                flag = RawInputModifiers.None;
                error = $"\"{button}\" is not a mouse button. Use left, right or middle.";
                return false;
        }
    }

    private static RawInputModifiers ParseModifiers(string? modifiers)
    {
        var flags = RawInputModifiers.None;
        if (modifiers is not { Length: > 0 } given)
        {
            return flags;
        }

        // Splits on '+', ',' and spaces. An unrecognised word contributes nothing, so "Ctrl+Foo"
        // gives Control alone and "Foo" gives None.
        foreach (var part in given.Split(['+', ',', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            flags |= part.Trim().ToLowerInvariant() switch
            {
                "ctrl" or "control" => RawInputModifiers.Control,
                "shift" => RawInputModifiers.Shift,
                "alt" or "option" => RawInputModifiers.Alt,
                "meta" or "command" or "cmd" or "win" => RawInputModifiers.Meta,
                _ => RawInputModifiers.None,
            };
        }

        return flags;
    }

    /// <summary>Parses "Ctrl+Shift+P" into a key and its modifiers.</summary>
    private static bool ParseChord(string chord, out Key key, out RawInputModifiers modifiers, out string error)
    {
        key = Key.None;
        modifiers = RawInputModifiers.None;
        error = "";

        // A chord splits on '+' only; the last part is the key, and everything before it must be a
        // modifier.
        var parts = chord.Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();
        if (parts.Count == 0)
        {
            error = $"\"{chord}\" names no key.";
            return false;
        }

        // Every part but the last must name a modifier, so "A+B" is refused instead of ignoring A.
        for (var i = 0; i < parts.Count - 1; i++)
        {
            var flag = ParseModifiers(parts[i]);
            if (flag == RawInputModifiers.None)
            {
                error = $"\"{parts[i]}\" is not a modifier. Use Ctrl, Shift, Alt or Meta, then the key: \"Ctrl+Shift+P\".";
                return false;
            }

            modifiers |= flag;
        }

        var name = parts[^1];
        // A bare digit is its digit key, not the key whose number it is.
        if (name.Length == 1 && name[0] is >= '0' and <= '9')
        {
            key = Key.D0 + (name[0] - '0');
            return true;
        }

        // Avalonia's own names are tried first, ignoring case. "None" is refused, since it names
        // no key.
        if (char.IsLetter(name[0]) && Enum.TryParse(name, ignoreCase: true, out key) && key != Key.None)
        {
            return true;
        }

        // The spellings an agent reaches for first, which the Avalonia names are not.
        key = name.ToLowerInvariant() switch
        {
            "esc" => Key.Escape,
            "left" or "arrowleft" => Key.Left,
            "right" or "arrowright" => Key.Right,
            "up" or "arrowup" => Key.Up,
            "down" or "arrowdown" => Key.Down,
            "return" => Key.Enter,
            "del" => Key.Delete,
            "back" or "backspace" => Key.Back,
            "pgup" or "pageup" => Key.PageUp,
            "pgdn" or "pagedown" => Key.PageDown,
            "space" or "spacebar" => Key.Space,
            _ => Key.None,
        };

        if (key != Key.None)
        {
            return true;
        }

        error = $"\"{name}\" is not a key name. Avalonia's names are things like Enter, Escape, Tab, Space, Back, Delete, Left, Right, Up, Down, F5, A, D1.";
        return false;
    }

    /// <summary>
    /// The physical key a key sits on. Avalonia's keys and physical keys share most of their
    /// names, so the match is direct for most of them; the ones that differ are listed.
    /// </summary>
    private static Avalonia.Input.PhysicalKey PhysicalKeyOf(Key key)
    {
        // A key whose name is also a physical key's name maps directly; the table below only
        // covers names that differ.
        if (Enum.TryParse(key.ToString(), out Avalonia.Input.PhysicalKey physical))
        {
            return physical;
        }

        return key switch
        {
            Key.Left => Avalonia.Input.PhysicalKey.ArrowLeft,
            Key.Right => Avalonia.Input.PhysicalKey.ArrowRight,
            Key.Up => Avalonia.Input.PhysicalKey.ArrowUp,
            Key.Down => Avalonia.Input.PhysicalKey.ArrowDown,
            Key.Back => Avalonia.Input.PhysicalKey.Backspace,
            Key.Enter => Avalonia.Input.PhysicalKey.Enter,
            Key.CapsLock => Avalonia.Input.PhysicalKey.CapsLock,
            Key.OemPlus => Avalonia.Input.PhysicalKey.Equal,
            Key.OemComma => Avalonia.Input.PhysicalKey.Comma,
            Key.OemMinus => Avalonia.Input.PhysicalKey.Minus,
            Key.OemPeriod => Avalonia.Input.PhysicalKey.Period,
            _ when key is >= Key.D0 and <= Key.D9 => Avalonia.Input.PhysicalKey.Digit0 + (key - Key.D0),
            _ => Avalonia.Input.PhysicalKey.None,
        };
    }

    private static string ModifierText(RawInputModifiers modifiers)
    {
        var parts = new List<string>();
        // The order is always Ctrl, Shift, Alt, Meta, whatever order the modifiers were given in.
        if (modifiers.HasFlag(RawInputModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(RawInputModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(RawInputModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(RawInputModifiers.Meta)) parts.Add("Meta");
        return string.Join("+", parts);
    }

    // ---- presentation ------------------------------------------------------

    private static string Describe(object? element) => element switch
    {
        null => "nothing",
        AvaloniaObject a => $"#{ElementHandles.For(a)} {a.GetType().Name}"
            + (a is StyledElement { Name.Length: > 0 } named ? $" #{named.Name}" : "")
            + (TextOf(a as Visual) is { Length: > 0 } text ? $" \"{Ellipsis(text, 30)}\"" : ""),
        _ => element.GetType().Name,
    };

    /// <summary>
    /// Rounded to whole pixels in invariant culture: (12.6, 3.4) becomes "(13, 3)".
    /// </summary>
    private static string At(Point point) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({point.X:0}, {point.Y:0})");

    private static string Ellipsis(string text, int limit)
    {
        // Line endings become spaces before cutting, so a preview stays on one line. A
        // 70-character string with limit 60 keeps 60 characters and adds "…".
        text = text.ReplaceLineEndings(" ");
        return text.Length <= limit ? text : text[..limit] + "…";
    }

    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>Where a click went and what it would have hit: what the agent acted on.</summary>
    /// <remarks>
    /// <c>Enabled</c> is the first enabled element at or above <c>Hit</c>, because a disabled
    /// control gets no input and a press on its padding is caught by whatever the control is
    /// inside.
    /// </remarks>
    private sealed record Target(Visual Element, TopLevel Root, IInputRoot InputRoot, Point Point, IInputElement Hit, IInputElement Enabled);

    /// <summary>
    /// The internal types an Avalonia build has, reached once rather than per click.
    /// </summary>
    /// <remarks>
    /// Every property and member is checked at resolution, so a build that moved any of them
    /// degrades to "input cannot be injected into this build" in words rather than throwing,
    /// and the read tools — which need none of it — keep working.
    /// </remarks>
    private static class Bridge
    {
        private static bool s_resolved;
        private static System.Reflection.PropertyInfo? s_inputRootProperty;
        private static System.Reflection.PropertyInfo? s_hitTestProperty;
        private static System.Reflection.PropertyInfo? s_handledProperty;
        private static System.Reflection.MethodInfo? s_processInput;
        private static object? s_inputManager;
        private static System.Reflection.PropertyInfo? s_focusedElement;
        private static System.Reflection.MethodInfo? s_setFocusedElement;
        private static System.Reflection.ConstructorInfo? s_pointerEvent;
        private static System.Reflection.ConstructorInfo? s_wheelEvent;
        private static System.Reflection.ConstructorInfo? s_keyEvent;
        private static System.Reflection.ConstructorInfo? s_textEvent;
        private static string s_error = "";

        /// <summary>The device a mouse would be, carrying the application's own cursor.</summary>
        public static Avalonia.Input.IInputDevice? Mouse { get; private set; }

        /// <summary>The application's keyboard, from which the focused element is read.</summary>
        public static Avalonia.Input.IKeyboardDevice? Keyboard { get; private set; }

        /// <summary>Whether everything needed to inject input is in place.</summary>
        public static bool Ready(out string error)
        {
            // Resolution happens once, on first use, and every later call returns the same answer.
            Resolve();
            error = s_error;
            return error.Length == 0;
        }

        public static IInputRoot? InputRootOf(TopLevel root)
        {
            Resolve();
            // Null when TopLevel.InputRoot could not be found; callers treat that as a window that
            // cannot take input.
            return s_inputRootProperty?.GetValue(root) as IInputRoot;
        }

        public static IInputElement? FocusedElement()
        {
            Resolve();
            return s_focusedElement?.GetValue(Keyboard) as IInputElement;
        }

        /// <summary>Points the application's keyboard at <paramref name="element"/>.</summary>
        /// <remarks>
        /// Keyboard input goes wherever the keyboard device says focus is. Setting that directly,
        /// rather than activating the window, moves nothing at the operating-system level. The
        /// element must be in one of the application's windows, never in DevTools'.
        /// </remarks>
        public static bool PointKeyboardAt(IInputElement? element)
        {
            Resolve();
            if (element is null || s_setFocusedElement is null || Keyboard is null)
            {
                return false;
            }

            var owner = TopLevel.GetTopLevel(element as Visual);
            if (owner is null || owner is DevToolsWindow)
            {
                return false;
            }

            // The method is internal even though the element being handed to it is public,
            // which is most of why this has to be reached at all.
            try
            {
                // The argument order matches the overload looked up in Resolve; (KeyModifiers)0
                // means no modifiers held.
                s_setFocusedElement.Invoke(Keyboard, [element, Avalonia.Input.NavigationMethod.Unspecified, (KeyModifiers)0]);
                // Success is judged by reading the focused element back, not by the call returning
                // without an exception.
                return ReferenceEquals(FocusedElement(), element);
            }
            catch
            {
                // An act that did not happen is reported as not happening.
                return false;
            }
        }

        public static void SetHitTest(object args, TopLevel root, Point point)
        {
            if (s_hitTestProperty is null)
            {
                return;
            }

            // The application's own input root fills this in when input arrives from a device,
            // and an injected event has to arrive looking as if it had: Item1 is what was hit and
            // Item2 the first enabled element at or above it.
            if (root.InputHitTest(point) is not { } hit)
            {
                // With nothing hit, no result is attached, and the event is dispatched without
                // one.
                return;
            }

            // The result type is a value type, so this boxes it. The field writes below change
            // that one box, and the same box is then stored on the event; creating it again would
            // lose them.
            var result = Activator.CreateInstance(s_hitTestProperty.PropertyType);
            s_hitTestProperty.PropertyType.GetField("Item1")?.SetValue(result, hit);
            s_hitTestProperty.PropertyType.GetField("Item2")?.SetValue(result, McpInput.FirstEnabled(hit));
            s_hitTestProperty.SetValue(args, result);
        }

        public static bool Dispatch(object args)
        {
            Resolve();
            // Dispatch goes through the input manager, the same path device input takes, so the
            // application's routing, capture and gestures apply.
            s_processInput?.Invoke(s_inputManager, [args]);
            // Handled is read after processing, so it reflects whatever handlers did. A missing
            // property reads as not handled.
            return s_handledProperty?.GetValue(args) is bool handled && handled;
        }

        public static object? NewPointerEvent(IInputRoot root, RawPointerEventType type, Point position, RawInputModifiers modifiers)
            => s_pointerEvent?.Invoke([Mouse, McpInput.Timestamp(), root, type, position, modifiers]);

        public static object? NewWheelEvent(IInputRoot root, Point position, Vector delta, RawInputModifiers modifiers)
            => s_wheelEvent?.Invoke([Mouse, McpInput.Timestamp(), root, position, delta, modifiers]);

        /// <summary>
        /// The null stands for the key symbol string, and the device type is fixed to a keyboard.
        /// </summary>
        public static object? NewKeyEvent(IInputRoot root, RawKeyEventType type, Key key, RawInputModifiers modifiers, Avalonia.Input.PhysicalKey physical)
            => s_keyEvent?.Invoke([Keyboard, McpInput.Timestamp(), root, type, key, modifiers, physical, null, Avalonia.Input.KeyDeviceType.Keyboard]);

        public static object? NewTextEvent(IInputRoot root, string text)
            => s_textEvent?.Invoke([Keyboard, McpInput.Timestamp(), root, text]);

        private static void Resolve()
        {
            if (s_resolved)
            {
                return;
            }

            // Marked as resolved before the attempt, so a failure is never retried; its message in
            // s_error is what Ready reports from then on.
            s_resolved = true;
            try
            {
                var api = typeof(Avalonia.Input.InputElement).Assembly;

                // Both public and non-public, static and instance, because the members sought
                // include internal properties and static singletons.
                const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Static;

                s_inputRootProperty = typeof(TopLevel).GetProperty("InputRoot", Any);
                s_hitTestProperty = typeof(RawPointerEventArgs).GetProperty("InputHitTestResult", Any);
                s_handledProperty = typeof(RawInputEventArgs).GetProperty("Handled", Any);

                // The timestamp is a ulong in every one of these constructors.
                s_pointerEvent = typeof(RawPointerEventArgs).GetConstructor(
                    [typeof(IInputDevice), typeof(ulong), typeof(IInputRoot), typeof(RawPointerEventType), typeof(Point), typeof(RawInputModifiers)]);
                s_wheelEvent = typeof(RawMouseWheelEventArgs).GetConstructor(
                    [typeof(IInputDevice), typeof(ulong), typeof(IInputRoot), typeof(Point), typeof(Vector), typeof(RawInputModifiers)]);
                s_keyEvent = typeof(RawKeyEventArgs).GetConstructor(
                    [typeof(IInputDevice), typeof(ulong), typeof(IInputRoot), typeof(RawKeyEventType), typeof(Key), typeof(RawInputModifiers), typeof(Avalonia.Input.PhysicalKey), typeof(string), typeof(Avalonia.Input.KeyDeviceType)]);
                s_textEvent = typeof(RawTextInputEventArgs).GetConstructor(
                    [typeof(Avalonia.Input.IKeyboardDevice), typeof(ulong), typeof(IInputRoot), typeof(string)]);

                var manager = api.GetType("Avalonia.Input.InputManager");
                s_inputManager = manager?.GetProperty("Instance", Any)?.GetValue(null);
                // Looked up by name with default binding, so only a public method matches. An
                // ambiguity would throw, and the catch turns that into s_error.
                s_processInput = s_inputManager?.GetType().GetMethod("ProcessInput");

                var mouseDevice = api.GetType("Avalonia.Input.MouseDevice");
                var keyboardDevice = api.GetType("Avalonia.Input.KeyboardDevice");
                Keyboard = keyboardDevice?.GetProperty("Instance", Any)?.GetValue(null) as Avalonia.Input.IKeyboardDevice;
                s_focusedElement = keyboardDevice?.GetProperty("FocusedElement", Any);
                s_setFocusedElement = keyboardDevice?.GetMethod(
                    "SetFocusedElement", Any, null,
                    [typeof(Avalonia.Input.IInputElement), typeof(Avalonia.Input.NavigationMethod), typeof(KeyModifiers)], null);

                // The application's primary mouse is used when it exists, so injected moves share
                // the real cursor's device.
                Mouse = mouseDevice?.GetProperty("Primary", Any)?.GetValue(null) as Avalonia.Input.IInputDevice;
                if (Mouse is null && mouseDevice is not null)
                {
                    // No primary mouse in this build: one is made by hand, with a fresh pointer
                    // that is primary, which is what the cursor it carries needs.
                    var pointer = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), Avalonia.Input.PointerType.Mouse, true);
                    Mouse = Activator.CreateInstance(mouseDevice, pointer) as Avalonia.Input.IInputDevice;
                }

                // Every member that input needs is checked here. A single missing one makes Ready
                // fail with the whole list, while read-only tools remain unaffected.
                var missing = new List<string>();
                if (s_inputRootProperty is null) missing.Add("TopLevel.InputRoot");
                if (s_hitTestProperty is null) missing.Add("RawPointerEventArgs.InputHitTestResult");
                if (s_handledProperty is null) missing.Add("RawInputEventArgs.Handled");
                if (s_pointerEvent is null || s_wheelEvent is null) missing.Add("the raw pointer event constructors");
                if (s_keyEvent is null || s_textEvent is null) missing.Add("the raw keyboard event constructors");
                if (s_processInput is null) missing.Add("InputManager.Instance");
                if (Keyboard is null) missing.Add("KeyboardDevice.Instance");
                if (Mouse is null) missing.Add("MouseDevice");

                if (missing.Count > 0)
                {
                    s_error = "Input cannot be injected into this Avalonia build: " + string.Join(", ", missing)
                            + " could not be reached. Every tool that only reads the application still works.";
                }
            }
            catch (Exception ex)
            {
                // An exception during resolution is reported the same way as a missing member,
                // with its message included.
                s_error = $"Input cannot be injected into this Avalonia build: {ex.Message}. Every tool that only reads the application still works.";
            }
        }
    }

    private const string NotAllowed =
        "Input is off. This is the half of the server that can change your application — a click runs your handlers, and your handlers can do anything your application can do — so it is opted into separately from the server: attach with new DevToolsOptions { McpServer = true, McpAllowInput = true }, or run with AVA_DEVTOOLS_MCP_INPUT=1, or tick \"Allow input\" on the ⚙ card's MCP page. Everything that only looks keeps working without it.";

    private const string NotDevTools =
        "That element is inside the DevTools window. Injected input is only ever aimed at the application being inspected: an agent that can click this window can turn off the switch that lets it click anything.";
}
