using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// The Layout tab: why the selected element has the size it has — what the parent offered, what the
/// element desired, the constraints and the alignment — with the property that decided each axis up
/// front, and where that property's value comes from. It follows layout passes, but is drawn again
/// only when the explanation itself changed.
/// </summary>
internal sealed class LayoutTab : ScrollViewer
{
    /// <summary>Builds the "where does this value come from" card for a property row.</summary>
    public Func<PropertyEntryViewModel, Control>? ValueSourceCardBuilder { get; set; }

    /// <summary>Selects an element the explanation names — the parent that set the slot.</summary>
    public Action<Visual>? NavigateToElement { get; set; }

    private readonly StackPanel _body;
    private AvaloniaObject? _target;
    private string? _shown;

    public LayoutTab()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _body = new StackPanel { Spacing = 4, Margin = new Thickness(4, 6, 8, 8) };
        Content = _body;
        Redraw();
    }

    public void SetTarget(AvaloniaObject? element)
    {
        if (_target is Layoutable old)
            old.LayoutUpdated -= OnLayoutUpdated;
        _target = element;
        if (_target is Layoutable layoutable)
            layoutable.LayoutUpdated += OnLayoutUpdated;
        // A new target is always drawn, even where its explanation reads like the last one's.
        _shown = null;
        Redraw();
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Redraw();

    private void Redraw()
    {
        var explanation = _target is Layoutable layoutable ? LayoutExplainer.Explain(layoutable) : null;
        var signature = _target is null ? "" : explanation is null ? "-" : explanation.Signature();
        if (signature == _shown)
            return;
        _shown = signature;
        _body.Children.Clear();

        if (_target is null)
        {
            _body.Children.Add(DetailUi.Note("Select an element to see why it has the size it has."));
            return;
        }
        _body.Children.Add(new TextBlock
        {
            Text = Describe(_target),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.TextPrimary,
        });
        if (explanation is null)
        {
            _body.Children.Add(DetailUi.Note(_target is Layoutable
                ? "Never measured and arranged — it is collapsed, or not in the tree yet."
                : "Not a layout element — it has no size of its own."));
            return;
        }

        _body.Children.Add(DetailUi.SectionHeader("WHAT DECIDED THE SIZE"));
        AddVerdict(explanation.Width, (Layoutable)_target);
        AddVerdict(explanation.Height, (Layoutable)_target);

        _body.Children.Add(DetailUi.SectionHeader("STEP BY STEP"));
        for (var i = 0; i < explanation.Steps.Count; i++)
            _body.Children.Add(StepRow(i + 1, explanation.Steps[i]));

        if (explanation.Notes.Count > 0)
        {
            _body.Children.Add(DetailUi.SectionHeader("NOTES"));
            foreach (var note in explanation.Notes)
                _body.Children.Add(DetailUi.Note("• " + note));
        }
    }

    /// <summary>One axis: the verdict, then the deciding property with its value and value-source card,
    /// or the parent when the parent's slot decided.</summary>
    private void AddVerdict(LayoutAxisVerdict verdict, Layoutable target)
    {
        _body.Children.Add(new TextBlock
        {
            Text = verdict.Text,
            FontSize = 12,
            Foreground = Palette.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
        });

        if (verdict.Property is { } property)
        {
            var entry = new PropertyEntryViewModel(target, property);
            _body.Children.Add(DetailUi.DetailRow("Decided by", property.Name + " = " + entry.ValueText));
            if (ValueSourceCardBuilder is { } build)
            {
                _body.Children.Add(new Border
                {
                    Background = Palette.PanelBg,
                    BorderBrush = Palette.PanelBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 6),
                    Margin = new Thickness(0, 2, 0, 6),
                    Child = build(entry),
                });
            }
        }
        else if (verdict.Element is { } element)
        {
            var link = DetailUi.LinkButton(Describe(element), "Select the element that decided");
            link.Click += (_, _) => NavigateToElement?.Invoke(element);
            _body.Children.Add(DetailUi.DetailRow("Decided by", link));
        }
    }

    private static Control StepRow(int number, LayoutExplainStep step)
    {
        var panel = new StackPanel { Spacing = 1, Margin = new Thickness(0, 2) };
        panel.Children.Add(new TextBlock
        {
            Text = number + ". " + step.Title + (step.IsDeciding ? "  ◆ decided" : ""),
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = step.IsDeciding ? Palette.AccentSoft : Palette.TextPrimary,
        });
        panel.Children.Add(DetailUi.WithMargin(DetailUi.Note(step.Detail), new Thickness(14, 0, 0, 0)));
        return new Border
        {
            // The deciding steps carry an accent bar at their left edge.
            BorderBrush = step.IsDeciding ? Palette.Accent : Brushes.Transparent,
            BorderThickness = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(6, 0, 0, 0),
            Child = panel,
        };
    }

    private static string Describe(AvaloniaObject element)
        => element is StyledElement { Name: { Length: > 0 } name }
            ? element.GetType().Name + "#" + name
            : element.GetType().Name;
}
