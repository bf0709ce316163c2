using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools;

namespace Zaldelin.Tests.DevTools;

/// <summary>
/// Every app window a test opens is closed in Dispose, which closes its inspector with it.
/// </summary>
public class TabsTests : IDisposable
{
    static DevToolsWindow? s_last;
    /// <summary>
    /// A class handler, registered once per process, that records whichever DevToolsWindow loaded
    /// last. Open resets it before each F12.
    /// </summary>
    static TabsTests() => Control.LoadedEvent.AddClassHandler<DevToolsWindow>((w, _) => s_last = w);
    readonly List<Window> _opened = [];

    /// <summary>Closing the app window closes its inspector too, so no capture outlives its test.</summary>
    public void Dispose() => _opened.ForEach(w => w.Close());

    /// <summary>Shows the app window and opens the inspector over it with F12, as the program does.</summary>
    DevToolsWindow Open(Window app)
    {
        _opened.Add(app);
        app.Show();
        Dispatcher.UIThread.RunJobs();
        // The captured log is process-wide: earlier tests' lines stay out of this inspector.
        LogCapture.Clear();
        s_last = null;
        app.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        // Throws when F12 produced no inspector, rather than returning a stale one from an earlier
        // test.
        return s_last ?? throw new InvalidOperationException("F12 opened no inspector");
    }

    /// <summary>
    /// Reads a private instance field by name. A rename throws at the !, and a type mismatch throws
    /// at the cast.
    /// </summary>
    static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Reveals and selects an element in the inspector's tree (the reveal path the picker uses).</summary>
    static void Select(DevToolsWindow dt, AvaloniaObject element)
    {
        // Calls the private SelectElement by reflection; its own exceptions come back wrapped in
        // TargetInvocationException.
        typeof(DevToolsWindow).GetMethod("SelectElement", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dt, [element]);
        Settle(dt);
    }

