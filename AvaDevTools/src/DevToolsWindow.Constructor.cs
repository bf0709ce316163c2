using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using AvaDevTools.Hold;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// The overlay DevTools window. Left: a tree switching between the visual, logical and
/// accessibility (AccessKit) trees. Centre: the selected shape drawn at its real size, nested in
/// its ancestors — so the eye lands on the element itself. Right: inspector tabs (Layout, Props,
/// Code, A11y), with Layout expanded by default.
/// </summary>
public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// The window, adapted to what it was opened on — the whole app ("App tree" visible by
    /// default) or a single Window ("App tree" hidden, "<name> tree" visible).
    /// </summary>
    internal DevToolsWindow(InspectionScope scope, DevToolsOptions options)
    {
        _scope = scope;
        _inspectedRoot = scope.PrimaryRoot;
        _options = options;
        _viewModel = new DevToolsViewModel();
        // The first tree row is this root itself (the mode-labeled source chips read
        // "App tree"/"<name> tree").
        _treeDoc = new AvaDevTools.Tree.TreeDocument(scope.TreeRoot, AvaDevTools.Tree.TreeStructureMode.Visual);
        EditorLauncher.EnsureModifierTracking();
        // A null window Title falls back to the root's type name. An empty Title is used as it is.
        Title = scope.IsAppRooted
            ? $"AvaDevTools — {Application.Current?.Name ?? "application"}"
            : $"AvaDevTools — {(_inspectedRoot as Window)?.Title ?? _inspectedRoot.GetType().Name}";
        Width = options.WindowSize.Width;
        Height = options.WindowSize.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Topmost and the pin button's initial IsChecked both come from EffectiveStayOnTop, so
        // they start in agreement.
        Topmost = options.EffectiveStayOnTop;
        DataContext = _viewModel;
        DevToolsTheme.Apply(this);

        _pickButton = new ToggleButton { Content = Icons.Get("pick", null, 14), Padding = new Thickness(7, 5) };
        ToolTip.SetTip(_pickButton, "Pick an element in the app — hover highlights, click selects.\n"
            + "Ctrl+Shift hover inspects any time.");
        _pickButton.IsCheckedChanged += (_, _) => SetPicking(_pickButton.IsChecked == true);
        _holdButton = new ToggleButton { Content = "❄", FontSize = 14, Padding = new Thickness(8, 4) };
        ToolTip.SetTip(_holdButton, "Hold the moment — keep open popups, flyouts and tooltips alive and pin the hovered state.\n"
            + "Click: choose the freeze — Unfreeze, 5/10/30 s or a custom countdown (custom times are remembered).\n"
            + $"Instant: press {options.EffectiveHoldGesture} in the app while the state is on screen. Esc in the app releases.");
        _holdButton.IsCheckedChanged += (_, _) =>
        {
            // Mirrors the arming/held state — a refresh during the hold must keep the button on;
            // an expired arm reads back off; the chooser opens for an unarmed state only. The
            // user-clicked half hasn't used IsChecked yet, so the loop guard is ours.
            if (_syncingHold) return;
            // Writing IsChecked from inside its own IsCheckedChanged handler raises the event
            // again. The flag makes that nested call return at once, so the button settles on the
            // real hold state rather than on whatever the click toggled it to.
            _syncingHold = true;
            _holdButton.IsChecked = _heldRoots.Count > 0 || HoldMoment.IsArming(HoldTarget);
            _syncingHold = false;
            // This runs on every change that isn't a sync write, whether the click turned the
            // button on or off. The button's visible state therefore always comes from the hold
            // bookkeeping and never from the click itself.
            OpenHoldChooser();
        };
        var captureButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    Icons.Get("camera", null, 14),
                    new TextBlock { Text = "▾", FontSize = 9, VerticalAlignment = VerticalAlignment.Center }
                }
            },
            Padding = new Thickness(7, 5)
        };
        ToolTip.SetTip(captureButton,
            "Copy a screenshot of the selected element — or a full report: screenshot + XAML details.\n"
            + "With nothing selected, captures the whole window.");
        captureButton.Click += (_, _) => ShowCaptureMenu(captureButton);
        var refreshButton = new Button { Content = Icons.Get("refresh", null, 14), Padding = new Thickness(7, 5) };
        ToolTip.SetTip(refreshButton, "Refresh the tree");
        refreshButton.Click += (_, _) => RefreshTree();
        // Happening-now cue: a red ● at the camera's top-right corner whenever a hold/live frame
        // has landed — clears on the next manual refresh (RefreshTree hides it).
        _liveDot = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = Palette.Accent,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -2, 0),
            IsVisible = false
        };
        _liveButton = new ToggleButton
        {
            Content = new Panel
            {
                Children =
                {
                    Icons.Get("live", null, 14),
                    _liveDot
                }
            },
            IsChecked = true,
            Padding = new Thickness(7, 5),
            IsVisible = options.EffectiveLiveTree
        };
        _liveButton.IsCheckedChanged += (_, _) =>
        {
            // _liveSync is null when the live tree option is off. In that case this button is also
            // hidden, and this handler does nothing. _syncingLive suppresses the writes made when
            // the button is updated from the sync side.
            if (_syncingLive || _liveSync == null) return;
            _liveSync.Paused = _liveButton.IsChecked != true;
        };
        // SelectedIndex 0 agrees with the TreeStructureMode.Visual document created above, so the
        // combo and the tree start in the same mode.
        _modeCombo = new ComboBox
        {
            ItemsSource = new[] {"Visual tree", "Logical tree", "Accessibility tree"},
            SelectedIndex = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The three strings in ItemsSource must stay in the same order as the Mode values, because
        // SelectedIndex is cast straight to Mode. Index 0 is the Visual tree, which is the mode
        // _treeDoc is built with.
        var modeCombo = _modeCombo; // capture for the handler
        modeCombo.SelectionChanged += (_, _) => SelectMode((Mode) modeCombo.SelectedIndex);

        _highlightButton = new ToggleButton
        {
            Content = Icons.Get("highlight", null, 14),
            IsChecked = true,
            Padding = new Thickness(7, 5)
        };
        ToolTip.SetTip(_highlightButton, "Highlight the selected element in the app");
        // The handler runs for both on and off, leaving UpdateAdorner to decide whether to draw
        // the highlight.
        _highlightButton.IsCheckedChanged += (_, _) => UpdateAdorner();

        // Brand — a single running dot (the "something is inspecting" mark, `design-script.jsx`
        // `Mark`) stands in for the old target-reticle glyph; everything else is unchanged.
        var header = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 7,
            Margin = new Thickness(2, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ellipse { Width = 9, Height = 9, Fill = Palette.Accent, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "AvaDevTools", FontWeight = FontWeight.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center }
            }
        };

        _pinTopButton = new ToggleButton { Content = Icons.Get("pin", null, 13), Padding = new Thickness(7, 5), IsChecked = options.EffectiveStayOnTop };
        ToolTip.SetTip(_pinTopButton, "Keep DevTools on top");
        _pinTopButton.IsCheckedChanged += (_, _) =>
        {
            Topmost = _pinTopButton.IsChecked == true;
            // Every toggle writes the choice back and saves it, so the next DevTools window opens
            // with the same stay-on-top state.
            options.StayOnTop = Topmost;
            options.Save();
        };

        _settingsButton = new Button
        {
            Content = Icons.Get("gear", null, 14),
            Padding = new Thickness(7, 5)
        };
        ToolTip.SetTip(_settingsButton, "Settings — gestures, hold countdown, live tree, update check");
        _settingsButton.Click += (_, _) => OpenSettings(_settingsButton);

        _feedbackButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    Icons.Get("feedback", null, 13),
                    new TextBlock { Text = "Feedback", FontSize = 12, VerticalAlignment = VerticalAlignment.Center }
                }
            },
            Padding = new Thickness(8, 5),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_feedbackButton, "Found a bug or missing a feature? Tell us on the issue tracker.");
        _feedbackButton.Click += (_, _) => SourceInfoHelper.OpenUrl(FeedbackUrl);
        DockPanel.SetDock(_feedbackButton, Dock.Right);

        // Passive until CheckForUpdatesAsync learns a newer release: arrow + tinted label open
        // the flyout, which explains, offers the GitHub link/Retry, and an off-switch.
        _versionArrow = Icons.Get("update", Palette.AccentSoft, 12);
        _versionArrow.IsVisible = false;
        _versionText = new TextBlock
        {
            Text = DevToolsVersion.Current,
            FontSize = 11.5,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge starts non-hit-testable, so the hover and click handlers below cannot fire
        // until it is made hit-testable. Both handlers also do nothing while _updateFlyout is
        // null.
        _versionBadge = new Button
        {
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                Children = { _versionArrow, _versionText }
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 5),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The version string here must match the badge text above.
        ToolTip.SetTip(_versionBadge, "AvaDevTools " + DevToolsVersion.Current);
        _versionBadge.PointerEntered += (_, _) => _updateFlyout?.ShowAt(_versionBadge);
        _versionBadge.Click += (_, _) => _updateFlyout?.ShowAt(_versionBadge);
        static Border ToolbarSeparator() => new()
        {
            Width = 1,
            Height = 18,
            Background = Palette.PanelBorder,
            Margin = new Thickness(2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(_versionBadge, Dock.Right);
        // DockPanel docks its children in the order they are added, and the last child fills what
        // is left. The feedback button therefore takes the far right, the version badge sits just
        // left of it, and the toolbar StackPanel gets the remaining width.
        var toolbar = new Border
        {
            Background = Palette.ToolbarBg,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6),
            Child = new DockPanel
            {
                Children =
                {
                    _feedbackButton,
                    _versionBadge,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            header,
                            _pickButton,
                            _holdButton,
                            captureButton,
                            ToolbarSeparator(),
                            _liveButton,
                            refreshButton,
                            modeCombo,
                            ToolbarSeparator(),
                            _highlightButton,
                            BuildOverlaysButton(),
                            ToolbarSeparator(),
                            _pinTopButton,
                            _settingsButton
                        }
                    }
                }
            }
        };
        DockPanel.SetDock(toolbar, Dock.Top);

        var statusText = new TextBlock
        {
            FontSize = 11,
            Foreground = Palette.TextSecondary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("StatusText")
        };
        _focusStatusChip = new Button
        {
            Content = "—",
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.AccentSoft,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(_focusStatusChip, "The app's focused element — click to select it in the tree");
        _focusStatusChip.Click += (_, _) =>
        {
            // Focus is held through a WeakReference. If the element has been collected, or nothing
            // was focused, the click does nothing.
            if (_appFocused?.TryGetTarget(out var visual) == true) SelectVisual(visual);
        };
        _followFocusToggle = new ToggleButton
        {
            Content = "follow",
            FontSize = 10,
            Padding = new Thickness(6, 1),
            MinHeight = 0,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_followFocusToggle, "Follow focus — select the focused element in the tree and ring it in the app");
        _followFocusToggle.IsCheckedChanged += (_, _) =>
        {
            if (_followFocusToggle.IsChecked == true)
            {
                // Switching follow on acts immediately on the element that currently has focus
                // instead of waiting for the next focus change. Switching it off only removes the
                // ring and leaves the tree selection where it is.
                if (_appFocused?.TryGetTarget(out var visual) == true)
                {
                    SelectVisual(visual);
                    UpdateFocusRing(visual);
                }
            }
            else
            {
                RemoveFocusRing();
            }
        };
        var focusBar = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(12, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = "Focus:", FontSize = 11, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center },
                _focusStatusChip,
                _followFocusToggle
            }
        };
        DockPanel.SetDock(focusBar, Dock.Right);
        // Same DockPanel rule: focusBar is docked right and added first, so statusText fills the
        // rest and trims with an ellipsis instead of pushing the focus chip off-screen.
        var status = DevToolsTheme.Panel(new DockPanel { Children = { focusBar, statusText } }, new Thickness(10, 5));
        status.Margin = new Thickness(10, 8, 10, 10);
        DockPanel.SetDock(status, Dock.Bottom);

        _treeView = new AvaDevTools.Tree.TreeEditorView();
        _treeView.Columns.Add(new AvaDevTools.Tree.SizeColumn());
        _treeView.Document = _treeDoc;
        _treeView.SelectedElementChanged += HandleSelection;
        _treeView.LineContextRequested += ShowLineContextMenu;
        _treeView.StepRequested += OnTreeStepRequested;
        _treeView.PlaceholderPickRequested += ShowPlaceholderPicker;
        // Each document reset schedules a refresh of the tracking state against the new rows.
        _treeDoc.Reset += ScheduleTrackingRefresh;
        // Live sync: coalesce runtime structure changes into the tree on-screen in
        // place — EffectiveLiveTree = the Options gate too (off: no scan, no tick subscription);
        // the same upkeep the Agent's settle reconciles off, seen.
        if (options.EffectiveLiveTree)
        {
            // The delegate reads _treeDoc.Root every time it is called. It is true only while the
            // document still shows the scope's own tree root, so it turns false once the document
            // has been re-rooted elsewhere.
            _liveSync = new AvaDevTools.Tree.TreeLiveSync(_treeDoc, () => ReferenceEquals(_treeDoc.Root, _scope.TreeRoot));
            _liveSync.StructureChanged += OnLiveStructureChanged;
            _liveSync.StatusChanged += UpdateLiveButton;
            // Called once here so the button reflects the initial sync status before the first
            // StatusChanged arrives.
            UpdateLiveButton();
        }
        // With handledEventsToo false, keys that the tree editor has already handled never reach
        // OnTreeKeyDown.
        _treeView.InputTarget.AddHandler(InputElement.KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        _layoutTab = new LayoutTab
        {
            // The Value source "open in tab" card — Source.cs builds it; LayoutTab mounts it.
            ValueSourceCardBuilder = BuildValueSourceCard,
            NavigateToElement = SelectVisual
        };
        _stylesTab = new StylesTab();
        _view3DTab = new View3DTab(_inspectedRoot, SelectVisual);
        _timelineTab = new TimelineTab(_scope, SelectVisual);
        _resourceExplainer = new ResourceExplainer(DefinitionsForKey, SelectElement);
        // _timelineTab and _resourceExplainer are constructed above. The lambdas handed to
        // ProblemsTab read these fields when they are invoked, so both must exist before anything
        // can report through them.
        _problemsTab = new ProblemsTab(_scope, SelectElement,
            source => _timelineTab.ObserveNotify(source), DefinitionsForKey, (key, focus) => _resourceExplainer.Show(key, focus));
        _logsTab = new LogsTab();
        _mcpTab = new McpTab(_options, () => OpenSettings(_settingsButton, mcpPage: true));
        _sessionTab = new SessionTab(() => _viewModel.SelectedElement, SelectElement);
        _variantsTab = new VariantsTab(_scope, _options, SelectElement,
            findings => _problemsTab.Collector.FileVariantFindings(findings));
        // Now the Collector exists: let the session (and the Agent tools) see what it reports.
        Mcp.DevToolsSession.ShareProblems(_scope, _problemsTab.Collector);

        // Tree panel: search row on top, the editor takes the rest.
        var treePanel = DevToolsTheme.Panel(BuildTreePanel(), new Thickness(4));

        var inspector = DevToolsTheme.Panel(BuildRightPane(), new Thickness(8, 2, 8, 8));

        var splitter = new GridSplitter
        {
            Background = Brushes.Transparent,
            ResizeDirection = GridResizeDirection.Columns
        };

        // The tree takes 2/5 and the inspector 3/5 of whatever width is left after the fixed 8-px
        // splitter column. For a 1000-px grid: 992 to share, giving 396.8 for the tree and 595.2
        // for the inspector.
        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,8,3*"),
            Margin = new Thickness(10, 10, 10, 0)
        };
        Grid.SetColumn(treePanel, 0);
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(inspector, 2);
        mainGrid.Children.Add(treePanel);
        mainGrid.Children.Add(splitter);
        mainGrid.Children.Add(inspector);
        _mainGrid = mainGrid;

        // The Ctrl+K command palette floats over the whole window — one pane, one command list.
        _palette = new CommandPalette(BuildPaletteEntries);
        // The double-tap-CMD resource explainer floats on top of (but outside) the command
        // palette — the two pop-ups never overlap, they're mutually exclusive gestures.
        Content = new Panel
        {
            Children =
            {
                new DockPanel { Children = { toolbar, status, mainGrid } },
                _palette,
                _resourceExplainer
            }
        };

        // Tunnel, so the palette's open-gesture (and Esc) is always seen, from any focused control.
        AddHandler(InputElement.KeyDownEvent, OnDevToolsKeyDown, RoutingStrategies.Tunnel);
        Closed += OnDevToolsClosed;
        // Two subscriptions per root — visibility (für PreviewFeatures) and pointer
        // (Alt+drag over an app window). Window roots come and go via ShowDialog and
        // Show-own-lifetime dialogs while inspected, every root in a multi-window scope —
        // each hooked window is detached when it closes.
        foreach (var topLevel in _scope.TopLevels) HookInspectedRoot(topLevel);
        // These are static events, so they keep a reference to this window for as long as the
        // handlers stay subscribed. Only an app-rooted scope follows windows opening and closing.
        if (_scope.IsAppRooted)
        {
            DevToolsExtensions.AppWindowOpened += OnAppWindowOpened;
            DevToolsExtensions.AppWindowClosed += OnAppWindowClosed;
        }

        // Track whichever element the *app* moves keyboard focus to — a plain reference, no
        // pressed-state handling, so Popup's light-dismiss isn't disturbed (an earlier version
        // subscribed to PointerPressedEvent to learn this, and that's what broke popup/flyout
        // dismissal while DevTools was open).
        _appFocusSubscription = InputElement.GotFocusEvent.RouteFinished.Subscribe(
            new AnonymousObserver<RoutedEventArgs>(OnAppGotFocus));
        // The GotFocus route only reports later focus changes, so the chip is seeded with whatever
        // element already has focus when DevTools opens. It stays "—" if nothing is focused.
        if (_inspectedRoot.FocusManager?.GetFocusedElement() is Visual focused)
        {
            _appFocused = new System.WeakReference<Visual>(focused);
            _focusStatusChip.Content = DescribeElement(focused);
        }

        // Actively "set the moment aside" — one held moment at a time, across windows. Popups
        // open during a hold join the luminous set (they're torn by drags, so the subscription is
        // what re-claims them); releasing reopens captured popups. Released moments are
        // replayed through a fresh capture so the next hold can take them again.
        HoldMoment.Changed += OnHoldChanged;
        RefreshHostHandlers();
        // Tunnel routing lets the hold gesture be seen before any focused control in the DevTools
        // window. Marking it handled stops that control from also acting on the keys.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (_options.EffectiveHoldGesture.Matches(e))
            {
                e.Handled = true;
                ToggleHoldShortcut();
            }
        }, RoutingStrategies.Tunnel);

        // The root node is selected before the held-root sweep below. That sweep calls
        // RevealHeldRoots once, for the first root it adds, because only then does Count become 1.
        // A root that is already present is not added again.
        SelectRootNode();

        // Reopening while a moment is held (say, a refresh while something is frozen) must show
        // the frozen windows — the HoldMoment state is global, this window's bookkeeping is not.
        foreach (var topLevel in _scope.TopLevels)
            if (HoldMoment.IsHeld(topLevel) && _heldRoots.Add(topLevel) && _heldRoots.Count == 1)
                RevealHeldRoots(topLevel);
        // Align the button with the held state found above. The flag makes its handler return
        // before it re-reads state or opens the chooser.
        if (_heldRoots.Count > 0)
        {
            _syncingHold = true;                 // not a user click — don't open the chooser
            _holdButton.IsChecked = true;
            _syncingHold = false;
        }

        // ----- startup scenarios (env vars unset in normal use) -----

        var scenario = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO");
        // Every startup scenario waits for Opened, so it runs against a window that is already
        // shown. Several variables can be set at once, and their handlers fire in the order they
        // are subscribed here.
        if (!string.IsNullOrEmpty(scenario))
        {
            Opened += (_, _) => StartDemoScene(scenario);
        }

        var treeScenario = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_TREE");
        if (!string.IsNullOrEmpty(treeScenario))
        {
            Opened += (_, _) => _ = RunTreeSceneAsync(treeScenario);
        }

        var trackScenario = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_TRACK");
        if (!string.IsNullOrEmpty(trackScenario))
        {
            Opened += (_, _) => RunTrackTabScene(trackScenario);
        }

        // Flags like this one are enabled only by the exact value "1". The path-style variables
        // accept any non-empty value.
        if (Environment.GetEnvironmentVariable("AVA_DEVTOOLS_TREE_TEST") == "1")
        {
            // Background priority ranks below render in Avalonia's dispatcher, so layout and
            // rendering queued by the opening are done before the test runs.
            Opened += (_, _) => Dispatcher.UIThread.Post(RunTreeSelfTest, DispatcherPriority.Background);
        }

