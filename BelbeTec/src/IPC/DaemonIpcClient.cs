/*
 * Talks to a background daemon over a local named pipe, one JSON message per line. Request methods
 * go through SendAndReceive, which writes a line and waits for one reply line. Commands that need
 * no reply go through SendOneWay, which only writes. Ping and toggle replies update the static
 * tracking and accessibility state, which StartWatchdog keeps current along with IsDaemonAlive and
 * the timer data. The user and settings calls let connection and parse errors reach the caller;
 * the other calls catch them and return null, false, a default object or Failed.
 */
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Text.Json;
using Zaldelin.Shared.IPC;
using Zaldelin.Shared.Models;
using Serilog;

namespace BelbeTec.IPC;

/// <summary>
/// Every call opens a new connection on the "zaldelin-daemon" pipe. The static state mirrors the
/// daemon's latest reply, and events fire only when a value changes.
/// </summary>
public static class DaemonIpcClient
{
    /// <summary>
    /// Raised only by the watchdog loop, and only when a ping result differs from IsDaemonAlive.
    /// </summary>
    public static event Action<bool>? DaemonAliveChanged;
    /// <summary>
    /// Raised from ping and toggle replies, only when the reported tracking flag differs from
    /// IsTracking.
    /// </summary>
    public static event Action<bool>? TrackingStateChanged;
    /// <summary>
    /// Raised only through ApplyAccessibility, so it fires on transitions alone.
    /// </summary>
    public static event Action<bool>? AccessibilityChanged;

    /// <summary>
    /// Today's tracking time from the daemon.
    /// </summary>
    public static event Action<Day>? TimerInfoChanged;

    private static readonly ILogger _log = Log.ForContext(typeof(DaemonIpcClient));

    /// <summary>
    /// Because this starts false, the first successful ping raises DaemonAliveChanged(true), while
    /// a failed first ping raises nothing.
    /// </summary>
    public static bool IsDaemonAlive { get; private set; } = false;
    public static bool IsTracking { get; private set; } = false;

    // Assume granted until the daemon's first status reply tells us otherwise
    public static bool IsAccessibilityGranted { get; private set; } = true;

    public static async Task<bool> SendToggleTracking()
    {
        try
        {
            // The 3000 ms limit covers both the connect and the read. A timeout in either one
            // throws into the catch below, so the method returns false.
            var response = await SendAndReceive(IpcMessage.For(IpcCommand.ToggleTracking), 3000);
            _log.Debug("Toggle tracking response {@Response}", response);
            if (response is not null)
            {
                // Tracking and accessibility state are applied from any reply, even one that is
                // not ToggleTrackingResponse.
                var status = response.GetPayload<DaemonStatus>();
                // State is compared before it is assigned, so subscribers only see real changes.
                if (status.IsTracking != IsTracking)
                {
                    IsTracking = status.IsTracking;
                    TrackingStateChanged?.Invoke(IsTracking);
                }
                ApplyAccessibility(status);
                // True only when the daemon answers with ToggleTrackingResponse.
                return response.Command == IpcCommand.ToggleTrackingResponse;
            }
            return false;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Toggling tracking failed");
            return false;
        }
    }

    /// <summary>
    /// No reply is read, and SendOneWay logs any failure, so this task completes even when the
    /// daemon is down. IsTracking stays as it was until a later ping or toggle reply.
    /// </summary>
    public static Task SendStartTracking()
        => SendOneWay(IpcMessage.For(IpcCommand.StartTracking));

    public static Task SendStopTracking()
        => SendOneWay(IpcMessage.For(IpcCommand.StopTracking));