    /// <summary>
    /// Jobs, then layout, then jobs again, because a layout pass can queue work that reacts to the
    /// new bounds.
    /// </summary>
    static void Settle(TopLevel top)
    {
        Dispatcher.UIThread.RunJobs();
        top.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Every text shown under a control, in tree order.</summary>
    static string Text(Control root) => string.Join("\n", root.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    /// <summary>A left click at the middle of a control, through the window's input.</summary>
    static void Click(Control c)
    {
        var top = TopLevel.GetTopLevel(c)!;
        // Scrolls the control into its viewport first, so the computed point lands on it and not
        // on something outside the scroll area.
        c.BringIntoView();
        Settle(top);
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        // Moving there first closes a tooltip the last control left open over it.
        top.MouseMove(p);
        Settle(top);
        top.MouseDown(p, MouseButton.Left);
        top.MouseUp(p, MouseButton.Left);
        Settle(top);
    }

    /// <summary>
    /// The first button whose string content, or any TextBlock inside it, equals the text. It
    /// throws when there is none.
    /// </summary>
    static Button ButtonWith(Control root, string text) => root.GetVisualDescendants().OfType<Button>()
        .First(b => b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    [AvaloniaFact]
    public void Layout_tab_explains_the_size_and_the_deciding_property_and_redraws_only_on_change()
    {
        var app = new BelbeTec.Views.CardWindow();
        var dt = Open(app);
        var close = app.FindControl<Button>("btn_close")!;
        dt.SelectTab("Layout");
        Select(dt, close);
        var tab = Field<LayoutTab>(dt, "_layoutTab");
        var text = Text(tab);
        // MinWidth and Height come from the style "Button.AppBtnPrimary, Button.AppBtnWhite".
        Assert.Contains("Width = 150 — content wanted no more, MinWidth pushes it up.", text);
        Assert.Contains("Height = 48 — set explicitly (Height = 48).", text);
        Assert.Contains("MinWidth = 150", text);
        Assert.Contains("Button.AppBtnPrimary, Button.AppBtnWhite", text);
        Assert.Contains("The parent offered", text);
        Assert.Contains("StackPanel stacks vertically", text);
        Assert.Contains("Margin takes 24,0,24,0 out of the slot first.", text);

        // A layout pass that changes nothing leaves the drawn explanation as it is.
        var first = ((StackPanel)tab.Content!).Children[0];
        // Invalidating without changing a value must keep the same explanation control: the Same
        // check proves it was not rebuilt.
        close.InvalidateMeasure();
        Settle(dt);
        Assert.Same(first, ((StackPanel)tab.Content!).Children[0]);
        close.Height = 60;
        // The app is settled first, so the new height is laid out before the inspector reads it.
        Settle(app);
        Settle(dt);
        Assert.NotSame(first, ((StackPanel)tab.Content!).Children[0]);
        Assert.Contains("Height = 60 — set explicitly (Height = 60).", Text(tab));

        // A Stretch child names its parent; the link selects it.
        var border = close.FindAncestorOfType<Border>()!;
        var grid = (Grid)border.Child!;
        Select(dt, grid);
        Assert.Contains("Stretch fills the slot the parent allotted.", Text(tab));
        Click(ButtonWith(tab, "Border"));
        // A DataContext that is not the view model yields null, so the check fails instead of
        // throwing.
        Assert.Same(border, dt.DataContext is AvaDevTools.ViewModels.DevToolsViewModel vm ? vm.SelectedElement : null);
    }

    [AvaloniaFact]
    public void Styles_tab_lists_frames_by_priority_copies_the_selector_edits_and_clears_local_values()
    {
        var app = new BelbeTec.Views.CardWindow();
        var dt = Open(app);
        var close = app.FindControl<Button>("btn_close")!;
        dt.SelectTab("Styles");
        Select(dt, close);
        var tab = Field<StylesTab>(dt, "_stylesTab");
        Assert.Equal("Button#btn_close.AppBtnWhite", tab.SelectorText);
        Click(ButtonWith(tab, "Copy"));
        // The clipboard read is a task; running jobs lets it finish before Result is read.
        var copied = dt.Clipboard!.TryGetTextAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Button#btn_close.AppBtnWhite", copied.Result);

        // Highest priority first: local values, the later class styles, the theme last; inactive dimmed.
        var frames = tab.FramesPanel.Children.OfType<Expander>().ToList();
        // Each frame header is a StackPanel whose first TextBlock holds the frame's title.
        var headers = frames.Select(f => ((TextBlock)((StackPanel)f.Header!).Children[0])).ToList();
        Assert.StartsWith("Local", headers[0].Text);
        Assert.Equal("Style · Button.AppBtnWhite · StyleTrigger", headers[1].Text);
        Assert.Equal("Style · Button.AppBtnPrimary · StyleTrigger  (inactive)", headers[2].Text);
        // An inactive frame is both dimmed and collapsed.
        Assert.True(headers[2].Opacity < 1 && !frames[2].IsExpanded);
        Assert.StartsWith("Theme · ControlTheme Button", headers[^1].Text);
        var shared = frames[3];
        Assert.StartsWith("Style · Button.AppBtnPrimary, Button.AppBtnWhite", headers[3].Text);
        Assert.Contains("App.axaml:", Text((Control)shared.Header!));
        Assert.Contains("Height", Text((Control)shared.Content!));

        // An inline editor sets the value; the ✕ of a local value clears it.
        var marginRow = ((StackPanel)frames[0].Content!).Children.OfType<DockPanel>()
            .First(r => ((TextBlock)r.Children[0]).Text == "Margin");
        var box = marginRow.Children.OfType<TextBox>().Single();
        box.Focus();
        box.Text = "1,2,3,4";
        // Enter goes to the inspector window, which holds the focused editor, and commits the
        // text.
        dt.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(new Thickness(1, 2, 3, 4), close.Margin);
        Click(marginRow.Children.OfType<Button>().First(b => b.Content as string == "✕"));
        // Once the local value is cleared, Margin is back to the default 0,0,0,0, and its row
        // leaves the Local frame.
        Assert.Equal(default, close.Margin);
        Assert.DoesNotContain("Margin", Text((Control)((Expander)tab.FramesPanel.Children[0]).Content!));
    }

    /// <summary>The pixels a control shows now.</summary>
    static byte[] Shot(Control c)
    {
        Settle(TopLevel.GetTopLevel(c)!);
        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)c.Bounds.Width, (int)c.Bounds.Height));
        bmp.Render(c);
        var ms = new MemoryStream();
        bmp.Save(ms);
        return ms.ToArray();
    }