#if false // RunTreeUiTest has no body anywhere (see README)
        if (Environment.GetEnvironmentVariable("AVA_DEVTOOLS_UI_TEST") == "1")
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunTreeUiTest(), DispatcherPriority.Background);
        }
#endif

        var replayPath = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_REPLAY");
        if (!string.IsNullOrEmpty(replayPath))
        {
            Opened += (_, _) => _ = SessionRunner.RunAsync(replayPath);
        }

        if (Environment.GetEnvironmentVariable("AVA_DEVTOOLS_TIMELINE_DEMO") == "1")
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(RunTimelineDemo, DispatcherPriority.Background);
        }

        var storyDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_TIMELINE");
        if (!string.IsNullOrEmpty(storyDir))
        {
            Opened += (_, _) => RunTimelineStoryScenario(storyDir);
        }

        var holdStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_HOLD");
        if (!string.IsNullOrEmpty(holdStoryDir))
        {
            Opened += (_, _) => StartHoldStory(holdStoryDir);
        }

        var treeStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_TREE_STORY");
        if (!string.IsNullOrEmpty(treeStoryDir))
        {
            Opened += (_, _) => RunTreeStoryScenario(treeStoryDir);
        }

        var trackStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_TRACK_STORY");
        if (!string.IsNullOrEmpty(trackStoryDir))
        {
            Opened += (_, _) => RunTrackStoryScenario(trackStoryDir);
        }

        var explainStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_EXPLAIN_STORY");
        if (!string.IsNullOrEmpty(explainStoryDir))
        {
            Opened += (_, _) => ExplainStory(explainStoryDir);
        }

        var liveStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_LIVE_STORY");
        if (!string.IsNullOrEmpty(liveStoryDir))
        {
            Opened += (_, _) => RunLiveStory(liveStoryDir);
        }

