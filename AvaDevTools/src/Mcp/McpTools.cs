using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Tree;

namespace AvaDevTools.Mcp;

/// <summary>
/// Every tool the MCP server answers: what <c>tools/list</c> announces, and the one switch that
/// routes a <c>tools/call</c> into the engine a tab already uses for the same question.
/// </summary>
/// <remarks>
/// Calls arrive on the listener's thread pool and run on the UI thread, where the element tree
/// may be read. Elements are named by the numbers <see cref="ElementHandles"/> hands out. The
/// tools that change something wait on their own switch: <see cref="Acting"/> on
/// <see cref="McpInput.Allowed"/>, <see cref="Freezing"/> on <see cref="McpHold.Allowed"/>,
/// <see cref="Varying"/> on <see cref="McpVariants.Allowed"/>; each engine refuses in its own
/// words, and the call is marked as an error.
/// </remarks>
internal static class McpTools
{
    /// <summary>One tool as <c>tools/list</c> describes it; <see cref="InputSchema"/> is a JSON Schema object.</summary>
    internal sealed record ToolSpec(string Name, string Description, string InputSchema);

    /// <summary>
    /// Parameter format is "name:type:description", and a trailing "!" on the name makes it
    /// required. Tool splits the string into three parts only, so the description may contain
    /// colons.
    /// </summary>
    const string ElementId = "elementId!:integer:The element, by the id list_windows, get_tree or find_elements gave it.";
    const string OptionalElementId = "elementId:integer:The element, by the id list_windows, get_tree or find_elements gave it.";

