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
        if (Application.Current!.ApplicationLifetime is null)
        {
            var life = new ClassicDesktopStyleApplicationLifetime();
            typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(life, null);
            typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Application.Current, life);
        }
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    static async Task<(string Text, bool Error)> Tool(string name, string args = "{}")
    {
        using var reply = JsonDocument.Parse(await McpServer.HandleForTestAsync(
            "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"" + name + "\",\"arguments\":" + args + "}}"));
        var result = reply.RootElement.GetProperty("result");
        var text = string.Join("\n", result.GetProperty("content").EnumerateArray()
            .Select(c => c.GetProperty("type").GetString() == "image" ? "[image " + c.GetProperty("mimeType").GetString() + " " + c.GetProperty("data").GetString()!.Length + "]" : c.GetProperty("text").GetString()));
        Dispatcher.UIThread.RunJobs();
        return (text, result.GetProperty("isError").GetBoolean());
    }

    static string On(AvaloniaObject element, string more = "") => $"{{\"elementId\":{ElementHandles.For(element)}{more}}}";

    static T Named<T>(Visual root, string name) where T : Control => root.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static void Allow(bool input, bool hold = false, bool variants = false)
    {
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
        try
        {
            // The code option, as the program attaches it.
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
            try { McpServer.StartIfRequested(new DevToolsOptions()); }
            finally { Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP", null); Environment.SetEnvironmentVariable("AVA_DEVTOOLS_MCP_PORT", null); }
            Assert.Equal($"http://127.0.0.1:{envPort}/", McpServer.Endpoint);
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
            var card = (Control)((FlyoutPresenter)AvaDevTools.Hold.PopupDiagnostics.ScanOpen(devTools).Popups.Single().Child!).Content!;
            CheckBox Box(string label) => card.GetLogicalDescendants().OfType<CheckBox>().First(c => (c.Content as TextBlock)?.Text?.StartsWith(label) == true);
            Box("Serve MCP").IsChecked = true;
            Assert.Equal($"http://127.0.0.1:{port}/", McpServer.Endpoint);
            string[] allow = ["Allow input", "Allow freezing", "Allow other variants"];
            foreach (var label in allow) Box(label).IsChecked = true;
            Assert.True(McpInput.Allowed && McpHold.Allowed && McpVariants.Allowed);
            Assert.StartsWith("Clicked", (await Tool("click", On(Named<Button>(window, "btn_confirm")))).Text);
            Assert.True(Named<TextBlock>(window, "label_error").IsVisible);
            foreach (var label in allow) Box(label).IsChecked = false;
            var (click, clickRefused) = await Tool("click", On(Named<Button>(window, "btn_close")));
            Assert.True(clickRefused);
            Assert.StartsWith("Input is off", click);
            Assert.True(window.IsVisible);
            Assert.StartsWith("Freezing is off", (await Tool("hold")).Text);
            Assert.StartsWith("Reading under other variants is off", (await Tool("run_variants")).Text);

            var newPort = FreePort();
            var portBox = card.GetLogicalDescendants().OfType<TextBox>().First(t => ToolTip.GetTip(t) is string tip && tip.Contains("loopback port"));
            portBox.Text = newPort.ToString();
            portBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Assert.Equal($"http://127.0.0.1:{newPort}/", McpServer.Endpoint);
            Assert.Equal(200, (int)(await http.PostAsync(McpServer.Endpoint, new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}"))).StatusCode);
            Box("Serve MCP").IsChecked = false;
            Assert.False(McpServer.IsRunning);
        }
        finally
        {
            McpServer.Stop();
            Settings.Set("mcp.port", null);
            Settings.Set("mcp.allowInput", null);
            Settings.Set("mcp.allowHold", null);
            Settings.Set("mcp.allowVariants", null);
            DevToolsExtensions.AppInstance?.Close();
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

            var before = int.TryParse(tab.CallCountTextOf("list_windows"), out var n) ? n : 0;
            await Tool("list_windows");
            await Tool("list_windows");
            Assert.Equal((before + 2).ToString(), tab.CallCountTextOf("list_windows"));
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
}
