using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BelbeTec.Views;

namespace BelbeTec.Controllers;

/// <summary>
/// Asks for the latest version every hour and offers one that is new, not skipped and not
/// offered before in this run.
/// </summary>
public static class UpdateCheckService
{
    public static TimeSpan Interval { get; set; } = TimeSpan.FromHours(1);

    private static DispatcherTimer? _timer;
    private static string? _offered;

    public static void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = Interval };
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    internal static async Task CheckAsync()
    {
        var latest = await UpdateController.GetLatestAsync(true);
        // An empty VersionInfo is the daemon's failure answer. _offered stops the same version
        // being offered twice in one run.
        if (!latest.UpdateAvalable || latest.VersionInfo.Length == 0 || latest.VersionInfo == _offered)
            return;
        // A version the user skipped is passed over unless the update is mandatory.
        if (!latest.ForceUpdate && latest.VersionInfo == AuthController.LoginUser.LastSkipVersion)
            return;
        // This is set before the window opens, so a tick during an open dialog finds the version
        // already offered.
        _offered = latest.VersionInfo;
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        Window window = latest.ForceUpdate ? new UpdateMandatoryWindow() : new UpdateAvailableWindow();
        // The update window is modal only over a visible main window; when the main window is
        // hidden it opens on its own.
        if (owner is { IsVisible: true })
            await window.ShowDialog(owner);
        else
            window.Show();
    }
}
