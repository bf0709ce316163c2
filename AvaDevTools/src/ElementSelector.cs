using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using AvaDevTools.Hold;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;

namespace AvaDevTools;

/// <summary>
/// What a recorded step remembers of its element, so that another run of the application can
/// find it again: the window it was in, its type, and the ways a person would point at it — its
/// x:Name, the words on it, the nearest named element above it (the anchor) and the way down
/// from there (the path).
///
/// Replay tries them in that order. An element that lost its name is still found by its words,
/// one whose words changed by where it sits, and a control that is the only one of its type in
/// the window by that alone. Nothing is a coordinate: a resized window moves every point.
/// </summary>
internal sealed class ElementSelector
{
    /// <summary>
    /// Text longer than this is content rather than a label — a paragraph, a log line — and is
    /// not kept as identity.
    /// </summary>
    const int MaxText = 80;

    /// <summary>The type name of the application window, e.g. "MainWindow". Empty means any.</summary>
    public string Window { get; set; } = "";

    /// <summary>The window's title when it had one; tells two windows of one type apart.</summary>
    public string? WindowTitle { get; set; }

    /// <summary>The element's type name, e.g. "Button". Empty means any type.</summary>
    public string Type { get; set; } = "";

    public string? Name { get; set; }

    /// <summary>The words a person reads on it: its automation name, text, string content or header.</summary>
    public string? Text { get; set; }

    /// <summary>The x:Name of the nearest named element above it, inside the same window.</summary>
    public string? Anchor { get; set; }

    /// <summary>
    /// The way down from the anchor (or from the window when there is none), one `Type[n]` per
    /// level, n counting only siblings of that type: "Grid[0]/StackPanel[1]/Button[0]".
    /// </summary>
    public string? Path { get; set; }

    /// <summary>Everything that identifies the element now.</summary>
    public static ElementSelector For(AvaloniaObject element)
    {
        var structure = TreeStructure.For(TreeStructureMode.Visual);
        var window = WindowOf(element);
        var anchor = AnchorOf(structure, element, window);
        return new ElementSelector
        {
            Window = window?.GetType().Name ?? "",
            WindowTitle = window?.Title is { Length: > 0 } title ? title : null,
            Type = element.GetType().Name,
            Name = element is StyledElement { Name: { Length: > 0 } name } ? name : null,
            Text = LabelOf(element),
            Anchor = anchor?.Name,
            Path = ReferenceEquals(element, window) ? null : PathBetween(structure, (AvaloniaObject?)anchor ?? window, element),
        };
    }

    /// <summary>"Button #Save", "Button "Save"", or "TextBox at #Form/StackPanel[0]/TextBox[1]".</summary>
    public string Describe()
    {
        var type = Type.Length > 0 ? Type : "element";
        if (Name is { Length: > 0 })
            return $"{type} #{Name}";
        if (Text is { Length: > 0 })
            return $"{type} \"{DetailUi.Truncate(Text)}\"";
        if (Path is { Length: > 0 })
            return $"{type} at {(Anchor is { Length: > 0 } ? "#" + Anchor + "/" : "")}{Path}";
        return Window.Length > 0 && type == Window ? type : $"{type} in {(Window.Length > 0 ? Window : "the application")}";
    }

