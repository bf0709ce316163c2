using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>The line's context menu, uncached — reparenting (e.g. dock-item wrapping moves a
    /// line between parents) changes the available actions, so the menu is always rebuilt.</summary>
    internal MenuFlyout BuildLineMenu(TreeLine line)
    {
        var menu = new MenuFlyout();

        // The tracking group comes first whenever an element is tracked, regardless of the line's
        // kind.
        if (_tracker is { } tracked)
        {
            var group = menu.Item($"Tracking {tracked.DisplayName}", "track");
            group.Item("Fold to value changes", "fold-changes", CollapseToValueChanges);
            group.Item("Stop tracking", "stop", StopTracking);
            menu.Items.Add(new Separator());
        }

        if (line.Kind == TreeLineKind.Placeholder)
        {
            if (line.IsChain)
            {
                menu.Item("Show last level · next ancestor", "chain-up", () => PeelChain(line, fromBottom: false), shortcut: "Alt+Up", enabled: _treeDoc.HasCompactContext);
                menu.Item("Show first level · next descendant", "chain-down", () => PeelChain(line, fromBottom: true), shortcut: "Alt+Down", enabled: _treeDoc.HasCompactContext);
                menu.Items.Add(new Separator());
            }
            menu.Item("Show hidden elements", "eye", () => CompactAround(line, keepUserRoots: false));
            menu.Item("Show hidden · all levels", "expand-all", () => CompactAround(line, keepUserRoots: true));
        }
        else
        {
            // Step to the nearest DISPLAYED descendants / ancestors, past any hidden levels.
            bool isRoot = ReferenceEquals(line.Element, _treeDoc.Root);
            // Both step targets are resolved when the menu is built. If the tree changes while the
            // menu is open, they are not recomputed.
            var stepDown = _treeDoc.ResolveStep(line.Element, ancestor: false).Target as Visual;
            var stepUp = _treeDoc.ResolveStep(line.Element, ancestor: true).Target as Visual;
            var ancestors = menu.Item("Ancestors", "collapse-all");
            ancestors.Item("Show next", "step-up", () => StepTo(stepUp), shortcut: "Alt+Up", enabled: stepUp is not null);
            ancestors.Item("Collapse · keep views", "fold-views", () => CollapseToSegment(line, keepViews: true), shortcut: "Shift+Up", enabled: !isRoot);
            ancestors.Item("Collapse · all", "collapse-all", () => CollapseToSegment(line, keepViews: false), shortcut: "Ctrl+Shift+Up", enabled: !isRoot);
            var descendants = menu.Item("Descendants", "expand-all");
            descendants.Item("Show next", "step-down", () => StepTo(stepDown), shortcut: "Alt+Down", enabled: stepDown is not null);
            // Offered only for a collapsed line with children. Expanding an already expanded line
            // would do nothing.
            descendants.Item("Show · one level", "expand-one", () => _treeView.VisualChildrenRequested(line), shortcut: "Right", enabled: line.HasChildren && !line.IsExpanded);
            descendants.Item("Show · all levels", "expand-all", () => _treeView.ExpandFullySelected(line), shortcut: "Shift+Right", enabled: line.HasChildren);
            descendants.Item("Fold into ⋯", "fold", () => _treeView.FoldRequested(line), shortcut: "Shift+Left", enabled: line.HasChildren);
            descendants.Item("Fold · keep views ⋯", "fold-views", () => _treeView.FoldKeepingPlaceholdersRequested(line), shortcut: "Shift+Down", enabled: line.HasChildren);
            descendants.Item("Collapse · keep one level", "keep-one", () => CompactAround(line, keepUserRoots: false), shortcut: "Ctrl+Shift+Down", enabled: line.IsExpanded);
            menu.Items.Add(new Separator());
            menu.Item("Collapse to one line", "collapse", () => CollapseLineTree(line), shortcut: "Left", enabled: line.IsExpanded);
            menu.Item("Hide ⋯", "hide", () => HideLine(line), shortcut: "Delete", enabled: !isRoot);
            menu.Item("Focus", "focus", () => EnterFocusedTree(line), shortcut: "F");
            menu.Item("Scope", "scope", () => EnterScope(line), shortcut: "S", enabled: !isRoot);
            var elementMenu = menu.Item("Element", "focus-el");
            elementMenu.Item("Bring into view", "into-view", () => BringToView(line), enabled: line.Element is Control);
            elementMenu.Item("Focus element", "focus-el", () => FocusElement(line), enabled: line.Element is InputElement { Focusable: true });
            elementMenu.Item("Invalidate visual", "repaint", () => InvalidateVisual(line), enabled: line.Element is Visual);
            // Focus and scope can both be active, so both exit items may appear, each bound to
            // Escape.
            if (_focusSnapshot is not null)
                menu.Item("Exit focus", "exit", ExitFocus, shortcut: "Escape");
            if (_scopeStack.Count > 0)
                menu.Item("Exit scope", "exit", ExitScope, shortcut: "Escape");
        }

        menu.Items.Add(new Separator());
        // A placeholder line gets only the path copy below, even if it carries an Element.
        var element = line.Kind == TreeLineKind.Placeholder ? null : line.Element;
        if (element != null)
        {
            var copy = menu.Item("Copy", "copy");
            copy.Item("Path", "path", () => CopyPath(line), shortcut: "Ctrl+C");
            copy.Item("As XAML", "xaml", () => CopyXaml(line), shortcut: "Ctrl+Shift+C");
            copy.Item("Screenshot", "camera", () => CopyElementScreenshot(element), enabled: element is Visual);
            copy.Item("As bug report", "report", () => CopyBugReport(line), enabled: element is Visual);
            var location = SourceInfoHelper.Get(element);
            // Disabled both when no source info is found and when it has no file path.
            menu.Item("Select in editor", "editor", () => SelectInEditor(line), shortcut: "Ctrl+E", enabled: location?.FilePath != null);
            menu.Items.Add(new Separator());
            menu.Item("Properties", "properties", () => SelectProperties(line), shortcut: "Enter");
            menu.Item("Observe in Timeline", "timeline", () => ObserveInTimeline(line));
            // An element bound to a view-model gets the one-click "what writes this DataContext".
            if (element is StyledElement styled
                && styled.DataContext is System.ComponentModel.INotifyPropertyChanged dataContext)
            {
                menu.Item($"Observe DataContext · {dataContext.GetType().Name}", "data", () => ObserveDataContext(dataContext));
            }
        }
        else
        {
            menu.Item("Copy path", "path", () =>
            {
#if false // property-anchored lines (AnchorValue, LineCopy) exist nowhere (see README)
                // A line with an anchor value copies the anchor with its property name and value
                // instead of a path.
                if (line.AnchorValue is { } anchor)
                    LineCopy.Text(anchor, line.PropertyName, line.PropertyValue);
                else
#endif
                    CopyLinePath(line);
            }, shortcut: "Ctrl+C");
        }

        return menu;
    }

    // ---- the line menu's actions ----

    /// <summary>Collapses the ancestors around the line into the compact path; keepViews keeps the
    /// user's own view roots on it.</summary>
    private void CollapseToSegment(TreeLine line, bool keepViews) => CompactAround(line, keepViews);

    private void CollapseLineTree(TreeLine line) => _treeDoc.Collapse(line);

    private void EnterFocusedTree(TreeLine line) => FocusOnLine(line);

    private void EnterScope(TreeLine line) => ScopeToLine(line);

    /// <summary>
    /// Only a Control can be brought into view. Any other element makes this a no-op.
    /// </summary>
    private static void BringToView(TreeLine line) => (line.Element as Control)?.BringIntoView();

    /// <summary>
    /// Elements that are not an InputElement are ignored through the null-conditional.
    /// </summary>
    private static void FocusElement(TreeLine line)
        => (line.Element as InputElement)?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);

    private static void InvalidateVisual(TreeLine line) => (line.Element as Visual)?.InvalidateVisual();

    private void CopyPath(TreeLine line) => CopyToClipboard(TreeDocument.PathOf(line));

    private void CopyXaml(TreeLine line) => CopyToClipboard(OpenTagOf(line));

    private void CopyLinePath(TreeLine line) => CopyToClipboard(TreeDocument.PathOf(line));

    /// <summary>Opens the XAML site of the line's element in the editor, when it has one.</summary>
    private void SelectInEditor(TreeLine line)
    {
        if (line.Element is { } element && SourceInfoHelper.Get(element) is { FilePath: { } path } location)
            EditorLauncher.Open(path, location.Line, this);
    }

    private void SelectProperties(TreeLine line)
    {
        // The line is selected before the tab switch, so the Properties tab opens on this
        // element.
        _treeView.SetSelectedLine(line, true, true);
        SelectTab("Properties");
    }

    private void ObserveInTimeline(TreeLine line)
    {
        if (line.Element is { } element) _timelineTab.ObserveElement(element);
        SelectTab("Timeline");
    }

    private void ObserveDataContext(System.ComponentModel.INotifyPropertyChanged dataContext)
    {
        _timelineTab.ObserveNotify(dataContext);
        SelectTab("Timeline");
    }

    /// <summary>Shows a flyout anchored at a point of the line rather than its whole
    /// row, so the menu lands next to the thing it acts on. The point is computed fresh
    /// — rows can move.</summary>
    private void ShowMenuAtLine(PopupFlyoutBase menu, TreeLine line)
    {
        var anchor = _treeView.LineAnchorPoint(line);
        // With AnchorAndGravity, the offsets move the anchor point from the target's top-left
        // corner, so the menu opens below and to the right of the computed point.
        menu.Placement = PlacementMode.AnchorAndGravity;
        menu.PlacementAnchor = PopupAnchor.TopLeft;
        menu.PlacementGravity = PopupGravity.BottomRight;
        menu.HorizontalOffset = anchor.X;
        menu.VerticalOffset = anchor.Y;
        // Remembers the most recently opened tree menu. Each call overwrites it.
        _openTreeMenu = menu;
        menu.ShowAt(_treeView.InputTarget);
    }

    private void OnTreeStepRequested(AvaloniaObject element, bool ancestor)
    {
        // Targets that are not Visuals are ignored, so nothing is selected.
        if (_treeDoc.ResolveStep(element, ancestor).Target is Visual target)
            StepTo(target);
    }

    /// <summary>Hides the line's element and selects the line that takes its place.</summary>
    private void HideLine(TreeLine line)
    {
        // When nothing takes the hidden element's place, the selection is left unchanged.
        var target = _treeDoc.HideElement(line);
        if (target is not null)
            _treeView.SetSelectedLine(target);
    }

    /// <summary>A placeholder's chip opens this flyout listing the elements it covers; picking
    /// one materializes it — in the compact context for a chain, otherwise by splitting the
    /// placeholder.</summary>
    private void ShowPlaceholderPicker(TreeLine chip)
    {
        // Nothing to list when the picker is suppressed or the chip covers no elements.
        if (_suppressPickerFlyout || chip.CoveredRoots.Count == 0) return;
        // A chain can only be materialized in the compact context, which is the same condition
        // that enables the chain-peel menu items.
        if (chip.IsChain && !_treeDoc.HasCompactContext) return;
        var flyout = new MenuFlyout();
        for (int i = 0; i < chip.CoveredRoots.Count; i++)
        {
            var root = chip.CoveredRoots[i];
            var entry = new MenuItem
            {
                Header = ElementLabel(root, chip.IsChain ? i : 0),
            };
            entry.Click += (_, _) =>
            {
                // A chain reveals the element in the compact tree. Any other placeholder is split
                // around the picked root.
                var revealed = chip.IsChain
                    ? _treeDoc.MaterializeInCompact(root)
                    : _treeDoc.SplitPlaceholder(chip, root);
                if (revealed != null)
                    _treeView.SetSelectedLine(revealed, focus: true);
            };
            flyout.Items.Add(entry);
        }
        ShowMenuAtLine(flyout, chip);
    }

    /// <summary>An element as it reads in the tree — its line's colored segments —
    /// indented by <paramref name="indent"/> steps.</summary>
    private static Control ElementLabel(AvaloniaObject element, int indent)
    {
        var line = TreeLine.ForElement(element, null, 0);
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(indent * 9, 0, 0, 0),
        };
        foreach (var segment in line.Segments)
        {
            stack.Children.Add(new TextBlock
            {
                Text = segment.Text,
                FontFamily = Palette.Mono,
                FontSize = 12,
                Foreground = SegmentBrush(segment.Kind),
            });
        }
        return stack;
    }

    /// <summary>The chip-segment colors, shared by tree lines and the chip picker.</summary>
    private static Avalonia.Media.IBrush SegmentBrush(TreeSegmentKind kind) => kind switch
    {
        TreeSegmentKind.Tag => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(111, 168, 255)),
        TreeSegmentKind.Attr => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(156, 220, 254)),
        TreeSegmentKind.Str => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(206, 145, 120)),
        TreeSegmentKind.Dim => Palette.TextSecondary,
        _ => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(128, 136, 150)),
    };

    /// <summary>The chain's element at the chosen end materializes as a real row.</summary>
    private void PeelChain(TreeLine chainLine, bool fromBottom)
    {
        if (chainLine.CoveredRoots.Count == 0) return;
        // fromBottom takes the last covered root and otherwise the first. The empty case returned
        // above, so the index is always valid.
        var root = fromBottom ? chainLine.CoveredRoots[^1] : chainLine.CoveredRoots[0];
        var revealed = _treeDoc.MaterializeInCompact(root);
        if (revealed != null)
            _treeView.SetSelectedLine(revealed, focus: true);
    }

    /// <summary>Reveals what is hidden around the line's element in the compact tree
    /// and selects the revealed line.</summary>
    private void CompactAround(TreeLine line, bool keepUserRoots)
    {
        var target = line.Element;
        // Placeholder lines without an element have nothing to reveal.
        if (target == null) return;
        var revealed = _treeDoc.RevealCompact(target, keepUserRoots);
        if (revealed != null)
            _treeView.SetSelectedLine(revealed, focus: true);
    }

    /// <summary>An element's opening tag as it'd be written in a XAML file —
    /// `<Border x:Name="Panel" Classes="card" />` or `<Border>` when it has children —
    /// for the tree's Copy ▸ As XAML.</summary>
    private static string OpenTagOf(TreeLine line)
    {
        var element = line.Element;
        var tag = "<" + element.GetType().Name;
        // An empty Name writes no x:Name attribute.
        if (element is StyledElement named && named.Name is { Length: > 0 } name)
            tag += $" x:Name=\"{name}\"";
        // The pseudoclass-state marks have no XAML spelling — skip them.
        if (element is StyledElement classed)
        {
            // Pseudoclasses are stored with a leading ':'. For example, classes "card" and
            // ":pointerover" give Classes="card".
            var userClasses = string.Join(" ", classed.Classes.Where(c => !c.StartsWith(':')));
            if (userClasses.Length > 0) tag += $" Classes=\"{userClasses}\"";
        }
        // With children, only the opening tag is produced, so the caller's text is not closed.
        return tag + (line.HasChildren ? ">" : " />");
    }

    private Control BuildRightPane()
    {
        var tabs = new TabControl { Padding = new Thickness(0, 4, 0, 0) };
        _propertiesTabs = tabs;
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13.0),
                new Setter(Layoutable.MinHeightProperty, 30.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 4)),
            },
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Properties",
            Content = BuildPropertiesPane(),
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Layout",
            Content = _layoutTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Styles",
            Content = _stylesTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "3D",
            Content = _view3DTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Timeline",
            Content = _timelineTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Problems",
            Content = _problemsTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Logs",
            Content = _logsTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Session",
            Content = _sessionTab,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Variants",
            Content = _variantsTab,
        });
        // The MCP Server tab is only in the set while the server runs (see SyncMcpTabPresence).
        _mcpTabItem = new TabItem
        {
            Header = "MCP Server",
            Content = _mcpTab,
        };
        McpServer.Changed += OnMcpServerChanged;
        // Synced once here, because the server may already be running before any Changed event
        // arrives.
        SyncMcpTabPresence();

        // Open on a requested tab (AVA_DEVTOOLS_TAB, case-insensitive header match).
        // Unset, the Properties default holds.
        var wanted = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_TAB");
        // Unset or empty leaves the TabControl's default selection, which is the first tab.
        if (!string.IsNullOrEmpty(wanted))
        {
            // The loop does not stop at the first match, so the last matching header wins.
            // Non-string headers never match. The MCP tab matches only if the server was running
            // when the sync above ran.
            foreach (var item in tabs.Items)
                if (item is TabItem t
                    && string.Equals(t.Header as string, wanted, StringComparison.OrdinalIgnoreCase))
                    tabs.SelectedItem = t;
        }

        return tabs;
    }

    /// <summary>
    /// Posted so the Items change runs on the UI thread that owns the TabControl, whichever thread
    /// raises Changed.
    /// </summary>
    private void OnMcpServerChanged() =>
        Dispatcher.UIThread.Post(SyncMcpTabPresence);

    internal void SyncMcpTabPresence()
    {
        // Returns early when BuildRightPane has not run yet, since both fields are still null
        // then.
        if (_propertiesTabs is not { } tabs || _mcpTabItem is not { } mcpTab) return;
        var contains = tabs.Items.Contains(mcpTab);
        if (McpServer.IsRunning)
        {
            if (!contains) tabs.Items.Add(mcpTab);
            return;
        }
        if (!contains) return;
        var wasSelected = ReferenceEquals(tabs.SelectedItem, mcpTab);
        tabs.Items.Remove(mcpTab);
        // Without this, the selection would point at a removed item. Index 0 is the first tab
        // added, Properties.
        if (wasSelected) tabs.SelectedIndex = 0;
    }

    private Button BuildOverlaysButton()
    {
        var panel = new StackPanel { Margin = new Thickness(4), Spacing = 4 };
        foreach (var flag in new[] { RendererDebugOverlays.Fps, RendererDebugOverlays.LayoutTimeGraph, RendererDebugOverlays.RenderTimeGraph, RendererDebugOverlays.DirtyRects })
        {
            var checkBox = new CheckBox { Content = flag.ToString(), FontSize = 12, MinHeight = 24 };
            checkBox.IsCheckedChanged += (_, _) => SetOverlay(flag, checkBox.IsChecked == true);
            panel.Children.Add(checkBox);
        }
        panel.Children.Add(BuildTabOrderOverlayItem());
        var button = new Button
        {
            // The icon opens the overlay controls (FPS, graphs, dirty rects) — tooltip says so
            // rather than just repeating what the icon already shows.
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    Icons.Get("overlays", null, 14),
                    new TextBlock { Text = "▾", FontSize = 9, VerticalAlignment = VerticalAlignment.Center },
                },
            },
            Padding = new Thickness(7, 5),
            Flyout = new Flyout { Content = panel },
        };
        ToolTip.SetTip(button, "Overlays drawn over the app — FPS, layout/render time graphs, dirty rects, tab order");
        _overlaysButton = button;
        return button;
    }

    private void SetOverlay(RendererDebugOverlays flag, bool enabled)
    {
        foreach (var topLevel in _scope.TopLevels)
        {
            var diagnostics = topLevel.RendererDiagnostics;
            // OR adds this flag and AND-NOT clears it, leaving the other overlay bits as they
            // were. Only top levels in scope at the time of the click are changed.
            diagnostics.DebugOverlays = enabled
                ? diagnostics.DebugOverlays | flag
                : diagnostics.DebugOverlays & ~flag;
        }
    }

    private Control BuildPropertiesPane()
    {
        var filterBox = new TextBox
        {
            PlaceholderText = "Filter properties…",
            Margin = new Thickness(0, 0, 0, 6),
        };
        // A null Text becomes an empty filter, which the view model receives as "no filter".
        filterBox.TextChanged += (_, _) => _viewModel.FilterText = filterBox.Text ?? "";
        DockPanel.SetDock(filterBox, Dock.Top);

        var headerGrid = BuildRowGrid(
            HeaderCell("Property"),
            HeaderCell("Value"),
            HeaderCell("Source", tooltip: "Where the value comes from:  ∅ default · ✏\uFE0F set locally · 🎨 style · 🎨! style trigger · ⧉ template · ⇡ inherited · ▶ animation"),
            HeaderCell("Type"));
        // Assigned only after the header's own BuildRowGrid call, so on the first build the header
        // does not bind its widths to anything. Every later BuildRowGrid call binds its columns to
        // this grid.
        _propertiesHeaderGrid = headerGrid;
        headerGrid.ColumnDefinitions[0].MinWidth = 90;
        headerGrid.ColumnDefinitions[2].MinWidth = 120;
        headerGrid.ColumnDefinitions[4].MinWidth = 34;
        headerGrid.ColumnDefinitions[6].MinWidth = 56;
        // Splitters between the columns — list rows bind their column widths to the
        // header's (see BuildRowGrid).
        foreach (var col in new[] { 1, 3, 5 })
        {
            // A Transparent background, unlike a null one, makes the whole splitter column
            // hit-testable, so it can be grabbed.
            var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, Background = Avalonia.Media.Brushes.Transparent };
            Grid.SetColumn(splitter, col);
            headerGrid.Children.Add(splitter);
        }
        headerGrid.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(headerGrid, Dock.Top);

        var listBox = new ItemsControl
        {
            ItemsSource = _viewModel.Properties,
            ItemTemplate = new FuncDataTemplate<object>((item, _) => item switch
            {
                PropertyGroupHeader group => BuildGroupHeader(group),
                ShowMoreRow more => BuildShowMoreRow(more),
                PropertyEntryViewModel entry => BuildPropertyRow(entry),
                _ => new Panel(),
            }, supportsRecycling: false),
        };
        _propertiesList = listBox;

        var scrollViewer = new ScrollViewer { Content = listBox };

        var panel = new DockPanel { Margin = new Thickness(6, 0, 0, 6) };
        panel.Children.Add(filterBox);
        panel.Children.Add(headerGrid);
        panel.Children.Add(scrollViewer);
        return panel;
    }

    private Grid BuildRowGrid(params Control[] cells)
    {
        // Four cells: property | value | source | type, in seven column defs.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(RowColumns) };
        // Cells beyond the number of slots are dropped, and with fewer cells the remaining slots
        // stay empty.
        for (var i = 0; i < cells.Length && i < s_rowCellSlots.Length; i++)
        {
            Grid.SetColumn(cells[i], s_rowCellSlots[i]);
            grid.Children.Add(cells[i]);
        }
        // List rows follow the header's column widths, so its splitters resize every row.
        if (_propertiesHeaderGrid is { } header)
        {
            // Only Width is bound, not MinWidth. Dragging a header splitter resizes every list
            // row, and each row keeps the MinWidth of its own column definitions.
            foreach (var slot in s_rowCellSlots)
                ((AvaloniaObject)grid.ColumnDefinitions[slot]).Bind(ColumnDefinition.WidthProperty,
                    header.ColumnDefinitions[slot].GetObservable(ColumnDefinition.WidthProperty));
        }
        return grid;
    }
}
