using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.UserControls;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using static Zaldelin.Tests.Desktop.DashboardTests;

namespace Zaldelin.Tests.Desktop;

public class SettingsTests
{
    private static async Task<Settings> OpenSettings(Avalonia.Controls.Window window)
    {
        // Loops until the view holds both selections, so callers never see an unfilled view.
        await Desk.Until(() => window.GetVisualDescendants().OfType<Profil>().Any());
        Click(Find<Profil>(window).btn_settings);
        Settings settings = null!;
        await Desk.Until(() => (settings = window.GetVisualDescendants().OfType<Settings>().FirstOrDefault()!) is not null
            && settings.combobox_time.SelectedIndex >= 0 && settings.combobox_hotKeyKey.SelectedIndex >= 0);
        return settings;
    }

    private static async Task Save(Avalonia.Controls.Window window, Settings settings)
    {
        Click(settings.btn_confirm);
        // Saving leads back to the dashboard; later steps rely on that view.
        await Desk.Until(() => ((MainWindow)window).vm.CurrentViewModel is DashboardViewModel);
    }

    [AvaloniaFact]
    public async Task SettingsShowSaveReturnAndSurviveARestartWithTheListFiltered()
    {
        var (window, vm) = await Dashboard("settings@example.com");
        // Set straight in the daemon's database before settings open. The asserts below tie index
        // 2 to 30 and index 3 to 60.
        Desk.Execute("UPDATE Users SET MinTimeDurationDisplay = 30 WHERE Email = 'settings@example.com'");
        // With a 60 s minimum, the 20 s call is hidden and only the 75 s one stays listed.
        foreach (var (text, seconds) in new[] { ("short", 20), ("long", 75) })
            await Zaldelin.Tests.Desktop.Desk.InsertCall(text, seconds);
        var settings = await OpenSettings(window);
        Assert.Equal(2, settings.combobox_time.SelectedIndex);
        Assert.Equal(ConfigController.ShowNotificationToday, settings.cbx_notificationToday.IsChecked);

        settings.combobox_time.SelectedIndex = 3;
        settings.cbx_notificationToday.IsChecked = false;
        await Save(window, settings);
        await Desk.Until(() => vm.ProcessStatus == LanguageHelper.Get("SettingsHaveBeenSuccessfullySaved", "?"));
        await Desk.Until(() => vm.DailyListOfEvents.Select(e => e.WindowName).SequenceEqual(new[] { "long" }));
        Assert.Equal(60L, Desk.Scalar<long>("SELECT MinTimeDurationDisplay FROM Users WHERE Email = 'settings@example.com'"));
        SignInTests.Close(window);

        // A new window reads its settings back from the daemon, which proves they were stored.
        window = await SignInTests.Start();
        await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel);
        Assert.Equal((60, false), (ConfigController.MinTimeDurationDisplay, ConfigController.ShowNotificationToday));
        settings = await OpenSettings(window);
        Assert.Equal((3, false), (settings.combobox_time.SelectedIndex, settings.cbx_notificationToday.IsChecked));
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task LanguageSwitchesEveryTextAtOnceAndIsKept()
    {
        var (window, vm) = await Dashboard("jezik@example.com");
        var settings = await OpenSettings(window);
        var title = settings.btn_confirm;
        Assert.Equal("Save and close", title.Content);
        try
        {
            settings.combobox_language.SelectedItem = settings.sl;
            Assert.Equal("sl", LanguageHelper.CurrentLanguage);
            Assert.NotEqual("Save and close", title.Content);
            Assert.Equal(LanguageHelper.Get("SaveClose", "?"), title.Content);
            // A window opened after the switch must also come up in the new language.
            var card = new CardWindow();
            card.Show();
            Assert.Equal(LanguageHelper.Get("CloseWindow", "?"), card.btn_close.Content);
            Assert.NotEqual("Close", card.btn_close.Content);
            card.Close();
            // The language is stored in the daemon in the background, so it is polled for.
            await Desk.Until(() => Desk.Scalar<string>("SELECT Language FROM Users WHERE Email = 'jezik@example.com'") == "sl");
        }
        finally
        {
            // Switches back to English even on failure, since other tests compare English texts.
            settings.combobox_language.SelectedItem = settings.en;
        }
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task AutostartAddsAndRemovesTheLoginEntry()
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;
        var entry = Path.Combine(config, "autostart", "zaldelin-desktop.desktop");
        // A fresh account has no autostart folder: signing in turns the absent entry off, quietly.
        if (Directory.Exists(Path.GetDirectoryName(entry))) Directory.Delete(Path.GetDirectoryName(entry)!, true);
        var failures = new List<Exception>();
        // First-chance events also show exceptions the program catches itself; only those about
        // the entry file count. The handler is removed right after sign-in.
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> record =
            (_, e) => { if (e.Exception.Message.Contains("zaldelin-desktop.desktop")) failures.Add(e.Exception); };
        AppDomain.CurrentDomain.FirstChanceException += record;
        var (window, _) = await Dashboard("autostart@example.com");
        AppDomain.CurrentDomain.FirstChanceException -= record;
        Assert.Empty(failures);
        var settings = await OpenSettings(window);
        settings.cbx_autoStart.IsChecked = true;
        await Save(window, settings);
        // The entry starts the program with --autostart, the flag AutostartLaunch handles.
        Assert.Contains("--autostart", File.ReadAllText(entry));

        settings = await OpenSettings(window);
        settings.cbx_autoStart.IsChecked = false;
        await Save(window, settings);
        Assert.False(File.Exists(entry));
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task CommentHotkeyCanBeTurnedOffAndChanged()
    {
        var (window, _) = await Dashboard("hotkey@example.com");
        var opened = Desk.Capture<ManualInputWindow>();
        async Task<bool> Opens(string chord)
        {
            // The count is taken before the key press, so only a window opened by this chord
            // counts.
            var before = opened.Count;
            // Gives a hotkey registered by the save time to take effect before the press.
            await Task.Delay(300);
            System.Diagnostics.Process.Start("xdotool", $"key {chord}")!.WaitForExit();
            // No window within 2.5 s means the chord is not bound.
            try { await Desk.Until(() => opened.Count > before, 2500); }
            catch (TimeoutException) { return false; }
            // Closed so the next press has to open a new window.
            opened[^1].Close();
            return true;
        }

        var settings = await OpenSettings(window);
        settings.cbx_hotKey.IsChecked = true;
        await Save(window, settings);
        Assert.True(await Opens("ctrl+alt+F12"));

        settings = await OpenSettings(window);
        settings.cbx_hotKey.IsChecked = false;
        await Save(window, settings);
        Assert.False(await Opens("ctrl+alt+F12"));

        settings = await OpenSettings(window);
        settings.cbx_hotKey.IsChecked = true;
        // IndexOf gives -1 if the option is absent, which would leave nothing selected.
        settings.combobox_hotKeyModifiers.SelectedIndex = HotKeyHelper.ModifierOptions.ToList().IndexOf(Zaldelin.Shared.Models.HotKeyModifiers.Ctrl | Zaldelin.Shared.Models.HotKeyModifiers.Shift);
        settings.combobox_hotKeyKey.SelectedIndex = HotKeyHelper.KeyOptions.ToList().FindIndex(k => k.KeyCode == "VcF9");
        await Save(window, settings);
        Assert.True(await Opens("ctrl+shift+F9"));
        // Changing the chord must also release the old one.
        Assert.False(await Opens("ctrl+alt+F12"));
        // Unset so the key hook does not outlast this test.
        KeyboardHotKeyConfig.UnsetHotKey();
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task RemindersFollowTheNotificationSettingsAndNotificationsFallBackToTheToast()
    {
        var (window, vm) = await Dashboard("remind@example.com");
        var toasts = Desk.Capture<CustomToastNotification>();
        (ConfigController.ShowNotificationToday, ConfigController.ShowNotificationNotEnteredData) = (true, true);
        ReminderService.Remind();
        await Desk.Until(() => toasts.Count == 2);
        Assert.Contains(toasts, t => t.txtBox_text.Text == LanguageHelper.Get("ReminderNoData", "?"));

        (ConfigController.ShowNotificationToday, ConfigController.ShowNotificationNotEnteredData) = (false, false);
        ReminderService.Remind();
        // Nothing can be waited for when no toast should appear, so a fixed pause is used.
        await Task.Delay(300);
        Assert.Equal(2, toasts.Count);

        await NativeNotificationService.ShowAsync(new BelbeTec.Models.NativeNotification { Title = "T", Body = "B" });
        // A native notification goes through notify-send when it is on PATH; otherwise it shows as
        // a third toast.
        await Desk.Until(() => toasts.Count == 3 || HasNotifySend());
        foreach (var toast in toasts) toast.Close();
        SignInTests.Close(window);
    }

    private static bool HasNotifySend() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "notify-send")));

    [AvaloniaFact]
    public async Task CardShowsTheVersionAndMinimizeHidesLikeMinimising()
    {
        var (window, _) = await Dashboard("card@example.com");
        var cards = Desk.Capture<CardWindow>();
        Click(Find<Profil>(window).btn_card);
        await Desk.Until(() => cards.Count == 1);
        Assert.Equal(Zaldelin.Shared.AppInfo.Version, cards[0].label_version.Text);
        cards[0].Close();

        Click(Find<Profil>(window).btn_minimize);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        // The window hides only where the tray can hold it.
        Assert.Equal(TrayAvailability.CanHideToTray(), !window.IsVisible);
        SignInTests.Close(window);
    }
}
