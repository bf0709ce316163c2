using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools;
using AvaDevTools.ViewModels;

namespace Zaldelin.Tests.DevTools;

/// <summary>
/// The inspector window's own surfaces, driven over the running desktop: settings, palette,
/// resource explainer, update badge and the property editors, explainers and trackers.
/// The devtools settings file lives in a temporary folder for the length of each test.
/// </summary>
public sealed class InspectorTests : IDisposable
{
    static readonly List<Popup> s_popups = new();
    static DevToolsWindow? s_opened;

    static InspectorTests()
    {
        // Records each inspector window as it loads, so Open can return the one F12 just created.
        Control.LoadedEvent.AddClassHandler<DevToolsWindow>((w, _) => s_opened = w);
        // Remove, then add only when opening. The list stays ordered by most recent open without
        // duplicates, and closed popups drop out.
        Popup.IsOpenProperty.Changed.Subscribe(new AnonymousObserver<AvaloniaPropertyChangedEventArgs<bool>>(e =>
        {
            if (e.Sender is Popup p) { s_popups.Remove(p); if (e.NewValue.GetValueOrDefault()) s_popups.Add(p); }
        }));
    }

    static readonly FieldInfo s_settingsCache = typeof(DevToolsOptions).Assembly
        .GetType("AvaDevTools.Settings")!.GetField("s_values", BindingFlags.NonPublic | BindingFlags.Static)!;
    /// <summary>
    /// Read per test: the constructor runs for each test, so each test puts back the value it
    /// found.
    /// </summary>
    readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string _temp = Directory.CreateTempSubdirectory("devtools-settings").FullName;
    readonly List<Window> _windows = new();

    public InspectorTests()
    {
        // Settings read and write under $XDG_CONFIG_HOME/AvaDevTools; the cache is dropped so the
        // empty temporary file is what the window sees.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _temp);
        // Drops values cached under the previous folder before any read.
        s_settingsCache.SetValue(null, null);
    }

    public void Dispose()
    {
        foreach (var w in _windows) w.Close();
        s_settingsCache.SetValue(null, null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Environment.SetEnvironmentVariable("AVA_DEVTOOLS_UPDATE_FEED", null);
        // Only set when FakeOpener changed PATH.
        if (_path is not null) Environment.SetEnvironmentVariable("PATH", _path);
        // A file still held open must not fail the test's teardown.
        try { Directory.Delete(_temp, true); } catch (IOException) { }
    }

    static string? Saved(string key) => Settings.Get(key);

    /// <summary>A desktop window, then the inspector opened over it with F12.</summary>
    DevToolsWindow Open(Control? content = null)
    {
        Window app = content is null ? new BelbeTec.Views.CardWindow() : new Window { Content = content, Width = 500, Height = 400 };
        app.Show();
        _windows.Add(app);
        // Reset first, so the assertion proves F12 opened an inspector now and does not pick up
        // one from an earlier test.
        s_opened = null;
        app.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(s_opened);
        // Put at the front so Dispose closes the inspector before the window it inspects.
        _windows.Insert(0, s_opened!);
        return s_opened!;
    }

    static void Pump(Func<bool>? until = null, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        do
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            // With no condition, the first round of jobs and render tick ends the pump. Otherwise
            // it retries every 10 ms until the condition holds or the default 5000 ms pass, then
            // fails.
            if (until?.Invoke() != false) return;
            Thread.Sleep(10);
        } while (DateTime.UtcNow < end);
        Assert.Fail("timed out");
    }

    static IEnumerable<T> All<T>(ILogical root) => root.GetSelfAndLogicalDescendants().OfType<T>();

    /// <summary>The content of the last popup opened (a flyout's card).</summary>
    static Control PopupContent() => s_popups.Last(p => p.IsOpen).Child as Control ?? throw new InvalidOperationException();

    static T Find<T>(ILogical root, Func<T, bool> match) => All<T>(root).First(match);