    /// <summary>
    /// Tool runs once for each entry when the type initialises. A parameter string with fewer than
    /// three parts throws there, and McpTools then fails to load.
    /// </summary>
    public static IReadOnlyList<ToolSpec> All { get; } =
    [
        Tool("list_windows", "The application's open windows, each with its id, title, size and what has keyboard focus. Start here: every other tool names elements by these ids."),
        Tool("get_tree", "The element tree under an element (or every window), one line per element with its id. mode=key (the default) shows what the application built and folds template parts into \"… hidden\"; visual shows every visual; logical the logical tree.",
            OptionalElementId, "mode:string:key, visual or logical.", "depth:integer:Levels below the root to show (default 6)."),
        Tool("find_elements", "Elements whose type, x:Name, class or visible text contains the query, across every window. \".name\" searches classes only.",
            "query!:string:What to look for, e.g. \"Save\", \"TextBox\" or \".primary\".", "limit:integer:At most this many (default 40)."),
        Tool("get_element", "One element: its type, classes, bounds, and every property that has a value, with the priority that set it (local, style, template, inherited, animation) — and, when it is disabled, which ancestor turned it off.",
            ElementId, "all:boolean:Include properties at their default value.", "clr:boolean:Include plain CLR properties."),
        Tool("explain_layout", "Why an element is the size it is: what its parent offered, what it asked for, the slot it got, and the property that decided each axis.", ElementId),
        Tool("get_styles", "The styles that apply to an element, highest priority first, each with the values it set, and the pseudo-classes pin_class can force on it.", ElementId),
        Tool("get_resources", "Where a resource key is defined — every definition in precedence order, with its scope, theme variant and value. Without an exact key, the keys that contain it.",
            "key:string:The resource key, or part of it; omit for every key."),
        Tool("get_problems", "Failed bindings and the other problems the Problems tab lists. scan=true also reads every binding in every window, which finds the ones that have not fired yet.",
            "scan:boolean:Scan every binding first."),
        Tool("get_tab_order", "The Tab loop through a window: every stop in order, whether it cycles, and what can take focus but is never reached.", OptionalElementId),
        Tool("get_logs", "The application's captured log, newest last.",
            "limit:integer:At most this many entries (default 50).", "area:string:Only this log area, e.g. Binding.", "level:string:Only this level and above: Verbose, Debug, Information, Warning, Error or Fatal."),
        Tool("screenshot", "A PNG of an element (default: the main window) as it is drawn now.", OptionalElementId),
        Tool("wait_for", "Waits until an element matching the query (or the element itself) is there — or, with gone=true, is not. Use it after an action, instead of sleeping.",
            "query:string:What to wait for, as find_elements takes it.", OptionalElementId, "gone:boolean:Wait for it to disappear instead.", "timeoutMs:integer:How long to wait (default 5000, at most 30000)."),
        Tool("inspect_object", "What a live object holds right now: walks path from the element (\"DataContext.Items[2].Name\") and lists the members, or the items, of what it reaches, with the C# file that declared its type.",
            ElementId, "path:string:Dot-separated members and [n] indexes, starting at the element.", "fields:boolean:List fields as well as properties."),
        Tool("watch_element", "Starts recording an element's property changes and the routed events in its subtree on the timeline (without elementId: the whole application). Read them with get_timeline.",
            OptionalElementId, "stop:boolean:Stop watching it.", "cause:boolean:Record the call stack behind each change.", "events:boolean:Record routed events (default: the common ones).",
            "dataContext:boolean:Also watch its data context's notifications.", "noisy:boolean:Keep Bounds and IsPointerOver churn."),
        Tool("get_timeline", "What the application did, in order: property changes, events, focus, errors, slow frames and injected input, with the cause of each where it was recorded.",
            "elementId:integer:Only entries about this element and its subtree.", "lanes:array:Only these lanes: event, property, notify, focus, error, perf, input.",
            "limit:integer:The newest this many (default 50).", "sinceSequence:integer:Only entries after this sequence number."),
        Tool("list_popups", "The popups, flyouts, menus and tooltips open right now, with their ids and whether they are held."),
        Tool("hold", "Freezes the moment in a window: open popups and tooltips stay open and hover styling stays put, so they can be read and screenshot. Releases itself after a while.",
            "elementId:integer:An element in the window to hold (default: the main window).", "stop:boolean:Release the hold now.", "seconds:integer:How long until it releases itself (default 120, 5 to 900)."),
        Tool("pin_class", "Forces a pseudo-class such as :pointerover or :pressed on an element, so it renders in that state without a pointer.",
            ElementId, "pseudoClass!:string:The pseudo-class, e.g. \":pointerover\".", "pin:boolean:false puts it back (default true)."),
        Tool("click", "Clicks an element with a real platform pointer event, so the application's own handlers run.",
            ElementId, "button:string:left (default), right or middle.", "count:integer:2 for a double-click, 3 for a triple-click.",
            "modifiers:string:Keys held, e.g. \"Ctrl+Shift\".", "x:number:Where inside the element, from its left edge (default: the centre).", "y:number:Where inside the element, from its top edge."),
        Tool("hover", "Moves the pointer over an element without pressing, so hover styles and tooltips come on as they would for a mouse.",
            ElementId, "x:number:Where inside the element, from its left edge.", "y:number:Where inside the element, from its top edge."),
        Tool("drag", "Presses on an element, moves to another element or by a distance, and releases there.",
            ElementId, "toElementId:integer:The element to drop onto.", "dx:number:Distance to move right, in pixels.", "dy:number:Distance to move down, in pixels.",
            "modifiers:string:Keys held, e.g. \"Ctrl\".", "x:number:Where inside the element to press.", "y:number:Where inside the element to press."),
        Tool("scroll", "Turns the mouse wheel over an element.",
            ElementId, "lines:number:Lines to scroll; positive is down (default 3).", "horizontal:number:Lines to scroll sideways.", "modifiers:string:Keys held, e.g. \"Shift\"."),
        Tool("press_key", "Presses a key or chord on the focused element, or on elementId after focusing it.",
            "keys!:string:e.g. \"Enter\", \"Escape\", \"Ctrl+A\" or \"Shift+Tab\".", OptionalElementId, "repeat:integer:Press it this many times (default 1)."),
        Tool("type_text", "Types text as a keyboard would, into the focused element or into elementId after focusing it.",
            "text!:string:The characters to type; no newlines or tabs — those are press_key.", OptionalElementId),
        Tool("focus_element", "Gives an element keyboard focus, as Tab would.", ElementId),
        Tool("record_session", "Starts recording everything the application receives — these tools' input and a person's alike — as a replayable session; stop=true ends it and returns the steps.",
            "name:string:A name for the recording.", "stop:boolean:Finish the recording.", "path:string:With stop, the file to write the session to."),
        Tool("check_that", "Adds a check to the recording: that an element exists, is gone, or has a property value — or that nothing new went wrong.",
            OptionalElementId, "check:string:exists, gone, property, no_new_problems or no_binding_errors.", "property:string:The property a property check reads, e.g. IsEnabled.", "expect:string:The value it must have (default: its value now)."),
        Tool("replay_session", "Performs a recorded session step by step and checks that the application does what it did when it was recorded; stops at the first step that diverges.",
            "path:string:A session file.", "json:string:The session itself."),
        Tool("run_variants", "Reads the application under other variants — theme, text scale, language, text direction, window size — reports what breaks, and puts everything back.",
            "axis:string:One axis to vary; omit to sweep them all.", "values:array:With axis, exactly these values."),
    ];

    /// <summary>The tools that inject input, on <see cref="McpInput.Allowed"/>.</summary>
    public static IReadOnlySet<string> Acting { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "click", "hover", "drag", "scroll", "press_key", "type_text", "focus_element", "replay_session" };

    /// <summary>The tools that keep transient state from ending, on <see cref="McpHold.Allowed"/>.</summary>
    public static IReadOnlySet<string> Freezing { get; } = new HashSet<string>(StringComparer.Ordinal) { "hold", "pin_class" };

