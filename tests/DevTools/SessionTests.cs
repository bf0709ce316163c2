using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools;
using BelbeTec.Views;

namespace Zaldelin.Tests.DevTools;

public class SessionTests
{
    /// <summary>The desktop's comment window with the inspector opened over it by F12, on its Session tab.</summary>
    static (ManualInputWindow App, DevToolsWindow Tools, SessionTab Tab) OpenSession(string title)
    {
        var app = new ManualInputWindow { Title = title };
        app.Show();
        Dispatcher.UIThread.RunJobs();
        app.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        var open = (System.Collections.IDictionary)typeof(DevToolsExtensions).GetField("s_openWindows", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var tools = (DevToolsWindow)open[app]!;
        tools.SelectTab("Session");
        Dispatcher.UIThread.RunJobs();
        return (app, tools, tools.GetVisualDescendants().OfType<SessionTab>().Single());
    }

    static void Click(Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var window = TopLevel.GetTopLevel(control)!;
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, modifiers);
        window.MouseUp(at, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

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
            app.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Click(app.btn_confirm);
            Assert.True(app.label_error.IsVisible);

            // Ctrl+Shift over the error text selects it in the inspector; Check offers what is true of it.
            var at = app.label_error.TranslatePoint(new Point(5, 5), app)!.Value;
            app.MouseMove(at, RawInputModifiers.Control | RawInputModifiers.Shift);
            Dispatcher.UIThread.RunJobs();
            Click(tab.CheckButtonForTest);
            Click(tab.CheckMenuForTest!.Items.OfType<MenuItem>().Single(i => ((string)i.Header!).StartsWith("✓  Text is ")));
            Click(tab.CheckButtonForTest);
            Click(tab.CheckMenuForTest!.Items.OfType<MenuItem>().Single(i => ((string)i.Header!).EndsWith(" exists")));
            Click(tab.RecordButtonForTest);

            tab.PathBoxForTest.Text = path;
            Click(tools.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Save"));
            Assert.True(File.Exists(path), tab.StatusForTest + "|" + Texts(tab));
            var steps = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("steps").EnumerateArray()
                .Select(s => s.GetProperty("kind").GetString() + ":" + (s.TryGetProperty("check", out var c) ? c.GetString() : s.TryGetProperty("text", out var t) ? t.GetString() : s.TryGetProperty("keys", out var k) ? k.GetString() : s.GetProperty("target").GetProperty("name").GetString()))
                .ToList();
            Assert.Equal(new[] { "click:textbox_comment", "type_text:hello", "press_key:Return", "click:btn_confirm", "check:property", "check:exists", "check:no_new_problems", "check:no_binding_errors" }, steps);

            tab.LoadForTest(new SessionScript { Steps = { new SessionStep { Kind = "check", Check = "no_new_problems" } } });
            Click(tools.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Open"));
            Assert.Equal($"Opened 8 step(s) from {path}", tab.StatusForTest);
            Assert.Contains("type \"hello\" into TextBox #textbox_comment", Texts(tab));
        }
        finally { app.Close(); Dispatcher.UIThread.RunJobs(); }
    }
}
