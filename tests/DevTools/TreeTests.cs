using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using AvaDevTools;
using AvaDevTools.Tree;

namespace Zaldelin.Tests.DevTools;

/// <summary>The inspector's tree, opened with F12 over a desktop window and driven through its keys, mouse and menus.</summary>
public class TreeTests
{
    static DevToolsWindow? s_opened;
    static Popup? s_popup;
    static TreeTests()
    {
        // The inspector window is built inside the F12 handler and never handed back, so a class
        // handler on Loaded is the only way to reach it. Class handlers are registered once per
        // type and never removed. This field therefore always holds the most recently loaded
        // inspector, across every test in the class.
        Control.LoadedEvent.AddClassHandler<DevToolsWindow>((w, _) => s_opened = w);
        // Records whichever popup opened most recently, whether a menu, a flyout or a chooser.
        // Helpers read its Child, and that field is reset before waits, so a stale popup from an
        // earlier step can't satisfy them.
        Popup.IsOpenProperty.Changed.Subscribe(new AnonymousObserver<AvaloniaPropertyChangedEventArgs<bool>>(e => { if (e.NewValue.GetValueOrDefault()) s_popup = (Popup)e.Sender; }));
    }

    static (DevToolsWindow Dt, TreeEditorView View) Open(Window app)
    {
        // Without this reset, a failed F12 would quietly return the previous test's inspector
        // instead of throwing at the null-forgiving access below.
        s_opened = null;
        app.Show();
        app.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        // Loaded is raised through the dispatcher, so s_opened stays null until queued jobs run.
        Dispatcher.UIThread.RunJobs();
        var view = s_opened!.GetVisualDescendants().OfType<TreeEditorView>().First();
        // Key presses go to the focused element. Tree navigation only works while the editor's
        // input surface holds focus.
        view.InputTarget.Focus();
        return (s_opened, view);
    }