    static bool Tip(Control c, string start) => ToolTip.GetTip(c) is string s && s.StartsWith(start, StringComparison.Ordinal);

    static bool Says(Control c, string text) => c.GetSelfAndLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    static void Click(Button b)
    {
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Raising ClickEvent only runs its handlers; a button's flyout is shown here as a real
        // click would show it.
        if (b.Flyout is { } f) f.ShowAt(b);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Ctrl+K, then the text typed into the palette; returns the texts of its rows.</summary>
    static string[] Palette(DevToolsWindow dt, string text)
    {
        var palette = Find<CommandPalette>(dt, _ => true);
        dt.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        // Typing goes to the focused element, so the text waits until the palette's input has
        // focus.
        Pump(() => palette.IsVisible && palette.Input.IsFocused);
        dt.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
        // All texts in the list, including category headers such as "Elements" and "Resources".
        return palette.List.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
    }

    static void Press(TopLevel top, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        top.KeyPressQwerty(key, mods);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Replaces a text box's text the way a user does: focus, select all, type.</summary>
    static void Type(TopLevel top, TextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        top.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Selects the element the palette finds for the text, narrows the Properties list to
    /// the name and returns that property's row.</summary>
    static Border Row(DevToolsWindow dt, string property, string? element = null)
    {
        // With no element given, the current selection is kept.
        if (element is not null) { Palette(dt, element); Press(dt, PhysicalKey.Enter); }
        Pump(() => dt.GetVisualDescendants().OfType<TextBox>().Any(t => t.PlaceholderText == "Filter properties…"));
        Type(dt, dt.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Filter properties…"), property);
        Border? row = null;
        // Matched on the exact short name, so a row that only contains the filter text is not
        // taken.
        Pump(() => (row = dt.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Child is Grid
            && b.DataContext is AvaDevTools.ViewModels.PropertyEntryViewModel { ShortName: var n } && n == property)) is not null);
        return row!;
    }

    [AvaloniaFact]
    public void Stay_on_top_and_settings_card_save_what_the_options_read()
    {
        var dt = Open();
        var options = DevToolsExtensions.CurrentOptions;
        Assert.True(dt.Topmost);
        Find<ToggleButton>(dt, b => Tip(b, "Keep DevTools on top")).IsChecked = false;
        Assert.False(dt.Topmost);
        // Stored as the text "false" under the key the option reads.
        Assert.Equal("false", Saved("window.stayOnTop"));

        Click(Find<Button>(dt, b => Tip(b, "Settings —")));
        var card = PopupContent();
        // Gestures: click the capture button, then press the chord.
        Click(Find<Button>(card, b => (b.Tag as string) == "capture:gesture.open"));
        dt.KeyPressQwerty(PhysicalKey.D, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal(new KeyGesture(Key.D, KeyModifiers.Control | KeyModifiers.Shift), options.EffectiveGesture);
        card = PopupContent();
        Assert.Equal("Ctrl+Shift+D", Find<Button>(card, b => (b.Tag as string) == "capture:gesture.open").Content);
        // Countdown: a number applies when the box loses focus; nonsense puts the value back.
        var countdown = Find<TextBox>(card, t => t.Text == "3");
        countdown.Text = "7";
        // The value applies on lost focus, so the event is raised by hand.
        countdown.RaiseEvent(new FocusChangedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal(7, options.EffectiveHoldCountdownSeconds);
        CheckBox Box(string label) => Find<CheckBox>(PopupContent(), c => Says(c, label));
        Box("Live tree").IsChecked = false;
        Assert.False(options.EffectiveLiveTree);
        Box("Check for updates daily").IsChecked = false;
        Assert.False(DevToolsOptions.EffectiveUpdateCheck);
        // The MCP page's Allow boxes write the keys the options read.
        Box("Allow freezing").IsChecked = true;
        Box("Allow input").IsChecked = true;
        Box("Allow other variants").IsChecked = true;
        Assert.True(options.EffectiveMcpAllowHold && options.EffectiveMcpAllowInput && options.EffectiveMcpAllowVariants);
        // Saved to the settings file, so the next window opens with them.
        var file = File.ReadAllText(Path.Combine(_temp, "AvaDevTools", "settings.txt"));
        Assert.Contains("mcp.allowInput=true", file);
        Assert.Contains("gesture.open=Ctrl+Shift+D", file);
    }

    [AvaloniaFact]
    public void Command_palette_finds_actions_elements_resources_and_properties()
    {
        var dt = Open();
        var vm = (AvaDevTools.ViewModels.DevToolsViewModel)dt.DataContext!;
        var palette = Find<CommandPalette>(dt, _ => true);
        string[] Search(string text) => Palette(dt, text);
        void Enter() => Press(dt, PhysicalKey.Enter);

        Assert.Contains("Keep DevTools on top", Search("on top"));
        Enter();
        Assert.False(palette.IsVisible);
        Assert.False(dt.Topmost);

        var rows = Search("Sample Business");
        Assert.Contains("Elements", rows);
        Enter();
        Assert.Equal("Sample Business Solutions Ltd.", (vm.SelectedElement as TextBlock)?.Text);

        rows = Search("FilledBrush");
        Assert.Contains("Resources", rows);
        Assert.Contains("FilledBrush", rows);
        Enter();
        var explainer = Find<ResourceExplainer>(dt, _ => true);
        Assert.True(explainer.IsVisible);
        dt.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(explainer.IsVisible);

        rows = Search("FontSize");
        Assert.Contains("Properties of selection", rows);
        // Down steers to the property while the text keeps focus.
        for (var i = palette.Entries.ToList().FindIndex(e => e.Category == "Properties of selection"); i > 0; i--)
            dt.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        Enter();
        Assert.Equal("FontSize", vm.FilterText);
        Assert.Contains(vm.Properties, p => p is AvaDevTools.ViewModels.PropertyEntryViewModel { ShortName: "FontSize" });
        Assert.Contains(All<TabControl>(dt), t => (t.SelectedItem as TabItem)?.Header as string == "Properties");
        Assert.Contains(All<TextBox>(dt), t => t.PlaceholderText == "Filter properties…" && t.Text == "FontSize");
    }

    [AvaloniaFact]
    public void Resource_explainer_lists_every_definition_in_resolution_order_and_edits_live()
    {
        var text = new TextBlock { Text = "Filled" };
        // Bound through the resource observable, so an edit of the definition reaches the text's
        // foreground at once.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("FilledBrush"));
        var dt = Open(new Border { Resources = { ["FilledBrush"] = new SolidColorBrush(Colors.Red) }, Child = text });
        Palette(dt, "FilledBrush");
        Press(dt, PhysicalKey.Enter);
        var explainer = Find<ResourceExplainer>(dt, _ => true);
        Assert.True(explainer.IsVisible);
        // The border's definition wins over the application's, which is shadowed.
        Assert.Equal(new[] { "Border", "Application" }, explainer.Definitions.Select(d => d.Scope));
        Assert.True(Says(explainer, "wins") && Says(explainer, "shadowed"));
        // The application's definition comes from App.axaml, line 30.
        Click(All<Button>(explainer).Where(b => Tip(b, "Show this definition")).Single());
        Assert.Equal(1, explainer.SelectedIndex);
        Assert.Equal("App.axaml:30", explainer.SelectedLocation?.Display);
        // A live edit of the winner reaches the element at once; a bad value leaves it and says why.
        explainer.SelectDefinition(0);
        Type(dt, explainer.EditorBoxes[0], "#00FF00");
        Press(dt, PhysicalKey.Enter);
        Assert.Equal(Colors.Lime, ((ISolidColorBrush)text.Foreground!).Color);
        Type(dt, explainer.EditorBoxes[0], "#nonsense");
        Press(dt, PhysicalKey.Enter);
        // The bad value is not applied; the foreground stays lime and the box's tool tip names the
        // rejected text.
        Assert.Equal(Colors.Lime, ((ISolidColorBrush)text.Foreground!).Color);
        Assert.StartsWith("'#nonsense' —", ToolTip.GetTip(explainer.EditorBoxes[0]) as string);
    }

    /// <summary>A NuGet v3 flat container on 127.0.0.1 that knows one newer release.</summary>
    static System.Net.HttpListener ServeFeed(out string feed)
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        feed = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // HttpListener prefixes must end in "/"; the probe above gives the free port it listens
        // on.
        var listener = new System.Net.HttpListener { Prefixes = { feed } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // The index also lists 13.1.0-beta, yet the badge below offers 13.0.0, so the test
                // relies on the prerelease not being offered.
                var body = ctx.Request.Url!.AbsolutePath switch
                {
                    "/avadevtools/index.json" => """{"versions":["12.1.8","13.0.0","13.1.0-beta"]}""",
                    "/avadevtools/13.0.0/avadevtools.nuspec" => """<package><metadata><projectUrl>http://127.0.0.1/notes</projectUrl><releaseNotes># Highlights&#10;- Faster tree — half the time</releaseNotes></metadata></package>""",
                    _ => null,
                };
                // Any other path answers 404 with an empty body.
                ctx.Response.StatusCode = body is null ? 404 : 200;
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body ?? ""));
                ctx.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>A stand-in xdg-open first on PATH: what the window asks the desktop to open lands in a file.</summary>
    string FakeOpener()
    {
        var opened = Path.Combine(_temp, "opened.txt");
        var script = Path.Combine(_temp, "xdg-open");
        // Appends each argument as a line, so several opens all show up in the file.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        // 0b111_101_101 is octal 755: the owner may read, write and run the script; others may
        // read and run it.
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        _path = Environment.GetEnvironmentVariable("PATH");
        // Put first on PATH so it is found before any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", _temp + ":" + _path);
        return opened;
    }
    string? _path;

    [AvaloniaFact]
    public void Update_badge_shows_the_newer_release_and_its_notes_feedback_and_about_open()
    {
        using var feedServer = ServeFeed(out var feed);
        Environment.SetEnvironmentVariable("AVA_DEVTOOLS_UPDATE_FEED", feed);
        var dt = Open();
        // Found by the running version it shows before the feed answers.
        var badge = Find<Button>(dt, b => b.Content is StackPanel p && Says(p, "12.1.8"));
        // The badge becomes clickable only once the feed has named a newer release.
        Pump(() => badge.IsHitTestVisible);
        Assert.Equal("AvaDevTools 13.0.0 is available — you are on 12.1.8", ToolTip.GetTip(badge));
        Click(badge);
        var card = PopupContent();
        Assert.True(Says(card, "AvaDevTools 13.0.0 is available") && Says(card, "Highlights"));
        Assert.Contains(All<TextBlock>(card), t => t.Inlines?.Any(i => i is Avalonia.Controls.Documents.Run { Text: "•  Faster tree" }) == true);
        Assert.Equal("13.0.0", Saved("update.latest"));
        Press(dt, PhysicalKey.Escape);
        Assert.DoesNotContain(s_popups, p => p.IsOpen);

        var opened = FakeOpener();
        Click(Find<Button>(dt, b => Tip(b, "Found a bug")));
        Pump(() => File.Exists(opened) && File.ReadAllText(opened).Contains(DevToolsWindow.FeedbackUrl));
        Window? about = null;
        // The handler is removed when the test ends.
        using var _ = Control.LoadedEvent.AddClassHandler<Window>((w, _) => { if (w.Title == "About AvaDevTools") about = w; });
        Palette(dt, "About");
        Press(dt, PhysicalKey.Enter);
        Pump(() => about is not null);
        Assert.True(Says(about!, "12.1.8") && Says(about!, "Runtime:"));
        Click(Find<Button>(about!, b => (b.Content as string) == "feedback@feedback.example"));
        Pump(() => File.ReadAllText(opened).Contains("mailto:feedback@feedback.example?subject=AvaDevTools%2012.1.8"));
        about!.Close();
    }

    [AvaloniaFact]
    public void Property_editors_write_live_show_parse_errors_and_revert_on_escape()
    {
        // The gradient background is what the gradient editor edits at the end of the test.
        var target = new Border { Name = "Target", Background = new LinearGradientBrush { GradientStops = { new(Colors.Red, 0), new(Colors.Blue, 1) } } };
        var dt = Open(new StackPanel { Children = { target } });
        // Text: Enter applies, a parse error shows on the box, Esc puts the live value back.
        var width = All<TextBox>(Row(dt, "Width", "Target")).Single();
        Type(dt, width, "120");
        Press(dt, PhysicalKey.Enter);
        Assert.Equal(120, target.Width);
        Type(dt, width, "wide");
        Press(dt, PhysicalKey.Enter);
        Assert.Equal(120, target.Width);
        Assert.Contains("wide", ToolTip.GetTip(width) as string);
        Type(dt, width, "77");
        Press(dt, PhysicalKey.Escape);
        // Esc drops the typed "77" and shows the live value again.
        Assert.Equal("120", width.Text);
        // Bool and enum editors: a check box, a segmented strip, a combo box.
        All<CheckBox>(Row(dt, "IsEnabled")).Single().IsChecked = false;
        Assert.False(target.IsEnabled);
        Click(All<Button>(Row(dt, "HorizontalAlignment")).Single(b => Says(b, "Right")));
        Assert.Equal(Avalonia.Layout.HorizontalAlignment.Right, target.HorizontalAlignment);
        All<ComboBox>(Row(dt, "BackgroundSizing")).Single().SelectedItem = BackgroundSizing.OuterBorderEdge;
        Assert.Equal(BackgroundSizing.OuterBorderEdge, target.BackgroundSizing);
        // Colour: the swatch opens a colour picker that writes a solid brush.
        Click(All<Button>(Row(dt, "BorderBrush")).First(b => Tip(b, "Edit color")));
        All<ColorView>(PopupContent()).Single().Color = Colors.Lime;
        Assert.Equal(Colors.Lime, ((ISolidColorBrush)target.BorderBrush!).Color);
        // Gradient: the swatch opens the gradient editor; a stop offset applies on Enter.
        Press(dt, PhysicalKey.Escape);
        Click(All<Button>(Row(dt, "Background")).First(b => Tip(b, "Edit color")));
        var offset = All<TextBox>(PopupContent()).First(t => Tip(t, "Stop offset"));
        // The popup has a top level of its own, so the keys go there.
        Type(TopLevel.GetTopLevel(offset)!, offset, "0.25");
        Press(TopLevel.GetTopLevel(offset)!, PhysicalKey.Enter);
        var stops = ((LinearGradientBrush)target.Background!).GradientStops;
        Assert.Equal((0.25, Colors.Red), (stops[0].Offset, stops[0].Color));
    }

    /// <summary>Clicks a button that opens a flyout card (closing any open one first); returns the card.</summary>
    static Control Card(Button b)
    {
        // Closes any open card first, so PopupContent returns the new one.
        foreach (var p in s_popups.Where(p => p.IsOpen).ToList()) p.IsOpen = false;
        Click(b);
        return PopupContent();
    }

    [AvaloniaFact]
    public void Property_explained_by_info_value_source_inherited_from_and_type_cards()
    {
        var dt = Open();
        var vm = (AvaDevTools.ViewModels.DevToolsViewModel)dt.DataContext!;
        var row = Row(dt, "FontWeight", "Sample Business");
        var info = Card(All<Button>(row).First(b => Tip(b, "TextElement.FontWeight\nClick for property info")));
        Assert.True(Says(info, "Avalonia.Controls.Documents.TextElement") && Says(info, "yes — flows down to descendants"));
        Assert.True(Says(info, "DemiBold") && Says(info, "StyleTrigger"));
        // The value source: the style that set it, and its setter.
        var source = Card(All<Button>(row).First(b => Tip(b, "Style trigger —")));
        Assert.True(Says(source, "FontWeight — StyleTrigger") && Says(source, "FontWeight = DemiBold"));
        Assert.True(Says(source, "Style · TextBlock.LabelCompany") && Says(source, "App.axaml:534"));
        var type = Card(All<Button>(row).First(b => Tip(b, "Avalonia.Media.FontWeight\nClick for type info")));
        Assert.True(Says(type, "enum") && Says(type, "Bold"));
        // Inherited: the card names the ancestor and selects it.
        var inherited = Card(All<Button>(Row(dt, "FontFamily")).First(b => Tip(b, "Inherited —")));
        Assert.True(Says(inherited, "FontFamily — Inherited") && Says(inherited, "CardWindow"));
        Click(All<Button>(inherited).Single(b => (b.Content as string)?.StartsWith("Select CardWindow") == true));
        Assert.IsType<BelbeTec.Views.CardWindow>(vm.SelectedElement);
    }

    [AvaloniaFact]
    public void Object_value_card_searches_drills_down_and_observes_the_live_instance()
    {
        var dt = Open();
        var card = Card(All<Button>(Row(dt, "Parent", "Sample Business")).First(b => Tip(b, "Inspect this")));
        // The live StackPanel holding the selected text block, observed later.
        var panel = (StackPanel)((TextBlock)((DevToolsViewModel)dt.DataContext!).SelectedElement!).Parent!;
        Assert.True(Says(card, "StackPanel") && Says(card, "Avalonia.Controls.StackPanel"));
        // Member rows: a four-column grid, the name in the second column.
        string[] Shown(Control c) => All<Grid>(c).Where(g => g.ColumnDefinitions.Count == 4 && g.IsVisible)
            .Select(g => ((TextBlock)g.Children[0]).Text + "=" + (g.Children[1] as TextBlock)?.Text).ToArray();
        var search = Find<TextBox>(card, t => t.Name == "InspectorSearch");
        Type(TopLevel.GetTopLevel(search)!, search, "orientation");
        Assert.Contains("Orientation=Vertical", Shown(card));
        Assert.DoesNotContain(Shown(card), r => r.StartsWith("Children="));
        Type(TopLevel.GetTopLevel(search)!, search, "Children");
        var children = All<Grid>(card).First(g => g.IsVisible && g.Children[0] is TextBlock { Text: "Children" });
        Click(All<Button>(children).Single(b => Tip(b, "Inspect ")));
        var drilled = PopupContent();
        Assert.True(Says(drilled, "Controls") && Shown(drilled).Contains("Count=2"));
        // Observe: the live instance's changes land on the timeline.
        Click(All<Button>(card).Single(b => (b.Content as string) == "👁 observe"));
        Assert.Contains(All<TabControl>(dt), t => (t.SelectedItem as TabItem)?.Header as string == "Timeline");
        var capture = Find<TimelineTab>(dt, _ => true).Capture;
        Assert.Contains(panel, capture.ObservedNotifySources);
        var before = capture.Count;
        panel.Orientation = Avalonia.Layout.Orientation.Horizontal;
        // Changing the observed panel must add at least one timeline entry.
        Pump(() => capture.Count > before);
    }

    [AvaloniaFact]
    public void Tracking_a_value_marks_the_tree_lists_the_legend_and_folds_to_changes()
    {
        var dt = Open();
        var text = Row(dt, "Foreground", "Sample Business").DataContext is PropertyEntryViewModel e ? (TextBlock)e.Target : null;
        Click(All<Button>(Row(dt, "Foreground")).Single(b => Tip(b, "Track 'TextElement.Foreground'")));
        // The legend: the property, then one chip per value with its colour and count.
        var legend = (Control)Find<TextBlock>(dt, t => t.Text == "⊙ TextElement.Foreground").Parent!.Parent!;
        Assert.True(legend.IsEffectivelyVisible);
        // The text block's line is marked with its group's colour, which the legend lists with a count.
        var tree = Find<AvaDevTools.Tree.TreeEditorView>(dt, _ => true);
        // The colour the tracker gave the text block's line; the legend chip and the drawn mark
        // must both use it.
        var color = tree.TrackMarkProvider!(tree.Document!.FindLine(text!)!)!.Value.Color;
        var chip = All<StackPanel>(legend).Single(c => c.Children.FirstOrDefault() is Border { Background: ISolidColorBrush b } && b.Color == color);
        Assert.Matches(@"^×\d+$", ((TextBlock)chip.Children[2]).Text);
        Assert.Contains("1e293b", (string)ToolTip.GetTip(chip)!, StringComparison.OrdinalIgnoreCase);
        using var frame = dt.CaptureRenderedFrame()!;
        using var pixels = frame.Lock();
        var origin = tree.TranslatePoint(default, dt)!.Value;
        // Byte offsets of red and blue for the frame's format; green is at offset 1 in both.
        var (r, b) = pixels.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? (0, 2) : (2, 0);
        bool Marked(int x, int y)
        {
            var at = pixels.Address + y * pixels.RowBytes + x * 4;
            byte Byte(int i) => System.Runtime.InteropServices.Marshal.ReadByte(at, i);
            return Byte(r) == color.R && Byte(1) == color.G && Byte(b) == color.B;
        }
        // Scans the column 8 px into the tree, top to bottom, for one pixel in the mark colour.
        Assert.Contains(Enumerable.Range((int)origin.Y, (int)tree.Bounds.Height), y => Marked((int)origin.X + 8, y));
        // Fold to changes: lines whose value equals their parent's fold into chips; the root is selected.
        Click(All<Button>(legend).Single(b => (b.Content as string) == "Fold to changes"));
        Assert.Contains(tree.Document!.Lines, l => l.Kind == AvaDevTools.Tree.TreeLineKind.Placeholder);
        Assert.NotNull(tree.Document.FindLine(text!));
        Assert.Same(tree.Document.Lines[0], tree.SelectedLine);
        Click(All<Button>(legend).Single(b => Tip(b, "Stop tracking")));
        Assert.False(legend.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void Style_setters_show_resource_chips_binding_values_and_code_hints()
    {
        // The desktop's start/stop caption style sets Text from a DynamicResource; LabelCompany a brush.
        var caption = new TextBlock { Name = "Caption", Classes = { "LabelCompany" } };
        var button = new Button { Classes = { "StartStopButton" }, Content = new StackPanel { Children = { caption } } };
        // A style setter holding a binding, which the Styles tab must show by its path.
        button.Styles.Add(new Avalonia.Styling.Style(x => Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType<TextBlock>(x), "Caption")) { Setters = { new Avalonia.Styling.Setter(Control.TagProperty, new Avalonia.Data.Binding("Title")) } });
        var dt = Open(button);
        Palette(dt, "Caption"); Press(dt, PhysicalKey.Enter);
        Palette(dt, "Go to Styles"); Press(dt, PhysicalKey.Enter);
        var frames = Find<StylesTab>(dt, _ => true).FramesPanel;
        // The resource chip: its key and the value it resolves to here.
        var chip = Find<Border>(frames, b => (ToolTip.GetTip(b) as string) == "DynamicResource StartTracking\nResolved: Start");
        Assert.True(Says(chip, "StartTracking") && Says(chip, "= Start"));
        // A binding value reads as its path.
        Assert.Contains(All<TextBox>(frames), t => t.Text == "Binding Title");
        // The code hint opens the XAML that declared the brush.
        var code = Card(Find<Button>(frames, b => (b.Content as string) == "</>" && Tip(b, "App.axaml:537")));
        Assert.Contains(All<TextBlock>(code), t => string.Concat(t.Inlines?.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text) ?? [])
            .Contains("<Setter Property=\"Foreground\" Value=\"#FF1E293B\" />"));
    }
}
