using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// One-click XAML peek for values that have a known source location or look templated
/// (ControlTemplate, DataTemplate, …). The code appears in a transient flyout — nothing is
/// injected into the inspected app.
/// </summary>
internal static class CodeHint
{
    /// <returns>A "</>" button with a code-preview flyout, or null when the value has no
    /// probable XAML source.</returns>
    public static Control? TryCreate(object? value)
    {
        // Strings, null and UnsetValue never get a hint button.
        if (value is null or string || ReferenceEquals(value, AvaloniaProperty.UnsetValue)) return null;
        var location = SourceInfoHelper.Get(value);
        bool templateLike = ValueFormatter.IsTemplateLike(value);
        // A button is created only when a source location is known or the value looks like a
        // template.
        if (location is null && !templateLike)
            return null;

        var button = new Button
        {
            Content = "</>",
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.AccentSoft,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 1),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Without a location, the tooltip falls back to a generic label.
        ToolTip.SetTip(button, location?.Display ?? "Template info");

        button.Flyout = CreateFlyout(value);
        return button;
    }

    /// <summary>
    /// Builds the popup: resolves the value's source location when the flyout opens and shows
    /// the code preview, or a short description when no preview can be built.
    /// </summary>
    public static Flyout CreateFlyout(object value)
    {
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
        };
        // The location is resolved again and the content rebuilt every time the flyout opens, so
        // no source file is read until the user clicks.
        flyout.Opening += (_, _) =>
        {
            var location = SourceInfoHelper.Get(value);
            // When there is no location, or no preview can be built from it, the descriptive
            // fallback is shown instead.
            var preview = location is null ? null : XamlCodeView.TryBuild(location);
            flyout.Content = preview ?? BuildFallback(value, location);
        };
        return flyout;
    }

    /// <returns>A flyout for a known file/line; the file is opened only on demand, exactly
    /// like <see cref="CreateFlyout(object)"/>, so it costs no I/O until opened.</returns>
    public static Flyout CreateFlyoutForLocation(SourceInfoHelper.SourceLocation location, string fallbackText)
    {
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
        };
        // If the preview cannot be built, the caller's fallback text is shown as a note.
        flyout.Opening += (_, _) => flyout.Content = XamlCodeView.TryBuild(location) ?? Note(fallbackText);
        return flyout;
    }

    private static Control BuildFallback(object value, SourceInfoHelper.SourceLocation? location)
    {
        var valueType = value.GetType();
        var panel = new StackPanel { Spacing = 4, MaxWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = ValueFormatter.Format(value),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        });
        // TargetType is read by reflection from any value type that has it, and is shown only when
        // it holds a Type.
        if (valueType.GetProperty("TargetType")?.GetValue(value) is Type target)
            panel.Children.Add(Note($"TargetType: {target.Name}"));
        // This message applies when a location is known but no preview could be built for it.
        if (location is not null)
            panel.Children.Add(Note($"Declared at {location.Display}, but the file was not found on disk. Set AVA_DEVTOOLS_SRC_ROOT to your source root to enable the code preview."));
        else if (ValueFormatter.IsTemplateLike(value))
            panel.Children.Add(Note("Compiled template — no XAML source info available (theme assemblies are built in Release). Its expanded controls are visible in the visual tree (tree panel, or 3D in \"Visual · all\" mode)."));
        return panel;
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = Palette.TextSecondary,
        TextWrapping = TextWrapping.Wrap,
    };
}