    /// <summary>
    /// Finds the element as the application stands now. <paramref name="matchedBy"/> says which
    /// part of the selector found it ("x:Name", "text", "anchor", "path", "type"); on failure
    /// <paramref name="explanation"/> says what was looked for and not there.
    /// </summary>
    public bool TryResolve([NotNullWhen(true)] out AvaloniaObject? element, out string matchedBy, out string explanation)
    {
        element = null;
        matchedBy = "";
        explanation = "";
        var structure = TreeStructure.For(TreeStructureMode.Visual);
        var windows = AppWindows();

        // The recorded window, by type and title; a title that changed still leaves the type.
        var scope = windows.Where(w => Window.Length == 0 || w.GetType().Name == Window).ToList();
        if (WindowTitle is { Length: > 0 } && scope.Count > 1 && scope.Any(w => w.Title == WindowTitle))
            scope = scope.Where(w => w.Title == WindowTitle).ToList();
        if (scope.Count == 0)
        {
            explanation = windows.Count == 0
                ? $"{Describe()} is not there: no application window is open."
                : $"{Describe()} is not there: no {Window} is open — the windows now are {string.Join(", ", windows.Select(w => w.GetType().Name))}.";
            return false;
        }

        var ofType = scope.SelectMany(w => Descendants(structure, w).Prepend(w))
            .Where(e => Type.Length == 0 || e.GetType().Name == Type)
            .ToList();
        var where = Window.Length > 0 ? Window : "any window";
        var reasons = new List<string>();

        if (Name is { Length: > 0 })
        {
            if (Pick(structure, ofType.Where(e => e is StyledElement { Name: { } n } && n == Name), out element))
            {
                matchedBy = "x:Name";
                return true;
            }
            reasons.Add($"nothing in {where} is a {TypeWord} named {Name}");
        }

        if (Text is { Length: > 0 })
        {
            if (Pick(structure, ofType.Where(e => LabelOf(e) == Text), out element))
            {
                matchedBy = "text";
                return true;
            }
            reasons.Add($"no {TypeWord} reads \"{DetailUi.Truncate(Text)}\"");
        }

        if (Path is { Length: > 0 })
        {
            foreach (var window in scope)
            {
                // Template parts repeat their names inside one window (every button has its
                // PART_ContentPresenter), so each element bearing the anchor's name is tried.
                var froms = Anchor is { Length: > 0 }
                    ? Descendants(structure, window).Where(e => e is StyledElement { Name: { } n } && n == Anchor)
                    : new AvaloniaObject[] { window };
                foreach (var from in froms)
                {
                    if (Follow(structure, from, Path) is { } found && (Type.Length == 0 || found.GetType().Name == Type))
                    {
                        element = found;
                        matchedBy = Anchor is { Length: > 0 } ? "anchor" : "path";
                        return true;
                    }
                }
            }
            reasons.Add(Anchor is { Length: > 0 }
                ? $"nothing of that type sits at {Path} under #{Anchor}"
                : $"nothing of that type sits at {Path}");
        }

        // With nothing else left, a control that is the only one of its type in the window is
        // still unmistakable.
        if (Type.Length > 0 && ofType.Count == 1)
        {
            element = ofType[0];
            matchedBy = "type";
            return true;
        }
        if (Type.Length > 0)
            reasons.Add(ofType.Count == 0 ? $"there is no {Type} in {where} at all" : $"{ofType.Count} {Type}s are there and none fits");

        explanation = $"{Describe()} is not there: {string.Join("; ", reasons)}.";
        return false;
    }

    string TypeWord => Type.Length > 0 ? Type : "element";

    /// <summary>
    /// One element out of the matches. Several — items of a list built from one template — are
    /// narrowed by the rest of the selector: the words, the anchor, the path. What is still
    /// ambiguous after that is taken in document order.
    /// </summary>
    bool Pick(TreeStructure structure, IEnumerable<AvaloniaObject> matches, [NotNullWhen(true)] out AvaloniaObject? element)
    {
        var found = matches.ToList();
        if (found.Count > 1 && Text is { Length: > 0 })
            found = Narrow(found, e => LabelOf(e) == Text);
        if (found.Count > 1 && Anchor is { Length: > 0 })
            found = Narrow(found, e => AnchorOf(structure, e, WindowOf(e))?.Name == Anchor);
        if (found.Count > 1 && Path is { Length: > 0 })
            found = Narrow(found, e => PathBetween(structure, (AvaloniaObject?)AnchorOf(structure, e, WindowOf(e)) ?? WindowOf(e), e) == Path);
        element = found.FirstOrDefault();
        return element is not null;
    }

    /// <summary>A narrowing that would leave nothing is not applied.</summary>
    static List<AvaloniaObject> Narrow(List<AvaloniaObject> found, Func<AvaloniaObject, bool> keep)
    {
        var kept = found.Where(keep).ToList();
        return kept.Count > 0 ? kept : found;
    }

    /// <summary>
    /// Every window of the application, without DevTools' own. Without a desktop lifetime
    /// (headless, an agent's run) these are the windows the devtools saw load.
    /// </summary>
    public static IReadOnlyList<Window> AppWindows()
        => Application.Current is { ApplicationLifetime: IClassicDesktopStyleApplicationLifetime } app
            ? TreeStructure.AppWindowsOf(app).OfType<Window>().ToList()
            : DevToolsExtensions.TrackedWindows.Where(w => w.IsVisible).ToList();

    /// <summary>
    /// The application window an element belongs to. Popups, flyouts and tooltips count as part
    /// of the window that opened them; DevTools' own window and anything it opened is none.
    /// </summary>
    public static Window? WindowOf(AvaloniaObject element)
    {
        if (TreeStructure.VisualAnchorOf(element) is not { } visual || TopLevel.GetTopLevel(visual) is not { } root)
            return null;
        return (HoldMoment.OwnerRootOf(root) ?? root) is Window window && AppWindows().Contains(window) ? window : null;
    }

