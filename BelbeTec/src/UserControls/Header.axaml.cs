/*
 * Code-behind for the dashboard header bar. On Linux it hides the accessibility-settings button,
 * and it binds the accessibility banner's text and tooltip to resources picked by whether the
 * desktop is GNOME. The button handlers each pass one action on: start/stop sends a toggle to the
 * daemon over IPC, comment opens manual input, the settings button opens the macOS Accessibility
 * pane, and restart kills the daemon by name, waits, then relaunches it. The view model is taken
 * from DataContext when the control loads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zaldelin.Shared;
using BelbeTec.Controllers;
using BelbeTec.IPC;
using BelbeTec.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Serilog;

namespace BelbeTec.UserControls;

public partial class Header : UserControl
{
    /// <summary>
    /// Assigned only in the Loaded handler, so it is null before the control loads despite the
    /// null! initializer.
    /// </summary>
    public DashboardViewModel vm { get; set; } = null!;

    public Header()
    {
        InitializeComponent();

        // On Linux there is no settings pane to open; the banner text depends on whether GNOME is running.
        if (OperatingSystem.IsLinux() && Application.Current is not null)
        {
            btn_open_accessibility_settings.IsVisible = false;

            // A missing variable becomes an empty string, which selects the plain Linux key. A
            // value like "ubuntu:GNOME" matches case-insensitively and selects
            // AccessibilityMissingLinuxGnome and AccessibilityMissingHintLinuxGnome.
            var isGnome = (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "")
                .Contains("GNOME", StringComparison.OrdinalIgnoreCase);
            var linuxKey = isGnome ? "LinuxGnome" : "Linux";
            var hint = Application.Current.GetResourceObservable($"AccessibilityMissingHint{linuxKey}", null);
            // Binding to resource observables rather than reading the values once lets the text
            // follow later resource changes.
            AccessibilityBannerText.Bind(TextBlock.TextProperty, Application.Current.GetResourceObservable($"AccessibilityMissing{linuxKey}", null));
            AccessibilityBanner.Bind(ToolTip.TipProperty, hint);
        }
    }

    private async void btn_start_stop_Click(object? sender, RoutedEventArgs e)
    {
        await DaemonIpcClient.SendToggleTracking();
    }

    private void UserControl_Loaded(object? sender, RoutedEventArgs e)
    {
        // The cast throws if DataContext is set but is not a DashboardViewModel.
        vm = (DashboardViewModel)DataContext!;
    }



    private void btn_comment_Click(object? sender, RoutedEventArgs e)
    {
        KeyboardHotKeyConfig.ShowManualInput("mainwindow");
    }

    private void btn_comment_phone_Click(object? sender, RoutedEventArgs e)
    {

    }

    /// <summary>
    /// Opens the macOS "Privacy & Security ▸ Accessibility" pane so the user can grant the
    /// daemon permission to receive global key/mouse events. Does nothing on other platforms.
    /// </summary>
    private void btn_open_accessibility_settings_Click(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            // A failure to launch is logged as a warning instead of propagating out of the click
            // handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility" }
            });
        }
        catch (Exception ex)
        {
            Log.ForContext<Header>().Warning(ex, "Opening the Accessibility settings failed");
        }
    }

    private async void btn_restart_daemon_Click(object? sender, RoutedEventArgs e)
    {
        // Kill any existing daemon process
        foreach (var proc in Process.GetProcessesByName(AppInfo.DaemonProcessName))
        {
            // Errors are ignored, for example when a process exits between enumeration and Kill.
            try { proc.Kill(); } catch { }
        }

        // Kill does not wait for the exit, so this pause gives the old processes time to end
        // before a new daemon starts.
        await Task.Delay(500);

        var daemonPath = AppInfo.DaemonPath;
        // If the executable is missing, the daemon stays stopped after the kill above.
        if (!File.Exists(daemonPath))
        {
            // Daemon not found — surface in the diagnostic log and bail.
            Log.ForContext<Header>().Error("Daemon not found at {DaemonPath}", daemonPath);
            return;
        }

        Process.Start(new ProcessStartInfo(daemonPath) { UseShellExecute = false });
    }
}