    [AvaloniaFact]
    public void View3D_draws_depth_cards_that_orbit_zoom_select_and_follow_the_toolbar()
    {
        var app = new BelbeTec.Views.CardWindow();
        var dt = Open(app);
        dt.SelectTab("3D");
        Settle(dt);
        var tab = Field<View3DTab>(dt, "_view3DTab");
        var scene = tab.ViewForTest;
        // Centre of the scene in inspector coordinates, since the mouse events are sent to the
        // inspector window.
        var centre = scene.TranslatePoint(new Point(scene.Bounds.Width / 2, scene.Bounds.Height / 2), dt)!.Value;
        var start = scene.CameraForTest;
        var before = Shot(scene);

        // Drag orbits, the wheel zooms, Reset view puts the camera back.
        dt.MouseDown(centre, MouseButton.Left);
        // The LeftMouseButton modifier marks the button as held, which makes this move a drag.
        // Right 60 and down 20 raise both yaw and pitch.
        dt.MouseMove(centre + new Point(60, 20), RawInputModifiers.LeftMouseButton);
        dt.MouseUp(centre + new Point(60, 20), MouseButton.Left);
        Assert.True(scene.CameraForTest.Yaw > start.Yaw && scene.CameraForTest.Pitch > start.Pitch);
        dt.MouseWheel(centre, new Vector(0, 2));
        Assert.True(scene.CameraForTest.Zoom > start.Zoom);
        Assert.NotEqual(before, Shot(scene));
        Click(ButtonWith(tab, "Reset view"));
        Assert.Equal(start, scene.CameraForTest);
        // Reset view must restore the exact pixels, not just the camera values.
        Assert.Equal(before, Shot(scene));

        // A click on a card selects its element in the tree.
        var vm = (AvaDevTools.ViewModels.DevToolsViewModel)dt.DataContext!;
        var was = vm.SelectedElement;
        // Whichever card lies under the centre is picked. The test only requires it to be an
        // element of the app window and different from the earlier selection.
        Click(scene);
        var picked = Assert.IsAssignableFrom<Visual>(vm.SelectedElement);
        Assert.Same(app, TopLevel.GetTopLevel(picked));
        Assert.NotSame(was, picked);

        // Own paint off repeats children's pixels on their parents' cards; depth, opacity and mode redraw.
        var toolbar = tab.ToolbarForTest.Children;
        Click(toolbar.OfType<CheckBox>().Single());
        Assert.True(scene.RepeatedPaintForTest() > 0);
        var flat = Shot(scene);
        Assert.NotEqual(before, flat);
        // The first slider is depth and the last is opacity; each change must alter the drawn
        // pixels.
        toolbar.OfType<Slider>().First().Value = 60;
        var deep = Shot(scene);
        Assert.NotEqual(flat, deep);
        toolbar.OfType<Slider>().Last().Value = 0.3;
        var faint = Shot(scene);
        Assert.NotEqual(deep, faint);
        var cardsVisual = scene.RepeatedPaintForTest();
        toolbar.OfType<ComboBox>().Single().SelectedIndex = 2;
        Assert.NotEqual(cardsVisual, scene.RepeatedPaintForTest());
        Assert.NotEqual(faint, Shot(scene));
    }

    /// <summary>Opens a timeline row's detail flyout with a click; returns what the row and the flyout show.</summary>
    static (string Row, string Details) OpenRow(TimelineTab tab, TimelineEntry entry)
    {
        var list = tab.GetVisualDescendants().OfType<ListBox>().First();
        // The list virtualises, so the row is scrolled into view to get a container;
        // ContainerFromItem returns null otherwise.
        list.ScrollIntoView(entry);
        Settle(TopLevel.GetTopLevel(tab)!);
        var button = (Button)list.ContainerFromItem(entry)!.GetVisualDescendants().OfType<Button>().First();
        Click(button);
        var shown = Text((Control)((Flyout)button.Flyout!).Content!);
        // The flyout is hidden so it does not sit over the next click.
        button.Flyout!.Hide();
        return (Text(button), shown);
    }

