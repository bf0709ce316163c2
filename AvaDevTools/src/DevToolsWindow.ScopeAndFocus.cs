using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// The tool window: a Visual Studio-style toolbar (Start Live Visual Tree / inspect app / target
/// dropdown / layers / palette / search) over a tree panel on the left and tabbed inspector panels on
/// the right (Details with an inline source view, Assets).
/// </summary>
public sealed partial class DevToolsWindow : Window
{
    /// <summary>Background NuGet version check: show a badge/flyout when a newer release exists (cached daily).</summary>
    private async void CheckForUpdatesOnOpen()
    {
        // The method is async void, so an escaping exception would reach the UI dispatcher; the
        // catch keeps any failure local to this check.
        try
        {
            // The cached result is shown at once. A fresh result can call ShowUpdateBadge a second
            // time, which rebuilds the flyout.
            var cached = UpdateCheck.FromCache();
            if (cached is not null)
                ShowUpdateBadge(cached);

            if (DevToolsOptions.EffectiveUpdateCheck)
            {
                // Task.Run keeps the check off the UI thread. The await resumes on the UI thread's
                // context, so ShowUpdateBadge can touch controls.
                var fresh = await System.Threading.Tasks.Task.Run(UpdateCheck.CheckDailyAsync);
                if (fresh is not null)
                    ShowUpdateBadge(fresh);
            }
        }
        catch
        {
            /* never let an update check break the window */
        }
    }

