using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace BelbeTec.Converters;

/// <summary>
/// Seconds as "HH:mm:ss".
/// </summary>
public class SecondsToTimeConverter : IValueConverter
{
    /// <summary>
    /// Values that are not int pass through unchanged. "hh" is the hour part, so it wraps at a day:
    /// 90000 s (25 h) shows "01:00:00".
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int seconds ? TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss") : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// The first value as text, cut to 60 characters with an ellipsis.
/// </summary>
public class TruncateConverter : IMultiValueConverter
{
    private const int MaxLength = 60;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = values.Count > 0 ? values[0] as string ?? "" : "";
        // The result is at most 60 characters: 59 kept plus "…". A 61-character text shrinks to
        // 60; exactly 60 stays as is. A first value that is not a string shows as empty.
        return text.Length > MaxLength ? text[..(MaxLength - 1)] + "…" : text;
    }
}

public class BytesToBitmapConverter : IValueConverter
{
    public static BytesToBitmapConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, empty and non-byte[] values give no image; bytes that fail to decode also give
        // null.
        if (value is not byte[] { Length: > 0 } bytes) return null;
        try
        {
            return new Bitmap(new MemoryStream(bytes));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class IsZeroConverter : IValueConverter
{
    public static IsZeroConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null || value is int count && count == 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
