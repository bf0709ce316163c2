/*
 * Builds the Timeline tab, which shows a live, filterable feed of what observed elements and view
 * models do: routed events, property changes, notifications, focus moves, binding errors, slow
 * frames or layout passes, and injected input. A TimelineCapture records the entries and raises
 * Added, and those calls may arrive off the UI thread. OnEntryAdded queues them under a lock and
 * posts one background FlushPending at a time, which filters each entry through the lane toggles
 * and search text before appending it. Changing a lane or the search text calls Rebuild, which
 * re-reads the capture's snapshot instead of the rows already shown. Each row opens a flyout whose
 * detail view is built from the entry's lane when the flyout opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// A Grid with three rows: the toolbar, the watch strip and the feed. It owns its TimelineCapture
/// and PerfCapture, so Dispose must run to detach their handlers and release them.
/// </summary>
internal sealed class TimelineTab : Grid, IDisposable
{
    /// <summary>Events checked by the Common preset — handlers for what a user does in a working app
    /// versus the long tail of layout, rendering and settings.</summary>
    internal static readonly HashSet<string> CommonEvents = new()
    {
        "Button.Click",
        "MenuItem.Click",
        "InputElement.PointerPressed",
        "InputElement.PointerReleased",
        "InputElement.KeyDown",
        "InputElement.KeyUp",
        "InputElement.TextInput",
        "InputElement.GotFocus",
        "InputElement.LostFocus",
        "InputElement.Tapped",
        "InputElement.DoubleTapped",
        "Gestures.Tapped",
        "Gestures.DoubleTapped",
        "SelectingItemsControl.SelectionChanged",
    };

    /// <summary>
    /// One brush per lane. The same brush colours the lane's toggle glyph in the toolbar and the
    /// icon on each of its rows.
    /// </summary>
    private static readonly IBrush s_eventBrush = new SolidColorBrush(Color.FromRgb(0x7f, 0xa7, 0xff));
    private static readonly IBrush s_propertyBrush = new SolidColorBrush(Color.FromRgb(0x6f, 0xcf, 0x97));
    private static readonly IBrush s_notifyBrush = new SolidColorBrush(Color.FromRgb(0xc7, 0x9b, 0xff));
    private static readonly IBrush s_focusBrush = new SolidColorBrush(Color.FromRgb(0xe8, 0xc8, 0x6f));
    private static readonly IBrush s_causeBrush = new SolidColorBrush(Color.FromRgb(0xe8, 0x9b, 0x6f));
    private static readonly IBrush s_perfBrush = new SolidColorBrush(Color.FromRgb(0x9b, 0xc7, 0xe8));
    private static readonly IBrush s_inputBrush = new SolidColorBrush(Color.FromRgb(0xb4, 0x7c, 0xff));

    /// <summary>
    /// Upper bound on rows kept in the feed. Append drops the oldest row once a new one pushes the
    /// count past this.
    /// </summary>
    private const int DisplayCapacity = 2000;
    /// <summary>
    /// Upper bound on entries waiting for the next flush. It is larger than the feed, so a burst
    /// between flushes can still fill the feed entirely. For example, if 4500 entries arrive before
    /// a flush, the oldest 500 are dropped, and the feed keeps at most the last 2000 of the
    /// remainder that pass the filters.
    /// </summary>
    private const int PendingCapacity = 4000;

    private readonly InspectionScope _scope;
    private readonly TimelineCapture _capture;
    private readonly Action<Visual> _revealInTree;
    private readonly Action<INotifyPropertyChanged> _observeNotify;
    /// <summary>
    /// The rows the ListBox shows. Only the UI thread touches this, from FlushPending, Rebuild,
    /// Append and the Clear button.
    /// </summary>
    private readonly ObservableCollection<TimelineEntry> _rows = [];
    /// <summary>
    /// Guards both _pending and _flushScheduled. OnEntryAdded can run on any thread, while the
    /// flush and Rebuild run on the UI thread.
    /// </summary>
    private readonly object _pendingLock = new();
    private readonly List<TimelineEntry> _pending = [];
    /// <summary>
    /// The subset of _allEvents shown in the events picker under its filter box. The items are the
    /// same EventToggle objects, so checked state survives any filter change.
    /// </summary>
    private readonly ObservableCollection<EventToggle> _visibleEvents = [];
    private readonly List<EventToggle> _allEvents;
    private readonly Button _eventsButton;
    private readonly ToggleButton _laneEvents;
    private readonly ToggleButton _laneProperties;
    private readonly ToggleButton _laneNotifies;
    private readonly ToggleButton _laneFocus;
    private readonly ToggleButton _laneErrors;
    private readonly ToggleButton _lanePerf;
    private readonly ToggleButton _laneInput;
    private readonly TextBox _searchBox;
    private readonly ToggleButton _perfButton;
    private readonly PerfCapture _perf = new();
    private readonly Sparkline _sparkline = new();
    /// <summary>
    /// Set while a sparkline update is posted and not yet run. Further samples arriving in that
    /// window are dropped.
    /// </summary>
    private bool _sparkScheduled;
    private readonly CheckBox _causeCheck;
    private readonly ToggleButton _breakButton;
    private readonly WrapPanel _watchPanel;
    /// <summary>
    /// True from the moment a flush is posted until FlushPending takes its batch. This keeps at
    /// most one flush queued, however many entries arrive.
    /// </summary>
    private bool _flushScheduled;
    /// <summary>
    /// Time of the last row appended to the feed, used to compute the gap shown before the next
    /// row. It is null after a clear or rebuild, so the first row afterwards gets no gap marker.
    /// </summary>
    private DateTime? _lastRowTime;

    public TimelineTab(InspectionScope scope, Action<Visual> revealInTree)
    {
        _scope = scope;
        _revealInTree = revealInTree;
        _capture = new TimelineCapture(scope);
        // Entries can arrive from other threads. OnEntryAdded only queues them and leaves every UI
        // work to the dispatcher.
        _capture.Added += OnEntryAdded;
        _capture.WatchlistChanged += RefreshWatchStrip;
        // Handed to every inspect link in the details views, so an object opened from a row can
        // itself be added to the watchlist.
        _observeNotify = source => _capture.ObserveNotify(source);

        // Every routed event the toolkit has registered, sorted by its display name.
        _allEvents = RoutedEventRegistry.Instance.GetAllRegistered()
            .OrderBy(e => e.OwnerType.Name + "." + e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => new EventToggle(this, e))
            .ToList();

        // Toolbar and watch strip size to their content. The feed takes whatever height remains.
        RowDefinitions = new RowDefinitions("Auto,Auto,*");

        var pauseButton = new ToggleButton { Content = "Pause", FontSize = 12, Padding = new Thickness(8, 2) };
        pauseButton.IsCheckedChanged += (_, _) =>
        {
            // Pausing is left to the capture. Rows already shown stay, and nothing new is queued
            // while paused.
            _capture.Paused = pauseButton.IsChecked == true;
            pauseButton.Content = pauseButton.IsChecked == true ? "Resume" : "Pause";
        };

        var clearButton = new Button { Content = "Clear", FontSize = 12, Padding = new Thickness(8, 2) };
        clearButton.Click += (_, _) =>
        {
            // Clears the capture's history as well as the feed, so a later lane toggle or search
            // cannot bring the old rows back through Rebuild. Resetting _lastRowTime keeps the
            // first new row from showing a gap measured against a cleared one.
            _capture.Clear();
            _rows.Clear();
            _lastRowTime = null;
        };

        _eventsButton = new Button { Content = "Events ▾", FontSize = 12, Padding = new Thickness(8, 2) };
        // The picker is built once, up front. It is also what fills _visibleEvents for the first
        // time.
        _eventsButton.Flyout = BuildEventsPicker();
        ToolTip.SetTip(_eventsButton, "Choose which routed events to observe (captured from observed elements' subtrees)");

        _laneEvents = LaneToggle("⚡", s_eventBrush, "Routed events");
        _laneProperties = LaneToggle("◆", s_propertyBrush, "Property changes");
        _laneNotifies = LaneToggle("↻", s_notifyBrush, "View-model notifies");
        _laneFocus = LaneToggle("◉", s_focusBrush, "Focus changes (always captured)");
        _laneErrors = LaneToggle("⚠", DetailUi.ErrorBrush, "Binding errors");
        _lanePerf = LaneToggle("▂", s_perfBrush, "Slow frames and layout passes (needs Perf on)");
        _laneInput = LaneToggle("⌁", s_inputBrush, "Input injected by an agent over MCP (always captured)");

        foreach (var lane in new[] { _laneEvents, _laneProperties, _laneNotifies, _laneFocus, _laneErrors, _lanePerf, _laneInput })
            lane.IsCheckedChanged += (_, _) => Rebuild();

        var noisyCheck = new CheckBox { Content = "Noisy", FontSize = 12, MinHeight = 0 };
        ToolTip.SetTip(noisyCheck, "Include high-frequency properties (Bounds, TransformedBounds, IsPointerOver, …)");
        noisyCheck.IsCheckedChanged += (_, _) => _capture.IncludeNoisy = noisyCheck.IsChecked == true;

        _causeCheck = new CheckBox { Content = "Cause", FontSize = 12, MinHeight = 0 };
        ToolTip.SetTip(
            _causeCheck,
            "Record the call stack behind every captured row — reproduce once, then read who did it, with each frame opening in your editor");
        _causeCheck.IsCheckedChanged += (_, _) => _capture.CaptureCause = _causeCheck.IsChecked == true;

        bool debuggerAttached = System.Diagnostics.Debugger.IsAttached;
        // Arming this switch is only possible when a debugger is attached at the moment the tab is
        // built. It stays disabled for the tab's lifetime otherwise, because the flag is read only
        // here.
        _breakButton = new ToggleButton { Content = "Break next", FontSize = 12, Padding = new Thickness(8, 2), MinHeight = 0, IsEnabled = debuggerAttached };
        ToolTip.SetTip(
            _breakButton,
            debuggerAttached
                ? "Stop in your debugger on the next change to a watched element or view model, on the stack that caused it. Fires once, then disarms itself."
                : "Attach a debugger to arm this — it stops the app on the next watched change. Cause records the same stack without stopping anything.");
        _breakButton.IsCheckedChanged += (_, _) =>
        {
            // The red foreground marks the armed state. Clearing it sets Foreground to null, which
            // returns to the theme's colour.
            _capture.BreakOnNextChange = _breakButton.IsChecked == true;
            _breakButton.Foreground = _breakButton.IsChecked == true ? DetailUi.ErrorBrush : null;
        };
        // The capture can disarm itself after firing, so it reports that change back to keep the
        // switch truthful.
        _capture.BreakArmedChanged += OnBreakArmedChanged;

        _perfButton = new ToggleButton { Content = "Perf", FontSize = 12, Padding = new Thickness(8, 2), MinHeight = 0 };
        ToolTip.SetTip(
            _perfButton,
            "Measure frame cadence and layout passes, and file the slow ones into the feed beside what the app was doing. "
            + "While on, the render loop keeps ticking — an idle app will not fully idle.");
        _perfButton.IsCheckedChanged += (_, _) => SetPerfRunning(_perfButton.IsChecked == true);
        _perf.Slow += OnPerfSlow;
        _perf.Sampled += OnPerfSampled;
        // Hidden until Perf is turned on. SetPerfRunning shows it and hides it again.
        _sparkline.IsVisible = false;
        ToolTip.SetTip(_sparkline, "Recent frame intervals; the dashed line is the budget this display is keeping, the marks are frames that overran it.");

        _searchBox = new TextBox { PlaceholderText = "Filter…", Width = 150, FontSize = 12 };
        // Every keystroke triggers a full Rebuild against the capture's snapshot.
        _searchBox.TextChanged += (_, _) => Rebuild();

        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 4, Margin = new Thickness(0, 4) };
        foreach (var control in new Control[]
        {
            pauseButton, clearButton, _eventsButton,
            _laneEvents, _laneProperties, _laneNotifies, _laneFocus, _laneErrors, _lanePerf, _laneInput,
            noisyCheck, _causeCheck, _breakButton, _perfButton, _sparkline,
            _searchBox,
        })
        {
            // Controls of different heights, such as checkboxes, buttons and the text box, line up
            // on a shared centre within each wrapped line.
            control.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(control);
        }

        Place(toolbar, 0);

        _watchPanel = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 4 };
        var watchBar = new Border
        {
            Background = Palette.ToolbarBg,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 5),
            Margin = new Thickness(0, 0, 0, 4),
            Child = _watchPanel,
        };
        Place(watchBar, 1);
        // Fills the strip once at startup. After that it is rebuilt only when the capture raises
        // WatchlistChanged.
        RefreshWatchStrip();

        var list = new ListBox
        {
            ItemsSource = _rows,
            FontSize = 11,
            ItemTemplate = new FuncDataTemplate<TimelineEntry>((entry, _) => entry is null ? null : BuildRow(entry)),
        };
        // Shrinks the default ListBoxItem height and padding so dense feeds stay compact. This
        // style applies only to this list.
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(MinHeightProperty, 20d), new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0)) },
        });
        Place(list, 2);
    }

    public void Dispose()
    {
        // Handlers are detached before the captures are disposed, so no late Added, Slow or
        // Sampled callback reaches a tab that is being torn down.
        _capture.Added -= OnEntryAdded;
        _capture.WatchlistChanged -= RefreshWatchStrip;
        _capture.BreakArmedChanged -= OnBreakArmedChanged;
        _perf.Slow -= OnPerfSlow;
        _perf.Sampled -= OnPerfSampled;
        _perf.Dispose();
        _capture.Dispose();
    }

    /// <summary>The break fired once by itself (or a capture behind this switch ended its observation),
    /// so the switch is now lying about what the app will do on the next change.</summary>
    private void OnBreakArmedChanged() => Dispatcher.UIThread.Post(() => { _breakButton.IsChecked = _capture.BreakOnNextChange; });

    private void SetPerfRunning(bool running)
    {
        if (running)
        {
            // Measurement covers every top level in the inspected scope. Checking the Perf lane
            // makes sure the slow samples it files are not hidden by a lane left off, and that
            // triggers a Rebuild if the lane was unchecked.
            _perf.Start(_scope.TopLevels);
            _lanePerf.IsChecked = true;
            if (!_perf.LayoutTimingAvailable)
            {
                // The tooltip is changed only in this case and is never restored. Once layout
                // timing is found unavailable, the button keeps saying so for the tab's lifetime.
                ToolTip.SetTip(_perfButton, "Measuring frame cadence. Layout-pass timing is unavailable on this Avalonia build — frames only.");
            }
        }
        else
        {
            _perf.Stop();
        }
        _sparkline.IsVisible = running;
        if (!running)
        {
            // Emptying the sparkline with a zero budget means a later restart does not briefly
            // show stale intervals.
            _sparkline.Update([], 0);
        }
    }

    private void OnPerfSlow(PerfEvent perf)
    {
        // The slow sample goes through the capture rather than straight into the feed, so it gets
        // the same pause, buffering and filtering as every other entry.
        _capture.PublishPerf(perf);
    }

    /// <summary>Capped at the UI thread's pace — a frame every ~16 ms rebuilding ~2000 marks would
    /// spend more time laying out than rendering, which is to say measuring the measurer.</summary>
    private void OnPerfSampled()
    {
        if (_sparkScheduled)
        {
            return;
        }
        // The flag is set before posting, so samples arriving while the update is queued return
        // early instead of queuing more work.
        _sparkScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            _sparkScheduled = false;
            // Checked when the post runs rather than when it was queued, because Perf may have
            // been switched off in between.
            if (_sparkline.IsVisible)
            {
                _sparkline.Update(_perf.Snapshot(), _perf.BudgetMs());
            }
        }, DispatcherPriority.Background);
    }

    /// <returns><c>true</c> if <paramref name="element"/> was added to the observation set (it was not
    /// already observed).</returns>
    public bool ObserveElement(AvaloniaObject element)
    {
        // The capture reports false for an element that was already observed. In that case no
        // preset is applied, even if no events are chosen.
        var added = _capture.ObserveElement(element);
        // First observation with nothing chosen yet: default to a sensible subset rather than
        // hooking every routed event on every element for this window's lifetime.
        if (added && _capture.ObservedEventCount == 0)
        {
            // This goes through the toggles rather than the capture, so the picker's checkboxes
            // and the Events button's count match the events actually hooked.
            SetEventsChecked(t => CommonEvents.Contains(t.Display));
        }
        return added;
    }

    /// <summary>
    /// Unlike ObserveElement, this never applies an event preset, because view-model notifications
    /// do not depend on routed-event choices.
    /// </summary>
    public bool ObserveNotify(INotifyPropertyChanged source) => _capture.ObserveNotify(source);

    internal TimelineCapture Capture => _capture;

    internal int RowCount => _rows.Count;

    internal CheckBox CauseToggle => _causeCheck;

    internal ToggleButton BreakToggle => _breakButton;

    internal ToggleButton PerfToggle => _perfButton;
    internal PerfCapture Perf => _perf;
    internal Sparkline Spark => _sparkline;

    /// <summary>
    /// Exposes the private row builder so a row can be checked without a ListBox realising it.
    /// </summary>
    internal Control BuildRowForTest(TimelineEntry entry) => BuildRow(entry);

    internal Control BuildDetailsForTest(TimelineEntry entry) => BuildDetails(entry);

    /// <summary>Every event the toolkit has registered, as a flyout of checkboxes with a filter box
    /// and Common/None presets. Choices take effect immediately.</summary>
    private Flyout BuildEventsPicker()
    {
        var filterBox = new TextBox { PlaceholderText = "Filter events…", FontSize = 12 };
        // A cleared text box can report null Text, so null is treated as an empty filter.
        filterBox.TextChanged += (_, _) => ApplyEventFilter(filterBox.Text ?? String.Empty);

        var commonButton = new Button { Content = "Common", FontSize = 12, Padding = new Thickness(8, 2) };
        // The same preset ObserveElement applies on first observation. Display strings are matched
        // exactly against CommonEvents.
        commonButton.Click += (_, _) => SetEventsChecked(t => CommonEvents.Contains(t.Display));
        var noneButton = new Button { Content = "None", FontSize = 12, Padding = new Thickness(8, 2) };
        // Unchecks every event, including ones hidden by the filter box.
        noneButton.Click += (_, _) => SetEventsChecked(_ => false);
        var presets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { commonButton, noneButton } };

        var eventsList = new ListBox
        {
            ItemsSource = _visibleEvents,
            FontSize = 12,
            Height = 280,
            ItemTemplate = new FuncDataTemplate<EventToggle>((_, _) => new CheckBox
            {
                FontSize = 12,
                MinHeight = 22,
                [!ToggleButton.IsCheckedProperty] = new Binding(nameof(EventToggle.IsChecked)) { Mode = BindingMode.TwoWay },
                [!ContentControl.ContentProperty] = new Binding(nameof(EventToggle.Display)),
            }, true),
        };
        eventsList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(MinHeightProperty, 24d), new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0)) },
        });

        // Fills the visible list with every event before the flyout is first opened.
        ApplyEventFilter(String.Empty);

        var content = new StackPanel { Spacing = 6, Width = 320 };
        content.Children.Add(filterBox);
        content.Children.Add(presets);
        content.Children.Add(eventsList);

        return new Flyout { Placement = PlacementMode.Bottom, Content = content };
    }

    private void ApplyEventFilter(string filter)
    {
        // Whitespace-only input counts as empty and shows every event.
        filter = filter.Trim();
        _visibleEvents.Clear();
        foreach (var toggle in _allEvents)
        {
            // Case-insensitive substring match on "Owner.Event". For example, "click" matches both
            // Button.Click and MenuItem.Click.
            if (filter.Length == 0 || toggle.Display.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                _visibleEvents.Add(toggle);
            }
        }
    }

    /// <summary>Affects every registered event, not just the ones currently visible through the
    /// filter box — filtering is a view concern, not a bulk-operation boundary.</summary>
    private void SetEventsChecked(Func<EventToggle, bool> shouldCheck)
    {
        foreach (var toggle in _allEvents)
        {
            // Each toggle calls OnEventToggle only when its value actually changes, so applying a
            // preset touches just the events whose state differs.
            toggle.IsChecked = shouldCheck(toggle);
        }
    }

    private void OnEventToggle(EventToggle toggle)
    {
        // Updates the capture first, so the count shown on the button reflects the capture's own
        // record, for example "Events · 3 ▾".
        _capture.SetEventObserved(toggle.Event, toggle.IsChecked);
        var count = _capture.ObservedEventCount;
        _eventsButton.Content = count == 0 ? "Events ▾" : $"Events · {count} ▾";
    }

    /// <summary>The watchlist made visible — every element hooked for routed events and every object
    /// hooked for notifications, each with an unwatch ✕. Rebuilt wholesale, which only happens when the
    /// watchlist itself changes; a feed clear or lane toggle that rebuilds the rows leaves this alone.</summary>
    private void RefreshWatchStrip()
    {
        // The strip is rebuilt wholesale. Chips are not matched against the watchlist one by one.
        _watchPanel.Children.Clear();

        _watchPanel.Children.Add(new TextBlock
        {
            Text = "Watching",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Iterates over a copy of the capture's collection instead of enumerating it directly.
        foreach (var element in _capture.ObservedElements.ToList())
        {
            _watchPanel.Children.Add(WatchChip(
                "▤",
                TimelineCapture.Describe(element),
                "Properties of this element · routed events from its subtree",
                () => _capture.ForgetElement(element)));
        }

        foreach (var source in _capture.ObservedNotifySources.ToList())
        {
            _watchPanel.Children.Add(WatchChip(
                "{}",
                source.GetType().Name,
                $"{source.GetType().FullName} · PropertyChanged notifications",
                () => _capture.ForgetNotify(source)));
        }

        // The hint shows only when both sets are empty. The whole-app button after it is added in
        // every case.
        if (_capture.ObservedElements.Count == 0 && _capture.ObservedNotifySources.Count == 0)
        {
            _watchPanel.Children.Add(new TextBlock
            {
                Text = "nothing yet — right-click a tree element → Observe in Timeline, or",
                FontSize = 11,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var applicationButton = new Button
        {
            Content = _scope.IsAppRooted ? "＋ whole app" : "＋ whole window",
            FontSize = 11,
            Padding = new Thickness(6, 1),
            MinHeight = 0,
            Background = Brushes.Transparent,
            Foreground = Palette.AccentSoft,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(
            applicationButton,
            _scope.IsAppRooted
                ? "Observe the application itself — every window, including ones opened later"
                : "Observe the inspected window itself — its subtree covers every routed event");
        // Goes through ObserveElement, so with no events chosen yet, the Common preset is applied
        // here too.
        applicationButton.Click += (_, _) => ObserveElement(_scope.TreeRoot);
        _watchPanel.Children.Add(applicationButton);
    }

    /// <summary>
    /// One watchlist chip: an icon, a monospace label and an ✕ that runs remove. The tooltip goes
    /// on the whole chip, so hovering anywhere on it explains what is being watched.
    /// </summary>
    private Control WatchChip(string icon, string label, string tooltip, Action remove)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        row.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.Accent,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var removeButton = new Button
        {
            Content = "✕",
            FontSize = 9,
            Padding = new Thickness(3, 0),
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(removeButton, "Stop observing");
        removeButton.Click += (_, _) => remove();
        row.Children.Add(removeButton);

        var chip = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x26, 0x2a, 0x33)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3a, 0x3d, 0x47)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 1),
            Child = row,
        };
        ToolTip.SetTip(chip, tooltip);
        return chip;
    }

    private void OnEntryAdded(TimelineEntry entry)
    {
        lock (_pendingLock)
        {
            _pending.Add(entry);
            // Drops the oldest queued entries first. Only the newest PendingCapacity entries
            // survive to the next flush.
            if (_pending.Count > PendingCapacity)
            {
                _pending.RemoveRange(0, _pending.Count - PendingCapacity);
            }

            // A flush is already queued and will pick up this entry, so another post is not
            // needed.
            if (_flushScheduled)
            {
                return;
            }
            _flushScheduled = true;
        }

        // Posted outside the lock. Background priority lets input and rendering run ahead of feed
        // updates, and one flush then handles all entries that arrived in between.
        Dispatcher.UIThread.Post(FlushPending, DispatcherPriority.Background);
    }

    private void FlushPending()
    {
        TimelineEntry[] batch;
        lock (_pendingLock)
        {
            // Copying and clearing under the lock hands the batch off in one step. Entries added
            // afterwards go into the now-empty list and schedule a new flush, because the flag is
            // cleared in the same locked block.
            batch = _pending.ToArray();
            _pending.Clear();
            _flushScheduled = false;
        }

        foreach (var entry in batch)
        {
            // Filters are applied when the batch is flushed, not when entries arrive. A lane
            // toggled while entries are queued therefore affects them too.
            if (Passes(entry))
            {
                Append(entry);
            }
        }
    }

    /// <summary>Re-filters the observable buffer against the current lane toggles and search box —
    /// called when either changes, without losing captured history.</summary>
    private void Rebuild()
    {
        _rows.Clear();
        // Gaps are recomputed from scratch, so they measure between rows that pass the new filter
        // rather than the old one.
        _lastRowTime = null;

        // Taken as a list because it is read twice: once for the reference set and once for
        // appending.
        var snapshot = _capture.Snapshot().ToList();
        // Queued entries already in the snapshot are dropped so the pending flush does not list
        // them a second time.
        var shown = new HashSet<TimelineEntry>(snapshot, ReferenceEqualityComparer.Instance);
        lock (_pendingLock)
        {
            // Entries still queued but missing from the snapshot stay in _pending, and the
            // already-scheduled flush appends them after these rows.
            _pending.RemoveAll(shown.Contains);
        }

        foreach (var entry in snapshot)
        {
            if (Passes(entry))
            {
                // Append enforces DisplayCapacity. When the snapshot holds more passing entries
                // than that, only the last 2000 remain.
                Append(entry);
            }
        }
    }

    private void Append(TimelineEntry entry)
    {
        // The gap is written onto the entry itself, so the row template can read it. Clamping at
        // zero covers an entry timed earlier than the previous row. For example, a previous row at
        // …:01.200 and this one at …:03.700 give 2.5, and BuildRow then shows "+2.5 s" above it.
        entry.GapSeconds = (_lastRowTime is { } last)
            ? Math.Max(0, (entry.Time - last).TotalSeconds)
            : 0;
        _lastRowTime = entry.Time;

        // GapSeconds is set before the add, so the template sees the value whenever it builds the
        // row.
        _rows.Add(entry);
        if (_rows.Count > DisplayCapacity)
        {
            // Only one row can be over capacity, because each call adds exactly one.
            _rows.RemoveAt(0);
        }
    }

    /// <summary>Whether an entry survives the current lane toggles and filter text.</summary>
    private bool Passes(TimelineEntry entry)
    {
        // Any lane not listed here, including errors, is governed by the Errors toggle.
        var laneAllowed = entry.Lane switch
        {
            TimelineLane.Event => _laneEvents.IsChecked == true,
            TimelineLane.Property => _laneProperties.IsChecked == true,
            TimelineLane.Notify => _laneNotifies.IsChecked == true,
            TimelineLane.Focus => _laneFocus.IsChecked == true,
            TimelineLane.Perf => _lanePerf.IsChecked == true,
            TimelineLane.Input => _laneInput.IsChecked == true,
            _ => _laneErrors.IsChecked == true,
        };
        if (!laneAllowed)
        {
            return false;
        }

        // Read from the box at every call. An empty or whitespace-only filter passes everything
        // the lanes allow.
        var filter = _searchBox.Text?.Trim() ?? string.Empty;
        return filter.Length == 0
            || entry.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || entry.Detail.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || entry.SubjectLabel.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private Control BuildRow(TimelineEntry entry)
    {
        // The glyphs and brushes match the lane toggles in the toolbar, and the default branch
        // again stands for errors.
        var (icon, color) = entry.Lane switch
        {
            TimelineLane.Event => ("⚡", s_eventBrush),
            TimelineLane.Property => ("◆", s_propertyBrush),
            TimelineLane.Notify => ("↻", s_notifyBrush),
            TimelineLane.Focus => ("◉", s_focusBrush),
            TimelineLane.Perf => ("▂", s_perfBrush),
            TimelineLane.Input => ("⌁", s_inputBrush),
            _ => ("⚠", DetailUi.ErrorBrush),
        };

        var inline = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    // Shows time of day with milliseconds only. Rows from different days would
                    // look alike.
                    Text = entry.Time.ToString("HH:mm:ss.fff"),
                    FontSize = 10,
                    FontFamily = Palette.Mono,
                    Foreground = Palette.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock { Text = icon, FontSize = 11, Foreground = color, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock
                {
                    Text = entry.Title,
                    FontSize = 11,
                    FontFamily = Palette.Mono,
                    Foreground = Palette.TextPrimary,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Only property and notify rows name their subject inline. Other lanes already carry it in
        // their title or detail.
        if (entry.Lane == TimelineLane.Property || entry.Lane == TimelineLane.Notify)
        {
            inline.Children.Add(new TextBlock
            {
                Text = entry.SubjectLabel,
                FontSize = 10,
                FontFamily = Palette.Mono,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        if (entry.Detail.Length > 0)
        {
            inline.Children.Add(new TextBlock
            {
                Text = entry.Detail,
                FontSize = 11,
                FontFamily = Palette.Mono,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        // Shown whenever the capture linked this row to another entry's title. The arrow is
        // coloured with the notify brush.
        if (entry.CausedByTitle is { } cause)
        {
            inline.Children.Add(new TextBlock
            {
                Text = "↞ " + cause,
                FontSize = 10,
                FontFamily = Palette.Mono,
                Foreground = s_notifyBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        // Shown only when cause capture found at least one frame of the app's own code.
        if (TopFrame(entry) is { } caused)
        {
            var mark = new TextBlock
            {
                Text = "⟲ " + caused.Display,
                FontSize = 10,
                FontFamily = Palette.Mono,
                Foreground = s_causeBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(mark, caused.Display + " is the first of the app's own frames on the stack that led here");
            inline.Children.Add(mark);
        }

        var button = new Button
        {
            Content = inline,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };

        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        // Details are built on every opening rather than once. Live readings such as the current
        // notify value, the binding walk and whether objects were collected are therefore fresh
        // each time, and rows that are never opened cost nothing.
        flyout.Opening += (_, _) => flyout.Content = BuildDetails(entry);
        button.Flyout = flyout;

        // Gaps under one second get no marker. Rows within the same burst stay tight.
        if (entry.GapSeconds < 1)
        {
            return button;
        }

        // A wall of same-second rows reads as one event; a dim marker between rows makes the
        // rhythm of the session visible.
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = $"⋯  +{entry.GapSeconds:0.0} s",
            FontSize = 9,
            Foreground = Palette.TextSecondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 1),
        });
        stack.Children.Add(button);
        return stack;
    }

    /// <summary>
    /// Mirrors the lane switch in BuildRow, so the default branch again covers error entries.
    /// </summary>
    private Control BuildDetails(TimelineEntry entry) => entry.Lane switch
    {
        TimelineLane.Event => BuildEventDetails(entry),
        TimelineLane.Property => BuildPropertyDetails(entry),
        TimelineLane.Notify => BuildNotifyDetails(entry),
        TimelineLane.Focus => BuildFocusDetails(entry),
        TimelineLane.Perf => BuildPerfDetails(entry),
        TimelineLane.Input => BuildInputDetails(entry),
        _ => BuildErrorDetails(entry),
    };

    /// <summary>One injected event line, with the thing that justifies the lane: the rows that follow
    /// it are not independent activity, they are what the app did because of this. The ownership
    /// boundary is the other half of the sentence — an agent can drive a window it could not otherwise
    /// touch, so the entry has to say so rather than letting the app look tampered with.</summary>
    private Control BuildInputDetails(TimelineEntry entry)
    {
        var panel = DetailUi.DetailPanel(entry.Title);
        panel.Children.Add(new TextBlock
        {
            Text = entry.Detail,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
        });
        panel.Children.Add(DetailUi.Note(
            "Injected over MCP as a real platform event, so everything below it in the feed is its consequence. "
            + "The permission is on the ⚙ card's MCP page — un-tick \"Allow input\" and the next call is refused."));
        return panel;
    }

    /// <summary>What one slow sample looked like — the rows around it in the feed are what the app was
    /// doing while it lasted, which is the whole reason this lane exists rather than being a second
    /// tool that reports a number with nothing to put it next to.</summary>
    private Control BuildPerfDetails(TimelineEntry entry)
    {
        // A perf-lane entry is expected to carry its PerfEvent. The null-forgiving operator means
        // a missing one would throw here.
        var perf = entry.Perf!;
        var panel = DetailUi.DetailPanel(entry.Title);
        panel.Children.Add(DetailUi.DetailRow("Took", $"{perf.Milliseconds:0.##} ms"));
        // A budget of zero or less means the display's frame interval had not been measured yet
        // when the sample was taken.
        panel.Children.Add(DetailUi.DetailRow("Budget", perf.BudgetMs > 0 ? $"{perf.BudgetMs:0.##} ms — the interval this display is actually keeping" : "not established yet"));
        if (perf.Kind == PerfKind.Layout)
        {
            // The pass number applies only to layout samples. Frame samples have no pass count.
            panel.Children.Add(DetailUi.DetailRow("Pass", "#" + perf.Passes));
        }
        panel.Children.Add(DetailUi.Note(perf.Kind == PerfKind.Frame
            ? "The gap between two presented frames overran twice the budget. The rows around this one are what the app was doing while it lasted."
            : "One layout pass took this long to compute. Look above for the change that invalidated it — a size, a template, a collection."));
        return panel;
    }

    private Control BuildEventDetails(TimelineEntry entry)
    {
        var panel = DetailUi.DetailPanel(entry.Title);
        panel.Children.Add(DetailUi.DetailRow("Route", $"{entry.RouteText}{(entry.Handled ? " · handled" : " · not handled")}"));
        panel.Children.Add(DetailUi.DetailRow("Source", SubjectValue(entry)));
        // The args are held by a reference the entry can no longer resolve once they are gone, and
        // then the type name falls back to "(collected)".
        var args = entry.EventArgsRef?.Get();
        panel.Children.Add(DetailUi.DetailRow(
            "Args",
            DetailUi.Inline(DetailUi.Mono(args?.GetType().Name ?? "(collected)"), InstanceInspector.CreateLink(entry.EventArgsRef, _observeNotify, "Inspect event args"))));

        AddRouteChain(panel, entry);
        AddCauseSection(panel, entry);

        return panel;
    }

    private void AddRouteChain(StackPanel panel, TimelineEntry entry)
    {
        // An observed element raised the event: show the route it travelled, with each hop's handlers.
        if (entry.Hops is { Count: > 0 })
        {
            AddObservedRoute(panel, entry);
            return;
        }

        // Fallback for a source that is not under any observed subtree: walk the source's visual
        // parents and name each one.
        if (entry.Subject?.Get() is not Visual source)
        {
            return;
        }

        panel.Children.Add(DetailUi.SectionHeader(entry.RouteText?.Contains("Tunnel") == true ? "Path (↓ tunnel, ↑ bubble)" : "Path (↑ bubble)"));

        var ancestors = new List<Visual>();
        // Walks from the source up to the visual root, so the list reads in bubble order with the
        // source first.
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            ancestors.Add(visual);
        }

        var stack = new StackPanel { Spacing = 1 };
        foreach (var visual in ancestors)
        {
            var button = new Button
            {
                Content = TimelineCapture.Describe(visual),
                FontSize = 11,
                FontFamily = Palette.Mono,
                Foreground = ReferenceEquals(visual, source) ? Palette.TextPrimary : Palette.TextSecondary,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0),
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            ToolTip.SetTip(button, "Select this element in the tree");
            // The element selected in the tree is this visual, held by the closure after the
            // details view is built.
            var captured = visual;
            button.Click += (_, _) => _revealInTree(captured);
            stack.Children.Add(button);
        }

        panel.Children.Add(new ScrollViewer { Content = stack, MaxHeight = 180, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        if (entry.Handled)
        {
            // Without hops, there is no record of which element set Handled, so the note only says
            // that one of them did.
            panel.Children.Add(DetailUi.Note("Handled — a handler on one of these elements set Handled = true."));
        }
    }

    private void AddObservedRoute(StackPanel panel, TimelineEntry entry)
    {
        panel.Children.Add(DetailUi.SectionHeader(entry.RouteText?.Contains("Tunnel") == true
            ? "Route — every element visited, in order (↓ tunnel pass, ↑ bubble pass)"
            : "Route — every element visited, in order (↑ bubble)"));

        var stack = new StackPanel { Spacing = 1 };
        var hops = entry.Hops!;
        // An index loop is used because each hop's position is compared with HandledHopIndex.
        for (var i = 0; i < hops.Count; i++)
        {
            var hop = hops[i];
            var inline = DetailUi.Inline(
                new TextBlock
                {
                    Text = hop.Tunnel ? "↓" : "↑",
                    FontSize = 10,
                    Foreground = Palette.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                });

            // A carrier that has since been collected cannot be selected in the tree — keep the name,
            // drop the affordance, the same way every other dead reference in the tab behaves.
            if (hop.Element?.Get() is Visual visual)
            {
                var button = new Button
                {
                    Content = hop.Label,
                    FontSize = 11,
                    FontFamily = Palette.Mono,
                    Foreground = i == entry.HandledHopIndex ? Palette.TextPrimary : Palette.TextSecondary,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(4, 0),
                    MinHeight = 0,
                };
                ToolTip.SetTip(button, "Select this element in the tree");
                button.Click += (_, _) => _revealInTree(visual);
                inline.Children.Add(button);
            }
            else
            {
                inline.Children.Add(DetailUi.Mono(hop.Label));
            }

            if (i == entry.HandledHopIndex)
            {
                inline.Children.Add(new TextBlock
                {
                    Text = "⚑ set Handled = true",
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = DetailUi.ErrorBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }

            stack.Children.Add(inline);

            if (hop.Handlers is { Count: > 0 } handlers)
            {
                foreach (var handler in handlers)
                {
                    // Handlers are indented under their hop. When the entry has no event, the
                    // tooltip falls back to the words "the event".
                    stack.Children.Add(BuildHandlerRow(handler, entry.Event?.Name ?? "the event", hop.Label));
                }
            }
        }

        panel.Children.Add(new ScrollViewer { Content = stack, MaxHeight = 220, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        // A negative index with Handled set means none of the observed hops marked it. The event
        // arrived already handled.
        if (entry.Handled && entry.HandledHopIndex < 0)
        {
            panel.Children.Add(DetailUi.Note("Handled before the first observed hop — a class handler or the raiser itself."));
        }
    }

    /// <summary>A handler another element subscribed, run by the element the event is travelling
    /// through. When the declaring member can be located in source, a link opens it in the editor.</summary>
    private static Control BuildHandlerRow(HandlerInfo handler, string eventName, string elementLabel)
    {
        // The 22-unit left margin indents handler rows beneath the hop that runs them.
        var row = DetailUi.Inline(
            new TextBlock { Text = "⚡", FontSize = 10, Foreground = s_eventBrush, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = "runs", FontSize = 11, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center },
            DetailUi.Mono(handler.Display));
        row.Margin = new Thickness(22, 0, 0, 0);

        var inClass = handler.DeclaringType?.Name;
        // A method name containing '<' is treated as an inline lambda, so the tooltip names the
        // declaring class instead of a method.
        var lambda = handler.MethodName.Contains('<');
        ToolTip.SetTip(
            row,
            inClass is null
                ? $"A handler subscribed on this {elementLabel} runs when {eventName} reaches it."
                : lambda
                    ? $"When {eventName} reaches this {elementLabel} it invokes an inline (lambda) handler written in the {inClass} class."
                    : $"When {eventName} reaches this {elementLabel} it invokes {handler.MethodName} — a method of the {inClass} class, subscribed on the element via {eventName}=\"{handler.MethodName}\" in {inClass}'s XAML or AddHandler in code.");

        // A link appears only when a declaring type is known and the locator returns a location
        // with a file path. Otherwise the row stays plain text.
        if (handler.DeclaringType is { } declaring
            && CSharpSourceLocator.TryLocateMember(declaring, handler.MethodName) is { FilePath: { } path } location)
        {
            var link = new Button
            {
                Content = location.Display,
                FontSize = 11,
                Foreground = Palette.AccentSoft,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0),
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(link, $"{(lambda ? "Open " + declaring.Name : "Open " + handler.MethodName)} in your editor");
            // The link button itself is passed to EditorLauncher along with the file and line.
            link.Click += (_, _) => EditorLauncher.Open(path, location.Line, link);
            row.Children.Add(link);
        }

        return row;
    }

    /// <summary>The first stack frame that is the app's own code — the line a reader should start from.
    /// <see langword="null"/> when the stack is all framework, which is itself the answer on the row.</summary>
    private static CauseFrame? TopFrame(TimelineEntry entry)
    {
        var stack = entry.CauseStack;
        // Null means cause capture was off for this entry, and empty means it found nothing.
        // Neither produces a row marker.
        if (stack is null || stack.Count == 0)
        {
            return null;
        }
        // The stack is innermost-first, so the first user frame is the app code closest to the
        // change.
        foreach (var frame in stack)
        {
            if (frame.IsUserCode)
            {
                return frame;
            }
        }
        return null;
    }

    private void AddCauseSection(StackPanel panel, TimelineEntry entry)
    {
        var stack = entry.CauseStack;
        // No stack means Cause was off when the entry was captured, so the section is left out
        // entirely rather than suggesting the framework acted alone.
        if (stack is null)
        {
            return;
        }
        // An empty stack here is what the capture recorded when it found no app frames to keep.
        if (stack.Count == 0)
        {
            panel.Children.Add(DetailUi.SectionHeader("Cause"));
            panel.Children.Add(DetailUi.Note(
                "No app code on the stack — the framework made this change on its own (an animation, a layout pass, a style or a binding applying a value)."));
            return;
        }

        panel.Children.Add(DetailUi.SectionHeader("Cause — the stack that led here (innermost first)"));
        var list = new StackPanel { Spacing = 1 };
        foreach (var frame in stack)
        {
            // Every frame is listed, framework frames included. BuildCauseFrameRow dims and
            // indents those.
            list.Children.Add(BuildCauseFrameRow(frame));
        }
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 200, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
    }

    private static Control BuildCauseFrameRow(CauseFrame frame)
    {
        if (!frame.IsUserCode)
        {
            // Collapsed rather than dropped: the run of them between the app's frames is the shape
            // of the dispatch, and an empty gap would hide how much framework work there was.
            var collapsed = new TextBlock { Text = frame.Display, FontSize = 10, Foreground = Palette.TextSecondary };
            // The indent lines framework frames up under the app frames' text, past the ⟲ glyph.
            collapsed.Margin = new Thickness(18, 0, 0, 0);
            ToolTip.SetTip(collapsed, "Framework code the call passed through between the app's own frames.");
            return collapsed;
        }

        var row = DetailUi.Inline(
            new TextBlock { Text = "⟲", FontSize = 10, Foreground = s_causeBrush, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = frame.Display, FontSize = 11, FontFamily = Palette.Mono, Foreground = Palette.TextPrimary,
                            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        // Same locate-then-link pattern as handler rows. Frames whose source cannot be found keep
        // their text without a link.
        if (frame.DeclaringType is { } declaring
            && CSharpSourceLocator.TryLocateMember(declaring, frame.MethodName) is { FilePath: { } path } location)
        {
            // Unlike the handler link, the tooltip always names the frame's display text.
            var link = DetailUi.LinkButton(location.Display, "Open " + frame.Display + " in your editor");
            link.Click += (_, _) => EditorLauncher.Open(path, location.Line, link);
            row.Children.Add(link);
        }
        return row;
    }

    private Control BuildPropertyDetails(TimelineEntry entry)
    {
        // A property-lane entry is expected to carry its AvaloniaProperty. The panel is titled
        // with the property's name rather than the row title.
        var property = entry.Property!;
        var panel = DetailUi.DetailPanel(property.Name);
        panel.Children.Add(DetailUi.DetailRow("Element", SubjectValue(entry)));
        panel.Children.Add(DetailUi.DetailRow("Kind", PropertyKindText(property)));
        // Missing priority or value texts show as empty cells, so the row layout stays the same
        // across entries.
        panel.Children.Add(DetailUi.DetailRow("Priority", entry.PriorityText ?? String.Empty));
        panel.Children.Add(DetailUi.DetailRow("Default", DefaultValueText(entry)));
        panel.Children.Add(DetailUi.DetailRow(
            "Old",
            DetailUi.Inline(DetailUi.Mono(entry.OldValueText ?? String.Empty), InstanceInspector.CreateLink(entry.OldValue, _observeNotify, "Inspect old value"))));
        panel.Children.Add(DetailUi.DetailRow(
            "New",
            DetailUi.Inline(DetailUi.Mono(entry.NewValueText ?? String.Empty), InstanceInspector.CreateLink(entry.NewValue, _observeNotify, "Inspect new value"))));
        if (entry.CausedByTitle is { } cause)
        {
            panel.Children.Add(DetailUi.DetailRow("Cause", new TextBlock { Text = "↞ " + cause, FontSize = 11, FontFamily = Palette.Mono, Foreground = s_notifyBrush, VerticalAlignment = VerticalAlignment.Center }));
        }

        // The binding section is shown only for changes the capture attributed to a binding. It
        // inspects the binding attached now, which may differ from the one that made this change.
        if (entry.ViaBinding)
        {
            AddBindingSection(panel, entry);
        }

        // Cause comes last, below the binding, so the stack sits at the foot of the panel as it
        // does for events.
        AddCauseSection(panel, entry);

        return panel;
    }

    private Control BuildNotifyDetails(TimelineEntry entry)
    {
        var panel = DetailUi.DetailPanel(entry.Title);
        panel.Children.Add(DetailUi.DetailRow(
            "Instance",
            DetailUi.Inline(DetailUi.Mono(entry.SubjectLabel), InstanceInspector.CreateLink(entry.Subject, _observeNotify, "Inspect view model"))));
        panel.Children.Add(DetailUi.DetailRow(
            "Value then",
            DetailUi.Inline(DetailUi.Mono(entry.NewValueText ?? "—"), InstanceInspector.CreateLink(entry.NewValue, _observeNotify, "Inspect value"))));
        panel.Children.Add(DetailUi.DetailRow("Value now", CurrentNotifyValueText(entry)));
        AddCauseSection(panel, entry);

        return panel;
    }

    private Control BuildFocusDetails(TimelineEntry entry)
    {
        var panel = DetailUi.DetailPanel("Focus moved");
        panel.Children.Add(DetailUi.DetailRow(
            "From",
            DetailUi.Inline(DetailUi.Mono(entry.OldValueText ?? "(none)"), InstanceInspector.CreateLink(entry.OldValue, _observeNotify, "Inspect previous owner"))));
        panel.Children.Add(DetailUi.DetailRow(
            "To",
            DetailUi.Inline(DetailUi.Mono(entry.NewValueText ?? entry.SubjectLabel), InstanceInspector.CreateLink(entry.Subject, _observeNotify, "Inspect new owner"))));
        // "Unspecified" is skipped, so the row shows only a navigation method that says something.
        if (entry.RouteText is { Length: > 0 } && entry.RouteText != "Unspecified")
        {
            panel.Children.Add(DetailUi.DetailRow("Via", DetailUi.Mono(entry.RouteText)));
        }

        return panel;
    }

    private Control BuildErrorDetails(TimelineEntry entry)
    {
        var panel = DetailUi.DetailPanel(entry.Title);
        panel.Children.Add(new TextBlock
        {
            Text = entry.Message ?? entry.Detail,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
        });
        return panel;
    }

    /// <summary>Shares the live-inspector code path so a binding inspected here gets the same per-source
    /// lazy expansion, cycle guard and navigation links as the Details tab's — rather than a snapshot
    /// re-reflected just for the timeline.</summary>
    private void AddBindingSection(StackPanel panel, TimelineEntry entry)
    {
        panel.Children.Add(DetailUi.SectionHeader("Binding"));

        // Without the live element, there is nothing to read a binding expression from.
        if (entry.Subject?.Get() is not AvaloniaObject element)
        {
            panel.Children.Add(DetailUi.Note("Element collected — the binding can no longer be examined."));
            return;
        }

        // Reads the expression attached to the property now, not one recorded when the change was
        // captured.
        var raw = BindingInspector.TryGetExpression(element, entry.Property!);
        if (raw is null)
        {
            panel.Children.Add(DetailUi.Note("No binding is currently attached to this property."));
            return;
        }

        var details = BindingInspector.Inspect(raw);
        if (details is null)
        {
            panel.Children.Add(DetailUi.Note("A binding is attached, but its internals could not be read on this Avalonia version."));
            return;
        }

        // Depth 0 marks this as the top of the walk that BindingWalkView renders into the panel.
        BindingWalkView.Render(panel, details, depth: 0, _observeNotify);
    }

    /// <summary>An element being observed almost certainly still has it live in the tree, so select it
    /// there; one kept alive only by the observation map lost its place and falls back to reflection.</summary>
    private Control SubjectValue(TimelineEntry entry)
    {
        var inline = DetailUi.Inline(DetailUi.Mono(entry.SubjectLabel));
        // The reveal button is offered only for a live Visual. The inspect link after it is always
        // added, and it is handed the entry's subject reference whatever that still holds.
        if (entry.Subject?.Get() is Visual visual)
        {
            var reveal = new Button
            {
                Content = "reveal",
                FontSize = 11,
                Foreground = Palette.AccentSoft,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 1),
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(reveal, "Select this element in the tree");
            reveal.Click += (_, _) => _revealInTree(visual);
            inline.Children.Add(reveal);
        }
        inline.Children.Add(InstanceInspector.CreateLink(entry.Subject, _observeNotify, "Inspect element"));
        return inline;
    }

    private string CurrentNotifyValueText(TimelineEntry entry)
    {
        var instance = entry.Subject?.Get();
        if (instance is null)
        {
            return "(instance collected)";
        }

        var notifyName = entry.NotifyProperty;
        // "(all)" stands for a notification that named no single property, so there is no one
        // value to read back.
        if (notifyName is null || notifyName == "(all)")
        {
            return "—";
        }

        try
        {
            // Matched by name on the instance's runtime type. If several public properties share
            // the name, GetProperty throws AmbiguousMatchException, which the catch shows as "⚠
            // AmbiguousMatchException".
            var property = instance.GetType().GetProperty(entry.NotifyProperty!);
            // Indexers are skipped because they cannot be read without index arguments.
            if (property is null || property.GetIndexParameters().Length > 0)
            {
                return "—";
            }
            return DetailUi.Truncate(ValueFormatter.Format(property.GetValue(instance)));
        }
        catch (Exception exception)
        {
            // A getter that throws arrives wrapped in TargetInvocationException. Unwrapping it
            // shows the getter's own exception type instead of the wrapper.
            var inner = exception is System.Reflection.TargetInvocationException tie ? tie.InnerException ?? exception : exception;
            return $"⚠ {inner.GetType().Name}";
        }
    }

    private static string PropertyKindText(AvaloniaProperty property)
    {
        // Attached is tested first, then direct. For example, an inherited attached property owned
        // by TextElement yields "attached · inherits · TextElement".
        var kind = property.IsAttached ? "attached" : property.IsDirect ? "direct" : "styled";
        if (property.Inherits)
        {
            kind += " · inherits";
        }
        if (property.IsReadOnly)
        {
            kind += " · read-only";
        }
        return kind + " · " + property.OwnerType.Name;
    }

    /// <summary>The default is per element instance (Avalonia's style-dictionary consultation goes
    /// through the instance's type), so the live object's metadata is preferred when it still exists.</summary>
    private static string DefaultValueText(TimelineEntry entry)
    {
        var property = entry.Property!;
        // Direct properties are answered with fixed text before any metadata lookup.
        if (property.IsDirect)
        {
            return "(direct property — no metadata default)";
        }

        try
        {
            var owner = entry.Subject?.Get() as AvaloniaObject;
            // The live element's metadata is preferred. Once it is collected, the owner type's
            // metadata is used instead, which can differ from what that element actually had.
            var metadata = owner is not null ? property.GetMetadata(owner) : property.GetMetadata(property.OwnerType);
            // DefaultValue is looked up by name on the metadata's runtime type, because the
            // metadata's declared type does not expose it here.
            var defaultProperty = metadata.GetType().GetProperty("DefaultValue");
            return defaultProperty is null ? "—" : DetailUi.Truncate(ValueFormatter.Format(defaultProperty.GetValue(metadata)));
        }
        catch
        {
            return "—";
        }
    }

    private static ToggleButton LaneToggle(string glyph, IBrush brush, string tooltip)
    {
        var toggle = new ToggleButton
        {
            Content = new TextBlock { Text = glyph, Foreground = brush, FontSize = 12 },
            IsChecked = true,
            Padding = new Thickness(7, 2),
            MinHeight = 0,
        };
        ToolTip.SetTip(toggle, tooltip);
        return toggle;
    }

    private void Place(Control control, int row)
    {
        // Sets the attached Grid.Row on the child before adding it to this grid.
        SetRow(control, row);
        Children.Add(control);
    }

    /// <summary>A routed event registered anywhere in Avalonia, shown as a checkbox that observes
    /// (or stops observing) that event on every observed element — and its visual descendants,
    /// which is the whole subtree covering elements added later.</summary>
    private sealed class EventToggle : ViewModelBase
    {
        /// <summary>
        /// Kept so a change of state can reach the owning tab's OnEventToggle, which keeps the
        /// capture and the button label in step.
        /// </summary>
        private readonly TimelineTab _owner;
        private bool _isChecked;

        public EventToggle(TimelineTab owner, RoutedEvent routedEvent)
        {
            _owner = owner;
            Event = routedEvent;
            // Built in the same "Owner.Event" form as the entries in CommonEvents, which is what
            // lets the presets match by string.
            Display = routedEvent.OwnerType.Name + "." + routedEvent.Name;
        }

        public RoutedEvent Event { get; }

        public string Display { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // OnEventToggle runs only when Set returns true, so assigning the current value
                // again does nothing.
                if (Set(ref _isChecked, value))
                {
                    _owner.OnEventToggle(this);
                }
            }
        }
    }
}
