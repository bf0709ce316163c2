using System;
using System.Threading.Tasks;
using BelbeTec.IPC;
using Zaldelin.Shared;
using Zaldelin.Shared.Models;

namespace BelbeTec.Controllers;

public static class UpdateController
{
    private static bool _isRunningPrerelease;

    /// <summary>
    /// True when the release the server names for this install is the running version and a
    /// prerelease.
    /// </summary>
    public static bool IsRunningPrerelease
    {
        get => _isRunningPrerelease;
        private set
        {
            if (_isRunningPrerelease == value) return;
            _isRunningPrerelease = value;
            RunningPrereleaseChanged?.Invoke(value);
        }
    }

    public static event Action<bool>? RunningPrereleaseChanged;

    /// <summary>
    /// Asks the daemon for the latest version and keeps it in ConfigController.DaemonLatest.
    /// </summary>
    public static async Task<DaemonLatestVersionResponse> GetLatestAsync(bool force)
    {
        var latest = await DaemonIpcClient.GetDaemonVersion(force);
        ConfigController.DaemonLatest = latest;
        IsRunningPrerelease = latest.IsPrerelease && latest.VersionInfo == AppInfo.Version;
        return latest;
    }
}
