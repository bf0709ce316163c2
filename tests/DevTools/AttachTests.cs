using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace Zaldelin.Tests.DevTools;

public class AttachTests
{
    /// <summary>The desktop runs under the classic desktop lifetime; the headless session has none, so a
    /// test that needs the app's window list gives it one for its own span.</summary>
    private static IDisposable DesktopLifetime()
    {
        var life = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnLastWindowClose };
        typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(life, null);
        var field = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        field.SetValue(Application.Current, life);
        return new Restore(() => { field.SetValue(Application.Current, null); life.Dispose(); });
    }

    private sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    private static string TreeText(DevToolsWindow devTools)
    {
        var view = devTools.GetVisualDescendants().OfType<TreeEditorView>().Single();
        return string.Join("\n", view.Document!.Lines.Select(l => new string(' ', l.Depth * 2) + string.Concat(l.Segments.Select(s => s.Text))));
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
        timer.KeyPressQwerty(PhysicalKey.F12, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(devTools, Assert.Single(Inspectors()));
        Assert.Equal(1, raised);
        Assert.Same(timer, view.SelectedElement);

        var closed = false;
        devTools.Closed += (_, _) => closed = true;
        card.Close();
        Dispatcher.UIThread.RunJobs();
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
        timer.AttachAvaDevTools(perWindow);

        DevToolsExtensions.Open(card, perWindow);
        Dispatcher.UIThread.RunJobs();
        var forCard = Assert.Single(Inspectors());
        Assert.StartsWith("<CardWindow", TreeText(forCard));
        var raised = 0;
        forCard.Activated += (_, _) => raised++;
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
        Assert.Equal([forTimer], Inspectors());
        timer.Close();
        Assert.Empty(Inspectors());
    }
}
