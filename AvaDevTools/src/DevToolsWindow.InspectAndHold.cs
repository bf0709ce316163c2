using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaDevTools.Hold;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window {
    // The hold popover's content: Unfreeze, the preset countdowns and a custom one.
    internal Control BuildHoldChooser() {
        StackPanel panel = new() {
            Spacing = 2,
            MinWidth = 176,
        };
        // This is evaluated only when the chooser is built, so the Unfreeze state reflects the
        // hold as it was when the popover's content was created.
        bool canUnfreeze = HoldMoment.IsHeld(HoldTarget) || HoldMoment.IsArming(HoldTarget);
        Button unfreezeButton = MenuRowButton("Unfreeze", null);
        unfreezeButton.IsEnabled = canUnfreeze;
        unfreezeButton.Click += (_, _) => {
            _holdFlyout?.Hide();
            HoldMoment.Release(HoldTarget);
        };
        panel.Children.Add(unfreezeButton);
        panel.Children.Add(new Border {
            Height = 1,
            Background = Palette.PanelBorder,
            Margin = new Thickness(0, 3),
        });
        foreach (int seconds in HoldTimePresets.Standard) {
            Button presetButton = MenuRowButton($"Freeze in {seconds} s", null);
            presetButton.Click += (_, _) => ArmHold(seconds);
            panel.Children.Add(presetButton);
        }
        foreach (int seconds in HoldTimePresets.Custom) {
            Button customButton = MenuRowButton($"Freeze in {seconds} s", null);
            customButton.Click += (_, _) => ArmHold(seconds);
            panel.Children.Add(customButton);
        }
        TextBox customBox = new TextBox {
            Text = HoldTimePresets.LastCustom.ToString(),
            Width = 46,
            MinHeight = 20,
            MaxHeight = 20,
            FontSize = 12,
            Padding = new Thickness(6, 1),
        };
        Button customFreezeButton = new() { Content = "Freeze", FontSize = 12, Padding = new Thickness(10, 2) };
        // The Freeze button and Enter both remember the custom time before arming it, so it gets
        // its own row the next time the chooser opens.
        HoldMenuState customState = new() { owner = this, customBox = customBox };
        customFreezeButton.Click += customState.OnCustomClick;
        customBox.KeyDown += customState.OnCustomKeyDown;
        panel.Children.Add(new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Margin = new Thickness(9, 4, 9, 2),
            Children = {
                new TextBlock { Text = "Custom", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                customBox,
                new TextBlock { Text = "s", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                customFreezeButton,
            }
        });
        return panel;
    }
    internal void ArmHold(int seconds) {
        _holdFlyout?.Hide();
        // HoldTarget is read once. Activating the target fires OnAppWindowActivated, which can
        // change _lastActiveAppWindow, so the countdown and the activation must use the same
        // captured window.
        TopLevel target = HoldTarget;
        HoldMoment.ArmCountdown(target, seconds);
        (target as Window)?.Activate();
    }
    internal void ToggleHoldShortcut() {
        if (HoldMoment.IsHeld(HoldTarget) || HoldMoment.IsArming(HoldTarget)) {
            HoldMoment.Release(HoldTarget);
        } else {
            ArmHold(_options.EffectiveHoldCountdownSeconds);
        }
    }

    // A held session's host roots are different TopLevels than the inspected
    // ones, so the inspect handlers there go quiet — attach to the hosts instead.
    // The handlers' sender is the root, so the hit test keys on it directly.
    private void RefreshHostHandlers() {
        // The hosts from the previous call are detached first. Without this, calling it again
        // would add a second copy of each handler to hosts that are still held.
        foreach (InputElement previous in _inspectAttached) {
            previous.RemoveHandler(PointerMovedEvent, OnInspectHoverMoved);
            previous.RemoveHandler(KeyDownEvent, OnInspectHotkey);
        }
        _inspectAttached.Clear();
        foreach (TopLevel ownedTopLevel in _scope.TopLevels) {
            HoldMoment.Session? session = HoldMoment.SessionFor(ownedTopLevel);
            if (session is null) {
                continue;
            }
            foreach (InputElement host in session.HeldHostRoots.OfType<InputElement>()) {
                // Tunnel routing with handled events included lets the inspector see moves and
                // keys before, and even when, the held content handles them.
                host.AddHandler(PointerMovedEvent, OnInspectHoverMoved, RoutingStrategies.Tunnel, true);
                host.AddHandler(KeyDownEvent, OnInspectHotkey, RoutingStrategies.Tunnel, true);
                _inspectAttached.Add(host);
            }
        }
    }

    // The highlight adorner would otherwise be found by the hit test instead of
    // the control beneath it, so the highlight is removed before each test.
    private void OnPickerPointerMoved(object? sender, PointerEventArgs e) {
        RemoveAdorner();
        Visual? under = HitTest(sender, e);
        if (under is not null) {
            AddAdorner(under, PickChipText(under));
        }
    }

    // The press is always handled so the click doesn't fall through to the app.
    // The hit test can come back null (e.g. a Border with a null Background), in
    // which case nothing is selected.
    private void OnPickerPointerPressed(object? sender, PointerPressedEventArgs e) {
        e.Handled = true;
        Visual? picked = HitTest(sender, e);
        _pickButton.IsChecked = false;
        if (picked is not null) {
            SelectVisualCompact(picked);
        }
        // Bring the DevTools window back to the front.
        Activate();
    }

    // The hover chip's naming: TypeName + #Name + compact classes, e.g.
    // 'Grid #OuterGrid .card .busy .mod--nav'.
    private static string PickChipText(Visual visual) {
        string text = visual.GetType().Name;
        if (visual is StyledElement styled) {
            if (styled.Name is { Length: > 0 } elementName) {
                text += " #" + elementName;
            }
            string classes = string.Join(" ",
                styled.Classes.Where(c => !c.StartsWith(':')).Select(c => "." + c));
            if (classes.Length > 0) {
                text += " " + classes;
            }
        }
        return text;
    }

    // Whether 'modifiers' hold the configured hover-inspect chord.
    internal bool InspectChordPressed(KeyModifiers modifiers) =>
        _options.EffectiveInspectModifier switch {
            "off" => false,
            "alt" => modifiers.HasFlag(KeyModifiers.Alt),
            _ when modifiers.HasFlag(KeyModifiers.Control) && modifiers.HasFlag(KeyModifiers.Shift) => true,
            _ => false
        };

    // What the Keys grid shows for the hover inspector's own chord.
    private string InspectChordLabel => _options.EffectiveInspectModifier switch {
        "off" => "hover-inspect off",
        "alt" => "Alt hover",
        _ => "Ctrl+Shift hover"
    };

    // Pointer inspect listens on the inspected root(s) because Avalonia's public
    // hit testing works inside the inspected app tree. With the chord held, moving
    // over an element or pressing one of the chord's keys selects it.

    // Records the root and position of the latest pointer move; with the chord
    // held, inspects what's under the pointer.
    private void OnInspectHoverMoved(object? sender, PointerEventArgs e) {
        // A null sender falls back to the inspected root. The position is taken relative to the
        // same root that is stored, so a later hotkey hit test uses matching coordinates.
        _lastPointerRoot = sender as Visual ?? _inspectedRoot;
        _lastAppPointerPosition = e.GetPosition(_lastPointerRoot);
        if (InspectChordPressed(e.KeyModifiers)) {
            InspectUnderPointer();
        }
    }

    // Key presses arrive on the focused input element, not the pointed-at visual,
    // so this only gates on the modifier keys and the chord and hit tests with
    // whatever the last pointer move recorded.
    private void OnInspectHotkey(object? sender, KeyEventArgs e) {
        // Only presses of Shift, Ctrl or Alt themselves count. Any other key, even with the chord
        // held, returns without selecting.
        if (e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) ||
            !InspectChordPressed(e.KeyModifiers)) {
            return;
        }
        InspectUnderPointer();
    }

    // Hit test at the last recorded pointer position: the input hit test first,
    // then the topmost visible visual at the point that isn't the highlight.
    private void InspectUnderPointer() {
        // While picking, the picker's own handlers own selection, so hover inspect stays out of
        // it.
        if (_picking) {
            return;
        }
        Visual root = _lastPointerRoot ?? _inspectedRoot;
        IInputElement? inputHit = root is IInputElement inputRoot
            ? inputRoot.InputHitTest(_lastAppPointerPosition)
            : null;
        Visual? visualCandidate = inputHit as Visual ??
            root.GetVisualsAt(_lastAppPointerPosition, v => v.IsVisible && v is not HighlightAdorner)
                .FirstOrDefault();
        // Hovering over the already-selected visual returns early, so repeated pointer moves over
        // one element don't reselect it.
        if (visualCandidate is null || ReferenceEquals(_viewModel.SelectedElement, visualCandidate)) {
            return;
        }
        SelectVisualCompact(visualCandidate);
    }

    private Visual? HitTest(object? sender, PointerEventArgs e) {
        Visual root = sender as Visual ?? _inspectedRoot;
        Point point = e.GetPosition(root);
        IInputElement? inputHit = root is IInputElement inputRoot
            ? inputRoot.InputHitTest(point)
            : null;
        return inputHit as Visual ??
            root.GetVisualsAt(point, v => v.IsVisible && v is not HighlightAdorner)
                .FirstOrDefault();
    }

    // Selects a picked visual in the compact tree, widening scope and mode when
    // it isn't reachable, and falls back to a plain selection.
    private void SelectVisualCompact(Visual visual) {
        // A pick ends any focus snapshot.
        _focusSnapshot = null;
        _focusTarget = null;
        TreeLine? line = _treeDoc.RevealCompact(visual, keepUserRoots: true);
        // Not reachable inside the current scope: leave it and retry from the
        // scope's tree root.
        if (line is null && _scopeStack.Count > 0) {
            // Clearing the stack drops the user's narrowed scope. This runs only after the visual
            // couldn't be revealed inside it.
            _scopeStack.Clear();
            _treeDoc.SetRoot(_scope.TreeRoot);
            line = _treeDoc.RevealCompact(visual, keepUserRoots: true);
        }
        // Still not found: switch to the first structure mode and retry.
        if (line is null && _treeDoc.Mode != TreeStructureMode.Visual) {
            _modeCombo.SelectedIndex = 0;
            line = _treeDoc.RevealCompact(visual, keepUserRoots: true);
        }
        // The banner is refreshed even when nothing was found, since the scope or mode may already
        // have changed above.
        UpdateTreeBanner();
        if (line is not null) {
            _treeView.SetSelectedLine(line, true, true);
        } else {
            // If the compact reveal fails on every path, the full SelectElement path is tried,
            // which can also rebuild the tree.
            SelectVisual(visual);
        }
    }
    private void SelectVisual(Visual visual) => SelectElement(visual);

    // Reveals 'element' in the tree and selects its line, widening scope, mode
    // and finally rebuilding the tree when it can't be found.
    private void SelectElement(AvaloniaObject element) {
        TreeLine? line = _treeDoc.Reveal(element);
        // Not reachable inside the current scope: leave it and re-walk from the
        // scope's tree root.
        if (line is null && _scopeStack.Count > 0) {
            _scopeStack.Clear();
            _treeDoc.SetRoot(_scope.TreeRoot);
            UpdateTreeBanner();
            line = _treeDoc.Reveal(element);
        }
        // Not found in the active mode: switch to the first structure mode.
        if (line is null && _treeDoc.Mode != TreeStructureMode.Visual) {
            _modeCombo.SelectedIndex = 0;
            line = _treeDoc.Reveal(element);
        }
        // A rebuild is the last resort. If the element is still not found, the current selection
        // is left unchanged.
        if (line is null) {
            _treeDoc.Rebuild();
            line = _treeDoc.Reveal(element);
        }
        if (line is not null) {
            _treeView.SetSelectedLine(line, true, true);
        }
    }

    private void OnDevToolsClosed(object? sender, EventArgs args) {
        // Closing ends picking.
        _pickButton.IsChecked = false;
        SetPicking(false);
        // The static events are detached first. A static event keeps its handlers' target alive,
        // so leaving them attached would keep this closed window reachable and still called on
        // hold and window changes.
        HoldMoment.Changed -= OnHoldChanged;
        if (_scope.IsAppRooted) {
            DevToolsExtensions.AppWindowOpened -= OnAppWindowOpened;
            DevToolsExtensions.AppWindowClosed -= OnAppWindowClosed;
        }
        // Holds on the inspected roots end with the window.
        foreach (TopLevel ownedTopLevel in _scope.TopLevels) {
            HoldMoment.Release(ownedTopLevel);
        }
        foreach (InputElement host in _inspectAttached) {
            host.RemoveHandler(PointerMovedEvent, OnInspectHoverMoved);
            host.RemoveHandler(KeyDownEvent, OnInspectHotkey);
        }
        _inspectAttached.Clear();
        _trackRefreshTimer?.Stop();
        _tracker?.Dispose();
        _tracker = null!;
        // The set is copied with ToList because UnhookInspectedRoot removes each root from
        // _hookedRoots, and changing a collection while a foreach walks it throws
        // InvalidOperationException.
        foreach (TopLevel root in _hookedRoots.ToList()) {
            UnhookInspectedRoot(root);
        }
        _appFocusSubscription?.Dispose();
        _appFocusSubscription = null;
        _liveSync?.Dispose();
        _liveSync = null!;
        _treeView.DetachLive();
        RemoveAdorner();
        RemoveFocusRing();
        RemoveTabOrderOverlays();
        _viewModel.Detach();
        _layoutTab.SetTarget(null);
        _stylesTab.SetTarget(null);
        _view3DTab.Dispose();
        _timelineTab.Dispose();
        // Sharing is stopped while the collector is still live, before the tab that owns it is
        // disposed.
        DevToolsSession.StopSharingProblems(_problemsTab.Collector);
        _problemsTab.Dispose();
        _logsTab.Dispose();
        _mcpTab.Dispose();
        McpServer.Changed -= OnMcpServerChanged;
        foreach (TopLevel ownedTopLevel in _scope.TopLevels) {
            // Turn off any renderer debug overlays.
            ownedTopLevel.RendererDiagnostics.DebugOverlays = RendererDebugOverlays.None;
        }
    }

    // The window Freeze acts on: the app window the user last activated, or the
    // primary root when there is none or it isn't owned by the scope.
    private TopLevel HoldTarget =>
        _lastActiveAppWindow is { } w && _scope.OwnsTopLevel(w)
            ? w
            : _scope.PrimaryRoot;

    // Attaches the hover/hotkey handlers to an inspected root once.
    private void HookInspectedRoot(TopLevel top) {
        // This is a no-op for a root already hooked, so a window reported as opened more than once
        // gets one handler of each kind.
        if (_hookedRoots.Contains(top)) {
            return;
        }
        _hookedRoots.Add(top);
        top.AddHandler(PointerMovedEvent, OnInspectHoverMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        top.AddHandler(KeyDownEvent, OnInspectHotkey, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Every window this DevToolsWindow inspects tracks the last one the user
        // was actually using.
        if (_scope.IsAppRooted && top is Window w) {
            w.Activated += OnAppWindowActivated;
        }
    }

    private void UnhookInspectedRoot(TopLevel top) {
        // A root that was never hooked is left alone. Removing an Activated handler that was never
        // added (a non-app-rooted scope) is a no-op in C#.
        if (!_hookedRoots.Remove(top)) {
            return;
        }
        top.RemoveHandler(PointerMovedEvent, OnInspectHoverMoved);
        top.RemoveHandler(KeyDownEvent, OnInspectHotkey);
        if (top is Window w) {
            w.Activated -= OnAppWindowActivated;
        }
    }

    // An app window being activated becomes the hold target.
    private void OnAppWindowActivated(object? sender, EventArgs e) =>
        _lastActiveAppWindow = sender as Window;

    private void OnAppWindowOpened(Window window) {
        HookInspectedRoot(window);
        _liveSync?.MarkDirtyExternal(_scope.TreeRoot);
        if (_picking) {
            // The pick handlers are detached before being reattached so the new window gets them
            // and the roots already hooked don't receive them twice.
            DetachPickHandlers();
            AttachPickHandlers();
        }
        ResyncTabOrderOverlay(null);
    }

    private void OnAppWindowClosed(Window window) {
        UnhookInspectedRoot(window);
        ResyncTabOrderOverlay(window);
        // Clearing this makes HoldTarget fall back to the primary root instead of pointing at a
        // closed window.
        if (ReferenceEquals(_lastActiveAppWindow, window)) {
            _lastActiveAppWindow = null;
        }
        // When the last held window closes, the hold button is unchecked
        // without acting on it.
        if (_heldRoots.Remove(window) && _heldRoots.Count == 0) {
            if (_holdButton.IsChecked == true) {
                _syncingHold = true;
                _holdButton.IsChecked = false;
                _syncingHold = false;
            }
        }
        _liveSync?.MarkDirtyExternal(_scope.TreeRoot);
    }

    // Selects an owned top level, unless the current selection already lies in
    // it or in a root it owns.
    internal void RevealTopLevel(TopLevel topLevel) {
        if (!_scope.IsAppRooted || !_scope.OwnsTopLevel(topLevel)) {
            return;
        }
        if (_viewModel.SelectedElement is Visual selectedVisual) {
            // A visual that isn't attached to a top level yields null and falls through to
            // selecting topLevel.
            TopLevel? selectedRoot = TopLevel.GetTopLevel(selectedVisual);
            if (selectedRoot is not null &&
                (ReferenceEquals(selectedRoot, topLevel) ||
                 ReferenceEquals(HoldMoment.OwnerRootOf(selectedRoot), topLevel))) {
                return;
            }
        }
        SelectElement(topLevel);
    }

    // Settings popover — one shared Flyout, content built (or rebuilt) on open.
    // Closing it ends any shortcut capture.
    private void OpenSettings(Control anchor, bool mcpPage = false) {
        if (_settingsFlyout is null) {
            _settingsFlyout = new Flyout {
                Placement = PlacementMode.Bottom,
            };
            // The flyout is created once, so this Closed handler is attached once no matter how
            // often settings open.
            _settingsFlyout.Closed += (_, _) => _captureSettingKey = null;
        }
        if (mcpPage) {
            // Without mcpPage the last shown page is kept across opens.
            _settingsPage = McpSettingsPageIndex;
        }
        // The content is rebuilt on every open, so it reflects current settings rather than those
        // at first open.
        _settingsFlyout.Content = BuildSettingsCard();
        _settingsFlyout.ShowAt(anchor);
    }
}