    public static async Task<bool> PingAsync()
    {
        try
        {
            // The connect wait is PingTimeoutMs or 3000 ms, whichever is smaller; the read wait is
            // the full PingTimeoutMs.
            var response = await SendAndReceive(IpcMessage.For(IpcCommand.Ping), IpcConstants.PingTimeoutMs);
            _log.Debug("Pong {@Response}", response);
            if (response is not null)
            {
                var status = response.GetPayload<DaemonStatus>();
                if (status.IsTracking != IsTracking)
                {
                    IsTracking = status.IsTracking;
                    TrackingStateChanged?.Invoke(IsTracking);
                }
                ApplyAccessibility(status);
            }
            // A null reply or any command other than Pong counts as not alive.
            return response?.Command == IpcCommand.Pong;
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "Ping failed");
            return false;
        }
    }

    public static async Task<string?> GetStatusAsync()
    {
        try
        {
            var response = await SendAndReceive(IpcMessage.For(IpcCommand.StatusRequest), 3000);
            // Returns the payload as raw, unparsed text. It is null on any failure or when no
            // reply line arrives.
            return response?.Payload;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The first ping runs at once. Events are raised on a thread-pool thread. Each cycle is a 5 s
    /// pause plus up to 3 s to connect and 3 s to read; while alive it also reads today's timer and
    /// raises TimerInfoChanged when it changed.
    /// </summary>
    public static void StartWatchdog(CancellationToken ct)
    {
        // Each call starts another independent loop. If ct is already cancelled, the task never
        // starts.
        _ = Task.Run(async () =>
        {
            // This is local to the loop, so the first timer result a loop receives always raises
            // TimerInfoChanged.
            Day? lastDay = null;
            while (!ct.IsCancellationRequested)
            {
                bool alive = await PingAsync();
                if (alive != IsDaemonAlive)
                {
                    IsDaemonAlive = alive;
                    DaemonAliveChanged?.Invoke(alive);
                }
                // Only First_Record and Last_Record are compared. A Day whose other fields differ
                // but whose first and last records match raises nothing.
                if (alive && await GetDashboardTimerInfoAsync() is { } day
                    && (lastDay is null || day.First_Record != lastDay.First_Record || day.Last_Record != lastDay.Last_Record))
                {
                    lastDay = day;
                    TimerInfoChanged?.Invoke(day);
                }
                // ContinueWith absorbs the cancellation of the delay, so the loop ends through the
                // while check instead of throwing.
                await Task.Delay(IpcConstants.WatchdogIntervalMs, ct).ContinueWith(_ => { });
            }
        }, ct);
    }


    public static async Task<User?> GetLoggedUserInfo()
    {
        // There is no try/catch here: connect timeouts, read cancellation and bad JSON reach the
        // caller.
        var response = await SendAndReceive(IpcMessage.For(IpcCommand.LoggedUserInfo), 3000);
        // When there is no reply or no payload, this falls back to a new User, so a successful
        // call never returns null.
        return response?.GetPayload<User>() ?? new User();
    }

    public static async Task<string?> SetLoggedUserInfo(User newUser)
    {
        var response = await SendAndReceive(
            IpcMessage.For(IpcCommand.SaveUserInfo, newUser), 3000);

        // Returns "ERR" when either the reply or its payload is null; otherwise it returns the
        // daemon's raw payload text.
        return response?.Payload ?? "ERR";
    }

    public static async Task<User?> GetLoggedUserByEmail(string email)
    {
        var response = await SendAndReceive(
            IpcMessage.For(IpcCommand.UserByEmail, email), 3000);

        // Unlike GetLoggedUserInfo, this returns null when no reply arrives.
        return response?.GetPayload<User>();
    }


    public static async Task<Setting?> GetLoggedUserSettings(int UserID)
    {
        var response = await SendAndReceive(
            IpcMessage.For(IpcCommand.LoggedUserSettings, UserID), 3000);

        // Falls back to a default Setting in the same way that GetLoggedUserInfo falls back to a
        // new User.
        return response?.GetPayload<Setting>() ?? new Setting();
    }
    public static async Task<SettingRes?> GetLoggedUserSettingsAPI(string UserEmail)
    {
        var response = await SendAndReceive(
            IpcMessage.For(IpcCommand.LoggedUserSettingsAPI, UserEmail), 3000);

        // Null when no reply arrives; errors reach the caller.
        return response?.GetPayload<SettingRes>();
    }
    public static async Task<string?> SetLoggedUserSettings(Setting newSettings)
    {
        var response = await SendAndReceive(
            IpcMessage.For(IpcCommand.SaveUserSettings, newSettings), 3000);

        // Same "ERR" fallback as SetLoggedUserInfo.
        return response?.Payload ?? "ERR";
    }

    public static Task PatchUserLanguage(int userId, string language)
        => SendOneWay(IpcMessage.For(IpcCommand.PatchUserLanguage,
            new IPCUserLanguageRequest { UserId = userId, Language = language }));

    public static Task SkipVersion(int userId, string version)
        => SendOneWay(IpcMessage.For(IpcCommand.SkipVersion,
            new IPCUserSkipVersionRequest { UserId = userId, Version = version }));

    /// <summary>
    /// The caller cannot await this. Because SendOneWay catches every failure, nothing escapes the
    /// async void.
    /// </summary>
    public static async void PatchUserAutoLog(IPCUserLogRequest newAutoLogState)
        => await SendOneWay(IpcMessage.For(IpcCommand.UpdateUserAutoLog, newAutoLogState));

    public static async void PatchUserPassword(IPCUserPatcEncryptionRequest newEncryptionKey)
        => await SendOneWay(IpcMessage.For(IpcCommand.PatchUserEncryptionPass, newEncryptionKey));

    public static async Task<bool> SyncNowAsync()
    {
        try
        {
            // The read waits DataTimeoutMs, while the connect still waits at most 3000 ms.
            var response = await SendAndReceive(
                IpcMessage.For(IpcCommand.SyncNow), IpcConstants.DataTimeoutMs);
            // True only for SyncNowResponse with a payload of true.
            return response is not null
                && response.Command == IpcCommand.SyncNowResponse
                && response.GetPayload<bool>();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Manual synchronisation through the daemon failed");
            return false;
        }
    }

    public static async Task<bool> SendShutdownAsync()
    {
        try
        {
            var response = await SendAndReceive(
                IpcMessage.For(IpcCommand.Shutdown), 3000);

            if (response?.Command == IpcCommand.ShutdownResponse)
                _log.Information("Daemon acknowledged shutdown");
            else
                _log.Warning("No shutdown acknowledgement from the daemon");

            // False both when there is no reply and when the daemon answers with any other
            // command.
            return response?.Command == IpcCommand.ShutdownResponse;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Sending shutdown to the daemon failed");
            return false;
        }
    }

    public static async Task<ManualLogResult> InsertManualLogAsync(
        Window window, bool isComment, bool isPhoneCall)
    {
        try
        {
            var request = new ManualLogRequest
            {
                Window = window,
                IsComment = isComment,
                IsPhoneCall = isPhoneCall
            };
            var response = await SendAndReceive(
                IpcMessage.For(IpcCommand.InsertManualLog, request), IpcConstants.DataTimeoutMs);

            // Covers both a missing reply and an unexpected command.
            if (response?.Command != IpcCommand.InsertManualLogResponse)
            {
                _log.Warning("Manual entry: no response from the daemon");
                return ManualLogResult.Failed;
            }

            var result = response.GetPayload<ManualLogResponse>();
            // A payload that deserialises to null also counts as Failed.
            var outcome = result?.Result ?? ManualLogResult.Failed;
            // Only Inserted is written at Information; every other outcome is a Warning.
            _log.Write(outcome == ManualLogResult.Inserted
                    ? Serilog.Events.LogEventLevel.Information
                    : Serilog.Events.LogEventLevel.Warning,
                "Manual entry {Result} {Message}", outcome, result?.Message);
            return outcome;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Sending a manual entry to the daemon failed");
            return ManualLogResult.Failed;
        }
    }

    /// <summary>
    /// Today's logged work time. Null when the daemon is offline.
    /// </summary>
    public static async Task<Day?> GetDashboardTimerInfoAsync()
    {
        try
        {
            var response = await SendAndReceive(
                IpcMessage.For(IpcCommand.DashboardTimerInfo), 3000);
            return response?.GetPayload<Day>();
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or IOException)
        {
            _log.Debug(ex, "No timer info from the daemon");
            return null;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Getting timer info from the daemon failed");
            return null;
        }
    }

    public static async Task<DaemonLatestVersionResponse> GetDaemonVersion(bool forceCheck = false)
    {
        try
        {
            // forceCheck is sent as the message payload.
            var response = await SendAndReceive(
                IpcMessage.For(IpcCommand.DaemonVersionInfo, forceCheck), IpcConstants.DataTimeoutMs);
            var version = response?.GetPayload<DaemonLatestVersionResponse>();
            if (version is null)
            {
                _log.Information("No version info from the daemon");
                // Callers always receive an object, either the daemon's reply or an empty default.
                return new DaemonLatestVersionResponse();
            }
            return version;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Getting version info from the daemon failed");
            return new DaemonLatestVersionResponse();
        }
    }

    public static async Task<ObservableCollection<DeamonLog>?> GetDailyLogs()
    {
        try
        {
            var response = await SendAndReceive(
                IpcMessage.For(IpcCommand.DashboardGetDailyEventList), IpcConstants.DataTimeoutMs);
            if (response is null)
            {
                _log.Warning("Daily events: no response from the daemon");
                return null;
            }

            // A payload that deserialises to null is returned as null, and the log then shows a
            // count of 0.
            var logs = response.GetPayload<ObservableCollection<DeamonLog>>();
            _log.Debug("Received {Count} daily event(s), payload {Length} chars",
                logs?.Count ?? 0, response.Payload?.Length ?? 0);
            return logs;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Getting daily events from the daemon failed");
            return null;
        }
    }

    private static void ApplyAccessibility(DaemonStatus daemonStatus)
    {
        // Returns early when nothing has changed, so AccessibilityChanged fires only on
        // transitions.
        if (daemonStatus.AccessibilityGranted == IsAccessibilityGranted)
            return;

        IsAccessibilityGranted = daemonStatus.AccessibilityGranted;
        AccessibilityChanged?.Invoke(IsAccessibilityGranted);
    }

    private static async Task SendOneWay(IpcMessage message)
    {
        try
        {
            // A fresh connection is opened for each message and closed when the method ends.
            using var client = new NamedPipeClientStream(
                ".", IpcConstants.PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(3000);

            // Disposing the writer at scope end also closes the pipe, because leaveOpen is not
            // set. The daemon therefore sees end-of-stream right after the line.
            using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync(
                JsonSerializer.Serialize(message));
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Sending {Command} to the daemon failed", message.Command);
        }
    }

    private static async Task<IpcMessage?> SendAndReceive(IpcMessage message, int timeoutMs)
    {
        using var client = new NamedPipeClientStream(
            ".", IpcConstants.PipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);

        // The connect wait is capped at 3000 ms. With a 5000 ms timeout, the method waits at most
        // 3000 ms to connect and up to 5000 ms for the reply.
        await client.ConnectAsync(Math.Min(timeoutMs, 3000));

        // leaveOpen keeps the pipe usable after the write, so the reply is read on the same
        // connection. AutoFlush pushes the line out immediately.
        var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, leaveOpen: true);

        await writer.WriteLineAsync(JsonSerializer.Serialize(message));

        // The timer starts after the write, so it bounds only the read; cancellation throws
        // OperationCanceledException.
        using var cts = new CancellationTokenSource(timeoutMs);
        string? raw = await reader.ReadLineAsync(cts.Token);

        if (raw is null)
        {
            _log.Debug("Daemon closed the pipe without replying to {Command}", message.Command);
            return null;
        }

        // Malformed JSON throws here and reaches the calling method.
        return JsonSerializer.Deserialize<IpcMessage>(raw);
    }
}
