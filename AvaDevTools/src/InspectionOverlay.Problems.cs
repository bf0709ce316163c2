/*
 * Shows the problems held by a ProblemsCollector built from the inspection scope as a filterable
 * list, with a one-line summary in the toolbar. Collector change notifications are coalesced into
 * one background-priority Rebuild, which takes a snapshot, refills the observable row collection
 * bound to the ListBox and recomputes the summary. "Scan now" awaits the collector's scan and
 * keeps its result, so the summary can report scan statistics. Each row is a button whose flyout
 * builds a fresh details card when it opens. The card's actions call back into delegates supplied
 * by the host: reveal in tree, observe a source object, list definitions and open the explainer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace AvaDevTools;

/// <summary>
/// Problems panel — everything that went wrong in the inspected window: silent Avalonia
/// diagnostics collected live, plus a deferred "Scan now" that probes every live binding
/// in the tree (catching errors that fired before DevTools opened). Rows drill into details
/// with "reveal the control" actions, and missing-key problems link straight into the
/// resolution explainer.
/// </summary>
internal sealed class ProblemsTab : DockPanel, IDisposable
{
    /// <summary>
    /// Bound as the ListBox ItemsSource; Rebuild clears and refills it, so the list always mirrors
    /// the latest filtered snapshot rather than being patched incrementally.
    /// </summary>
    private readonly ObservableCollection<Problem> _rows = new();
    private readonly ProblemsCollector _collector;
    private readonly Action<AvaloniaObject> _revealInTree;
    /// <summary>
    /// Host callbacks: observing an object's notifications, listing the definitions of a resource
    /// key, and opening the explainer for a key with an optional preselected definition.
    /// </summary>
    private readonly Action<INotifyPropertyChanged> _observeNotify;
    private readonly Func<string, List<ResourceDefinition>> _definitionsFor;
    private readonly Action<string, ResourceDefinition?> _openExplainer;
    private readonly Button _scanButton;
    private readonly TextBox _searchBox;
    private readonly TextBlock _summary;
    /// <summary>
    /// True from the moment a rebuild is posted until it runs, so a burst of Changed events costs
    /// only one Rebuild.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Null before the first scan and after Clear; BuildSummary uses it both to pick the
    /// empty-state hint and to append scan statistics.
    /// </summary>
    private ScanResult? _lastScan;

    public ProblemsTab(
        InspectionScope scope,
        Action<AvaloniaObject> revealInTree,
        Action<INotifyPropertyChanged> observeNotify,
        Func<string, List<ResourceDefinition>> definitionsFor,
        Action<string, ResourceDefinition?> openExplainer)
    {
        _revealInTree = revealInTree;
        _observeNotify = observeNotify;
        _definitionsFor = definitionsFor;
        _openExplainer = openExplainer;
        _collector = new ProblemsCollector(scope);
        // Subscribed here and removed in Dispose before the collector itself is disposed.
        _collector.Changed += OnChanged;

        _scanButton = new Button { Content = "Scan now", FontSize = 12, Padding = new Thickness(8, 2) };
        ToolTip.SetTip(_scanButton, "Probe every live binding in the tree — catches errors that fired before DevTools opened");
        // RunScan disables the button while the scan is awaited, so repeated clicks cannot start
        // overlapping scans.
        _scanButton.Click += async (_, _) => await RunScan();
        var clearButton = new Button { Content = "Clear", FontSize = 12, Padding = new Thickness(8, 2) };
        // Dropping _lastScan means the summary stops reporting scan statistics and, once the
        // collector is empty, falls back to the empty-state hint.
        clearButton.Click += (_, _) => { _lastScan = null; _collector.Clear(); };
        _searchBox = new TextBox { PlaceholderText = "Filter…", Width = 150, FontSize = 12 };
        // Every text change rebuilds from a fresh collector snapshot; nothing is debounced.
        _searchBox.TextChanged += (_, _) => Rebuild();
        _summary = new TextBlock
        {
            FontSize = 11, Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };

        var toolbar = new WrapPanel
        {
            Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 4,
            Margin = new Thickness(0, 4)
        };
        // The summary shares the toolbar, so the search box and buttons keep their place while
        // only the summary text trims.
        foreach (var control in new Control[] { _scanButton, clearButton, _searchBox, _summary })
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(control);
        }
        DockPanel.SetDock(toolbar, Dock.Top);

        var list = new ListBox
        {
            ItemsSource = _rows,
            FontSize = 11,
            ItemTemplate = new FuncDataTemplate<Problem>((problem, _) => problem == null ? null : BuildRow(problem))
        };
        // Compact rows: override ListBoxItem to drop the default min height.
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(MinHeightProperty, 20.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0))
            }
        });

        Children.Add(toolbar);
        Children.Add(list);
        // Runs once up front so the summary hint is visible before any collector event arrives.
        Rebuild();
    }

    public void Dispose()
    {
        _collector.Changed -= OnChanged;
        _collector.Dispose();
    }

    internal ProblemsCollector Collector => _collector;
    internal int RowCount => _rows.Count;
    /// <summary>Problems the last scan found; 0 before the first scan.</summary>
    internal int LastIssueCount => _lastScan?.ProblemsFound ?? 0;
    internal TextBox SearchBox => _searchBox;

    /// <summary>
    /// Passes no closeCard, so resource rows in a card built this way open the explainer without
    /// closing anything first.
    /// </summary>
    internal Control BuildDetailsForTest(Problem problem) => BuildDetails(problem);
    internal Control BuildRowForTest(Problem problem) => BuildRow(problem);
    internal Task TriggerScan() => RunScan();

    /// <summary>
    /// The finally block re-enables the button even when ScanAsync throws; in that case the
    /// exception propagates, Rebuild is skipped and the previous _lastScan is kept.
    /// </summary>
    private async Task RunScan()
    {
        _scanButton.IsEnabled = false;
        try
        {
            _lastScan = await _collector.ScanAsync();
        }
        finally
        {
            _scanButton.IsEnabled = true;
        }
        Rebuild();
    }

    /// <summary>
    /// Coalesces notifications: ten Changed events raised before the dispatcher gets to the posted
    /// work produce a single Rebuild at Background priority, behind higher-priority UI work.
    /// </summary>
    private void OnChanged()
    {
        if (_refreshQueued)
        {
            return;
        }
        _refreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before rebuilding, so a change raised during or after this
            // rebuild queues another one instead of being lost.
            _refreshQueued = false;
            Rebuild();
        }, DispatcherPriority.Background);
    }

    private void Rebuild()
    {
        // One snapshot feeds both the rows and the summary, so they agree even if the collector
        // changes meanwhile.
        var snapshot = _collector.Snapshot();
        var search = _searchBox.Text?.Trim();
        _rows.Clear();
        foreach (var problem in snapshot)
        {
            // A null, empty or whitespace-only filter shows every problem; the summary still
            // counts the whole snapshot, not just the filtered rows.
            if (search != null && search.Length > 0 && !Matches(problem, search))
            {
                continue;
            }
            _rows.Add(problem);
        }
        _summary.Text = BuildSummary(snapshot);
    }

    /// <summary>
    /// Case-insensitive substring match on reason, element label, property name or source type
    /// name; a null property or source name simply never matches.
    /// </summary>
    private static bool Matches(Problem problem, string search) =>
        problem.Reason.Contains(search, StringComparison.OrdinalIgnoreCase)
        || problem.ElementLabel.Contains(search, StringComparison.OrdinalIgnoreCase)
        || (problem.PropertyName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
        || (problem.SourceTypeName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// With problems [Error, Warning, Warning], no drops and a scan of 40 elements and 12 bindings,
    /// this yields "1 errors · 2 warnings · scanned 40 elements, 12 bindings". An empty collector
    /// with no scan gets the hint instead.
    /// </summary>
    private string BuildSummary(IReadOnlyList<Problem> snapshot)
    {
        if (snapshot.Count == 0 && _lastScan == null)
        {
            return "No problems collected — binding errors appear here as they happen; Scan now checks bindings that failed earlier.";
        }

        var errors = snapshot.Count(p => p.Severity == ProblemSeverity.Error);
        var parts = new List<string> { $"{errors} errors · {snapshot.Count - errors} warnings" };
        if (_collector.DroppedCount > 0)
        {
            // The cap figure is read from the collector's own constant.
            parts.Add($"{_collector.DroppedCount} dropped (over the {ProblemsCollector.MaxProblems} cap)");
        }
        // A deferred message on the scan result replaces the element and binding counts rather
        // than being shown alongside them.
        if (_lastScan?.Deferred is { } deferred)
        {
            parts.Add(deferred);
        }
        else if (_lastScan is { } last)
        {
            parts.Add($"scanned {last.Elements} elements, {last.Bindings} bindings" +
                      (last.Capped ? " (capped)" : ""));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Row layout relies on DockPanel order: the icon and the element label dock left, the optional
    /// count docks right, and the reason is added last so LastChildFill gives it the remaining
    /// width, where it trims.
    /// </summary>
    private Control BuildRow(Problem problem)
    {
        var row = new DockPanel { LastChildFill = true };

        var icon = new TextBlock
        {
            Text = "⚠",
            FontSize = 11,
            Foreground = problem.Severity == ProblemSeverity.Error ? DetailUi.ErrorBrush : s_warnBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        var where = new TextBlock
        {
            Text = problem.ElementLabel + (problem.PropertyName != null ? $".{problem.PropertyName}" : ""),
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        DockPanel.SetDock(where, Dock.Left);
        row.Children.Add(where);

        // The count badge shows only for repeated problems, for example "×3" when the same problem
        // was recorded three times.
        if (problem.Count > 1)
        {
            var count = new TextBlock
            {
                Text = $"×{problem.Count}",
                FontSize = 10,
                FontFamily = Palette.Mono,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
        }

        // This must stay the last child added; otherwise the docked count would take the fill slot
        // instead of the reason.
        row.Children.Add(new TextBlock
        {
            Text = problem.Reason,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var button = new Button
        {
            Content = row,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        // Content is rebuilt on every opening, so weak references, bindings and definitions are
        // read fresh each time; closeCard lets actions inside the card hide this flyout.
        flyout.Opening += (_, _) => flyout.Content = BuildDetails(problem, closeCard: () => flyout.Hide());
        button.Flyout = flyout;
        return button;
    }

    /// <summary>
    /// The element comes from a weak reference and is null when there is no reference or the
    /// element has been collected; the rest of the card degrades around that.
    /// </summary>
    private Control BuildDetails(Problem problem, Action? closeCard = null)
    {
        var panel = DetailUi.DetailPanel(problem.Category + " problem");

        var target = problem.Element?.TryGetTarget(out var t) == true ? t : null;
        // Resource problems show their key in place of the element row, so they get no reveal
        // action.
        if (problem.ResourceKey != null)
        {
            panel.Children.Add(DetailUi.DetailRow("Key", DetailUi.Inline(DetailUi.Mono(problem.ResourceKey))));
        }
        else
        {
            var elementRow = DetailUi.Inline(DetailUi.Mono(problem.ElementLabel));
            if (target != null)
            {
                var reveal = DetailUi.LinkButton("reveal", "Select this element in the tree");
                // The click handler holds a strong reference to the element for as long as the
                // card exists.
                var captured = target;
                reveal.Click += (_, _) => _revealInTree(captured);
                elementRow.Children.Add(reveal);
            }
            panel.Children.Add(DetailUi.DetailRow("Element", elementRow));
        }
        if (problem.PropertyName != null)
        {
            panel.Children.Add(DetailUi.DetailRow("Property", problem.PropertyName));
        }
        panel.Children.Add(DetailUi.DetailRow("Reason", new TextBlock
        {
            Text = problem.Reason,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextPrimary,
            TextWrapping = TextWrapping.Wrap
        }));
        // Scan and variant findings report when they were last seen; logged problems report their
        // first occurrence plus the repeat count, for example "logged 14:02:11 ×4".
        panel.Children.Add(DetailUi.DetailRow("Seen", problem.Origin switch
        {
            ProblemOrigin.Scan => $"found by scan at {problem.LastSeen:HH:mm:ss}",
            ProblemOrigin.Variant => $"found under a variant at {problem.LastSeen:HH:mm:ss}",
            _ => $"logged {problem.FirstSeen:HH:mm:ss}" + (problem.Count > 1 ? $" ×{problem.Count}" : "")
        }));
        var source = problem.Source?.TryGetTarget(out var s) == true ? s : null;
        // Without a recorded source, the element's DataContext stands in when the element is a
        // StyledElement.
        source ??= (target as StyledElement)?.DataContext;
        if (source != null)
        {
            panel.Children.Add(DetailUi.DetailRow("Source", DetailUi.Inline(
                DetailUi.Mono(source.GetType().Name),
                InstanceInspector.CreateStrongLink(source, _observeNotify))));
        }

        // The category is checked first, so a Binding problem gets the binding section even if it
        // also carries a resource key.
        if (problem.Category == "Binding")
        {
            AddBindingSection(panel, problem, target);
        }
        else if (problem.ResourceKey != null)
        {
            AddResourceSection(panel, problem.ResourceKey, closeCard);
        }

        return panel;
    }

    /// <summary>
    /// Lists the key's definitions in the order the host returns them, marks the first as "wins" in
    /// a brighter colour, and makes each one a button that closes the card and then opens the
    /// explainer preselected on that definition.
    /// </summary>
    private void AddResourceSection(StackPanel panel, string key, Action? closeCard)
    {
        panel.Children.Add(DetailUi.SectionHeader("Definitions — click one to see where it is defined"));
        var definitions = _definitionsFor(key);
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            var chip = DetailUi.Inline(
                new TextBlock
                {
                    Text = i == 0 ? "wins" : "",
                    FontSize = 10,
                    Foreground = Palette.Accent,
                    FontWeight = FontWeight.SemiBold,
                    Width = 34,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = definition.Scope + (definition.Variant != null ? " [" + definition.Variant + "]" : ""),
                    FontSize = 11,
                    Foreground = i == 0 ? Palette.TextPrimary : Palette.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = ValueFormatter.Format(definition.Value),
                    FontSize = 11,
                    FontFamily = Palette.Mono,
                    Foreground = Palette.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 220
                });
            var row = new Button
            {
                Content = chip,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2),
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            ToolTip.SetTip(row, "Show this definition's XAML in the resolution explainer — editor one click away");
            var captured = definition;
            row.Click += (_, _) =>
            {
                closeCard?.Invoke();
                _openExplainer(key, captured);
            };
            panel.Children.Add(row);
        }
        // An empty list gets a note instead of rows; the explainer link below is still added.
        if (definitions.Count == 0)
        {
            panel.Children.Add(DetailUi.Note("No definition of this key is visible anymore — a new scan reconciles the problem away."));
        }

        var explorer = DetailUi.LinkButton("open resolution explainer", "The full chain with live value editing and the defining XAML");
        explorer.Click += (_, _) =>
        {
            closeCard?.Invoke();
            // Passes no definition, so the explainer opens on the key's full chain.
            _openExplainer(key, null);
        };
        panel.Children.Add(explorer);
    }

    /// <summary>
    /// Each step can fail, and a failure adds exactly one explanatory note and stops: the element
    /// is gone, the property is unknown, no binding is attached, or its internals cannot be read.
    /// Only a binding that gets past all four is rendered as a walk starting at depth 0.
    /// </summary>
    private void AddBindingSection(StackPanel panel, Problem problem, AvaloniaObject? element)
    {
        panel.Children.Add(DetailUi.SectionHeader("Binding"));
        if (element == null)
        {
            panel.Children.Add(DetailUi.Note("Element collected — the binding can no longer be examined."));
            return;
        }

        // A stored property is preferred; otherwise the first property registered for the element
        // whose name equals the recorded property name is used.
        var property = problem.Property
                       ?? AvaloniaPropertyRegistry.Instance.GetRegistered(element)
                           .FirstOrDefault(p => p.Name == problem.PropertyName);
        if (property == null)
        {
            panel.Children.Add(DetailUi.Note("The error text does not name the target property — Scan now attributes it."));
            return;
        }

        var expression = BindingInspector.TryGetExpression(element, property);
        if (expression == null)
        {
            panel.Children.Add(DetailUi.Note("No binding is currently attached to this property — it may have been replaced."));
            return;
        }

        var details = BindingInspector.Inspect(expression);
        if (details == null)
        {
            panel.Children.Add(DetailUi.Note("A binding is attached, but its internals could not be read on this Avalonia version."));
            return;
        }

        BindingWalkView.Render(panel, details, depth: 0, _observeNotify);
    }

    /// <summary>
    /// Built once and shared by every row's warning icon; errors use DetailUi's brush instead.
    /// </summary>
    private static readonly IBrush s_warnBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xC8, 0x6F));
}