    private void ShowUpdateBadge(UpdateCheck.Info info)
    {
        var panel = new StackPanel { Spacing = 8, MaxWidth = 440 };
        panel.Children.Add(new TextBlock { Text = "AvaDevTools " + info.Version + " is available", FontSize = 13, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Update the NuGet package:", FontSize = 11.5, Foreground = Palette.TextSecondary });
        panel.Children.Add(new Border
        {
            Background = Palette.PanelBg, BorderBrush = Palette.PanelBorder, BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(4), Padding = new global::Avalonia.Thickness(8, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new SelectableTextBlock { Text = "dotnet add package AvaDevTools --version " + info.Version, FontFamily = Palette.Mono, FontSize = 11 },
        });

        // A null result means there were no note blocks, so no empty scroll area is added.
        var notesPanel = RenderReleaseNotes(info.Notes);
        if (notesPanel is not null)
            panel.Children.Add(notesPanel);

        var more = new Button
        {
            Content = new TextBlock { Text = "Open release notes", FontSize = 11, Foreground = Palette.AccentSoft, TextDecorations = global::Avalonia.Media.TextDecorations.Underline },
            Background = Brushes.Transparent, BorderThickness = new global::Avalonia.Thickness(0), Padding = new global::Avalonia.Thickness(0),
            MinHeight = 0, HorizontalAlignment = HorizontalAlignment.Left, Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
        };
        more.Click += (_, _) => SourceInfoHelper.OpenUrl(info.NotesUrl);
        panel.Children.Add(more);

        // Each call replaces the previous flyout rather than adding to it.
        _updateFlyout = new Avalonia.Controls.Flyout { Content = panel, Placement = Avalonia.Controls.PlacementMode.Bottom };

        _versionArrow.IsVisible = true;
        _versionText.Foreground = Palette.AccentSoft;
        _versionBadge.IsHitTestVisible = true;
        _versionBadge.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
        Avalonia.Controls.ToolTip.SetTip(_versionBadge, $"AvaDevTools {info.Version} is available — you are on {DevToolsVersion.Current}");
    }

    /// <summary>Renders the release notes: headings, bullets and nested bullets.</summary>
    private static Control? RenderReleaseNotes(System.Collections.Generic.IReadOnlyList<UpdateCheck.NoteBlock> notes)
    {
        var body = new StackPanel { Spacing = 5 };
        foreach (var n in notes)
        {
            // Kinds are matched as exact strings. Any unknown kind falls through to a wrapped
            // plain paragraph.
            switch (n.Kind)
            {
                case "h1":
                case "h2":
                    body.Children.Add(new TextBlock { Text = n.Text, FontSize = n.Kind == "h1" ? 12 : 11.5, FontWeight = FontWeight.SemiBold, Margin = new global::Avalonia.Thickness(0, 3, 0, 0) });
                    break;
                case "bullet":
                case "sub":
                    body.Children.Add(BulletLine(n.Text, n.Kind == "sub"));
                    break;
                default:
                    body.Children.Add(new TextBlock { Text = n.Text, FontSize = 11.5, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap });
                    break;
            }
        }
        // Null tells the caller to skip the notes section entirely.
        if (body.Children.Count == 0)
            return null;

        // With horizontal scrolling disabled, the content width is bound to the viewer, so wrapped
        // text can wrap. MaxHeight caps long notes at 240 and scrolls the rest.
        var scroll = new ScrollViewer { MaxHeight = 240, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = body };
        return scroll;
    }

    /// <summary>A bullet/sub line; a leading "title — " segment is rendered bold.</summary>
    private static TextBlock BulletLine(string text, bool nested)
    {
        var prefix = nested ? "–  " : "•  ";
        var block = new TextBlock { FontSize = 11.5, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(nested ? 14 : 0, 0, 0, 0) };
        // The title is bold only when " — " appears after at least one character. A separator at
        // index 0 falls to the plain branch.
        var dash = text.IndexOf(" — ", System.StringComparison.Ordinal);
        if (dash > 0)
        {
            block.Inlines!.Add(new Avalonia.Controls.Documents.Run(prefix + text[..dash]) { FontWeight = FontWeight.SemiBold });
            // The regular run starts at the separator itself. For example, "Fix — details" renders
            // as bold "•  Fix" followed by " — details".
            block.Inlines!.Add(new Avalonia.Controls.Documents.Run(text[dash..]));
        }
        else
        {
            block.Text = prefix + text;
        }
        return block;
    }

    private Avalonia.Controls.Control BuildTreePanel()
    {
        // Compact column header above the tree — column headers + filter inputs in one header row.
        var header = new DockPanel { Margin = new global::Avalonia.Thickness(4, 2, 14, 3) };
        _treeHeader = header;
        _treeSearchBox = new TextBox { Width = 170, MinHeight = 20, MaxHeight = 20, FontSize = 11, Padding = new global::Avalonia.Thickness(6, 1), Margin = new global::Avalonia.Thickness(8, -3, 10, -1), PlaceholderText = "Search (Ctrl+F)" };
        _treeSearchBox.KeyDown += OnSearchBoxKeyDown;
        BuildTreeColumnHeaders();
        var headerBorder = new Border { BorderBrush = Palette.PanelBorder, BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 1), Child = header };
        DockPanel.SetDock(headerBorder, Dock.Top);

        _treeBanner = new Border { Background = new SolidColorBrush(global::Avalonia.Media.Color.FromArgb(30, 91, 140, 255)), BorderBrush = Palette.PanelBorder, BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 1), Padding = new global::Avalonia.Thickness(8, 3), IsVisible = false };
        DockPanel.SetDock(_treeBanner, Dock.Top);

        _trackLegend = new Border { Background = Palette.ToolbarBg, BorderBrush = Palette.PanelBorder, BorderThickness = new global::Avalonia.Thickness(0, 1, 0, 0), Padding = new global::Avalonia.Thickness(8, 4), IsVisible = false };
        DockPanel.SetDock(_trackLegend, Dock.Bottom);

        // With DockPanel's default last-child fill, _treeView must be added last so it takes the
        // space left after the docked header, banner and legend.
        var treeStack = new DockPanel();
        treeStack.Children.Add(headerBorder);
        treeStack.Children.Add(_treeBanner);
        treeStack.Children.Add(_trackLegend);
        treeStack.Children.Add(_treeView);
        return treeStack;
    }

    // ---- Focus / scope navigation (breadcrumb bar) -------------------------

    /// <summary>
    /// Focus = display-time isolation, re-viewable (never destructive). The tree state is captured once
    /// so it can be restored; _treeDoc.Root (the real inspection root) is unchanged; the selection moves
    /// to the focused node.
    /// </summary>
    private void FocusOnLine(TreeLine line)
    {
        var target = line.Element;
        if (target is null)
            return;
        // Only the first focus captures a snapshot. Refocusing elsewhere keeps it, so ExitFocus
        // returns to the state from before any focus.
        _focusSnapshot ??= _treeDoc.CaptureState();
        _focusTarget = target;

        var focusLine = _treeDoc.FocusOn(target);
        UpdateTreeBanner();
        if (focusLine is not null)
            _treeView.SetSelectedLine(focusLine, ensureVisible: true, focus: true);
    }

    /// <summary>Returns from focus mode to the full tree, restoring the captured tree state.</summary>
    private void ExitFocus()
    {
        if (_focusSnapshot is null)
            return;
        // The selection is read before the restore so the same element can be reselected in the
        // full tree.
        var prevElement = _viewModel.SelectedElement as Visual;
        _treeDoc.RestoreState(_focusSnapshot);
        _focusSnapshot = null;
        _focusTarget = null;
        UpdateTreeBanner();
        if (prevElement is not null)
            SelectVisual(prevElement);
    }

    /// <summary>Replaces tree content with the target's subtree and centers selection on it.</summary>
    private void ScopeToLine(TreeLine line)
    {
        var target = line.Element;
        // Scoping to the current root would push a duplicate entry, so it is ignored.
        if (target is null || ReferenceEquals(target, _treeDoc.Root))
            return;
        _focusSnapshot = null;     // ScopeToLine discards focus (the two modes compose poorly)
        _focusTarget = null;
        _scopeStack.Add(target);
        _treeDoc.SetRoot(target);
        UpdateTreeBanner();
        SelectRootNode();
    }

    /// <summary>Pops all scope and restores the original tree, centering selection on the marked element.</summary>
    private void ExitScope()
    {
        if (_scopeStack.Count == 0)
            return;
        var prevElement = _viewModel.SelectedElement as Visual;
        _scopeStack.Clear();
        // The stack is cleared and the root reset to _scope.TreeRoot, not to an earlier stack
        // entry.
        _treeDoc.SetRoot(_scope.TreeRoot);
        UpdateTreeBanner();
        if (prevElement is not null)
            SelectVisual(prevElement);
        else
            SelectRootNode();
    }

    /// <summary>Pops one level of scope and restores the previous root.</summary>
    private void PopScope()
    {
        if (_scopeStack.Count == 0)
            return;
        _scopeStack.RemoveAt(_scopeStack.Count - 1);
        // Popping the last entry returns to _scope.TreeRoot. The cast gives both branches of the
        // conditional a common type.
        var newRoot = _scopeStack.Count > 0
            ? _scopeStack[^1]
            : (AvaloniaObject)_scope.TreeRoot;
        var prevElement = _viewModel.SelectedElement as Visual;
        _treeDoc.SetRoot(newRoot);
        UpdateTreeBanner();
        if (prevElement is not null)
            SelectVisual(prevElement);
    }

    /// <summary>
    /// Moves the scope ROOT UP to its parent while keeping the current focus (used by the ▴ button).
    /// The selection stays on the focused node.
    /// </summary>
    private void ScopeUp()
    {
        if (_scopeStack.Count == 0)
            return;
        var focus = _treeDoc.Root;
        var parent = FindKeyParent(focus);
        // A detached node, or one whose parent is the app root, has nowhere left to scope to. In
        // that case the scope is left entirely.
        if (parent is null || ReferenceEquals(parent, _scope.TreeRoot))
        {
            ExitScope();                 // exit restores the MARKED node, not the current focus
            if (focus is Visual focusVisual)
                SelectVisual(focusVisual);
            return;
        }
        // Replacing the top entry instead of pushing keeps the stack depth unchanged, so ▴ never
        // adds a level for PopScope to undo.
        _scopeStack[^1] = parent;        // keep the scope-stack invariant: [0] is the marked node
        _treeDoc.SetRoot(parent);
        UpdateTreeBanner();
        if (focus is Visual keep)
            SelectVisual(keep);
        else
            SelectRootNode();
    }

    /// <summary>Next scope/focus candidate above <paramref name="element"/> (used by ▴).</summary>
    private AvaloniaObject? FindKeyParent(AvaloniaObject element)
    {
        // In app-rooted mode the app parent is tried first. It can reach owners that the visual
        // parent chain does not.
        if (_scope.IsAppRooted)
        {
            var ap = TreeStructure.AppParentOf(element);
            if (ap != null)
                return ap;
        }
        // Stop AT a key (popup window / deferred root) or the inspected root.
        var p = element is Visual visual ? visual.GetVisualParent() : null;
        while (p != null)
        {
            if (ReferenceEquals(p, _inspectedRoot) || KeyStructure.IsKey(p))
                return p;                       // popup window / deferred root: don't collapse the chain past it
            p = p is Visual v ? v.GetVisualParent() : null;
        }
        return null;        // detached node: nothing more to scope up to
    }

    /// <summary>
    /// The first matching arm wins, so specific types must come before their bases. For example,
    /// TextBlock and the presenters come before Panel and Decorator.
    /// </summary>
    private static string IconFor(AvaloniaObject element) => element switch
    {
        Avalonia.Controls.TopLevel => "⌂",
        Avalonia.Controls.Presenters.TextPresenter or Avalonia.Controls.TextBlock => "T",
        Avalonia.Controls.Presenters.ContentPresenter or Avalonia.Controls.Presenters.ItemsPresenter => "◫",
        Border or Decorator => "▣",
        Panel => "▦",
        Avalonia.Controls.ScrollViewer => "⇕",
        Avalonia.Controls.ItemsControl => "☰",
        Avalonia.Controls.Button => "◉",
        Avalonia.Controls.Shapes.Shape => "◆",
        _ => "◻",
    };

    /// <summary>Updates the banner: crumb trail for scope mode, "Exit focus" banner for focus mode.</summary>
    private void UpdateTreeBanner()
    {
        var scoped = _scopeStack.Count > 0;
        var focused = _focusSnapshot is not null;
        _treeBanner.IsVisible = scoped || focused;
        // The Child is dropped so a hidden banner keeps no stale buttons or closures.
        if (!_treeBanner.IsVisible)
        {
            _treeBanner.Child = null;
            return;
        }

        var dock = new DockPanel();
        var exitBtn = new Button
        {
            Content = scoped ? "Exit scope" : "Exit focus",
            FontSize = 10,
            Padding = new global::Avalonia.Thickness(7, 1),
            MinHeight = 18,
        };
        // scoped is captured when the banner is built. The banner is rebuilt on every mode change,
        // so the captured value matches what it shows.
        exitBtn.Click += (_, _) =>
        {
            if (scoped)
                ExitScope();
            else
                ExitFocus();
        };
        DockPanel.SetDock(exitBtn, Dock.Right);
        dock.Children.Add(exitBtn);

        if (scoped)
        {
            var pop = new Button
            {
                Content = "▴",
                FontSize = 10,
                Padding = new global::Avalonia.Thickness(6, 1),
                MinHeight = 18,
                Margin = new global::Avalonia.Thickness(0, 0, 4, 0),
            };
            ToolTip.SetTip(pop, "Scope to parent");
            pop.Click += (_, _) => ScopeUp();
            DockPanel.SetDock(pop, Dock.Right);
            dock.Children.Add(pop);
        }

        var crumbPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        if (scoped)
        {
            // Root chain: keys only (windows, focused popup, popup roots) plus the current root — compact.
            // Keeping _scope.TreeRoot visible as an ancestor preserves a real anchor to the main window
            // while descending into a popup (popups aren't reachable by VisualParent).
            var rootChain = new List<AvaloniaObject>();
            // The walk prefers the app parent and falls back to the visual parent. It stops after
            // including _scope.TreeRoot. If that root is never met, it runs to the top of the
            // chain.
            for (AvaloniaObject? r = _treeDoc.Root; r is not null; r = TreeStructure.AppParentOf(r)
                                                                       ?? (r is Visual rv ? rv.GetVisualParent() : null))
            {
                if (KeyStructure.IsKey(r) || ReferenceEquals(r, _treeDoc.Root))
                    rootChain.Add(r);
                if (ReferenceEquals(r, _scope.TreeRoot))
                    break;
            }
            rootChain.Reverse();
            // Beyond four crumbs, only the tail keeps its name and the rest show icons only;
            // tooltips still carry every name. For example, five roots give four icon-only buttons
            // and one named button.
            bool shortenRoots = rootChain.Count > 4;
            for (int k = 0; k < rootChain.Count; k++)
            {
                if (k > 0)
                    crumbPanel.Children.Add(new TextBlock { Text = "▸", FontSize = 10, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center });
                var chainEl = rootChain[k];
                bool chainTail = k == rootChain.Count - 1;
                var chainContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
                chainContent.Children.Add(new TextBlock { Text = IconFor(chainEl), FontSize = 10, Foreground = chainTail ? Palette.TextPrimary : Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center });
                if (!shortenRoots || chainTail)
                    chainContent.Children.Add(new TextBlock { Text = DescribeShort(chainEl), FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
                var chainButton = new Button { Content = chainContent, Padding = new global::Avalonia.Thickness(4, 1), MinHeight = 18, Background = Brushes.Transparent };
                ToolTip.SetTip(chainButton, DescribeShort(chainEl));
                chainButton.Click += (_, _) =>
                {
                    // Clicking the unscoped root exits scope. Clicking the current root does
                    // nothing.
                    if (ReferenceEquals(chainEl, _scope.TreeRoot))
                    {
                        ExitScope();                    // back to the unscoped tree
                        return;
                    }
                    if (ReferenceEquals(chainEl, _treeDoc.Root))
                        return;
                    // Only entries that are chainEl or its visual ancestors survive. Entries
                    // reached only through the app parent are not on that chain and are removed.
                    _scopeStack.RemoveAll(e => !IsAncestorOrSelf(e, chainEl));
                    // chainEl ends up as the top entry exactly once.
                    if (_scopeStack.Count == 0 || !ReferenceEquals(_scopeStack[^1], chainEl))
                        _scopeStack.Add(chainEl);
                    _treeDoc.SetRoot(chainEl);
                    UpdateTreeBanner();
                    SelectRootNode();
                };
                crumbPanel.Children.Add(chainButton);
            }
        }

        if (!scoped)
        {
            crumbPanel.Children.Add(new TextBlock
            {
                Text = "◎ Focused on " + (_focusTarget is null ? "element" : DescribeShort(_focusTarget)) + " — everything else is folded",
                FontSize = 10,
                Foreground = Palette.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var crumbScroll = new ScrollViewer { HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalAlignment = VerticalAlignment.Center, Content = crumbPanel };
        dock.Children.Add(crumbScroll);
        _treeBanner.Child = dock;

        // After layout, force the scroll to the right so the LAST crumb (closest to the tree = current
        // depth) is always visible; older crumbs are scrolled out to the left.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            crumbScroll.UpdateLayout();
            // Math.Max clamps to zero when the crumbs fit. For example, an extent of 500 and a
            // viewport of 320 give an offset of 180.
            crumbScroll.Offset = new global::Avalonia.Vector(Math.Max(0, crumbScroll.Extent.Width - crumbScroll.Viewport.Width), 0);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>True if <paramref name="candidate"/> is <paramref name="element"/> or one of its ancestors.</summary>
    private static bool IsAncestorOrSelf(AvaloniaObject candidate, AvaloniaObject? element)
    {
        // Only visual parents are walked, so owners reachable solely through the app parent never
        // count as ancestors.
        for (var cur = element; cur != null; cur = cur is Visual v ? v.GetVisualParent() : null)
            if (ReferenceEquals(cur, candidate))
                return true;
        return false;
    }

    /// <summary>Short type name for a crumb: TypeName#Name when x:Name is set, else just TypeName.</summary>
    private static string DescribeShort(AvaloniaObject element)
    {
        var name = element.GetType().Name;
        // A null or empty Name yields just the type name, for example "Button". A set Name yields
        // "Button#Save".
        if (element is StyledElement s && !string.IsNullOrEmpty(s.Name))
            name += "#" + s.Name;
        return name;
    }
}
