using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using AvaDevTools.Hold;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// Every path out of this method, whether an early return or an exception, ends the process
    /// through the finally block. Failures are only written to the console.
    /// </summary>
    private async void StartHoldStory(string frameDir)
    {
        Directory.CreateDirectory(frameDir);
        try
        {
            await Task.Delay(800);
            // No drop shadows in the recorded stills.
            foreach (var border in _inspectedRoot.GetVisualDescendants()
                         .OfType<Avalonia.Controls.Border>().ToList())
                if (border.BoxShadow.Count > 0) border.BoxShadow = default;

            // h01: a menu flyout opened on the first button that carries a
            // flyout; the story ends when there is no such button.
            var sampleMenuButton = _inspectedRoot.GetVisualDescendants()
                .OfType<Button>().FirstOrDefault(b => b.Flyout is not null);
            if (sampleMenuButton is null) return;

            var flyout = new MenuFlyout();
            flyout.Items.Add(new MenuItem
            {
                Header = "Deploy to eu-central",
                InputGesture = new KeyGesture(Key.D, KeyModifiers.Control),
            });
            flyout.Items.Add(new MenuItem { Header = "Restart gateway" });
            flyout.Items.Add(new Separator());
            flyout.Items.Add(new MenuItem { Header = "Drain node…" });
            flyout.ShowAt(sampleMenuButton);

            await WaitUntil(() => _inspectedRoot.GetVisualDescendants()
                .OfType<Popup>().Any(p => p.IsOpen), 3000);
            // The countdown is armed only after a popup is open, or after waiting up to 3 s.
            HoldMoment.ArmCountdown(_inspectedRoot, seconds: 3);
            // This still is taken about 1.3 s into the 3-second countdown, so h01 catches the
            // countdown while it is still running.
            await Task.Delay(1300);
            SaveStill2x(_inspectedRoot, Path.Combine(frameDir, "h01.png"));

            // The tree is read only after the countdown has finished, so that h02 can show the
            // held scene.
            await WaitUntil(() => !HoldMoment.CountdownRunning, 5000);
            await Task.Delay(500);

            // h02: the tree expanded to the held scene, with its line selected.
            var scene = ExpandHeldScene();
            if (scene is not null) _treeView.SetSelectedLine(scene);
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "h02.png"));

            // h03: the properties of the first menu item, which is then
            // pinned to :pointerover.
            var menuItem = _inspectedRoot.GetVisualDescendants()
                .OfType<MenuItem>().FirstOrDefault();
            if (menuItem is not null)
            {
                var menuItemLine = _treeDoc.FindLine(menuItem);
                if (menuItemLine is not null) _treeView.SetSelectedLine(menuItemLine);
            }
            SelectTab("Properties");
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "h03.png"));
            // The pin is applied after h03 is saved, so only h04 shows the item in its pinned
            // :pointerover state.
            if (menuItem is not null) HoldMoment.PinClass(menuItem, ":pointerover", pin: true);

            // h04: the styles of that item.
            SelectTab("Styles");
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "h04.png"));

            // h05: the first button after the hold button, clicked.
            var toolbarPanel = _holdButton.Parent as Avalonia.Controls.Panel;
            // If the hold button is not among the panel's children, SkipWhile skips them all and
            // nextButton is null. The same happens when its parent is not a Panel.
            var nextButton = toolbarPanel?.Children
                .SkipWhile(c => c != _holdButton).Skip(1)
                .OfType<Button>().FirstOrDefault();
            ClickButton(nextButton);
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "h05.png"));

            // h06: the capture flyout hidden and the hold chooser open.
            _captureFlyout?.Hide();
            await Task.Delay(300);
            OpenHoldChooser();
            await Task.Delay(500);
            SaveStill2x(this, Path.Combine(frameDir, "h06.png"));
        }
        catch (Exception ex) { Console.WriteLine("HOLDSTORY FAIL " + ex); }
        finally { Environment.Exit(0); }
    }

    /// <summary>
    /// Like the hold story, any return or exception still reaches Environment.Exit(0) in the
    /// finally block, so the program closes in every case.
    /// </summary>
    private async void StartInputStory(string frameDir)
    {
        Directory.CreateDirectory(frameDir);
        try
        {
            await Task.Delay(900);
            // Both the server and input must be enabled. Returning here still closes the program.
            if (!McpServer.IsRunning || !McpInput.Allowed)
            {
                Console.WriteLine("INPUTSTORY skipped — needs AVA_DEVTOOLS_MCP=1 and AVA_DEVTOOLS_MCP_INPUT=1");
                return;
            }
            // The app's controls, by name.
            var deployButton = FindAppControl("DeployButton") as Button;
            FindAppControl("BuildFilter");
            var appStatus = (FindAppControl("DeployStatus") as TextBlock)
                ?.Inlines.OfType<Avalonia.Controls.Documents.Run>()
                .FirstOrDefault(r => r.Name == "StatusRun");
            if (deployButton is null) return;
            // The story goes through the tool's own MCP endpoint, with the
            // same find_elements queries an external agent would send.
            var idResult = await McpCall("find_elements", "{\"query\":\"Deploy\"}");
            int deployId = IdInReply(idResult, "DeployButton");
            var filterResult = await McpCall("find_elements", "{\"query\":\"filter\"}");
            int filterId = IdInReply(filterResult, "BuildFilter");
            // Without a deploy id there is nothing to click, so the story stops here. A missing
            // filter id only skips the typing step.
            if (deployId == 0) return;

            SelectTab("Timeline");
            _timelineTab.CauseToggle.IsChecked = true;
            _timelineTab.ObserveElement(deployButton);
            if (appStatus is not null) _timelineTab.ObserveElement(appStatus);
            await Task.Delay(400);
            foreach (var box in _inspectedRoot.GetVisualDescendants()
                         .OfType<Avalonia.Controls.Border>().ToList())
                if (box.BoxShadow.Count > 0) box.BoxShadow = default;

            // i02: one click on the deploy button through the MCP click tool.
            await McpCall("click", $"{{\"elementId\":{deployId}}}");
            // The still is saved only once the click has settled, or after 4 s at most.
            await WaitUntil(() => !AvaDevTools.Mcp.McpInput.ClickInFlight, 4000);
            await Task.Delay(500);
            SaveStill2x(_inspectedRoot, Path.Combine(frameDir, "i02.png"));

            // i03: the deploy button in the compact inspector, then text typed
            // into the filter and Ctrl+A pressed.
            SelectVisualCompact(deployButton);
            await Task.Delay(300);
            if (filterId > 0)
            {
                await McpCall("type_text", $"{{\"elementId\":{filterId},\"text\":\"orbit\"}}");
                await McpCall("press_key", "{\"keys\":\"Ctrl+A\"}");
            }
            // This wait runs even when no keys were sent because the filter id was not found.
            await WaitUntil(() => !AvaDevTools.Mcp.McpInput.KeyInFlight, 4000);
            await Task.Delay(600);
            SaveStill2x(this, Path.Combine(frameDir, "i03.png"));

            // i04: the settings flyout, on its second tab.
            OpenSettings(_settingsButton);
            await Task.Delay(500);
            var flyoutContent = _settingsFlyout?.Content as Avalonia.Controls.Control;
            if (flyoutContent is not null)
            {
                var settingsTabs = flyoutContent.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
                if (settingsTabs is not null)
                {
                    settingsTabs.SelectedIndex = McpSettingsPageIndex;
                    await Task.Delay(600);
                    SaveStill2x(this, Path.Combine(frameDir, "i04.png"));
                }
            }
            _settingsFlyout?.Hide();
            // i05: the MCP Server page after a call to the endpoint.
            await Task.Delay(300);
            // The endpoint is called before the tab is selected, so the MCP Server page shows at
            // least one call in i05.
            await CallOwnEndpoint();
            SelectTab("MCP Server");
            await Task.Delay(700);
            SaveStill2x(this, Path.Combine(frameDir, "i05.png"));
        }
        catch (Exception ex) { Console.WriteLine("INPUTSTORY FAIL " + ex); }
        finally { Environment.Exit(0); }
    }
}
