// Stand-in for the Zaldelin Daemon: serves the "zaldelin-daemon" pipe the desktop's DaemonIpcClient
// talks to, keeps the tracking state (no foreground-window watching) and does the real work on the
// shared SQLite database (DaemonStore) and against the web API (ApiClient, ZALDELIN_API_URL).
using System.IO.Pipes;
using System.Text.Json;
using Serilog;
using Zaldelin.Shared;
using Zaldelin.Shared.Helpers;
using Zaldelin.Shared.IPC;
using Zaldelin.Shared.Logging;
using Zaldelin.Shared.Models;

namespace ZaldelinDaemon;

internal static class Program
{
    private static readonly ILogger _log = Log.ForContext(typeof(Program));
    private static readonly CancellationTokenSource _shutdown = new();
    private static volatile bool _tracking;

    public static async Task<int> Main()
    {
        AppLogging.Initialize("Daemon");
        DataMigrationHandler.EnsureColumns();

        // A daemon that already answers keeps the pipe; a second one would take its socket over.
        if (await AlreadyRunning())
        {
            _log.Information("Zaldelin Daemon already answers on {Pipe}; this copy exits", IpcConstants.PipeName);
            return 0;
        }

        _log.Information("Zaldelin Daemon {Version} serving {Pipe}", AppInfo.Version, IpcConstants.PipeName);
        // An instance that never waits keeps the shared listening socket open between one accepted
        // connection and the next waiting instance, so a client arriving then is not dropped.
        using var keeper = new NamedPipeServerStream(IpcConstants.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        while (!_shutdown.IsCancellationRequested)
        {
            // One server instance waits for each next connection; a connected one is served on its own task.
            var pipe = new NamedPipeServerStream(IpcConstants.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_shutdown.Token);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            _ = Task.Run(() => Serve(pipe));
        }
        _log.Information("Zaldelin Daemon stopped");
        return 0;
    }

    private static async Task<bool> AlreadyRunning()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(500);
            using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(client, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(IpcMessage.For(IpcCommand.Ping)));
            using var cts = new CancellationTokenSource(1000);
            var line = await reader.ReadLineAsync(cts.Token);
            return line is not null && JsonSerializer.Deserialize<IpcMessage>(line)?.Command == IpcCommand.Pong;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// One request line in, one reply line out (none for one-way commands), then the connection closes.
    /// </summary>
    private static async Task Serve(NamedPipeServerStream pipe)
    {
        IpcMessage? request = null;
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var cts = new CancellationTokenSource(10000);
            var line = await reader.ReadLineAsync(cts.Token);
            if (line is null) return;
            request = JsonSerializer.Deserialize<IpcMessage>(line);
            if (request is null) return;

            var reply = await Handle(request);
            if (reply is not null)
            {
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                await writer.WriteLineAsync(JsonSerializer.Serialize(reply));
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Serving {Command} failed", request?.Command);
        }
        finally
        {
            await pipe.DisposeAsync();
            if (request?.Command == IpcCommand.Shutdown)
                _shutdown.Cancel();
        }
    }

    private static DaemonStatus Status() => new() { IsTracking = _tracking, AccessibilityGranted = true };

    /// <summary>A null value travels as a null payload; anything else as its JSON.</summary>
    private static IpcMessage Reply<T>(IpcCommand command, T? value) where T : class =>
        value is null ? IpcMessage.For(command) : IpcMessage.For(command, value);

    private static async Task<IpcMessage?> Handle(IpcMessage request)
    {
        _log.Debug("Command {Command}", request.Command);
        switch (request.Command)
        {
            case IpcCommand.Ping:
                return IpcMessage.For(IpcCommand.Pong, Status());
            case IpcCommand.StatusRequest:
                return IpcMessage.For(IpcCommand.StatusResponse, _tracking ? "Tracking" : "Idle");
            case IpcCommand.ToggleTracking:
                _tracking = !_tracking;
                _log.Information("Tracking {State}", _tracking ? "started" : "stopped");
                return IpcMessage.For(IpcCommand.ToggleTrackingResponse, Status());
            case IpcCommand.StartTracking:
            case IpcCommand.StopTracking:
                _tracking = request.Command == IpcCommand.StartTracking;
                _log.Information("Tracking {State}", _tracking ? "started" : "stopped");
                return null;

            case IpcCommand.LoggedUserInfo:
                return Reply(IpcCommand.LoggedUserInfoResponse, DaemonStore.SignedInUser());
            case IpcCommand.SaveUserInfo:
                {
                    var user = request.GetPayload<User>();
                    return IpcMessage.For(IpcCommand.SaveUserInfoResponse,
                        user is null ? "ERR" : DaemonStore.SaveUser(user).ToString());
                }
            case IpcCommand.UserByEmail:
                return Reply(IpcCommand.UserByEmailResponse, DaemonStore.UserByEmail(request.Payload));
            case IpcCommand.LoggedUserSettings:
                {
                    var user = DaemonStore.UserById(request.GetPayload<int>());
                    return Reply(IpcCommand.LoggedUserSettingsResponse, user is null ? null : Setting.FromUser(user));
                }
            case IpcCommand.LoggedUserSettingsAPI:
                return Reply(IpcCommand.LoggedUserSettingsAPIResponse, await ApiClient.GetSettings(request.Payload));
            case IpcCommand.SaveUserSettings:
                {
                    var setting = request.GetPayload<Setting>();
                    var user = setting is null ? null : DaemonStore.SaveSettings(setting);
                    if (user is not null)
                        _ = ApiClient.PostSettings(user);
                    return IpcMessage.For(IpcCommand.SaveUserSettingsResponse, user is null ? "ERR" : "OK");
                }
            case IpcCommand.PatchUserLanguage:
                {
                    var change = request.GetPayload<IPCUserLanguageRequest>();
                    if (change is not null) DaemonStore.UpdateUser(change.UserId, u => u.Language = change.Language);
                    return null;
                }
            case IpcCommand.SkipVersion:
                {
                    var change = request.GetPayload<IPCUserSkipVersionRequest>();
                    if (change is not null) DaemonStore.UpdateUser(change.UserId, u => u.LastSkipVersion = change.Version);
                    return null;
                }
            case IpcCommand.UpdateUserAutoLog:
                {
                    var change = request.GetPayload<IPCUserLogRequest>();
                    if (change is not null) DaemonStore.UpdateUser(change.UserId, u => u.AutoLogin = change.AutoLog);
                    return null;
                }
            case IpcCommand.PatchUserEncryptionPass:
                {
                    var change = request.GetPayload<IPCUserPatcEncryptionRequest>();
                    if (change is not null) DaemonStore.UpdateUser(change.UserId, u => u.EncryptionKey = change.EncryptionKey);
                    return null;
                }

            case IpcCommand.SyncNow:
                return IpcMessage.For(IpcCommand.SyncNowResponse, await ApiClient.Sync());
            case IpcCommand.Shutdown:
                _log.Information("Shutdown requested");
                return IpcMessage.For(IpcCommand.ShutdownResponse);
            case IpcCommand.InsertManualLog:
                {
                    var manual = request.GetPayload<ManualLogRequest>();
                    return IpcMessage.For(IpcCommand.InsertManualLogResponse, manual is null
                        ? ManualLogResponse.Fail(ManualLogResult.InvalidRequest, "No manual entry in the request")
                        : DaemonStore.InsertManualLog(manual));
                }
            case IpcCommand.DashboardTimerInfo:
                return Reply(IpcCommand.DashboardTimerInfoResponse, DaemonStore.Today());
            case IpcCommand.DaemonVersionInfo:
                return IpcMessage.For(IpcCommand.DaemonVersionInfoResponse, await ApiClient.LatestVersion(request.GetPayload<bool>()));
            case IpcCommand.DashboardGetDailyEventList:
                return IpcMessage.For(IpcCommand.DashboardGetDailyEventListResponse, DaemonStore.DailyEvents());

            default:
                // Replies and SetCypherPass are not requests the desktop sends.
                _log.Warning("Unexpected command {Command}", request.Command);
                return null;
        }
    }
}
