#pragma warning disable CS0169, CS1591, CS0618
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaDevTools.Hold;
using AvaDevTools.Tree;

namespace AvaDevTools;

/// <summary>
/// Watches the running app and writes down what you did.
///
/// It never asks the framework for its blueprint: a UI built with code, or
/// coming over the network, has no blueprint to ask. Raw input is accurate,
/// needs no instrumentation, and is exactly how a person poked at the screen.
///
/// A record is only worth replaying if it says *what*, not just *where* -
/// "click 640,412" means nothing after a resize. So every step carries the
/// element's identity and its little trail of neighbours, and playback looks
/// the element up by that again. Coordinates ride along as a fallback.
///
/// It also notes how the app looked after every step, and ends a recording
/// with checks, because a recording that replays perfectly and finds the bug
/// is still a test.
/// </summary>
sealed class SessionRecorder : IDisposable
{
    /// <summary>
    /// A release more than 6 px from the press on either axis is a drag, measured in window
    /// coordinates. Press at 100,100 and release at 104,108 moved 8 on Y, so it is a drag. Release
    /// at 105,105 stays a click.
    /// </summary>
    const double DragThreshold = 6;

    readonly List<SessionStep> _steps = new();
    readonly List<IDisposable> _subscriptions = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// A press waits here until its release decides whether it was a click or a drag. There is only
    /// ever one pending press.
    /// </summary>
    SessionStep _pendingPress;
    Point _pressAt;
    AvaloniaObject _pressElement;
    bool _pressHandled;

    /// Consecutive keystrokes in the same box go in as one step. Recording
    /// `type_text "0"`, `type_text "."` and so on does replay - but it also
    /// means every letter checks and settles on its own, which is needless.
    SessionStep _textStep;

    SessionRecorder(string name) { Name = name; }

    /// The recorder, if one is running. There is at most one at a time: two
    /// recordings of the same input would both claim it.
    public static SessionRecorder Active { get; private set; }

    /// Fires when a recording starts or stops. Anything showing the state
    /// listens here instead of polling.
    public static event Action ActiveChanged;

    public event Action Changed;

    public string Name { get; set; }

    /// <summary>Every step so far. A recording can be inspected and saved at
    /// any time, not only when it ends.</summary>
    public IReadOnlyList<SessionStep> Steps => _steps;

    public static SessionRecorder Start(string name = null)
    {
        // Disposing the old recorder clears Active and raises ActiveChanged before the new
        // recorder takes its place, so there is never more than one recorder listening.
        Active?.Dispose();
        var recorder = new SessionRecorder(name);
        recorder.Subscribe();
        Active = recorder;
        ActiveChanged?.Invoke();
        return recorder;
    }

    /// <summary>Stops and returns what was recorded, or null if there was
    /// nothing to record. An empty file is not a test, and it would read as
    /// a pass.</summary>
    public static SessionScript Stop()
    {
        var recorder = Active;
        if (recorder == null)
            return null;
        // Flush runs before the empty check, so a lone press with no release still counts as a
        // step.
        recorder.Flush();
        recorder.Dispose();
        Active = null;
        ActiveChanged?.Invoke();

        if (recorder._steps.Count == 0)
            return null;

        var script = recorder.ToScript();

        // A recording that stops at the last click has checked nothing, so it
        // replays to a pass whatever the app does. Ending it here is what makes
        // it a test rather than a transcript: any popup left resting, and any
        // binding error, fails it.
        script.Steps.Add(new SessionStep { Kind = "check", Check = "no_new_problems" });
        script.Steps.Add(new SessionStep { Kind = "check", Check = "no_binding_errors" });
        return script;
    }

    /// <summary>
    /// Adds a step that did not come from recorded input. Any pending press is
    /// written down first, and a run of typing ends here.
    /// </summary>
    public void Add(SessionStep step)
    {
        Flush();
        // A time the caller already set is kept.
        step.AtMs ??= (int)_clock.ElapsedMilliseconds;
        _steps.Add(step);
        _textStep = null;
        Changed?.Invoke();
    }

    public SessionScript ToScript()
    {
        var script = new SessionScript
        {
            Name = Name,
            App = AppName(),
            Recorded = SessionScript.Now(),
        };

        foreach (var step in _steps)
            script.Steps.Add(step);
        return script;
    }

    internal static string AppName()
    {
        var name = Avalonia.Application.Current?.Name;
        // This literal is treated as no name. The fallbacks are the entry assembly name, then the
        // first app window's type name. The result can still be null.
        if (!string.IsNullOrEmpty(name) && name != "Avalonia Application")
            return name;

        var assembly = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
        if (assembly != null)
            return assembly;

        return ElementSelector.AppWindows().FirstOrDefault()?.GetType().Name;
    }

    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
            subscription.Dispose();
        _subscriptions.Clear();

