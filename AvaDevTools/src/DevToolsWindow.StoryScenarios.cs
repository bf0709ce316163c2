/*
 * Runs scripted scenarios that drive this inspector window and the inspected app through fixed
 * sequences, saving double-resolution PNG stills of this window into a frame directory. The three
 * story methods and the orbit method create that directory, step through selections, key presses,
 * button clicks and model writes with Task.Delay pauses so layout and rendering settle before each
 * capture, log an exception under a tag, and end the process from finally. The smaller helpers
 * find controls in the visual tree by content prefix, style class, exact text or data context, and
 * ClickButton raises the Click event directly. PrepareTrackBuckets sets up data contexts that the
 * track story relies on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools
{
    public sealed partial class DevToolsWindow : Window
    {
        // Renders the whole top level at twice its size (192 dpi) to a PNG.
        private static void SaveStill2x(TopLevel top, string path)
        {
            // PixelSize.FromSize multiplies the client size by 2, so a 640×1000 client becomes a
            // 1280×2000 bitmap. 192 dpi is twice the 96 dpi baseline, so the doubled pixels match
            // the doubled scale. The bitmap is disposed once it has been saved.
            using (var bitmap = new RenderTargetBitmap(
                PixelSize.FromSize(top.ClientSize, 2), new Vector(192, 192)))
            {
                bitmap.Render(top);
                bitmap.Save(path);
            }
        }

        // Gives the inspected app the data contexts the track story reads:
        // a main model on the root, an orbit model on the throttle card and
        // none on the success card. Every other element that sets its own
        // DataContext falls back to its visual parent's.
        private void PrepareTrackBuckets()
        {
            // The root is given its model before the loop, so the loop's copies from visual
            // parents start from this value.
            _inspectedRoot.DataContext = new MainViewModel();
            var throttle = FindAppControl("ThrottleCard");
            if (throttle != null)
                throttle.DataContext = new OrbitViewModel();
            var success = FindAppControl("SuccessCard");
            if (success != null)
                success.DataContext = null;
            // ToList takes a snapshot, so the DataContext writes inside the loop run over a fixed
            // set of elements.
            foreach (var v in _inspectedRoot.GetVisualDescendants()
                .OfType<StyledElement>().ToList())
            {
                // Both cards were just assigned locally, so IsSet would be true for them. Without
                // this skip, the loop would overwrite their assignments with their parents'
                // contexts.
                if (v == throttle || v == success) continue;
                // A ContentPresenter wearing a non-control content is the
                // surrounding control's own plumbing.
                if (v is ContentPresenter cp
                    && cp.Content != null && !(cp.Content is Control)) continue;
                // IsSet is true only for a locally set value. The copied parent value stays a
                // local value, so a later change on the parent does not flow down to this element.
                // Elements that are not Visuals get null.
                if (v.IsSet(StyledElement.DataContextProperty))
                    v.DataContext = v is Visual av
                        ? (av.GetVisualParent() as StyledElement)?.DataContext
                        : null;
            }
        }

        /// <summary>
        /// The layout pass runs before the row lookup, so rows added by a filter or selection
        /// change just before have visuals to search. If no row grid is found, nothing is shown.
        /// </summary>
        private void RevealRowActions(string shortName)
        {
            // Row action buttons only show on hover; the shot makes them
            // visible directly.
            _propertiesList?.UpdateLayout();
            var grid = RowGrid(shortName);
            if (grid == null) return;
            foreach (var b in grid.GetVisualDescendants().OfType<Button>())
            {
                // An ordinal comparison matches the ⊙ glyph by its characters, whatever the
                // culture. When that glyph matches, the button's StackPanel container is made
                // visible too, because a visible button inside a hidden panel would still not
                // appear.
                if (b.Content is string s && s.StartsWith("⊙", StringComparison.Ordinal))
                {
                    if (b.Parent is StackPanel sp) sp.IsVisible = true;
                    b.IsVisible = true;
                }
                else if (b.Parent is Avalonia.Controls.Border band && band.Width == 16)
                    b.IsVisible = true;
            }
        }

        /// <summary>
        /// Returns the first button in the row whose string content starts with the prefix. It
        /// returns null if the row is missing, if nothing matches, or if a button's content is not
        /// a string. Unlike RevealRowActions, it does no layout pass.
        /// </summary>
        private Button RowActionButtonOf(string shortName, string contentPrefix)
        {
            var grid = RowGrid(shortName);
            if (grid == null) return null;
            return grid.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.Content is string s
                    && s.StartsWith(contentPrefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// The pin is identified by its TrackPin style class, not by its content.
        /// </summary>
        private Button RowPinButtonOf(string shortName)
        {
            var grid = RowGrid(shortName);
            if (grid == null) return null;
            return grid.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.Classes.Contains("TrackPin"));
        }

        /// <summary>
        /// The match is exact string equality, and `as string` turns non-string content into null.
        /// This assumes _trackLegend has been built.
        /// </summary>
        private Button LegendButton(string content)
        {
            return _trackLegend.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.Content as string == content);
        }

        /// <summary>
        /// The show-more button is recognised by its ShowMoreRow data context. The layout pass lets
        /// a row that was just pinned produce that button before the search.
        /// </summary>
        private Button ShowMoreButton()
        {
            _propertiesList?.UpdateLayout();
            var list = _propertiesList; if (list == null) return null;
            return list.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.DataContext is ShowMoreRow);
        }

        /// <summary>
        /// Raising ClickEvent reaches the Click handlers without pointer input. A null button is
        /// ignored, so the finders' null results can be passed straight in.
        /// </summary>
        private static void ClickButton(Button button)
        {
            button?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Unlike the story methods, this demo neither captures stills nor exits, and it swallows
        /// every exception. That matters because an async void method has no caller to receive an
        /// exception.
        /// </summary>
        private async void RunTimelineDemo()
        {
            // Diagnostic demo: a real Slider binding, a button click and
            // property writes, so the matching records land on the
            // TIMELINE tab.
            try
            {
                // It takes the first Slider and the first Button in visual-tree order, and returns
                // silently if either is missing.
                var slider = _inspectedRoot.GetVisualDescendants().OfType<Slider>().FirstOrDefault();
                var button = _inspectedRoot.GetVisualDescendants().OfType<Button>().FirstOrDefault();
                if (slider == null || button == null) return;
                var vm = new TelemetryViewModel();
                _timelineTab.ObserveElement(slider);
                _timelineTab.ObserveElement(button);
                _timelineTab.ObserveNotify(vm);
                // The observers are registered above, before this binding is attached. Source = vm
                // makes the binding read the model directly, whatever the slider's DataContext is.
                slider.Bind(RangeBase.ValueProperty, new Binding("Throttle") { Source = vm });

                await Task.Delay(120);   // startup batch
                vm.Throttle = 30;
                await Task.Delay(150);
                ClickButton(button);
                await Task.Delay(1050);
                vm.Status = "Fueling";
                await Task.Delay(150);
                vm.Throttle = 78;
            }
            catch
            {
            }
        }

        // The TIMELINE story: bindings, a click and property writes on the
        // inspected app, then the readouts' pin and inspect popups.
        private async void RunTimelineStoryScenario(string frameDir)
        {
            // CreateDirectory does nothing if the folder already exists. The scene helper receives
            // this window and the frame directory.
            Directory.CreateDirectory(frameDir);
            var scene = new TimelineSceneState { owner = this, frameDir = frameDir };
            try
            {
                SelectTab("Timeline");
                var slider = _inspectedRoot.GetVisualDescendants()
                    .OfType<Slider>().FirstOrDefault();
                var toggle = _inspectedRoot.GetVisualDescendants()
                    .OfType<ToggleSwitch>().FirstOrDefault();
                var deploy = FindAppControl("DeployButton") as Button;
                // A return inside the try still reaches finally, so the process exits with no
                // stills at all.
                if (slider == null || toggle == null || deploy == null) return;

                var vm = new TelemetryViewModel();
                await Task.Delay(900);  // startup batch
                _timelineTab.ObserveElement(slider);
                _timelineTab.ObserveElement(deploy);
                _timelineTab.ObserveNotify(vm);
                await Task.Delay(600);
                // u01 is captured after the observers are attached but before any binding or
                // write.
                SaveStill2x(this, Path.Combine(frameDir, "u01.png"));

                // A binding with no source, and the slider bound to the model.
                toggle.Bind(ToggleButton.IsCheckedProperty,
                    new Binding("Missing.Path") { Source = vm });
                slider.Bind(RangeBase.ValueProperty,
                    new Binding("Throttle") { Source = vm });
                await Task.Delay(150);
                // Throttle goes to 30 and later to 78, with a click and a Status write between
                // them, and each change has its own pause.
                vm.Throttle = 30;
                await Task.Delay(150);
                ClickButton(deploy);
                await Task.Delay(1150);
                vm.Status = "Fueling";
                await Task.Delay(150);
                vm.Throttle = 78;
                await Task.Delay(700);
                SaveStill2x(this, Path.Combine(frameDir, "u02.png"));

                // The row is searched by the texts "Value" and "78", and 78 is the last Throttle
                // write above. Changing that value changes which row this finds.
                await scene.ShowRowFlyout(scene.FindRow(new[] { "Value", "78" }), "u03");

                // Throttle readout -> inspect popup.
                var throttleCell = scene.FindRow(new[] { "Throttle" });
                // If the Throttle row is missing, u04 is skipped and the story carries on.
                if (throttleCell != null)
                {
                    // The card is built from the live model, with a callback that does nothing.
                    var flyout = new Flyout
                    {
                        Placement = PlacementMode.Bottom,
                        Content = InstanceInspector.BuildCard(vm, _ => { }),
                    };
                    flyout.ShowAt(throttleCell);
                    await Task.Delay(500);
                    SaveStill2x(this, Path.Combine(frameDir, "u04.png"));
                    // The popup is closed before the next one, so u05 does not show it.
                    flyout.Hide();
                    await Task.Delay(300);
                }

                // This looks for the row recorded from the deploy click made earlier.
                await scene.ShowRowFlyout(scene.FindRow(new[] { "Button.Click" }), "u05");

                // The event log, popped over the same header.
                var eventsButton = _timelineTab.GetVisualDescendants()
                    .OfType<Button>().FirstOrDefault(b =>
                        b.Content is string s
                        && s.StartsWith("Events", StringComparison.Ordinal));
                // Only a Flyout matches here, so any other flyout type, or a missing "Events"
                // button, skips u06.
                if (eventsButton?.Flyout is Flyout events)
                {
                    events.ShowAt(eventsButton);
                    await Task.Delay(500);
                    SaveStill2x(this, Path.Combine(frameDir, "u06.png"));
                }
                await Task.Delay(300);
            }
            catch (Exception ex)
            {
                // Failures are visible only through this tagged console line, because finally
                // still exits with code 0.
                Console.WriteLine("TLSTORY FAIL " + ex);
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        // The TREE story: compact selection, folded chips, the context
        // menu, a scoped view and the tree search.
        private async void RunTreeStoryScenario(string frameDir)
        {
            Directory.CreateDirectory(frameDir);
            try
            {
                // The inspected window is resized only when it is a Window. The stills capture
                // this inspector window, not the app.
                var probeWindow = _inspectedRoot as Window;
                if (probeWindow != null) { probeWindow.Width = 640; probeWindow.Height = 1000; }
                await Task.Delay(800);

                // The first TextBlock inside the deploy button is selected, not the button itself.
                var deployVisual = FindAppControl("DeployButton");
                var deploy = deployVisual == null ? null
                    : deployVisual.GetVisualDescendants()
                        .OfType<TextBlock>().FirstOrDefault();
                if (deploy == null) return;
                SelectVisualCompact(deploy);
                await Task.Delay(500);
                SaveStill2x(this, Path.Combine(frameDir, "s01.png"));
                RaiseKey(Avalonia.Input.Key.Up, Avalonia.Input.KeyModifiers.Alt);
                await Task.Delay(500);
                SaveStill2x(this, Path.Combine(frameDir, "s02.png"));

                // A chain placeholder if there is one, else any placeholder.
                var chip = _treeDoc.Lines.FirstOrDefault(l => l != null
                    && l.Kind == TreeLineKind.Placeholder && l.IsChain);
                // If there is no chain placeholder, the first placeholder of any kind is used.
                if (chip == null)
                    chip = _treeDoc.Lines.FirstOrDefault(l =>
                        l.Kind == TreeLineKind.Placeholder);
                if (chip != null)
                {
                    _treeView.SetSelectedLine(chip, announce: false);
                    await Task.Delay(300);
                    ShowPlaceholderPicker(chip);
                    await Task.Delay(700);
                    SaveStill2x(this, Path.Combine(frameDir, "s03.png"));
                    _openTreeMenu?.Hide();
                    await Task.Delay(300);
                    // Unfold step: the compact line of a covered root.
                    var mid = chip.CoveredRoots[chip.CoveredRoots.Count / 2];
                    // The covered root in the middle is taken by Count / 2, for example index 2 of
                    // five or index 1 of two. An empty list throws on the line above, which ends
                    // the story through the catch.
                    var unfolded = _treeDoc.MaterializeInCompact(mid);
                    // When nothing is materialised, the selection stays as it was and s04 is still
                    // taken.
                    if (unfolded != null) _treeView.SetSelectedLine(unfolded);
                    await Task.Delay(500);
                    SaveStill2x(this, Path.Combine(frameDir, "s04.png"));
                }

                RaiseKey(Avalonia.Input.Key.Delete, Avalonia.Input.KeyModifiers.None);
                await Task.Delay(500);
                SaveStill2x(this, Path.Combine(frameDir, "s05.png"));

                // Context menu, driven by the same context-request event a
                // pointer right-click fires.
                var deployVisualChain = FindAppControl("DeployButton");
                if (deployVisualChain != null) SelectVisualCompact(deployVisualChain);
                await Task.Delay(400);
                // The event carries no pointer data and is raised on the tree's input target.
                _treeView.InputTarget.RaiseEvent(new ContextRequestedEventArgs
                {
                    RoutedEvent = InputElement.ContextRequestedEvent,
                });
                await Task.Delay(700);
                SaveStill2x(this, Path.Combine(frameDir, "s06.png"));
                // The menu is closed before the Shift+Up press, so s07 does not show it.
                _openTreeMenu?.Hide();
                await Task.Delay(300);
                RaiseKey(Avalonia.Input.Key.Up, Avalonia.Input.KeyModifiers.Shift);
                await Task.Delay(500);
                SaveStill2x(this, Path.Combine(frameDir, "s07.png"));
                // Scoped view: reveal puts the box into the TREE and selects
                // it, then the view scopes down onto it.
                var boxVisual = FindAppControl("ThrottleCard");
                if (boxVisual != null)
                {
                    // Reveal may return null, and in that case the scope step and s08 are skipped.
                    var boxLine = _treeDoc.Reveal(boxVisual);
                    if (boxLine != null)
                    {
                        _treeView.SetSelectedLine(boxLine);
                        await Task.Delay(300);
                        ScopeToLine(boxLine);
                        await Task.Delay(600);
                        SaveStill2x(this, Path.Combine(frameDir, "s08.png"));
                        // The scope is left before the search step begins.
                        ExitScope();
                        await Task.Delay(400);
                    }
                }

                // Search: the search box and the first match selected.
                _treeSearchBox.Text = "Slider";
                await Task.Delay(300);
                // The search text is set first and given 300 ms before SearchNext runs.
                SearchNext();
                await Task.Delay(500);
                SaveStill2x(this, Path.Combine(frameDir, "s09.png"));

                // s10 is captured after the inspected window is narrowed to 600.
                if (_inspectedRoot is Window wr) wr.Width = 600;
                await Task.Delay(300);
                SaveStill2x(this, Path.Combine(frameDir, "s10.png"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("TREESTORY FAIL " + ex);
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        // The track story on the inspected app's own controls: the
        // DataContext row and its actions, the folded chain, the legend's
        // fold, pinned rows and their "show more" expansions.
        private async void RunTrackStoryScenario(string frameDir)
        {
            Directory.CreateDirectory(frameDir);
            try
            {
                var mainWin = _inspectedRoot as Window;
                if (mainWin != null)
                {
                    mainWin.Width = 640;
                    mainWin.Height = 1000;
                }
                // The data contexts are set before the settle delay and before any selection.
                PrepareTrackBuckets();
                await Task.Delay(800);

                var deployTrackVisual = FindAppControl("DeployButton");
                var deployText = deployTrackVisual == null
                    ? null
                    : deployTrackVisual.GetVisualDescendants()
                        .OfType<TextBlock>().FirstOrDefault();
                if (deployText == null) return;
                SelectVisualCompact(deployText);
                await Task.Delay(500);
                // The filter is applied before the same row name is revealed and its ⊙ action is
                // clicked.
                SetFilter("DataContext");
                await Task.Delay(500);
                RevealRowActions("DataContext");
                await Task.Delay(300);
                SaveStill2x(this, Path.Combine(frameDir, "t01.png"));
                ClickButton(RowActionButtonOf("DataContext", "⊙"));
                await Task.Delay(600);

                var chain = _treeDoc.Lines.FirstOrDefault(l => l != null
                    && l.Kind == TreeLineKind.Placeholder && l.IsChain);
                // Lines[0] is expanded after the chain placeholder, so at least one tree line must
                // exist.
                if (chain != null)
                    _treeDoc.ExpandPlaceholder(chain, false);
                _treeDoc.Expand(_treeDoc.Lines[0], true);
                SetFilter("");
                await Task.Delay(700);
                SaveStill2x(this, Path.Combine(frameDir, "t02.png"));
                // t03 is saved from the same state as t02, with no step between them.
                SaveStill2x(this, Path.Combine(frameDir, "t03.png"));

                var builds = FindAppControl("Builds");
                // Replacing the Builds data context after the earlier steps gives 1300 ms before
                // t04 is captured.
                if (builds != null)
                    builds.DataContext = new OrbitViewModel();
                await Task.Delay(1300);
                SaveStill2x(this, Path.Combine(frameDir, "t04.png"));
                // The legend button is matched by its exact text "Fold to changes".
                ClickButton(LegendButton("Fold to changes"));
                await Task.Delay(700);
                SaveStill2x(this, Path.Combine(frameDir, "t05.png"));

                RevealRowActions("DataContext");
                // The row actions are revealed again before pinning, and the pin button is found
                // by its style class.
                ClickButton(RowPinButtonOf("DataContext"));
                await Task.Delay(400);
                // ShowMoreButton returns the first show-more button in the list at the time of the
                // call.
                ClickButton(ShowMoreButton());
                await Task.Delay(400);
                RevealRowActions("Background");
                ClickButton(RowPinButtonOf("Background"));
                await Task.Delay(400);
                ClickButton(ShowMoreButton());
                await Task.Delay(600);
                SaveStill2x(this, Path.Combine(frameDir, "t06.png"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("TRACKSTORY FAIL " + ex);
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        // Orbits the 3D view through its named stops, one still per stop,
        // then the front view with own paint off and on.
        private async void RunView3DOrbitScenario(string frameDir)
        {
            Directory.CreateDirectory(frameDir);
            try
            {
                // The story waits 1200 ms before switching to the 3D tab and another 1200 ms
                // after.
                await Task.Delay(1200);
                SelectTab("3D");
                await Task.Delay(1200);
                int stop = 0;
                foreach (var (yaw, pitch, zoom, name) in GestureShots())
                {
                    // Set the camera, then a fixed settle before the grab.
                    _view3DTab.SetCamera(yaw, pitch, zoom);
                    await Task.Delay(220);
                    // The stop number is zero-padded to two digits, so stop 3 named "top" is saved
                    // as orbit-03-top.png.
                    SaveStill2x(this, Path.Combine(frameDir,
                        $"orbit-{stop:00}-{name}.png"));
                    // The camera is read back after the settle and logged to two decimal places.
                    var cam = _view3DTab.ViewForTest.CameraForTest;
                    Console.WriteLine($"ORBIT {stop:00} {name} yaw={cam.Yaw:0.00} "
                        + $"pitch={cam.Pitch:0.00} zoom={cam.Zoom:0.00}");
                    stop++;
                }
                // Own paint toggled off, then on again, from the front view.
                var ownPaint = _view3DTab.ToolbarForTest.Children
                    .OfType<Avalonia.Controls.CheckBox>()
                    .FirstOrDefault(c => c.Content as string == "Own paint");
                if (ownPaint != null)
                {
                    // The front camera is set once, before both toggles.
                    _view3DTab.SetCamera(-0.55, 0.38, 1.000);
                    // The stop numbers continue from the orbit count. For example, after eight
                    // stops the files are orbit-08-flattened and orbit-09-own-paint.
                    foreach (bool on in new bool[] { false, true })
                    {
                        ownPaint.IsChecked = on;
                        await Task.Delay(260);
                        string mode = on ? "own-paint" : "flattened";
                        SaveStill2x(this, Path.Combine(frameDir,
                            $"orbit-{stop:00}-{mode}.png"));
                        // Each toggle state is logged along with the view's RepeatedPaintForTest
                        // result.
                        Console.WriteLine($"ORBIT {stop:00} {mode} ownPaint={on} "
                            + $"layersRepeatingTheirChildren="
                            + $"{_view3DTab.ViewForTest.RepeatedPaintForTest()}");
                        stop++;
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the other stories, a failure is logged and finally still exits with code
                // 0.
                Console.WriteLine("ORBIT FAIL " + ex);
            }
            finally
            {
                Environment.Exit(0);
            }
        }
    }
}
