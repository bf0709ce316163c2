using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools;
using BelbeTec.Views;

namespace Zaldelin.Tests.DevTools;

/// <summary>
/// Drives the inspector's Session and Variants tabs over the desktop's comment window through real
/// mouse and key input, so the tabs see what a user's input would produce.
/// </summary>
public class SessionTests
{
    /// <summary>The desktop's comment window with the inspector opened over it by F12, on its Session tab.</summary>
    static (ManualInputWindow App, DevToolsWindow Tools, SessionTab Tab) OpenSession(string title)
    {
        var app = new ManualInputWindow { Title = title };
        app.Show();
        // The window must be shown and its queued work run before F12, or the key press has no
        // laid-out window to reach.
        Dispatcher.UIThread.RunJobs();
        app.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        // F12 opens the inspector without returning it; it is read from the private static map of
        // open inspectors, keyed by the app window. Renaming that field makes this line throw.
        var open = (System.Collections.IDictionary)typeof(DevToolsExtensions).GetField("s_openWindows", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var tools = (DevToolsWindow)open[app]!;
        tools.SelectTab("Session");
        Dispatcher.UIThread.RunJobs();
        // Single fails if the Session tab is not in the visual tree or appears twice.
        return (app, tools, tools.GetVisualDescendants().OfType<SessionTab>().Single());
    }

    /// <summary>
    /// A left press and release at the control's centre, in window coordinates. The modifiers go on
    /// both halves, so a Ctrl or Shift click stays one gesture.
    /// </summary>
    static void Click(Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var window = TopLevel.GetTopLevel(control)!;
        // TranslatePoint gives null when the control is not under that window, and .Value then
        // throws.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, modifiers);
        window.MouseUp(at, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// One line per TextBlock, in tree order, with a null Text as an empty line. The mark counts
    /// below rely on each ✓, ✗ or ⌁ being a TextBlock of its own.
    /// </summary>
    static string Texts(Control root) => string.Join("\n", root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    [AvaloniaFact]
    public void Records_input_and_checks_saves_and_opens_again()
    {
        var (app, tools, tab) = OpenSession("Session record");
        var path = Path.Combine(Directory.CreateTempSubdirectory("session").FullName, "take.json");
        try
        {
            Click(tab.RecordButtonForTest);
            Assert.Equal("■  Stop", tab.RecordButtonForTest.Content);
            Click(app.textbox_comment);
            app.KeyTextInput("hello");
            // A shifted character is typed once: as its text, not also as a key press.
            app.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Shift);
            app.KeyTextInput("!");
            app.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Click(app.btn_confirm);
            Assert.True(app.label_error.IsVisible);

            // Ctrl+Shift over the error text selects it in the inspector; Check offers what is true of it.
            var at = app.label_error.TranslatePoint(new Point(5, 5), app)!.Value;
            app.MouseMove(at, RawInputModifiers.Control | RawInputModifiers.Shift);
            Dispatcher.UIThread.RunJobs();
            Click(tab.CheckButtonForTest);
            // The "Text is" entry is saved as check:property; the "exists" entry as check:exists.
            Click(tab.CheckMenuForTest!.Items.OfType<MenuItem>().Single(i => ((string)i.Header!).StartsWith("✓  Text is ")));
            Click(tab.CheckButtonForTest);
            Click(tab.CheckMenuForTest!.Items.OfType<MenuItem>().Single(i => ((string)i.Header!).EndsWith(" exists")));
            Click(tab.RecordButtonForTest);

            tab.PathBoxForTest.Text = path;
            Click(tools.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Save"));
            // Each saved step becomes "kind:detail", where detail is the first of check, text,
            // keys or the target's name, e.g. "type_text:hello!" or "click:btn_confirm".
            var steps = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("steps").EnumerateArray().Select(s =>
                s.GetProperty("kind").GetString() + ":" + (s.TryGetProperty("check", out var c) ? c : s.TryGetProperty("text", out var t) ? t
                    : s.TryGetProperty("keys", out var k) ? k : s.GetProperty("target").GetProperty("name")).GetString());
            // Two checks were picked by hand, yet the saved list ends with two more:
            // no_new_problems and no_binding_errors. "hello" and "!" arrive as one type_text step.
            Assert.Equal(new[] { "click:textbox_comment", "type_text:hello!", "press_key:Return", "click:btn_confirm", "check:property", "check:exists", "check:no_new_problems", "check:no_binding_errors" }, steps);

            // A one-step script is loaded first, so the "8 step(s)" status proves Open replaced it
            // with the file.
            tab.LoadForTest(new SessionScript { Steps = { new SessionStep { Kind = "check", Check = "no_new_problems" } } });
            Click(tools.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Open"));
            Assert.Equal($"Opened 8 step(s) from {path}", tab.StatusForTest);
            Assert.Contains("type \"hello!\" into TextBox #textbox_comment", Texts(tab));
        }
        finally { app.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    /// <summary>Presses Replay at the given pace and pumps the UI until the replay is over (Next pressed when it waits).</summary>
    static (TimeSpan Took, int Nexts) Replay(SessionTab tab, int pace)
    {
        // Pace indices as used here: 0 immediate, 1 as recorded, 2 four times faster, 3 step by
        // step.
        tab.PaceBoxForTest.SelectedIndex = pace;
        var (clock, nexts) = (System.Diagnostics.Stopwatch.StartNew(), 0);
        Click(tab.ReplayButtonForTest);
        // The 20 s cap turns a replay that never ends into a failed assertion below, not a hung
        // test.
        while (tab.ReplayingForTest && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            // At a step-by-step pace, Next is pressed whenever it is shown and enabled, and each
            // press is counted.
            if (tab.NextButtonForTest is { IsVisible: true, IsEnabled: true } next) { Click(next); nexts++; }
            Dispatcher.UIThread.RunJobs();
            // Replay waits on real time, so the loop sleeps rather than only pumping jobs.
            Thread.Sleep(5);
        }
        Assert.False(tab.ReplayingForTest);
        return (clock.Elapsed, nexts);
    }

    [AvaloniaFact]
    public void Replays_marks_each_step_and_stops_at_the_first_divergence()
    {
        var (app, tools, tab) = OpenSession("Session replay");
        var folder = Directory.CreateTempSubdirectory("session").FullName;
        try
        {
            tab.PathBoxForTest.Text = Path.Combine(folder, "take.json");
            var box = ElementSelector.For(app.textbox_comment);
            var confirm = ElementSelector.For(app.btn_confirm);
            var caption = ElementSelector.For(app.btn_confirm.GetVisualDescendants().OfType<TextBlock>().First());
            var error = ElementSelector.For(app.label_error);
            // A later build renamed the box and the button and dropped the caption's words: they are found by anchor and text.
            box.Name = "comment_box"; confirm.Name = "btn_ok"; caption.Text = null;
            var script = new SessionScript
            {
                Steps =
                {
                    new SessionStep { Kind = "click", Target = box, AtMs = 0 },
                    new SessionStep { Kind = "type_text", Target = ElementSelector.For(app.textbox_comment), Text = "hi" },
                    new SessionStep { Kind = "click", Target = confirm, Handled = true },
                    new SessionStep { Kind = "check", Check = "exists", Target = caption },
                    new SessionStep { Kind = "check", Check = "property", Target = error, Property = "IsVisible", Expect = "True" },
                    new SessionStep { Kind = "check", Check = "gone", Target = new ElementSelector { Window = "ManualInputWindow", Type = "Button", Name = "btn_gone" } },
                    new SessionStep { Kind = "check", Check = "property", Target = error, Property = "Text", Expect = "Something else", AtMs = 1200 },
                    new SessionStep { Kind = "check", Check = "no_new_problems" },
                },
            };
            tab.LoadForTest(script);
            var (asRecorded, nexts) = Replay(tab, 1);
            Assert.Equal(0, nexts);
            Assert.Equal("hi", app.textbox_comment.Text);
            Assert.True(app.label_error.IsVisible);
            var rows = Texts(tab);
            // Eight marks in step order, and only the seventh is a cross.
            Assert.Equal("✓✓✓✓✓✓✗✓", string.Concat(rows.Split('\n').Where(l => l is "✓" or "✗" or "⌁")));
            // The renamed box and button account for the two anchor matches.
            Assert.Equal(2, rows.Split('\n').Count(l => l == "by anchor"));
            Assert.Contains("by text", rows);
            Assert.StartsWith("Failed at step 7 of 8: ✓ TextBlock #label_error.Text is Something else — Text is A comment is required., and the session expected Something else.", tab.StatusForTest);
            // The failure screenshot is named after the step number and goes into the script's
            // folder.
            Assert.True(File.Exists(Path.Combine(folder, "session-step-7.png")));
            Assert.Same(app.label_error, ((AvaDevTools.ViewModels.DevToolsViewModel)tools.DataContext!).SelectedElement);
            Assert.True(asRecorded >= TimeSpan.FromMilliseconds(1200), asRecorded.ToString());

            // Immediate and four times faster wait less; step by step runs only as Next is pressed.
            app.textbox_comment.Text = "";
            // Four times faster than 1200 ms is 300 ms, which is the lower bound; the upper bound
            // is the as-recorded time.
            Assert.InRange(Replay(tab, 2).Took, TimeSpan.FromMilliseconds(300), asRecorded);
            Assert.Equal("hi", app.textbox_comment.Text);
            app.textbox_comment.Text = "";
            Assert.True(Replay(tab, 0).Took < TimeSpan.FromMilliseconds(1200));
            app.textbox_comment.Text = "";
            // Seven presses for a run that ends at the failing seventh step.
            Assert.Equal(7, Replay(tab, 3).Nexts);
            Assert.Equal("hi", app.textbox_comment.Text);
            Assert.StartsWith("Failed at step 7 of 8", tab.StatusForTest);
        }
        finally { app.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    /// <summary>Opens the Variants tab over the comment window (with the desktop's languages declared), runs it, and returns what it shows.</summary>
    static (ManualInputWindow App, DevToolsWindow Tools, VariantsTab Tab) OpenVariants(string title)
    {
        // The Session tab from OpenSession is opened and then left for the Variants tab.
        var (app, tools, _) = OpenSession(title);
        tools.SelectTab("Variants");
        Dispatcher.UIThread.RunJobs();
        return (app, tools, tools.GetVisualDescendants().OfType<VariantsTab>().Single());
    }

    static string RunVariants(VariantsTab tab)
    {
        Click(tab.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "▶ Run variants"));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Waits up to 30 s for the "Done — " line. On a timeout it returns whatever is shown, so
        // the caller's Contains fails.
        while (!Texts(tab).Contains("Done — ") && clock.Elapsed < TimeSpan.FromSeconds(30)) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        return Texts(tab);
    }

    /// <summary>
    /// Leaves the inspector on the Problems tab.
    /// </summary>
    static string Problems(DevToolsWindow tools)
    {
        tools.SelectTab("Problems");
        Dispatcher.UIThread.RunJobs();
        return Texts(tools.GetVisualDescendants().OfType<ProblemsTab>().Single());
    }

    [AvaloniaFact]
    public void Variants_tab_runs_each_axis_compares_with_the_baseline_and_puts_everything_back()
    {
        // What the desktop would declare: its two string dictionaries, swapped by LanguageHelper (not "sl" is English, as at its start).
        var options = DevToolsExtensions.CurrentOptions;
        options.Languages.Add("en"); options.Languages.Add("sl");
        options.ApplyLanguage = c => BelbeTec.Helpers.LanguageHelper.Apply(c.TwoLetterISOLanguageName == "sl" ? "sl" : "en");
        var (app, tools, tab) = OpenVariants("Variants");
        try
        {
            app.textbox_comment.Text = "hello";
            var shown = RunVariants(tab);
            foreach (var axis in new[] { "Theme", "Text scale", "Window size", "Text direction", "Language" })
                Assert.Contains(axis + "\n", shown);
            // Three findings: one each for theme, text scale and window size. The two marked ● are
            // the errors.
            Assert.Contains("Done — 3 findings (2 errors), also in Problems under Variants.", shown);
            Assert.DoesNotContain("not run", shown);
            Assert.Contains("Theme · Dark\n— 1 finding\n▲\nText too faint to read\nTextBox \"textbox_comment\"", shown);
            Assert.Contains("Text scale · 200%\n— 1 finding\n●\n4 pieces of text did not get bigger", shown);
            Assert.Contains("Window size · 360 × 640\n— 1 finding\n●\nPushed off the window", shown);
            Assert.Contains("Text direction · Right to left\n— nothing changed for the worse\nLanguage · en\n— nothing changed for the worse\nLanguage · sl\n", shown);
            Assert.Equal(2, tab.GetVisualDescendants().OfType<Image>().Count(i => i.Source is not null));
            Assert.Contains("at Window size · 360 × 640: pushed outside the window", Problems(tools));

            // Everything the run changed is back.
            Dispatcher.UIThread.RunJobs();
            // The run resized the window and must leave it at 500 × 230 again.
            Assert.Equal(new Size(500, 230), app.Bounds.Size);
            Assert.Equal((14d, FlowDirection.LeftToRight, "Light", "A comment is required."),
                (app.FontSize, app.FlowDirection, app.ActualThemeVariant.ToString(), app.label_error.Text));
        }
        finally { options.Languages.Clear(); options.ApplyLanguage = null; app.Close(); Dispatcher.UIThread.RunJobs(); }
    }

    /// <summary>A host's own axis: the comment window's labels drawn in a muted ink.</summary>
    sealed class LabelInkAxis : AvaDevTools.Variants.VariantAxis
    {
        public override string Id => "ink";
        public override string Name => "Label ink";
        public override string Varies => "the colour labels are drawn in";
        /// <summary>
        /// The single suggested choice builds a fresh Muted each time it is taken.
        /// </summary>
        public override IReadOnlyList<AvaDevTools.Variants.VariantChoice> Suggested { get; } = [new("muted", "Muted", () => new Muted())];

        public sealed class Muted : AvaDevTools.Variants.Variant
        {
            public override string Axis => "Label ink";
            public override string Label => "Muted";
            public override bool TryApply(IReadOnlyList<TopLevel> roots, AvaDevTools.Variants.RestoreLedger ledger, out string refusal)
            {
                // An empty refusal with true means the variant applied.
                refusal = "";
                foreach (var label in roots.SelectMany(r => r.GetVisualDescendants()).OfType<TextBlock>().Where(t => t.Classes.Contains("LabelComment")))
                    ledger.Set(label, TextBlock.ForegroundProperty, Brushes.WhiteSmoke);
                return true;
            }
        }
    }

    [AvaloniaFact]
    public void A_custom_axis_from_the_options_is_offered_and_run_like_the_others()
    {
        var options = DevToolsExtensions.CurrentOptions;
        var axis = new LabelInkAxis();
        // ExtraAxes is shared like Languages and is removed in finally.
        options.ExtraAxes.Add(axis);
        var (app, tools, tab) = OpenVariants("Variants custom");
        try
        {
            var label = app.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Classes.Contains("LabelComment"));
            var ink = label.Foreground;
            // The built-in axes start ticked; one click each unticks four of them, so the finding
            // count is the custom axis's own.
            foreach (var builtIn in tab.GetVisualDescendants().OfType<CheckBox>().Where(c => c.Content is "Theme" or "Text scale" or "Window size" or "Text direction"))
                Click(builtIn);
            var shown = RunVariants(tab);
            Assert.Contains("Label ink\nMuted\n", shown);
            Assert.Contains("Done — 1 finding (0 errors), also in Problems under Variants.", shown);
            Assert.Contains("Label ink · Muted\n— 1 finding\n▲\nText too faint to read\nTextBlock “Enter a comment”", shown);
            Assert.Single(tab.GetVisualDescendants().OfType<Image>(), i => i.Source is not null);
            Assert.Contains("at Label ink · Muted: the text and the colour behind it are too close here", Problems(tools));
            Assert.Same(ink, label.Foreground);
        }
        finally { options.ExtraAxes.Remove(axis); app.Close(); Dispatcher.UIThread.RunJobs(); }
    }
}
