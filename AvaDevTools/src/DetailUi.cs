using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace AvaDevTools;

/// <summary>
/// Shared pieces of the detail UI: the two-column label/value grid, the link-style inline
/// button, and small text factories.
/// </summary>
internal static class DetailUi
{
    public static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x7F));

    public static StackPanel DetailPanel(string title)
    {
        // MaxWidth caps the panel at 480 so long values trim rather than stretch it.
        var panel = new StackPanel { Spacing = 3, MaxWidth = 480 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold });
        return panel;
    }

    /// <summary>A two-column label/value row.</summary>
    public static Control DetailRow(string label, string value) => DetailRow(label, Mono(value));

    public static Control DetailRow(string label, Control value)
    {
        // The label column is fixed at 80 units and the value takes the rest. Mono values trim
        // with an ellipsis instead of widening the row.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("80,*") };
        var labelBlock = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(labelBlock, 0);
        grid.Children.Add(labelBlock);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>A horizontal run of small controls (a tab's select button + issue badge).</summary>
    public static StackPanel Inline(params Control[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var control in controls)
            row.Children.Add(control);
        return row;
    }

    public static TextBlock Mono(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontFamily = Palette.Mono,
        Foreground = Palette.TextPrimary,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
    };

    public static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = Palette.TextSecondary,
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        FontSize = 10,
        FontWeight = FontWeight.SemiBold,
        Foreground = Palette.TextSecondary,
        Margin = new Thickness(0, 6, 0, 1),
    };

    /// <summary>Small inline action that reads as a link but needs no hyperlink machinery.</summary>
    public static Button LinkButton(string label, string? tooltip = null)
    {
        var btn = new Button
        {
            Content = label,
            FontSize = 11,
            Foreground = Palette.AccentSoft,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 1),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
        };
        // Without a tooltip, no tip is attached at all.
        if (tooltip != null) ToolTip.SetTip(btn, tooltip);
        Linkify(btn);
        return btn;
    }

    /// <summary>
    /// Buttons render their content in an internal ContentPresenter, and that presenter draws its
    /// own background and border brush in :pointerover and :pressed — which is what paints the grey
    /// block over a text-style button on hover. Styling the INNER presenter to stay transparent is
    /// the override that works (setting the Button's own Background/BorderBrush doesn't
    /// touch the presenter at all).
    /// </summary>
    public static void Linkify(Button button)
    {
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            // Targets the ContentPresenter inside this button's template while the button has the
            // given pseudo-class. Because the style is added to the button's own Styles, only this
            // button is affected.
            var style = new Avalonia.Styling.Style(s => s
                .OfType<Button>().Class(state)
                .Template().OfType<ContentPresenter>());
            style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
            // The hover and pressed text switches from AccentSoft to Accent, which is the only
            // visible state change.
            style.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, Palette.Accent));
            button.Styles.Add(style);
        }
    }

    /// <summary>Adds the margin inline with the builder chain (<c>DetailUi.WithMargin(DetailUi.Note("…"), new Thickness(0,1,0,12))</c>).</summary>
    public static Control WithMargin(Control control, Thickness margin)
    {
        control.Margin = margin;
        return control;
    }

    /// <summary>
    /// Keeps the first 90 characters and appends an ellipsis. Example: a 100-character string
    /// becomes 91 characters; 90 or fewer pass through unchanged.
    /// </summary>
    public static string Truncate(string text) => text.Length > 90 ? text.Substring(0, 90) + "…" : text;
}
