using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Threading;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using Microsoft.Data.Sqlite;
using Zaldelin.Shared.Models;

namespace Zaldelin.Tests.Desktop;

/// <summary>
/// What the desktop tests share: waiting on the UI thread, signing in through the program's own
/// sign-in with the stand-in's page filled in as a user would, and reading the daemon's database.
/// </summary>
internal static class Desk
{
    public static async Task Until(Func<bool> done, int timeoutMs = 30000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Dispatcher.UIThread.RunJobs();
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Posts the authorize page's form as a user filling it in; the redirect reaches the program's
    /// loopback listener.
    /// </summary>
    public static void FillSignInPage(Uri start, string email, string first, string last)
    {
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            var fields = System.Web.HttpUtility.ParseQueryString(start.Query);
            var form = fields.AllKeys.ToDictionary(k => k!, k => fields[k]!);
            form["email"] = email;
            form["given_name"] = first;
            form["family_name"] = last;
            await http.PostAsync(new Uri(start, "authorize"), new FormUrlEncodedContent(form));
        });
    }

    public static async Task<bool> SignIn(string email, string first = "Ana", string last = "Novak") =>
        await AuthController.LoginWithKeycloak(new KeycloakBrowser(uri => FillSignInPage(uri, email, first, last)));

    /// <summary>
    /// Nobody signed in: auto-login off for every user, as after a log-out.
    /// </summary>
    public static async Task SignOut()
    {
        while (await DaemonIpcClient.GetLoggedUserInfo() is { Email: not null } user)
        {
            DaemonIpcClient.PatchUserAutoLog(new IPCUserLogRequest { UserId = user.Id, AutoLog = 0 });
            await Task.Delay(100);
        }
        AuthController.LoginUser = new User();
    }

    /// <summary>
    /// Windows of type T as they open.
    /// </summary>
    public static List<T> Capture<T>() where T : Avalonia.Controls.Window
    {
        var opened = new List<T>();
        Avalonia.Controls.Control.LoadedEvent.AddClassHandler<T>((w, _) => { if (!opened.Contains(w)) opened.Add(w); });
        return opened;
    }

    /// <summary>
    /// The program's main window, as the desktop lifetime knows it. The headless platform has no
    /// lifetime, so the test sets one up.
    /// </summary>
    public static void UseAsMainWindow(Avalonia.Controls.Window window)
    {
        var app = Avalonia.Application.Current!;
        if (app.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime = new() { ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown };
            typeof(Avalonia.Application).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Single(f => f.FieldType == typeof(Avalonia.Controls.ApplicationLifetimes.IApplicationLifetime)).SetValue(app, lifetime);
        }
        lifetime.MainWindow = window;
    }

    public static Task InsertCall(string text, int seconds) =>
        DaemonIpcClient.InsertManualLogAsync(new Zaldelin.Shared.Models.Window
        {
            ProcessName = "Phone", WindowName = text, StartTracking = DateTime.Now.AddSeconds(-seconds),
            StopTracking = DateTime.Now, Duration = seconds, Icon = ConfigController.DefaultIcon,
        }, false, true);

    public static void Execute(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Services.DaemonDatabase}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public static T? Scalar<T>(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Services.DaemonDatabase}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? default : (T)Convert.ChangeType(value, typeof(T));
    }
}
