/*
 * Shows a mandatory-update prompt and makes leaving it end the application. The constructor fills
 * in the current version, the latest daemon version and its release notes. Accepting starts a
 * download of the latest version and exits only if it succeeds. Declining, or closing the window,
 * exits the application. A static flag only chooses which message Window_Closing logs.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using Serilog;

namespace BelbeTec.Views;

public partial class UpdateMandatoryWindow : Window
{
    static readonly ILogger _log = Log.ForContext<UpdateMandatoryWindow>();

    /// <summary>
    /// Static, so every instance of this window shares it. It only picks the log message in
    /// Window_Closing.
    /// </summary>
    static bool _closeWithoutUpdate = true;

    public UpdateMandatoryWindow()
    {
        InitializeComponent();
        // Swaps the {version_info} placeholder in the designer text for the running version; a
        // null Text stays null.
        textbox_current_version.Text = textbox_current_version.Text?.Replace("{version_info}", ConfigController.Version);
        ReleaseNotesHelper.ShowNewVersion(textbox_new_version, ConfigController.DaemonLatest);
        ReleaseNotesHelper.Show(this, release_notes, textbox_release_notes, ConfigController.DaemonLatest.ReleaseNotes);

        this.btn_close.BorderThickness = new Avalonia.Thickness(2.0);
        this.btn_close.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(33, 150, 243));

    }

    async void btn_update_Click(object? sender, RoutedEventArgs e)
    {

        _log.Information("Mandatory update accepted");
        _closeWithoutUpdate = false;
        // Disabled while awaiting so repeated clicks can't start parallel downloads; re-enabled
        // after either outcome.
        this.btn_update.IsEnabled = false;

        var resultado = await HttpController.DownloadLatestVersionAsync(ConfigController.DaemonLatest.BaseFileUrl, ConfigController.DaemonLatest.ZipFile, ConfigController.DaemonLatest.SetupName);
        this.btn_update.IsEnabled = true;
        if (resultado)
        {
            ExitApplication();
        }
        else 
        {
            // Reset so that a later close after a failed download logs "Closed without updating".
            _closeWithoutUpdate = true;
        }
    }

    void btn_close_Click(object? sender, RoutedEventArgs e)
    {
        _log.Information("Mandatory update declined; exiting");
        ExitApplication();
    }

    void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        _log.Information(_closeWithoutUpdate ? "Closed without updating" : "Closed after starting the update");
        // Any close ends the application rather than leaving it running without the update.
        ExitApplication();
    }

    static void ExitApplication()
    {
        AppShutdownHelper.Exit();
    }
}