    /// <summary>The tools that move the application through variants and back, on <see cref="McpVariants.Allowed"/>.</summary>
    public static IReadOnlySet<string> Varying { get; } = new HashSet<string>(StringComparer.Ordinal) { "run_variants" };

    /// <summary>Runs one tool on the UI thread. A failure is an answer with isError set, never an exception.</summary>
    public static async Task<(IEnumerable<McpContent> Content, bool IsError)> CallAsync(string name, JsonElement args)
    {
        // When the call already arrives on the UI thread it runs directly, because InvokeAsync
        // from the UI thread would only queue it behind the current work.
        Func<Task<(IEnumerable<McpContent>, bool)>> run = () => RunAsync(name, args);
        return Dispatcher.UIThread.CheckAccess() ? await run() : await Dispatcher.UIThread.InvokeAsync(run);
    }

    static async Task<(IEnumerable<McpContent>, bool)> RunAsync(string name, JsonElement args)
    {
        try
        {
            // An unknown name is answered before any argument is read or any element id is looked
            // up.
            if (All.All(t => t.Name != name))
                return Text($"There is no tool called {name}. tools/list names them.", true);
            // The engines refuse in their own words; the switch decides whether that is an error.
            var refused = (Acting.Contains(name) && !McpInput.Allowed) || (Freezing.Contains(name) && !McpHold.Allowed)
                || (Varying.Contains(name) && !McpVariants.Allowed);

            AvaloniaObject? element = null;
            // Any tool that is given a stale elementId gets this error, even tools that ignore
            // elementId.
            if (Int(args, "elementId") is { } id && (element = ElementHandles.Get(id)) is null)
                return Text($"There is no element #{id} any more — ids die with their element. find_elements or get_tree hands out current ones.", true);
            AvaloniaObject? destination = null;
            if (Int(args, "toElementId") is { } toId && (destination = ElementHandles.Get(toId)) is null)
                return Text($"There is no element #{toId} any more — ids die with their element.", true);

            // Screenshot is handled ahead of the switch because its answer has two content items,
            // the image and a caption, and the switch yields only text.
            if (name == "screenshot")
                return Screenshot(element, out var png) is { } shot
                    ? ([new McpContent("image", png!, "image/png"), new McpContent("text", shot)], false)
                    : Text("That element could not be drawn: it has no size, or is not on screen.", true);

            // Each arm yields (text, isError). Arms without an isError of their own report false,
            // and the result is then combined with refused below.
            var (text, error) = name switch
            {
                "click" => await McpInput.ClickAsync(element, Str(args, "button"), Int(args, "count"), Str(args, "modifiers"), Num(args, "x"), Num(args, "y")),
                "hover" => await McpInput.HoverAsync(element, Num(args, "x"), Num(args, "y")),
                "drag" => await McpInput.DragAsync(element, destination, Num(args, "dx"), Num(args, "dy"), Str(args, "modifiers"), Num(args, "x"), Num(args, "y")),
                "scroll" => await McpInput.ScrollAsync(element, Num(args, "lines"), Num(args, "horizontal"), Str(args, "modifiers")),
                "press_key" => await McpInput.PressKeyAsync(element, Str(args, "keys"), Int(args, "repeat")),
                "type_text" => await McpInput.TypeTextAsync(element, Str(args, "text")),
                "focus_element" => await McpInput.FocusAsync(element),
                "hold" => (McpHold.Hold(element, Bool(args, "stop") == true, Int(args, "seconds")), false),
                "pin_class" => (McpHold.PinClass(element, Str(args, "pseudoClass"), Bool(args, "pin") ?? true), false),
                "list_popups" => (McpHold.ListPopups(), false),
                "watch_element" => (McpTimeline.Watch(element, Bool(args, "stop") == true, Bool(args, "cause"), Bool(args, "events"), Bool(args, "dataContext") == true, Bool(args, "noisy")), false),
                "get_timeline" => (McpTimeline.Read(element, List(args, "lanes"), Int(args, "limit"), Long(args, "sinceSequence")), false),
                "inspect_object" => element is null ? (Required, true) : (McpObjects.Inspect(element, Str(args, "path") ?? "", Bool(args, "fields") == true), false),
                "record_session" => (McpSession.Record(Bool(args, "stop") == true, Str(args, "name"), Str(args, "path")), false),
                "check_that" => (McpSession.Check(element, Str(args, "check"), Str(args, "property"), Str(args, "expect")), false),
                "replay_session" => await McpSession.ReplayAsync(Str(args, "path"), Str(args, "json")),
                "run_variants" => await McpVariants.RunAsync(Str(args, "axis"), List(args, "values")),
                "wait_for" => await WaitForAsync(element, Str(args, "query"), Bool(args, "gone") == true, Int(args, "timeoutMs")),
                "get_problems" => await ProblemsAsync(Bool(args, "scan") == true),
                _ => Read(name, element, args),
            };
            // A refused call is an error even when the engine's own answer said false.
            return Text(text, error || refused);
        }
        catch (Exception exception)
        {
            // Exceptions from any tool become an answer with isError set, so CallAsync itself
            // never throws them to the listener.
            return Text($"{name} failed: {exception.GetBaseException().Message}", true);
        }
    }

