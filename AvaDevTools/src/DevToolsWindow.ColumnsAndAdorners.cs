/*
 * Wires the element tree's column headers and their drag-to-resize grips, switches the automation
 * columns in and out, places the highlight and focus-ring adorners on the inspected app's visuals,
 * attaches the pick-mode pointer handlers and reacts to hold changes. The grip fields
 * `_treeColumnGrips`, `_treeGripHot` and `_treeGripDragging` are written by the pointer handlers
 * and read by `RefreshTreeColumnGrips`. `_adorner`/`_adornerLayer` and the focus-ring fields are
 * kept in pairs so each adorner is removed from the layer it was added to. Any change to
 * `_treeView.Columns` has to be followed by `BuildTreeColumnHeaders`, whose grid puts one star
 * column ahead of the tree columns.
 */
using AvaDevTools.Hold;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;
using Avalonia.Input.Platform;
using System.Reflection;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia;
using Avalonia.Collections;
using System;
using System.Linq;
using Avalonia.Data;
using Avalonia.VisualTree;
using Avalonia.Input;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// Routes a new selection to the view model, the Layout and Styles tabs, the 3D view
    /// and the highlight adorner.
    /// </summary>
    void HandleSelection(AvaloniaObject element)
    {
        // The 3D view gets a new root only when the app is rooted and the element resolves to a
        // visual anchor in a top level the scope owns. The root is the held owner root, or the top
        // level itself. Otherwise the 3D view keeps its previous root but still receives the
        // selection, which is null for a non-Visual element.
        _viewModel.SetSelected(element);
        _layoutTab.SetTarget(element);
        _stylesTab.SetTarget(element);
        if (_scope.IsAppRooted && element != null &&
            TreeStructure.VisualAnchorOf(element) is { } anchor &&
            TopLevel.GetTopLevel(anchor) is { } host && _scope.OwnsTopLevel(host))
            _view3DTab.SetRoot(HoldMoment.OwnerRootOf(host) ?? host);
        _view3DTab.SetSelected(element as Visual);
        UpdateAdorner();
    }

    void SelectRootNode()
    {
        // With an empty tree nothing is selected.
        if (_treeDoc.Lines.Count > 0)
            _treeView.SetSelectedLine(_treeDoc.Lines[0], true, true);
    }

    // ---- Tree column headers: ELEMENTS header + auto-column titles ----

    void BuildTreeColumnHeaders()
    {
        // Without a header host there is nowhere to put the grid, so nothing is built or reset.
        if (_treeHeader == null) return;
        // An Avalonia control can have only one parent, so the search box leaves the old grid
        // before it is re-added to the new one.
        if (_treeColumnHeaderGrid != null)
        {
            if (_treeSearchBox != null) _treeColumnHeaderGrid.Children.Remove(_treeSearchBox);
            _treeHeader.Children.Remove(_treeColumnHeaderGrid);
        }
        // Old grips are discarded, so any hot or dragging grip and the tree's active edge are
        // cleared to the same -1 used by `EndTreeColumnDrag`.
        _treeColumnHeaders.Clear();
        _treeColumnGrips.Clear();
        _treeGripHot = null;
        _treeGripDragging = null;
        _treeView.ActiveColumnEdge = -1;

        var header = new Grid { Background = Brushes.Transparent };
        // Column 0 holds the label and the search box. Tree column i lands in header column i + 1,
        // which `ApplyTreeColumnWidth` relies on.
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MinWidth = 70 });

        // The label is shown only while the tree has at most one column.
        _treeElementsLabel = new TextBlock
        {
            Text = "ELEMENTS",
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = _treeView.Columns.Count <= 1
        };

        header.Children.Add(_treeElementsLabel);
        if (_treeSearchBox != null)
        {
            _treeSearchBox.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(_treeSearchBox);
        }

        // The 40 px minimum matches the lower clamp in `ApplyTreeColumnWidth`.
        foreach (var column in _treeView.Columns)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition(
                new GridLength(column.Width, GridUnitType.Pixel)) { MinWidth = 40 });
            int col = header.ColumnDefinitions.Count - 1;

            var title = new TextBlock
            {
                Text = column.Header,
                FontSize = 10,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Padding = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(title, col);
            header.Children.Add(title);
            _treeColumnHeaders.Add(title);

            var rule = new Border
            {
                Width = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2),
                Background = s_treeColumnRule
            };
            // The 7 px hit strip is shifted 3 px left so it straddles its column's left edge. The
            // 1 px rule centred inside it draws the divider.
            var grip = new Border
            {
                Width = 7,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-3, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeWestEast),
                Child = rule
            };
            ToolTip.SetTip(grip, "Drag to set the width of " + column.Header);
            _treeColumnGrips.Add((grip, rule));
            AttachTreeColumnGrip(grip, column);
            Grid.SetColumn(grip, col);
            header.Children.Add(grip);
        }

        // Hovering anywhere on the header switches every idle rule to the hover brush.
        header.GetObservable(IsPointerOverProperty).Subscribe(new AnonymousObserver<bool>(over =>
        {
            _treeHeaderHovered = over;
            RefreshTreeColumnGrips();
        }));
        _treeColumnHeaderGrid = header;
        _treeHeader.Children.Add(header);
        RefreshTreeColumnGrips();
    }

    void RefreshTreeColumnGrips()
    {
        foreach (var (grip, rule) in _treeColumnGrips)
        {
            // A grip being dragged wins over the hovered one, so other grips stay dim during a
            // drag. The active rule widens to 3 px with rounded ends.
            bool active = grip == (_treeGripDragging ?? _treeGripHot);
            rule.Background = active ? Palette.AccentSoft
                : _treeHeaderHovered ? s_treeColumnRuleHover
                : s_treeColumnRule;
            rule.Width = active ? 3 : 1;
            rule.CornerRadius = new CornerRadius(active ? 1.5 : 0);
        }
    }

    void AttachTreeColumnGrip(Border grip, ITreeColumn column)
    {
        // Per-grip drag origin and starting width, shared by the closures below.
        double dragFrom = 0, widthAtPress = 0;
        grip.GetObservable(IsPointerOverProperty).Subscribe(new AnonymousObserver<bool>(over =>
        {
            // Leaving clears the hot grip only if it is still this one, so entering a neighbour
            // first is not undone.
            _treeGripHot = over ? grip : _treeGripHot == grip ? null : _treeGripHot;
            RefreshTreeColumnGrips();
        }));
        grip.PointerPressed += (_, e) =>
        {
            if (_treeColumnHeaderGrid == null) return;
            // Positions are measured against the header grid because the grip itself moves as the
            // width changes.
            dragFrom = e.GetPosition(_treeColumnHeaderGrid).X;
            widthAtPress = column.Width;
            // Capture keeps moves arriving after the pointer leaves the narrow strip.
            e.Pointer.Capture(grip);
            _treeGripDragging = grip;
            _treeView.ActiveColumnEdge = _treeView.Columns.IndexOf(column);
            RefreshTreeColumnGrips();
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!Equals(e.Pointer.Captured, grip) || _treeColumnHeaderGrid == null) return;
            // Moving left widens the column. Pressing at x=300 with width 120 and moving to x=260
            // gives 120 + 40 = 160.
            ApplyTreeColumnWidth(column, widthAtPress + (dragFrom - e.GetPosition(_treeColumnHeaderGrid).X));
        };
        grip.PointerReleased += (_, e) =>
        {
            // Both release and capture loss end the drag. `EndTreeColumnDrag` returns early when
            // no drag is active, so a second call does nothing.
            if (Equals(e.Pointer.Captured, grip))
                e.Pointer.Capture(null);
            EndTreeColumnDrag();
        };
        grip.PointerCaptureLost += (_, _) => EndTreeColumnDrag();
    }

    void EndTreeColumnDrag()
    {
        if (_treeGripDragging == null) return;
        _treeGripDragging = null;
        _treeView.ActiveColumnEdge = -1;
        RefreshTreeColumnGrips();
    }

    void ApplyTreeColumnWidth(ITreeColumn column, double width)
    {
        // The upper bound is the header width minus 140 once the header exceeds 200 px, else 320.
        // For a 500 px header a request of 412.6 rounds to 413 and clamps to 360. The bound never
        // drops below 40.
        double headerWidth = _treeColumnHeaderGrid?.Bounds.Width ?? 0;
        double max = headerWidth > 200
            ? headerWidth - 140
            : 320;
        width = Math.Clamp(Math.Round(width), 40, Math.Max(40, max));
        // Changes under half a pixel skip both the write and the refresh.
        if (Math.Abs(column.Width - width) < 0.5)
            return;
        column.Width = width;

        // Offset by the star column. An unknown column gives IndexOf −1, hence col 0, which the
        // guard rejects.
        int col = 1 + _treeView.Columns.IndexOf(column);
        if (_treeColumnHeaderGrid is { } g && col > 0 && col < g.ColumnDefinitions.Count)
            g.ColumnDefinitions[col].Width = new GridLength(width, GridUnitType.Pixel);
        _treeView.Refresh();
    }

    void ApplyModeColumns()
    {
        // Presence is judged by the name column alone. When mode and presence already agree, the
        // call is a no-op.
        bool wantAutomation = _treeDoc.Mode == TreeStructureMode.Automation;
        bool hasAutomation = _treeView.Columns.Any(c => c is A11yNameColumn);
        if (wantAutomation == hasAutomation)
            return;

        if (wantAutomation)
        {
            _treeView.Columns.Add(_a11yNameColumn);
            _treeView.Columns.Add(_a11yRoleColumn);
            // The pane width is saved only when nothing is saved yet, so repeated toggles cannot
            // overwrite the original with 2.4*.
            if (_mainGrid is Grid g && _treePaneWidthBeforeColumns is null)
            {
                _treePaneWidthBeforeColumns = g.ColumnDefinitions[0].Width;
                g.ColumnDefinitions[0].Width = new GridLength(2.4, GridUnitType.Star);
            }
        }
        else
        {
            _treeView.Columns.RemoveAll(c => c is A11yNameColumn or A11yRoleColumn);
            if (_mainGrid is Grid g2 && _treePaneWidthBeforeColumns is { } w)
            {
                // The saved width is restored once and then forgotten.
                g2.ColumnDefinitions[0].Width = w;
                _treePaneWidthBeforeColumns = null;
            }
        }
        // Headers are rebuilt to match the new column set before the tree redraws.
        BuildTreeColumnHeaders();
        _treeView.Refresh();
    }

    // ---- Highlight adorner ----

    void UpdateAdorner()
    {
        // Removing first keeps at most one highlight adorner. A null IsChecked counts as off.
        RemoveAdorner();
        if (!(_highlightButton.IsChecked ?? false))
            return;
        if (_viewModel.SelectedElement is not { } el)
            return;
        if (TreeStructure.VisualAnchorOf(el) is { } visual)
            AddAdorner(visual);
    }

    void AddAdorner(Visual visual, string? info = null)
    {
        // Top levels and visuals outside the scope's top levels get no highlight. Without an
        // adorner layer `_adorner` stays null.
        if (visual is TopLevel)
            return;
        if (!_scope.OwnsTopLevel(TopLevel.GetTopLevel(visual)))
            return;
        if (AdornerLayer.GetAdornerLayer(visual) is not { } layer)
            return;
        _adorner = new HighlightAdorner(visual) { Info = info };
        AdornerLayer.SetAdornedElement(_adorner, visual);
        // The margin band and the size label lie outside the element, where the layer would clip.
        AdornerLayer.SetIsClipEnabled(_adorner, false);
        layer.Children.Add(_adorner);
        // The layer is remembered so removal targets the layer the adorner was added to.
        _adornerLayer = layer;
    }

    void RemoveAdorner()
    {
        if (_adorner != null)
            _adornerLayer?.Children.Remove(_adorner);
        _adorner = null;
        _adornerLayer = null;
    }

    // ---- Focus follower ----

    void OnAppGotFocus(RoutedEventArgs e)
    {
        // Only focus changes inside the scope's top levels count.
        if (e.Source is not Visual visual)
            return;
        if (!_scope.OwnsTopLevel(TopLevel.GetTopLevel(visual)))
            return;
        // Held weakly so the focused element is not kept alive. The status chip updates even when
        // following is off.
        _appFocused = new WeakReference<Visual>(visual);
        _focusStatusChip.Content = DescribeElement(visual);
        if (_followFocusToggle.IsChecked == true)
        {
            SelectVisual(visual);
            UpdateFocusRing(visual);
        }
    }

    void UpdateFocusRing(Visual focused)
    {
        // At most one ring exists. Top levels and visuals without a layer get none.
        RemoveFocusRing();
        if (focused is TopLevel || AdornerLayer.GetAdornerLayer(focused) is not { } layer)
            return;
        _focusRingAdorner = new FocusRingAdorner();
        AdornerLayer.SetAdornedElement(_focusRingAdorner, focused);
        layer.Children.Add(_focusRingAdorner);
        _focusRingLayer = layer;
        _focusRingTarget = focused;
        // The ring is dropped when its element leaves the tree. `RemoveFocusRing` unsubscribes
        // first, so the handler never stays on an old target.
        focused.DetachedFromVisualTree += OnFocusRingTargetDetached;
    }

    void OnFocusRingTargetDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        RemoveFocusRing();
    }

    void RemoveFocusRing()
    {
        if (_focusRingTarget != null)
            _focusRingTarget.DetachedFromVisualTree -= OnFocusRingTargetDetached;
        _focusRingTarget = null;
        if (_focusRingAdorner != null)
            _focusRingLayer?.Children.Remove(_focusRingAdorner);
        _focusRingAdorner = null;
        _focusRingLayer = null;
    }

    // ---- Pick ----

    void SetPicking(bool picking)
    {
        // Repeated calls with the same value do nothing, so handlers are never attached twice.
        if (_picking == picking)
            return;
        _picking = picking;
        if (picking)
        {
            AttachPickHandlers();
            (HoldTarget as Window)?.Activate();
        }
        else
        {
            DetachPickHandlers();
            // Leaving pick mode redraws the highlight for the current selection.
            UpdateAdorner();
        }
    }

    void AttachPickHandlers()
    {
        // Every scope top level is watched, plus the held host roots of any hold session on it.
        foreach (var root in _scope.TopLevels)
        {
            _pickAttached.Add(root);
            // Held host windows are roots of their own; watch them too.
            if (HoldMoment.SessionFor(root) is { } s)
                _pickAttached.AddRange(s.HeldHostRoots.OfType<InputElement>());
        }
        foreach (var e in _pickAttached)
        {
            // Tunnel routing with handledEventsToo lets the picker see pointer events before, and
            // regardless of, the app's own handlers.
            e.AddHandler(InputElement.PointerMovedEvent, OnPickerPointerMoved,
                RoutingStrategies.Tunnel, handledEventsToo: true);
            e.AddHandler(InputElement.PointerPressedEvent, OnPickerPointerPressed,
                RoutingStrategies.Tunnel, handledEventsToo: true);
        }
    }

    void DetachPickHandlers()
    {
        foreach (var e in _pickAttached)
        {
            e.RemoveHandler(InputElement.PointerMovedEvent, OnPickerPointerMoved);
            e.RemoveHandler(InputElement.PointerPressedEvent, OnPickerPointerPressed);
        }
        // Clearing the list lets a later attach start fresh without duplicates.
        _pickAttached.Clear();
    }

    // ---- Hold ----

    void OnHoldChanged(TopLevel root)
    {
        // Roots no longer held are pruned. `captured` is true only on the first notice of a new
        // hold, so the reveal runs once per hold.
        if (!_scope.OwnsTopLevel(root)) return;
        _heldRoots.RemoveWhere(r => !HoldMoment.IsHeld(r));
        bool captured = HoldMoment.IsHeld(root) && _heldRoots.Add(root);
        // The flag brackets the programmatic update of the toggle.
        _syncingHold = true;
        // The toggle shows as checked while any root is held or this root is arming. During a
        // countdown the seconds left are appended.
        _holdButton.IsChecked = _heldRoots.Count > 0 || HoldMoment.IsArming(root);
        _holdButton.Content = HoldMoment.CountdownSecondsLeft(root) is { } n ? $"❄ {n}…" : "❄";
        _syncingHold = false;
        _treeView.InvalidateAllLines();
        if (captured)
            RevealHeldRoots(root);
        _stylesTab.RefreshPins();
        RefreshHostHandlers();
        // The held host roots may have changed, so the pick handlers are re-attached to the new
        // set.
        if (_picking)
        {
            DetachPickHandlers();
            AttachPickHandlers();
        }
    }

    /// <summary>
    /// Makes a freshly held moment visible: brings the first held host window into view,
    /// or, without host windows, selects the element the moment is about in the Styles tab.
    /// </summary>
    /// <param name="root">The root that just entered a moment.</param>
    void RevealHeldRoots(TopLevel root)
    {
        var session = HoldMoment.SessionFor(root);
        // Revealing applies only to a holding session in Visual mode.
        if (session is not { IsHolding: true }) return;
        if (_treeDoc.Mode != TreeStructureMode.Visual) return;
        var held = session.HeldHostRoots;
        if (held.Count == 0 && session.PinnedElements.Count == 0) return;
        // The tree is rebuilt so held hosts have lines, then `FoldDescendantsWhere` runs from the
        // first line with frozen, pinned or user-type elements as the predicate.
        _treeDoc.Rebuild();
        if (_treeDoc.Lines.Count > 0)
            _treeDoc.FoldDescendantsWhere(_treeDoc.Lines[0],
                el => session.IsFrozen(el) || el is StyledElement s && session.HasPins(s) || TreeDocument.IsUserType(el));
        if (held.Count > 0)
        {
            // The first held host that has a line in the rebuilt tree is scrolled into view.
            var firstHeldLine = held.Select(h => _treeDoc.FindLine(h)).FirstOrDefault(l => l != null);
            if (firstHeldLine != null)
                _treeView.EnsureVisible(firstHeldLine);
        }
        else if (StyleContextTarget(session) is { } target)
        {
            SelectVisual(target);
            SelectTab("Styles");
        }
    }

    /// <summary>
    /// Uses the selected line when it is a non-placeholder Visual, else the first line, else null
    /// on an empty tree.
    /// </summary>
    TreeLine? CaptureTargetLine() =>
        _treeView.SelectedLine is { Kind: not TreeLineKind.Placeholder, Element: Visual } s
            ? s
            : (_treeDoc.Lines.Count > 0 ? _treeDoc.Lines[0] : null);

    /// <summary>
    /// With no target the chooser is an empty panel.
    /// </summary>
    internal Control BuildCaptureChooser()
    {
        var panel = new StackPanel { Spacing = 4, MinWidth = 200 };
        var target = CaptureTargetLine();
        if (target == null)
            return panel;

        panel.Children.Add(new TextBlock
        {
            Text = target.Describe(), FontSize = 11, FontFamily = Palette.Mono,
            Foreground = Palette.TextSecondary, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 260, Margin = new Thickness(1, 0, 1, 2)
        });
        // Both rows act on the target chosen when the panel was built, even if the selection
        // changes later.
        AddCaptureRow(panel, "camera", "Copy screenshot").Click += (_, _) => CapturePngToClipboard(target);
        AddCaptureRow(panel, "report", "Copy report — screenshot + XAML").Click += (_, _) => CaptureReportToClipboard(target);
        return panel;
    }

    /// <summary>
    /// Local resource overrides make the button transparent except for the hover and pressed
    /// brushes, so it reads as a menu row.
    /// </summary>
    static Button MenuRowButton(string label, Control? icon = null)
    {
        var b = new Button
        {
            FontSize = 12,
            Padding = new Thickness(9, 4),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        b.Content = icon == null ? label : new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { icon, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } }
        };
        b.Resources["ButtonBackground"] = Brushes.Transparent;
        b.Resources["ButtonBackgroundPointerOver"] = DevToolsTheme.MenuRowHover;
        b.Resources["ButtonBackgroundPressed"] = DevToolsTheme.MenuRowPressed;
        b.Resources["ButtonBackgroundDisabled"] = Brushes.Transparent;
        b.Resources["ButtonBorderBrush"] = Brushes.Transparent;
        b.Resources["ButtonBorderBrushPointerOver"] = Brushes.Transparent;
        b.Resources["ButtonBorderBrushPressed"] = Brushes.Transparent;
        return b;
    }

    void OpenHoldChooser()
    {
        // The flyout is created once, but its content is rebuilt on every open to reflect the
        // current hold state.
        _holdFlyout ??= new Flyout { Placement = PlacementMode.Bottom };
        _holdFlyout.Content = BuildHoldChooser();
        _holdFlyout.ShowAt(_holdButton);
    }
}
