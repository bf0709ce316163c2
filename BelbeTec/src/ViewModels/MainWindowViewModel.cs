using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.Models;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using Zaldelin.Shared;
using Zaldelin.Shared.Models;
using Serilog;

namespace BelbeTec.ViewModels;

/// <summary>
/// Root view model of the main window. It waits for the daemon, then offers updates, restores a
/// saved login and picks the current screen.
/// </summary>
public class MainWindowViewModel : BaseViewModel
{
    /// <summary>
    /// Per-UI-instance cancellation source for the reconnect watchdog.
    /// </summary>
    private CancellationTokenSource _watchdogCts = new();
    public MainWindowViewModel()
    {
        // This call is not awaited, so the constructor returns before the daemon check finishes.
        // Screens appear later through CurrentViewModel.
        InitializeAsync();
    }


    /// <summary>
    /// Gets the double-click show command.
    /// </summary>
    public DelegateCommandHelper DoubleClickShowCommand { get; private set; }

    /// <summary>
    /// Gets or sets the vm old.
    /// </summary>
    /// <value>
    /// The vm old.
    /// </value>
    public DashboardViewModel vmOld { get; set; }

    /// <summary>
    /// The current view model
    /// </summary>
    private BaseViewModel _currentViewModel;
    public Func<Avalonia.Controls.Window>? OwnerWindowProvider { get; set; }

    /// <summary>
    /// Gets or sets the current view model.
    /// </summary>
    /// <value>
    /// The current view model.
    /// </value>
    public BaseViewModel CurrentViewModel
    {
        get { return _currentViewModel; }
        set
        {
            SetProperty(ref _currentViewModel, value);
        }
    }

    public Action? ShowWindowRequested;


    /// <summary>
    /// Switches the view.
    /// </summary>
    /// <param name="viewName">Name of the view.</param>
    public void SwitchView(string viewName)
    {
        // Login and Settings get a fresh view model on every switch. Any other name reuses the
        // shared dashboard in ViewModelHelper.ViewModel and creates it only once, so dashboard
        // state survives switching away and back.
        BaseViewModel viewModel = viewName switch
        {
            "Login" => new LoginViewModel(),
            "Settings" => new SettingsViewModel(),
            _ => ViewModelHelper.ViewModel ?? (ViewModelHelper.ViewModel = new DashboardViewModel())
        };

        CurrentViewModel = viewModel;
    }

    private bool _isLoading;

    /// <summary>
    /// Gets or sets a value indicating whether this instance is loading.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is loading; otherwise, <c>false</c>.
    /// </value>
    public bool IsLoading
    {
        get { return _isLoading; }
        set { SetProperty(ref _isLoading, value); }
    }

    private string _loadingState;

    /// <summary>
    /// Gets or sets the state of the loading.
    /// </summary>
    /// <value>
    /// The state of the loading.
    /// </value>
    public string LoadingState
    {
        get { return _loadingState; }
        set { SetProperty(ref _loadingState, value); }
    }
    private bool _isFullScreen;
    public bool IsFullScreen
    {
        get => _isFullScreen;
        set => SetProperty(ref _isFullScreen, value);
    }

    private bool _isRunningPrerelease;

    /// <summary>
    /// True while a beta/RC is installed. Drives the global "Beta" chip in the header.
    /// Updated through UpdateController.RunningPrereleaseChanged.
    /// </summary>
    public bool IsRunningPrerelease
    {
        get => _isRunningPrerelease;
        set => SetProperty(ref _isRunningPrerelease, value);
    }

