using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaDevTools.Hold;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// The window's own actions that the toolbar, the tabs, the property rows and the About panel
/// call by name.
/// </summary>
public sealed partial class DevToolsWindow
{
    /// <summary>The version shown in the About panel.</summary>
    private static string ToolsVersion => DevToolsVersion.Current;

    /// <summary>The About panel's caption: the Avalonia these tools run against.</summary>
    private static string ToolsCaption =>
        "for Avalonia " + (typeof(AvaloniaObject).Assembly.GetName().Version?.ToString(3) ?? "?");

    /// <summary>Where the About panel's mail button writes to: AVA_DEVTOOLS_FEEDBACK_EMAIL, else the
    /// feedback address of the issue tracker's host.</summary>
    private static string FeedbackEmail =>
        Environment.GetEnvironmentVariable("AVA_DEVTOOLS_FEEDBACK_EMAIL") is { Length: > 0 } email
            ? email
            : "feedback@" + new Uri(FeedbackUrl).Host;

    /// <summary>Opens the mail client on a message to <see cref="FeedbackEmail"/>.</summary>
    private static void SendFeedback()
        => SourceInfoHelper.OpenUrl("mailto:" + FeedbackEmail + "?subject=" + Uri.EscapeDataString("AvaDevTools " + ToolsVersion));

    /// <summary>Selects the right pane's tab whose header matches <paramref name="title"/>, ignoring
    /// case. An unknown title leaves the selection as it is.</summary>
    internal void SelectTab(string title)
    {
        if (_propertiesTabs is not { } tabs) return;
        foreach (var item in tabs.Items)
            if (item is TabItem t
                && string.Equals(t.Header as string, title, StringComparison.OrdinalIgnoreCase))
                tabs.SelectedItem = t;
    }

    /// <summary>One row of the capture chooser.</summary>
    private static Button AddCaptureRow(Panel panel, string icon, string label)
    {
        var button = MenuRowButton(label, Icons.Get(icon, null, 12));
        panel.Children.Add(button);
        return button;
    }

    private void CapturePngToClipboard(TreeLine line)
    {
        // _captureFlyout may be null. The flyout is hidden before the copy starts.
        _captureFlyout?.Hide();
        _ = CopyElementScreenshot(line.Element!);
    }

    private void CaptureReportToClipboard(TreeLine line)
    {
        _captureFlyout?.Hide();
        _ = CopyBugReport(line);
    }

    /// <summary>The element whose styles explain a hold that froze no popup: the first pinned
    /// element, or null when nothing is pinned.</summary>
    private static Visual? StyleContextTarget(HoldMoment.Session session)
        => session.PinnedElements.OfType<Visual>().FirstOrDefault();

    /// <summary>Pins or unpins the property by name and refreshes the list.</summary>
    private void TogglePin(PropertyEntryViewModel entry)
    {
        // Pins are keyed by property name only. The view is then refreshed so the list reflects
        // the new pin state.
        PinnedProperties.Toggle(entry.Name);
        _viewModel.RefreshView();
    }

    /// <summary>Tracks the entry's property across the tree: every element is grouped by its
    /// value, the tree marks each line with its group's color and the footer shows the legend.
    /// Any earlier tracking stops first.</summary>
    private void StartTracking(PropertyEntryViewModel entry)
    {
        StopTracking();
        var tracker = new ValueTracker(entry.Name, entry.ShortName, entry.AvaloniaPropertyRef);
        // A watched element changing the value refreshes the marks and the legend, 250 ms later.
        tracker.Changed += ScheduleTrackingRefresh;
        _tracker = tracker;
        tracker.Recount(_treeDoc.Root, _treeDoc.Structure);
        _treeView.TrackMarkProvider = TrackMarkFor;
        _treeView.TrackedLiveProperty = entry.AvaloniaPropertyRef;
        UpdateTrackLegend();
        _treeView.Refresh();
        _viewModel.RefreshTrackState();
    }

    /// <summary>Ends value tracking: the marks, the legend and the rows' tracked state go.</summary>
    private void StopTracking()
    {
        if (_tracker is not { } tracker) return;
        _trackRefreshTimer?.Stop();
        tracker.Changed -= ScheduleTrackingRefresh;
        tracker.Dispose();
        _tracker = null;
        _treeView.TrackMarkProvider = null;
        _treeView.TrackedLiveProperty = null;
        UpdateTrackLegend();
        _treeView.Refresh();
        _viewModel.RefreshTrackState();
    }
}