    static void Press(TopLevel top, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        top.KeyPressQwerty(key, mods);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// This is the text form every tree assertion compares against: two spaces per depth, then the
    /// line's segment texts joined together. A depth-3 line starts with six spaces.
    /// </summary>
    static string Tree(TreeEditorView view) => string.Join("\n", view.Document!.Lines.Select(l => new string(' ', l.Depth * 2) + string.Concat(l.Segments.Select(s => s.Text))));

    static string Selected(TreeEditorView view) => view.SelectedLine?.Describe() ?? "";

    static List<MenuItem> MenuItems() => ((ItemsControl)s_popup!.Child!).Items.OfType<MenuItem>().ToList();

    static void Click(TopLevel top, Visual target, Point at, MouseButton button = MouseButton.Left, RawInputModifiers mods = RawInputModifiers.None)
    {
        // Mouse input is injected at the top level, so the point is converted into its
        // coordinates. TranslatePoint returns null when the two visuals share no tree, and the
        // access then throws.
        var p = target.TranslatePoint(at, top)!.Value;
        // Moving there first sets hover before the press, as a real pointer would.
        top.MouseMove(p, mods);
        top.MouseDown(p, button, mods);
        top.MouseUp(p, button, mods);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the dispatcher until the condition holds, for at most three seconds.</summary>
    static async Task<bool> WaitFor(Func<bool> condition)
    {
        // A fixed deadline turns a condition that never holds into a failed assertion instead of a
        // hung test.
        var until = DateTime.UtcNow.AddSeconds(3);
        while (!condition() && DateTime.UtcNow < until) await Task.Delay(20);
        // The condition is checked once more after the deadline, so a change landing during the
        // last delay still counts.
        return condition();
    }

    /// <summary>
    /// Empty TextBlocks are skipped so they add no doubled separators to banner and chooser text.
    /// </summary>
    static string Texts(Visual v, string separator = " ") => string.Join(separator, v.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));

    [AvaloniaFact]
    public async Task KeysWalkFoldAndHideTheTreeAndAChipsPickerListsWhatItHides()
    {
        var app = new BelbeTec.Views.CardWindow();
        var (dt, view) = Open(app);
        Assert.Equal("CardWindow", Selected(view));
        Press(dt, PhysicalKey.ArrowDown);
        Assert.Equal("Panel", Selected(view));
        Press(dt, PhysicalKey.ArrowRight);
        Assert.Contains("<VisualLayerManager x:Name=\"PART_VisualLayerManager\">", Tree(view));
        Press(dt, PhysicalKey.ArrowRight);
        Assert.Equal("Border #PART_TransparencyFallback", Selected(view));
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Control);
        Assert.Equal("Border", Selected(view));
        Press(dt, PhysicalKey.Delete);
        Assert.Contains("<Border x:Name=\"PART_TransparencyFallback\" />\n    ⋯ 1 element", Tree(view));
        Press(dt, PhysicalKey.ArrowUp, RawInputModifiers.Control);
        Assert.Equal("Panel", Selected(view));
        Press(dt, PhysicalKey.Space);
        Assert.DoesNotContain("VisualLayerManager", Tree(view));
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        Assert.Contains("<Button x:Name=\"btn_close\"", Tree(view));
        Press(dt, PhysicalKey.ArrowLeft, RawInputModifiers.Shift);
        Assert.Equal("<CardWindow>\n  <Panel> ⧉\n    ⋯ 4 elements (26 nodes)\n  </Panel>\n</CardWindow>", Tree(view));

        // One click on the chip opens its picker; picking an element splits it out of the chip.
        var chip = view.Document!.Lines[2];
        Click(dt, view.InputTarget, view.LineTextPoint(chip));
        // The picker opens asynchronously, so the test polls for it.
        Assert.True(await WaitFor(() => s_popup?.IsOpen == true));
        var items = MenuItems();
        Assert.Equal(new[] { "<Border x:Name=\"PART_TransparencyFallback\" />", "<Border />", "<Panel />", "<VisualLayerManager x:Name=\"PART_VisualLayerManager\" />" },
            items.Select(i => Texts((Visual)i.Header!, "")).ToArray());
        // Raising Click directly skips hit-testing inside the popup's own top level.
        items[3].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("VisualLayerManager #PART_VisualLayerManager", Selected(view));
        Press(dt, PhysicalKey.ArrowDown, RawInputModifiers.Alt);
        Assert.Equal("ContentPresenter #PART_ContentPresenter", Selected(view));
        Press(dt, PhysicalKey.ArrowUp, RawInputModifiers.Alt);
        Assert.Equal("VisualLayerManager #PART_VisualLayerManager", Selected(view));
        Press(dt, PhysicalKey.Enter);
        Assert.Equal("Properties", (dt.GetVisualDescendants().OfType<TabControl>().First().SelectedItem as TabItem)?.Header);
        app.Close();
    }

    [AvaloniaFact]
    public void ExpandingAKeepViewsChainKeepsTheSiblingsAfterItsView()
    {
        // The Border sits between the panel and the Spinner, and a sibling follows it. Expanding
        // the chain must keep that sibling after it.
        var stack = new StackPanel { Children = { new Border { Child = new BelbeTec.UserControls.Spinner() }, new TextBlock { Text = "after" } } };
        var app = new Window { Content = stack };
        var (dt, view) = Open(app);
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        Click(dt, view.InputTarget, view.LineTextPoint(view.Document!.Lines.First(l => l.Element == stack)));
        Press(dt, PhysicalKey.ArrowDown, RawInputModifiers.Shift);
        Assert.Contains("<StackPanel>\n          ⋯ 1 level\n          <Spinner> ⋯ </Spinner>\n          ⋯ 1 element\n        </StackPanel>", Tree(view));
        Press(dt, PhysicalKey.ArrowDown);
        Press(dt, PhysicalKey.ArrowRight);
        Assert.Contains("<StackPanel>\n          <Border>\n            <Spinner> ⋯ </Spinner>\n          </Border>\n          ⋯ 1 element\n        </StackPanel>", Tree(view));
        app.Close();
    }

