using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AvaDevTools;
using AvaDevTools.Mcp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelbeTec.Views;

namespace Zaldelin.Tests.DevTools;

/// <summary>The MCP server, its tab and its tools, over the desktop's own windows.</summary>
public class McpTests
{
    // ── helpers ────────────────────────────────────────────────────────

    /// <summary>
    /// The running program has a classic desktop lifetime, whose window list every tool reads; the
    /// headless test app starts without one, so one is put in place the way the program has it.
    /// </summary>
    static T Show<T>(T window) where T : Window
    {
        // This only happens for the first window shown in an application; later calls reuse the
        // lifetime put in place here.
        if (Application.Current!.ApplicationLifetime is null)
        {
            // OnExplicitShutdown keeps a test that closes its last window from shutting down the
            // shared headless application.
            var life = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Without this private subscription the lifetime would not notice windows opening and
            // closing, so its window list would stay empty and every tool would see no windows.
            typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(life, null);
            // Application offers no public way to set its lifetime once it is running, so the
            // private field is written directly.
            typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Application.Current, life);
        }
        window.Show();
        // Hit testing reads the last rendered frame, which a shown window has on screen.
        window.CaptureRenderedFrame();
        return window;
    }

    static async Task<(string Text, bool Error)> Tool(string name, string args = "{}")
    {
        // The request is built by concatenation, so args must be the text of a JSON object and
        // name must need no escaping. The id is fixed because every reply is read straight back.
        using var reply = JsonDocument.Parse(await McpServer.HandleForTestAsync(
            "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"" + name + "\",\"arguments\":" + args + "}}"));
        var result = reply.RootElement.GetProperty("result");
        var text = string.Join("\n", result.GetProperty("content").EnumerateArray()
            .Select(c => c.GetProperty("type").GetString() == "image" ? "[image " + c.GetProperty("mimeType").GetString() + " " + c.GetProperty("data").GetString()!.Length + "]" : c.GetProperty("text").GetString()));
        // Tools may queue work on the UI thread; running it here lets the caller assert on the
        // effect without pumping the dispatcher itself.
        Dispatcher.UIThread.RunJobs();
        return (text, result.GetProperty("isError").GetBoolean());
    }

    /// <summary>
    /// more must start with a comma. For example On(x, ",\"depth\":2") gives
    /// {"elementId":42,"depth":2} when x's handle is 42.
    /// </summary>
    static string On(AvaloniaObject element, string more = "") => $"{{\"elementId\":{ElementHandles.For(element)}{more}}}";

    static T Named<T>(Visual root, string name) where T : Control => root.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. The probe is stopped at once so the server
        // can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Allow(false) also turns hold and variants off through their defaults, which makes it the
    /// reset used in every finally block.
    /// </summary>
    static void Allow(bool input, bool hold = false, bool variants = false)
    {
        // The input bridge is resolved once for the program's one application; each headless test
        // runs a new application, so it is resolved again for this one.
        typeof(McpInput).GetNestedType("Bridge", BindingFlags.NonPublic)!.GetField("s_resolved", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        McpInput.Allowed = input;
        McpHold.Allowed = hold;
        McpVariants.Allowed = variants;
    }

    // ── 1. start and stop ──────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Server_starts_from_options_environment_and_settings_page_and_consents_gate_calls()
    {
        var window = Show(new ManualInputWindow());
        var previous = DevToolsExtensions.CurrentOptions;
        var port = FreePort();
        using var http = new HttpClient();
        Popup? settings = null;
        try
        {
            // The code option, as the program attaches it (the server the app's own attach may have started goes first).
            McpServer.Stop();
            Application.Current!.AttachAvaDevTools(new DevToolsOptions { McpServer = true, McpPort = port, McpAllowInput = true });
            Assert.Equal($"http://127.0.0.1:{port}/", McpServer.Endpoint);
            Assert.True(McpInput.Allowed);
            Assert.Equal(405, (int)(await http.GetAsync(McpServer.Endpoint)).StatusCode);
            McpServer.Stop();
            Assert.False(McpServer.IsRunning);

            // AVA_DEVTOOLS_MCP=1 with _PORT, and nothing in the options.
            var envPort = FreePort();
            Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP", "1");
            Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP_PORT", envPort.ToString());
            // The variables are read only when the server starts. They are cleared straight away
            // so that later tests do not start a server by accident.
            try { McpServer.StartIfRequested(new DevToolsOptions()); }
            finally { Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP", null); Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP_PORT", null); }
            Assert.Equal($"http://127.0.0.1:{envPort}/", McpServer.Endpoint);
            // Starting from the environment grants no input consent, unlike McpAllowInput in the
            // code option above.
            Assert.False(McpInput.Allowed);
            McpServer.Stop();

            // The settings page: Serve box, port, and the three Allow boxes.
            Application.Current!.AttachAvaDevTools(new DevToolsOptions { McpPort = port });
            DevToolsExtensions.Open(window);
            var devTools = DevToolsExtensions.AppInstance!;
            Dispatcher.UIThread.RunJobs();
            var gear = devTools.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Settings"));
            gear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // Single asserts that the gear opened exactly one popup, the settings flyout.
            settings = AvaDevTools.Hold.PopupDiagnostics.ScanOpen(devTools).Popups.Single();
            var card = (Control)((FlyoutPresenter)settings.Child!).Content!;
            CheckBox Box(string label) => card.GetLogicalDescendants().OfType<CheckBox>().First(c => (c.Content as TextBlock)?.Text?.StartsWith(label) == true);
            Box("Serve MCP").IsChecked = true;
            Assert.Equal($"http://127.0.0.1:{port}/", McpServer.Endpoint);
            string[] allow = ["Allow input", "Allow freezing", "Allow other variants"];
            foreach (var label in allow) Box(label).IsChecked = true;
            Assert.True(McpInput.Allowed && McpHold.Allowed && McpVariants.Allowed);
            foreach (var label in allow) Box(label).IsChecked = false;
            var (click, clickRefused) = await Tool("click", On(Named<Button>(window, "btn_close")));
            Assert.True(clickRefused);
            Assert.StartsWith("Input is off", click);
            // The refused click was aimed at btn_close, so the window still being visible shows
            // the refusal had no side effect.
            Assert.True(window.IsVisible);
            Assert.StartsWith("Freezing is off", (await Tool("hold")).Text);
            Assert.StartsWith("Reading under other variants is off", (await Tool("run_variants")).Text);

            var newPort = FreePort();
            var portBox = card.GetLogicalDescendants().OfType<TextBox>().First(t => ToolTip.GetTip(t) is string tip && tip.Contains("loopback port"));
            portBox.Text = newPort.ToString();
            // The new port is applied only on Enter, which restarts the server on it.
            portBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Assert.Equal($"http://127.0.0.1:{newPort}/", McpServer.Endpoint);
            Assert.Equal(200, (int)(await http.PostAsync(McpServer.Endpoint, new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}"))).StatusCode);
            Box("Serve MCP").IsChecked = false;
            Assert.False(McpServer.IsRunning);
        }
        finally
        {
            McpServer.Stop();
            // These are the values the settings page stored. Resetting them keeps later tests and
            // runs from starting with this test's choices.
            Settings.Set("mcp.enabled", null);
            Settings.Set("mcp.port", null);
            Settings.Set("mcp.allowInput", null);
            Settings.Set("mcp.allowHold", null);
            Settings.Set("mcp.allowVariants", null);
            settings?.Close();
            DevToolsExtensions.AppInstance?.Close();
            // Restores the options captured before the test, since the attaches above replaced
            // them.
            Application.Current!.AttachAvaDevTools(previous);
            window.Close();
            Allow(false);
        }
        }

    // ── 2. the MCP Server tab ──────────────────────────────────────────

    [AvaloniaFact]
    public async Task Mcp_tab_shows_address_status_counts_tools_and_client_config()
    {
        var window = Show(new ManualInputWindow());
        var port = FreePort();
        McpInput.Allowed = true;
        McpServer.Start(port);
        try
        {
            DevToolsExtensions.Open(window);
            var devTools = DevToolsExtensions.AppInstance!;
            Dispatcher.UIThread.RunJobs();
            devTools.SelectTab("MCP Server");
            Dispatcher.UIThread.RunJobs();
            var tab = devTools.GetVisualDescendants().OfType<McpTab>().Single();
            Assert.Equal($"● {McpServer.ServerName} — listening on http://127.0.0.1:{port}/  ·  ⌁ input allowed", tab.StatusText);

            // Call counts can already be non-zero from earlier calls, and a missing count reads as
            // 0. For example, 3 before gives "5" after two calls.
            var before = int.TryParse(tab.CallCountTextOf("list_windows"), out var n) ? n : 0;
            await Tool("list_windows");
            await Tool("list_windows");
            Assert.Equal((before + 2).ToString(), tab.CallCountTextOf("list_windows"));
            // Calls through HandleForTestAsync are counted as served, the same as calls over HTTP.
            Assert.Contains("call(s) served · last: list_windows just now", tab.ActivityText);

            var texts = tab.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("⌁ click", texts);
            Assert.Contains("⌁ hold", texts);
            Assert.Contains("⌁ run_variants", texts);
            Assert.Contains("list_windows", texts);
            Assert.Contains($"claude mcp add --transport http {McpServer.ServerName} http://127.0.0.1:{port}/", texts);
            Assert.Contains($"codex mcp add {McpServer.ServerName} -- npx -y mcp-remote http://127.0.0.1:{port}/", texts);

            var config = tab.GetLogicalDescendants().OfType<TextBox>().Single(t => t.IsReadOnly);
            using (var json = JsonDocument.Parse(config.Text!))
                Assert.Equal($"http://127.0.0.1:{port}/", json.RootElement.GetProperty("mcpServers").GetProperty(McpServer.ServerName).GetProperty("url").GetString());
            // Filtering on a horizontal StackPanel parent picks the config's Copy button out of
            // any other Copy buttons on the tab.
            var copy = tab.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Copy" && b.Parent is StackPanel { Orientation: Avalonia.Layout.Orientation.Horizontal });
            copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Copied", copy.Content);
            Assert.Equal(config.Text, await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(devTools.Clipboard!));
        }
        finally
        {
            McpServer.Stop();
            DevToolsExtensions.AppInstance?.Close();
            window.Close();
            Allow(false);
        }
    }

    // ── 3. protocol ───────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Protocol_over_http_answers_each_method_and_guards()
    {
        var window = Show(new ManualInputWindow());
        McpServer.Start(FreePort());
        using var http = new HttpClient();
        async Task<(int Status, string Body)> Post(string body, string? origin = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, McpServer.Endpoint) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            if (origin is not null) request.Headers.Add("Origin", origin);
            using var response = await http.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }
        JsonElement Result(string body) => JsonDocument.Parse(body).RootElement.GetProperty("result");
        try
        {
            // The server answers with the protocol version the client asked for.
            var init = Result((await Post("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}")).Body);
            Assert.Equal("2025-03-26", init.GetProperty("protocolVersion").GetString());
            Assert.Equal(McpServer.ServerName, init.GetProperty("serverInfo").GetProperty("name").GetString());
            Assert.Equal("{}", Result((await Post("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}")).Body).GetRawText());
            // An Origin on localhost is accepted, while the foreign origin below gets 403.
            var tools = Result((await Post("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/list\"}", "http://localhost:6274")).Body).GetProperty("tools");
            Assert.Equal(McpTools.All.Select(t => t.Name), tools.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
            Assert.Equal("elementId", tools.EnumerateArray().First(t => t.GetProperty("name").GetString() == "click").GetProperty("inputSchema").GetProperty("required")[0].GetString());
            var call = Result((await Post("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"list_windows\",\"arguments\":{}}}")).Body);
            Assert.Contains("ManualInputWindow", call.GetProperty("content")[0].GetProperty("text").GetString());
            Assert.False(call.GetProperty("isError").GetBoolean());
            Assert.Contains("-32601", (await Post("{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"nope\"}")).Body);

            using (var get = await http.GetAsync(McpServer.Endpoint))
                Assert.Equal((405, "POST"), ((int)get.StatusCode, get.Content.Headers.Allow.Single()));
            Assert.Equal(403, (await Post("{\"jsonrpc\":\"2.0\",\"id\":6,\"method\":\"ping\"}", "http://evil.example")).Status);
            // Truncated JSON cannot yield an id, so the parse error (-32700) comes back with a
            // null id and status 400.
            var (status, body) = await Post("{\"jsonrpc\":\"2.0\",\"id\":");
            Assert.Equal(400, status);
            Assert.Equal((-32700, JsonValueKind.Null), (JsonDocument.Parse(body).RootElement.GetProperty("error").GetProperty("code").GetInt32(), JsonDocument.Parse(body).RootElement.GetProperty("id").ValueKind));
            // A notification has no id, so the server answers 202 with an empty body.
            Assert.Equal((202, ""), await Post("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
            var batch = JsonDocument.Parse((await Post("[{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"ping\"},{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"},{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/list\"}]")).Body).RootElement;
            // The notification inside the batch produces no entry; the other replies keep request
            // order, 8 then 9.
            Assert.Equal([8, 9], batch.EnumerateArray().Select(r => r.GetProperty("id").GetInt32()));
        }
        finally
        {
            McpServer.Stop();
            window.Close();
        }
    }

    // ── 4. read tools ─────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Read_tools_describe_the_running_window()
    {
        var window = Show(new ManualInputWindow());
        var confirm = Named<Button>(window, "btn_confirm");
        var label = Named<TextBlock>(window, "label_error");
        async Task<string> Read(string tool, string args = "{}")
        {
            var (text, error) = await Tool(tool, args);
            Assert.False(error, text);
            return text;
        }
        try
        {
            Assert.Contains($"#{ElementHandles.For(window)} ManualInputWindow  \"Zaldelin Desktop\"  500x230  active  focus: #{ElementHandles.For(Named<TextBox>(window, "textbox_comment"))} TextBox", await Read("list_windows"));
            var key = await Read("get_tree", On(window, ",\"depth\":2"));
            // label_error starts hidden. The default tree shows it marked hidden, while the visual
            // tree below leaves it out.
            Assert.Contains("hidden", key);
            Assert.DoesNotContain("hidden", await Read("get_tree", On(window, ",\"mode\":\"visual\",\"depth\":2")));
            var logical = await Read("get_tree", On(window, ",\"mode\":\"logical\",\"depth\":2"));
            Assert.Contains("Border .AppWindowBorder\n    #", logical);
            // depth 2 cuts the logical tree short and names the get_tree call that continues it.
            Assert.Contains("more below — get_tree elementId=", logical);
            Assert.Contains($"#{ElementHandles.For(confirm)} Button \"btn_confirm\"  “Confirm” .AppBtnPrimary  in ManualInputWindow", await Read("find_elements", "{\"query\":\".AppBtnPrimary\"}"));
            var element = await Read("get_element", On(confirm));
            Assert.Contains("Width = 150  [LocalValue]", element);
            Assert.Contains("Background = #ff2196f3  [StyleTrigger]", element);
            Assert.Contains("Width: Width = 150 — set explicitly", await Read("explain_layout", On(confirm)));
            Assert.Matches(@"\[StyleTrigger\] Button.AppBtnPrimary\n\s+Background = #ff2196f3", await Read("get_styles", On(confirm)));
            Assert.Contains("Confirm — 1 definition(s)", await Read("get_resources", "{\"key\":\"Confirm\"}"));
            Assert.Contains("TextBox \"textbox_comment\" — an Edit with no accessible name", await Read("get_problems", "{\"scan\":true}"));
            Assert.Matches(@"3 tab stops, cycling\n  1\. #\d+ Confirm\n  2\. #\d+ Close\n  3\. #\d+ TextBox", await Read("get_tab_order", On(window)));
            LogCapture.Publish(Avalonia.Logging.LogEventLevel.Warning, "McpTest", "a warning for the log");
            Assert.EndsWith("[Warning] McpTest  a warning for the log", await Read("get_logs", "{\"area\":\"McpTest\",\"limit\":1}"));
            Assert.Matches(@"^\[image image/png \d+\]\n.* 150x48 px$", await Read("screenshot", On(confirm)));
            ToolTip.SetTip(confirm, "Saves it");
            ToolTip.SetIsOpen(confirm, true);
            Assert.StartsWith($"tooltip on #{ElementHandles.For(confirm)} Button", await Read("list_popups"));
            Assert.Contains("value: Zaldelin Desktop", await Read("inspect_object", On(window, ",\"path\":\"Title\"")));

            // The watch is stopped in the finally block so it does not outlive this window.
            Assert.StartsWith("Watching #", await Read("watch_element", On(label)));
            label.IsVisible = true;
            Assert.Contains("IsVisible  False → True", await Read("get_timeline", On(label)));
            // The text appears only after 150 ms, so wait_for has to poll; its default timeout
            // must be longer than that.
            DispatcherTimer.RunOnce(() => ((Panel)label.Parent!).Children.Add(new TextBlock { Text = "Saved it" }), TimeSpan.FromMilliseconds(150));
            Assert.StartsWith("There after", await Read("wait_for", "{\"query\":\"Saved it\"}"));
            DispatcherTimer.RunOnce(() => label.IsVisible = false, TimeSpan.FromMilliseconds(150));
            Assert.StartsWith("Gone after", await Read("wait_for", On(label, ",\"gone\":true")));
            // With a 100 ms timeout and text that never appears, wait_for reports an error.
            Assert.Equal(("Not there after 100 ms.", true), await Tool("wait_for", "{\"query\":\"Never there\",\"timeoutMs\":100}"));
        }
        finally
        {
            await Tool("watch_element", On(label, ",\"stop\":true"));
            window.Close();
        }
    }

    // ── 5. acting tools ───────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Acting_tools_change_the_desktop_as_input_would()
    {
        var window = Show(new ManualInputWindow());
        var confirm = Named<Button>(window, "btn_confirm");
        var close = Named<Button>(window, "btn_close");
        var box = Named<TextBox>(window, "textbox_comment");
        var scroller = new ScrollViewer { Height = 100, Content = new Border { Height = 1000 } };
        var slider = new Slider { Width = 200, Maximum = 100 };
        // This second window goes through Show too, so its scroller and slider are in the window
        // list the tools read.
        var other = Show(new Window { Width = 300, Height = 300, Content = new StackPanel { Children = { scroller, slider } } });
        async Task<string> Act(string tool, string args)
        {
            var (text, error) = await Tool(tool, args);
            Assert.False(error, text);
            return text;
        }
        Allow(true, true, true);
        try
        {
            var hover = await Act("hover", On(confirm));
            Assert.StartsWith("The pointer is over #", hover);
            Assert.True(confirm.IsPointerOver);
            Assert.StartsWith("Clicked #", await Act("click", On(confirm)));
            Assert.True(Named<TextBlock>(window, "label_error").IsVisible);
            Assert.Contains("Its text is now \"hello\"", await Act("type_text", On(box, ",\"text\":\"hello\"")));
            // "hello" less two characters gives "hel".
            Assert.StartsWith("Pressed Backspace 2 times", await Act("press_key", "{\"keys\":\"Backspace\",\"repeat\":2}"));
            Assert.Equal("hel", box.Text);
            var pressed = Key.None;
            // The tunnel handler sees the key before the TextBox handles it. It shows that "1" is
            // sent as the digit-row key D1.
            box.AddHandler(InputElement.KeyDownEvent, (_, e) => pressed = e.Key, RoutingStrategies.Tunnel);
            await Act("press_key", "{\"keys\":\"1\"}");
            Assert.Equal(Key.D1, pressed);
            Assert.EndsWith("has keyboard focus. This moves focus inside the application rather than activating its window with the operating system — which is what press_key and type_text need.", await Act("focus_element", On(close)));
            Assert.True(close.IsFocused);
            // Three lines moved the offset 150, i.e. 50 per line.
            Assert.EndsWith("The scroll offset moved from (0, 0) to (0, 150).", await Act("scroll", On(scroller, ",\"lines\":3")));
            Assert.Equal(150, scroller.Offset.Y);
            Assert.StartsWith("Dragged #", await Act("drag", On(slider.GetVisualDescendants().OfType<Thumb>().First(), ",\"dx\":80")));
            // Moving the thumb 80 of the slider's 200 width is about 40 of 100. The range allows
            // for the thumb's own width.
            Assert.InRange(slider.Value, 30, 60);

            Assert.StartsWith($"#{ElementHandles.For(close)} now holds :pointerover.", await Act("pin_class", On(close, ",\"pseudoClass\":\"pointerover\"")));
            Assert.Contains(":pointerover", close.Classes);
            // Holding confirm holds its whole window. The release below also drops the
            // :pointerover pinned on close.
            Assert.StartsWith("Holding ManualInputWindow.", await Act("hold", On(confirm, ",\"seconds\":10")));
            Assert.StartsWith("❄ ManualInputWindow is held", await Act("list_popups", "{}"));
            Assert.StartsWith("Released ManualInputWindow.", await Act("hold", On(confirm, ",\"stop\":true")));
            Assert.DoesNotContain(":pointerover", close.Classes);

            var variants = await Act("run_variants", "{\"axis\":\"text\",\"values\":[\"150\"]}");
            Assert.StartsWith("Read the application under 1 variant", variants);
            Assert.Contains("Text scale · 150%", variants);
            // After run_variants the text scale is back, so the font size reads its normal 14.
            Assert.Equal(14, confirm.FontSize);
        }
        finally
        {
            Allow(false);
            other.Close();
            window.Close();
        }
    }

    // ── 6. session tools ──────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Session_tools_record_check_and_replay()
    {
        var window = Show(new ManualInputWindow());
        var confirm = Named<Button>(window, "btn_confirm");
        var box = Named<TextBox>(window, "textbox_comment");
        var label = Named<TextBlock>(window, "label_error");
        // A unique file per run avoids clashes with other runs; the finally block deletes it.
        var path = Path.Combine(Path.GetTempPath(), $"mcp-session-{Guid.NewGuid():N}.json");
        var pathArg = $"{{\"path\":{JsonSerializer.Serialize(path)}}}";
        try
        {
            // check_that only works while a session is recording.
            Assert.StartsWith("Nothing is being recorded.", (await Tool("check_that", On(box))).Text);
            Assert.StartsWith("Recording.", (await Tool("record_session", "{\"name\":\"comment\"}")).Text);
            // Recording needs no consent, but type_text and click do, so input is allowed only
            // once recording has begun.
            Allow(true);
            await Tool("type_text", On(box, ",\"text\":\"hello\""));
            Assert.Equal("Checked: ✓ TextBox #textbox_comment.Text is hello", (await Tool("check_that", On(box, ",\"property\":\"Text\""))).Text);
            await Tool("click", On(confirm));
            Assert.Equal("Checked: ✓ TextBlock #label_error.IsVisible is True", (await Tool("check_that", On(label, ",\"check\":\"property\",\"property\":\"IsVisible\""))).Text);
            var stopped = (await Tool("record_session", $"{{\"stop\":true,\"path\":{JsonSerializer.Serialize(path)}}}")).Text;
            // Step 4, the check on label_error, follows these lines; the failing replay below
            // stops there.
            Assert.Contains("1. type \"hello\" into TextBox #textbox_comment\n  2. ✓ TextBox #textbox_comment.Text is hello\n  3. click Button #btn_confirm\n", stopped);
            Assert.Contains("Written to " + path, stopped);

            // Put the window back as it was, and replay: the steps happen again and every check holds.
            box.Text = "";
            label.IsVisible = false;
            var (replay, failed) = await Tool("replay_session", pathArg);
            Assert.False(failed, replay);
            Assert.Equal(("hello", true), (box.Text, label.IsVisible));

            // A session whose expectation the application no longer meets stops at that step.
            label.IsVisible = false;
            box.Text = "";
            // This relies on the written session formatting the expectation as "expect": "True".
            // Flipping it makes step 4 fail, because replay shows label_error again.
            var changed = File.ReadAllText(path).Replace("\"expect\": \"True\"", "\"expect\": \"False\"");
            (replay, failed) = await Tool("replay_session", $"{{\"json\":{JsonSerializer.Serialize(changed)}}}");
            Assert.True(failed);
            Assert.Contains("Failed at step 4 of", replay);

            Allow(false);
            // Replay sends input, so it is refused once input consent is withdrawn.
            Assert.StartsWith("Replay is off.", (await Tool("replay_session", pathArg)).Text);
        }
        finally
        {
            // A failed assertion can leave a recording running; stopping it keeps it from carrying
            // into the next test.
            if (AvaDevTools.SessionRecorder.Active is not null) await Tool("record_session", "{\"stop\":true}");
            Allow(false);
            File.Delete(path);
            window.Close();
        }
    }
}
