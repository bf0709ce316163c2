/*
 * Shows a hidden overlay panel with a search box and a result list. Each text change passes the
 * query to the provider function and rebuilds the list from the entries it returns. Key presses on
 * the search box move a wrapping selection or run the selected entry, and clicking a row does the
 * same. `_entries` and `_rows` are rebuilt together so that one index addresses both an entry and
 * its button. Running an entry hides the palette first.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AvaDevTools;

/// <summary>
/// The Ctrl+P overlay: one filterable list over everything the inspector can act on — this window's
/// own actions, plus every embedded inspector's live elements, resources and element actions and the
/// opened element's properties. The arrow keys steer the selection while the text stays focused, so
/// IntelliSense-style navigation works without leaving the search box.
/// </summary>
internal sealed class CommandPalette : Panel
{
    /// <summary>
    /// Only the first 40 entries the provider returns are kept, so any entry ranked lower cannot be
    /// reached until the query narrows.
    /// </summary>
    private const int MaxRows = 40;
    private static readonly IBrush s_selectedBg = new SolidColorBrush(Color.FromArgb(56, 91, 140, 255));

    private readonly Func<string, IReadOnlyList<PaletteEntry>> _provider;
    private readonly TextBox _input;
    private readonly StackPanel _list;
    private readonly List<PaletteEntry> _entries = new();
    private readonly List<Button> _rows = new();
    /// <summary>
    /// -1 means no selection; otherwise it indexes both `_entries` and `_rows`.
    /// </summary>
    private int _selected = -1;

    public CommandPalette(Func<string, IReadOnlyList<PaletteEntry>> provider)
    {
        _provider = provider;
        IsVisible = false;
        Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)); // dim the window behind it

        // Backdrop click dismisses; clicks inside the card land on it.
        PointerPressed += (_, e) => { if (ReferenceEquals(e.Source, this)) Hide(); };

        _input = new TextBox
        {
            PlaceholderText = "Search actions, elements, resources, properties…",
        };
        _input.FontSize = 13;
        _input.TextChanged += (_, _) => Refresh();
        // Tunnel routing lets this handler see keys before the TextBox's own handling; marking
        // them handled keeps the arrows and Enter from acting on the text itself.
        _input.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);

        _list = new StackPanel { Spacing = 1 };

        var card = new Border
        {
            Width = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 60, 0, 0),
            Background = Palette.PanelBg,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    _input,
                    new ScrollViewer { MaxHeight = 420, Content = _list },
                },
            }
        };
        Children.Add(card);
    }

    public void Toggle()
    {
        if (IsVisible) Hide(); else Show();
    }

    public void Show()
    {
        IsVisible = true;
        // The explicit Refresh rebuilds the list even when the text was already empty and setting
        // it raises no TextChanged.
        _input.Text = "";
        Refresh();
        // Focus is posted so it runs on the UI thread after this call returns, once the overlay
        // has been made visible.
        Dispatcher.UIThread.Post(() => _input.Focus());
    }

    public void Hide()
    {
        IsVisible = false;
    }

    internal TextBox Input => _input;

    /// <summary>The result rows, section headers included.</summary>
    internal StackPanel List => _list;

    internal IReadOnlyList<PaletteEntry> Entries => _entries;

    internal int SelectedIndex => _selected;

    internal void MoveSelectionForTest(int delta) => MoveSelection(delta);

    internal void ExecuteSelectedForTest() => ExecuteSelected();

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                ExecuteSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                Hide();
                e.Handled = true;
                break;
        }
    }

    private void Refresh()
    {
        _entries.Clear();
        // A null Text is passed to the provider as an empty query.
        foreach (var entry in _provider(_input.Text ?? ""))
        {
            _entries.Add(entry);
            if (_entries.Count >= MaxRows) break;
        }

        _list.Children.Clear();
        _rows.Clear();

        string? lastCategory = null;
        foreach (var entry in _entries)
        {
            // A header is emitted whenever the category differs from the previous entry's, so
            // categories A, A, B, A give three headers (A, B, A); the provider must group entries
            // by category to get one header each.
            if (entry.Category != lastCategory)
            {
                lastCategory = entry.Category;
                _list.Children.Add(DetailUi.SectionHeader(lastCategory));
            }

            // The row's index is `_rows.Count` before adding, which equals the entry's position in
            // `_entries` because rows are built in entry order.
            var row = BuildRow(entry, _rows.Count);
            _rows.Add(row);
            _list.Children.Add(row);
        }

        if (_entries.Count == 0)
        {
            _list.Children.Add(DetailUi.Note("Nothing matches — actions, elements, resource keys/values and selection properties are searched."));
        }

        // Every refresh resets the selection to the first result, or to none when the list is
        // empty.
        _selected = _entries.Count > 0 ? 0 : -1;
        HighlightSelection();
    }

    private Button BuildRow(PaletteEntry entry, int index)
    {
        var layout = new DockPanel();

        // The hotkey is docked right and added before the left block, because the DockPanel's last
        // child fills the remaining space.
        if (!string.IsNullOrEmpty(entry.Hotkey))
        {
            var hotkey = new TextBlock
            {
                Text = entry.Hotkey,
                FontSize = 10,
                FontFamily = Palette.Mono,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            DockPanel.SetDock(hotkey, Dock.Right);
            layout.Children.Add(hotkey);
        }

        // Left block: kind badge + title + detail.
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var iconSlot = new Panel { Width = 16, Height = 14 };
        // Icon is a factory invoked once per row, so each row gets its own control instance.
        var icon = entry.Icon?.Invoke();
        if (icon != null)
        {
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            iconSlot.Children.Add(icon);
        }
        left.Children.Add(iconSlot);
        left.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 12,
            Foreground = Palette.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (entry.Detail.Length > 0)
        {
            left.Children.Add(new TextBlock
            {
                Text = entry.Detail,
                FontSize = 11,
                FontFamily = Palette.Mono,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });
        }

        layout.Children.Add(left);

        var row = new Button
        {
            Content = layout,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // A click selects the row and then reuses the keyboard path, so clicks and Enter both run
        // the entry the same way.
        row.Click += (_, _) =>
        {
            _selected = index;
            ExecuteSelected();
        };
        return row;
    }

    private void MoveSelection(int delta)
    {
        if (_entries.Count == 0) return;
        // The double modulo wraps in both directions. With 5 entries, moving up from 0 gives (-1 %
        // 5 + 5) % 5 = 4, the last row; moving down from 4 gives 0.
        _selected = ((_selected + delta) % _entries.Count + _entries.Count) % _entries.Count;
        HighlightSelection();
        // The selected row is scrolled into view inside the ScrollViewer's 420-pixel height.
        _rows[_selected].BringIntoView();
    }

    private void HighlightSelection()
    {
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].Background = i == _selected ? s_selectedBg : Brushes.Transparent;
    }

    private void ExecuteSelected()
    {
        // This guard also covers a stale index after a refresh has shrunk the list.
        if (_selected < 0 || _selected >= _entries.Count) return;
        var entry = _entries[_selected];
        // Hide runs before Execute, so an action that reopens the palette or moves focus is not
        // undone by a later Hide.
        Hide();
        entry.Execute();
    }
}
