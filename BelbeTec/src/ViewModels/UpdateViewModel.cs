/*
 * Backs the update dialog with an update command and a skip command that share one enable check.
 * Updating downloads the version described by ConfigController.DaemonLatest and, on success,
 * closes the dialog and exits the app. Skipping records that version on the logged-in user and
 * through the daemon, then closes the dialog.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.Models;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using Avalonia.Data.Core;
using Avalonia.Labs.Input;
using BelbeTec.IPC;
using Serilog;

namespace BelbeTec.ViewModels;

public class UpdateViewModel : BaseViewModel
{

    private bool _isLoading;
    private bool _isBusy;


    public UpdateViewModel() {
        // Both commands use the same predicate, so neither can run while a download keeps IsBusy
        // set.
        UpdateCommand = new DelegateCommandHelper(UpdateExecute, CanUpdateExecute);
        SkipUpdateCommand = new DelegateCommandHelper(SkipUpdateExecute, CanUpdateExecute);
        }

    public bool IsLoading
        {
            get { return _isLoading; }
            set {
                    SetProperty(ref _isLoading, value);
                }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            // Raising requery on every change makes bound buttons re-evaluate CanUpdateExecute at
            // once.
            set { SetProperty(ref _isBusy, value); CommandManager.InvalidateRequerySuggested(); }
        }

    public DelegateCommandHelper UpdateCommand { get; }
    public DelegateCommandHelper SkipUpdateCommand { get; }

    /// <summary>Raised after a successful download so the dialog can close itself (the view owns its dialog result).</summary>
    public event Action? UpdateClose;

    private bool CanUpdateExecute(object parameter) => !IsBusy;

    private async void UpdateExecute(object parameter)
        {
            // Stops a second click from starting a parallel download.
            if (IsLoading) { return; }
            IsLoading = true;
            IsBusy = true;

            bool result = await DownloadLatestVersionAsync();

            IsLoading = false;

            // On success IsBusy is left true, so both buttons stay disabled while the dialog
            // closes and the app exits.
            if (result)
            {
                UpdateClose?.Invoke();
                AppShutdownHelper.Exit();
                return;
            }

            // Only a failed download re-enables the buttons, letting the user retry or skip.
            IsBusy = false;
        }

    private void SkipUpdateExecute(object parameter)
    {
        string SkipVersion = ConfigController.DaemonLatest.VersionInfo;
        // Record the skipped version on the user and persist it through the daemon.
        Log.ForContext<UpdateViewModel>().Information("Update {VersionInfo} skipped", SkipVersion);
        // The skipped version is set on the in-memory user as well as sent to the daemon.
        AuthController.LoginUser.LastSkipVersion = SkipVersion;
        DaemonIpcClient.SkipVersion(AuthController.LoginUser.Id, SkipVersion);
        UpdateClose?.Invoke();
    }

    private async Task<bool> DownloadLatestVersionAsync()
        {
            Log.ForContext<UpdateViewModel>().Information("Downloading update {VersionInfo}", ConfigController.DaemonLatest.VersionInfo);
            return await HttpController.DownloadLatestVersionAsync(ConfigController.DaemonLatest.BaseFileUrl, ConfigController.DaemonLatest.ZipFile, ConfigController.DaemonLatest.SetupName);
        }

}
