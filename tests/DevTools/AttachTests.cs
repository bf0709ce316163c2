using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace Zaldelin.Tests.DevTools;

public class AttachTests : IDisposable
{
    // Every test keeps the devtools' settings in a folder of its own.
    private readonly IDisposable _settings = TempSettings();

    public void Dispose() => _settings.Dispose();

    /// <summary>The desktop runs under the classic desktop lifetime; the headless session has none, so a
    /// test that needs the app's window list gives it one for its own span.</summary>
    private static IDisposable DesktopLifetime()
    {
        var life = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnLastWindowClose };
        // The last window closing asks to shut down; the test's process goes on.
        life.ShutdownRequested += (_, e) => e.Cancel = true;
        // Runs the lifetime's private event hook-up, which the headless session never does.
        // Without it, the Windows list that Inspectors reads would not follow windows as they open
        // and close.
        typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(life, null);
        // The lifetime is set on the current application's private field. The restore clears that
        // field before disposing the lifetime, so nothing reaches a disposed lifetime.
        var field = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        field.SetValue(Application.Current, life);
        return new Restore(() => { field.SetValue(Application.Current, null); life.Dispose(); });
    }

    private sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    private static string TreeText(DevToolsWindow devTools)
    {
        var view = devTools.GetVisualDescendants().OfType<TreeEditorView>().Single();
        // One text line per tree line: two spaces per depth level, then the segments, then " | "
        // and each column's cell. For example, a depth-2 button with cells "150×48", "Close" and
        // "Button" reads "    <Button … /> | 150×48 | Close | Button".
        return string.Join("\n", view.Document!.Lines.Select(l => new string(' ', l.Depth * 2) + string.Concat(l.Segments.Select(s => s.Text))
            + string.Concat(view.Columns.Select(c => " | " + c.GetCellText(l)))));
    }

    /// <summary>The devtools keep their settings in the user's config folder (ApplicationData, i.e.
    /// XDG_CONFIG_HOME or ~/.config); this points it at a fresh folder and drops the cached values
    /// before and after, so nothing reaches the user's file or another test.</summary>
    private static IDisposable TempSettings()
    {
        // May be null. Setting it back to null afterwards removes the variable again.
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var folder = Directory.CreateTempSubdirectory("devtools-settings").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        // Drops values cached from the previous folder, so the first read loads the new, empty
        // folder. The restore puts the variable back before dropping the cache again, so the next
        // read loads the user's file, and only then deletes the temporary folder.
        Restart();
        return new Restore(() => { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); Restart(); Directory.Delete(folder, true); });
    }

    /// <summary>What a new process does: the next read of a setting loads the settings file again.</summary>
    private static void Restart() =>
        typeof(DevToolsOptions).Assembly.GetType("AvaDevTools.Settings")!.GetField("s_values", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    private static void Click(Control control)
    {
        var top = TopLevel.GetTopLevel(control)!;
        // The centre of the control in top-level coordinates, since headless mouse input is raised
        // on the top level. RunJobs lets the click handlers finish before the caller asserts.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(at, MouseButton.Left);
        top.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A control of the inspector, its open flyouts included (they show in its overlay layer).</summary>
    private static T Find<T>(Visual root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(match);

    private static Color Pixel(WriteableBitmap bitmap, int x, int y)
    {
        using var frame = bitmap.Lock();
        // Reads the 4 bytes of pixel (x, y). With RowBytes 2000, pixel (10, 2) sits at 2·2000 +
        // 10·4 = 4040. On a little-endian machine, BGRA bytes read as the 0xAARRGGBB that
        // FromUInt32 expects; RGBA bytes come out with R and B swapped, so they are swapped back.
        var c = Color.FromUInt32((uint)System.Runtime.InteropServices.Marshal.ReadInt32(frame.Address, y * frame.RowBytes + x * 4));
        return frame.Format == Avalonia.Platform.PixelFormats.Rgba8888 ? Color.FromArgb(c.A, c.B, c.G, c.R) : c;
    }

    private static DevToolsWindow[] Inspectors() =>
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows.OfType<DevToolsWindow>().ToArray();

    [AvaloniaFact]
    public void F12OpensOneInspectorOverAllWindowsAndClosesWithTheLast()
    {
        using var _ = DesktopLifetime();
        var card = new BelbeTec.Views.CardWindow();
        var timer = new Window { Title = "Timer", Content = new BelbeTec.UserControls.Timer() };
        card.Show(); timer.Show();
        Dispatcher.UIThread.RunJobs();

        // In shared mode one F12 opens a single inspector whose tree holds both windows, the card
        // and the plain Window.
        card.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        var devTools = Assert.Single(Inspectors());
        var text = TreeText(devTools);
        Assert.Contains("<CardWindow", text);
        Assert.Contains("<Window>", text);

        var view = (DevToolsViewModel)devTools.DataContext!;
        Assert.Same(card, view.SelectedElement);
        var raised = 0;
        devTools.Activated += (_, _) => raised++;
        // A second F12 from another window must reuse the same inspector, activate it exactly once
        // and move the selection to that window.
        timer.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(devTools, Assert.Single(Inspectors()));
        Assert.Equal(1, raised);
        Assert.Same(timer, view.SelectedElement);

        var closed = false;
        devTools.Closed += (_, _) => closed = true;
        card.Close();
        Dispatcher.UIThread.RunJobs();
        // The inspector outlives the first closed window and closes only with the last.
        Assert.False(closed);
        timer.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.True(closed);
    }

    [AvaloniaFact]
    public void OpenFromCodeOrPerWindowGesturePairsWithThatWindow()
    {
        using var _ = DesktopLifetime();
        var perWindow = new DevToolsOptions { ClassicPerWindowMode = true, Gesture = new KeyGesture(Key.F12, KeyModifiers.Control) };
        var card = new BelbeTec.Views.CardWindow();
        var timer = new Window { Title = "Timer", Content = new BelbeTec.UserControls.Timer() };
        card.Show(); timer.Show();
        // The gesture is attached to the timer only; the card is opened from code with the same
        // options.
        timer.AttachAvaDevTools(perWindow);

        DevToolsExtensions.Open(card, perWindow);
        Dispatcher.UIThread.RunJobs();
        var forCard = Assert.Single(Inspectors());
        Assert.StartsWith("<CardWindow", TreeText(forCard));
        var raised = 0;
        forCard.Activated += (_, _) => raised++;
        // Opening again for the same window reuses and activates its inspector instead of adding a
        // second.
        DevToolsExtensions.Open(card, perWindow);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(forCard, Assert.Single(Inspectors()));
        Assert.Equal(1, raised);

        timer.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        var forTimer = Assert.Single(Inspectors(), d => d != forCard);
        Assert.Equal("AvaDevTools — Timer", forTimer.Title);
        Assert.StartsWith("<Window", TreeText(forTimer));

        card.Close();
        // Checked without pumping jobs: the card's inspector is already gone when Close returns.
        Assert.Equal([forTimer], Inspectors());
        timer.Close();
        Assert.Empty(Inspectors());
    }

    [AvaloniaFact]
    public void CodeOptionsTakeEffectAndSettingsSavedInTheInspectorWinAfterRestart()
    {
        using var _ = DesktopLifetime();
        var cards = new List<Window>();
        DevToolsWindow? OpenWith(RawInputModifiers modifiers, PhysicalKey key)
        {
            var card = new BelbeTec.Views.CardWindow();
            cards.Add(card);
            card.Show();
            card.AttachAvaDevTools(new DevToolsOptions { ClassicPerWindowMode = true, Gesture = new KeyGesture(Key.F11, KeyModifiers.Control),
                StayOnTop = false, LiveTree = false, WindowSize = new Size(900, 500) });
            card.KeyPressQwerty(key, modifiers);
            Dispatcher.UIThread.RunJobs();
            // Null when the key opened nothing; throws if more than one inspector is open.
            return Inspectors().SingleOrDefault();
        }

        var devTools = OpenWith(RawInputModifiers.Control, PhysicalKey.F11)!;
        Assert.Equal((false, 900d, 500d), (devTools.Topmost, devTools.Width, devTools.Height));
        Click(Find<Button>(devTools, b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Settings")));
        // Capture mode takes the next chord, Ctrl+F10, as the open gesture.
        Click(Find<Button>(devTools, b => b.Tag is "capture:gesture.open"));
        devTools.KeyPressQwerty(PhysicalKey.F10, RawInputModifiers.Control);
        var onTop = Find<CheckBox>(devTools, c => c.Content is TextBlock { Text: "Open staying on top" });
        Assert.False(Find<CheckBox>(devTools, c => c.Content is TextBlock { Text: "Live tree" }).IsChecked);
        Click(onTop);
        Assert.Equal("Ctrl+F10", Find<Button>(devTools, b => b.Tag is "capture:gesture.open").Content);
        devTools.Close();

        // Reloads the saved settings as a new process would. Saved values then win over the code
        // options: Ctrl+F11 opens nothing, Ctrl+F10 does, and the inspector stays on top although
        // the code said false.
        Restart();
        Assert.Null(OpenWith(RawInputModifiers.Control, PhysicalKey.F11));
        devTools = OpenWith(RawInputModifiers.Control, PhysicalKey.F10)!;
        Assert.True(devTools.Topmost);
        cards.ForEach(c => c.Close());
        Assert.Empty(Inspectors());
    }

    [AvaloniaFact]
    public void TreeDrawsVisualLogicalAndAccessibilityLinesAndTheStatusDescribesTheSelection()
    {
        using var _ = DesktopLifetime();
        var card = new BelbeTec.Views.CardWindow();
        card.Show();
        DevToolsExtensions.Open(card);
        var devTools = Inspectors().Single();
        var search = Find<TextBox>(devTools, t => t.PlaceholderText == "Search (Ctrl+F)");
        Click(search);
        devTools.KeyTextInput("btn_close");
        devTools.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        var visual = TreeText(devTools);
        Assert.Contains("<Button x:Name=\"btn_close\" Classes=\"AppBtnWhite\"", visual);
        Assert.Contains("<VisualLayerManager", visual);
        Assert.NotNull(Find<TextBlock>(devTools, t => t.Text?.StartsWith("Button \"btn_close\" .AppBtnWhite   |   Bounds:") == true));

        // The tree-mode box is the only combo with three items. Per the assertions below: 0 is the
        // visual tree, 1 the logical tree, 2 accessibility with size, name and role columns.
        var mode = Find<ComboBox>(devTools, c => c.ItemCount == 3);
        mode.SelectedIndex = 1;
        var logical = TreeText(devTools);
        Assert.Contains("<Button x:Name=\"btn_close\"", logical);
        Assert.DoesNotContain("<VisualLayerManager", logical);

        mode.SelectedIndex = 2;
        var a11y = TreeText(devTools);
        Assert.Contains("<CardWindow> | 500×500 | Zaldelin Desktop | Window", a11y);
        Assert.Contains("<Button x:Name=\"btn_close\" Classes=\"AppBtnWhite\" /> | 150×48 | Close | Button", a11y);
        mode.SelectedIndex = 0;
        Assert.DoesNotContain("| Window", TreeText(devTools));
        card.Close();
    }

    [AvaloniaFact]
    public void SelectingALineHighlightsTheElementAndFillsTheProperties()
    {
        using var _ = DesktopLifetime();
        var card = new BelbeTec.Views.CardWindow();
        card.Show();
        // Taken before the inspector opens, so the overlay colours below are known to come from it
        // and not from the card.
        var before = card.CaptureRenderedFrame();
        DevToolsExtensions.Open(card);
        var devTools = Inspectors().Single();
        Click(Find<TextBox>(devTools, t => t.PlaceholderText == "Search (Ctrl+F)"));
        devTools.KeyTextInput("btn_close");
        devTools.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        var tree = devTools.GetVisualDescendants().OfType<TreeEditorView>().Single();
        void ClickLine(Func<TreeLine, bool> match)
        {
            var at = tree.InputTarget.TranslatePoint(tree.LineTextPoint(tree.Document!.Lines.First(match)), devTools)!.Value;
            devTools.MouseDown(at, MouseButton.Left);
            devTools.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }
        ClickLine(l => l.Element is Grid);
        ClickLine(l => l.Element is Button);
        var button = card.FindControl<Button>("btn_close")!;
        Assert.Same(button, ((DevToolsViewModel)devTools.DataContext!).SelectedElement);

        // Content blue, padding green, margin orange, and the size label above the element.
        var frame = card.CaptureRenderedFrame();
        var origin = button.TranslatePoint(default, card)!.Value;
        var (x, y) = ((int)origin.X, (int)origin.Y);
        // Offsets from the button's top-left. With padding 20 and margin 24 (see the rows below),
        // (30, 6) is in the content, (10, 24) in the left padding, (-12, 24) in the left margin,
        // and (2, -14) where the size label is drawn, which must be dark.
        var content = Pixel(frame, x + 30, y + 6);
        var padding = Pixel(frame, x + 10, y + 24);
        var margin = Pixel(frame, x - 12, y + 24);
        Assert.True(content.B > content.R + 30 && padding.G > padding.R + 20 && margin.R > margin.G + 20 && margin.G > margin.B + 30, $"{content} {padding} {margin}");
        Assert.True(Pixel(frame, x + 2, y - 14).R < 100);
        Assert.All(new[] { (x + 30, y + 6), (x + 10, y + 24), (x - 12, y + 24), (x + 2, y - 14) }, p => Assert.Equal(Colors.White, Pixel(before, p.Item1, p.Item2)));

        // The grid shows each property with its value and where the value comes from (✏ local, 🎨! style).
        var rows = devTools.GetVisualDescendants().OfType<ItemsControl>().First(i => i.ItemsSource is System.Collections.IEnumerable e && e.OfType<PropertyEntryViewModel>().Any())
            .GetVisualDescendants().OfType<Grid>().Where(g => g.ColumnDefinitions.Count == 7)
            .Select(g => string.Join(" | ", g.GetVisualDescendants().Select(v => v switch { TextBox t => t.Text, TextBlock t => t.Text, _ => null }).Where(t => !string.IsNullOrEmpty(t)))).ToList();
        Assert.Contains(rows, r => r.EndsWith("Margin | 24,0,24,0 | ✏️ | Thickness"));
        Assert.Contains(rows, r => r.EndsWith("Padding | 20,0,20,0 | 🎨! | Thickness"));
        Assert.Contains(rows, r => r.EndsWith("Name | btn_close | ✏️ | String"));
        card.Close();
    }

    [AvaloniaFact]
    public async Task McpEnvironmentSettingStartsTheServerAnsweringInitializeAndToolsList()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped so the MCP
        // server can take that port.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP", "1");
        Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP_PORT", port.ToString());
        try
        {
            // What App.Initialize does at start-up.
            Application.Current!.AttachAvaDevTools();
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(10) };
            async Task<System.Text.Json.JsonElement> Call(string body)
            {
                var reply = await http.PostAsync("", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                // Only the JSON-RPC "result" member is returned; GetProperty throws if the reply
                // has none.
                return System.Text.Json.JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("result");
            }
            var init = await Call("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""");
            // The server must echo the protocol version the client asked for.
            Assert.Equal("2025-06-18", init.GetProperty("protocolVersion").GetString());
            Assert.EndsWith("-avadevtools", init.GetProperty("serverInfo").GetProperty("name").GetString());
            var tools = (await Call("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""")).GetProperty("tools").EnumerateArray().ToList();
            Assert.Contains(tools, t => t.GetProperty("name").GetString() == "list_windows");
            Assert.Contains(tools, t => t.GetProperty("name").GetString() == "get_tree" && t.GetProperty("inputSchema").GetProperty("type").GetString() == "object");
        }
        finally
        {
            // Stops the server and clears both variables so later attaches in this process start
            // nothing.
            AvaDevTools.Mcp.McpServer.Stop();
            Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP", null);
            Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP_PORT", null);
        }
    }
}