    /// <summary>
    /// A copy, so later changes to the tab's rows do not alter a list already taken.
    /// </summary>
    static IReadOnlyList<TimelineEntry> Rows(TimelineTab tab)
        => Field<System.Collections.ObjectModel.ObservableCollection<TimelineEntry>>(tab, "_rows").ToList();

    [AvaloniaFact]
    public void Timeline_records_events_properties_and_focus_with_route_and_handlers_and_filters_them()
    {
        var app = new BelbeTec.Views.PasswordWindow();
        var dt = Open(app);
        dt.SelectTab("Timeline");
        var tab = Field<TimelineTab>(dt, "_timelineTab");
        Settle(dt);
        Click(ButtonWith(tab, "＋ whole window"));
        Assert.Matches(@"^Events · \d+ ▾$", (string)Field<Button>(tab, "_eventsButton").Content!);
        var first = app.FindControl<TextBox>("textbox_password")!;
        tab.ObserveElement(first);
        // The inspector was last active; activating the app sends focus and key input back to it.
        app.Activate();
        first.Focus();
        app.KeyTextInput("a");
        // The app's own KeyDown handler moves focus to the second box on Enter.
        app.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Settle(dt);

        var rows = Rows(tab);
        // The box's Text starts null, so the first change reads "(null) → a".
        Assert.Contains(rows, r => r.Lane == TimelineLane.Property && r.Title == "Text" && r.Detail == "(null) → a");
        Assert.Contains(rows, r => r.Lane == TimelineLane.Focus && r.Detail == "TextBox \"textbox_password\" → TextBox \"textbox_password2\"");
        var enter = rows.Last(r => r.Title == "InputElement.KeyDown");
        Assert.Equal("← TextBox \"textbox_password\"", enter.Detail);
        var route = OpenRow(tab, enter).Details;
        Assert.Contains("Tunnel, Bubble · not handled", route);
        Assert.Contains("PasswordWindow.textbox_password_KeyDown", route);
        Assert.Contains("Route — every element visited, in order (↓ tunnel pass, ↑ bubble pass)", route);

        // Lanes, the filter, pause and clear act on the list.
        Click(Field<ToggleButton>(tab, "_laneProperties"));
        Assert.DoesNotContain(Rows(tab), r => r.Lane == TimelineLane.Property);
        Click(Field<ToggleButton>(tab, "_laneProperties"));
        // Turning the lane back on shows every captured row again.
        Assert.Equal(tab.Capture.Count, Rows(tab).Count);
        Click(Field<TextBox>(tab, "_searchBox"));
        dt.KeyTextInput("password2");
        Settle(dt);
        Assert.All(Rows(tab), r => Assert.Contains("password2", r.Title + r.Detail + r.SubjectLabel));
        // Without this, Assert.All above would pass on an empty list.
        Assert.NotEmpty(Rows(tab));
        // The search is cleared so the pause and clear checks see the unfiltered list.
        Field<TextBox>(tab, "_searchBox").Clear();
        Click(ButtonWith(tab, "Pause"));
        var count = tab.Capture.Count;
        app.Activate();
        app.KeyTextInput("b");
        Settle(dt);
        Assert.Equal(count, tab.Capture.Count);
        Click(ButtonWith(tab, "Resume"));
        Click(ButtonWith(tab, "Clear"));
        // Clear empties the list, but capture keeps running, as the next key shows.
        Assert.Empty(Rows(tab));
        app.Activate();
        app.KeyTextInput("c");
        Settle(dt);
        Assert.NotEmpty(Rows(tab));
    }

    /// <summary>A view model with the Timer's start-of-day only; its other two bindings find no property.</summary>
    public sealed class DayVm : BelbeTec.ViewModels.BaseViewModel
    {
        string? _start;
        /// <summary>
        /// SetProperty raises the change notification that ObserveNotify records.
        /// </summary>
        public string? DayStart { get => _start; set => SetProperty(ref _start, value); }
    }

