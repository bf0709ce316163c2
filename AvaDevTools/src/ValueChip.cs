/*
 * Turns a property value into a small visual chip, or returns null when plain text suits it
 * better. TryCreate checks the value in a fixed order: resource markup extensions matched by type
 * name, template-like values, styled elements, then user-defined classes whose ToString is the
 * default, and anything else gets null. Resource chips look the key up through the context and
 * show the resolved value, with a color swatch for colors and brushes. Every chip is an icon glyph
 * plus monospace text in a rounded Border. When a source location is known, that border sits
 * inside a transparent button that opens a flyout. Each call builds new controls and keeps no
 * shared state.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace AvaDevTools;

/// <summary>
/// Renders a non-string value as a compact visual chip: resource references
/// (with the resolved value and a swatch), templates, styled elements and
/// plain objects. Returns null for values that are best shown as plain text.
/// </summary>
internal static class ValueChip
{
    public static Control? TryCreate(AvaloniaObject context, object? value)
    {
        // Null, strings and the UnsetValue singleton return null so the caller falls back to text;
        // UnsetValue is compared by reference.
        if (value == null || value is string || ReferenceEquals(value, AvaloniaProperty.UnsetValue))
            return null;

        string typeName = value.GetType().Name;

        // Matching on the simple type name catches these extension types from any namespace; the
        // flag only changes the icon and tooltip wording.
        if (typeName is "DynamicResourceExtension" or "StaticResourceExtension")
            return ResourceChip(context, value, typeName == "DynamicResourceExtension");

        // Order matters here: a value that is both template-like and a StyledElement gets the
        // template glyph because this check runs first.
        if (ValueFormatter.IsTemplateLike(value))
            return CodeChip("⟨⟩", ValueFormatter.Format(value), value);

        if (value is StyledElement)
            return CodeChip("▤", ValueFormatter.Format(value), value);

        if (IsPlainObject(value))
            return PlainObjectChip(value);

        return null;
    }

    private static Control ResourceChip(AvaloniaObject context, object value, bool isDynamic)
    {
        // ResourceKey is read by reflection, so a missing or null property gives a null key, the
        // text "?" and no lookup at all.
        object? key = value.GetType().GetProperty("ResourceKey")?.GetValue(value);
        string keyText = key?.ToString() ?? "?";
        bool resolved = false;
        object? resolvedValue = null;
        try
        {
            if (key != null)
            {
                // A Control resolves with its actual theme variant so theme-specific dictionaries
                // apply; any other AvaloniaObject falls back to application resources with no
                // variant.
                if (context is Control control)
                    resolved = control.TryFindResource(key, control.ActualThemeVariant, out resolvedValue);
                else
                {
                    var app = global::Avalonia.Application.Current;
                    if (app != null)
                        resolved = app.TryFindResource(key, out resolvedValue);
                }
            }
        }
        catch { /* show unresolved */ }

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        panel.Children.Add(Icon(isDynamic ? "◈" : "◇"));
        panel.Children.Add(MonoText(keyText, Palette.TextPrimary));
        if (resolved)
        {
            // The type check proves resolvedValue is non-null, which is why the null-forgiving
            // operator is used.
            if (resolvedValue is Color || resolvedValue is IBrush)
                panel.Children.Add(MiniSwatch(resolvedValue!));
            string preview = ValueFormatter.Format(resolvedValue);
            // A 40-character preview keeps its first 26 characters plus an ellipsis; the tooltip
            // still carries the full formatted value.
            if (preview.Length > 26) preview = preview.Substring(0, 26) + "…";
            panel.Children.Add(MonoText("= " + preview, Palette.TextSecondary));
        }

        string tip = (isDynamic ? "DynamicResource " : "StaticResource ") + keyText
            + (resolved ? "\nResolved: " + ValueFormatter.Format(resolvedValue) : "\n(not resolved here)");

        // The chip is clickable only when the resolved value has source info; otherwise it stays a
        // plain bordered chip with the tooltip.
        if (resolved && resolvedValue != null && SourceInfoHelper.Get(resolvedValue) != null)
            return InteractiveShell(panel, CodeHint.CreateFlyout(resolvedValue), tip + "\nClick to view source");

        var plain = Shell(panel);
        ToolTip.SetTip(plain, tip);
        return plain;
    }

    private static Control CodeChip(string icon, string text, object value)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        panel.Children.Add(Icon(icon));
        panel.Children.Add(MonoText(text, Palette.AccentSoft));

        var loc = SourceInfoHelper.Get(value);
        string tip = loc != null ? loc.Display + " — click to view source" : "Click for details";

        return InteractiveShell(panel, CodeHint.CreateFlyout(value), tip);
    }

    private static Control PlainObjectChip(object value)
    {
        Type type = value.GetType();
        // The type name is drawn in the accent color only when a source location is found,
        // matching whether the chip becomes clickable.
        var loc = CSharpSourceLocator.TryLocate(type);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        panel.Children.Add(Icon("{}"));
        panel.Children.Add(MonoText(type.Name, loc != null ? Palette.AccentSoft : Palette.TextPrimary));

        if (loc != null)
        {
            return InteractiveShell(panel,
                CodeHint.CreateFlyoutForLocation(loc, type.FullName ?? type.Name),
                type.FullName + "\n" + loc.Display + " — click to view source");
        }

        var plain = Shell(panel);
        ToolTip.SetTip(plain, type.FullName);
        return plain;
    }

    /// <summary>
    /// A project-local POCO worth rendering as an object card: user code
    /// (the namespace isn't one of the platform's), and not a primitive box.
    /// </summary>
    private static bool IsPlainObject(object value)
    {
        Type type = value.GetType();
        // Structs, primitives and enums are excluded, so only reference types can become object
        // cards.
        if (type.IsPrimitive || type.IsEnum || !type.IsClass) return false;
        string ns = type.Namespace ?? "";
        // The ordinal prefix test also excludes any namespace that merely begins with these words,
        // such as one starting with "SystemX".
        if (ns.StartsWith("Avalonia", StringComparison.Ordinal)
            || ns.StartsWith("System", StringComparison.Ordinal)
            || ns.StartsWith("Microsoft", StringComparison.Ordinal))
            return false;
        // For example, a class whose ToString returns "Point(1,2)" fails this equality, so the
        // method returns false and the value is shown as text.
        return (value.ToString() ?? "") == type.FullName; // unremarkable ToString → card earns its keep
    }

    // -- tiny visual primitives -----------------------------------------

    private static TextBlock Icon(string glyph)
    {
        return new TextBlock
        {
            Text = glyph,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.Accent,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static TextBlock MonoText(string text, IBrush foreground)
    {
        // CharacterEllipsis trimming only takes effect when the parent limits the text's width.
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontFamily = Palette.Mono,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    private static Border MiniSwatch(object value)
    {
        return new Border
        {
            Width = 12, Height = 12,
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb((byte)0x60, 0xFF, 0xFF, 0xFF)),
            Background = value is Color c ? new SolidColorBrush(c) : (IBrush)value,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static Border Shell(Control content)
    {
        // Left and center alignment keep the pill sized to its content instead of stretching
        // across the available cell.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(38, 42, 51)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 61, 71)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content
        };
    }

    /// <summary>
    /// The shell content wrapped in a borderless button that opens the given
    /// flyout when clicked.
    /// </summary>
    private static Control InteractiveShell(Control content, Flyout flyout, string tooltip)
    {
        // Zero padding, border and MinHeight make the button invisible around the shell; its
        // Flyout property opens the given flyout on click.
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            Content = Shell(content),
            Flyout = flyout,
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }
}
