// Stand-in for the Zaldelin Daemon: what it asks of the web API at ZALDELIN_API_URL (default
// AppInfo.ApiPath) — the latest version, the user's server settings and the activity upload.
using System.Net.Http.Json;
using Serilog;
using Zaldelin.Shared;
using Zaldelin.Shared.Logging;
using Zaldelin.Shared.Models;

namespace ZaldelinDaemon;

internal static class ApiClient
{
    public const string ApiUrlVariable = "ZALDELIN_API_URL";

    private static readonly ILogger _log = Log.ForContext(typeof(ApiClient));
    private static readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly SemaphoreSlim _syncGate = new(1, 1);

    private static string Api
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(ApiUrlVariable);
            return (string.IsNullOrWhiteSpace(configured) ? AppInfo.ApiPath : configured).TrimEnd('/');
        }
    }

    /// <summary>The desktop waits 3 s for settings and 15 s for the rest, so each call ends before that.</summary>
    private static CancellationTokenSource Within(int milliseconds) => new(milliseconds);

    private static void LogFailure(Exception ex, string what) =>
        _log.Write(AppLogging.HttpFailureLevel(ex), ex, "{What} failed", what);

    /// <summary>GET {api}/Settings/{email}; null when the API has none or can't be reached.</summary>
    public static async Task<SettingRes?> GetSettings(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        try
        {
            using var cts = Within(2000);
            using var response = await _http.GetAsync($"{Api}/Settings/{Uri.EscapeDataString(email)}", cts.Token);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<SettingRes>(cts.Token);
        }
        catch (Exception ex)
        {
            LogFailure(ex, "Reading the server settings");
            return null;
        }
    }

    /// <summary>POST {api}/Settings with the user's saved settings; best effort.</summary>
    public static async Task PostSettings(User user)
    {
        try
        {
            using var cts = Within(5000);
            using var response = await _http.PostAsJsonAsync($"{Api}/Settings", new SettingReq
            {
                userEmail = user.Email,
                autoStart = user.AutoStart != 0,
                autoLogin = user.AutoLogin != 0,
                useCommentShortcut = user.HotKey != 0,
                logTimeIntervalFilter = user.MinTimeDurationDisplay,
            }, cts.Token);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            LogFailure(ex, "Sending the settings to the server");
        }
    }

    /// <summary>
    /// POST {api}/Activity with the rows not yet sent (an empty list when there are none), then marks
    /// them sent. False when the API can't be reached or refuses.
    /// </summary>
    public static async Task<bool> Sync()
    {
        await _syncGate.WaitAsync();
        try
        {
            var email = DaemonStore.SignedInUser()?.Email;
            var rows = DaemonStore.Unsent();
            var now = DateTime.Now;
            var body = rows.Select(r => new DeamonActivityReq
            {
                Id = r.Id,
                UserEmail = email,
                PublishTime = now,
                TrackTimeStart = r.TrackStart,
                TrackTimeStop = r.TrackStop,
                TimeInterval = r.TimeInterval,
                ProcessName = r.ProcessName,
                WindowName = r.WindowName,
                IsEncrypted = r.IsEncrypted,
                Status = r.Status,
                DeviceName = r.DeviceName,
                Version = r.DeamonVersion,
                IsManuallyInserted = r.IsComment || r.IsPhoneCall,
                ManualInsertType = r.IsPhoneCall ? "PhoneCall" : r.IsComment ? "Comment" : null,
                IsComment = r.IsComment,
            }).ToList();

            using var cts = Within(10000);
            using var response = await _http.PostAsJsonAsync($"{Api}/Activity", body, cts.Token);
            response.EnsureSuccessStatusCode();
            var answer = await response.Content.ReadFromJsonAsync<DeamonActivityResponse>(cts.Token);
            DaemonStore.MarkSent(rows.Select(r => r.Id).ToList());
            _log.Information("Synchronised {Count} activities (version supported: {Supported})", rows.Count, answer?.IsVersionSupported);
            return true;
        }
        catch (Exception ex)
        {
            LogFailure(ex, "Synchronising activities");
            return false;
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Asks the API for the latest version. An update is available when the offered version is newer
    /// than this install and, unless the API forces it or the user asked (force), not the version the
    /// user skipped. On failure the reply says no update and carries no version.
    /// </summary>
    public static async Task<DaemonLatestVersionResponse> LatestVersion(bool force)
    {
        var user = DaemonStore.SignedInUser();
        try
        {
            using var cts = Within(10000);
            using var response = await _http.PostAsJsonAsync(Api + DaemonVersionCheckRequest.EndpointFor(user?.Email),
                DaemonVersionCheckRequest.ForThisInstall(AppInfo.Version), cts.Token);
            response.EnsureSuccessStatusCode();
            var latest = await response.Content.ReadFromJsonAsync<DaemonLatestVersionResponse>(cts.Token)
                ?? throw new InvalidDataException("Empty version reply");
            bool skipped = !force && !latest.ForceUpdate && latest.VersionInfo == user?.LastSkipVersion;
            latest.UpdateAvalable = IsNewer(latest.VersionInfo, AppInfo.Version) && !skipped;
            return latest;
        }
        catch (Exception ex)
        {
            LogFailure(ex, "Checking the latest version");
            return new DaemonLatestVersionResponse { UpdateAvalable = false, VersionInfo = "" };
        }
    }

    /// <summary>Compares the numeric part ("1.2.3" of "1.2.3-prerelease"); unparsable text is never newer.</summary>
    private static bool IsNewer(string offered, string current)
    {
        static Version? Parse(string text) =>
            Version.TryParse(text.Split('-', '+')[0].Trim().TrimStart('v', 'V'), out var version) ? version : null;
        var o = Parse(offered);
        var c = Parse(current);
        return o is not null && c is not null && o > c;
    }
}
