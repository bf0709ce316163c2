using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AvaDevTools.Variants;

namespace AvaDevTools;

/// <summary>
/// The Variants tab: pick the axes to vary and their values, run the <see cref="VariantMatrix"/> over
/// the inspected windows, and read what got worse under each variant. The findings also go to the
/// Problems pane, under Variants. <see cref="Mcp.McpVariants"/> is the same run without a screen.
/// </summary>
internal sealed class VariantsTab : DockPanel
{
    /// <summary>One axis as the tab offers it: its switch, a box per offered value, and a box for typed values.</summary>
    private sealed record AxisRow(VariantAxis Axis, CheckBox Enabled, List<(VariantChoice Choice, CheckBox Box)> Choices, TextBox? Typed);

    private readonly InspectionScope _scope;
    private readonly DevToolsOptions _options;
    private readonly Action<AvaloniaObject> _select;
    private readonly Action<IReadOnlyList<VariantFinding>> _fileFindings;
    private readonly List<AxisRow> _rows = [];
    private readonly StackPanel _axesPanel;
    private readonly StackPanel _results;
    private readonly TextBlock _status;
    private readonly Button _runButton;
    /// <summary>
    /// Set by the first build and never cleared, so coming back to the tab keeps the ticks the user
    /// made; only the reset button reads the axes again.
    /// </summary>
    private bool _axesBuilt;

    public VariantsTab(InspectionScope scope, DevToolsOptions options, Action<AvaloniaObject> select,
        Action<IReadOnlyList<VariantFinding>> fileFindings)
    {
        _scope = scope;
        _options = options;
        _select = select;
        _fileFindings = fileFindings;

        _runButton = new Button { Content = "▶ Run variants", FontSize = 12, Padding = new Thickness(10, 2) };
        _runButton.Click += async (_, _) => await RunAsync();
        var resetButton = new Button { Content = "↻ Axes", FontSize = 12, Padding = new Thickness(8, 2) };
        ToolTip.SetTip(resetButton, "Read the axes again and go back to their default values");
        // Rebuilding drops every tick and typed value and goes back to each axis's defaults.
        resetButton.Click += (_, _) => BuildAxes();
        _status = new TextBlock
        {
            FontSize = 11,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = "Tries the application under other themes, text sizes, window sizes, directions and languages, then puts everything back.",
        };
        var toolbar = new DockPanel { Margin = new Thickness(0, 4) };
        DockPanel.SetDock(_runButton, Dock.Left);
        DockPanel.SetDock(resetButton, Dock.Left);
        _status.Margin = new Thickness(8, 0, 0, 0);
        toolbar.Children.Add(_runButton);
        toolbar.Children.Add(resetButton);
        toolbar.Children.Add(_status);
        DockPanel.SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);

        _axesPanel = new StackPanel { Spacing = 4 };
        var axesBorder = new Border
        {
            Background = Palette.PanelBg,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = _axesPanel,
        };
        DockPanel.SetDock(axesBorder, Dock.Top);
        Children.Add(axesBorder);

