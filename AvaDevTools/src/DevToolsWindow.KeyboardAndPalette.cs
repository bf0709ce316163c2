/*
 * Handles keyboard input for the element tree and the whole DevTools window, and builds the
 * command palette's contents. OnTreeKeyDown sorts keys by their exact modifier combination and
 * then calls tree-document, view and focus/scope helpers. The search box, F3 and live structure
 * changes share one piece of search state: the query, a cached list of matches and a cursor into
 * that list. Any change to the query or to the tree clears the cache, so the next search scans
 * again from the start. Palette entries are built fresh for each query: actions first, then
 * matching elements, resources and properties of the selection, each capped at eight entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Tree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// Each modifier group compares e.KeyModifiers with ==, so Ctrl+Shift+Up never reaches the Ctrl
    /// group. A key that no case in its group matches returns without setting Handled, which leaves
    /// it for other handlers.
    /// </summary>
    private void OnTreeKeyDown(object sender, KeyEventArgs e)
    {
        // Keys another handler has already consumed are skipped, so the same key press never runs
        // two actions.
        if (e.Handled)
        {
            return;
        }

        // This is null when nothing is selected. Each case below checks it before use but still
        // marks the key handled, so the key does nothing instead of falling through.
        var line = _treeView.SelectedLine;

        if (e.KeyModifiers == KeyModifiers.Control)
        {
            switch (e.Key)
            {
                // Ctrl+Up selects the parent line. On a root line, where ParentLine is null, the
                // key is still swallowed.
                case Key.Up:
                    if (line?.ParentLine != null)
                    {
                        _treeView.SetSelectedLine(line.ParentLine, true, true);
                    }
                    e.Handled = true;
                    return;
                case Key.Down:
                    // NavigateToChild either selects a lone element child directly or shows a menu
                    // of all the children.
                    NavigateToChild(line);
                    e.Handled = true;
                    return;
                case Key.Left:
                    if (line != null)
                    {
                        // SiblingLine with -1 or +1 steps to the previous or next sibling. At
                        // either end it returns null and the selection stays where it is.
                        var previous = _treeDoc.SiblingLine(line, -1);
                        if (previous != null)
                        {
                            _treeView.SetSelectedLine(previous, true, true);
                        }
                    }
                    e.Handled = true;
                    return;
                case Key.Right:
                    if (line != null)
                    {
                        var next = _treeDoc.SiblingLine(line, +1);
                        if (next != null)
                        {
                            _treeView.SetSelectedLine(next, true, true);
                        }
                    }
                    e.Handled = true;
                    return;
                case Key.F:
                    // Selecting the existing text means typing replaces the old query instead of
                    // appending to it.
                    _treeSearchBox.Focus();
                    _treeSearchBox.SelectAll();
                    e.Handled = true;
                    return;
                // Copy the selected line's path.
                case Key.C:
                    if (line != null)
                    {
                        CopyToClipboard(TreeDocument.PathOf(line));
                    }
                    e.Handled = true;
                    return;
                // Source: open the XAML site for the selected element,
                // when there is one.
                case Key.E:
                    {
                        var selected = line?.Element;
                        // SourceInfoHelper.Get may return nothing, or an entry without a file
                        // path; in either case no editor opens, but the key is still consumed.
                        var source = selected != null ? SourceInfoHelper.Get(selected) : null;
                        if (source != null && source.FilePath != null)
                        {
                            EditorLauncher.Open(source.FilePath, source.Line, this);
                        }
                        e.Handled = true;
                        return;
                    }
                // Ctrl+D returns without setting Handled, so it stays available to other handlers.
                case Key.D:
                    return;
            }
            // Any other Ctrl key ends here unhandled.
            return;
        }

        if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            switch (e.Key)
            {
                case Key.Up:
                    // Ctrl+Shift+Up and plain Shift+Up both call CompactAround and differ only in
                    // the flag passed (false here, true there). Lines that are not elements are
                    // ignored.
                    if (line != null && line.Kind == TreeLineKind.Element)
                    {
                        CompactAround(line, false);
                    }
                    e.Handled = true;
                    return;
                case Key.Down: // fold in place
                    if (line != null && line.Kind == TreeLineKind.Element)
                    {
                        _treeDoc.CollapseAllDescendants(line);
                    }
                    e.Handled = true;
                    return;
                case Key.C: // copy the opening tag
                    // The opening tag text comes from OpenTagOf, so only element lines can be
                    // copied this way.
                    if (line != null && line.Kind == TreeLineKind.Element)
                    {
                        CopyToClipboard(OpenTagOf(line));
                    }
                    e.Handled = true;
                    return;
            }
            return;
        }

        if (e.KeyModifiers == KeyModifiers.Shift)
        {
            // Shift keys act only on element lines. For any other line, or for a Shift key not
            // listed, the method returns with the key unhandled.
            if (line != null && line.Kind == TreeLineKind.Element)
            {
                switch (e.Key)
                {
                    case Key.Right: // expand subtree
                        _treeDoc.Expand(line, true);
                        e.Handled = true;
                        return;
                    case Key.Left: // fold to placeholders, keep views
                        _treeDoc.CollapseChildrenToPlaceholder(line);
                        e.Handled = true;
                        return;
                    case Key.Down: // fold descendants, keep views
                        _treeDoc.FoldDescendantsKeepViews(line);
                        e.Handled = true;
                        return;
                    case Key.Up:
                        CompactAround(line, true);
                        e.Handled = true;
                        return;
                }
            }
            return;
        }

        if (e.KeyModifiers == KeyModifiers.Alt)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // Alt+Up and Alt+Down start from the view model's selected element, not the
                    // tree's selected line. OnTreeStepRequested gets true for Up and false for
                    // Down.
                    var selectedElement = _viewModel.SelectedElement;
                    if (selectedElement != null)
                    {
                        OnTreeStepRequested(selectedElement, true);
                    }
                    e.Handled = true;
                    return;
                case Key.Down:
                    var current = _viewModel.SelectedElement;
                    if (current != null)
                    {
                        OnTreeStepRequested(current, false);
                    }
                    e.Handled = true;
                    return;
            }
            return;
        }

        // Any other combination, such as Ctrl+Alt, is left untouched from here on.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                // Escape leaves focus mode first, and only when there is no focus snapshot does it
                // pop a scope. A focus taken inside a scope therefore unwinds one level per press.
                if (_focusSnapshot != null)
                {
                    ExitFocus();
                }
                else if (_scopeStack.Count > 0)
                {
                    PopScope();
                }
                e.Handled = true;
                return;
            case Key.F: // focus the selected element
                if (line != null && line.Element != null)
                {
                    FocusOnLine(line);
                }
                e.Handled = true;
                return;
            case Key.S: // scope to the selected element's subtree
                if (line != null && line.Element != null)
                {
                    ScopeToLine(line);
                }
                e.Handled = true;
                return;
            case Key.F3: // next search match
                SearchNext();
                e.Handled = true;
                return;
            case Key.Enter: // jump to Properties for the selection
                // Enter is marked handled only when it acts, so on other lines it can still reach
                // the tree view.
                if (line != null && line.Kind == TreeLineKind.Element)
                {
                    SelectTab("Properties");
                    e.Handled = true;
                }
                return;
            case Key.Back:
            case Key.Delete:
                // Backspace and Delete both hide an element line. They are consumed even when
                // there is nothing to hide.
                if (line != null && line.Kind == TreeLineKind.Element)
                {
                    HideLine(line);
                }
                e.Handled = true;
                return;
        }
    }

    /// <summary>Selects the given element's line, materializing it on a
    /// compact path or revealing it when it is hidden.</summary>
    private void StepTo(Visual element)
    {
        // The attempts widen step by step: an existing line, then a line materialized on a compact
        // path, then the parent's line expanded one level, then Reveal. The first one that returns
        // a line wins.
        var direct = _treeDoc.FindLine(element);
        if (direct != null)
        {
            _treeView.SetSelectedLine(direct, true, true);
            return;
        }

        var materialized = _treeDoc.MaterializeInCompact(element);
        if (materialized != null)
        {
            _treeView.SetSelectedLine(materialized, true, true);
            return;
        }

        // This branch runs only when the visual parent already has a line. Expanding it one level
        // (false) usually creates the child's line, and Reveal is the last attempt within the
        // tree.
        if (element.GetVisualParent() is AvaloniaObject parent)
        {
            var parentLine = _treeDoc.FindLine(parent);
            if (parentLine != null)
            {
                _treeDoc.Expand(parentLine, false);
                var child = _treeDoc.FindLine(element);
                if (child != null)
                {
                    _treeView.SetSelectedLine(child, true, true);
                    return;
                }

                var revealed = _treeDoc.Reveal(element);
                if (revealed != null)
                {
                    _treeView.SetSelectedLine(revealed, true, true);
                    return;
                }
            }
        }

        // If no line could be produced, the element is handed to SelectVisual instead.
        SelectVisual(element);
    }

    /// <summary>Select the line's single element child; otherwise a menu
    /// enumerates the children.</summary>
    private void NavigateToChild(TreeLine line)
    {
        // A null line, a line that is not an element, or a childless line leaves the selection
        // unchanged.
        if (line == null || line.Kind != TreeLineKind.Element || !line.HasChildren)
        {
            return;
        }

        if (!line.IsExpanded)
        {
            // The line is expanded one level only, so its child lines exist before
            // DirectChildLines lists them.
            _treeDoc.Expand(line, false);
        }

        var children = _treeDoc.DirectChildLines(line);
        var elements = children.Where(c => c.Kind == TreeLineKind.Element).ToList();
        // The line is selected directly only when its sole child is also an element. Children
        // [element] select that child; children [element, placeholder] open a two-item menu; a
        // single child that is not an element also opens a menu.
        if (elements.Count == 1 && children.Count == 1)
        {
            _treeView.SetSelectedLine(elements[0], true, true);
            return;
        }

        if (children.Count == 0)
        {
            return;
        }

        var flyout = new MenuFlyout();
        foreach (var child in children)
        {
            // Each menu item's Click handler selects its own child line.
            var captured = child;
            var item = new MenuItem { Header = captured.Describe() };
            item.Click += (_, _) => _treeView.SetSelectedLine(captured, true, true);
            flyout.Items.Add(item);
        }
        // The menu is anchored at the tree's input target, not at the row.
        flyout.ShowAt(_treeView.InputTarget);
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                SearchNext();
                e.Handled = true;
                return;
            // Clearing the text and then syncing drops the cached results, so the next search
            // scans again.
            case Key.Escape: // clear search, hand focus back to the tree
                _treeSearchBox.Text = "";
                SyncSearchQuery();
                _treeView.InputTarget.Focus();
                e.Handled = true;
                return;
        }
    }

    private void SyncSearchQuery()
    {
        // The query is trimmed and null text becomes empty. An unchanged query keeps the cached
        // matches and the cursor, which lets repeated Enter or F3 presses walk through them.
        var query = _treeSearchBox.Text?.Trim() ?? "";
        if (query == _searchQuery)
        {
            return;
        }

        _searchQuery = query;
        _searchResults.Clear();
        // The cursor starts at -1 so that the first SearchNext advances it to 0.
        _searchIndex = -1;
    }

    private void SearchNext()
    {
        SyncSearchQuery();
        if (_searchQuery.Length == 0)
        {
            return;
        }

        // Matches are collected only on the first search after the query or the tree changes,
        // using the same MatchesQuery rules as the palette.
        if (_searchResults.Count == 0)
        {
            var root = _treeDoc.Root;
            _searchResults = TreeStructure.DescendantsWithContent(root)
                .Where(MatchesSearch)
                .ToList();
            _searchIndex = -1;
        }

        if (_searchResults.Count == 0)
        {
            return;
        }

        // The cursor wraps around: with 3 results, successive presses select indexes 0, 1, 2, 0.
        _searchIndex = (_searchIndex + 1) % _searchResults.Count;
        SelectElement(_searchResults[_searchIndex]);
    }

    private void UpdateLiveButton()
    {
        var sync = _liveSync;
        if (sync == null)
        {
            return;
        }
        // The flag is raised around the IsChecked assignment, so code that reads _syncingLive can
        // tell this change came from here and not from a click.
        _syncingLive = true;
        _liveButton.IsChecked = !sync.Paused;
        _syncingLive = false;
        // The dot shows only while the tree is paused and changes are waiting.
        _liveDot.IsVisible = sync.Paused && sync.HasPendingChanges;
        // There are three tooltip texts: paused automatically by the size cap, paused by hand
        // (with a note when changes are pending), and live.
        ToolTip.SetTip(_liveButton, sync.Paused
            ? (sync.AutoPausedByCap
                ? "Live tree paused itself — the tree is too large to watch.\n"
                  + "Click to resume anyway; ↻ still refreshes manually."
                : "Live tree is paused — structural changes queue up"
                  + (sync.HasPendingChanges ? " (changes pending)" : "") + ".\n"
                  + "Click to resume; ↻ still refreshes manually.")
            : "Live tree — structural changes appear as they happen.\n"
              + "Click to pause while you read; ↻ still refreshes manually.");
    }

    private void OnLiveStructureChanged()
    {
        // Cached matches may point into a tree that has since changed, so they are dropped and the
        // cursor is reset.
        _searchResults.Clear();
        _searchIndex = -1;
        ScheduleTrackingRefresh();
    }

    private bool MatchesSearch(AvaloniaObject element) => MatchesQuery(element, _searchQuery);

    internal static bool MatchesQuery(AvaloniaObject element, string query)
    {
        // A leading dot switches to a class-only search, and "." alone falls through to the
        // general match. Classes starting with ':' are skipped, so ".acc" matches the class
        // "accent" but not the name "accent" or a pseudo-class.
        if (query.StartsWith('.') && query.Length > 1)
        {
            return element is StyledElement styled
                && styled.Classes.Any(c => !c.StartsWith(':')
                    && c.Contains(query[1..], StringComparison.OrdinalIgnoreCase));
        }

        // Outside class mode, the query is checked case-insensitively against the type name, then
        // Name, then classes, then text content. The first hit wins.
        if (element.GetType().Name.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (element is StyledElement styledElement)
        {
            if (styledElement.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }
            foreach (var cls in styledElement.Classes)
            {
                if (!cls.StartsWith(':')
                    && cls.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        // Text/content payloads: TextBlock text, Run text, TextBox text,
        // ContentControl string content — buttons, headers, labels.
        var text = element switch
        {
            TextBlock textBlock => textBlock.Text,
            Run run => run.Text,
            TextBox textBox => textBox.Text,
            ContentControl { Content: string content } => content,
            _ => null,
        };

        // Elements with no text payload (null) never match at this step.
        return text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>Lazily builds a palette icon from the icon set.</summary>
    private static Func<Control> PaletteIcon(string name, IBrush brush = null)
    {
        // A factory is returned instead of a control, so nothing is built until the delegate runs.
        // A null brush falls back to Palette.AccentSoft, at size 12.
        return () => Icons.Get(name, brush ?? Palette.AccentSoft, 12);
    }

    /// <summary>Plain-text palette glyph in the mono face.</summary>
    private static Func<Control> PaletteGlyph(string glyph, IBrush brush)
    {
        // Unlike PaletteIcon, a brush is always given here and the glyph is plain text in the mono
        // font.
        return () => new TextBlock
        {
            Text = glyph,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = brush,
        };
    }

    /// <summary>Ctrl+K (or ⌘K) toggles the palette; Escape hides the
    /// resource explainer.</summary>
    private void OnDevToolsKeyDown(object sender, KeyEventArgs e)
    {
        // Gesture capture gets the first look at every key, so a shortcut being recorded is not
        // also run.
        if (HandleGestureCaptureKey(e))
        {
            return;
        }

        // The pattern matches Control alone or Meta alone, so Ctrl+Shift+K does not toggle the
        // palette.
        if (e.Key == Key.K
            && e.KeyModifiers is (KeyModifiers.Control or KeyModifiers.Meta))
        {
            _palette.Toggle();
            e.Handled = true;
            return;
        }

        // Escape hides the resource explainer when it is open.
        if (e.Key == Key.Escape && _resourceExplainer.IsVisible)
        {
            _resourceExplainer.Hide();
            e.Handled = true;
            return;
        }
    }
    private void RefreshTree()
    {
        // The adorner is removed before the rebuild and added again afterwards. If the rebuild
        // leaves no selection, the root node is selected before the adorner returns.
        RemoveAdorner();
        _treeDoc.Rebuild();
        if (_treeView?.SelectedLine == null)
        {
            SelectRootNode();
        }
        UpdateAdorner();
    }

    private IReadOnlyList<PaletteEntry> BuildPaletteEntries(string query)
    {
        var q = query.Trim();
        var entries = new List<PaletteEntry>();

        foreach (var action in BuildPaletteActions())
        {
            // An empty query lists every action; otherwise actions are filtered by title.
            if (q.Length == 0
                || action.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                entries.Add(action);
            }
        }

        // Queries shorter than two characters list only actions: "b" shows just actions, while
        // "bu" also searches elements, resources and properties.
        if (q.Length < 2)
        {
            return entries;
        }

        var root = _treeDoc.Root;
        // At most eight matching elements are listed. Each is labelled with its visual parent or,
        // failing that, its content parent.
        foreach (var element in TreeStructure.DescendantsWithContent(root)
                     .Where(v => MatchesQuery(v, q))
                     .Take(8))
        {
            var captured = element;
            var parent = (captured as Visual)?.GetVisualParent()
                ?? TreeStructure.ContentParentOf(captured);
            entries.Add(new PaletteEntry(
                "Elements",
                DescribeElement(captured),
                parent != null ? "in " + DescribeElement(parent) : "",
                null,
                () => SelectElement(captured),
                PaletteGlyph(IconFor(captured), s_paletteElementBrush)));
        }

        // Resource entries come before property entries, after actions and elements.
        AddResourceEntries(entries, q);
        AddPropertyEntries(entries, q);

        return entries;
    }

    /// <summary>Distinct resources by key text — one entry per key regardless
    /// of which dictionary defines it, in first-seen order.</summary>
    private void AddResourceEntries(List<PaletteEntry> entries, string query)
    {
        var byKey = new Dictionary<string, List<ResourceDefinition>>();
        var keyOrder = new List<string>();
        foreach (var definition in ResourceWalker.EnumerateScope(_scope.TopLevels))
        {
            // A key whose ToString returns null is grouped as "(null)". Different key objects with
            // the same text share one entry.
            var keyText = definition.Key.ToString() ?? "(null)";
            if (!byKey.TryGetValue(keyText, out var definitions))
            {
                byKey[keyText] = definitions = new List<ResourceDefinition>();
                keyOrder.Add(keyText);
            }
            definitions.Add(definition);
        }

        var count = 0;
        foreach (var keyText in keyOrder)
        {
            var definitions = byKey[keyText];
            var first = definitions[0];
            // The summary shows the first definition's value, but matching looks at every
            // definition's value. A query that matches only a later definition still produces an
            // entry that shows the first value.
            var value = ValueFormatter.Format(first.Value);
            // Word-style search: the value counts too, so "#FF" works.
            if (!keyText.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !definitions.Any(d =>
                    ValueFormatter.Format(d.Value).Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The description reads value · scope, then [variant] when there is one, then the
            // definition count when there is more than one.
            entries.Add(new PaletteEntry(
                "Resources",
                keyText,
                $"{value} · {first.Scope}{(first.Variant != null ? $" [{first.Variant}]" : "")}"
                    + (definitions.Count > 1 ? $" · {definitions.Count} definitions" : ""),
                null,
                () => _resourceExplainer.Show(keyText, null),
                PaletteGlyph("◈", Palette.Accent)));
            // The loop stops after eight resource entries.
            if (++count >= 8)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The key text is normalized the same way as in AddResourceEntries, so a key taken from a
    /// palette entry finds all of its definitions again.
    /// </summary>
    private List<ResourceDefinition> DefinitionsForKey(string keyText)
        => ResourceWalker.EnumerateScope(_scope.TopLevels)
            .Where(d => (d.Key.ToString() ?? "(null)") == keyText)
            .ToList();

    /// <summary>Properties registered for the selected element's runtime
    /// type, including attached ones, filtered by name against the query.</summary>
    private void AddPropertyEntries(List<PaletteEntry> entries, string query)
    {
        var selected = _viewModel.SelectedElement;
        if (selected == null)
        {
            return;
        }

        // Properties registered for the instance are combined with attached properties registered
        // for its runtime type, then filtered by name.
        var registry = AvaloniaPropertyRegistry.Instance;
        var count = 0;
        foreach (var property in registry.GetRegistered(selected)
                     .Concat(registry.GetRegisteredAttached(selected.GetType()))
                     .Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
        {
            string current;
            // Reading a property value can throw. The catch shows "(unreadable)" so one bad
            // property does not stop the palette from being built.
            try
            {
                current = ValueFormatter.Format(selected.GetValue(property));
            }
            catch
            {
                current = "(unreadable)";
            }

            // The name is copied into a local so the action can apply it as the Properties filter
            // when the entry is chosen.
            var name = property.Name;
            entries.Add(new PaletteEntry(
                "Properties of selection",
                name,
                current,
                null,
                () =>
                {
                    SelectTab("Properties");
                    SetFilter(name);
                },
                PaletteGlyph("◆", s_palettePropertyBrush)));
            // The loop stops after eight property entries.
            if (++count >= 8)
            {
                break;
            }
        }
    }

    /// <summary>
    /// This is an iterator, so entries are built each time it is enumerated. Titles such as Pause
    /// or Resume and Capture or Stop reflect the state at that moment.
    /// </summary>
    private IEnumerable<PaletteEntry> BuildPaletteActions()
    {
        yield return new PaletteEntry(
            "Actions", "Pick element in the app", "click the target in the app window",
            InspectChordLabel,
            () => _pickButton.IsChecked = true,
            PaletteIcon("pick"));
        // Toggles written as IsChecked != true flip the value: null or false becomes true, and
        // true becomes false.
        yield return new PaletteEntry(
            "Actions", "Hold the moment",
            "freeze popups and hover states for inspection",
            _options.EffectiveHoldGesture.ToString(),
            () => _holdButton.IsChecked = _holdButton.IsChecked != true,
            PaletteGlyph("❄", s_paletteFrozenBrush));
        yield return new PaletteEntry(
            "Actions", "Refresh the tree", "",
            null, RefreshTree, PaletteIcon("refresh"));
        var live = _liveSync;
        // The pause or resume entry appears only when live sync exists. Its action checks
        // _liveSync again, because the field may have changed by the time it runs.
        if (live != null)
        {
            yield return new PaletteEntry(
                "Actions",
                live.Paused ? "Resume live tree" : "Pause live tree",
                live.Paused
                    ? "structural changes are queuing while paused"
                    : "stop automatic tree updates while you read",
                null,
                () => { if (_liveSync != null) _liveSync.Paused = !_liveSync.Paused; },
                PaletteIcon("live"));
        }
        yield return new PaletteEntry(
            "Actions", "Highlight selected element in the app", "",
            null, () => _highlightButton.IsChecked = _highlightButton.IsChecked != true,
            PaletteIcon("highlight"));
        yield return new PaletteEntry(
            "Actions", "Follow focus", "select the focused element as it moves",
            null, () => _followFocusToggle.IsChecked = _followFocusToggle.IsChecked != true,
            PaletteIcon("focus"));
        yield return new PaletteEntry(
            "Actions", "Keep DevTools on top", "",
            null, () => _pinTopButton.IsChecked = _pinTopButton.IsChecked != true,
            PaletteIcon("pin"));
        yield return new PaletteEntry(
            "Actions", "Scan bindings for problems",
            "find errors that fired before DevTools opened",
            null, () => { SelectTab("Problems"); _problemsTab.TriggerScan(); },
            PaletteIcon("problems", s_paletteWarnBrush));
        yield return new PaletteEntry(
            "Actions",
            _timelineTab.Capture.CaptureCause
                ? "Stop capturing cause"
                : "Capture cause of changes",
            "record the call stack behind every timeline row — who changed"
                + " this, without a breakpoint",
            null,
            () => { SelectTab("Timeline"); _timelineTab.CauseToggle.IsChecked = _timelineTab.CauseToggle.IsChecked != true; },
            PaletteIcon("cause"));
        yield return new PaletteEntry(
            "Actions", "Copy screenshot of selection", "",
            null, () =>
            {
                // When CaptureTargetLine returns null, the screenshot and bug-report actions do
                // nothing.
                var target = CaptureTargetLine();
                if (target != null)
                {
                    CopyElementScreenshot(target.Element);
                }
            },
            PaletteIcon("camera"));
        yield return new PaletteEntry(
            "Actions", "Copy bug report",
            "screenshot + XAML details + active problems",
            null, () =>
            {
                var target = CaptureTargetLine();
                if (target != null)
                {
                    CopyBugReport(target);
                }
            },
            PaletteIcon("report"));
        yield return new PaletteEntry(
            "Actions", "Send feedback",
            "report a bug or ask for a feature on the issue tracker",
            null, () => SourceInfoHelper.OpenUrl(FeedbackUrl),
            PaletteIcon("feedback"));
        yield return new PaletteEntry(
            "Actions", "About AvaDevTools", "version, runtime and where to send feedback",
            null, ShowAbout, PaletteIcon("feedback"));
        yield return new PaletteEntry(
            "Actions", "Settings",
            "remap gestures, hold countdown, live tree, update check",
            null, () => OpenSettings(_settingsButton, false), PaletteIcon("gear"));
        // Each listed tab gets a "Go to" entry. Only Problems passes a brush; the rest use
        // PaletteIcon's default.
        foreach (var (name, iconName, brush) in new[]
        {
            ("Properties", "properties", (IBrush)null),
            ("Layout", "layout", (IBrush)null),
            ("Styles", "styles", (IBrush)null),
            ("3D", "cube", (IBrush)null),
            ("Timeline", "timeline", (IBrush)null),
            ("Problems", "problems", (IBrush)s_paletteWarnBrush),
            ("Logs", "logs", (IBrush)null),
        })
        {
            yield return new PaletteEntry(
                "Actions", "Go to " + name, "",
                null, () => SelectTab(name), PaletteIcon(iconName, brush));
        }
    }

    /// <summary>Shows the context menu built for the line, placed at the
    /// line.</summary>
    private void ShowLineContextMenu(TreeLine line) => ShowMenuAtLine(BuildLineMenu(line), line);
}
