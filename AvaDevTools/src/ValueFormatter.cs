/*
 * Converts any property value into a short display string by testing cases in order: null and
 * UnsetValue, strings, markup extensions matched by type name and read by reflection, bindings,
 * template-like objects, elements, brush kinds, and finally ToString. The first matching arm wins,
 * so an element whose type name ends in Template is shown as a template, not by its Name.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// Turns a declared/resolved property value into a compact, human string. Markup
/// extensions and template types are read via reflection.
/// </summary>
internal static class ValueFormatter
{
    public static string Format(object? value) => value switch
    {
        null => "(null)",
        _ when value == (object)AvaloniaProperty.UnsetValue => "(unset)",
        string s => s,

        // Markup extensions: surface the key/path instead of rendering the type name.
        _ when value.GetType().Name == "DynamicResourceExtension" =>
            $"DynamicResource {ReflectGet(value, "ResourceKey")}",
        _ when value.GetType().Name == "StaticResourceExtension" =>
            $"StaticResource {ReflectGet(value, "ResourceKey")}",
        _ when value.GetType().Name == "CompiledBindingExtension" =>
            $"CompiledBinding {ReflectGet(value, "Path")}",

        TemplateBinding tb => $"TemplateBinding {tb.Property?.Name}",
        Binding b => $"Binding {b.Path}",

        _ when IsTemplateLike(value) => FormatTemplate(value),

        // A control → its type name, plus its Name when it has one.
        StyledElement element => element.Name is { Length: > 0 } n
            ? $"{value.GetType().Name} \"{n}\""
            : value.GetType().Name,

        IGradientBrush gradient => FormatGradient(gradient),
        IImageBrush image => FormatImageBrush(image),
        VisualBrush visualBrush => $"Visual brush — {visualBrush.Visual?.GetType().Name ?? "(no visual)"}, {visualBrush.Stretch}",

        _ => ToDisplay(value),
    };

    /// <summary>
    /// Any one of three tests is enough: an IDataTemplate, a type name ending in Template, or an
    /// implemented interface whose name starts with ITemplate.
    /// </summary>
    public static bool IsTemplateLike(object value) =>
        value is IDataTemplate
        || value.GetType().Name.EndsWith("Template", StringComparison.Ordinal)
        || value.GetType().GetInterfaces().Any(i => i.Name.StartsWith("ITemplate", StringComparison.Ordinal));

    private static string FormatTemplate(object value)
    {
        // TargetType is read by reflection. A missing property, or a null or non-Type value,
        // leaves just the type name; otherwise the result looks like "ControlTemplate → Button".
        var targetType = value.GetType().GetProperty("TargetType")?.GetValue(value) as Type;
        return targetType is null ? value.GetType().Name : $"{value.GetType().Name} → {targetType.Name}";
    }

    private static string FormatGradient(IGradientBrush gradient)
    {
        var stops = gradient.GradientStops;
        // Radial is tested before conic, and any other gradient is labelled linear.
        var kind = gradient is IRadialGradientBrush ? "Radial" : gradient is IConicGradientBrush ? "Conic" : "Linear";
        // Only the first and last stop colors are shown. With zero stops the range is omitted,
        // giving "Linear gradient, 0 stops".
        var range = stops.Count > 0 ? $": {stops[0].Color} → {stops[stops.Count - 1].Color}" : "";
        return $"{kind} gradient, {stops.Count} stops{range}";
    }

    private static string FormatImageBrush(IImageBrush image)
    {
        var source = image.Source is null ? "(no source), " : "";
        return $"Image brush — {source}{image.Stretch}, {image.TileMode}";
    }

    private static string ToDisplay(object value)
    {
        var text = value.ToString() ?? "";
        // When ToString returns the full type name, as the default implementation does, only the
        // short name is shown; for example "System.Object" becomes "Object".
        return text == value.GetType().FullName ? value.GetType().Name : text;
    }

    private static object? ReflectGet(object value, string propertyName)
    {
        try
        {
            return value.GetType().GetProperty(propertyName)?.GetValue(value);
        }
        catch
        {
            return null;
        }
    }
}