        _results = new StackPanel { Spacing = 4 };
        Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _results,
        });

        // The axes read the inspected application (its theme, its languages), so they are read when the
        // tab is first shown rather than while the window is still being built.
        AttachedToVisualTree += (_, _) => { if (!_axesBuilt) BuildAxes(); };
    }

    private void BuildAxes()
    {
        // Set before the axes are read, so an application with no axes is not read again on every
        // attach.
        _axesBuilt = true;
        // _rows and the panel are cleared together, so every row always belongs to a box on
        // screen.
        _rows.Clear();
        _axesPanel.Children.Clear();
        var axes = VariantAxes.All(_scope, _options);
        if (axes.Count == 0)
        {
            _axesPanel.Children.Add(DetailUi.Note("This application offers no axes to vary."));
            return;
        }
        foreach (var axis in axes)
        {
            var enabled = new CheckBox
            {
                Content = axis.Name, IsChecked = true, FontSize = 12, FontWeight = FontWeight.SemiBold,
                MinWidth = 120, VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(enabled, axis.Varies);

            // A value starts ticked only when its token is among the axis defaults, compared
            // ignoring case; other suggested values start unticked.
            var defaults = VariantAxes.Offered(axis, a => a.Default).Select(c => c.Token).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var choices = new List<(VariantChoice, CheckBox)>();
            var line = new WrapPanel { ItemSpacing = 6, LineSpacing = 2, VerticalAlignment = VerticalAlignment.Center };
            foreach (var choice in VariantAxes.Offered(axis, a => a.Suggested))
            {
                var box = new CheckBox { Content = choice.Label, IsChecked = defaults.Contains(choice.Token), FontSize = 11.5 };
                ToolTip.SetTip(box, choice.Token);
                choices.Add((choice, box));
                line.Children.Add(box);
            }

            TextBox? typed = null;
            if (axis.TypedHint is { } hint)
            {
                typed = new TextBox
                {
                    PlaceholderText = "more, e.g. " + hint, Width = 140, FontSize = 11, MinHeight = 22,
                    Padding = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center,
                };
                ToolTip.SetTip(typed, "Values of your own, separated by commas");
                line.Children.Add(typed);
            }

            // The values follow the axis switch, so an axis that is off reads as off.
            enabled.IsCheckedChanged += (_, _) => line.IsEnabled = enabled.IsChecked == true;
            var row = new DockPanel();
            DockPanel.SetDock(enabled, Dock.Left);
            row.Children.Add(enabled);
            row.Children.Add(line);
            _axesPanel.Children.Add(row);
            // Rows keep the order VariantAxes.All gave, and Chosen walks them in that order.
            _rows.Add(new AxisRow(axis, enabled, choices, typed));
        }
    }

    /// <summary>The variants ticked and typed, in axis order; a typed value the axis refuses is said, not guessed at.</summary>
    private List<Variant> Chosen(List<string> problems)
    {
        var chosen = new List<Variant>();
        // IsChecked is a nullable bool, so only a definite tick counts; an unset box reads as off.
        foreach (var row in _rows.Where(r => r.Enabled.IsChecked == true))
        {
            foreach (var (choice, box) in row.Choices)
                if (box.IsChecked == true && VariantAxes.Build(choice) is { } variant)
                    chosen.Add(variant);
            // A missing or empty text box adds nothing and reports nothing.
            if (row.Typed?.Text is not { Length: > 0 } text)
                continue;
            // Empty pieces and spaces are dropped: " 1.5, ,2 " gives "1.5" and "2". Duplicates are
            // kept, so "2,2", or a typed value that is also ticked, builds that variant twice.
            foreach (var value in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The axis's own reason is shown when it gives one; otherwise a generic message
                // names the value and the axis.
                if (!row.Axis.TryChoose(value, out var choice, out var why))
                    problems.Add(why ?? "“" + value + "” is not a value of " + row.Axis.Name + ".");
                else if (VariantAxes.Build(choice) is { } variant)
                    chosen.Add(variant);
                else
                    problems.Add(row.Axis.Name + " could not build “" + value + "”.");
            }
        }
        return chosen;
    }

    private async Task RunAsync()
    {
        // This flag is shared with agent runs. The check only saves building the list; the
        // InvalidOperationException catch below covers a run that starts after it.
        if (VariantMatrix.IsRunning)
        {
            _status.Text = "A run is already going — this tab's or an agent's. Try again once it finishes.";
            return;
        }
        var problems = new List<string>();
        // Refused typed values do not stop the run. They are collected here and shown above the
        // results.
        var variants = Chosen(problems);
        if (variants.Count == 0)
        {
            // With nothing to run, the refusals are more useful than the hint, so they win.
            _status.Text = problems.Count > 0 ? string.Join(" ", problems) : "Nothing to run — tick at least one value.";
            return;
        }

        // Disabled before the first await and re-enabled in finally, whatever the outcome.
        _runButton.IsEnabled = false;
        _status.Text = "Running…";
        try
        {
            var result = await VariantMatrix.RunAsync(_scope, variants, label =>
            {
                _status.Text = "Trying " + label + "…";
                return Task.CompletedTask;
            });
            // Called even when there are no findings, and before the results are drawn.
            _fileFindings(result.Findings);
            ShowResult(result, problems);
            // The count is pluralised by hand: one finding reads "1 finding (0 errors)".
            _status.Text = result.Findings.Count == 0
                ? $"Done — {result.Variants.Count} variants, nothing got worse."
                : $"Done — {result.Findings.Count} finding{(result.Findings.Count == 1 ? "" : "s")} ({result.ErrorCount} errors), also in Problems under Variants.";
        }
        catch (InvalidOperationException)
        {
            // A run that began between the check above and this call refuses here.
            _status.Text = "A run is already going — this tab's or an agent's. Try again once it finishes.";
        }
        catch (Exception ex)
        {
            // A failed run leaves the previous results in place, because ShowResult is never
            // reached.
            _status.Text = "The run failed: " + ex.Message;
        }
        finally
        {
            _runButton.IsEnabled = true;
        }
    }

    private void ShowResult(MatrixResult result, List<string> problems)
    {
        // Each run replaces the previous run's list rather than adding to it.
        _results.Children.Clear();
        _results.Children.Add(DetailUi.Note(
            $"Read under {result.Variants.Count} variant{(result.Variants.Count == 1 ? "" : "s")}, over {result.ElementsObserved} pieces of text. "
            + "Only what changed for the worse is listed; what the application already showed as it stands is not."));
        if (problems.Count > 0)
            _results.Children.Add(new TextBlock { Text = string.Join(" ", problems), FontSize = 11, Foreground = DetailUi.ErrorBrush, TextWrapping = TextWrapping.Wrap });

        foreach (var variant in result.Variants)
        {
            // Findings are matched to their variant by id. A finding whose id matches no variant
            // is filed but not listed here.
            var found = result.Findings.Where(f => f.VariantId == variant.VariantId).ToList();
            // A variant that was not applied shows its refusal, even if findings carry its id.
            var summary = !variant.Applied ? "not run: " + variant.Refusal
                : found.Count == 0 ? "nothing changed for the worse"
                : found.Count + (found.Count == 1 ? " finding" : " findings");
            _results.Children.Add(DetailUi.Inline(
                new TextBlock { Text = variant.VariantName, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextPrimary },
                new TextBlock
                {
                    Text = "— " + summary, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = variant.Applied ? Palette.TextSecondary : DetailUi.ErrorBrush,
                }));
            if (variant.Note is { } note)
                _results.Children.Add(DetailUi.WithMargin(DetailUi.Note(note), new Thickness(12, 0, 0, 0)));
            foreach (var finding in found)
                _results.Children.Add(FindingRow(finding));
        }
    }

    /// <summary>One finding: severity, title, the element (a click selects it), the reason and its picture.</summary>
    private Control FindingRow(VariantFinding finding)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(12, 2, 0, 6) };
        var head = DetailUi.Inline(
            new TextBlock
            {
                Text = finding.Severity == ProblemSeverity.Error ? "●" : "▲", FontSize = 11,
                Foreground = finding.Severity == ProblemSeverity.Error ? DetailUi.ErrorBrush : Palette.AccentSoft,
                VerticalAlignment = VerticalAlignment.Center,
            },
            new TextBlock { Text = finding.Title, FontSize = 12, Foreground = Palette.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        // Only a finding that holds its element gets a link. Otherwise the label is shown as plain
        // monospace text.
        if (finding.Element is { } element)
        {
            var link = DetailUi.LinkButton(finding.ElementLabel, "Select this element");
            link.Click += (_, _) => _select(element);
            head.Children.Add(link);
        }
        else
        {
            head.Children.Add(DetailUi.Mono(finding.ElementLabel));
        }
        if (finding.Others > 0)
            head.Children.Add(DetailUi.Note($"and {finding.Others} more"));
        panel.Children.Add(head);
        panel.Children.Add(DetailUi.Note(finding.Reason));
        if (finding.Shot is { } shot)
        {
            panel.Children.Add(new Border
            {
                Background = finding.Backdrop is { } backdrop ? new SolidColorBrush(backdrop) : Brushes.Transparent,
                BorderBrush = Palette.PanelBorder,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new Image { Source = shot, MaxHeight = 160, MaxWidth = 480, Stretch = Stretch.Uniform },
            });
        }
        else if (finding.WhyNoShot is { } why)
        {
            panel.Children.Add(DetailUi.Note("No picture: " + why));
        }
        return panel;
    }
}
