/*
 * Keeps the inspected element, a row for each of its properties, and a flat, filtered list of
 * those rows for the view. SetSelected moves the PropertyChanged subscription to the new element,
 * rebuilds the rows with CollectProperties, then runs ApplyFilter and UpdateStatus. Changing the
 * filter, toggling the unpinned rows or a refresh call reruns ApplyFilter, which clears Properties
 * and refills it from _allProperties. A change on the target refreshes one matching row plus the
 * status line. Properties mixes header rows, a show-more row and property entries, so the view
 * must template each kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Layout;

namespace AvaDevTools.ViewModels;

/// <summary>
/// A section heading inside the flat Properties list; Count is the number of entries that follow it
/// under the current filter.
/// </summary>
public sealed record PropertyGroupHeader(string Icon, string Title, int Count);
/// <summary>
/// Count is the number of unpinned properties hidden or shown below the pinned section; Expanded
/// mirrors _showUnpinned.
/// </summary>
public sealed record ShowMoreRow(int Count, bool Expanded);

public sealed class DevToolsViewModel : ViewModelBase
{
    private AvaloniaObject? _selectedElement;
    /// <summary>
    /// Kept apart from _selectedElement so the handler is removed from the same object it was added
    /// to.
    /// </summary>
    private AvaloniaObject? _subscribedTarget;

    private List<PropertyEntryViewModel> _allProperties = new();
    /// <summary>
    /// Only read when the filter is empty and at least one property is pinned; otherwise every
    /// matching row is listed.
    /// </summary>
    private bool _showUnpinned;
    private string _filterText = "";
    private string _statusText = "";

    /// <summary>One flat list so the properties can live in a single lazy <c>ListBox</c>.</summary>
    public ObservableCollection<object> Properties { get; } = new();

    public DevToolsViewModel()
    {
        UpdateStatus();
    }

    public AvaloniaObject? SelectedElement => _selectedElement;

    internal IReadOnlyList<PropertyEntryViewModel> AllProperties => _allProperties;

    public string FilterText
    {
        get => _filterText;
        set { if (Set(ref _filterText, value)) ApplyFilter(); }
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public void RefreshView() => ApplyFilter();

    /// <summary>The list is rebuilt, so every row reads again whether its property is tracked.</summary>
    public void RefreshTrackState() => ApplyFilter();

    public void ToggleShowUnpinned()
    {
        _showUnpinned = !_showUnpinned;
        ApplyFilter();
    }

    /// <param name="element"><see langword="null"/> clears the selection.</param>
    public void SetSelected(AvaloniaObject? element)
    {
        // Unsubscribe before switching, so changes on the old element no longer reach
        // OnTargetPropertyChanged and refresh rows of a replaced list.
        if (_subscribedTarget is not null)
        {
            _subscribedTarget.PropertyChanged -= OnTargetPropertyChanged;
            _subscribedTarget = null;
        }

        _selectedElement = element;
        // A null selection gives an empty list, so ApplyFilter leaves Properties empty.
        _allProperties = element is null ? new() : CollectProperties(element);

        if (element is not null)
        {
            element.PropertyChanged += OnTargetPropertyChanged;
            _subscribedTarget = element;
        }

        ApplyFilter();
        UpdateStatus();
        Raise(nameof(SelectedElement));
    }

    public void Detach() => SetSelected(null);

    private void OnTargetPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only refresh the row that actually changed; everything else is untouched.
        foreach (var entry in _allProperties)
        {
            // Stops at the first row that matches, so at most one row is refreshed per change.
            if (entry.Matches(e.Property))
            {
                entry.RefreshValue();
                break;
            }
        }

        // Runs on every property change because bounds, desired size, margin, name and classes
        // shown in the status can all change.
        UpdateStatus();
    }

    /// <summary>
    /// Example: 40 properties, 3 pinned, collapsed, no filter gives a Pinned header, 3 rows and
    /// ShowMoreRow(37, false), then returns. With filter text the pinned section is skipped and
    /// pinned rows appear in their normal groups.
    /// </summary>
    private void ApplyFilter()
    {
        Properties.Clear();
        string filter = _filterText.Trim();
        bool hasPinnedSection = false;

        bool Matches(PropertyEntryViewModel entry) =>
            filter.Length == 0 || entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);

        if (filter.Length == 0)
        {
            var pinned = _allProperties.Where(e => e.IsPinned).OrderBy(e => e.ShortName, StringComparer.OrdinalIgnoreCase).ToList();
            if (pinned.Count > 0)
            {
                hasPinnedSection = true;
                Properties.Add(new PropertyGroupHeader("📌", "Pinned", pinned.Count));
                foreach (var e in pinned) Properties.Add(e);

                Properties.Add(new ShowMoreRow(_allProperties.Count - pinned.Count, _showUnpinned));
                if (!_showUnpinned) return;
            }
        }

        // Pinned rows are left out of the groups below only when the pinned section was built, so
        // no row is listed twice.
        bool Show(PropertyEntryViewModel entry) => Matches(entry) && (!hasPinnedSection || !entry.IsPinned);

        // Avalonia (styled) properties first, then attached ones grouped by their containing
        // type, then the plain CLR properties.
        foreach (var e in _allProperties.Where(e => e.GroupKey.Length == 0 && Show(e))
                                        .OrderBy(e => e.ShortName, StringComparer.OrdinalIgnoreCase))
        {
            Properties.Add(e);
        }

        // An empty GroupKey means ungrouped and "CLR" is its own section; every other key gets a
        // headed group, groups ordered by key.
        foreach (var group in _allProperties.Where(e => e.GroupKey is { Length: > 0 } and not "CLR" && Show(e))
                                             .GroupBy(e => e.GroupKey!)
                                             .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var entries = group.OrderBy(e => e.ShortName, StringComparer.OrdinalIgnoreCase).ToList();
            Properties.Add(new PropertyGroupHeader("📎", group.Key, entries.Count));
            foreach (var e in entries) Properties.Add(e);
        }

        // CLR rows come last, under one header, and only if any pass the filter.
        var clr = _allProperties.Where(e => e.GroupKey == "CLR" && Show(e))
                                .OrderBy(e => e.ShortName, StringComparer.OrdinalIgnoreCase).ToList();
        if (clr.Count > 0)
        {
            Properties.Add(new PropertyGroupHeader("{}", "CLR properties", clr.Count));
            foreach (var e in clr) Properties.Add(e);
        }
    }

    private void UpdateStatus()
    {
        if (_selectedElement is null)
        {
            StatusText = "Select an element in the tree, or use Pick to click one in the app.";
            return;
        }

        // Example result: Button "Ok" .primary   |   Bounds: 10,20 80×32   Desired: 80×32
        // Margin: 0,0,0,0.
        string text = Describe(_selectedElement);
        if (_selectedElement is Visual visual)
            text += $"   |   Bounds: {Round(visual.Bounds)}";
        if (_selectedElement is Layoutable layoutable)
            text += $"   Desired: {Round(layoutable.DesiredSize)}   Margin: {layoutable.Margin}";

        StatusText = text;
    }

    private static string Describe(AvaloniaObject element)
    {
        string text = element.GetType().Name;
        if (element is StyledElement styled)
        {
            if (!string.IsNullOrEmpty(styled.Name))
                text += $" \"{styled.Name}\"";

            // Classes starting with ':' are pseudo-classes and are left out; the rest are shown as
            // ".name".
            string classes = string.Join(" ", styled.Classes.Where(c => !c.StartsWith(':')).Select(c => "." + c));
            if (classes.Length > 0)
                text += " " + classes;
        }

        return text;
    }

    /// <summary>
    /// "0.#" prints at most one decimal and drops a trailing zero: 12.0 prints "12", 3.14 prints
    /// "3.1".
    /// </summary>
    private static string Round(Rect r) => $"{r.X:0.#},{r.Y:0.#} {r.Width:0.#}×{r.Height:0.#}";
    private static string Round(Size s) => $"{s.Width:0.#}×{s.Height:0.#}";

    /// <summary>The properties of <paramref name="target"/>, optionally including its plain CLR properties.</summary>
    internal static IReadOnlyList<PropertyEntryViewModel> Collect(AvaloniaObject target, bool includeClr) =>
        CollectProperties(target, includeClr);

    private static List<PropertyEntryViewModel> CollectProperties(AvaloniaObject target, bool includeClr = true)
    {
        var registry = AvaloniaPropertyRegistry.Instance;

        // Properties registered for the instance plus attached ones registered for its type, with
        // Distinct removing any that appear in both.
        var avaloniaProperties = registry.GetRegistered(target)
                                         .Concat(registry.GetRegisteredAttached(target.GetType()))
                                         .Distinct()
                                         .ToList();

        var entries = avaloniaProperties.Select(p => new PropertyEntryViewModel(target, p)).ToList();

        if (!includeClr)
            return entries;

        // A public CLR property with the same name as an Avalonia property is skipped, so a
        // wrapper such as Width is listed once.
        var avaloniaNames = avaloniaProperties.Select(p => p.Name).ToHashSet();

        foreach (var clr in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers need arguments to read, so they get no row.
            if (clr.GetIndexParameters().Length > 0)
                continue;
            if (avaloniaNames.Contains(clr.Name))
                continue;

            entries.Add(new PropertyEntryViewModel(target, clr));
        }

        return entries;
    }
}