    private async Task InitializeAsync()
    {
        // Stops a second start-up run from starting while one is in progress.
        if (IsLoading) return;
        IsLoading = true;
        LoadingState = "Starting Daemon service ...";

        // First, wait for the daemon to be running; attempt to spawn it if it isn't.
        if (!await EnsureDaemonRunningAsync())
        {
            // Hand off to the UI thread before touching shared state so no UI writes
            // happen off the Dispatcher.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _log.Error("Daemon could not start; shutting down");
                LoadingState = "Daemon service failed to start ... shutting down ...";
            });
            // Keeps the failure message on screen for 5 seconds, then exits with code 1.
            await Task.Delay(5000);
            Environment.Exit(1);
            return;
        }

        LoadingState = "Starting watchdog ...";

        DaemonIpcClient.StartWatchdog(_watchdogCts.Token);

        // Loading ends before the update and login flow runs. That flow is async void and is not
        // awaited here.
        IsLoading = false;
        SetUpMainWindowViewModel();
    }

    /// <summary>
    /// Checks whether the daemon is running and spawns it if not.
    /// </summary>
    /// <returns>True if the daemon is running after the check.</returns>
    private async Task<bool> EnsureDaemonRunningAsync()
    {
        // A daemon that already answers is used as it is, and nothing is spawned.
        if (await DaemonIpcClient.PingAsync())
            return true;

        if (!TryStartDaemonProcess())
            return false;

        // After spawning, this pings once per second for up to 30 seconds. The first ping comes
        // only after a 1-second delay.
        var deadline = DateTime.Now.AddSeconds(30);
        while (DateTime.Now < deadline)
        {
            await Task.Delay(1000);
            if (await DaemonIpcClient.PingAsync())
                return true;
        }

        return false;
    }

    /// <summary>
    /// Starts the daemon executable if it exists.
    /// </summary>
    private bool TryStartDaemonProcess()
    {
        var daemonPath = AppInfo.DaemonPath;
        // A missing executable fails at once instead of waiting out the 30-second poll.
        if (!File.Exists(daemonPath))
        {
            _log.Error("Daemon not found at {DaemonPath}", daemonPath);
            return false;
        }

        // On Windows the shell starts the executable, and elsewhere it is started directly. The
        // returned Process is not kept.
        System.Diagnostics.Process.Start(new ProcessStartInfo(daemonPath)
        {
            // Detached: the desktop must not keep the daemon alive.
            UseShellExecute = OperatingSystem.IsWindows(),
            CreateNoWindow = true
        });
        return true;
    }

    public void DoubleClickShow(object action)
    {
        ShowWindowRequested();
    }

    /// <summary>
    /// Sets up main window view model.
    /// </summary>
    private async void SetUpMainWindowViewModel()
    {
        // This is set only for a forced update. It skips login restore and navigation below, so no
        // screen is chosen after the mandatory dialog.
        bool mandatoryUpdate = false;
        DoubleClickShowCommand = new DelegateCommandHelper(DoubleClickShow);
        IsRunningPrerelease = UpdateController.IsRunningPrerelease;
        // Keeps the chip in sync when the installed channel changes while this window exists.
        UpdateController.RunningPrereleaseChanged += running =>
            Dispatcher.UIThread.Post(() => IsRunningPrerelease = running);

        WeakReferenceMessenger.Default.Register<SwitchViewMessage>(this, (r, switchViewMessage) =>
        {
            SwitchView(switchViewMessage.ViewName);
        });

        WeakReferenceMessenger.Default.Register<ShowMainWindowMessage>(this, (r, msg) =>
        {
            ShowWindowRequested?.Invoke();
        });

        // The user and the latest-version info are both fetched before any dialog, because the
        // optional-update decision depends on the saved login.
        User user = await DaemonIpcClient.GetLoggedUserInfo();
        var latest = await UpdateController.GetLatestAsync(false);
                
        // This is null when no provider has been set.
        var owner = OwnerWindowProvider?.Invoke();

        // A forced update is shown to everyone. An optional one is shown only to an auto-login
        // user whose last skipped version differs from this one, so other users see no prompt
        // here.
        if (latest.VersionInfo.Length > 0 && latest.UpdateAvalable)
        {
            if (latest.ForceUpdate)
            {
                mandatoryUpdate = true;
                ShowIfStartedMinimized();
                var window = new UpdateMandatoryWindow();
                // Once the mandatory dialog closes, this method does nothing more.
                await window.ShowDialog(owner);
            }
            else if (user.Email != null && user.AutoLogin == 1)
            {
                // Expose the saved user before offering the optional update.
                AuthController.LoginUser = user;

                if (user.LastSkipVersion != latest.VersionInfo)
                {
                    ShowIfStartedMinimized();
                    var window = new UpdateAvailableWindow();
                    await window.ShowDialog(owner);
                }
            }
        }


        if (mandatoryUpdate.Equals(false)){
            if (user.Email != null && user.AutoLogin == 1)
            {
                // Restore the saved login reported by the daemon.
                AuthController.LoginUser = user;

                // Apply the user's language to the window.
                (owner as MainWindow)?.SetLanguageDictionary();

                // Load and apply the user's saved remote settings.
                await UserSettingsController.LoadAsync(user.Id, user.Email, applyHotKey: true);

                // Navigate only after remote settings have been read and applied;
                // otherwise Dashboard captures default UI state first.
                try
                {
                    // The try covers only the dashboard switch, and its fallback is the login
                    // view.
                    SwitchView("Dashboard");
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Restoring the saved login failed; showing the login view");
                    ShowIfStartedMinimized();
                    SwitchView("Login");
                }
            }
            else
            {
                ShowIfStartedMinimized();
                SwitchView("Login");
            }
        }
    }

    /// <summary>
    /// Shows the main window if the start was a minimized autostart launch.
    /// </summary>
    private void ShowIfStartedMinimized()
    {
        if (!AutostartLaunch.StartMinimized) return;
        AutostartLaunch.End(); // explicit window requests resume normal auto-show behavior
        ShowWindowRequested?.Invoke();
    }

    private static readonly ILogger _log = Log.ForContext<MainWindowViewModel>();
}
