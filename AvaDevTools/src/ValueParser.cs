using System;
using System.ComponentModel;
using System.Globalization;

namespace AvaDevTools;

/// <summary>
/// Converts the text typed into the live-edit box into a value of the requested type,
/// using Avalonia's own type converters (the same wire format as XAML attributes).
/// </summary>
internal static class ValueParser
{
    public static object? Parse(Type type, string text)
    {
        // Unwrap Nullable<T> so an edit of an int? property parses the text as an int.
        var underlying = Nullable.GetUnderlyingType(type);
        type = underlying ?? type;
        text = text.Trim();

        // Only reference types and Nullable<T> can take null here. For a non-nullable value type,
        // "null" falls through to the parsers below.
        if (text is "(null)" or "null" && (!type.IsValueType || underlying != null))
            return null;

        if (type == typeof(string) || type == typeof(object))
            return text;

        if (type.IsEnum)
            return Enum.Parse(type, text, ignoreCase: true);

        // Parse with the invariant culture so "0.5" means the same under every system locale.
        if (type.IsPrimitive || type == typeof(decimal))
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        if (type == typeof(TimeSpan))
            return TimeSpan.Parse(text, CultureInfo.InvariantCulture);

        if (type == typeof(Guid))
            return Guid.Parse(text);

        // Avalonia wire formats: "8,4" thicknesses, "#RRGGBB" colours, "0.5,0,0.5,1" points...
        if (type == typeof(Avalonia.Thickness)) return Avalonia.Thickness.Parse(text);
        if (type == typeof(Avalonia.CornerRadius)) return Avalonia.CornerRadius.Parse(text);
        if (type == typeof(Avalonia.Media.Color)) return Avalonia.Media.Color.Parse(text);
        if (typeof(Avalonia.Media.IBrush).IsAssignableFrom(type)) return Avalonia.Media.Brush.Parse(text);
        if (type == typeof(Avalonia.Point)) return Avalonia.Point.Parse(text);
        if (type == typeof(Avalonia.Size)) return Avalonia.Size.Parse(text);
        if (type == typeof(Avalonia.Rect)) return Avalonia.Rect.Parse(text);
        if (type == typeof(Avalonia.Controls.GridLength)) return Avalonia.Controls.GridLength.Parse(text);
        if (type == typeof(Avalonia.Media.FontFamily)) return Avalonia.Media.FontFamily.Parse(text);

        // Fallback for any other type, again culture-independent. Bad text anywhere above throws
        // from the parser itself, so callers must catch.
        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(typeof(string)))
            return converter.ConvertFromInvariantString(text);

        throw new NotSupportedException($"Editing values of type {type.Name} is not supported.");
    }
}
