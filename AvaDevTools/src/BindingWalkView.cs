/*
 * Appends rows describing one binding to a stack panel, then calls itself for each nested binding,
 * indenting each level 14 pixels more. Rows go in a fixed order: header, traits, error, path
 * steps, converter, fallback and target-null values, current value, then nested bindings. The
 * caller's observe callback is handed unchanged to every inspect link and down the recursion.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// Renders one <see cref="BindingInspector.BindingDetails"/> tree with its depth indent.
/// Nested bindings render one level deeper.
/// </summary>
internal static class BindingWalkView
{
    public static void Render(StackPanel panel, BindingInspector.BindingDetails details, int depth,
        System.Action<INotifyPropertyChanged> observe)
    {
        // Depth 0 has no indent. Depth 2 gives a left margin of 28.
        var indent = new Thickness(depth * 14, 0, 0, 0);

        var header = new TextBlock { Text = details.Description, FontSize = 12, FontFamily = Palette.Mono };
        header.Foreground = Palette.AccentSoft;
        header.Margin = indent;
        header.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        panel.Children.Add(header);

        var traits = new List<string>();
        // Priority is checked by Length, so it must not be null. Traits are joined into one note:
        // a mode plus a format gives "mode · format "…"", and with no traits the note is left out.
        if (!string.IsNullOrEmpty(details.Mode)) traits.Add(details.Mode!);
        if (details.Priority.Length > 0) traits.Add(details.Priority);
        if (!string.IsNullOrEmpty(details.StringFormat)) traits.Add($"format \"{details.StringFormat}\"");
        if (traits.Count > 0)
            panel.Children.Add(DetailUi.WithMargin(DetailUi.Note(string.Join(" · ", traits)), indent));

        // The error row appears only when ErrorType is non-null.
        if (details.ErrorType is { } errorType)
            panel.Children.Add(DetailUi.WithMargin(new TextBlock
                { Text = "⚠ " + errorType, FontSize = 11, Foreground = DetailUi.ErrorBrush }, indent));

        // Steps are numbered from 1 in path order, so index 0 shows "1.".
        for (int i = 0; i < details.Steps.Count; i++)
        {
            BindingInspector.BindingStep step = details.Steps[i];
            var stepRow = DetailUi.Inline(
                new TextBlock { Text = $"{i + 1}.", FontSize = 10, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center },
                DetailUi.Mono(step.Label),
                new TextBlock { Text = $"= {DetailUi.Truncate(ValueFormatter.Format(step.Value))}", FontSize = 11, FontFamily = Palette.Mono, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            // A step without a source gets no link. The tooltip goes on the last child of the row,
            // which is the link just added.
            if (step.Source is { } stepSource)
            {
                stepRow.Children.Add(InstanceInspector.CreateStrongLink(stepSource, observe));
                ToolTip.SetTip(stepRow.Children[^1], "Inspect step source · " + stepSource.GetType().Name);
            }
            // Step rows sit 8 pixels past the header indent, so at depth 1 the margin is 22.
            stepRow.Margin = new Thickness(depth * 14 + 8, 0, 0, 0);
            panel.Children.Add(stepRow);
        }

        if (details.Converter is { } converter)
        {
            var converterRow = DetailUi.Inline(DetailUi.Mono(converter.GetType().Name), InstanceInspector.CreateStrongLink(converter, observe));
            if (details.ConverterParameter is { } param)
                converterRow.Children.Add(DetailUi.Note("param: " + DetailUi.Truncate(ValueFormatter.Format(param))));
            panel.Children.Add(DetailUi.WithMargin(DetailUi.DetailRow("Converter", converterRow), indent));
        }

        // A value equal to AvaloniaProperty.UnsetValue counts as not set and gets no row, the same
        // as null.
        if (details.FallbackValue is { } fallback && !ReferenceEquals(fallback, AvaloniaProperty.UnsetValue))
            panel.Children.Add(DetailUi.WithMargin(DetailUi.DetailRow("Fallback", DetailUi.Truncate(ValueFormatter.Format(fallback))), indent));
        if (details.TargetNullValue is { } targetNull && !ReferenceEquals(targetNull, AvaloniaProperty.UnsetValue))
            panel.Children.Add(DetailUi.WithMargin(DetailUi.DetailRow("TargetNull", DetailUi.Truncate(ValueFormatter.Format(targetNull))), indent));

        // The binding's current value; a non-string value gets a link to inspect it.
        var resultRow = DetailUi.Inline(DetailUi.Mono(DetailUi.Truncate(ValueFormatter.Format(details.CurrentValue))));
        // A null or string value gets no inspect link, only its formatted text.
        if (details.CurrentValue is { } result and not string) resultRow.Children.Add(InstanceInspector.CreateStrongLink(result, observe));
        panel.Children.Add(DetailUi.WithMargin(DetailUi.DetailRow("Value", resultRow), indent));

        // Nested bindings, one level deeper
        foreach (BindingInspector.BindingDetails inner in details.Inner)
            Render(panel, inner, depth + 1, observe);
    }
}
