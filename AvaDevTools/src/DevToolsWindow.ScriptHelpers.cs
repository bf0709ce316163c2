using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Mcp;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// The small helpers the start-up scripts (AVA_DEVTOOLS_SCENARIO*, the docs shots, the element
/// and window screenshots) share.
/// </summary>
public sealed partial class DevToolsWindow
{
    /// <summary>The first control of that name in any inspected app window, or null.</summary>
    private Control? FindAppControl(string name)
        => _scope.TopLevels
            .SelectMany(top => top.GetVisualDescendants())
            .OfType<Control>()
            .FirstOrDefault(c => c.Name == name);

    /// <summary>Types into the Properties filter box, the way a user narrows the list.</summary>
    private void SetFilter(string text)
    {
        if (this.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => t.PlaceholderText == "Filter properties…") is { } filterBox)
            filterBox.Text = text;
    }

    /// <summary>The Properties list row of the property with that short name (its seven-column
    /// grid, see <see cref="RowColumns"/>), or null when the row is not realized.</summary>
    private Grid? RowGrid(string shortName)
        => _propertiesList?.GetVisualDescendants().OfType<Grid>()
            .FirstOrDefault(g => g.ColumnDefinitions.Count == 7
                && g.DataContext is PropertyEntryViewModel entry && entry.ShortName == shortName);

    /// <summary>The flyout button in one grid column of a property's row, or null.</summary>
    private Button? RowFlyoutButton(string shortName, int column)
        => RowGrid(shortName)?.Children
            .Where(c => Grid.GetColumn(c) == column)
            .SelectMany(c => c.GetSelfAndVisualDescendants().OfType<Button>())
            .FirstOrDefault(b => b.Flyout != null);

    /// <summary>The pin buttons of the open card's member rows titled with one of
    /// <paramref name="titles"/>.</summary>
    private static List<Button> CardPinButtons(Flyout flyout, params string[] titles)
        => ((flyout.Content as Visual)?.GetSelfAndVisualDescendants().OfType<Panel>() ?? [])
            .Where(p => p is not Grid)
            .SelectMany(VisibleCards)
            .Where(g => g.Children.Count > 0 && titles.Contains(CardTitle(g)))
            .Select(CardPin)
            .OfType<Button>()
            .ToList();

    /// <summary>A line on the console for whoever runs the script.</summary>
    private static void DevLog(string message) => Console.WriteLine(message);

    /// <summary>The element id the find_elements reply gave the named app control, or 0 when the
    /// reply does not list it. Ids are handed out once per element, so the control's own id is
    /// the one the reply carries.</summary>
    private int IdInReply(string reply, string name)
        => reply.Contains(name, StringComparison.Ordinal) && FindAppControl(name) is { } control
            ? ElementHandles.For(control)
            : 0;

    /// <summary>Calls this process's own MCP endpoint over HTTP, as an outside client does:
    /// initialize, then one tool call.</summary>
    private static async Task CallOwnEndpoint()
    {
        if (McpServer.Endpoint is not { } endpoint) return;
        using var http = new HttpClient();
        foreach (var request in new[]
        {
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"AvaDevTools\",\"version\":\"" + DevToolsVersion.Current + "\"}}}",
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"find_elements\",\"arguments\":{\"query\":\"Deploy\"}}}",
        })
        {
            using var response = await http.PostAsync(endpoint, new StringContent(request, Encoding.UTF8, "application/json"));
        }
    }

    /// <summary>The selected element rendered on its own, or null when nothing visual is selected.</summary>
    private RenderTargetBitmap? ElementScreenshotBitmap()
        => _viewModel.SelectedElement is Visual element ? BugReport.RenderElement(element) : null;

    /// <summary>Saves the shot and ends the process, whatever happens, so this option always closes
    /// the tool after one attempt.</summary>
    private static void WriteBitmap(Bitmap? bitmap, string path)
    {
        try
        {
            bitmap?.Save(path);
        }
        finally
        {
            Environment.Exit(0);
        }
    }

    /// <summary>Renders the inspected root to <paramref name="screenshotPath"/> once the window has
    /// settled, then exits (see <see cref="ExitShotState"/>).</summary>
    private void CaptureScreenshot(string screenshotPath)
    {
        var shot = new ExitShotState
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) },
            request = new ShotRequest { root = _inspectedRoot, screenshotPath = screenshotPath },
        };
        shot.timer.Tick += shot.OnTick;
        shot.timer.Start();
    }

    private sealed partial class ExitShotState
    {
        internal DispatcherTimer timer;
        internal ShotRequest request;
    }

    /// <summary>What the exit shot renders and where it saves it.</summary>
    private sealed class ShotRequest
    {
        internal TopLevel root;
        internal string screenshotPath;
    }
}

/// <summary>Marks a moment of a scripted story on the console, so the frames recorded around it can
/// be told apart.</summary>
internal static class FrameSamplerLog
{
    internal static void Mark(string name) => Console.WriteLine($"FRAMEMARK {name} {DateTime.UtcNow:HH:mm:ss.fff}");
}
