using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Zaldelin.Shared.Models;

namespace BelbeTec.Helpers;

public static class ReleaseNotesHelper
{
    public static void ShowNewVersion(TextBlock textblock, DaemonLatestVersionResponse latest)
    {
        textblock.Inlines ??= new InlineCollection();
        textblock.Inlines.Add(new Run(" " + latest.VersionInfo) { FontWeight = FontWeight.Bold });
    }

    /// <summary>
    /// Shows the notes; without notes the panel is hidden and the window shrinks to its content.
    /// </summary>
    public static void Show(Avalonia.Controls.Window window, StackPanel releaseNotesPanel, TextBlock textblock, string? text)
    {
        var hasNotes = !string.IsNullOrWhiteSpace(text);
        textblock.Text = text;
        releaseNotesPanel.IsVisible = hasNotes;
        if (!hasNotes) window.SizeToContent = SizeToContent.Height;
    }
}
