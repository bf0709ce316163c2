/*
 * Drives a scripted walk through the inspected app from the inspector window, clicking its buttons
 * and menu items and steering the tree view, with timed pauses. It marks frames l02 to l06 through
 * FrameSamplerLog as it goes. Elements of the inspected app are found by Name through
 * _inspectedRoot's visual descendants, and their tree lines through _treeDoc.FindLine. Any
 * exception is caught and printed, and the finally block ends the process with exit code 0 whether
 * or not the walk finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace AvaDevTools
{
    /// <summary>Visual tree + XAML inspector. Live-bound node rows update without
    /// rebuilding the tree; periodic refresh picks up structural changes.</summary>
    public sealed partial class DevToolsWindow : Window
    {
        // Scripted walk through the inspected app, marking frames as it goes;
        // the process exits once the walk ends.
        private async void RunLiveStory(string frameDir)
        {
            // Creates the frame directory up front; if it already exists, this does nothing.
            Directory.CreateDirectory(frameDir);
            // Everything after this point is covered by the catch, so a missing named element
            // (First throws) ends the walk with a LIVESTORY FAIL line.
            try
            {
                await Task.Delay(800);

                // Scope the INSPECTED Fleet panel so the whole tree isn't shown
                var fleetPanel = _inspectedRoot.GetVisualDescendants()
                    .OfType<WrapPanel>().First(p => p.Name == "FleetPods");
                // The panel is revealed in the tree before FindLine is called, so the lookup has a
                // line to return.
                _treeDoc.Reveal(fleetPanel);
                var fleetLine = _treeDoc.FindLine(fleetPanel);
                _treeDoc.Expand(fleetLine, allDescendants: false);
                _treeView.SetSelectedLine(fleetLine, true, focus: true); // spotlight it
                await Task.Delay(400);

                var fleetButton = _inspectedRoot.GetVisualDescendants()
                    .OfType<Button>().First(b => b.Name == "FleetUp");
                ClickButton(fleetButton);
                // Takes whatever child is last right after the click; that control is what the
                // next wait looks for in the tree.
                Control pod = fleetPanel.Children[^1];

                await WaitUntil(() => _treeDoc.FindLine(pod) != null, 1500);
                FrameSamplerLog.Mark("l02");

                // The two clicks below happen while the live toggle is unchecked, so frame l03 is
                // marked in that state before the toggle is checked again.
                _liveButton.IsChecked = false;
                ClickButton(fleetButton);
                ClickButton(fleetButton);
                await Task.Delay(500);
                FrameSamplerLog.Mark("l03");
                _liveButton.IsChecked = true;
                await Task.Delay(400);

                // Console preferences page opens; then scope to THAT page
                var envButton = _inspectedRoot.GetVisualDescendants()
                    .OfType<Button>().First(b => b.Name == "EnvMenuButton");
                // Raises the click only when the flyout is a MenuFlyout holding a MenuItem with
                // exactly this header; otherwise nothing is raised and the wait below may end with
                // prefs still null.
                if (envButton.Flyout is MenuFlyout envFlyout
                    && envFlyout.Items.OfType<MenuItem>().FirstOrDefault(
                        m => m.Header as string == "Console preferences…") is { } prefsItem)
                {
                    prefsItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                }
                Control? prefs = null;
                // The assignment inside the lambda keeps the found page in prefs, so prefs stays
                // null if the page never appears, which is why both blocks below check it.
                await WaitUntil(() => (prefs = _inspectedRoot.GetVisualDescendants()
                    .OfType<Control>().FirstOrDefault(c => c.Name == "PreferencesPage")) != null, 3000);
                Activate();
                var rootLine = _treeDoc.FindLine(_inspectedRoot);
                // Collapses the root line only when it is expanded.
                if (rootLine != null && rootLine.IsExpanded) _treeDoc.Collapse(rootLine);

                if (prefs != null)
                {
                    var ln = _treeDoc.FindLine(prefs);
                    if (ln != null)
                    {
                        _treeDoc.Expand(ln, allDescendants: false);
                        _treeView.SetSelectedLine(ln, true, true);
                    }
                }
                await Task.Delay(600);
                FrameSamplerLog.Mark("l04");
                if (prefs != null)
                {
                    // The line is looked up again because the earlier ln is local to its own
                    // block.
                    var ln = _treeDoc.FindLine(prefs);
                    if (ln != null) ScopeToLine(ln);
                }
                await Task.Delay(500);
                FrameSamplerLog.Mark("l05");
                // Leaves the scope set by ScopeToLine before Settings is opened.
                ExitScope();
                await Task.Delay(300);

                // Settings opens last
                OpenSettings(_settingsButton, mcpPage: false);
                await Task.Delay(500);
                FrameSamplerLog.Mark("l06");
            }
            catch (Exception ex) { Console.WriteLine("LIVESTORY FAIL " + ex); } finally { Environment.Exit(0); }
        }
    }
}
