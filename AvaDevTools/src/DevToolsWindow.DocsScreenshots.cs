/*
 * Drives the DevTools window and the inspected app through a fixed script, opening tabs, flyouts,
 * the palette and a second window, and saving a 2x still of each state into one directory. Each
 * step changes the UI, waits with a fixed delay or a polled condition, calls SaveStill2x, then
 * closes what it opened so the next step starts from a known state. Later steps reuse earlier
 * results: the DeployButton found early is selected, filtered and clicked for the timeline, and
 * the fleet pods line stays selected up to the windows capture. Once the try block is entered, the
 * process exits whether the script finishes, returns early or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Hold;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// Captures the documentation screenshots into <paramref name="frameDir"/>,
    /// one panel or flyout at a time, and then exits the app.
    /// </summary>
    private async Task DocsAssets(string frameDir)
    {
        // This call sits outside the try, so if it throws, the finally block never runs and the
        // exception reaches the caller's task instead of exiting the app.
        Directory.CreateDirectory(frameDir);
        try
        {
            // The fixed pauses here and between steps let layout and rendering catch up before
            // each still is saved.
            await Task.Delay(800);

            // ToList snapshots the descendants before any BoxShadow is reassigned, so the walk
            // does not run over a tree that is changing; every Border with at least one shadow is
            // reset to no shadow for all later captures.
            foreach (var border in _inspectedRoot.GetVisualDescendants().OfType<Border>().ToList())
            {
                if (border.BoxShadow.Count > 0)
                    border.BoxShadow = default;
            }

            // A context menu held open in the app, saved as a still.
            if (_inspectedRoot.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Flyout != null) is Button menuAnchor)
            {
                // The menu is built here rather than reusing the button's own flyout; the button
                // only serves as the anchor it opens against.
                var menu = new MenuFlyout();
                menu.Items.Add(new MenuItem { Header = "Deploy to eu-central", InputGesture = new KeyGesture(Key.D, KeyModifiers.Control) });
                menu.Items.Add(new MenuItem { Header = "Restart gateway" });
                menu.Items.Add(new Separator());
                menu.Items.Add(new MenuItem { Header = "Drain node…" });
                menu.ShowAt(menuAnchor);
                // The WaitUntil result is not checked, so the still is taken even if the arrange
                // never becomes valid within the limit.
                await WaitUntil(() => _inspectedRoot.IsArrangeValid, 3000);
                HoldMoment.Engage(_inspectedRoot);
                await Task.Delay(600);
                SaveStill2x(_inspectedRoot, Path.Combine(frameDir, "x-held.png"));
                HoldMoment.Release(_inspectedRoot);
                await Task.Delay(500);
            }

            // Without a DeployButton the remaining captures are skipped, but the finally block
            // still exits the app.
            if (FindAppControl("DeployButton") is not Button anchor) return;

            // The Background row's flyout, then the hero, 3D and problems captures.
            SelectVisualCompact(anchor);
            SelectTab("Properties");
            await Task.Delay(500);
            SetFilter("Background");
            await Task.Delay(500);
            if (RowFlyoutButton("Background", 4) is Button bg)
            {
                bg.Flyout?.ShowAt(bg);
                await Task.Delay(900);
                SaveStill2x(this, Path.Combine(frameDir, "x-provenance.png"));
                bg.Flyout?.Hide();
            }
            // Clearing the filter before reselecting restores the full property list for the hero
            // capture.
            SetFilter("");
            await Task.Delay(300);
            SelectElement(anchor);
            await Task.Delay(600);
            SaveStill2x(this, Path.Combine(frameDir, "x-hero.png"));
            SelectTab("3D");
            await Task.Delay(1500);
            SaveStill2x(this, Path.Combine(frameDir, "x-3d.png"));
            SelectTab("Problems");
            // The scan is awaited first, then the issue count is polled; the capture proceeds
            // either way, so an app with no issues still yields a problems still after the wait
            // ends.
            await _problemsTab.TriggerScan();
            await WaitUntil(() => _problemsTab.LastIssueCount > 0, 3000);
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "x-problems.png"));

            var rows = FlyoutButtons(_problemsTab);
            if (rows.FirstOrDefault(r => GlyphText(r).Contains("LatencyReadout")) is Button lat)
            {
                // Only the first problem row whose glyph text mentions LatencyReadout is opened;
                // with none, the detail capture is skipped.
                lat.Flyout.ShowAt(lat);
                await Task.Delay(900);
                SaveStill2x(this, Path.Combine(frameDir, "x-problem-detail.png"));
                lat.Flyout?.Hide();
                await Task.Delay(300);
            }

            // Seed the log with two warnings for the Logs capture.
            LogCapture.Publish(LogEventLevel.Warning, "Deploy", "canary p95 latency 340 ms — above the 250 ms budget");
            LogCapture.Publish(LogEventLevel.Warning, "Gateway", "gw-eu-2 handshake retry 3/5 — TLS session cache miss");
            SelectTab("Logs");
            await Task.Delay(600);
            SaveStill2x(this, Path.Combine(frameDir, "x-logs.png"));

            _palette.Show();
            await WaitUntil(() => _palette.List.Children.Count > 5, 3000);
            await Task.Delay(400);
            SaveStill2x(this, Path.Combine(frameDir, "x-palette-empty.png"));
            _palette.Input.Text = "deploy";
            await WaitUntil(() => _palette.List.Children.Count > 0, 3000);
            await Task.Delay(400);
            SaveStill2x(this, Path.Combine(frameDir, "x-palette-deploy.png"));
            _palette.Hide();
            await Task.Delay(300);

            _resourceExplainer.Show("AccentBrush", null);
            await Task.Delay(700);
            SaveStill2x(this, Path.Combine(frameDir, "x-resources.png"));
            _resourceExplainer.Hide();
            await Task.Delay(300);

            SelectTab("Timeline");
            _timelineTab.ObserveElement(_inspectedRoot);
            // The click event must be observed before ClickButton runs, or the click would not be
            // recorded and the wait below would not find a record.
            _timelineTab.Capture.SetEventObserved(Button.ClickEvent, true);
            await Task.Delay(300);
            ClickButton(anchor);
            await WaitUntil(() => _timelineTab.Capture.Count > 0, 3000);
            await Task.Delay(500);
            var recs = FlyoutButtons(_timelineTab);
            // LastOrDefault picks the most recent Click record, which is the one this step just
            // produced.
            if (recs.LastOrDefault(r => GlyphText(r).Contains("Click")) is Button rec)
            {
                rec.Flyout.ShowAt(rec);
                await Task.Delay(900);
                SaveStill2x(this, Path.Combine(frameDir, "x-route.png"));
                rec.Flyout?.Hide();
                await Task.Delay(300);
            }

            // A named Run inside the status TextBlock, with Properties filtered to foreground.
            if (FindAppControl("DeployStatus") is TextBlock tb &&
                tb.Inlines.OfType<Run>().FirstOrDefault(r => r.Name == "StatusRun") is Run sRun)
            {
                SelectElement(sRun);
                SelectTab("Properties");
                await Task.Delay(400);
                var boxes = this.GetVisualDescendants().OfType<TextBox>();
                // The filter box is found by its placeholder text; if none matches, filterBox
                // stays null and the inlines still is taken unfiltered.
                var filterBox = boxes.FirstOrDefault(t => t.PlaceholderText == "Filter properties…");
                if (filterBox != null) filterBox.Text = "foreground";
                await Task.Delay(600);
                SaveStill2x(this, Path.Combine(frameDir, "x-inlines.png"));
                if (filterBox != null) filterBox.Text = "";
                await Task.Delay(300);
            }

            var chooserFlyout = new Flyout
            {
                Placement = PlacementMode.Bottom,
            };
            // The pick callback only logs the file name and hides the flyout, so choosing an entry
            // opens nothing.
            chooserFlyout.Content = EditorLauncher.BuildChooserContent("MainWindow.axaml", 87,
                () => { DevLog($"CHOOSER pick -> {Path.GetFileName("MainWindow.axaml")}"); chooserFlyout.Hide(); });
            chooserFlyout.ShowAt(_pickButton);
            await Task.Delay(700);
            SaveStill2x(this, Path.Combine(frameDir, "x-chooser.png"));
            chooserFlyout.Hide();
            await Task.Delay(300);

            // The version text is set to an older string than the one offered below, so the badge
            // reads as an available update.
            _versionText.Text = "12.1.2";
            ShowUpdateBadge(new UpdateCheck.Info(
                "12.1.3",
                "https://releases.example/AvaDevTools/releases.html",
                new UpdateCheck.NoteBlock[]
                {
                    new("p", "The tree shows now: live, across every window, in any theme."),
                    new("h1", "New Features"),
                    new("bullet", "Live tree — shows new and removed elements in the tree without a refresh."),
                    new("bullet", "Hidden changes — flash the nearest visible line when the change is under a fold."),
                    new("bullet", "Pause — queues updates while you read, then applies them at once."),
                    new("bullet", "All windows, one DevTools — every window is a node of one tree; F12 works anywhere."),
                }));
            _updateFlyout.ShowAt(_versionBadge);
            await Task.Delay(700);
            SaveStill2x(this, Path.Combine(frameDir, "x-update.png"));
            _updateFlyout.Hide();

            // These lines put the badge back to its resting look with the real version, and
            // turning off hit testing keeps it from opening again.
            _versionText.Text = DevToolsVersion.Current;
            _versionText.Foreground = Palette.TextSecondary;
            _versionArrow.IsVisible = false;
            _versionBadge.IsHitTestVisible = false;
            await Task.Delay(300);

            // The fleet pods panel, revealed, expanded and selected in the tree.
            var pods = _inspectedRoot.GetVisualDescendants().OfType<WrapPanel>()
                .First(p => p.Name == "FleetPods");
            // The tree is rebuilt before Reveal and FindLine, so the lookup runs against the
            // current visual tree.
            _treeDoc.Rebuild();
            _treeDoc.Reveal(pods);
            var podsLine = _treeDoc.FindLine(pods);
            _treeDoc.Expand(podsLine, false);
            _treeView.SetSelectedLine(podsLine, true, true);
            SelectTab("Properties");
            await Task.Delay(400);

            // Adds a pod in the app and waits for the live tree to show it.
            ClickButton(_inspectedRoot.GetVisualDescendants().OfType<Button>()
                .First(b => b.Name == "FleetUp"));
            // The new pod is taken as the last child, read right after the click; an empty panel
            // would make the index minus one and throw into the catch.
            var pod = pods.Children[pods.Children.Count - 1];
            await WaitUntil(() => _treeDoc.FindLine(pod) != null, 1500);
            SaveStill2x(this, Path.Combine(frameDir, "x-live.png"));

            // A second window, so the tree shows every window.
            var auxWindow = new Window { Title = "Preferences", Width = 420, Height = 300,
                Content = new StackPanel() };
            // ShowActivated false and the Activate call below keep the DevTools window in front
            // for the capture.
            auxWindow.ShowActivated = false;
            auxWindow.Show();
            await WaitUntil(() => auxWindow.IsVisible, 3000);
            Activate();
            var selfLine = _treeDoc.FindLine(_inspectedRoot);
            // Collapsing the inspected root's line brings the second window's line into view next
            // to it.
            if (selfLine != null && selfLine.IsExpanded) _treeDoc.Collapse(selfLine);
            var auxLine = _treeDoc.FindLine(auxWindow);
            if (auxLine != null) _treeView.SetSelectedLine(auxLine, true, true);
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "x-windows.png"));
            auxWindow.Close();
            await Task.Delay(400);

            // The settings flyout, opened through the real entry point, then
            // its MCP page — two captures from one launch.
            OpenSettings(_settingsButton, false);
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "x-settings.png"));
            if (_settingsFlyout?.Content is Control host &&
                host.GetVisualDescendants().OfType<TabControl>().FirstOrDefault() is { } flyTabs)
            {
                // Only the first TabControl inside the settings flyout is switched; if the flyout
                // or its TabControl is missing, the MCP page still is skipped.
                flyTabs.SelectedIndex = McpSettingsPageIndex;
                await Task.Delay(600);
                SaveStill2x(this, Path.Combine(frameDir, "x-settings-mcp.png"));
            }
            _settingsFlyout?.Hide();
            await Task.Delay(300);

            // The client status line, for a server this process actually starts.
            if (AvaDevTools.Mcp.McpServer.IsRunning)
            {
                await CallOwnEndpoint();
                SelectTab("MCP Server");
                await Task.Delay(700);
                SaveStill2x(this, Path.Combine(frameDir, ".png"));
            }
        }
        catch (Exception e)
        {
            // Any failure is written to the console with this prefix, and the remaining captures
            // are abandoned.
            Console.WriteLine("DOCSSHOTS FAIL " + e);
        }
        finally
        {
            // A screenshot run exits the whole app here.
            Environment.Exit(0);
        }
    }
}
