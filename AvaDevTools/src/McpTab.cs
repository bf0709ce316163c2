using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaDevTools.Mcp;

namespace AvaDevTools;

/// <summary>
///     Everything the running application exposes over MCP, and the one line that registers it in a
///     client. Shows whether <see cref="McpServer"/> is listening, what has been asked of each tool, and
///     the commands and configuration a client needs to connect.
/// </summary>
internal sealed class McpTab : DockPanel, IDisposable
{
    // The two places the tool grid draws in a colour of its own: a count whose tool has failed calls,
    // and the name of a tool that changes the application (or freezes or varies its state).
    static readonly IBrush s_failedBrush = new SolidColorBrush(Color.FromRgb(0xe8, 0xc8, 0x6f)); // TextFailed
    static readonly IBrush s_actingBrush = new SolidColorBrush(Color.FromRgb(0xb4, 0x7c, 0xff)); // TextAccent

    readonly DevToolsOptions _options;

    readonly TextBlock _status;          // listening, where, and whether input is allowed
    readonly TextBlock _activity;        // calls served, and what was asked
    readonly TextBox _configBox;         // per-app config — the universal fallback, stays visible
    readonly Button _copyButton;
    readonly StackPanel _commands = new() { Spacing = 8 };   // the one-liners for known clients
    readonly WrapPanel _tools = new() { ItemSpacing = 18, LineSpacing = 1 };
    /// <summary>
    /// Ordinal, so tool names match exactly and case-sensitively.
    /// </summary>
    readonly Dictionary<string, (Control cell, TextBlock count)> _toolCells = new(StringComparer.Ordinal);

    public McpTab(DevToolsOptions options, Action? openSettings = null)
    {
        _options = options;

        _status = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _activity = new TextBlock { FontSize = 11, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap };

        // Read-only rather than hidden: this is the fallback a client that will not take a one-liner edits
        // by hand.
        _configBox = new TextBox { FontSize = 11, FontFamily = Palette.Mono, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, IsReadOnly = true, Padding = new Thickness(8, 6) };
        _copyButton = new Button { Content = "Copy", FontSize = 12, Padding = new Thickness(8, 2) };
        _copyButton.Click += async (_, _) =>
        {
            try
            {
                var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clip != null && _configBox.Text != null) await clip.SetTextAsync(_configBox.Text);
                _copyButton.Content = "Copied";
                // The label goes back after 2 s so the button can be used again.
                DispatcherTimer.RunOnce(() => _copyButton.Content = "Copy", TimeSpan.FromSeconds(2));
            }
            catch { /* No clipboard available — the config stays on screen. */ }
        };

