/*
 * Plays a timed demo of the inspector's track tab on the UI thread and records it as numbered
 * frames. Each phase announces its name, moves a drawn cursor, performs one inspector action and
 * then waits, so the delays set the pacing of the recording. A DispatcherTimer calls the
 * recorder's tick handler throughout, and the recorder carries the window, the frame folder and
 * the frame counter that handler uses. The finally block always stops the timer, prints the frame
 * count and elapsed time, and ends the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Tree;

namespace AvaDevTools
{
    public sealed partial class DevToolsWindow : Window
    {
        /// <summary>
        /// Plays the scripted "track" tab walkthrough while frames are captured
        /// into <paramref name="frameDir"/>, saves a 2x still and exits.
        /// </summary>
        private async void RunTrackTabScene(string frameDir)
        {
            // The recorder is the state shared between this script and its timer tick handler, so
            // it must be filled in before the timer starts.
            var recorder = new TrackSceneState();
            recorder.owner = this;
            recorder.frameDir = frameDir;
            Directory.CreateDirectory(recorder.frameDir);
            // Only a Window root is resized, to 640 by 1000; the half-second wait lets layout
            // settle before the first frame.
            if (_inspectedRoot is Window inspected)
            {
                inspected.Width = 640;
                inspected.Height = 1000;
            }
            await Task.Delay(500);

            recorder.frame = 0;
            DateTime started = DateTime.UtcNow;
            // At 100 ms per tick, about ten ticks fall on each second of the script, e.g. roughly
            // 30 during the 3000 ms intro hold.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += recorder.OnTick;
            timer.Start();
            PrepareTrackBuckets();
            try
            {
                recorder.Announce("intro");
                // Parks the cursor 120 px in from the right edge and 80 px up from the bottom,
                // e.g. (1080, 720) for a 1200 by 800 window.
                recorder.CursorAtPoint(new Point(Width - 120, Height - 80), false);
                await Task.Delay(3000);

                recorder.Announce("pick");
                await Task.Delay(600);
                recorder.CursorAt(_pickButton, true);
                _pickButton.IsChecked = true;
                await Task.Delay(600);
                // A control that is not found gets no highlight, but its 650 ms wait still runs,
                // so the phase timing stays the same.
                foreach (string name in new[] { "AutoScale", "DeployButton" })
                {
                    Visual? control = FindAppControl(name);
                    if (control != null)
                    {
                        recorder.CursorAt(control, false);
                        // Clearing the previous adorner first leaves at most one control
                        // highlighted at a time.
                        RemoveAdorner();
                        AddAdorner(control, null);
                    }
                    await Task.Delay(650);
                }
                _pickButton.IsChecked = false;
                // Takes the first TextBlock inside DeployButton; if the button is missing, the
                // null-conditional chain yields null and the selection is skipped.
                TextBlock? deployText = FindAppControl("DeployButton")?.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
                if (deployText != null)
                {
                    recorder.CursorAt(deployText, true);
                    SelectVisualCompact(deployText);
                }
                await Task.Delay(2200);

                recorder.Announce("hover");
                await Task.Delay(500);
                SetFilter("DataContext");
                await Task.Delay(900);
                RevealRowActions("DataContext");
                recorder.CursorAt(RowActionButtonOf("DataContext", "⊙"), false);
                await Task.Delay(1900);

                recorder.Announce("track");
                await Task.Delay(400);
                recorder.CursorAt(RowActionButtonOf("DataContext", "⊙"), true);
                ClickButton(RowActionButtonOf("DataContext", "⊙"));
                await Task.Delay(1600);
                // Expands the first chain placeholder if there is one, then the top line, which
                // requires the tree to hold at least one line.
                TreeLine? chain = _treeDoc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Placeholder && l.IsChain);
                if (chain != null)
                    _treeDoc.ExpandPlaceholder(chain, false);
                _treeDoc.Expand(_treeDoc.Lines[0], true);
                await Task.Delay(1600);
                SetFilter("");
                await Task.Delay(1000);

                recorder.Announce("legend");
                await Task.Delay(500);
                // Legend entries are the StackPanel children of the legend's first WrapPanel; the
                // cursor visits the first and the middle one, e.g. indices 0 and 2 of five, or
                // index 0 twice when there is only one.
                List<StackPanel>? legendItems = _trackLegend.GetVisualDescendants().OfType<WrapPanel>().FirstOrDefault()
                    ?.Children.OfType<StackPanel>().ToList();
                if (legendItems != null && legendItems.Count > 0)
                {
                    recorder.CursorAt(legendItems[0], false);
                    await Task.Delay(1500);
                    recorder.CursorAt(legendItems[legendItems.Count / 2], false);
                    await Task.Delay(1500);
                }
                await Task.Delay(900);

                recorder.Announce("change");
                await Task.Delay(600);
                recorder.CursorAt(FindAppControl("Builds"), false);
                await Task.Delay(700);
                // A new view model on the Builds control produces the change shown by the next
                // phases; anything that is not a Control is left alone.
                if (FindAppControl("Builds") is Control builds)
                    builds.DataContext = new OrbitViewModel();
                await Task.Delay(3400);

                recorder.Announce("fold");
                await Task.Delay(600);
                Button fold = LegendButton("Fold to changes");
                recorder.CursorAt(fold, true);
                await Task.Delay(500);
                ClickButton(fold);
                await Task.Delay(3400);

                recorder.Announce("pin");
                await Task.Delay(600);
                // Two pin rounds follow, for DataContext and then Background, each followed by a
                // click on the show-more button.
                RevealRowActions("DataContext");
                recorder.CursorAt(RowPinButtonOf("DataContext"), true);
                await Task.Delay(500);
                ClickButton(RowPinButtonOf("DataContext"));
                await Task.Delay(2100);
                recorder.CursorAt(ShowMoreButton(), true);
                await Task.Delay(400);
                ClickButton(ShowMoreButton());
                await Task.Delay(1500);
                RevealRowActions("Background");
                recorder.CursorAt(RowPinButtonOf("Background"), true);
                await Task.Delay(500);
                ClickButton(RowPinButtonOf("Background"));
                await Task.Delay(1800);
                recorder.CursorAt(ShowMoreButton(), true);
                await Task.Delay(400);
                ClickButton(ShowMoreButton());
                await Task.Delay(2200);

                recorder.Announce("outro");
                recorder.CursorAtPoint(new Point(Width / 2 + 220, Height - 60), false);
                await Task.Delay(600);
                // The 2x still is written into the frame folder before the final 3 s hold.
                SaveStill2x(this, Path.Combine(recorder.frameDir, "tab-track@2x.png"));
                await Task.Delay(3000);
            }
            finally
            {
                // These steps also run when a step throws, so the run still reports its totals and
                // exits with code 0.
                timer.Stop();
                Console.WriteLine($"TRACKSCENE {recorder.frame} end");
                Console.WriteLine($"TRACKELAPSED {(DateTime.UtcNow - started).TotalSeconds:0.###}");
                Environment.Exit(0);
            }
        }
    }
}
