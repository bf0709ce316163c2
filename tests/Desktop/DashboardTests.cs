using System.Diagnostics;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.UserControls;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using Zaldelin.Shared.Models;

namespace Zaldelin.Tests.Desktop;

public class DashboardTests
{
    /// <summary>
    /// A signed-in user with nothing recorded today, on the dashboard.
    /// </summary>
    internal static async Task<(MainWindow Window, DashboardViewModel Vm)> Dashboard(string email)
    {
        await Desk.SignOut();
        Assert.True(await Desk.SignIn(email));
        Desk.Execute("DELETE FROM WorkLogs");
        var window = await SignInTests.Start();
        await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel && window.GetVisualDescendants().OfType<Header>().Any());
        return (window, (DashboardViewModel)window.vm.CurrentViewModel);
    }

    internal static T Find<T>(Avalonia.Controls.Window window) where T : Control => window.GetVisualDescendants().OfType<T>().First();

    internal static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    private static Task Insert(string text, DateTime start, int seconds, bool phone = false) =>
        DaemonIpcClient.InsertManualLogAsync(new Zaldelin.Shared.Models.Window
        {
            ProcessName = phone ? "Phone" : "Comment", WindowName = text, StartTracking = start,
            StopTracking = start.AddSeconds(seconds), Duration = seconds, Icon = ConfigController.DefaultIcon,
        }, !phone, phone);

    [AvaloniaFact]
    public async Task TimerShowsTheDayAndFollowsNewEntries()
    {
        var (window, vm) = await Dashboard("timer@example.com");
        Assert.Equal("- - : - -", vm.DayStart);
        var start = DateTime.Now.AddHours(-2);
        await Insert("call", start, 600, phone: true);

        await Desk.Until(() => vm.DayStart == start.ToShortTimeString());
        Assert.Equal(start.AddSeconds(600).ToShortTimeString(), vm.DayStop);
        await Desk.Until(() => vm.Duration == "02:00");
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task ActivitiesListEveryEntrySortsAndShowsNoDataWhenEmpty()
    {
        var (window, vm) = await Dashboard("list@example.com");
        var list = Find<TrackedActivities>(window);
        Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == LanguageHelper.Get("NoDataForToday", "") && t.IsEffectivelyVisible);

        await Insert("b-call", DateTime.Now.AddMinutes(-30), 90, phone: true);
        await Insert("a-call", DateTime.Now.AddMinutes(-20), 30, phone: true);
        await vm.UpdateActivitiesContent(false);
        await Desk.Until(() => list.dgSimple.ItemsSource is IEnumerable<DeamonLog> rows && rows.Count() == 2);
        Assert.Equal(new[] { "b-call", "a-call" }, vm.DailyListOfEvents.Select(e => e.WindowName));
        Assert.Equal(new[] { 90, 30 }, vm.DailyListOfEvents.Select(e => e.TimeInterval));

        // A click on the Duration header sorts by it.
        var header = list.dgSimple.GetVisualDescendants().OfType<DataGridColumnHeader>()
            .Where(h => h.Bounds.Width > 0).OrderBy(h => h.TranslatePoint(default, window)!.Value.X).ElementAt(4);
        var point = header.TranslatePoint(new Avalonia.Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.Equal(new[] { 30, 90 }, list.dgSimple.CollectionView.Cast<DeamonLog>().Select(e => e.TimeInterval));
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task HeaderStartStopFlipsTheDaemonsTracking()
    {
        var (window, vm) = await Dashboard("tracking@example.com");
        var header = Find<Header>(window);
        var before = DaemonIpcClient.IsTracking;
        Click(header.btn_start_stop);
        await Desk.Until(() => vm.TrackingActive == !before);
        Assert.Equal(!before, header.btn_start_stop.Classes.Contains("StartStopButtonRunning"));
        Click(header.btn_start_stop);
        await Desk.Until(() => vm.TrackingActive == before);
        Assert.Equal(before ? "Tracking" : "Idle", await DaemonIpcClient.GetStatusAsync());
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task CommentsFromHeaderTrayAndHotkeyAreStoredAndEmptyOnesAreRefused()
    {
        var (window, vm) = await Dashboard("comment@example.com");
        var opened = Desk.Capture<ManualInputWindow>();

        Click(Find<Header>(window).btn_comment);
        await Desk.Until(() => opened.Count == 1);
        Click(opened[0].btn_confirm);
        Assert.True(opened[0].label_error.IsVisible);
        Assert.Equal(0, Desk.Scalar<long>("SELECT COUNT(*) FROM WorkLogs"));
        opened[0].textbox_comment.Text = "from header";
        Click(opened[0].btn_confirm);
        await Desk.Until(() => Desk.Scalar<long>("SELECT COUNT(*) FROM WorkLogs WHERE IsComment = 1 AND WindowName = 'from header'") == 1);
        await Desk.Until(() => vm.ProcessStatus == LanguageHelper.Get("TheCommentWasSuccessfullyEntered", "?") && !KeyboardHotKeyConfig.IsOpen);
        Assert.Contains(vm.DailyListOfEvents, e => e.WindowName == "from header");

        typeof(MainWindow).GetMethod("ManualInput_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, null);
        await Desk.Until(() => opened.Count == 2);
        opened[1].textbox_comment.Text = "from tray";
        Click(opened[1].btn_confirm);
        await Desk.Until(() => Desk.Scalar<long>("SELECT COUNT(*) FROM WorkLogs WHERE IsComment = 1 AND WindowName = 'from tray'") == 1 && !KeyboardHotKeyConfig.IsOpen);

        ConfigController.UseHotKeyForComment = true;
        KeyboardHotKeyConfig.SetHotKey();
        try
        {
            await Task.Delay(300);
            System.Diagnostics.Process.Start("xdotool", "key ctrl+alt+F12")!.WaitForExit();
            await Desk.Until(() => opened.Count == 3, 5000);
        }
        finally
        {
            KeyboardHotKeyConfig.UnsetHotKey();
            ConfigController.UseHotKeyForComment = false;
        }
        opened[2].Close();
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task PhoneCallCountsThenStoresTheCountedDuration()
    {
        var (window, vm) = await Dashboard("phone@example.com");
        var opened = Desk.Capture<ManualInputWindow>();
        var phone = Find<Header>(window).btn_comment_phone;
        phone.Command!.Execute(null);
        Assert.True(vm.PhoneCall);
        await Desk.Until(() => vm.PhoneCallDuration == "00:02");
        vm.PhoneCallDuration = "59:59";
        await Desk.Until(() => vm.PhoneCallDuration == "60:00");

        phone.Command.Execute(null);
        await Desk.Until(() => opened.Count == 1);
        opened[0].textbox_comment.Text = "client call";
        Click(opened[0].btn_confirm);
        await Desk.Until(() => !vm.PhoneCall);
        Assert.InRange(Desk.Scalar<long>("SELECT TimeInterval FROM WorkLogs WHERE IsPhoneCall = 1 AND WindowName = 'client call'"), 3600, 3601);
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task EncryptionPasswordNeedsTwoMatchingEntriesThenUnlocksAndLocksTheList()
    {
        var (window, vm) = await Dashboard("secret@example.com");
        Desk.Execute("UPDATE Users SET EncryptionKey = NULL");
        AuthController.LoginUser.EncryptionKey = null;
        var passwords = Desk.Capture<PasswordWindow>();
        var profil = Find<Profil>(window);
        Click(profil.btn_set_password);
        await Desk.Until(() => passwords.Count == 1);
        (passwords[0].textbox_password.Text, passwords[0].textbox_password2.Text) = ("secret", "secrets");
        Click(passwords[0].btn_confirm);
        Assert.True(passwords[0].label_change_password_error.IsVisible);
        passwords[0].textbox_password2.Text = "secret";
        Click(passwords[0].btn_confirm);
        await Desk.Until(() => Desk.Scalar<string>("SELECT EncryptionKey FROM Users WHERE Email = 'secret@example.com'") == EncryptionController.EncryptKey("secret"));

        await DaemonIpcClient.InsertManualLogAsync(new Zaldelin.Shared.Models.Window { ProcessName = "Comment", WindowName = "private note", Icon = ConfigController.DefaultIcon, StartTracking = DateTime.Now, StopTracking = DateTime.Now }, true, false);
        await vm.UpdateActivitiesContent(true);
        await Desk.Until(() => vm.DailyListOfEvents.Count == 1);
        Assert.True(vm.LockContent && vm.LockContentBlur > 0);
        Assert.NotEqual("private note", vm.DailyListOfEvents[0].WindowName);

        var activities = Find<Activities>(window);
        Click(activities.btn_enter_password);
        activities.textBox_password.Text = "secret";
        Click(activities.btn_continue);
        await Desk.Until(() => !vm.LockContent);
        Assert.Equal("private note", vm.DailyListOfEvents[0].WindowName);

        Find<TrackedActivities>(window).btn_lock_content.Command!.Execute(null);
        Assert.True(vm.LockContent && vm.LockContentBlur > 0);
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task SyncNowSendsTheEntriesAndSaysWhenTheServerIsDown()
    {
        var (window, vm) = await Dashboard("sync@example.com");
        await Insert("synced call", DateTime.Now.AddMinutes(-5), 60, phone: true);
        var profil = Find<Profil>(window);
        Click(profil.btn_manual_data_synchronization);
        await Desk.Until(() => vm.ProcessStatus == LanguageHelper.Get("DataHasBeenSuccessfullySynchronized", "?"));
        using (var http = new HttpClient())
            Assert.Contains("synced call", await http.GetStringAsync(Services.ServerUrl + "/api/Activity"));

        Services.Server!.Kill();
        Services.Server.WaitForExit();
        try
        {
            Click(profil.btn_manual_data_synchronization);
            await Desk.Until(() => vm.ProcessStatus == LanguageHelper.Get("DataSynchronizationFailed", "?"));
        }
        finally
        {
            await Services.RestartServerAsync();
        }
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task DaemonDownShowsTheBannerAndANotificationAndRestartBringsItBack()
    {
        var (window, vm) = await Dashboard("down@example.com");
        var toasts = Desk.Capture<CustomToastNotification>();
        Services.Daemon!.Kill();
        await Desk.Until(() => !vm.TrackingAvailable, 12000);
        var banner = window.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("DaemonNotAvailableNotification"));
        Assert.True(banner.IsEffectivelyVisible);
        await Desk.Until(() => toasts.Count > 0);

        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Services.DaemonData);
        try
        {
            Click(banner.GetVisualDescendants().OfType<Button>().Single());
            await Desk.Until(() => vm.TrackingAvailable, 12000);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
        Assert.False(banner.IsEffectivelyVisible);
        SignInTests.Close(window);
    }
}