        // The switch, the port and the two permissions live on the ⚙ card's MCP page, which is where
        // Settings opens.
        var configure = new Button { Content = "Settings…", FontSize = 11, Padding = new Thickness(8, 2), IsVisible = openSettings != null, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(configure, "The switch, the port and the two permissions — on the ⚙ card's MCP page");
        configure.Click += (_, _) => openSettings?.Invoke();

        var header = new DockPanel();
        // A DockPanel fills its last child, so the docked button goes in first and the status
        // takes the remaining width.
        DockPanel.SetDock(configure, Dock.Right);
        header.Children.Add(configure);
        header.Children.Add(_status);

        var topBar = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 8) };
        topBar.Children.Add(header);
        topBar.Children.Add(_activity);

        var body = new StackPanel { Spacing = 10 };
        // The "only look" figure assumes the three groups are disjoint and all drawn from All. For
        // example, 20 tools with 3 acting, 2 freezing and 1 varying reads as 14. A tool in two
        // groups would be subtracted twice.
        body.Children.Add(Section(
            "Tools, and what has been asked of them",
            $"{McpTools.All.Count} of them, every one an engine a tab already uses. " +
            $"{McpTools.All.Count - McpTools.Acting.Count - McpTools.Freezing.Count - McpTools.Varying.Count} only " +
            $"look. {McpTools.Freezing.Count} freeze transient state, {McpTools.Varying.Count} reads the " +
            $"application under other variants and puts it back, and {McpTools.Acting.Count} " +
            "act on it — click, type, keys. Each of those three groups waits on its own switch, and every tool in " +
            "them is marked ⌁ below: an unmarked name only ever reads. The number is calls served since this " +
            "application started — hover a tool for what it does and when it last ran."));
        body.Children.Add(_tools);
        body.Children.Add(Section(
            "Register it — one line, either client",
            "Run it in the project you are working in. The name is how the client will list this application — with two of them open, that is what tells them apart."));
        body.Children.Add(_commands);
        body.Children.Add(Section("Or by hand", "Any MCP client that speaks Streamable HTTP takes the endpoint directly."));
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _copyButton }
        });
        body.Children.Add(_configBox);
        body.Children.Add(Section(
            "What it can reach",
            "Everything this window shows, headless: windows and the tree, an element's set properties with the priority " +
            "behind each, why it is that size, which style or resource won, failed bindings (including ones that have not fired yet), " +
            "the timeline with the call stack behind each change, logs and screenshots. Loopback only, Origin checked. " +
            "Input is injected only when this application allows it, never into this window, and every injected action appears on the Timeline."));
        BuildToolCells();

        // Added before the ScrollViewer for the same reason: the last child fills what the top bar
        // leaves.
        Children.Add(topBar);
        DockPanel.SetDock(topBar, Dock.Top);
        // The body scrolls; the status lines stay on top.
        Children.Add(new ScrollViewer { Content = body, Padding = new Thickness(0, 0, 6, 0) });

        Margin = new Thickness(10, 6, 10, 10);

        McpServer.Changed += OnServerChanged;
        // Fills the tab straight away instead of waiting for the first Changed.
        Refresh();
    }

    /// <summary>
    /// McpServer is static, so without this the event would keep a closed tab alive and keep
    /// posting refreshes to it.
    /// </summary>
    public void Dispose() => McpServer.Changed -= OnServerChanged;

    /// <summary>The line at the top of the tab — whether anything is listening, where, and the input gate.</summary>
    internal string StatusText => _status.Text ?? "";

    /// <summary>
    ///     What the application has been asked so far — <c>"7 call(s) served · last:
    ///     timeline.query just now"</c>. It is the second line of the tab.
    /// </summary>
    internal string ActivityText => _activity.Text ?? "";

    /// <summary>A tool's call count as shown in the grid, or empty for an unknown tool.</summary>
    internal string CallCountTextOf(string tool) => _toolCells.TryGetValue(tool, out var c) ? c.count.Text ?? "" : "";

    /// <summary>
    /// Refresh touches controls, which Avalonia allows only on the UI thread. Post queues it there
    /// whichever thread raised Changed, and never runs it inline inside the raiser.
    /// </summary>
    void OnServerChanged() => Dispatcher.UIThread.Post(Refresh);

    // The port the server actually listens on, read from its endpoint; the configured port only when
    // there is no endpoint to read.
    int CurrentPort()
    {
        var endpoint = McpServer.Endpoint;
        return endpoint != null && int.TryParse(endpoint.Split(':').Last().TrimEnd('/'), out var port)
            ? port
            : _options.EffectiveMcpPort;
    }

    void BuildToolCells()
    {
        foreach (var tool in McpTools.All)
        {
            // A tool in any of the three switch-gated groups counts as acting; this must match the
            // groups the section text describes.
            var acts = McpTools.Acting.Contains(tool.Name) || McpTools.Freezing.Contains(tool.Name) || McpTools.Varying.Contains(tool.Name);
            var name = new TextBlock
            {
                // The prefix is how a tool that changes the application is told apart at a glance.
                Text = acts ? "⌁ " + tool.Name : tool.Name,
                FontSize = 11, FontFamily = Palette.Mono,
                Foreground = acts ? s_actingBrush : Palette.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var count = new TextBlock
            {
                Text = "—", FontSize = 11, FontFamily = Palette.Mono, Foreground = Palette.TextSecondary,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            };
            // The count keeps its natural width; the name gets whatever is left.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
            grid.Children.Add(name);
            Grid.SetColumn(count, 1);
            grid.Children.Add(count);
            // A fixed width lets the WrapPanel line cells up in even columns. Long names are
            // trimmed with an ellipsis rather than widening the cell.
            var cell = new Border { Width = 172, Padding = new Thickness(2, 3), Child = grid };
            // Keyed by name, so a duplicate name replaces the earlier entry while both cells stay
            // in the panel. Only the later one is ever refreshed.
            _toolCells[tool.Name] = (cell, count);
            _tools.Children.Add(cell);
        }
    }

    void Refresh()
    {
        var running = McpServer.IsRunning;
        _status.Text = running
            ? $"● {McpServer.ServerName} — listening on {McpServer.Endpoint}" + (McpInput.Allowed ? "  ·  ⌁ input allowed" : "")
            : (McpServer.LastError is { } err ? "○ not listening — " + err : "○ off — nothing is listening, and nothing is allocated for it");
        _status.Foreground = running ? Palette.TextPrimary : Palette.TextSecondary;
        // Ago rounds to whole units: 130 s reads "2m ago". Anything under 2 s, including a
        // negative span, reads "just now".
        _activity.Text = McpServer.LastCallUtc is { } last
            ? $"{McpServer.CallsServed} call(s) served · last: {McpServer.LastTool} {Ago(DateTime.UtcNow - last)}"
            : (running ? "no calls yet — the client connects when you add it to its config" : "");

        var port = CurrentPort();
        // Uses the port actually listened on and always the loopback address. The doubled braces
        // emit literal JSON braces from the interpolated string.
        _configBox.Text =
            "{\n  \"mcpServers\": {\n" +
            $"    \"{McpServer.ServerName}\": {{ \"type\": \"http\", \"url\": \"http://127.0.0.1:{port}/\" }}\n" +
            "  }\n}";

        // Rebuilt on every refresh because the name and port can change. Clearing first keeps the
        // pills from piling up.
        _commands.Children.Clear();
        _commands.Children.Add(CommandPill("Claude Code", ClaudeCommand(McpServer.ServerName, port)));
        _commands.Children.Add(CommandPill("Codex", CodexCommand(McpServer.ServerName, port)));

        RefreshToolCells();
    }

    void RefreshToolCells()
    {
        // One snapshot and one clock reading per pass, so every tooltip in the grid is aged
        // against the same moment.
        var stats = McpServer.ToolStats();
        var now = DateTime.UtcNow;
        foreach (var tool in McpTools.All)
        {
            // Cells were built from the same list, so a miss means All has gained a tool since
            // construction; that tool gets no cell.
            if (!_toolCells.TryGetValue(tool.Name, out var cell)) continue;
            // No entry and zero calls look the same: a dash and "Not called yet".
            if (!stats.TryGetValue(tool.Name, out var s) || s.Calls == 0)
            {
                cell.count.Text = "—";
                cell.count.Foreground = Palette.TextSecondary;
                ToolTip.SetTip(cell.cell, $"{tool.Description}\n\nNot called yet.");
                continue;
            }
            cell.count.Text = s.Calls.ToString();
            // Any failed call colours the count, even when most calls succeeded.
            cell.count.Foreground = s.Failed > 0 ? s_failedBrush : Palette.TextPrimary;
            var failed = s.Failed > 0 ? $" · {s.Failed} failed" : "";
            ToolTip.SetTip(cell.cell, $"{tool.Description}\n\n{s.Calls} call(s){failed} · last {Ago(now - s.LastUtc)}");
        }
    }

    // Seconds until a minute, then minutes, then hours.
    static string Ago(TimeSpan span) => span.TotalSeconds switch
    {
        < 2 => "just now",
        < 60 => $"{span.TotalSeconds:0}s ago",
        < 3600 => $"{span.TotalMinutes:0}m ago",
        _ => $"{span.TotalHours:0}h ago"
    };

    // The one-liners for the two supported agents. Claude Code takes the HTTP endpoint directly; Codex
    // registers it through the npx-run mcp-remote proxy. Everything else takes the JSON box.
    internal static string ClaudeCommand(string name, int port) => $"claude mcp add --transport http {name} http://127.0.0.1:{port}/";
    internal static string CodexCommand(string name, int port) => $"codex mcp add {name} -- npx -y mcp-remote http://127.0.0.1:{port}/";

    /// <summary>One labelled one-liner with its copy button — reused for every supported client.</summary>
    internal static Control CommandPill(string label, string command)
    {
        var cmdText = new TextBlock { Text = command, FontFamily = Palette.Mono, FontSize = 11, Foreground = Palette.TextPrimary, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var copy = new Button { Content = "Copy", FontSize = 11, Padding = new Thickness(8, 2) };
        // Clipboard access can throw. Here the failure is swallowed and the command stays on
        // screen to be copied by hand.
        copy.Click += async (_, _) =>
        {
            try
            {
                var clip = TopLevel.GetTopLevel(copy)?.Clipboard;
                if (clip != null) await clip.SetTextAsync(command);
                copy.Content = "Copied";
                DispatcherTimer.RunOnce(() => copy.Content = "Copy", TimeSpan.FromSeconds(2));
            }
            catch { /* No clipboard available — the command stays on screen. */ }
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        row.Children.Add(new Border { Background = Palette.WindowBg, BorderBrush = Palette.PanelBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7), Child = cmdText });
        Grid.SetColumn(copy, 1);
        copy.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(copy);
        var cell = new StackPanel { Spacing = 3 };
        cell.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Palette.TextSecondary });
        cell.Children.Add(row);
        return cell;
    }

    static Control Section(string title, string body)
    {
        var section = new StackPanel { Spacing = 3 };
        section.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold });
        section.Children.Add(new TextBlock { Text = body, FontSize = 11, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap });
        return section;
    }
}
