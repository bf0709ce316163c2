using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Diagnostics;
using Avalonia.Styling;

namespace AvaDevTools;

internal static class StyleDiagnostics
{
    // Reading the cascade: Avalonia already maintains a per-target record of every active style
    // frame via ValueStoreDiagnostic.AppliedFrames (feeding DevTools' own Style Inspector). Each
    // frame carries its source (the matched Style) and its values(property + value), so the
    // cascade shown here is always exactly what the engine applied. Everything goes through
    // reflection so a future Avalonia that renames these internals degrades to empty lists
    // instead of breaking the build.

    private static readonly PropertyInfo? s_appliedFrames = typeof(ValueStoreDiagnostic).GetProperty("AppliedFrames");

    /// <summary>
    /// If this interface is not found, every frame accessor below is null and frames show only
    /// placeholder fields.
    /// </summary>
    private static readonly System.Type? s_frameInterface = typeof(ValueStoreDiagnostic).Assembly.GetType("Avalonia.Diagnostics.IValueFrameDiagnostic");
    private static readonly PropertyInfo? s_frameSource = s_frameInterface?.GetProperty("Source");
    private static readonly PropertyInfo? s_frameType = s_frameInterface?.GetProperty("Type");
    private static readonly PropertyInfo? s_frameIsActive = s_frameInterface?.GetProperty("IsActive");
    private static readonly PropertyInfo? s_framePriority = s_frameInterface?.GetProperty("Priority");
    private static readonly PropertyInfo? s_frameValues = s_frameInterface?.GetProperty("Values");
    private static readonly PropertyInfo? s_entryProperty = typeof(ValueEntryDiagnostic).GetProperty("Property");
    private static readonly PropertyInfo? s_entryValue = typeof(ValueEntryDiagnostic).GetProperty("Value");

    /// <summary>One applied style frame: the style that won at some priority, and its setters.</summary>
    internal sealed record FrameInfo(string Type, object? Source, bool IsActive, string Priority, IReadOnlyList<SetterInfo> Values)
    {
        /// <summary>The frame is active and contributes at least one value; an inactive frame (a style
        /// whose selector does not match now) contributes nothing.</summary>
        public bool HasValue => IsActive && Values.Count > 0;
    }

    /// <summary>One property a frame ultimately contributed, with its computed value.</summary>
    internal sealed record SetterInfo(AvaloniaProperty? Property, string Name, object? Value);

    /// <summary>Every active style frame for the object, highest priority first.</summary>
    public static IReadOnlyList<FrameInfo> GetFrames(AvaloniaObject target)
    {
        List<FrameInfo> result = new List<FrameInfo>();
        var diagnostic = target.GetValueStoreDiagnostic();
        if (s_appliedFrames?.GetValue(diagnostic) is not IEnumerable frames)
        {
            return result;
        }

        foreach (object? frame in frames)
        {
            if (frame is null)
            {
                continue;
            }

            List<SetterInfo> setters = new List<SetterInfo>();
            if (s_frameValues?.GetValue(frame) is IEnumerable values)
            {
                foreach (object? entry in values)
                {
                    if (entry is null)
                    {
                        continue;
                    }

                    var property = s_entryProperty?.GetValue(entry) as AvaloniaProperty;
                    // An entry whose property cannot be read is still listed, under the name "?".
                    setters.Add(new SetterInfo(property, property?.Name ?? "?", s_entryValue?.GetValue(entry)));
                }
            }

            result.Add(new FrameInfo(
                s_frameType?.GetValue(frame)?.ToString() ?? "?",
                s_frameSource?.GetValue(frame),
                s_frameIsActive?.GetValue(frame) as bool? ?? true,
                s_framePriority?.GetValue(frame)?.ToString() ?? "",
                setters));
        }

        // Avalonia lists the local frame first and the style frames lowest priority first, so the
        // style frames are turned round.
        int firstStyle = result.FindIndex(f => f.Type != "Local");
        if (firstStyle >= 0) result.Reverse(firstStyle, result.Count - firstStyle);
        return result;
    }

    /// <summary>
    /// Pseudo-class names (":pointerover") referenced anywhere in the object's effective style
    /// cascade: unstyled controls typically only show pseudo rules while hovered or pressed, so
    /// offering them lets those setters be authored at all, and Pin can capture the naturally
    /// applied value.
    /// </summary>
    public static IReadOnlyList<string> PseudoClassesIn(AvaloniaObject target)
    {
        // Ordinal set so a pseudo-class named by several frames or nested styles is listed once.
        HashSet<string> found = new HashSet<string>(StringComparer.Ordinal);
        // If reading the frames fails, the four standard names and anything collected before the
        // failure are still returned.
        try
        {
            foreach (FrameInfo frame in GetFrames(target))
            {
                CollectPseudo(frame.Source, found, depth: 0);
            }
        }
        catch
        {
        }

        List<string> ordered = new List<string>(s_standardPseudo);
        // Standard names are excluded here so each appears only once. The ordinal sort keeps the
        // rest in a stable order between calls.
        ordered.AddRange(found.Where(p => !s_standardPseudo.Contains(p)).OrderBy(p => p, StringComparer.Ordinal));
        // At most 12 names are returned, and the four standard names always survive the cut. For
        // example, 4 standard plus 10 discovered names keeps the standard four and the first 8
        // discovered in ordinal order.
        return ordered.Count <= 12 ? ordered : ordered.Take(12).ToList();
    }

    private static readonly string[] s_standardPseudo = [":pointerover", ":pressed", ":focus", ":disabled"];
    private static readonly Regex s_pseudoToken = new Regex(@":([a-zA-Z][\w\-]*)", RegexOptions.Compiled);

    private static void CollectPseudo(object? source, HashSet<string> found, int depth)
    {
        // Recursion stops below four nested levels, so only depths 0 to 4 are scanned.
        if (depth > 4)
        {
            return;
        }

        switch (source)
        {
            case Style style:
                if (style.Selector?.ToString() is { } text)
                {
                    foreach (Match match in s_pseudoToken.Matches(text))
                    {
                        int after = match.Index + match.Length;
                        // A token followed directly by '(' is a selector function taking arguments
                        // rather than a plain state name, so it is not offered.
                        if (after < text.Length && text[after] == '(')
                        {
                            continue;
                        }

                        // The regex group leaves out the leading colon, so it is put back to match
                        // the format of the standard names.
                        found.Add(":" + match.Groups[1].Value);
                    }
                }

                foreach (var child in style.Children)
                {
                    CollectPseudo(child, found, depth + 1);
                }

                break;
            case ControlTheme theme:
                foreach (var child in theme.Children)
                {
                    CollectPseudo(child, found, depth + 1);
                }

                break;
        }
    }
}