    const string Required = "elementId is required — find_elements turns a name, a class or a piece of visible text into one.";

    /// <summary>The tools that only read, over the current session.</summary>
    static (string, bool) Read(string name, AvaloniaObject? element, JsonElement args)
    {
        // Every reading tool needs a current session. Without one, the session's own refusal text
        // is returned as an error.
        if (DevToolsSession.Current(out var refusal) is not { } session)
            return (refusal, true);
        var text = new StringBuilder();
        switch (name)
        {
            case "list_windows":
                foreach (var window in ElementSelector.AppWindows())
                {
                    text.Append(Line(window)).Append("  ").Append(Size(window.Bounds.Size))
                        .Append(window.IsActive ? "  active" : "");
                    if (window.FocusManager?.GetFocusedElement() is AvaloniaObject focused)
                        text.Append("  focus: ").Append(Line(focused));
                    text.AppendLine();
                }
                // Nothing was appended only when there are no windows, since every window adds at
                // least its line.
                if (text.Length == 0)
                    return ("No application window is open.", true);
                text.Append("Pass an id as elementId; get_tree shows what is inside a window.");
                break;

            case "get_tree":
            {
                // A missing or unknown mode falls back to Key, and matching is case-insensitive.
                var mode = Str(args, "mode")?.ToLowerInvariant() switch
                {
                    "visual" => TreeStructureMode.Visual,
                    "logical" => TreeStructureMode.Logical,
                    _ => TreeStructureMode.Key,
                };
                var structure = session.Structure(mode);
                // Depth is clamped to 1..40, so depth=0 shows one level and depth=100 shows 40.
                var depth = Math.Clamp(Int(args, "depth") ?? 6, 1, 40);
                var lines = 0;
                // Without an element the walk starts at the Application. The Application prints no
                // line of its own, so its windows sit at indent level 0.
                Tree(structure, element ?? Application.Current!, 0, depth, text, ref lines);
                // Tree stops adding lines once the count reaches MaxTreeLines, and this note then
                // tells the caller how to narrow the request.
                if (lines >= MaxTreeLines)
                    text.Append("… stopped at ").Append(MaxTreeLines).Append(" lines — ask for a subtree by elementId, or less depth.");
                break;
            }

            case "find_elements":
            {
                var query = Str(args, "query");
                if (query is not { Length: > 0 })
                    return ("query is required — a type, an x:Name, a class (\".primary\") or a piece of visible text.", true);
                // Limit is clamped to 1..500, and it defaults to 40.
                var limit = Math.Clamp(Int(args, "limit") ?? 40, 1, 500);
                var structure = session.Structure(TreeStructureMode.Visual);
                // The visual tree is searched whatever mode get_tree uses. Each window is
                // prepended so that it can match too, and every match keeps its window for the
                // "in" part of the line.
                var found = ElementSelector.AppWindows()
                    .SelectMany(w => ElementSelector.Descendants(structure, w).Prepend(w).Select(e => (Element: e, Window: w)))
                    .Where(x => DevToolsWindow.MatchesQuery(x.Element, query)).ToList();
                foreach (var (match, window) in found.Take(limit))
                {
                    text.Append(Line(match)).Append("  in ").Append(window.GetType().Name);
                    // Visibility is tested first, so an element that is both hidden and disabled
                    // shows only "(not visible)".
                    if (match is Visual { IsEffectivelyVisible: false })
                        text.Append("  (not visible)");
                    else if (match is InputElement { IsEffectivelyEnabled: false })
                        text.Append("  (disabled)");
                    text.AppendLine();
                }
                // No match counts as an answer, not an error.
                if (found.Count == 0)
                    return ($"Nothing matches \"{query}\".", false);
                if (found.Count > limit)
                    text.Append("… ").Append(found.Count - limit).AppendLine(" more — narrow the query or raise limit.");
                break;
            }

            case "get_element":
            {
                if (element is null)
                    return (Required, true);
                text.Append(Line(element));
                if (ElementSelector.WindowOf(element) is { } window)
                    text.Append("  in ").Append(window.GetType().Name);
                text.AppendLine();
                if (element is StyledElement { Classes.Count: > 0 } styled)
                    text.Append("classes: ").AppendLine(string.Join(" ", styled.Classes.Select(c => c.StartsWith(':') ? c : "." + c)));
                if (element is Visual visual)
                    text.Append("bounds: ").Append(Num(visual.Bounds.X)).Append(", ").Append(Num(visual.Bounds.Y)).Append("  ")
                        .Append(Size(visual.Bounds.Size)).Append(visual.IsEffectivelyVisible ? "" : "  (not visible)").AppendLine();
                if (element is InputElement { IsEffectivelyEnabled: false } input)
                {
                    // IsEnabled is not inherited as a value, so the one that turned it off is found by walking up.
                    var off = input.IsEnabled ? input.GetVisualAncestors().OfType<InputElement>().FirstOrDefault(a => !a.IsEnabled) : input;
                    text.Append("disabled: ").AppendLine(off is null || ReferenceEquals(off, input)
                        ? "its own IsEnabled is False"
                        : $"IsEnabled is False on {Line(off)}, above it");
                }
                var all = Bool(args, "all") == true;
                text.AppendLine(all ? "properties:" : "properties with a value:");
                foreach (var property in session.PropertiesOf(element, Bool(args, "clr") == true))
                {
                    // Without all, Avalonia properties whose priority is Unset or empty are
                    // skipped. CLR properties are always listed, because they have no priority.
                    if (!all && property.Kind != "CLR" && property.Priority is "Unset" or "")
                        continue;
                    text.Append("  ").Append(property.Name).Append(" = ").Append(Clip(property.ValueText));
                    if (property.Priority.Length > 0)
                        text.Append("  [").Append(property.Priority)
                            .Append(property.InheritedFrom is { } from ? " from " + Line(from) : "").Append(']');
                    text.AppendLine();
                }
                break;
            }

            case "explain_layout":
            {
                // A null element gets the Required message. An element that is not Layoutable is
                // named, and the reply says it takes no part in layout.
                if (element is not Layoutable layoutable)
                    return (element is null ? Required : Line(element) + " takes no part in layout.", true);
                if (LayoutExplainer.Explain(layoutable) is not { } explanation)
                    return ($"{Line(element)} was never measured and arranged — it is collapsed (IsVisible is False somewhere above it), or not in a window yet.", false);
                text.Append(Line(element)).Append("  ").AppendLine(Size(layoutable.Bounds.Size));
                text.Append("Width: ").AppendLine(explanation.Width.Text);
                text.Append("Height: ").AppendLine(explanation.Height.Text);
                // ▸ marks the steps that decided the size, and · marks the rest.
                foreach (var step in explanation.Steps)
                    text.Append(step.IsDeciding ? "  ▸ " : "  · ").Append(step.Title).Append(step.Detail.Length > 0 ? " — " + step.Detail : "").AppendLine();
                foreach (var note in explanation.Notes)
                    text.Append("Note: ").AppendLine(note);
                break;
            }

            case "get_styles":
            {
                if (element is null)
                    return (Required, true);
                var frames = StyleDiagnostics.GetFrames(element);
                text.Append(Line(element)).Append(" — ").Append(frames.Count).AppendLine(" style frame(s), highest priority first:");
                foreach (var frame in frames)
                {
                    text.Append("  [").Append(frame.Priority).Append("] ").Append(StyleName(frame.Source) ?? frame.Type)
                        .AppendLine(frame.IsActive ? "" : "  (not active)");
                    foreach (var setter in frame.Values)
                        text.Append("      ").Append(setter.Name).Append(" = ").AppendLine(Clip(ValueFormatter.Format(setter.Value)));
                }
                // Only StyledElements can carry pseudo-classes, so only they get the list of
                // classes pin_class can force.
                if (element is StyledElement)
                    text.Append("pin_class can force: ").Append(string.Join(" ", StyleDiagnostics.PseudoClassesIn(element)));
                break;
            }

            case "get_resources":
            {
                // An omitted key becomes "". The exact match then only finds a key whose text is
                // "", and the Contains test below matches every key, so the reply lists all keys
                // up to MaxKeys.
                var key = Str(args, "key") ?? "";
                var definitions = ResourceWalker.EnumerateScope(session.Scope.TopLevels).ToList();
                // Keys are compared by ToString, and a null result compares as "(null)". The exact
                // match is case-sensitive, unlike the partial match below.
                var exact = definitions.Where(d => (d.Key.ToString() ?? "(null)") == key).ToList();
                if (exact.Count > 0)
                {
                    text.Append(key).Append(" — ").Append(exact.Count).AppendLine(" definition(s), the one that wins first:");
                    foreach (var definition in exact)
                        text.Append("  ").Append(Clip(ValueFormatter.Format(definition.Value))).Append("  · ").Append(definition.Scope)
                            .Append(definition.Variant is { } variant ? $" [{variant}]" : "")
                            .Append(definition.Host is { } host ? "  on " + Line(host) : "").AppendLine();
                    break;
                }
                // Keys are grouped so that a key with several definitions takes one line, with the
                // first definition's value. A key differing only in case from the query lands
                // here, for example "accent" against "Accent".
                var keys = definitions.GroupBy(d => d.Key.ToString() ?? "(null)")
                    .Where(g => g.Key.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (keys.Count == 0)
                    return ($"No resource key contains \"{key}\".", false);
                foreach (var group in keys.Take(MaxKeys))
                    text.Append("  ").Append(group.Key).Append(" = ").Append(Clip(ValueFormatter.Format(group.First().Value)))
                        .Append(group.Count() > 1 ? $"  · {group.Count()} definitions" : "").AppendLine();
                if (keys.Count > MaxKeys)
                    text.Append("… ").Append(keys.Count - MaxKeys).AppendLine(" more keys.");
                text.Append("Name one key exactly to see where each of its definitions comes from.");
                break;
            }

            case "get_tab_order":
            {
                // Without an element, the session's primary root is used. An element that has no
                // visual anchor, or whose anchor has no top level, gets the error.
                if (WindowFor(session, element) is not { } root)
                    return ("That element is not in a window.", true);
                var report = TabOrder.For(root);
                text.Append(root.GetType().Name).Append(": ").AppendLine(report.Summary);
                foreach (var stop in report.Stops)
                    text.Append("  ").Append(stop.Number).Append(". #").Append(ElementHandles.For(stop.Element)).Append(' ').AppendLine(stop.Label);
                foreach (var missed in report.Unreachable)
                    text.Append("  never reached: ").AppendLine(Line(missed));
                if (report.HasCustomNavigation)
                    text.Append("Something in this window steers Tab itself (ICustomKeyboardNavigation), so the real order may differ.");
                break;
            }

            case "get_logs":
            {
                // Parsing ignores case. A missing or unknown level falls back to Verbose, the
                // lowest level, so nothing is filtered by level.
                var minimum = Enum.TryParse<LogEventLevel>(Str(args, "level"), true, out var level) ? level : LogEventLevel.Verbose;
                var area = Str(args, "area");
                var entries = LogCapture.Snapshot()
                    .Where(e => e.Level >= minimum && (area is not { Length: > 0 } || string.Equals(e.Area, area, StringComparison.OrdinalIgnoreCase))).ToList();
                if (entries.Count == 0)
                    return ($"Nothing logged{(area is { Length: > 0 } ? " in " + area : "")} — the log keeps {LogCapture.CaptureLevel} and above.", false);
                // Limit is clamped to 1..2000, and it defaults to 50.
                var limit = Math.Clamp(Int(args, "limit") ?? 50, 1, 2000);
                if (entries.Count > limit)
                    text.Append("… ").Append(entries.Count - limit).AppendLine(" earlier entries not shown.");
                // The newest entries are kept. For example, 120 entries with limit 50 skip 70 and
                // show the last 50, after the "70 earlier" line.
                foreach (var entry in entries.Skip(Math.Max(0, entries.Count - limit)))
                    text.AppendLine(entry.Display);
                break;
            }

            default:
                // This is reached only for a name announced in All that neither the switch in
                // RunAsync nor this switch handles.
                return ($"{name} is announced and has no reader.", true);
        }
        return (text.ToString().TrimEnd(), false);
    }

    /// <summary>Failed bindings and the rest of the Problems tab; a scan first, when asked.</summary>
    static async Task<(string, bool)> ProblemsAsync(bool scan)
    {
        if (DevToolsSession.Current(out var refusal) is not { } session)
            return (refusal, true);
        var text = new StringBuilder();
        if (scan)
        {
            // The scan runs before the snapshot, so whatever it finds is already in the list
            // below.
            var scanned = await session.Problems.ScanAsync();
            // A deferred scan reports its own reason in place of the counts.
            text.AppendLine(scanned.Deferred ?? $"Scanned {scanned.Elements} element(s) and {scanned.Bindings} binding(s){(scanned.Capped ? " (capped)" : "")}.");
        }
        var problems = session.Problems.Snapshot();
        foreach (var problem in problems)
        {
            text.Append(problem.Severity).Append(" · ").Append(problem.Category).Append(" · ").Append(problem.ElementLabel)
                .Append(problem.PropertyName is { Length: > 0 } property ? "." + property : "")
                .Append(problem.ResourceKey is { Length: > 0 } key ? $" ({key})" : "")
                .Append(" — ").Append(problem.Reason).Append(problem.Count > 1 ? $"  ×{problem.Count}" : "");
            // The problem holds its element weakly. Once the element is collected the line has no
            // id, and no handle is created for it.
            if (problem.Element is { } weak && weak.TryGetTarget(out var owner))
                text.Append("  #").Append(ElementHandles.For(owner));
            text.AppendLine();
        }
        if (problems.Count == 0)
            text.Append(scan ? "No problems." : "No problems recorded. scan=true reads every binding now, including those that have not fired.");
        return (text.ToString().TrimEnd(), false);
    }

    const int MaxTreeLines = 600;
    const int MaxKeys = 100;

    /// <summary>One line per element, indented by level; the Application itself is not a line.</summary>
    static void Tree(TreeStructure structure, AvaloniaObject node, int level, int depth, StringBuilder text, ref int lines)
    {
        // The Application takes no line, so its children stay at its level instead of indenting.
        var below = level;
        if (node is not Application)
        {
            // The post-increment counts the line that is refused, so lines can end one past
            // MaxTreeLines.
            if (lines++ >= MaxTreeLines)
                return;
            text.Append(' ', level * 2).AppendLine(Line(node));
            below = level + 1;
        }
        var children = structure.GetChildren(node);
        // An element at or below depth with children prints one "more below" line with its id
        // instead of recursing. For example, with depth=6 the element at level 6 is listed but its
        // children are not.
        if (children.Count > 0 && node is not Application && level >= depth)
        {
            lines++;
            text.Append(' ', below * 2).Append("… ").Append(children.Count).Append(" more below — get_tree elementId=").Append(ElementHandles.For(node)).AppendLine();
            return;
        }
        foreach (var slot in children)
        {
            if (lines >= MaxTreeLines)
                return;
            // A folded group of template parts counts as one line, however many roots it has.
            if (slot is HiddenSlot hidden)
            {
                lines++;
                text.Append(' ', below * 2).Append("… ").Append(hidden.Roots.Count).AppendLine(" hidden");
            }
            else if (slot is ElementSlot shown && !McpInput.IsOwnMarker(shown.Element))
                Tree(structure, shown.Element, below, depth, text, ref lines);
        }
    }

    /// <summary>Waits, polling, until the query (or the element) is there — or gone.</summary>
    static async Task<(string, bool)> WaitForAsync(AvaloniaObject? element, string? query, bool gone, int? timeoutMs)
    {
        if (element is null && query is not { Length: > 0 })
            return ("Say what to wait for: query (as find_elements takes it) or elementId.", true);
        // Timeout is clamped to 100..30000 ms, and it defaults to 5000.
        var timeout = Math.Clamp(timeoutMs ?? 5000, 100, 30000);
        var structure = TreeStructure.For(TreeStructureMode.Visual);
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // An element counts as present while it is in a window and not effectively invisible.
            // A query counts as present when any descendant of any window matches it.
            var present = element is not null
                ? ElementSelector.WindowOf(element) is not null && element is not Visual { IsEffectivelyVisible: false }
                    ? element : null
                : ElementSelector.AppWindows().SelectMany(w => ElementSelector.Descendants(structure, w))
                    .FirstOrDefault(e => DevToolsWindow.MatchesQuery(e, query!));
            // Looked at before the clock, so even an expired wait gets one look.
            if ((present is null) == gone)
                return (gone ? $"Gone after {clock.ElapsedMilliseconds} ms." : $"There after {clock.ElapsedMilliseconds} ms: {Line(present!)}.", false);
            // Reaching this with gone set means the look above found the element, so present is
            // non-null here.
            if (clock.ElapsedMilliseconds >= timeout)
                return (gone ? $"Still there after {timeout} ms: {Line(present!)}." : $"Not there after {timeout} ms.", true);
            // At 40 ms a poll, the default 5000 ms allows about 125 looks. The await lets the
            // application run between them.
            await Task.Delay(40);
        }
    }

