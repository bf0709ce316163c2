/*
 * Plays a fixed, timed sequence on the tree tab. The sequence resizes the inspected window, moves
 * a scene cursor, toggles picking, selects lines, raises keys, opens menus, scopes and searches. A
 * TreeSceneState shared with a 100 ms DispatcherTimer holds the frame folder and frame counter.
 * Each step calls Announce or a cursor method and then awaits a delay, so timer ticks land between
 * steps. The finally block stops the timer, prints the frame count and elapsed seconds, and ends
 * the process whether the steps finish or throw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Tree;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AvaDevTools
{
    public sealed partial class DevToolsWindow
    {
        // Scripted tour of the tree tab: drives the real objects (tree, flyouts,
        // picker) exactly like a hands-on session while a timer captures frames.
        private async Task RunTreeSceneAsync(string frameDir)
        {
            // CreateDirectory does nothing if the folder already exists, so repeated runs into one
            // folder still work.
            Directory.CreateDirectory(frameDir);
            // Only a Window root is resized; the widening steps near the end finish back at this
            // 640 width.
            if (_inspectedRoot is Window win) { win.Width = 640; win.Height = 1000; }
            await Task.Delay(500);
            // The frame counter on this state is the value printed in the finally block.
            var scene = new TreeSceneState { owner = this, frameDir = frameDir };
            // The start time is taken before the timer starts, so the printed elapsed time covers
            // the whole run.
            var rigStart = DateTime.UtcNow;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // DispatcherTimer raises Tick on the UI thread, the same thread these awaits resume
            // on, so ticks interleave with steps rather than racing them.
            timer.Tick += scene.OnTick;
            timer.Start();

            try
            {
                // Intro: cursor arrives near the program's right edge
                scene.Announce("intro");
                // This point comes from this window's own Width and Height, so it is not passed
                // through ToHost like the tree-relative points later; an 800 by 600 window gives
                // (680, 520).
                scene.CursorAtPoint(
                    new Avalonia.Point(Width - 120, Height - 80));
                await Task.Delay(3200);

                // pick button
                scene.Announce("pick");
                await Task.Delay(700);
                scene.CursorAt(_pickButton, click: false);
                // Pick mode is switched on by setting IsChecked directly, which is why the cursor
                // move above uses click: false.
                _pickButton.IsChecked = true;
                await Task.Delay(600);

                // app tour: highlight a few named controls
                foreach (var name in new[] { "AutoScale", "Throttle", "DeployButton" })
                {
                    // A name that is not found only skips the highlight; the delay still runs, so
                    // the timing of later steps stays the same.
                    var ctl = FindAppControl(name);
                    if (ctl != null)
                    {
                        scene.CursorAt(ctl, click: true);
                        // The old adorner is removed before the new one is added, so only one
                        // control is highlighted at a time.
                        RemoveAdorner();
                        AddAdorner(ctl, null);
                    }
                    await Task.Delay(700);
                }

                // inspect the deploy button's label
                _pickButton.IsChecked = false;
                var deploy = FindAppControl("DeployButton");
                // The null-conditional chain leaves label null when the button is missing, and
                // then the selection step is skipped.
                var label = deploy?.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
                if (label != null)
                {
                    scene.CursorAt(label, click: false);
                    SelectVisualCompact(label);
                }
                await Task.Delay(2600);

                // peel from the selected label, one step at a time
                scene.Announce("peel");
                await Task.Delay(700);
                for (int i = 0;i < 3;i++)
                {
                    var sel = _treeView.SelectedLine;
                    if (sel != null)
                    {
                        var step = _treeView.StepButtonsFor(sel);
                        // The cursor moves only when step buttons exist and Back is enabled, but
                        // Alt+Up is raised on every one of the three passes.
                        if (step.HasValue && step.Value.BackEnabled)
                            scene.CursorAtPoint(scene.ToHost(step.Value.Back.Center));
                    }
                    await Task.Delay(350);
                    RaiseKey(Key.Up, KeyModifiers.Alt);
                    await Task.Delay(1100);
                }

                // open the picker on a chain's placeholder
                scene.Announce("picker");
                await Task.Delay(700);
                // Entries in Lines are null-checked; the first chain placeholder is used.
                var ph = _treeDoc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Placeholder && l.IsChain);
                if (ph != null)
                {
                    scene.CursorAtPoint(scene.ToHost(_treeView.LineTextPoint(ph)));
                    _treeView.SetSelectedLine(ph, focus: false, announce: true);
                    await Task.Delay(400);
                    ShowPlaceholderPicker(ph); // the placeholder button opens this menu
                    await Task.Delay(1600);
                    // hover over the middle item: the line should show its coverage
                    int mid = ph.CoveredRoots.Count / 2;
                    // A menu that is not a MenuFlyout, or one with too few MenuItems, yields null
                    // and skips the hover.
                    var middleItem = (_openTreeMenu as MenuFlyout)?.Items.OfType<MenuItem>().Skip(mid).FirstOrDefault();
                    if (middleItem != null)
                    {
                        scene.CursorAt(middleItem, click: false);
                        middleItem.Focus();
                    }
                    await Task.Delay(2200);
                    _openTreeMenu?.Hide();
                    await Task.Delay(400);
                    var chosen = ph.CoveredRoots[mid];
                    var realized = _treeDoc.MaterializeInCompact(chosen);
                    // If materializing returns null, the selection stays on the placeholder.
                    if (realized != null) _treeView.SetSelectedLine(realized, focus: true, announce: true);
                }

                await Task.Delay(1800);
                scene.Announce("hide");
                await Task.Delay(700);
                var selectedLine = _treeView.SelectedLine;
                if (selectedLine != null) scene.CursorAtPoint(scene.ToHost(_treeView.LineTextPoint(selectedLine)));
                await Task.Delay(350);
                // Delete acts on whatever line is selected after the picker step.
                RaiseKey(Key.Delete, KeyModifiers.None);
                await Task.Delay(2000);
                scene.Announce("menu");
                await Task.Delay(700);
                // right-click an element line, preferring a button
                var menuLine = _treeDoc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Element && l.Element is Button)
                         ?? _treeDoc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Element);
                if (menuLine != null)
                {
                    scene.CursorAtPoint(scene.ToHost(_treeView.LineTextPoint(menuLine)));
                    _treeView.SetSelectedLine(menuLine, focus: true, announce: true);
                    await Task.Delay(400);
                    ShowLineContextMenu(menuLine);
                    await Task.Delay(1200);
                    // Skip(2) takes the third MenuItem, which the cursor then clicks.
                    var thirdItem = (_openTreeMenu as MenuFlyout)?.Items.OfType<MenuItem>().Skip(2).FirstOrDefault();
                    if (thirdItem != null) scene.CursorAt(thirdItem, click: true);
                    await Task.Delay(2200);
                    _openTreeMenu?.Hide();
                    await Task.Delay(400);
                }
                // Fold by key
                scene.Announce("fold");
                await Task.Delay(700);
                var sel2 = _treeView.SelectedLine;
                if (sel2 != null) scene.CursorAtPoint(scene.ToHost(_treeView.LineTextPoint(sel2)));
                // Shift+Up is raised even when no line is selected; only the cursor move depends
                // on sel2.
                RaiseKey(Key.Up, KeyModifiers.Shift);
                await Task.Delay(2200);
                scene.Announce("scope");
                await Task.Delay(700);
                // scope: select a text box's line, scope the view to it, then leave the scope
                var textBox = _inspectedRoot.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
                // Reveal gives the tree line for the first TextBox under the inspected root; with
                // no TextBox, the scope step is skipped.
                var target = textBox == null ? null : _treeDoc.Reveal(textBox);
                if (target != null)
                {
                    scene.CursorAtPoint(scene.ToHost(_treeView.LineTextPoint(target)));
                    _treeView.SetSelectedLine(target, focus: true, announce: true);
                    await Task.Delay(700);
                    ScopeToLine(target);
                    await Task.Delay(1200);
                    // The banner click is only shown by the cursor; ExitScope below is what leaves
                    // the scope.
                    scene.CursorAt(_treeBanner, click: true);
                    await Task.Delay(2000);
                    ExitScope();
                }

                // Search: type a query, step, then step again with the same query
                await Task.Delay(1200);
                scene.Announce("search");
                await Task.Delay(700);
                scene.CursorAt(_treeSearchBox, click: false);
                _treeSearchBox.Text = "Slider";
                await Task.Delay(500);
                SearchNext();
                await Task.Delay(1700);
                scene.CursorAt(_treeSearchBox, click: false);
                // The second SearchNext reuses the unchanged "Slider" text, stepping to the next
                // match.
                SearchNext();
                await Task.Delay(1500);

                scene.Announce("live");
                await Task.Delay(700);
                // The point is relative to the tree view, 90 px from its right edge, so it goes
                // through ToHost.
                scene.CursorAtPoint(scene.ToHost(new Avalonia.Point(_treeView.Bounds.Width - 90, 150)));

                // Widen the inspected window in steps and hold
                if (_inspectedRoot is Window wWide)
                {
                    // Widths 560, 600 and 640 end at the 640 set at the start.
                    foreach (var wid in new[] { 560, 600, 640 })
                    { wWide.Width = wid; await Task.Delay(900); }
                }
                await Task.Delay(1300);
                scene.Announce("outro");
                scene.CursorAtPoint(
                    new Avalonia.Point(Width / 2 + 220, Height - 60));
                await Task.Delay(700);
                // Together with the delay above, the outro holds for 3.7 seconds.
                await Task.Delay(3000);
            }
            finally
            {
                // The timer is stopped before printing, so no tick changes the frame count after
                // it is reported.
                timer.Stop();
                Console.WriteLine($"TREESCENE {scene.frame} end");
                Console.WriteLine($"TREEELAPSED {(DateTime.UtcNow - rigStart).TotalSeconds:0.###}");
                // Exiting here ends the process even when a step threw, so such an exception never
                // reaches a caller.
                Environment.Exit(0);
            }
        }
    }
}