#if false // its story has no body anywhere (see README)
        var agentStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_AGENT_STORY");
        if (!string.IsNullOrEmpty(agentStoryDir))
        {
            Opened += (_, _) => _ = RunAgentStoryAsync(agentStoryDir);
        }
#endif

#if false // its story has no body anywhere (see README)
        var reproStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_REPRO_STORY");
        if (!string.IsNullOrEmpty(reproStoryDir))
        {
            Opened += (_, _) => _ = RunReproStoryAsync(reproStoryDir);
        }
#endif

#if false // its story has no body anywhere (see README)
        var variantsStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_VARIANTS_STORY");
        if (!string.IsNullOrEmpty(variantsStoryDir))
        {
            Opened += (_, _) => _ = RunVariantsStoryAsync(variantsStoryDir);
        }
#endif

        var orbitDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_3D");
        if (!string.IsNullOrEmpty(orbitDir))
        {
            Opened += (_, _) => RunView3DOrbitScenario(orbitDir);
        }

        var docsShotsDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_DOCS_SHOTS");
        if (!string.IsNullOrEmpty(docsShotsDir))
        {
            Opened += (_, _) => _ = DocsAssets(docsShotsDir);
        }

#if false // its story has no body anywhere (see README)
        var a11yStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_A11Y_STORY");
        if (!string.IsNullOrEmpty(a11yStoryDir))
        {
            Opened += (_, _) => _ = RunA11yStoryAsync(a11yStoryDir);
        }