        // Active is cleared only when this instance holds it, so disposing an old recorder leaves
        // a newer one running.
        if (ReferenceEquals(Active, this))
        {
            Active = null;
            ActiveChanged?.Invoke();
        }
    }

    /// <summary>
    /// Listens once an event has finished its route - after the app has seen
    /// it - so recording cannot swallow it, and `Handled` says whether the app
    /// took it.
    /// </summary>
    void Subscribe()
    {
        Listen(InputElement.PointerPressedEvent, OnPointerPressed);
        Listen(InputElement.PointerReleasedEvent, OnPointerReleased);
        Listen(InputElement.PointerWheelChangedEvent, OnWheel);
        Listen(InputElement.KeyDownEvent, OnKeyDown);
        Listen(InputElement.TextInputEvent, OnTextInput);
    }

    void Listen(RoutedEvent routedEvent, Action<RoutedEventArgs> handler)
    {
        // RouteFinished reports every instance of the event, so one subscription covers all
        // windows. Dispose releases it.
        _subscriptions.Add(routedEvent.RouteFinished.Subscribe(new AnonymousObserver<RoutedEventArgs>(args =>
        {
            // An event that tunnels and then bubbles finishes its route once
            // for each. Only the bubbling pass is recorded, so nothing is
            // written down twice.
            if (args.Route == RoutingStrategies.Tunnel &&
                routedEvent.RoutingStrategies.HasFlag(RoutingStrategies.Bubble))
                return;

            if (!Recording(args.Source))
                return;

            try
            {
                handler(args);
            }
            catch
            {
                // A recording that fails must not be a way for the app to find out.
            }
        })));
    }

    /// <summary>
    /// Only input that belongs to one of the app's windows counts, and none
    /// while a recording is being played back: replay is its own input.
    /// </summary>
    static bool Recording(object source)
    {
        if (SessionPlayer.Replaying)
            return false;
        // A source that is not an AvaloniaObject, or that sits in no app window, is never
        // recorded.
        return source is AvaloniaObject element && ElementSelector.WindowOf(element) != null;
    }

    void OnPointerPressed(RoutedEventArgs args)
    {
        if (args is not PointerPressedEventArgs pressed)
            return;

        // A press whose release never arrived is still written down, before
        // the new press takes its place.
        Flush();

        var element = Meaningful(args.Source);
        if (element == null)
            return;

        // Both points are relative to the top level, the same space the release is measured in, so
        // the drag vector compares like with like.
        var properties = pressed.GetCurrentPoint(null).Properties;
        _pressAt = pressed.GetPosition(null);
        _pressElement = element;

        _pendingPress = new SessionStep
        {
            Kind = "click",
            Target = ElementSelector.For(element),
            Button = properties.PointerUpdateKind switch
            {
                PointerUpdateKind.RightButtonPressed => "right",
                PointerUpdateKind.MiddleButtonPressed => "middle",
                _ => null,
            },
            Count = pressed.ClickCount > 1 ? pressed.ClickCount : null,
            Modifiers = Chord(pressed.KeyModifiers),
        };

        // Where in it, as well as which it was: without this two different
        // things pressed on the same control are the same step.
        if (element is Visual { Bounds: { Width: > 0, Height: > 0 } bounds } target)
        {
            var point = pressed.GetPosition(target);
            // Clamped to the element and rounded to 0.1. For example, -2.37 becomes 0 and 12.34
            // becomes 12.3.
            _pendingPress.X = Math.Round(Math.Clamp(point.X, 0, bounds.Width), 1);
            _pendingPress.Y = Math.Round(Math.Clamp(point.Y, 0, bounds.Height), 1);
        }

        // Handled is taken at press time and combined with the release's Handled, so the step is
        // marked handled if the app took either one.
        _pressHandled = args.Handled;
    }

    void OnPointerReleased(RoutedEventArgs args)
    {
        if (args is not PointerReleasedEventArgs released || _pendingPress == null)
            return;

        var at = released.GetPosition(null);
        var drag = new Vector(at.X - _pressAt.X, at.Y - _pressAt.Y);

        var step = _pendingPress;
        if (Math.Abs(drag.X) > DragThreshold || Math.Abs(drag.Y) > DragThreshold)
        {
            step.Kind = "drag";
            // Count and Button are dropped so a drag describes as a drag. Modifiers stay.
            step.Count = null;
            step.Button = null;

            // Released over a different element is a move onto it (reordering,
            // dropping onto a target); otherwise the distance is what was done.
            var onto = Meaningful(args.Source);
            // This is a reference comparison. Releasing over the same element records the distance
            // instead.
            if (onto != null && onto != _pressElement)
                step.To = ElementSelector.For(onto);
            else
            {
                step.Dx = Math.Round(drag.X);
                step.Dy = Math.Round(drag.Y);
            }
        }

        step.Handled = _pressHandled || args.Handled;
        // Cleared before Append, so a second release without a new press returns at the top of the
        // method.
        _pendingPress = null;
        _pressElement = null;
        _pressHandled = false;

        Append(step, args.Source);
    }

    void OnWheel(RoutedEventArgs args)
    {
        if (args is not PointerWheelEventArgs wheel)
            return;

        var element = Meaningful(args.Source);
        if (element == null)
            return;

        var step = new SessionStep
        {
            Kind = "scroll",
            Target = ElementSelector.For(element),
            // Avalonia's Y runs the opposite way to "scroll down"; flip here so
            // the file reads naturally.
            Lines = Math.Round(-wheel.Delta.Y, 2),
            Horizontal = wheel.Delta.X == 0 ? null : Math.Round(wheel.Delta.X, 2),
            Modifiers = Chord(wheel.KeyModifiers),
        };
        Append(step, args.Source);
    }

    void OnKeyDown(RoutedEventArgs args)
    {
        if (args is not KeyEventArgs key)
            return;

        var chord = Chord(key.KeyModifiers);

        // A letter, bare or shifted, is text going into a box, and that reaches here as a
        // key AND a text input. Recording both would type everything twice.
        // Enter/Escape/arrows are commands, so they stay.
        if ((key.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None && !IsCommandKey(key.Key) &&
            args.Source is TextBox or AutoCompleteBox)
            return;

        // A modifier pressed on its own is not a step. It shows up in the chord of the next key
        // instead.
        if (key.Key is Key.None or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin)
            return;

        // For example, Ctrl and Shift held with S gives "Ctrl+Shift+S".
        var keys = chord != null ? $"{chord}+{key.Key}" : key.Key.ToString();

        // The element can be null. The step then has no Target.
        var element = Meaningful(args.Source);

        // Holding a key is many presses, and one step per repeat is noise.
        if (_steps.Count > 0 &&
            _steps[^1] is { Kind: "press_key" } last &&
            last.Keys == keys)
        {
            last.Repeat = (last.Repeat ?? 1) + 1;
            Changed?.Invoke();
            return;
        }

        Append(new SessionStep
        {
            Kind = "press_key",
            Keys = keys,
            Target = element == null ? null : ElementSelector.For(element),
        }, args.Source);
    }

    void OnTextInput(RoutedEventArgs args)
    {
        if (args is not TextInputEventArgs input || string.IsNullOrEmpty(input.Text))
            return;

        var element = Meaningful(args.Source);
        if (element == null)
            return;

        // A PasswordChar of '\0' means the box shows its text. Any other character masks it.
        var masked = args.Source is TextBox { PasswordChar: not '\0' };

        // Merge into the last typing step when it is the same box and nothing
        // happened in between. The character-by-character steps were correct,
        // just far too chatty in the file and the run log.
        if (_textStep is { } textStep &&
            !masked && !textStep.Masked &&
            _steps.Count > 0 &&
            ReferenceEquals(_steps[^1], textStep) &&
            textStep.Target?.Describe() == ElementSelector.For(element).Describe())
        {
            textStep.Text += input.Text;
            Changed?.Invoke();
            return;
        }

        // The characters of a password are never recorded - only the fact that something was.

        var step = new SessionStep
        {
            Kind = "type_text",
            Target = ElementSelector.For(element),
            Text = masked ? null : input.Text,
            Masked = masked,
        };

        Append(step, args.Source);
        // Only an unmasked step can be continued by later typing.
        _textStep = masked ? null : step;
    }

    /// <summary>
    /// Appends immediately (the Changed event is the single "something was
    /// added" signal for the UI), then captures what the app looked like once
    /// the UI thread has caught up.
    /// </summary>
    void Append(SessionStep step, object source)
    {
        // Any other kind of step ends the typing run. Typing into the same box after a click
        // therefore starts a new step.
        if (step.Kind != "type_text")
            _textStep = null;
        step.AtMs ??= (int)_clock.ElapsedMilliseconds;
        _steps.Add(step);
        Changed?.Invoke();
        CaptureAfter(step, source as AvaloniaObject);
    }

    void CaptureAfter(SessionStep step, AvaloniaObject source)
    {
        // Started when the step is recorded. SettleMs is how long the Background post waited to
        // run.
        var clock = Stopwatch.StartNew();
        // A flushed press has no source, so its After has a null Focus.
        var root = source == null ? null : TopLevel.GetTopLevel(source as Visual);
        // Background priority runs after queued input, layout and render work, so the capture sees
        // the app's reaction.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The step is already in _steps, so setting After here updates the list in place.
            // Changed fires a second time for the same step.
            step.After = new SessionAfter
            {
                SettleMs = (int)clock.ElapsedMilliseconds,
                Popups = OpenPopups(),
                Windows = ElementSelector.AppWindows().Count,
                Focus = Describe(root?.FocusManager?.GetFocusedElement() as AvaloniaObject),
            };
            Changed?.Invoke();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>A press whose release never arrived is kept as a click rather
    /// than dropped: the press still reached the app, only the recording
    /// missed the release.</summary>
    void Flush()
    {
        if (_pendingPress != null)
        {
            var step = _pendingPress;
            _pendingPress = null;
            _pressElement = null;
            _pressHandled = false;
            Append(step, null);
        }
    }

    // --- Popups ------------------------------------------------------------
    //
    // Counts what is actually open on screen, across every app window.

    internal static int OpenPopups()
    {
        var count = 0;
        // If a scan throws, the count gathered so far is returned, which can be 0.
        try
        {
            foreach (var window in ElementSelector.AppWindows())
                count += PopupDiagnostics.ScanOpen(window).Popups.Count;
        }
        catch
        {
        }
        return count;
    }

    // --- Resolving where on the tree a click *means* ---------------------

    /// <summary>
    /// The element a piece of input refers to, walking outwards until there is
    /// something worth naming.
    ///
    /// That is not the same as "the visual that was hit": the hit is often a
    /// thin part inside the control a person means to press. The first control
    /// that is acted on outside a template wins. One inside a template is kept
    /// only as a fallback, then the first key element, then what was hit.
    /// </summary>
    static AvaloniaObject Meaningful(object source)
    {
        if (source is not AvaloniaObject element)
            return null;

        var tree = TreeStructure.For(TreeStructureMode.Visual);
        AvaloniaObject template = null;
        AvaloniaObject key = null;
        for (AvaloniaObject cursor = element; cursor != null; cursor = tree.GetParent(cursor))
        {
            // Past the window there is nothing to press.
            if (cursor is Window)
                break;

            if (IsActedOn(cursor))
            {
                // A control with a TemplatedParent is part of another control's template. Only the
                // first such control is kept.
                if (cursor is Control { TemplatedParent: not null })
                    template ??= cursor;
                else
                    return cursor;
            }

            if (key == null && KeyStructure.IsKey(cursor))
                key = cursor;
        }

        // The order of preference is a templated control that is acted on, then the first key
        // element, then the hit itself.
        return template ?? key ?? element;
    }

    /// Things a person presses as a unit: clicking one of these is what should
    /// be replayed, whatever it was built out of.
    static bool IsActedOn(AvaloniaObject element)
        => element is Button or SplitButton or MenuItem or ListBoxItem or TabItem
            or TreeViewItem ||
           element is Control { Focusable: true };

    /// Keys that act rather than type. They never arrive as text input, so
    /// they are recorded as keys even inside a text box.
    static bool IsCommandKey(Key key) => key is Key.Back or Key.Tab or Key.Enter or Key.Escape
        or >= Key.PageUp and <= Key.Down or Key.Insert or Key.Delete
        or >= Key.F1 and <= Key.F24;

    /// `Ctrl+C` style chord, or `null` when no modifier is held. The chord is
    /// part of a step's identity, so a held modifier never becomes noise that
    /// has to be diffed around.
    static string Chord(KeyModifiers modifiers)
    {
        // The parts always come out in the order Ctrl, Shift, Alt, Meta, whatever order they were
        // pressed in, so the same chord always gives the same string.
        if (modifiers == KeyModifiers.None)
            return null;

        var parts = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Meta");
        // Null when only flags other than these four are set.
        return parts.Count > 0 ? string.Join("+", parts) : null;
    }

    static string Describe(AvaloniaObject element)
    {
        if (element == null)
            return null;

        var where = new System.Text.StringBuilder(element.GetType().Name);
        // The name is appended only when it is non-empty, for example "Button #Save".
        if (element is StyledElement { Name: { Length: > 0 } name })
            where.Append(" #").Append(name);
        return where.ToString();
    }
}
