/*
 * Builds a read-only, coloured excerpt of a XAML file around a source location, marks the target
 * line and adds a button that hands the path and line to EditorLauncher. TryBuild reads the whole
 * file, takes a window of lines around the target and turns each into a row of line number plus
 * code. Highlight splits a line with one regex into coloured runs for the matches and plain runs
 * for the gaps. TryBuild returns null when the path is missing, the file doesn't exist, can't be
 * read or is empty, so callers must handle having no view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// A small read-only editor rendering the source around a selected element's
/// <c>x:Name</c> declaration. Intentionally not a full code editor — for editing, the
/// "Open in editor" button hands the location off to the real thing.
/// </summary>
internal static class XamlCodeView
{
    private static readonly IBrush s_tagBrush = new SolidColorBrush(Color.FromRgb(0x6F, 0xA8, 0xFF));
    private static readonly IBrush s_attrBrush = new SolidColorBrush(Color.FromRgb(0x9C, 0xDC, 0xFE));
    private static readonly IBrush s_stringBrush = new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78));
    private static readonly IBrush s_commentBrush = new SolidColorBrush(Color.FromRgb(0x6A, 0x99, 0x55));
    private static readonly IBrush s_punctBrush = new SolidColorBrush(Color.FromRgb(0x80, 0x88, 0x96));
    private static readonly IBrush s_targetLineBg = new SolidColorBrush(Color.FromArgb(0x2E, 0x5B, 0x8C, 0xFF));

    /// <summary>
    /// Capture groups in order: comment, tag name with its opening "&lt;" or "&lt;/", tag end
    /// "/&gt;" or "&gt;", attribute name followed by "=", double-quoted string; Highlight tests the
    /// groups in this order to pick a brush.
    /// </summary>
    private static readonly Regex s_tokens = new(
        @"(<!--.*?-->)|(</?[A-Za-z][\w\.:]*)|(/?>)|([A-Za-z][\w\.:]*(?=\s*=))|(""[^""]*"")",
        RegexOptions.Compiled);

    public static Control? TryBuild(SourceInfoHelper.SourceLocation location)
    {
        string? path = location.FilePath;
        if (path is null || !File.Exists(path))
            return null;

        string[] lines;
        try
        {
            // Any failure while reading returns null, the same as a missing file.
            lines = File.ReadAllLines(path);
        }
        catch
        {
            return null;
        }

        if (lines.Length == 0)
            return null;

        // The element tag usually starts a few lines above the x:Name attribute, so show
        // enough `above` to lay the tag context out.
        int target = Math.Clamp(location.Line, 1, lines.Length);
        int first = Math.Max(1, target - 7);
        int last = Math.Min(lines.Length, target + 14);

        var stack = new StackPanel();
        for (int number = first; number <= last; number++)
        {
            var gutter = new TextBlock
            {
                Text = number.ToString(),
                Width = 34,
                TextAlignment = TextAlignment.Right,
                Foreground = Palette.TextSecondary,
                FontFamily = Palette.Mono,
                FontSize = 11,
                Margin = new Thickness(0, 0, 10, 0)
            };

            var code = new TextBlock { FontFamily = Palette.Mono, FontSize = 11 };
            // Inlines may be null on a new TextBlock, so it is created before runs are added.
            code.Inlines ??= new InlineCollection();
            // Line numbers are 1-based, the array is 0-based.
            foreach (Run run in Highlight(lines[number - 1]))
                code.Inlines.Add(run);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(gutter);
            row.Children.Add(code);

            Control line = number == target
                ? new Border { Background = s_targetLineBg, CornerRadius = new CornerRadius(2), Child = row }
                : row;
            stack.Children.Add(line);
        }

        var openButton = new Button { Content = "Open in editor ↗", FontSize = 11, Padding = new Avalonia.Thickness(6, 2) };
        // Opens at location.Line as given, not at the clamped target.
        openButton.Click += (_, _) => EditorLauncher.Open(path, location.Line, openButton);
        DockPanel.SetDock(openButton, Dock.Right);

        // In a DockPanel the last child fills what is left, so the location text takes the space
        // beside the right-docked button.
        var header = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        header.Children.Add(openButton);
        header.Children.Add(new TextBlock { Text = location.Display, FontSize = 11, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(header, Dock.Top);

        var wrapper = new DockPanel { MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Left };
        wrapper.Children.Add(header);
        // The scroll viewer is the last child and fills below the header, up to 420 pixels high.
        wrapper.Children.Add(new ScrollViewer { MaxHeight = 420, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = stack });
        return wrapper;
    }

    /// <summary>
    /// Example: &lt;Button x:Name="Ok"&gt; gives "&lt;Button" as tag, " " plain, "x:Name" as
    /// attribute (the lookahead needs "="), "=" plain, "\"Ok\"" as string and "&gt;" as
    /// punctuation.
    /// </summary>
    private static IEnumerable<Run> Highlight(string line)
    {
        var runs = new List<Run>();
        int position = 0;
        foreach (Match match in s_tokens.Matches(line))
        {
            if (match.Index > position)
                runs.Add(new Run(line.Substring(position, match.Index - position)) { Foreground = Palette.TextPrimary });

            IBrush brush = match.Groups[1].Success ? s_commentBrush
                         : match.Groups[2].Success ? s_tagBrush
                         : match.Groups[3].Success ? s_punctBrush
                         : match.Groups[4].Success ? s_attrBrush
                         : s_stringBrush;
            runs.Add(new Run(match.Value) { Foreground = brush });
            position = match.Index + match.Length;
        }

        if (position < line.Length)
            runs.Add(new Run(line.Substring(position)) { Foreground = Palette.TextPrimary });

        // An empty line still gets a single-space run, so its row is not left without text.
        if (runs.Count == 0)
            runs.Add(new Run(" "));

        return runs;
    }
}