    /// <summary>A PNG of the element, or of the main window; markers are hidden while it is drawn.</summary>
    static string? Screenshot(AvaloniaObject? element, out string? png)
    {
        png = null;
        // Without an element this is the session's primary root, which is null when there is no
        // session. With an element, its visual anchor is drawn.
        var target = element is null ? DevToolsSession.Current(out _)?.Scope.PrimaryRoot : TreeStructure.VisualAnchorOf(element);
        if (target is null)
            return null;
        // Markers are hidden only while drawing. The finally block shows them again even when
        // rendering throws or yields nothing.
        McpInput.HideMarkers();
        try
        {
            using var bitmap = BugReport.RenderElement(target);
            if (bitmap is null)
                return null;
            using var stream = new MemoryStream();
            bitmap.Save(stream, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            png = Convert.ToBase64String(stream.ToArray());
            // The caption gives the bitmap's pixel size, which may differ from the element's
            // Bounds.
            return $"{Line(target)}  {bitmap.PixelSize.Width}x{bitmap.PixelSize.Height} px";
        }
        finally
        {
            McpInput.ShowMarkers();
        }
    }

    static TopLevel? WindowFor(DevToolsSession session, AvaloniaObject? element)
        => element is null ? session.Scope.PrimaryRoot
            : TreeStructure.VisualAnchorOf(element) is { } visual ? TopLevel.GetTopLevel(visual) : null;

    // ── lines ─────────────────────────────────────────────────────────

    /// <summary>`#12 Button "Save"  “Save changes”  .primary` — the id first, so the next call can name it.</summary>
    static string Line(AvaloniaObject element)
    {
        // The id comes first, so the caller can pass it straight back as elementId.
        var line = new StringBuilder("#").Append(ElementHandles.For(element)).Append(' ').Append(TimelineCapture.Describe(element));
        // A window shows its title in straight quotes. Any other element shows its label in curly
        // quotes, but only when the label differs from its Name, which Describe may already show.
        if (element is Window { Title: { Length: > 0 } title })
            line.Append("  \"").Append(title).Append('"');
        else if (ElementSelector.LabelOf(element) is { } label && label != (element as StyledElement)?.Name)
            line.Append("  “").Append(label).Append('”');
        // Pseudo-classes are left out of the line, because they are transient state.
        if (element is StyledElement styled)
            foreach (var c in styled.Classes.Where(c => !c.StartsWith(':')))
                line.Append(" .").Append(c);
        return line.ToString();
    }

    static string? StyleName(object? source) => source switch
    {
        Style { Selector: { } selector } => selector.ToString(),
        ControlTheme { TargetType: { } type } => "ControlTheme for " + type.Name,
        null => null,
        _ => source.ToString(),
    };

    static string Size(Size size) => $"{Num(size.Width)}x{Num(size.Height)}";

    /// <summary>
    /// This prints at most one decimal, with a dot in every culture. For example, 12.345 becomes
    /// "12.3" and 100 becomes "100".
    /// </summary>
    static string Num(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    static string Clip(string text)
    {
        text = text.ReplaceLineEndings(" ");
        // Line breaks become spaces so that a value stays on one line. Text longer than 160
        // characters keeps its first 160 and gains "…".
        return text.Length <= 160 ? text : text[..160] + "…";
    }

    static (IEnumerable<McpContent>, bool) Text(string text, bool isError) => ([new McpContent("text", text)], isError);

    // ── schemas and arguments ─────────────────────────────────────────

    /// <summary>
    /// A tool and its schema from "name:type:description" parameters; a name ending in "!" is
    /// required, and "array" is an array of strings.
    /// </summary>
    static ToolSpec Tool(string name, string description, params string[] parameters)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            var required = new List<string>();
            foreach (var parameter in parameters)
            {
                // For example, "elementId!:integer:The element" gives the key elementId, marked as
                // required.
                var parts = parameter.Split(':', 3);
                var key = parts[0].TrimEnd('!');
                if (parts[0].EndsWith('!'))
                    required.Add(key);
                writer.WriteStartObject(key);
                writer.WriteString("type", parts[1]);
                if (parts[1] == "array")
                {
                    writer.WriteStartObject("items");
                    writer.WriteString("type", "string");
                    writer.WriteEndObject();
                }
                writer.WriteString("description", parts[2]);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            // The required array is written only when at least one parameter ends in "!", and is
            // omitted otherwise.
            if (required.Count > 0)
            {
                writer.WriteStartArray("required");
                foreach (var key in required)
                    writer.WriteStringValue(key);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        return new ToolSpec(name, description, Encoding.UTF8.GetString(stream.ToArray()));
    }

    // A missing argument, or one of the wrong JSON kind, reads as null.
    static JsonElement? Arg(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    static string? Str(JsonElement args, string name) => Arg(args, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// A fraction or an out-of-range number reads as null, so 2.5 and 3000000000 are both missing.
    /// </summary>
    static int? Int(JsonElement args, string name) => Arg(args, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : null;

    static long? Long(JsonElement args, string name) => Arg(args, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    /// <summary>
    /// Any JSON number is accepted, including integers.
    /// </summary>
    static double? Num(JsonElement args, string name) => Arg(args, name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

    /// <summary>
    /// Only JSON true and false count, so the string "true" reads as null.
    /// </summary>
    static bool? Bool(JsonElement args, string name) => Arg(args, name) is { } v && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    /// <summary>
    /// An array item that is not a string keeps its raw JSON text. A single string is split on
    /// commas, so "event, focus,,perf" gives event, focus and perf.
    /// </summary>
    static IReadOnlyList<string>? List(JsonElement args, string name) => Arg(args, name) switch
    {
        { ValueKind: JsonValueKind.Array } v => v.EnumerateArray().Select(i => i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : i.ToString()).ToList(),
        { ValueKind: JsonValueKind.String } v => v.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        _ => null,
    };
}