    /// <summary>
    /// Both exit buttons exist in the tree while hidden. Only the effectively visible one marks an
    /// active banner. The result is empty when neither focus nor scope is on.
    /// </summary>
    static string Banner(DevToolsWindow dt) => dt.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content is "Exit scope" or "Exit focus" && b.IsEffectivelyVisible)?.Parent is Visual bar ? Texts(bar) : "";

    [AvaloniaFact]
    public void FocusAndScopeShowTheirBannerAndEscapeLeavesThem()
    {
        var app = new BelbeTec.Views.CardWindow();
        var (dt, view) = Open(app);
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        Click(dt, view.InputTarget, view.LineTextPoint(view.Document!.Lines.First(l => l.Describe() == "Button #btn_close AppBtnWhite")));
        // This snapshot lets the test prove that leaving focus restores the tree exactly.
        var full = Tree(view);
        Press(dt, PhysicalKey.F);
        Assert.Equal("Exit focus ◎ Focused on Button#btn_close — everything else is folded", Banner(dt));
        Assert.Contains("<Grid>\n            ⋯ 4 elements (13 nodes)\n            <StackPanel>\n              <Button x:Name=\"btn_close\"", Tree(view));
        Press(dt, PhysicalKey.Escape);
        Assert.Equal("", Banner(dt));
        Assert.Equal(full, Tree(view));
        Press(dt, PhysicalKey.S);
        Assert.StartsWith("<Button x:Name=\"btn_close\" Classes=\"AppBtnWhite\">\n  <ContentPresenter", Tree(view));
        Assert.Matches("^Exit scope ▴ ⌂ ▸ .* ▸ ◉ Button#btn_close$", Banner(dt));
        Press(dt, PhysicalKey.ArrowDown);
        Press(dt, PhysicalKey.S);
        Assert.EndsWith("◉ ▸ ◫ ContentPresenter#PART_ContentPresenter", Banner(dt));
        Press(dt, PhysicalKey.Escape);
        Assert.EndsWith("◉ Button#btn_close", Banner(dt));
        Press(dt, PhysicalKey.Escape);
        Assert.Equal("", Banner(dt));
        Assert.StartsWith("<CardWindow>", Tree(view));
        Assert.Equal("ContentPresenter #PART_ContentPresenter", Selected(view));
        app.Close();
    }

    [AvaloniaFact]
    public void SearchFindsByTypeNameClassAndTextCyclesAndEscapeClears()
    {
        var app = new BelbeTec.Views.ManualInputWindow();
        var (dt, view) = Open(app);
        string Find(string query)
        {
            // A previous search leaves focus in the search box. Ctrl+F is a tree key, so focus has
            // to return to the editor first.
            view.InputTarget.Focus();
            Press(dt, PhysicalKey.F, RawInputModifiers.Control);
            // Ctrl+F moves focus to the search box, so the typed query goes there and not to the
            // tree.
            Assert.IsType<TextBox>(dt.FocusManager!.GetFocusedElement());
            dt.KeyTextInput(query);
            Press(dt, PhysicalKey.Enter);
            return Selected(view);
        }
        Assert.Equal("TextPresenter #PART_TextPresenter", Find("TextPresenter"));
        Assert.Equal("TextBox #textbox_comment CommentTextbox", Find("box_comm"));
        Assert.Equal("TextBlock #label_error LoginLabelFailed", Find("comment is required"));
        var first = Find(".appbtn");
        Press(dt, PhysicalKey.Enter);
        // ".appbtn" matches two buttons, and the order of hits is not asserted. Both selections
        // are sorted before comparing.
        Assert.Equal(new[] { "Button #btn_close AppBtnWhite", "Button #btn_confirm AppBtnPrimary" }, new[] { first, Selected(view) }.Order());
        view.InputTarget.Focus();
        // F3 from the tree continues the last search. With two hits, it wraps back to the first.
        Press(dt, PhysicalKey.F3);
        Assert.Equal(first, Selected(view));
        Press(dt, PhysicalKey.F, RawInputModifiers.Control);
        Press(dt, PhysicalKey.Escape);
        var box = (TextBox)dt.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Search (Ctrl+F)");
        Assert.Equal("", box.Text);
        // Escape in the search box clears it and hands focus back to the tree.
        Assert.Same(view.InputTarget, dt.FocusManager!.GetFocusedElement());
        // Escape cleared the query, so F3 now has nothing to look for.
        Press(dt, PhysicalKey.F3);
        Assert.Equal(first, Selected(view)); // an empty search moves nothing
        app.Close();
    }

    static string Header(MenuItem item) => item.Header as string ?? "";

    /// <summary>Right-clicks the line and clicks the menu item along the header path.</summary>
    static async Task Menu(DevToolsWindow dt, TreeEditorView view, TreeLine line, params string[] path)
    {
        // Cleared so the wait below can only succeed on the menu opened by this right-click.
        s_popup = null;
        Click(dt, view.InputTarget, view.LineTextPoint(line), MouseButton.Right);
        Assert.True(await WaitFor(() => s_popup?.IsOpen == true));
        IEnumerable<MenuItem> items = MenuItems();
        MenuItem item = null!;
        // Walks one submenu level per header. First throws if a header is missing, which fails the
        // test with no further assertion.
        foreach (var header in path) { item = items.First(i => Header(i) == header); items = item.Items.OfType<MenuItem>(); }
        Assert.True(item.IsEnabled);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The menu is closed by hand because the click is raised directly rather than through the
        // pointer. A leftover open popup would otherwise be mistaken for the next one.
        s_popup.IsOpen = false;
        Dispatcher.UIThread.RunJobs();
    }

    static string Tab(DevToolsWindow dt) => (dt.GetVisualDescendants().OfType<TabControl>().First().SelectedItem as TabItem)?.Header as string ?? "";

    [AvaloniaFact]
    public async Task LineMenuActsOnTheElement()
    {
        var app = new BelbeTec.Views.PasswordWindow();
        var (dt, view) = Open(app);
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        TreeLine Line(string text) => view.Document!.Lines.First(l => l.Describe() == text);
        var confirm = (Button)app.FindControl<Button>("btn_confirm")!;
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Element", "Focus element");
        Assert.Same(confirm, app.FocusManager!.GetFocusedElement());
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Copy", "Path");
        Assert.Equal("PasswordWindow > Panel > VisualLayerManager#PART_VisualLayerManager > ContentPresenter#PART_ContentPresenter > Border > Grid > DockPanel > StackPanel > StackPanel > Button#btn_confirm",
            await dt.Clipboard!.TryGetTextAsync());
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Copy", "As XAML");
        Assert.Equal("<Button x:Name=\"btn_confirm\" Classes=\"AppBtnPrimary\">", await dt.Clipboard!.TryGetTextAsync());
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Observe in Timeline");
        Assert.Equal("Timeline", Tab(dt));
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Properties");
        Assert.Equal("Properties", Tab(dt));
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Observe DataContext · PasswordViewModel");
        Assert.Equal("Timeline", Tab(dt));
        Assert.Contains("Watching ▤ Button \"btn_confirm\" ✕ {} PasswordViewModel ✕", Texts(dt.GetVisualDescendants().OfType<TimelineTab>().First()));
        await Menu(dt, view, Line("Button #btn_confirm AppBtnPrimary"), "Ancestors", "Show next");
        var stack = view.SelectedLine!;
        Assert.Same(confirm.Parent, stack.Element);
        await Menu(dt, view, stack, "Descendants", "Fold into ⋯");
        Assert.Contains("<StackPanel>\n                  ⋯ 2 elements (6 nodes)\n                </StackPanel>", Tree(view));
        await Menu(dt, view, stack, "Focus");
        Assert.Equal("Exit focus ◎ Focused on StackPanel — everything else is folded", Banner(dt));
        await Menu(dt, view, view.SelectedLine!, "Exit focus");
        await Menu(dt, view, view.SelectedLine!, "Scope");
        Assert.StartsWith("<StackPanel>\n  ⋯ 2 elements", Tree(view));
        await Menu(dt, view, view.SelectedLine!, "Exit scope");
        Assert.Equal("", Banner(dt));
        await Menu(dt, view, view.SelectedLine!, "Hide ⋯");
        Assert.Contains("<StackPanel>\n                ⋯ 1 element (7 nodes)\n              </StackPanel>", Tree(view));
        app.Close();
    }

    [AvaloniaFact]
    public async Task CtrlCCopiesPathCtrlShiftCTheTagAndCtrlEOpensTheXamlInTheEditor()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(dir, "editor.sh");
        // The script writes each argument on its own line to args.txt beside itself. The test can
        // then read back the file and line the inspector passed.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        // File.SetUnixFileMode is not supported on Windows, so this test only runs on Unix-like
        // systems.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The script path is single-quoted because the temp folder may contain spaces. {file} and
        // {line} are placeholders filled in by the inspector.
        Environment.SetEnvironmentVariable("AVA_DEVTOOLS_EDITOR", $"'{script}' \"{{file}}\" {{line}}");
        try
        {
            var app = new BelbeTec.Views.CardWindow();
            var (dt, view) = Open(app);
            Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
            Click(dt, view.InputTarget, view.LineTextPoint(view.Document!.Lines.First(l => l.Describe() == "Button #btn_close AppBtnWhite")));
            Press(dt, PhysicalKey.C, RawInputModifiers.Control);
            Assert.EndsWith("> StackPanel > Button#btn_close", await dt.Clipboard!.TryGetTextAsync());
            Press(dt, PhysicalKey.C, RawInputModifiers.Control | RawInputModifiers.Shift);
            Assert.Equal("<Button x:Name=\"btn_close\" Classes=\"AppBtnWhite\">", await dt.Clipboard!.TryGetTextAsync());
            Press(dt, PhysicalKey.E, RawInputModifiers.Control);
            var args = Path.Combine(dir, "args.txt");
            // The process runs asynchronously. Waiting for the trailing newline ensures the last
            // argument has been written before the file is read.
            Assert.True(await WaitFor(() => File.Exists(args) && File.ReadAllText(args).EndsWith("\n")));
            Assert.EndsWith("/BelbeTec/src/Views/CardWindow.axaml\n57\n", File.ReadAllText(args));
            app.Close();
        }
        finally { Environment.SetEnvironmentVariable("AVA_DEVTOOLS_EDITOR", null); }
    }

    static Point Center(Visual v, Visual root) => v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), root)!.Value;

    [AvaloniaFact]
    public void PickByClickingInTheAppAndHoverInspectWithTheChord()
    {
        var app = new BelbeTec.Views.ManualInputWindow();
        var (dt, view) = Open(app);
        var pick = dt.GetVisualDescendants().OfType<ToggleButton>().First(b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Pick an element"));
        Click(dt, pick, new Point(5, 5));
        Assert.True(pick.IsChecked);
        var confirm = app.FindControl<Button>("btn_confirm")!;
        // Hovering first mirrors how a pick is made. The click that follows lands on the same
        // point.
        app.MouseMove(Center(confirm, app));
        Dispatcher.UIThread.RunJobs();
        app.MouseDown(Center(confirm, app), MouseButton.Left);
        app.MouseUp(Center(confirm, app), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.False(pick.IsChecked);
        // The pick selects the deepest element under the pointer, the button's AccessText. Its ten
        // ancestors between the window and it collapse into one chip.
        Assert.Equal("<ManualInputWindow>\n  ⋯ 10 levels\n  <AccessText Text=\"Confirm\" />\n</ManualInputWindow>", Tree(view));
        Assert.True(confirm.IsVisualAncestorOf((Visual)view.SelectedLine!.Element!));
        var box = app.FindControl<TextBox>("textbox_comment")!;
        // Holding Ctrl+Shift while hovering inspects without turning pick mode on.
        app.MouseMove(Center(box, app), RawInputModifiers.Control | RawInputModifiers.Shift);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("ScrollContentPresenter #PART_ContentPresenter", Selected(view));
        Assert.True(box.IsVisualAncestorOf((Visual)view.SelectedLine!.Element!));
        Assert.Contains("<TextBox x:Name=\"textbox_comment\" Classes=\"CommentTextbox\">", Tree(view));
        app.Close();
    }

    [AvaloniaFact]
    public async Task FollowsFocusAndTheLiveTreeSplicesPausesAndRefreshes()
    {
        var app = new BelbeTec.Views.ManualInputWindow();
        var (dt, view) = Open(app);
        var follow = dt.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content is "follow");
        Click(dt, follow, new Point(3, 3));
        var box = app.FindControl<TextBox>("textbox_comment")!;
        box.Focus();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("TextBox #textbox_comment CommentTextbox", Selected(view));
        Assert.Equal("Focus: TextBox \"textbox_comment\" follow", Texts((Visual)follow.Parent!));
        Assert.Single(app.GetVisualDescendants().OfType<FocusRingAdorner>());

        var panel = (Panel)app.FindControl<TextBlock>("label_error")!.Parent!;
        view.InputTarget.Focus();
        // Home selects the root so that Shift+Right expands the whole tree. An added element then
        // has a visible place to appear.
        Press(dt, PhysicalKey.Home);
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        var added = new TextBlock { Name = "live_added" };
        panel.Children.Add(added);
        Assert.True(await WaitFor(() => Tree(view).Contains("live_added")));
        panel.Children.Remove(added);
        Assert.True(await WaitFor(() => !Tree(view).Contains("live_added")));

        var live = dt.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content is Panel p && p.Children.OfType<Avalonia.Controls.Shapes.Ellipse>().Any());
        Click(dt, live, new Point(3, 3));
        Assert.False(live.IsChecked);
        panel.Children.Add(added);
        // A fixed wait, because the assertion is that nothing happens while the tree is paused.
        await Task.Delay(600);
        Assert.DoesNotContain("live_added", Tree(view));
        Assert.True(((Panel)live.Content!).Children.OfType<Avalonia.Controls.Shapes.Ellipse>().Single().IsVisible);
        Click(dt, live, new Point(3, 3));
        // Going live again applies the pending change immediately, with no wait.
        Assert.Contains("live_added", Tree(view));

        // Paused again, a removal stays in the tree until Refresh rebuilds it.
        Click(dt, live, new Point(3, 3));
        panel.Children.Remove(added);
        var refresh = dt.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is "Refresh the tree");
        Assert.Contains("live_added", Tree(view));
        Click(dt, refresh, new Point(3, 3));
        Assert.DoesNotContain("live_added", Tree(view));
        app.Close();
    }

    /// <summary>How many pixels differ between two frames inside the rectangle.</summary>
    static int Diff(Avalonia.Media.Imaging.WriteableBitmap a, Avalonia.Media.Imaging.WriteableBitmap b, PixelRect rect)
    {
        static int[] Pixels(Avalonia.Media.Imaging.WriteableBitmap bitmap, out int stride)
        {
            using var locked = bitmap.Lock();
            // RowBytes can be larger than width × 4 because rows may be padded. Indexing therefore
            // uses the stride in pixels, not the width. For example, a 200-pixel row stored in 832
            // bytes gives a stride of 208.
            var pixels = new int[locked.RowBytes / 4 * locked.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(locked.Address, pixels, 0, pixels.Length);
            stride = locked.RowBytes / 4;
            return pixels;
        }
        // The stride of the first frame is used for both, so the two captures must have the same
        // size and layout.
        var (pa, pb) = (Pixels(a, out var stride), Pixels(b, out _));
        int n = 0;
        // The rectangle must lie inside the frame. Any part outside it indexes past the array and
        // throws.
        for (int y = rect.Y; y < rect.Bottom; y++)
            for (int x = rect.X; x < rect.Right; x++)
                if (pa[y * stride + x] != pb[y * stride + x]) n++;
        return n;
    }

    [AvaloniaFact]
    public void OverlaysSwitchTheRendererOverlaysAndTheTabOrderOverlayCountsStops()
    {
        var app = new BelbeTec.Views.ManualInputWindow();
        var (dt, view) = Open(app);
        // Baseline frame taken before any overlay is switched on.
        var before = app.CaptureRenderedFrame()!;
        var overlays = dt.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Overlays drawn"));
        Click(dt, overlays, new Point(3, 3));
        var panel = (Panel)((ContentControl)s_popup!.Child!).Content!;
        var boxes = panel.GetLogicalDescendants().OfType<CheckBox>().ToList();
        Assert.Equal(new object[] { "Fps", "LayoutTimeGraph", "RenderTimeGraph", "DirtyRects", "Tab order" }, boxes.Select(b => b.Content).ToArray());
        var popupRoot = TopLevel.GetTopLevel(panel)!;
        // The overlay menu lives in its own popup root, so clicks are placed in that root's
        // coordinates.
        Click(popupRoot, boxes[0], new Point(5, 5));
        Assert.Equal(RendererDebugOverlays.Fps, app.RendererDiagnostics.DebugOverlays);
        var after = app.CaptureRenderedFrame()!;
        Assert.True(Diff(before, after, new PixelRect(0, 0, 200, 60)) > 500);    // the FPS counter in the corner
        // A region below the counter must not change, which shows the difference is the overlay
        // and not a full redraw.
        Assert.Equal(0, Diff(before, after, new PixelRect(0, 100, 200, 60)));
        // The new baseline already includes the FPS counter, so the next comparison isolates the
        // tab-order badge.
        before = after;
        Click(popupRoot, boxes[^1], new Point(5, 5));
        Assert.EndsWith("Tab order 3 stops", Texts(panel));
        Assert.Single(app.GetVisualDescendants().OfType<TabOrderAdorner>());
        after = app.CaptureRenderedFrame()!;
        var confirm = app.FindControl<Button>("btn_confirm")!;
        // A scale of 1 matches the headless frame, where layout units equal pixels.
        var at = PixelPoint.FromPoint(confirm.TranslatePoint(new Point(0, 0), app)!.Value, 1);
        Assert.True(Diff(before, after, new PixelRect(at, PixelSize.FromSize(confirm.Bounds.Size, 1))) > 100);    // its numbered badge
        Click(popupRoot, boxes[0], new Point(5, 5));
        Assert.Equal(RendererDebugOverlays.None, app.RendererDiagnostics.DebugOverlays);
        app.Close();
    }

    [AvaloniaFact]
    public async Task HoldFreezesPopupsAndHoverAfterACountdownEscapeReleasesAndStatesPin()
    {
        var config = Directory.CreateTempSubdirectory().FullName;    // custom hold times are kept under the user's config folder
        // Every config read and write in this test goes to the temp folder rather than the real
        // one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var app = new BelbeTec.Views.ManualInputWindow();
        var (dt, view) = Open(app);
        var confirm = app.FindControl<Button>("btn_confirm")!;
        void ClickApp() { app.MouseMove(new Point(5, 5)); app.MouseDown(new Point(5, 5), MouseButton.Left); app.MouseUp(new Point(5, 5), MouseButton.Left); Dispatcher.UIThread.RunJobs(); }

        // Arm a custom one-second countdown from the ❄ chooser, then hover the button while it counts.
        var hold = dt.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content is "❄");
        Click(dt, hold, new Point(3, 3));
        var chooser = (Panel)((ContentControl)s_popup!.Child!).Content!;
        Assert.Equal("Unfreeze Freeze in 5 s Freeze in 10 s Freeze in 30 s Custom s Freeze", Texts(chooser));
        // The chooser's only text box is the custom number of seconds.
        chooser.GetLogicalDescendants().OfType<TextBox>().Single().Text = "1";
        // The last button arms the custom time.
        Click(TopLevel.GetTopLevel(chooser)!, chooser.GetLogicalDescendants().OfType<Button>().Last(), new Point(3, 3));
        Assert.EndsWith("❄ Freezing in 1… — set the scene (Esc cancels)", Texts(app));
        Assert.Equal("❄ 1…", hold.Content);
        // The hover has to happen during the countdown so that the pointer-over state is what gets
        // frozen.
        app.MouseMove(Center(confirm, app));
        Assert.True(await WaitFor(() => Texts(app).EndsWith("❄ Moment held — Esc releases")));
        Assert.True(hold.IsChecked);
        // While held, a click elsewhere in the app does not clear the frozen hover.
        ClickApp();
        Assert.Contains(":pointerover", confirm.Classes);
        Press(app, PhysicalKey.Escape);
        Assert.DoesNotContain(":pointerover", confirm.Classes);
        Assert.False(hold.IsChecked);

        // The custom time now has its own row.
        Click(dt, hold, new Point(3, 3));
        Assert.Contains("Freeze in 30 s Freeze in 1 s Custom", Texts((Panel)((ContentControl)s_popup!.Child!).Content!));
        // The custom time is persisted as one number per line.
        Assert.Equal("1\n", File.ReadAllText(Path.Combine(config, "AvaDevTools", "hold-times.txt")));
        s_popup.IsOpen = false;

        // Shift+F12 in the app freezes an open flyout at once: a click outside no longer dismisses it.
        new Flyout { Content = "held flyout" }.ShowAt(confirm);
        // The flyout's popup is the one opened most recently.
        var flyout = s_popup!;
        Press(app, PhysicalKey.F12, RawInputModifiers.Shift);
        Assert.True(hold.IsChecked);
        ClickApp();
        Assert.True(flyout.IsOpen);
        // Escape has to reach the app window, not the inspector.
        app.Activate();    // Shift+F12 brought the inspector forward; back to the app
        Press(app, PhysicalKey.Escape);
        Assert.False(hold.IsChecked);
        ClickApp();
        Assert.False(flyout.IsOpen);

        // Pin :pointerover on the selected button from the Styles tab.
        view.InputTarget.Focus();
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        Click(dt, view.InputTarget, view.LineTextPoint(view.Document!.FindLine(confirm)!));
        Click(dt, dt.GetVisualDescendants().OfType<TabItem>().First(t => t.Header is "Styles"), new Point(5, 5));
        ToggleButton Pin() => dt.GetVisualDescendants().OfType<StylesTab>().First().GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content is string c && c.StartsWith(":pointerover"));
        Click(dt, Pin(), new Point(3, 3));
        Assert.Contains(":pointerover", confirm.Classes);
        Assert.Contains("<Button x:Name=\"btn_confirm\" Classes=\"AppBtnPrimary\"> 📌", Tree(view));
        Click(dt, Pin(), new Point(3, 3));
        Assert.DoesNotContain(":pointerover", confirm.Classes);
        app.Close();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    [AvaloniaFact]
    public async Task CaptureCopiesAScreenshotAndABugReportAsPngHtmlAndMarkdown()
    {
        var app = new BelbeTec.Views.ManualInputWindow();
        var (dt, view) = Open(app);
        var confirm = app.FindControl<Button>("btn_confirm")!;
        Press(dt, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        Click(dt, view.InputTarget, view.LineTextPoint(view.Document!.FindLine(confirm)!));
        var capture = dt.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Copy a screenshot"));
        async Task Choose(int row)
        {
            Click(dt, capture, new Point(3, 3));
            var chooser = (Panel)((ContentControl)s_popup!.Child!).Content!;
            Assert.Equal("Button #btn_confirm AppBtnPrimary Copy screenshot Copy report — screenshot + XAML", Texts(chooser));
            Click(TopLevel.GetTopLevel(chooser)!, chooser.GetLogicalDescendants().OfType<Button>().ElementAt(row), new Point(3, 3));
            // Copying to the clipboard finishes asynchronously after the click.
            await Task.Delay(50);
        }

        // The screenshot is the button alone: its size, its blue face.
        await Choose(0);
        var shot = (await dt.Clipboard!.TryGetBitmapAsync())!;
        Assert.Equal(new PixelSize(150, 48), shot.PixelSize);
        var pixel = new int[1];
        // CopyPixels writes through a raw pointer, so the array is pinned until the copy ends.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(pixel, System.Runtime.InteropServices.GCHandleType.Pinned);
        // One pixel with a 4-byte stride, taken at the vertical middle of the 48-pixel face and
        // away from the border.
        shot.CopyPixels(new PixelRect(20, 24, 1, 1), pin.AddrOfPinnedObject(), 4, 4);
        pin.Free();
        // unchecked is needed because a literal with the top bit set does not fit in int.
        Assert.Equal(unchecked((int)0xff2196f3), pixel[0]);

        // The report carries the image, an HTML card and Markdown text.
        await Choose(1);
        var data = (await dt.Clipboard!.TryGetDataAsync())!;
        // The order of the formats is part of the assertion.
        Assert.Equal("Platform: text/html,Universal: Text,Universal: Bitmap", string.Join(",", data.Formats));
        var markdown = await data.TryGetTextAsync();
        Assert.StartsWith("### Button #btn_confirm .AppBtnPrimary — 150×48 at 89,160\n\n**Path:** `ManualInputWindow > Panel > ", markdown);
        Assert.Contains("**Type:** `Avalonia.Controls.Button` (Avalonia.Controls)\n\n| Property | Value | Source |\n|---|---|---|\n| Content | Confirm | LocalValue |", markdown);
        var html = (await data.TryGetValueAsync(DataFormat.CreateStringPlatformFormat("text/html")))!;
        Assert.Matches("^<div><img src=\"data:image/png;base64,iVBOR[^\"]+\" width=\"150\" alt=\"screenshot\"/><br/><h3>Button #btn_confirm .AppBtnPrimary — 150×48 at 89,160</h3>", html);
        Assert.Equal(new PixelSize(150, 48), (await data.TryGetBitmapAsync())!.PixelSize);
        app.Close();
    }
}
