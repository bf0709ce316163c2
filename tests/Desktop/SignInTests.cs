using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.UserControls;
using BelbeTec.ViewModels;
using BelbeTec.Views;

namespace Zaldelin.Tests.Desktop;

public class SignInTests
{
    internal static async Task<MainWindow> Start(bool untilAScreenShows = true)
    {
        // Drops the view model of the previous window so the new one starts fresh.
        ViewModelHelper.ViewModel?.Dispose();
        ViewModelHelper.ViewModel = null;
        var window = new MainWindow();
        // Set before Show so the lifetime knows the window from the start.
        Desk.UseAsMainWindow(window);
        window.Show();
        if (untilAScreenShows) await Desk.Until(() => window.vm.CurrentViewModel is not null);
        return window;
    }

    internal static void Close(MainWindow window)
    {
        window.TrueClose = true;
        window.Close();
    }

    /// <summary>
    /// The Login screen's web view is pointed at the page; the test fills it in as a user would.
    /// </summary>
    internal static async Task<MainWindow> SignInThroughLoginScreen(string email)
    {
        await Desk.SignOut();
        var window = await Start();
        Login login = null!;
        // An http source means the sign-in page is loaded and its address can be posted back.
        await Desk.Until(() => (login = window.GetVisualDescendants().OfType<Login>().FirstOrDefault()!)?.webView.Source?.Scheme == "http");
        Desk.FillSignInPage(login.webView.Source!, email, "Ana", "Novak");
        await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel);
        return window;
    }

    [AvaloniaFact]
    public async Task FirstStartSignsInThroughThePageAndCreatesTheUser()
    {
        var window = await SignInThroughLoginScreen("first@example.com");
        await Desk.Until(() => window.GetVisualDescendants().OfType<Profil>().Any());
        Assert.Equal("Ana Novak", window.GetVisualDescendants().OfType<Profil>().Single().label_user.Text);
        var saved = await DaemonIpcClient.GetLoggedUserInfo();
        Assert.Equal(("first@example.com", 1), (saved!.Email, saved.AutoLogin));
        Close(window);
    }

    [AvaloniaFact]
    public async Task NextStartRestoresTheSignInWithServerSettingsThenLogOutAsksAgain()
    {
        Close(await SignInThroughLoginScreen("restore@example.com"));
        using (var http = new HttpClient())
            await http.PostAsync(Services.ServerUrl + "/api/Settings", JsonContent.Create(new Zaldelin.Shared.Models.SettingReq { userEmail = "restore@example.com", logTimeIntervalFilter = 60, autoStart = false }));

        var window = await Start();
        await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel);
        Assert.Equal("restore@example.com", AuthController.LoginUser.Email);
        Assert.Equal(60, ConfigController.MinTimeDurationDisplay);

        Profil profil = null!;
        await Desk.Until(() => (profil = window.GetVisualDescendants().OfType<Profil>().FirstOrDefault()!) is not null);
        profil.btn_logoff.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Desk.Until(() => window.vm.CurrentViewModel is LoginViewModel);
        // Waits up to 50 × 50 ms = 2.5 s for the daemon to drop the user, without failing if it
        // does not.
        for (var i = 0; i < 50 && (await DaemonIpcClient.GetLoggedUserInfo())?.Email is not null; i++)
            await Task.Delay(50);
        Close(window);

        window = await Start();
        // Start already waited for a first screen, and it must be the login one.
        Assert.IsType<LoginViewModel>(window.vm.CurrentViewModel);
        Close(window);
    }

    [AvaloniaFact]
    public async Task FailedSignInClearsTheSpinnerAndRetryWorks()
    {
        await Desk.SignOut();
        var authority = Environment.GetEnvironmentVariable("ZALDELIN_AUTH_URL");
        // A free port has no listener, so the first attempt fails. The real address is put back
        // before the retry.
        Environment.SetEnvironmentVariable("ZALDELIN_AUTH_URL", $"http://127.0.0.1:{Services.FreePort()}");
        try
        {
            var window = await Start();
            Login login = null!;
            await Desk.Until(() => (login = window.GetVisualDescendants().OfType<Login>().FirstOrDefault()!) is not null && login.vm?.IsLoading == false);
            Assert.True(login.btn_login_keycloak.IsVisible && login.btn_login_keycloak.IsEnabled);

            Environment.SetEnvironmentVariable("ZALDELIN_AUTH_URL", authority);
            login.btn_login_keycloak.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Desk.Until(() => login.webView.Source?.Scheme == "http");
            // The spinner stays on while the page is open and clears only on failure.
            Assert.True(login.vm.IsLoading);
            Desk.FillSignInPage(login.webView.Source!, "retry@example.com", "Re", "Try");
            await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel);
            Close(window);
        }
        finally
        {
            // Restored even on failure; a null original removes the variable.
            Environment.SetEnvironmentVariable("ZALDELIN_AUTH_URL", authority);
        }
    }
}
