/*
 * Builds the About dialog entirely in code and shows it as a modal window owned by this DevTools
 * window. It stacks a title, a version header, aligned label/value detail rows, a feedback row and
 * a Close button into one StackPanel that becomes the dialog's content. ToolsVersion,
 * ToolsCaption, FeedbackEmail and FeedbackUrl come from the rest of the partial class, and the
 * feedback buttons hand off to SendFeedback and SourceInfoHelper.OpenUrl.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using AvaDevTools.Variants;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>Open the Help · About dialog.</summary>
    private void ShowAbout()
    {
        var asm = typeof(DevToolsWindow).Assembly;
        // AssemblyName.Version can be null, so the row then shows "?" rather than an empty value.
        var ver = asm.GetName().Version?.ToString() ?? "?";

        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text = "🛠  AvaDevTools", FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold });

        // Header line: version + caption together, separated by a bullet.
        var header = new TextBlock { FontSize = 13, Foreground = Avalonia.Media.Brushes.DimGray, TextWrapping = Avalonia.Media.TextWrapping.WrapWithOverflow };
        // Separate Run pieces let the version use a monospace semibold face while the bullet and
        // caption stay dim, all wrapping together inside one TextBlock.
        header.Inlines!.Add(new Avalonia.Controls.Documents.Run(ToolsVersion)
            { FontFamily = new Avalonia.Media.FontFamily("JetBrains Mono, Consolas, Menlo, Monospace"),
              FontWeight = Avalonia.Media.FontWeight.SemiBold });
        header.Inlines!.Add(new Avalonia.Controls.Documents.Run(" · ") { Foreground = Avalonia.Media.Brushes.DimGray });
        header.Inlines!.Add(new Avalonia.Controls.Documents.Run(ToolsCaption) { Foreground = Avalonia.Media.Brushes.DimGray });
        stack.Children.Add(header);

        // Detail rows, formatted as labels + mono values so the column
        // lines up for visual scan.
        var rows = new (string Key, string Val)[]
        {
            ("AvaDevTools version:",         ToolsVersion),
            ("    Assembly version:",    ver),
            ("    Runtime:",            RuntimeInformation.FrameworkDescription),
            ("    OS:",                 RuntimeInformation.OSDescription + " — " + RuntimeInformation.OSArchitecture),
        };
        // Each tuple becomes a horizontal label/value pair; the indented labels are plain text, so
        // the leading spaces are what visually nest them under the first row.
        foreach (var (k, v) in rows)
        {
            var pair = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            // MinWidth 150 on every label keeps the values starting at the same x position, as
            // long as no label grows wider than that.
            pair.Children.Add(new TextBlock { Text = k, Foreground = Avalonia.Media.Brushes.DimGray, MinWidth = 150 });
            pair.Children.Add(new TextBlock { Text = v, FontFamily = new Avalonia.Media.FontFamily("JetBrains Mono, Consolas, Menlo, Monospace") });
            stack.Children.Add(pair);
        }

        // Feedback row — mail button + GitHub issues link so users
        // can send feedback from the About panel.
        var fb = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        // Reusing the same 150 MinWidth lines the feedback buttons up with the value column of the
        // detail rows.
        fb.Children.Add(new TextBlock { Text = "Feedback:", Foreground = Avalonia.Media.Brushes.DimGray, MinWidth = 150 });
        var mail = new Button
        {
            Content = FeedbackEmail,
            Padding = new Avalonia.Thickness(6, 2),
            FontFamily = new Avalonia.Media.FontFamily("JetBrains Mono, Consolas, Menlo, Monospace"),
        };
        ToolTip.SetTip(mail, "Open your mail client addressed to " + FeedbackEmail);
        // The dialog stays open after either feedback button is clicked; only the Close button
        // dismisses it.
        mail.Click += (_, _) => SendFeedback();
        fb.Children.Add(mail);
        var gh = new Button
        {
            Content = "GitHub",
            Padding = new Avalonia.Thickness(6, 2),
        };
        ToolTip.SetTip(gh, "Open the AvaDevTools GitHub issues page in your browser.\n" + FeedbackUrl);
        gh.Click += (_, _) => SourceInfoHelper.OpenUrl(FeedbackUrl);
        fb.Children.Add(gh);
        stack.Children.Add(fb);

        // The Close button is created here, but its handler is attached after dlg exists because
        // the lambda needs dlg. It is added last so it sits at the bottom of the stack.
        var close = new Button { Content = "Close", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Padding = new Avalonia.Thickness(8, 4), Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var dlg = new Window
        {
            Title = "About AvaDevTools",
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420,
            Content = stack,
        };
        close.Click += (_, _) => dlg.Close();
        stack.Children.Add(close);
        // ShowDialog's returned task is not awaited, so ShowAbout returns as soon as the dialog
        // opens. Passing this as owner is what CenterOwner uses to position the dialog.
        dlg.ShowDialog(this);
    }
}
