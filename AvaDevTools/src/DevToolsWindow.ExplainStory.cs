/*
 * Drives the dev tools window through a scripted run of UI states, saving a 2x still of each and
 * then ending the process. ExplainStory finds DeployButton in the inspected app and gives the
 * inspected root a DeploymentViewModel. It then steps through the Layout tab, the DataContext
 * flyout with three pinned card fields, the Timeline with follow-focus, and the Background pattern
 * flyout. Fixed pauses between steps let layout and rendering settle before each frame is saved.
 * If the deploy button or either flyout can't be found the run stops early, and every path ends in
 * the process exiting.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Automation.Peers;
using AvaloniaRect = Avalonia.Rect;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Surfaces;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Transformation;
using Avalonia.Styling.Activators;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.VisualTree;

namespace AvaDevTools
{
    public sealed partial class DevToolsWindow : Window
    {
        /// <summary>
        /// Being async void, this returns to its caller at the first await, so the caller can't
        /// await it or see its exceptions; the rest runs as continuations.
        /// </summary>
        private async void ExplainStory(string frameDir)
        {
            // CreateDirectory does nothing when the folder already exists, so reruns overwrite
            // frames in place.
            Directory.CreateDirectory(frameDir);

            // Any capture error is swallowed so one failed still doesn't stop later steps;
            // SaveStep("e02") writes frameDir/e02.png.
            void SaveStep(string name)
            {
                try
                {
                    SaveStill2x(this,
                        Path.Combine(frameDir, name + ".png"));
                }
                catch { }
            }

            async Task pause(int ms) => await Task.Delay(ms);

            try
            {
                // The first wait lets the window complete its first layout before controls are
                // searched.
                await pause(800);

                // ============================================================
                // 1. Deploy button in the Layout tab
                // ============================================================
                var deployBtn =
                    FindAppControl("DeployButton") as Button;

                // Returning here still reaches the finally block, so the process exits without
                // saving any frames.
                if (deployBtn == null) return;

                // The view model is set before selection, so the DataContext row shown later
                // reflects it.
                _inspectedRoot.DataContext =
                    new DeploymentViewModel();

                SelectVisualCompact(deployBtn);
                SelectTab("Layout");
                await pause(700);
                // UpdateLayout runs first so ScrollToEnd uses the current extent rather than a
                // stale one.
                _layoutTab.UpdateLayout();
                _layoutTab.ScrollToEnd();
                await pause(300);
                SaveStep("e02");

                // ============================================================
                // 2. DataContext property flyout
                // ============================================================
                SelectTab("Properties");
                await pause(400);
                // The filter narrows the property grid, and the pause gives rows time to
                // regenerate before RowGrid looks them up.
                SetFilter("DataContext");
                await pause(500);

                var dataContextRow = RowGrid("DataContext");

                // The browse button is identified only by its magnifier string content; a null row
                // or no match leaves this null.
                var browseDataContextButton =
                    dataContextRow?
                    .GetVisualDescendants()
                    .OfType<Button>()
                    .FirstOrDefault(b => b.Content as string == "🔍");

                var dataContextFlyout =
                    browseDataContextButton?.Flyout as Flyout;

                if (dataContextFlyout == null)
                    return;

                // The button is made visible because the flyout is opened at it.
                browseDataContextButton.IsVisible = true;

                dataContextFlyout.ShowAt(
                    browseDataContextButton);
                await pause(800);
                SaveStep("e03");

                // ============================================================
                // 3. Pin card fields
                // ============================================================
                foreach (var pin in CardPinButtons(
                    dataContextFlyout,
                    "Status",
                    "Throttle",
                    "FailedPods"))
                {
                    // Each pin button returned for Status, Throttle and FailedPods is clicked
                    // once, in that order.
                    ClickButton(pin);
                }

                // The flyout is hidden and reopened so frame e04 shows it with the fields now
                // pinned.
                dataContextFlyout.Hide();
                await pause(400);

                dataContextFlyout.ShowAt(
                    browseDataContextButton);
                await pause(600);
                SaveStep("e04");

                // ============================================================
                // 4. Close flyout
                // ============================================================
                dataContextFlyout.Hide();
                await pause(300);

                // Clearing the filter restores the full property list for the tabs that follow.
                SetFilter("");

                // ============================================================
                // 5. Timeline: follow focus
                // ============================================================
                SelectTab("Timeline");

                // The timeline observes the inspected root, and follow-focus is switched on before
                // any focus changes.
                _timelineTab.ObserveElement(_inspectedRoot);

                _followFocusToggle.IsChecked = true;

                var timelineTextBox =
                    _inspectedRoot
                        .GetVisualDescendants()
                        .OfType<TextBox>()
                        .FirstOrDefault();

                var timelineSlider =
                    _inspectedRoot
                        .GetVisualDescendants()
                        .OfType<Slider>()
                        .FirstOrDefault();

                // Focus moves from the text box to the slider to the deploy button, 450 ms apart,
                // giving the timeline a sequence of focus events.
                if (timelineTextBox != null)
                    timelineTextBox.Focus();

                await pause(450);

                timelineSlider?.Focus();

                await pause(450);

                ClickButton(deployBtn);

                deployBtn.Focus();

                await pause(700);
                SaveStep("e05");

                // ============================================================
                // 6. Background: pattern swatch flyout
                // ============================================================
                SelectTab("Properties");
                await pause(300);

                SetFilter("Background");
                await pause(500);

                var backgroundRow = RowGrid("Background");

                // The first button in the Background row that has a Flyout and Border content is
                // taken as the pattern swatch.
                var patternButton =
                    backgroundRow?
                        .GetVisualDescendants()
                        .OfType<Button>()
                        .FirstOrDefault(
                            b =>
                                b.Flyout is Flyout &&
                                b.Content is Border);

                var patternFlyout =
                    patternButton?.Flyout as Flyout;

                if (patternFlyout == null)
                    return;

                patternFlyout.ShowAt(patternButton);
                await pause(700);
                SaveStep("e06");
            }
            catch (Exception ex)
            {
                // Failures are only written to the console with a fixed prefix.
                Console.WriteLine(
                    "EXPLAINSTORY FAIL " + ex);
            }
            finally
            {
                // Exit runs on every path, including early returns and exceptions, so the exit
                // code is 0 even after a failure.
                Environment.Exit(0);
            }
        }
    }
}
