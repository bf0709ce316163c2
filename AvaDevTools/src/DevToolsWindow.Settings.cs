/*
 * Builds the content of the DevTools settings flyout and applies each edit through Settings.Set.
 * For most settings, a value equal to the configured default is stored as null, which clears the
 * override. BuildSettingsCard puts the row helpers on a General tab and adds an MCP tab.
 * RefreshSettingsCard rebuilds the whole card while the flyout is open, so every row re-reads its
 * effective value. Gesture capture shares _captureSettingKey: a capture button sets it, the card's
 * tunnelling key handler consumes keys until a chord or Esc arrives, and EndGestureCapture saves
 * the chord and clears the key.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using AvaDevTools.Tree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow
{
    // A gesture editor: a capture button plus a reset back to the built-in default.
    private Control GestureRow(string label, string settingKey,
        KeyGesture effective, KeyGesture fallback)
    {
        // The button shows the gesture in force now. Its Tag carries "capture:" plus the setting
        // key.
        var capture = new Button
        {
            Content = effective.ToString(),
            FontSize = 12,
            FontFamily = Palette.Mono,
            Padding = new Avalonia.Thickness(8, 2),
            MinWidth = 110,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Tag = "capture:" + settingKey,
        };
        ToolTip.SetTip(capture, "Click, then press the new key combination. Esc cancels.");
        // A click only arms the capture; the keys arrive through HandleGestureCaptureKey on the
        // card panel. The "press keys…" text stays until RefreshSettingsCard rebuilds the card.
        capture.Click += (_, _) =>
        {
            _captureSettingKey = settingKey;
            capture.Content = "press keys…";
        };
        // The reset button is shown only while the effective gesture differs from the fallback, so
        // a gesture already at its default offers no reset.
        var reset = new Button
        {
            Content = "×",
            FontSize = 11,
            Padding = new Avalonia.Thickness(5, 1),
            IsVisible = !effective.Equals(fallback),
        };
        ToolTip.SetTip(reset, $"Back to the default ({fallback})");
        // Storing null removes the saved gesture. Rebuilding the card lets this row re-read the
        // effective gesture and the reset button's visibility.
        reset.Click += (_, _) => { Settings.Set(settingKey, null); RefreshSettingsCard(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(capture);
        row.Children.Add(reset);
        return SettingsRow(label, row);
    }

    private static Control SettingsRow(string label, Control editor)
    {
        // The editor is docked right and added first, so the label added last fills the remaining
        // width on the left.
        DockPanel.SetDock(editor, Dock.Right);
        var row = new DockPanel();
        row.Children.Add(editor);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    private static CheckBox SettingsCheck(string label, bool value,
        Action<bool> apply)
    {
        var box = new CheckBox
        {
            IsChecked = value,
            FontSize = 12,
            Content = new TextBlock { Text = label, FontSize = 12 },
        };
        // IsChecked is nullable, and only true counts as on; false and indeterminate both reach
        // apply as false.
        box.IsCheckedChanged += (_, _) => apply(box.IsChecked == true);
        return box;
    }

    // The settings card content: the general controls, then one page per
    // integration. A TabControl because the MCP page outgrows a card.
    private Control BuildSettingsCard()
    {
        var general = new StackPanel
        {
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
        };
        general.Children.Add(GestureRow("Open DevTools", "gesture.open",
            _options.EffectiveGesture, _options.Gesture));
        general.Children.Add(GestureRow("Hold the moment", "gesture.hold",
            _options.EffectiveHoldGesture, _options.HoldGesture));
        // The saved modifier string maps to the list position: "alt" gives 1, "off" gives 2, and
        // any other value, including none, gives 0 (Ctrl+Shift).
        var inspectCombo = new ComboBox
        {
            ItemsSource = new[] { "Ctrl+Shift", "Alt", "Off" },
            SelectedIndex = _options.EffectiveInspectModifier switch
            {
                "alt" => 1, "off" => 2, _ => 0,
            },
            FontSize = 12,
            MinWidth = 110,
        };
        // This is the reverse mapping. Index 0, or -1 when nothing is selected, stores null and
        // clears the override.
        inspectCombo.SelectionChanged += (_, _) => Settings.Set("gesture.inspect",
            inspectCombo.SelectedIndex switch { 1 => "alt", 2 => "off", _ => null });
        general.Children.Add(SettingsRow("Hover-inspect chord", inspectCombo));
        var countdownBox = new TextBox
        {
            Text = _options.EffectiveHoldCountdownSeconds.ToString(),
            FontSize = 12,
            Width = 52,
            Padding = new Avalonia.Thickness(6, 3),
        };
        // The value is checked only when focus leaves, so partial typing is never rejected
        // mid-edit.
        countdownBox.LostFocus += (_, _) =>
        {
            // Only 0 to 120 is accepted. If the default is 30, typing "30" stores null and "45"
            // stores "45". Entries such as "200" or "abc" save nothing and put the effective value
            // back in the box.
            if (int.TryParse(countdownBox.Text, out int s) && s is >= 0 and <= 120)
                Settings.Set("hold.countdown", s == _options.HoldCountdownSeconds ? null : s.ToString());
            else
                countdownBox.Text = _options.EffectiveHoldCountdownSeconds.ToString();
        };
        general.Children.Add(SettingsRow("Hold countdown, seconds", countdownBox));
        general.Children.Add(SettingsCheck("Open staying on top",
            _options.EffectiveStayOnTop,
            on => Settings.Set("window.stayOnTop",
                on == _options.StayOnTop ? null : on ? "true" : "false")));
        // The tick reflects whether a live sync exists right now, not the saved option.
        // SetLiveTreeEnabled both saves the choice and switches the sync.
        general.Children.Add(SettingsCheck("Live tree", _liveSync != null,
            SetLiveTreeEnabled));
        // Only "false" is ever stored here; ticking the box clears the override.
        general.Children.Add(SettingsCheck("Check for updates daily",
            DevToolsOptions.EffectiveUpdateCheck,
            on => Settings.Set("update.check", on ? null : "false")));
        general.Children.Add(new TextBlock
        {
            Text = "Saved for this machine; gestures apply immediately.",
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 2, 0, 0),
        });
        var tabs = new TabControl
        {
            Padding = new Avalonia.Thickness(0, 6, 0, 0),
        };
        // The style reaches every TabItem inside this TabControl and shrinks the headers to fit
        // the 380-wide card.
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(Layoutable.MinHeightProperty, 26.0),
                new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(10, 3)),
            },
        });
        tabs.Items.Add(new TabItem { Header = "General", Content = general });
        tabs.Items.Add(new TabItem { Header = "MCP", Content = BuildMcpSettingsPage() });
        // _settingsPage keeps the chosen tab across rebuilds. Math.Max stops the -1 reported when
        // the selection clears from being saved.
        tabs.SelectedIndex = _settingsPage;
        tabs.SelectionChanged += (_, _) => _settingsPage = Math.Max(0, tabs.SelectedIndex);
        var panel = new StackPanel { Width = 380, Margin = new Avalonia.Thickness(4) };
        // With tunnel routing the panel sees KeyDown before the focused control, such as the
        // capture button. While a capture is active, the handler marks the event handled, so the
        // control never gets the key.
        panel.AddHandler(KeyDownEvent, (_, e) => HandleGestureCaptureKey(e),
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        panel.Children.Add(tabs);
        return panel;
    }

    // MCP gets a page of its own: an endpoint is not a gesture.
    private Control BuildMcpSettingsPage()
    {
        var page = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        var status = new TextBlock
        {
            FontSize = 11,
            Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
        };
        var hint = new TextBlock
        {
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
        };
        // The function reads the live endpoint and the last error. It runs once now and is kept in
        // _mcpPortCommitted, so CommitMcpPort can update the text after a port change.
        void Refresh()
        {
            string? endpoint = Mcp.McpServer.Endpoint;
            status.Text = endpoint != null
                ? "Listening — clients have unrestricted control over this process. "
                  + "There is no authentication: any local process can connect."
                : "Not serving.";
            hint.Text = endpoint != null
                ? $"Endpoint: {endpoint}   ·   .vscode/mcp.json, .cursor/mcp.json and "
                  + $".kiro/settings/mcp.json already carry it."
                : "Enabling it writes .vscode/mcp.json, .cursor/mcp.json and "
                  + ".kiro/settings/mcp.json into the developer's checkout — "
                  + "the same paths in each editor's schema. They are phased in "
                  + "when absent; delete one to opt that editor out for good."
                  + (Mcp.McpServer.LastError != null ? $"   ({Mcp.McpServer.LastError})" : "");
        }
        Refresh();

        // The box is held in a field so CommitMcpPort can reach it. Each rebuild of the card
        // replaces it with a new box.
        _mcpPortBox = new TextBox
        {
            Text = _options.EffectiveMcpPort.ToString(),
            FontSize = 12,
            Width = 66,
            Padding = new Avalonia.Thickness(6, 3),
        };
        ToolTip.SetTip(_mcpPortBox, "The loopback port. Enter applies it; a running server moves.");
        _mcpPortBox.LostFocus += (_, _) => CommitMcpPort();
        _mcpPortBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitMcpPort(); };
        _mcpPortCommitted = Refresh;

        // The tick reflects whether the server is running now, not the saved choice.
        _mcpServeCheck = SettingsCheck("Serve MCP on loopback", Mcp.McpServer.IsRunning,
            SetMcpServerEnabled);
        ToolTip.SetTip(_mcpServeCheck,
            "Start or stop the endpoint now. The choice is saved for this machine and applies on the next run too — including over AVA_DEVTOOLS_MCP.");
        page.Children.Add(_mcpServeCheck);
        page.Children.Add(SettingsRow("Port", _mcpPortBox));
        _mcpHoldCheck = SettingsCheck("Allow freezing (hold, pinned states)", Mcp.McpHold.Allowed,
            on => { Mcp.McpHold.Allowed = on; Settings.Set("mcp.allowHold", on == _options.McpAllowHold ? null : on ? "true" : "false"); });
        ToolTip.SetTip(_mcpHoldCheck,
            "Two tools that change transient state: they hold popups open and "
            + "force pseudo-classes like :pointerover, so an agent with no pointer "
            + "can read a hover state. Every hold carries a deadline and puts "
            + "everything back.");
        page.Children.Add(_mcpHoldCheck);
        _mcpVariantsCheck = SettingsCheck("Allow other variants (theme, text scale, window size…)",
            Mcp.McpVariants.Allowed,
            on => { Mcp.McpVariants.Allowed = on; Settings.Set("mcp.allowVariants",
                on == _options.McpAllowVariants ? null : on ? "true" : "false"); });
        ToolTip.SetTip(_mcpVariantsCheck,
            "One tool that reads the application under circumstances it is not "
            + "running in: another theme, doubled text, another window size, right "
            + "to left. It writes the application's own properties while it looks — "
            + "so your handlers run — and puts every one of them back. No input is "
            + "injected and nothing is pressed.");
        page.Children.Add(_mcpVariantsCheck);
        _mcpInputCheck = SettingsCheck("Allow input (click, type, keys)", Mcp.McpInput.Allowed,
            on => { Mcp.McpInput.Allowed = on; Settings.Set("mcp.allowInput", on == _options.McpAllowInput ? null : on ? "true" : "false"); });
        ToolTip.SetTip(_mcpInputCheck,
            "Input, not only reads: click, hover, drag, scroll, keys, typed text "
            + "and focus, injected as real platform input — so the application's "
            + "handlers run, and a click can do whatever a click in your application "
            + "does. Every action is marked on the Timeline and shown over the app "
            + "while it happens. This window is never a target. Un-ticking it stops "
            + "the next call, not the next run.");
        page.Children.Add(_mcpInputCheck);
        page.Children.Add(status);
        page.Children.Add(hint);
        return page;
    }

    // Apply the port box: a valid port is saved and, when asked, the server is
    // restarted on it; an invalid entry is replaced by the port in use.
    internal void CommitMcpPort(bool restart = true)
    {
        // There is nothing to commit until the MCP page has been built at least once.
        if (_mcpPortBox == null) return;
        // Only ports 1 to 65535 are accepted. If the default port is 8080, entering "8080" stores
        // null and restarts on 8080. Entering "0" or "70000" saves nothing, does not restart, and
        // rewrites the box with the port in use.
        if (int.TryParse(_mcpPortBox.Text, out int port) && port > 0 && port <= 65535)
        {
            Settings.Set("mcp.port", port == _options.McpPort ? null : port.ToString());
            if (restart) Mcp.McpServer.Restart(port);
        }
        else
        {
            _mcpPortBox.Text = (LivePort()).ToString();
        }
        // The status and hint texts are refreshed on both paths, so a restart error shows up at
        // once.
        _mcpPortCommitted?.Invoke();
    }

    // The port actually serving now, read from the endpoint, so the settings box
    // shows reality. The configured port when not serving.
    private int LivePort()
    {
        // The port is the text after the last colon, with trailing slashes trimmed. An endpoint
        // ending ":5123/" yields 5123. A tail that is not a number fails the parse, and the
        // configured port is returned instead.
        string? u = Mcp.McpServer.Endpoint;
        return u != null && int.TryParse(
            u.Split(':').Last().TrimEnd('/'), out int p)
            ? p : _options.EffectiveMcpPort;
    }

    // Window-level key interception while capturing — bound to the settings card,
    // so no app global hotkey is involved. Returns true when the key was consumed.
    private bool HandleGestureCaptureKey(KeyEventArgs e)
    {
        // When no capture is active, the method returns false and leaves the key for normal
        // handling.
        if (_captureSettingKey == null) return false;
        // The key is marked handled before any branch, so no key pressed during a capture reaches
        // the focused control, not even ignored ones.
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            EndGestureCapture(null);
            return true;
        }
        // Modifier-only presses arrive as the keys themselves (Ctrl alone = Key.LeftCtrl).
        bool isModifierKey = e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
            or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
        if (isModifierKey) return true;                  // wait for the rest of the chord
        // Only Control, Alt and Meta count as modifiers here, so Shift+A is ignored while a bare
        // F5 is accepted. The saved gesture still keeps the full modifiers, Shift included.
        bool functionKey = e.Key >= Key.F1 && e.Key <= Key.F24;
        var modifiers = e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta);
        if (!functionKey && modifiers == KeyModifiers.None) return true;  // ignore bare letters
        EndGestureCapture(new KeyGesture(e.Key, e.KeyModifiers));
        return true;
    }

    private void EndGestureCapture(KeyGesture? gesture)
    {
        // Esc passes null, which ends the capture without saving. The card is still rebuilt, so
        // the button shows the current gesture again.
        string? key = _captureSettingKey;
        if (key != null && gesture != null)
            Settings.Set(key, gesture.ToString());
        _captureSettingKey = null;
        RefreshSettingsCard();
    }

    private void RefreshSettingsCard()
    {
        // When the flyout is closed, nothing is rebuilt here.
        if (_settingsFlyout is { IsOpen: true })
            _settingsFlyout.Content = BuildSettingsCard();
    }

    /// <summary>Turn the live link on or off: the saved option, the wire, and the
    /// `L` badge together.
    /// </summary>
    internal void SetLiveTreeEnabled(bool enabled)
    {
        // Matching the configured default clears the override.
        Settings.Set("tree.live", enabled == _options.LiveTree ? null
            : enabled ? "true" : "false");
        // A sync is created only when none exists, so enabling twice changes nothing but the saved
        // setting. The new sync gets the tree document and a check that compares the document root
        // with the scope's tree root.
        if (enabled && _liveSync == null)
        {
            _liveSync = new TreeLiveSync(_treeDoc, () => _treeDoc.Root == _scope.TreeRoot);
            _liveSync.StructureChanged += OnLiveStructureChanged;
            _liveSync.StatusChanged += UpdateLiveButton;
            _liveButton.IsVisible = true;
            UpdateLiveButton();
        }
        else if (!enabled && _liveSync != null)
        {
            // Handlers are detached before Dispose, so the window holds no subscriptions on the
            // discarded sync. The L badge is then hidden.
            _liveSync.StructureChanged -= OnLiveStructureChanged;
            _liveSync.StatusChanged -= UpdateLiveButton;
            _liveSync.Dispose();
            _liveSync = null;
            _liveButton.IsVisible = false;
        }
    }

    /// <summary>Start or stop the MCP endpoint on its saved port, and write the
    /// choice down.
    /// </summary>
    internal void SetMcpServerEnabled(bool enabled)
    {
        // The startup default counts as on when the option is set or AVA_DEVTOOLS_MCP is "1". So
        // with that variable set, unticking stores "false", and ticking again clears the override.
        bool enabledAtStartup = _options.McpServer
            || Environment.GetEnvironmentVariable("AVA_DEVTOOLS_MCP") == "1";
        // Matching the startup default clears the override.
        Settings.Set("mcp.enabled", enabled == enabledAtStartup ? null : enabled ? "true" : "false");
        if (enabled)
        {
            // The allowances are taken when the server starts.
            Mcp.McpHold.Allowed = _options.EffectiveMcpAllowHold;
            Mcp.McpInput.Allowed = _options.EffectiveMcpAllowInput;
            Mcp.McpVariants.Allowed = _options.EffectiveMcpAllowVariants;
            Mcp.McpServer.Start(_options.EffectiveMcpPort);
        }
        else
        {
            // Stopping leaves the allowance flags as they are.
            Mcp.McpServer.Stop();
        }
    }
}