    [AvaloniaFact]
    public void Timeline_links_view_model_notifications_binding_rows_and_cause_stacks_and_breaks_once()
    {
        var vm = new DayVm { DayStart = "07:00" };
        var app = new Window { Content = new BelbeTec.UserControls.Timer(), DataContext = vm };
        var dt = Open(app);
        dt.SelectTab("Timeline");
        var tab = Field<TimelineTab>(dt, "_timelineTab");
        var start = app.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "07:00");
        tab.ObserveElement(start);
        tab.ObserveNotify(vm);
        // Cause capture is turned on before the change, so the setter's stack is recorded with it.
        Click(tab.CauseToggle);
        vm.DayStart = "08:00";
        // A new DataContext re-evaluates the bindings, so the missing paths fail again.
        app.DataContext = new DayVm();   // the missing DayStop and Duration are reported again
        Settle(dt);

        var rows = Rows(tab);
        var notify = rows.Single(r => r.Lane == TimelineLane.Notify && r.Title == "DayVm.DayStart" && r.Detail == "= 08:00");
        var bound = rows.First(r => r.Lane == TimelineLane.Property && r.Title == "Text");
        Assert.Equal("07:00 → 08:00  ⇠ binding", bound.Detail);
        Assert.Equal("DayVm.DayStart", bound.CausedByTitle);
        Assert.Contains(rows, r => r.Lane == TimelineLane.Error && r.Title.StartsWith("Binding") && r.Detail.Contains("DayStop"));

        // The first app frame is the setter, with the stack below it.
        var (row, details) = OpenRow(tab, notify);
        Assert.Contains("⟲ DayVm.DayStart set", row);
        Assert.Contains("Cause — the stack that led here (innermost first)", details);
        Assert.Contains("DayVm.DayStart set", details);
        // The stack reaches this test method, because the test is what set the property.
        Assert.Contains(nameof(Timeline_links_view_model_notifications_binding_rows_and_cause_stacks_and_breaks_once), details);
        Assert.DoesNotContain("ObservableObject", details);

