/*
 * Backs the dashboard view: it mirrors the tracking daemon's state (tracking on or off, daemon
 * alive, accessibility permission, today's first and last record) into bindable properties, and
 * shows today's activity list, decrypting it when a password has been entered. Daemon events and
 * replies can arrive off the UI thread, so they are posted to the dispatcher before any property
 * changes. A one-second duration timer runs only while the main window is visible; each tick asks
 * the daemon for fresh timer info and recomputes the elapsed time. Commands toggle tracking, lock
 * the list again, time a phone call and start a manual sync. The constructor subscribes to daemon
 * events and messenger messages, and Dispose removes those subscriptions.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.Models;
using BelbeTec.IPC;
using BelbeTec.Views;
using Zaldelin.Shared.Helpers;
using Zaldelin.Shared.Models;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BelbeTec.ViewModels;

public class DashboardViewModel : BaseViewModel
{
    /// <summary>
    /// One logger for every instance, tagged with this class as its source context.
    /// </summary>
    private static readonly ILogger _log = Log.ForContext<DashboardViewModel>();
    /// <summary>
    /// Created afresh each time a phone call starts, so it exists only after the first call starts;
    /// timer_Tick advances PhoneCallDuration on it.
    /// </summary>
    DispatcherTimer PhoneCallTimer;

    private bool _autoStartup;
    /// <summary>
    /// Start of the day as last reported by the daemon; UpdateDuration measures elapsed time from
    /// it and does nothing while it is null.
    /// </summary>
    private DateTime? _dayStartTime;
    /// <summary>
    /// Last values applied by ApplyTimerInfo, so DayStart and DayStop change only when the daemon
    /// reports a different time.
    /// </summary>
    private DateTime? _firstRecordSeen;
    private DateTime? _lastRecordSeen;
    private DispatcherTimer? _durationTimer;
    /// <summary>
    /// Set to 1 while a timer-info request is in flight and 0 otherwise; UpdateTimerAsync reads and
    /// writes it atomically.
    /// </summary>
    private int _timerRequestPending;
    private ObservableCollection<DeamonLog> _dailyListOfEvents;
    private bool _mainWindowVisible;

    private bool _isLoading;

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private bool _trackingActive;

    public bool TrackingActive
    {
        get => _trackingActive;
        set => SetProperty(ref _trackingActive, value);
    }

    private bool _trackingAvailable;

    public bool TrackingAvailable
    {
        get => _trackingAvailable;
        set
        {
            if (SetProperty(ref _trackingAvailable, value))
                NotifyPropertyChanged(nameof(ShowAccessibilityWarning));
        }
    }

    private bool _accessibilityMissing;

    public bool AccessibilityMissing
    {
        get => _accessibilityMissing;
        set
        {
            if (SetProperty(ref _accessibilityMissing, value))
                NotifyPropertyChanged(nameof(ShowAccessibilityWarning));
        }
    }

    /// <summary>
    /// Only true when the daemon is reachable but lacks accessibility permission; the setters of
    /// both inputs raise a change for this property.
    /// </summary>
    public bool ShowAccessibilityWarning => AccessibilityMissing && TrackingAvailable;

    private string? _dayStart;

    public string? DayStart
    {
        get => _dayStart;
        set => SetProperty(ref _dayStart, value);
    }

    private string? _dayStop;

    public string? DayStop
    {
        get => _dayStop;
        set => SetProperty(ref _dayStop, value);
    }

    private string? _duration;
    public string? Duration
    {
        get => _duration;
        set => SetProperty(ref _duration, value);
    }

    /// <summary>
    /// gets/sets whether app should automatically start up on boot.
    /// </summary>
    public bool AutoStartup
    {
        get => _autoStartup;
        set
        {
            SetProperty(ref _autoStartup, value);
            // Runs on every assignment, including the one the constructor makes from
            // ConfigController, so the OS setting is applied again at startup.
            SetAutoStartup();
        }
    }

    private ObservableCollection<DeamonLog> _shownDailyListOfEvents;
    public ObservableCollection<DeamonLog> DailyListOfEvents
    {
        get => _shownDailyListOfEvents;
        set => SetProperty(ref _shownDailyListOfEvents, value);
    }

    private int _lockContentBlur;
    public int LockContentBlur
    {
        get => _lockContentBlur;
        set => SetProperty(ref _lockContentBlur, value);
    }

    private bool _lockContent = false;
    public bool LockContent
    {
        get => _lockContent;
        set
        {
            // Locking blurs the list with radius 10 and shows the lock overlay; unlocking sets the
            // radius to 0 and hides it.
            LockContentBlur = value ? 10 : 0;
            LockContentVisibility = value;
            SetProperty(ref _lockContent, value);
        }
    }

    private bool _lockContentVisibility = false;
    public bool LockContentVisibility
    {
        get => _lockContentVisibility;
        set => SetProperty(ref _lockContentVisibility, value);
    }

    private bool _showPasswordScreenOnActivities = false;
    public bool ShowPasswordScreenOnActivities
    {
        get => _showPasswordScreenOnActivities;
        set
        {
            // The password screen and the data screen are shown as exact opposites.
            ShowPasswordScreenOnActivitiesVisibility = value;
            ShowDataScreenOnActivitiesVisibility = !value;
            SetProperty(ref _showPasswordScreenOnActivities, value);
        }
    }

    private bool _showDataScreenOnActivitiesVisibility;
    public bool ShowDataScreenOnActivitiesVisibility
    {
        get => _showDataScreenOnActivitiesVisibility;
        set => SetProperty(ref _showDataScreenOnActivitiesVisibility, value);
    }

    private bool _showPasswordScreenOnActivitiesVisibility = false;
    public bool ShowPasswordScreenOnActivitiesVisibility
    {
        get => _showPasswordScreenOnActivitiesVisibility;
        set => SetProperty(ref _showPasswordScreenOnActivitiesVisibility, value);
    }

    private bool _phoneCall = false;
    public bool PhoneCall
    {
        get => _phoneCall;
        set => SetProperty(ref _phoneCall, value);
    }

    private string? _phoneCallDuration;
    public string? PhoneCallDuration
    {
        get => _phoneCallDuration;
        set => SetProperty(ref _phoneCallDuration, value);
    }
    string _processStatus;
    string _processStatusText;
    public string ProcessStatus
    {
        get => _processStatusText;
        set
        {
            if (value == _processStatus)
            {
                _processStatus = null;
                SetProperty(ref _processStatusText, value);
            }
            _processStatus = value;
            SetProperty(ref _processStatusText, value);
        }
    }

    /// <summary>
    /// Hides the base Dispose instead of overriding it. Stops the timers and services started by
    /// the constructor and removes every daemon and messenger handler, so this instance stops
    /// reacting to daemon updates.
    /// </summary>
    public new void Dispose()
    {
        _durationTimer?.Stop();
        ReminderService.Stop();
        UpdateCheckService.Stop();
        WeakReferenceMessenger.Default.UnregisterAll(this);
        DaemonIpcClient.TimerInfoChanged -= OnTimerInfoChanged;
        DaemonIpcClient.TrackingStateChanged -= OnTrackingStateChanged;
        DaemonIpcClient.DaemonAliveChanged -= OnDaemonAliveChanged;
        DaemonIpcClient.AccessibilityChanged -= OnAccessibilityChanged;
    }

    public DashboardViewModel()
    {
        // The caller of this constructor cannot rely on any list yet: content starts locked and
        // the first GetDailyLogs call is not awaited.
        _lastInsertedPassword = "";
        StopStartTrackingCommand = new DelegateCommandHelper(StopStartTracking);
        EncryptContentCommand = new DelegateCommandHelper(EncryptContent);
        StartStopPhoneCallCommand = new DelegateCommandHelper(StartStopPhoneCall);
        ManualDataSynchronizationCommand = new DelegateCommandHelper(ManualDataSynchronization);
        _dailyListOfEvents = new ObservableCollection<DeamonLog>();
        LockContent = true;
        _ = GetDailyLogs();

        // A year of 0001 means the DateTime was never set (default value), so a placeholder is
        // shown instead of the time.
        if (ConfigController.Day.First_Record.ToString("yyyy") == "0001")
        {
            DayStart = "- - : - -";
        }
        else
        {
            DayStart = ConfigController.Day.First_Record.ToString("HH:mm");
        }
        if (ConfigController.Day.Last_Record.ToString("yyyy") == "0001")
        {
            DayStop = "- - : - -";
        }
        else
        {
            DayStop = ConfigController.Day.Last_Record.ToString("HH:mm");
        }

        // Built from the Hours and Minutes components, so 2 h 5 min shows as "02:05"; once a
        // timer-info reply arrives, UpdateDuration replaces it with the live value.
        if (ConfigController.Day.Duration.Hours == 0 && ConfigController.Day.Duration.Minutes == 0)
        {
            Duration = "00:00";
        }
        else
            Duration = string.Format("{0:00}:{1:00}", ConfigController.Day.Duration.Hours, ConfigController.Day.Duration.Minutes);
        AutoStartup = ConfigController.AutoStartup;
        ReminderService.Start();
        UpdateCheckService.Start();

        TrackingActive = DaemonIpcClient.IsTracking;
        // Assumed available until OnDaemonAliveChanged reports otherwise.
        TrackingAvailable = true;
        AccessibilityMissing = !DaemonIpcClient.IsAccessibilityGranted;
        DaemonIpcClient.TimerInfoChanged += OnTimerInfoChanged;
        DaemonIpcClient.TrackingStateChanged += OnTrackingStateChanged;
        DaemonIpcClient.DaemonAliveChanged += OnDaemonAliveChanged;
        DaemonIpcClient.AccessibilityChanged += OnAccessibilityChanged;

        // The duration timer should only tick while the window is shown, so the current visibility
        // is read once here; later changes arrive through WindowVisibilityChangedMessage.
        _mainWindowVisible = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.IsVisible ?? false;
        _log.Debug("Main window visible at construction: {Visible}", _mainWindowVisible);
        if (_mainWindowVisible)
            StartDurationTimer();

        WeakReferenceMessenger.Default.Register<WindowVisibilityChangedMessage>(this, (r, msg) =>
        {
            if (msg.IsVisible)
                StartDurationTimer();
            else
                StopDurationTimer();

            _mainWindowVisible = msg.IsVisible;
        });

        // Fetches the daemon's timer info once, so the day start and stop are filled even when the
        // window is hidden and the duration timer is off.
        _ = UpdateTimerAsync();
    }

    /// <summary>
    /// Password entered to unlock the activity list; ShowDecryptContent decrypts only while it is
    /// non-blank, and EncryptContent clears it.
    /// </summary>
    public string? _lastInsertedPassword = "";

    public void StartDurationTimer()
    {

        // A second start while the timer runs would attach a second Tick handler, so it returns
        // early; StopDurationTimer nulls the field so a later start can build a new timer.
        if (_durationTimer is not null) return;
        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _durationTimer.Tick += (_, _) => UpdateDuration();
        _durationTimer.Start();

    }

    public void StopDurationTimer()
    {
        _durationTimer?.Stop();
        _durationTimer = null;
    }

    private async Task UpdateTimerAsync()
    {
        // Sets the flag and reads its previous value in one step: if a request is already pending,
        // this call returns without asking again, so one-second ticks never stack up requests.
        if (Interlocked.Exchange(ref _timerRequestPending, 1) == 1)
            return;

        try
        {
            Zaldelin.Shared.Models.Day? dayInfo = await DaemonIpcClient.GetDashboardTimerInfoAsync();
            if (dayInfo != null)
            {
                // The reply may complete off the UI thread, so the bound properties are changed
                // through the dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyTimerInfo(dayInfo));
            }
        }
        finally
        {
            // Cleared in finally so that a failed request does not block every later one.
            Volatile.Write(ref _timerRequestPending, 0);
        }
    }

    private void ApplyTimerInfo(Zaldelin.Shared.Models.Day dayInfo)
    {
        _dayStartTime = dayInfo.First_Record;
        // The time shown uses the short time format of the current culture, unlike the
        // constructor's fixed "HH:mm".
        if (_firstRecordSeen == null || _firstRecordSeen != dayInfo.First_Record)
        {
            _firstRecordSeen = dayInfo.First_Record;
            DayStart = dayInfo.First_Record.ToShortTimeString();
        }

        if (_lastRecordSeen == null || _lastRecordSeen != dayInfo.Last_Record)
        {
            // The first reported stop time only initializes the field; each later change of the
            // last record reloads the activity list through ShowDecryptContent, which also
            // decrypts it if a password is set.
            bool wasInitialized = _lastRecordSeen.HasValue;
            _lastRecordSeen = dayInfo.Last_Record;
            DayStop = dayInfo.Last_Record.ToShortTimeString();

            if (wasInitialized)
                _ = ShowDecryptContent();
        }
    }

    private void OnTimerInfoChanged(Zaldelin.Shared.Models.Day dayInfo)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyTimerInfo(dayInfo));
    }

    private void UpdateDuration()
    {
        _ = UpdateTimerAsync();

        // Until the daemon reports a day start there is nothing to measure, though the request
        // above is still sent every tick.
        if (_dayStartTime is null) return;

        TimeSpan elapsed = DateTime.Now - _dayStartTime.Value;
        // Total hours are kept past 24: 26 h 5 min elapsed shows as "26:05".
        Duration = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}";
    }

    private void OnTrackingStateChanged(bool isTracking)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            TrackingActive = isTracking;
            // The duration timer runs only when tracking is on and the window is visible; any
            // other combination stops it.
            if (isTracking && _mainWindowVisible)
                StartDurationTimer();
            else
                StopDurationTimer();
        });
    }

    private void OnAccessibilityChanged(bool isGranted)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            AccessibilityMissing = !isGranted;
        });
    }

    /// <summary>
    /// The property changes are posted to the UI thread, while the error notification is awaited
    /// here; the notification is shown only when the daemon goes down.
    /// </summary>
    private async void OnDaemonAliveChanged(bool isAlive)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (!isAlive)
            {
                TrackingActive = false;
                TrackingAvailable = false;
            }
            else
            {
                TrackingAvailable = true;
            }
        });

        if (!isAlive)
        {
            // Clicking the notification asks, on the UI thread, for the main window to be shown.
            await NativeNotificationService.ShowAsync(new NativeNotification
            {
                Title = "Daemon service ERROR",
                Body = "The Daemon service has closed unexpectedly.",
                Type = NativeNotificationType.Error,
                OnClick = () => Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage()))
            });

        }
    }

    #region Commands

    /// <summary>
    /// Each read of the property builds a new RelayCommand.
    /// </summary>
    public ICommand ChangeToFirstViewCommand { get => new RelayCommand(() => WeakReferenceMessenger.Default.Send(new SwitchViewMessage { ViewName = "Login" })); }

    public ICommand ChangeToThirdViewCommand { get => new RelayCommand(() => WeakReferenceMessenger.Default.Send(new SwitchViewMessage { ViewName = "Settings" })); }

    public DelegateCommandHelper StopStartTrackingCommand { get; private set; }
    public DelegateCommandHelper EncryptContentCommand { get; private set; }
    public DelegateCommandHelper StartStopPhoneCallCommand { get; private set; }
    public DelegateCommandHelper ManualDataSynchronizationCommand { get; private set; }

    #endregion

    public async void StartTracking()
    {
        await DaemonIpcClient.SendStartTracking();
    }

    public void LogoffUser()
    {
        // Handlers are removed and the shared view model reference is cleared before logging off.
        // StopTracking is not awaited, so Logoff runs without waiting for the daemon's answer.
        Dispose();
        ViewModelHelper.ViewModel = null;
        StopTracking();
        AuthController.Logoff();
    }

    /// <summary>
    /// Updates view that shows the activities
    /// </summary>
    public async Task UpdateActivitiesContent(bool lockContent = true)
    {
        // The list is locked first and stays locked; only ShowDecryptContent unlocks it.
        LockContent = lockContent;
        try
        {
            if (DailyListOfEvents is not null)
            {
                // Clearing is done on the bound collection itself, so the view empties at once
                // even if the reload below returns nothing.
                DailyListOfEvents.Clear();
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Updating the activities content failed");
        }
        await GetDailyLogs();
    }

    public async Task OnChangeSettings()
    {
        try
        {
            DailyListOfEvents.Clear();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Applying changed settings failed");
        }
        // The list is reloaded and, if a password is held, decrypted again.
        await ShowDecryptContent();
    }
    public async Task ShowDecryptContent()
    {
        // The list is fetched again first, so decryption works on the entries just loaded, or on
        // the current ones if the daemon returned nothing.
        await GetDailyLogs();
        try
        {
            if (_lastInsertedPassword.Trim().Length > 0)
            {
                // The stored password is turned into a key once and used for every entry.
                string encryptedPassword = EncryptionController.EncryptKey(_lastInsertedPassword);
                if (DailyListOfEvents is not null)
                {
                    for (int i = 0; i < DailyListOfEvents.Count; i++)
                    {
                        if (DailyListOfEvents[i].IsEncrypted && !DailyListOfEvents[i].AlreadyDecrypted) // Data encrypted but not decrypted
                        {
                            string processName = EncryptionController.DecryptText(DailyListOfEvents[i].ProcessName, encryptedPassword);
                            // Set before the outcome is known, so an entry that fails is not tried
                            // again within this list.
                            DailyListOfEvents[i].AlreadyDecrypted = true;
                            // Decryption counts as successful when the decrypted process name
                            // differs from the stored ciphertext.
                            if (processName != DailyListOfEvents[i].ProcessName) // if success
                            {
                                string windowName = EncryptionController.DecryptText(DailyListOfEvents[i].WindowName, encryptedPassword);
                                string icon = EncryptionController.DecryptText(DailyListOfEvents[i].Icon, encryptedPassword);
                                DailyListOfEvents[i].WindowName = windowName;
                                DailyListOfEvents[i].ProcessName = processName;
                                DailyListOfEvents[i].ImageIcon = Convert.FromBase64String(icon);
                                DailyListOfEvents[i].IsEncrypted = false;
                            }
                            else
                            {
                                // Entries the key cannot decrypt get the default icon and stay
                                // marked as encrypted.
                                DailyListOfEvents[i].ImageIcon = Convert.FromBase64String(ConfigController.DefaultIcon);
                                DailyListOfEvents[i].Icon = null;
                                DailyListOfEvents[i].IsEncrypted = true;
                            }
                        }
                    }
                }
                // Unlocking happens only with a non-blank password and only if no exception was
                // thrown above; otherwise the list stays locked.
                LockContent = false;
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Showing decrypted content failed");
        }
    }

    public async Task<bool> ManualInputInsert(string processName, string windowName, bool isComment, bool isPhoneCall)
    {
        // A comment or a phone call is stored as a zero-length window at the current time, with
        // the icon chosen by kind.
        Zaldelin.Shared.Models.Window window = new Zaldelin.Shared.Models.Window
        {
            ProcessName = processName,
            WindowName = windowName,
            StartTracking = DateTime.Now,
            StopTracking = DateTime.Now,
            Duration = 0,
            Icon = isComment ? ConfigController.DefaultCommentIcon : ConfigController.DefaultPhoneIcon
        };

        // PhoneCallDuration is "mm:ss", the minutes going on past 59. For "03:25" the duration is
        // 205 seconds, and the start is set to 205 seconds before now.
        if (isPhoneCall)
        {
            string[] time = PhoneCallDuration.Split(':');
            TimeSpan callDuration = new TimeSpan(0, int.Parse(time[0]), int.Parse(time[1]));
            // Converts the seconds to an integer by formatting and parsing them again; for "03:25"
            // this gives 205.
            window.Duration = int.Parse(callDuration.TotalSeconds.ToString());
            window.StartTracking = DateTime.Now.AddSeconds(-callDuration.TotalSeconds);
        }

        Zaldelin.Shared.Models.ManualLogResult result = await DaemonIpcClient.InsertManualLogAsync(window, isComment, isPhoneCall);
        // The list is refreshed only when the daemon reports the entry as Inserted.
        if (result != Zaldelin.Shared.Models.ManualLogResult.Inserted)
        {
            _log.Debug("Manual entry not stored: {Result}", result);
            return false;
        }

        await ShowDecryptContent();
        return true;
    }

    /// <summary>
    /// Entries from the tray are always stored as comments, never as phone calls.
    /// </summary>
    public Task<bool> ManualInputInsertTray(string processName, string windowName)
    {
        return ManualInputInsert(processName, windowName, true, false);
    }

    public void SetStatusMessage(string message)
    {
        // The argument is a resource key, for example "DataSynchronizationFailed", and the
        // localized text is what gets shown.
        ProcessStatus = ViewModelHelper.ResourceDictionary[message].ToString();
    }

    /// <summary>
    /// The daemon decides the new state and reports it back through TrackingStateChanged; this view
    /// model does not change TrackingActive here.
    /// </summary>
    private async void StopStartTracking(object action)
    {
        await DaemonIpcClient.SendToggleTracking();
    }

    private async void StopTracking()
    {
        await DaemonIpcClient.SendStopTracking();
    }

    public void StartTrackingAfterPasswordSet()
    {
        StartTracking();
    }

    private void CheckAndSetTimer()
    {
        // Today's first record is compared as "yyyy-MM-dd" text with DateTimeHelper.GetDate(); a
        // first record from another day is replaced by the current time.
        if (ConfigController.Day.First_Record.ToString("yyyy-MM-dd") == DateTimeHelper.GetDate())
        {
            if (DayStart != ConfigController.Day.First_Record.ToString("HH:mm"))
            {
                DayStart = ConfigController.Day.First_Record.ToString("HH:mm");
            }
        }
        else
        {
            ConfigController.Day.First_Record = DateTime.Now;
            DayStart = DateTime.Now.ToString("HH:mm");
        }
    }

    /// <summary>
    /// Errors from changing the OS auto-start setting are logged and not passed on, so setting
    /// AutoStartup never throws.
    /// </summary>
    private void SetAutoStartup()
    {
        try
        {
            AutoStartController.SetAutoStartup(AutoStartup);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Setting auto start failed");
        }
    }

    public async Task<bool> GetDailyLogs()
    {
        // Non-destructive: keep the current items if the daemon yields nothing,
        // so the activity list doesn't go blank.
        var logs = await DaemonIpcClient.GetDailyLogs();
        if (logs is null)
        {
            _log.Debug("Daemon returned no list; keeping current items");
            return false;
        }
        // The field and the property both get the new collection, so the view rebinds to the
        // instance the daemon returned.
        _dailyListOfEvents = logs;
        DailyListOfEvents = _dailyListOfEvents;
        return true;
    }

    private void EncryptContent(object action)
    {
        // Clearing the password makes any later ShowDecryptContent skip decryption and leave the
        // list locked until a password is entered again.
        _lastInsertedPassword = "";
        LockContent = true;
        if (DailyListOfEvents is not null)
        {
            DailyListOfEvents.Clear();
        }
        _ = GetDailyLogs();
    }

    private async void StartStopPhoneCall(object action)
    {
        // PhoneCall true means a call is being timed, so pressing the command now ends it and asks
        // for the entry details.
        if (PhoneCall) // If call stopped
        {
            PhoneCallTimer.Stop();
            ManualInputWindow phoneWindow = new ManualInputWindow("mainwindow", "phone");
            await phoneWindow.ShowDialog((Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)!.MainWindow!);
            // If the dialog was closed without saving, the call goes on and the timer resumes from
            // the value it had.
            if (phoneWindow.IsEventClose) // Close Event
            {
                PhoneCallTimer.Start();
            }
            else
            {
                PhoneCall = !PhoneCall;
            }
        }
        else
        {
            // Each new call starts at "00:00" on a new timer with its own Tick handler.
            PhoneCallDuration = "00:00";
            PhoneCallTimer = new();
            PhoneCallTimer.Interval = TimeSpan.FromSeconds(1);
            PhoneCallTimer.Tick += timer_Tick;
            PhoneCallTimer.Start();
            PhoneCall = !PhoneCall;
        }
    }

    private void timer_Tick(object sender, EventArgs e)
    {
        // The "mm:ss" text is read as minutes and seconds, advanced by one second and formatted back
        // with the minutes going on past 59, so "01:59" becomes "02:00" and "59:59" becomes "60:00".
        string[] time = PhoneCallDuration.Split(':');
        TimeSpan date = new TimeSpan(0, int.Parse(time[0]), int.Parse(time[1]));
        date = date.Add(TimeSpan.FromSeconds(1));
        PhoneCallDuration = $"{(int)date.TotalMinutes:00}:{date.Seconds:00}";
    }

    bool _isSynchronizing = false;
    /// <summary>
    /// Repeated presses while a sync is running are ignored; the flag is cleared in finally so a
    /// failed sync does not block later ones.
    /// </summary>
    private async void ManualDataSynchronization(object action)
    {
        if (_isSynchronizing)
            return;

        _isSynchronizing = true;
        try
        {
            bool synced = await DaemonIpcClient.SyncNowAsync();
            SetStatusMessage(synced ? "DataHasBeenSuccessfullySynchronized" : "DataSynchronizationFailed");
        }
        finally
        {
            _isSynchronizing = false;
        }
    }
}
