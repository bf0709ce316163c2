/*
 * Holds fixed app constants and values worked out from the running OS: the daemon's file and
 * process names, where the daemon binary sits, and the platform and CPU labels used for daemon
 * version checks. PlatformName and Architecture are computed once, when the class is first used,
 * and then kept.
 */
using System.Runtime.InteropServices;

namespace Zaldelin.Shared;

public static class AppInfo
{
    public const string Version = "0.10.2";

    public const string ApiPath = "https://api.zaldelin.example/api";

    public const string MacDaemonBundleName = "Zaldelin Daemon.app";

    public static string DaemonFileName => OperatingSystem.IsWindows() ? "Zaldelin Daemon.exe" : "Zaldelin Daemon";

    public static string DaemonProcessName => OperatingSystem.IsWindows() ? "Zaldelin Daemon" : "Zaldelin Daem";

    /// <summary>
    /// macOS ships the daemon inside the desktop bundle's Helpers directory.
    /// </summary>
    public static string DaemonPath
    {
        get
        {
            if (OperatingSystem.IsMacOS())
            {
                // Climbs from the app's base folder to its parent and then into Helpers/Zaldelin
                // Daemon.app/Contents/MacOS/Zaldelin Daemon. If no file is there, the plain path
                // beside the app below is used.
                var bundled = Path.GetFullPath(Path.Combine(
                    AppContext.BaseDirectory, "..", "Helpers", MacDaemonBundleName, "Contents", "MacOS", DaemonFileName));
                if (File.Exists(bundled))
                    return bundled;
            }
            return Path.Combine(AppContext.BaseDirectory, DaemonFileName);
        }
    }

    private static string ResolvePlatformName()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsLinux()) return ResolveLinuxFamily();
        // Any OS other than the three above is labeled "windows".
        return "windows";
    }

    /// <summary>
    /// Best-effort distro-family detection from /etc/os-release for the daemon auto-updater.
    /// </summary>
    private static string ResolveLinuxFamily()
    {
        var ids = new List<string>();
        try
        {
            foreach (var raw in File.ReadAllLines("/etc/os-release"))
            {
                if (raw.StartsWith("ID=") || raw.StartsWith("ID_LIKE="))
                {
                    // Takes the text after the first '=', strips spaces and surrounding quotes,
                    // and lowercases it, so ID_LIKE="Ubuntu Debian" gives "ubuntu debian".
                    var value = raw[(raw.IndexOf('=') + 1)..].Trim().Trim('"', '\'').ToLowerInvariant();
                    // ID entries go to the front so they win over ID_LIKE, whatever order the file
                    // lists them in.
                    if (raw.StartsWith("ID="))
                        ids.InsertRange(0, value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    else
                        ids.AddRange(value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
            }
        }
        catch (Exception) { }

        // The first known id decides. ID=linuxmint with ID_LIKE=ubuntu gives [linuxmint, ubuntu]
        // and so "debian". An unreadable file or no match also gives "debian".
        foreach (var id in ids)
        {
            switch (id)
            {
                case "debian" or "ubuntu": return "debian";
                case "fedora" or "centos" or "rhel" or "suse": return "redhat";
                case "arch" or "archlinux": return "archlinux";
            }
        }
        return "debian";
    }

    public static string PlatformName { get; } = ResolvePlatformName();

    /// <summary>
    /// CPU family for daemon updates.
    /// </summary>
    public static string Architecture { get; } = RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
}