    /// <summary>
    /// Everything under the window as <paramref name="structure"/> shapes it, in document order,
    /// open popups included. Hidden runs are walked too: hidden is a matter of display.
    /// </summary>
    public static IEnumerable<AvaloniaObject> Descendants(TreeStructure structure, Window window)
    {
        var seen = new HashSet<AvaloniaObject>(ReferenceEqualityComparer.Instance) { window };
        var stack = new Stack<AvaloniaObject>();
        PushChildren(window);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            yield return element;
            PushChildren(element);
        }

        void PushChildren(AvaloniaObject parent)
        {
            var children = ChildrenOf(structure, parent).Where(c => !McpInput.IsOwnMarker(c) && seen.Add(c)).ToList();
            // Pushed last-first, so the first child comes off the stack first.
            for (var i = children.Count - 1; i >= 0; i--)
                stack.Push(children[i]);
        }
    }

    static IEnumerable<AvaloniaObject> ChildrenOf(TreeStructure structure, AvaloniaObject parent)
        => structure.GetChildren(parent).SelectMany(slot => slot switch
        {
            ElementSlot shown => new[] { shown.Element },
            HiddenSlot hidden => hidden.Roots,
            _ => Enumerable.Empty<AvaloniaObject>(),
        });

    /// <summary>The words on an element, or null when it has none short enough to be a label.</summary>
    internal static string? LabelOf(AvaloniaObject element)
    {
        var text = element is StyledElement styled && AutomationProperties.GetName(styled) is { Length: > 0 } named
            ? named
            : element switch
            {
                TextBlock block => block.Text,
                Run run => run.Text,
                // What is typed into a box is its content and changes as it is typed; what the box
                // says it is for stays.
                TextBox box => box.PlaceholderText,
                HeaderedContentControl { Header: string header } => header,
                HeaderedItemsControl { Header: string header } => header,
                HeaderedSelectingItemsControl { Header: string header } => header,
                ContentControl { Content: string content } => content,
                ContentControl { Content: TextBlock { Text: { } content } } => content,
                _ => null,
            };
        text = text?.Trim();
        return text is { Length: > 0 and <= MaxText } ? text : null;
    }

    /// <summary>The nearest named element above this one, short of its window.</summary>
    static StyledElement? AnchorOf(TreeStructure structure, AvaloniaObject element, Window? window)
    {
        for (var up = structure.GetParent(element); up is not null && up is not Application && !ReferenceEquals(up, window); up = structure.GetParent(up))
        {
            if (up is StyledElement { Name: { Length: > 0 } } named)
                return named;
        }
        return null;
    }

    /// <summary>
    /// The way down from <paramref name="from"/> to the element, or from the top of its tree when
    /// <paramref name="from"/> is null. Null when a step cannot be written down — the element is
    /// not among the children its parent lists.
    /// </summary>
    static string? PathBetween(TreeStructure structure, AvaloniaObject? from, AvaloniaObject element)
    {
        var steps = new List<string>();
        for (var cursor = element; !ReferenceEquals(cursor, from);)
        {
            var parent = structure.GetParent(cursor);
            if (parent is null or Application)
                break;
            var siblings = ChildrenOf(structure, parent).Where(c => c.GetType() == cursor.GetType()).ToList();
            var index = siblings.FindIndex(c => ReferenceEquals(c, cursor));
            if (index < 0)
                return null;
            steps.Insert(0, $"{cursor.GetType().Name}[{index}]");
            cursor = parent;
        }
        return steps.Count > 0 ? string.Join("/", steps) : null;
    }

    /// <summary>Walks a path written by <see cref="PathBetween"/>; null where it leads nowhere.</summary>
    static AvaloniaObject? Follow(TreeStructure structure, AvaloniaObject from, string path)
    {
        var cursor = from;
        foreach (var step in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var open = step.LastIndexOf('[');
            if (open <= 0 || !step.EndsWith(']') || !int.TryParse(step[(open + 1)..^1], out var index))
                return null;
            var type = step[..open];
            var next = ChildrenOf(structure, cursor).Where(c => c.GetType().Name == type).Skip(index).FirstOrDefault();
            if (next is null)
                return null;
            cursor = next;
        }
        return cursor;
    }
}