        // Break next fires on the next change once, then disarms.
        tab.BreakToggle.IsChecked = true;
        vm.DayStart = "09:00";
        Settle(dt);
        Assert.False(tab.BreakToggle.IsChecked);
        // After firing once, both the toggle and the capture's flag are off.
        Assert.False(tab.Capture.BreakOnNextChange);
    }

    /// <summary>A control whose measure takes a while, as a heavy view does.</summary>
    sealed class SlowMeasure : Control
    {
        /// <summary>
        /// 15 ms per measure pass, enough to stand out as slow.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) { Thread.Sleep(15); return new Size(10, 10); }
    }

    /// <summary>How many pixels a control paints.</summary>
    static int Inked(Control c)
    {
        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)c.Bounds.Width, (int)c.Bounds.Height));
        bmp.Render(c);
        // Four bytes per pixel, with alpha as the fourth; pixels whose alpha is nonzero count as
        // painted.
        var pixels = new byte[bmp.PixelSize.Width * bmp.PixelSize.Height * 4];
        // The array is pinned so CopyPixels can write to a fixed address; the handle is freed even
        // if the copy throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { bmp.CopyPixels(new PixelRect(bmp.PixelSize), handle.AddrOfPinnedObject(), pixels.Length, bmp.PixelSize.Width * 4); }
        finally { handle.Free(); }
        return Enumerable.Range(0, pixels.Length / 4).Count(i => pixels[i * 4 + 3] != 0);
    }

    [AvaloniaFact]
    public void Timeline_perf_lane_draws_frame_intervals_and_files_slow_frames_and_layout_passes()
    {
        var app = new BelbeTec.Views.PasswordWindow();
        var dt = Open(app);
        dt.SelectTab("Timeline");
        var tab = Field<TimelineTab>(dt, "_timelineTab");
        Settle(dt);
        Click(tab.PerfToggle);
        var slow = new SlowMeasure();
        // Forty forced ticks about 10 ms apart. Tick 30 sleeps 150 ms to make the slow frame, and
        // tick 34 adds the slow control.
        for (var i = 0; i < 40; i++)
        {
            // Steady frames, one long stall, and a heavy view laid out near the end.
            Thread.Sleep(i == 30 ? 150 : 10);
            // The Password window's content is a Border around a Panel.
            if (i == 34) ((Panel)((Border)app.Content!).Child!).Children.Add(slow);
            // The headless platform's render timer does not tick on its own, so each frame is
            // forced.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
        Settle(dt);

        Assert.True(tab.Spark.IsVisible);
        Assert.True(Inked(tab.Spark) > 20);
        var rows = Rows(tab);
        var frame = rows.First(r => r.Lane == TimelineLane.Perf && r.Title == "Slow frame");
        // Times have at most one decimal, with two spaces before the budget in brackets.
        Assert.Matches(@"^\d+(\.\d)? ms between frames  \(budget \d+(\.\d)? ms\)$", frame.Detail);
        var layout = rows.Last(r => r.Lane == TimelineLane.Perf && r.Title == "Slow layout");
        // The layout pass is one pass, named by its number.
        Assert.Matches(@"^\d+(\.\d)? ms in layout  ·  pass #\d+$", layout.Detail);
        Assert.Contains("Took", OpenRow(tab, layout).Details);
        Click(tab.PerfToggle);
        Assert.False(tab.Spark.IsVisible);
    }

    /// <summary>
    /// Waits at most 100 × 20 ms = 2 s for the scan button to be enabled again. After that it goes
    /// on, and the summary check fails.
    /// </summary>
    static void Scan(ProblemsTab tab)
    {
        Click(ButtonWith(tab, "Scan now"));
        var button = Field<Button>(tab, "_scanButton");
        for (var i = 0; i < 100 && !button.IsEnabled; i++) { Thread.Sleep(20); Dispatcher.UIThread.RunJobs(); }
        Settle(TopLevel.GetTopLevel(tab)!);
    }

    [AvaloniaFact]
    public void Problems_scan_lists_missing_paths_duplicate_keys_and_accessibility_errors_first_and_reveals_the_element()
    {
        var app = new Window { Content = new BelbeTec.UserControls.Timer(), DataContext = new DayVm { DayStart = "07:00" } };
        // A second definition of a key the language dictionary already has, reported as "defined 2
        // times".
        app.Resources["CloseWindow"] = "Zapri";   // the language dictionary defines it as well
        var dt = Open(app);
        dt.SelectTab("Problems");
        var tab = Field<ProblemsTab>(dt, "_problemsTab");
        var summary = Field<TextBlock>(tab, "_summary");
        app.DataContext = new DayVm();   // DayStop and Duration are logged as they fail
        Settle(dt);
        // Before a scan, only the two logged binding failures are listed, as warnings.
        Assert.Equal("0 errors · 2 warnings", summary.Text);
        Scan(tab);

        Assert.Matches(@"^2 errors · 5 warnings · scanned \d+ elements, \d+ bindings$", summary.Text);
        var rows = Field<System.Collections.ObjectModel.ObservableCollection<Problem>>(tab, "_rows").ToList();
        // Rows must already be sorted by severity, highest first. OrderByDescending is stable, so
        // rows of equal severity keep their order.
        Assert.Equal(rows.OrderByDescending(r => r.Severity).ToList(), rows);
        Assert.Equal(ProblemSeverity.Error, rows[0].Severity);
        Assert.Contains(rows, r => r.Category == "Resource" && r.ElementLabel == "CloseWindow" && r.Reason.StartsWith("defined 2 times"));
        Assert.Contains(rows, r => r.Category == "Accessibility" && r.ElementLabel == "Image \"Image\"" && r.Reason.Contains("no accessible name"));
        // TabsTests+DayVm is the runtime name of the nested view model type.
        var stop = rows.Single(r => r.Reason == "path 'DayStop' not found on TabsTests+DayVm");
        Assert.Equal((ProblemSeverity.Error, 2, "Text"), (stop.Severity, stop.Count, stop.PropertyName));

        // The row's card names the element; "reveal" selects it in the tree.
        var list = tab.GetVisualDescendants().OfType<ListBox>().First();
        list.ScrollIntoView(stop);
        Settle(dt);
        var button = (Button)list.ContainerFromItem(stop)!.GetVisualDescendants().OfType<Button>().First();
        // ×2 is the row's count, matching stop.Count.
        Assert.Contains("×2", Text(button));
        Click(button);
        var card = (Control)((Flyout)button.Flyout!).Content!;
        Assert.Contains("Binding problem", Text(card));
        Click(ButtonWith(card, "reveal"));
        // The Timer's three values are its 24-point texts: start, stop, duration.
        var stopText = app.GetVisualDescendants().OfType<TextBlock>().Where(t => t.FontSize == 24).ElementAt(1);
        Assert.Same(stopText, ((AvaDevTools.ViewModels.DevToolsViewModel)dt.DataContext!).SelectedElement);
    }

    [AvaloniaFact]
    public void Logs_tab_shows_published_lines_filtered_by_level_area_and_text_pauses_clears_and_files_errors_as_problems()
    {
        var app = new BelbeTec.Views.CardWindow();
        var dt = Open(app);
        dt.SelectTab("Logs");
        var tab = Field<LogsTab>(dt, "_logsTab");
        Settle(dt);
        // Cleared first, so the list holds only the lines published below.
        Click(ButtonWith(tab, "Clear"));
        var lines = Field<System.Collections.ObjectModel.ObservableCollection<string>>(tab, "_lines");
        LogCapture.Publish(Avalonia.Logging.LogEventLevel.Warning, "Sync", "upload retry 2/5");
        LogCapture.Publish(Avalonia.Logging.LogEventLevel.Error, "Sync", "upload failed", app, new IOException("disk full"));
        LogCapture.Publish(Avalonia.Logging.LogEventLevel.Warning, "Tracking", "window title unreadable");
        Settle(dt);
        Assert.Equal(3, lines.Count);
        // The error line reads: level, area, the source's type name, the message, then the
        // exception type and message.
        Assert.EndsWith("[Error] Sync  CardWindow: upload failed — IOException: disk full", lines[1]);

        var level = tab.GetVisualDescendants().OfType<ComboBox>().Single();
        level.SelectedItem = Avalonia.Logging.LogEventLevel.Error;
        Assert.Single(lines);
        level.SelectedItem = Avalonia.Logging.LogEventLevel.Warning;
        TextBox area = Field<TextBox>(tab, "_areaBox"), search = Field<TextBox>(tab, "_searchBox");
        Click(area);
        // "track" matches the area "Tracking", so the area filter matches part of the name and
        // ignores case.
        dt.KeyTextInput("track");
        Settle(dt);
        Assert.EndsWith("window title unreadable", Assert.Single(lines));
        area.Clear();
        Click(search);
        dt.KeyTextInput("retry");
        Settle(dt);
        Assert.EndsWith("upload retry 2/5", Assert.Single(lines));
        search.Clear();
        Settle(dt);

        LogCapture.Publish(Avalonia.Logging.LogEventLevel.Warning, "Sync", "queued");
        level.SelectedItem = Avalonia.Logging.LogEventLevel.Error;
        // Switching the level away and back rebuilds the list. The line published in between
        // appears exactly once.
        level.SelectedItem = Avalonia.Logging.LogEventLevel.Warning;
        Settle(dt);
        Assert.Single(lines, l => l.EndsWith("queued"));
        // Paused, nothing is captured; Clear empties the log.
        Click(ButtonWith(tab, "Pause"));
        LogCapture.Publish(Avalonia.Logging.LogEventLevel.Error, "Sync", "while paused");
        Click(ButtonWith(tab, "Resume"));
        Assert.DoesNotContain(lines, l => l.Contains("while paused"));
        Click(ButtonWith(tab, "Clear"));
        Assert.Empty(lines);

        // The error is a problem too, on the window that logged it.
        dt.SelectTab("Problems");
        Settle(dt);
        // Category is the log area, and the element label is the type name of the object that
        // logged it.
        var problem = Field<ProblemsTab>(dt, "_problemsTab").Collector.Snapshot().Single(p => p.Category == "Sync");
        Assert.Equal((ProblemSeverity.Error, "CardWindow", "upload failed — IOException: disk full"), (problem.Severity, problem.ElementLabel, problem.Reason));
    }
}