#endif

        var inputStoryDir = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCENARIO_INPUT_STORY");
        if (!string.IsNullOrEmpty(inputStoryDir))
        {
            Opened += (_, _) => StartInputStory(inputStoryDir);
        }

        var startTab = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_TAB");
        if (!string.IsNullOrEmpty(startTab))
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => SelectTab(startTab!), DispatcherPriority.Background);
        }

        var selectType = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SELECT");
        if (!string.IsNullOrEmpty(selectType))
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => SelectByType(selectType!), DispatcherPriority.Background);
        }

        var treeUi = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_TREE_UI");
        if (!string.IsNullOrEmpty(treeUi))
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => RunTreeUiSteps(treeUi), DispatcherPriority.Background);
        }

        var elementShotPath = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SHOT_ELEMENT");
        if (!string.IsNullOrEmpty(elementShotPath))
        {
            // The bitmap is taken when the posted item runs, not when it is queued. It is queued
            // after the AVA_DEVTOOLS_SELECT item at the same priority, so the selection made there
            // is already in place.
            Opened += (_, _) => Dispatcher.UIThread.Post(
                () => WriteBitmap(ElementScreenshotBitmap(), elementShotPath!),
                DispatcherPriority.Background);
        }

        var screenshotPath = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SCREENSHOT");
        if (!string.IsNullOrEmpty(screenshotPath))
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => CaptureScreenshot(screenshotPath!), DispatcherPriority.Background);
        }

        // The update check starts last, once the version badge and every handler are wired.
        CheckForUpdatesOnOpen();
    }
}
