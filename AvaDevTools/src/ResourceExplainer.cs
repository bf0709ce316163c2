/*
 * Shows an overlay listing every definition of one resource key, in the order the injected lookup
 * returns them, with the first marked as winning and the rest as shadowed. A detail card for the
 * selected definition holds the value editor and its source. Show sets the key, fetches
 * definitions through the delegate, optionally reselects an earlier definition, then Render
 * rebuilds the whole body from Definitions and _selectedIndex. Row clicks and successful edits go
 * back through Render the same way. Each render pairs definitions with XAML declarations from
 * CSharpSourceLocator by greedy scoring, so rows and the detail card can show a file location.
 * Pressing Enter in the editor parses the text to the current value's runtime type and writes it
 * into the defining dictionary.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// Key, Dictionary and Variant together identify a definition when Show reselects one. Scope and
/// Variant form the row label. A non-null Host enables the "show in tree" link and lets Score match
/// files named after the host's types.
/// </summary>
internal sealed record ResourceDefinition(
    object Key,
    object? Value,
    string Scope,
    string? Variant,
    IResourceDictionary Dictionary,
    StyledElement? Host = null);

/// <summary>
/// "Why is this?" overlay for a resolved XAML resource: every visible definition in
/// precedence order, each with its value and the XAML line that defines it, and — for the
/// selected one — the defining XAML. The value is editable in place (dynamic resources update live).
/// </summary>
internal sealed class ResourceExplainer : Panel
{
    /// <summary>
    /// Called on every Show and after every successful edit, so the list always reflects the
    /// dictionaries' current contents. Render treats its first entry as the winner.
    /// </summary>
    private readonly Func<string, List<ResourceDefinition>> _definitionsFor;
    /// <summary>
    /// When null, the detail card never offers a "show in tree" link.
    /// </summary>
    private readonly Action<StyledElement>? _revealHost;
    private readonly StackPanel _body;
    /// <summary>
    /// Empty until the first Show call; used for the lookup, the header text, the clipboard and
    /// source location.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// Index into Definitions; 0 is the winner. Refetch and SelectDefinition keep it in range
    /// whenever Definitions is non-empty.
    /// </summary>
    private int _selectedIndex;

    /// <summary>
    /// Replaced wholesale by Refetch; Render and the locations array index it directly.
    /// </summary>
    internal List<ResourceDefinition> Definitions { get; } = [];

    internal int SelectedIndex => _selectedIndex;

    /// <summary>Where the selected definition lives in source.</summary>
    internal SourceInfoHelper.SourceLocation? SelectedLocation { get; private set; }

    /// <summary>The value editors currently shown.</summary>
    internal List<TextBox> EditorBoxes { get; } = [];

    /// <summary>
    /// Starts hidden; nothing is built from definitions until Show runs.
    /// </summary>
    public ResourceExplainer(Func<string, List<ResourceDefinition>> definitionsFor,
        Action<StyledElement>? revealHost = null)
    {
        _definitionsFor = definitionsFor;
        _revealHost = revealHost;
        IsVisible = false;
        // Alpha 0x66 dims the inspected UI behind the card without hiding it.
        Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
        // Only a press on the backdrop itself closes the overlay; presses inside the card have a
        // different Source.
        PointerPressed += (_, e) => { if (e.Source == this) Hide(); };

        _body = new StackPanel { Spacing = 6 };
        // The card is centered and capped at 720 wide, and the scroll viewer caps its height at
        // 560, so long definition lists scroll instead of growing the card.
        Children.Add(new Border
        {
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Palette.PanelBg,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12),
            Child = new ScrollViewer { Content = _body, MaxHeight = 560 },
        });
    }

    /// <summary>Opens (or retargets) onto a key, preselecting the definition equal to <paramref name="focus"/> if it still exists.</summary>
    public void Show(string key, ResourceDefinition? focus = null)
    {
        _key = key;
        // Reset before Refetch so a stale index from an earlier key never survives.
        _selectedIndex = 0;
        Refetch();
        if (focus is not null)
        {
            // Matches on dictionary identity, key and variant but ignores Value, Scope and Host. A
            // definition whose value was edited after focus was captured is therefore still found.
            // With no match the winner stays selected.
            var index = Definitions.FindIndex(d =>
                ReferenceEquals(d.Dictionary, focus.Dictionary) &&
                Equals(d.Key, focus.Key) && d.Variant == focus.Variant);
            if (index >= 0) _selectedIndex = index;
        }
        Render();
        IsVisible = true;
    }

    public void Hide() => IsVisible = false;

    internal void SelectDefinition(int index)
    {
        // Out-of-range indices and re-clicks on the current row are ignored, so no needless
        // rebuild happens.
        if (index < 0 || index >= Definitions.Count || index == _selectedIndex) return;
        _selectedIndex = index;
        Render();
    }

    private void Refetch()
    {
        Definitions.Clear();
        Definitions.AddRange(_definitionsFor(_key));
        // The list can shrink between fetches (for example after an edit), so an index past the
        // end falls back to the winner.
        if (_selectedIndex >= Definitions.Count) _selectedIndex = 0;
    }

    /// <summary>
    /// Faint accent tint marking the selected row; alpha 0x24 keeps text readable.
    /// </summary>
    private static readonly IBrush s_selectedBg = new SolidColorBrush(Color.FromArgb(0x24, 0x5B, 0x8C, 0xFF));

    private void Render()
    {
        // Render always rebuilds from scratch. Clearing EditorBoxes and SelectedLocation first
        // ensures they describe only the controls about to be created.
        _body.Children.Clear();
        EditorBoxes.Clear();
        SelectedLocation = null;
        _body.Children.Add(DetailUi.Inline(new TextBlock
        {
            Text = _key,
            FontSize = 14,
            FontFamily = Palette.Mono,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        }, CopyKeyLink()));

        // With nothing left to show, no rows or detail are built and SelectedLocation stays null.
        if (Definitions.Count == 0)
        {
            _body.Children.Add(DetailUi.Note("No definition of this key is visible from the inspected root anymore."));
            return;
        }

        // Returns one slot per definition, aligned by index, so locations[i] belongs to
        // Definitions[i]. A slot is null when no declaration was paired.
        SourceInfoHelper.SourceLocation?[] locations = MatchLocations(Definitions,
            CSharpSourceLocator.LocateAxamlResourceAll(_key));
        if (Definitions.Count > 1)
            _body.Children.Add(DetailUi.SectionHeader("Definitions — click one to see where and how it is defined"));

        for (var i = 0; i < Definitions.Count; i++)
            _body.Children.Add(BuildDefinitionRow(Definitions[i], i, locations[i]));

        // Exposed so callers can see which source location the detail card is showing.
        SelectedLocation = locations[_selectedIndex];
        _body.Children.Add(BuildDetail(Definitions[_selectedIndex], SelectedLocation));

        if (Definitions.Count > 1)
            _body.Children.Add(DetailUi.Note(
                "Definitions are in resolution order: the first wins inside its scope, outer ones apply only where an inner scope does not reach."));
        _body.Children.Add(DetailUi.Note(
            "Edits apply immediately to DynamicResource consumers. StaticResource references were resolved at load and keep the old value until restart."));
    }

    private Button CopyKeyLink()
    {
        // Copies _key as it is when clicked, not when the button was built.
        var button = DetailUi.LinkButton("copy key");
        button.Click += (_, _) =>
        {
            // The clipboard is reached through the top level, so nothing happens while the overlay
            // is detached. The set is fire-and-forget.
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                _ = clipboard.SetTextAsync(_key);
        };
        return button;
    }

    /// <summary>One clickable, left-aligned table row per variant; the chosen one is highlighted.</summary>
    private Control BuildDefinitionRow(ResourceDefinition definition, int index, SourceInfoHelper.SourceLocation? location)
    {
        // Winning depends only on position, never on which row is selected.
        var isWinner = index == 0;
        var isSelected = index == _selectedIndex;

        TextBlock scopeBlock = new()
        {
            Text = definition.Scope + (definition.Variant is { } v ? $" [{v}]" : ""),
            FontSize = 11,
            Foreground = isWinner ? Palette.TextPrimary : Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock valueBlock = new()
        {
            Text = ValueFormatter.Format(definition.Value),
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = isWinner ? Palette.AccentSoft : Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 220
        };
        // Every non-first definition is struck through because the first one overrides it.
        if (!isWinner)
        {
            scopeBlock.TextDecorations = TextDecorations.Strikethrough;
            valueBlock.TextDecorations = TextDecorations.Strikethrough;
        }

        StackPanel content = DetailUi.Inline(
            new TextBlock
            {
                Text = isWinner ? "wins" : "shadowed",
                FontSize = 10,
                Foreground = isWinner ? Palette.Accent : Palette.TextSecondary,
                FontWeight = isWinner ? FontWeight.SemiBold : FontWeight.Normal,
                Width = 56,
                VerticalAlignment = VerticalAlignment.Center
            },
            scopeBlock,
            valueBlock);
        // The file location is appended only when MatchLocations paired a declaration with this
        // row.
        if (location is not null)
            content.Children.Add(new TextBlock
            {
                Text = location.Display,
                FontSize = 10,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center
            });

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(8, 3),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = isSelected ? s_selectedBg : Brushes.Transparent,
            BorderBrush = isSelected ? Palette.Accent : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            [ToolTip.TipProperty] = isSelected
                ? "Shown below"
                : "Show this definition's XAML and value below"
        };
        // Selecting only swaps the detail in place — the overlay stays open.
        var captured = index;
        // Copied into a local so each handler selects its own row's index.
        button.Click += (_, _) => SelectDefinition(captured);
        return button;
    }

    /// <summary>Value editor (+ a link to the value object) and the source for one definition.</summary>
    private Control BuildDetail(ResourceDefinition definition, SourceInfoHelper.SourceLocation? location)
    {
        var panel = new StackPanel { Spacing = 6 };

        var valueRow = DetailUi.Inline(BuildEditor(definition));
        // Strings get no object link; any other non-null value can be opened as an instance.
        if (definition.Value is not null and not string)
            valueRow.Children.Add(InstanceInspector.CreateStrongLink(definition.Value));
        if (definition.Host is { } host && _revealHost is { } reveal)
        {
            var showInTree = DetailUi.LinkButton("show in tree", "Select the defining element in the tree");
            // Hides the overlay first so the revealed element is visible in the tree.
            showInTree.Click += (_, _) => { Hide(); reveal(host); };
            valueRow.Children.Add(showInTree);
        }
        panel.Children.Add(DetailUi.DetailRow("Value", valueRow));

        // TryBuild may also yield null, so a found location can still fall back to the note.
        Control? sourceView = location is null ? null : XamlCodeView.TryBuild(location);
        if (sourceView is not null)
            panel.Children.Add(sourceView);
        else
            panel.Children.Add(DetailUi.Note(
                "The defining XAML was not found on disk — locating source needs the app to run from its source tree."));

        return new Border
        {
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 2, 0, 2),
            Child = panel
        };
    }

    /// <summary>Editable value box: Enter parses per the defined type and stores it live.</summary>
    private TextBox BuildEditor(ResourceDefinition definition)
    {
        var editor = new TextBox
        {
            Text = EditSeed(definition.Value),
            FontSize = 11,
            FontFamily = Palette.Mono,
            MinWidth = 130,
            MinHeight = 0,
            Padding = new Thickness(4, 2),
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "New value — Enter applies"
        };
        // Only Enter applies; other keys edit the text normally.
        editor.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marked handled so Enter does not also reach other handlers.
            e.Handled = true;
            var text = editor.Text ?? "";
            try
            {
                // Parses to the current value's runtime type; for example, a SolidColorBrush value
                // makes the text parse as a SolidColorBrush. A null value has no type, so object
                // is used.
                var targetType = definition.Value?.GetType() ?? typeof(object);
                ((IDictionary<object, object?>)definition.Dictionary)[definition.Key] = ValueParser.Parse(targetType, text);
                // Refetch then Render rebuilds every row, so this editor is replaced by a fresh
                // one seeded with the stored value.
                Refetch();
                Render();    // shows the new value
            }
            catch (Exception ex)
            {
                // On a failed parse or store, the typed text stays in the box and the error goes
                // into the tooltip. Nothing is re-rendered.
                ToolTip.SetTip(editor, $"'{text}' — {ex.Message}");
            }
        };
        EditorBoxes.Add(editor);
        return editor;
    }

    /// <summary>Color → its hex text; other values as formatted.</summary>
    private static string EditSeed(object? value) => value switch
    {
        ISolidColorBrush brush => brush.Color.ToString(),
        Color color => color.ToString(),
        _ => ValueFormatter.Format(value)
    };

    /// <summary>
    /// One definition ⇄ at most one resource declaration. Greedy strongest-match: a
    /// definition claims the unclaimed declaration whose line text holds its value or whose
    /// file is named after its owning type (App.axaml for App rows). Leftover declarations
    /// pair up in file order as a fallback — duplicates are real (a colors file may declare
    /// the same key once per theme).
    /// </summary>
    private static SourceInfoHelper.SourceLocation?[] MatchLocations(
        List<ResourceDefinition> definitions, IReadOnlyList<AxamlResourceHit> hits)
    {
        // Output is aligned with definitions. claimed marks hits already taken, so no declaration
        // is given to two definitions.
        SourceInfoHelper.SourceLocation?[] result = new SourceInfoHelper.SourceLocation?[definitions.Count];
        var claimed = new bool[hits.Count];
        for (var d = 0; d < definitions.Count; d++)
        {
            // best starts at 0, so a hit scoring 0 is never claimed in this pass. The strict
            // comparison below gives ties to the earliest hit.
            var best = 0;
            var bestHit = -1;
            for (var h = 0; h < hits.Count; h++)
            {
                if (claimed[h]) continue;
                var score = Score(definitions[d], hits[h]);
                if (score > best) { best = score; bestHit = h; }
            }
            if (bestHit >= 0)
            {
                claimed[bestHit] = true;
                result[d] = hits[bestHit].Location;
            }
        }
        // Fallback pass: each still-unpaired definition takes the lowest-index unclaimed hit, in
        // definition order. Example: with 3 definitions and 2 hits, if only definition 0 scores
        // (on hit 1), definition 1 takes hit 0 and definition 2 stays null.
        for (var d = 0; d < definitions.Count; d++)
        {
            if (result[d] is not null) continue;
            var h = Array.IndexOf(claimed, false);
            // No hits remain, so every later definition keeps a null location.
            if (h < 0) break;
            claimed[h] = true;
            result[d] = hits[h].Location;
        }
        return result;
    }

    /// <summary>
    /// Adds 3 if any value needle appears on the declaration line, plus 2 for a file-name match,
    /// for a maximum of 5. The App bonus and the host-type bonus exclude each other, because one
    /// needs a null Host and the other a non-null Host.
    /// </summary>
    private static int Score(ResourceDefinition definition, AxamlResourceHit hit)
    {
        var score = 0;
        foreach (var needle in ValueNeedles(definition.Value))
        {
            // Needles under 3 characters are skipped, so very short values such as "0" or "1"
            // cannot match incidental text on the line.
            if (needle.Length < 3 || !hit.LineText.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
            score += 3;
            break;
        }
        // A missing file path becomes an empty name, which matches neither a type name nor "App".
        var fileBase = Path.GetFileNameWithoutExtension(hit.Location.FilePath ?? "");
        // Walks from the host up through its ancestors, so a resource on a child element still
        // matches the file named after an enclosing type.
        for (StyledElement? e = definition.Host; e != null; e = e.Parent)
        {
            if (!string.Equals(e.GetType().Name, fileBase, StringComparison.OrdinalIgnoreCase)) continue;
            score += 2;
            break;
        }
        if (definition.Host is null && fileBase.Equals("App", StringComparison.OrdinalIgnoreCase))
            score += 2;
        return score;
    }

    /// <summary>Strings to look for on the declaration's line. Hex is also tried without its opaque alpha ("#FF1A2530" shows as "#1A2530").</summary>
    private static IEnumerable<string> ValueNeedles(object? value)
    {
        // Brushes and colors yield hex forms, strings yield themselves, and null yields nothing.
        // Any other value goes through the formatter.
        switch (value)
        {
            case ISolidColorBrush brush:
                foreach (var needle in ColorNeedles(brush.Color)) yield return needle;
                yield break;
            case Color color:
                foreach (var needle in ColorNeedles(color)) yield return needle;
                yield break;
            case string text:
                yield return text;
                yield break;
            case null:
                yield break;
        }
        var generic = ValueFormatter.Format(value);
        // A formatted value that is just the type name carries nothing value-specific to search
        // for, so it yields no needle.
        if (generic != value.GetType().Name) yield return generic;
    }

    private static IEnumerable<string> ColorNeedles(Color color)
    {
        var hex = color.ToString();
        yield return hex;
        // Only a 9-character hex with opaque alpha gets the short form; for example, "#FFFFFFFF"
        // also yields "#FFFFFF". The case-insensitive prefix check accepts both "#FF" and "#ff".
        if (hex.Length == 9 && hex.StartsWith("#ff", StringComparison.OrdinalIgnoreCase))
            yield return "#" + hex[3..];
    }
}
