/*
 * Shows captured log entries in a filtered, scrolling list, with controls that pause capture, set
 * the minimum level, filter by area and by message or source text, and clear the buffer. The
 * constructor installs the capture hook and subscribes to LogCapture.Added. Entries arriving on
 * any thread go into a bounded pending queue, which one posted Background flush drains onto the UI
 * thread. Any filter change clears the displayed lines and rebuilds them from a fresh snapshot.
 * Dispose unsubscribes from Added, which stops further entries reaching this tab.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Styling;

namespace AvaDevTools;

/// <summary>
/// The Logs tab: a virtualized view of the captured log buffer with pause/clear,
/// a level filter, and area/search text filters. Incoming entries are queued under a lock
/// and appended to the view on the UI thread.
/// </summary>
sealed class LogsTab : DockPanel, IDisposable
{
    /// <summary>
    /// Caps the visible list: when a 2001st line is appended, the oldest is removed, so at most
    /// 2000 remain.
    /// </summary>
    const int DisplayCapacity = 2000;

    readonly ObservableCollection<string> _lines = new();
    readonly ComboBox _levelCombo;
    readonly TextBox _areaBox;
    readonly TextBox _searchBox;
    /// <summary>
    /// Keeps one delegate instance so Dispose removes exactly the handler that was added.
    /// </summary>
    readonly Action<LogEntry> _onAdded;
    readonly object _pendingLock = new();
    readonly List<LogEntry> _pending = new();
    /// <summary>
    /// Bounds the queue between flushes: with 4001 entries queued, the oldest one is removed and
    /// the newest 4000 are kept.
    /// </summary>
    const int PendingCapacity = 4000;
    /// <summary>
    /// Guarded by _pendingLock; true from the moment a flush is posted until it runs, so only one
    /// post is outstanding at a time.
    /// </summary>
    bool _flushScheduled;

    public LogsTab()
    {
        LogCapture.Install();

        var pauseButton = new ToggleButton
        {
            Content = "Pause",
            FontSize = 12,
            Padding = new Thickness(8, 2),
            IsChecked = !LogCapture.CaptureEnabled,
        };
        pauseButton.IsCheckedChanged += (_, _) =>
        {
            // A null IsChecked counts as unchecked, which leaves capture enabled.
            LogCapture.CaptureEnabled = !(pauseButton.IsChecked ?? false);
            pauseButton.Content = pauseButton.IsChecked == true ? "Resume" : "Pause";
        };

        _levelCombo = new ComboBox
        {
            ItemsSource = Enum.GetValues<LogEventLevel>(),
            SelectedItem = LogCapture.CaptureLevel,
            FontSize = 12,
        };
        _levelCombo.SelectionChanged += (_, _) =>
        {
            // The chosen level is also pushed to LogCapture as its capture level, not only used as
            // a view filter.
            if (_levelCombo.SelectedItem is LogEventLevel l) LogCapture.CaptureLevel = l;
            Rebuild();
        };

        _areaBox = new TextBox { PlaceholderText = "Area", Width = 90, FontSize = 12 };
        _areaBox.TextChanged += (_, _) => Rebuild();
        _searchBox = new TextBox { PlaceholderText = "Search…", Width = 160, FontSize = 12 };
        _searchBox.TextChanged += (_, _) => Rebuild();

        var clearButton = new Button
        {
            Content = "Clear",
            FontSize = 12,
            Padding = new Thickness(8, 2),
        };
        // Empties both the shared capture buffer and this view's lines.
        clearButton.Click += (_, _) => { LogCapture.Clear(); _lines.Clear(); };

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 4),
            Children =
            {
                pauseButton,
                _levelCombo,
                _areaBox,
                _searchBox,
                clearButton,
            },
        };
        DockPanel.SetDock(toolbar, Dock.Top);

        var list = new ListBox
        {
            ItemsSource = _lines,
            FontSize = 11,
            ItemTemplate = new FuncDataTemplate<string>((_, _) => new TextBlock
            {
                FontSize = 11,
                FontFamily = Palette.Mono,
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("."),
            }, true),
            Styles =
            {
                new Style(x => x.OfType<ListBoxItem>())
                {
                    // Gives each row a minimum height of 20 and horizontal padding of 6.
                    Setters = { new Setter(MinHeightProperty, 20.0), new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0)) },
                },
            },
        };

        Children.Add(toolbar);
        Children.Add(list);

        _onAdded = OnEntryAdded;
        LogCapture.Added += _onAdded;
        Rebuild();
    }

    public void Dispose() => LogCapture.Added -= _onAdded;

    // Entries can arrive on any thread, and `_lines` is an ObservableCollection without
    // thread safety. We just enqueue here; a single Background post drains the queue on
    // the UI thread, so every mutation of `_lines` is serialized there.
    void OnEntryAdded(LogEntry entry)
    {
        lock (_pendingLock)
        {
            _pending.Add(entry);
            if (_pending.Count > PendingCapacity)
                _pending.RemoveRange(0, _pending.Count - PendingCapacity);
            // When a flush is already posted, the new entry is picked up by that flush. The post
            // itself happens outside the lock.
            if (_flushScheduled) return;
            _flushScheduled = true;
        }
        Dispatcher.UIThread.Post(FlushPending, DispatcherPriority.Background);
    }

    void FlushPending()
    {
        LogEntry[] batch;
        lock (_pendingLock)
        {
            // Copying and clearing under the lock lets producers keep enqueuing while the batch is
            // appended without the lock held.
            batch = _pending.ToArray();
            _pending.Clear();
            // Because the flag is reset under the same lock, any entry added after this point
            // schedules a new flush.
            _flushScheduled = false;
        }
        // Filters are read at flush time, so entries queued before a filter change are judged by
        // the new filter.
        foreach (var entry in batch)
            if (Passes(entry)) Append(entry.Display);
    }

    void Rebuild()
    {
        _lines.Clear();
        var snapshot = LogCapture.Snapshot();
        // Queued entries already in the snapshot are dropped so the pending flush does not list
        // them a second time.
        var shown = new HashSet<LogEntry>(snapshot, ReferenceEqualityComparer.Instance);
        // The reference-equality set removes only these same entry objects, not separate entries
        // with equal content.
        lock (_pendingLock)
            _pending.RemoveAll(shown.Contains);
        foreach (var entry in snapshot)
            if (Passes(entry)) Append(entry.Display);
    }

    void Append(string line)
    {
        _lines.Add(line);
        // Lines are added one at a time, so removing a single line at index 0 keeps the count at
        // the cap and drops the oldest.
        if (_lines.Count > DisplayCapacity)
            _lines.RemoveAt(0);
    }

    bool Passes(LogEntry entry)
    {
        // Hides entries below the selected level; for example, with Warning selected, Information
        // entries fail. With no selection, there is no level filter.
        if (_levelCombo.SelectedItem is LogEventLevel min && entry.Level < min) return false;
        var area = _areaBox.Text?.Trim() ?? "";
        // Blank or whitespace text means no area filter. Otherwise the match is a case-insensitive
        // substring, so "lay" matches "Layout".
        if (area.Length > 0 && !entry.Area.Contains(area, StringComparison.OrdinalIgnoreCase)) return false;
        var search = _searchBox.Text?.Trim() ?? "";
        // An entry passes the search if either its message or its source contains the text.
        if (search.Length > 0 && !entry.Message.Contains(search, StringComparison.OrdinalIgnoreCase)
            && !entry.Source.Contains(search, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
