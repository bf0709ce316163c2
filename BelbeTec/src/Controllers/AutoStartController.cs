using System;
using System.IO;
using BelbeTec.Helpers;

namespace BelbeTec.Controllers;

/// <summary>
/// The OS login entry that starts the program with AutostartLaunch.Argument.
/// </summary>
public static class AutoStartController
{
    private const string EntryName = "Zaldelin Desktop";

    public static void SetAutoStartup(bool enabled)
    {
        // If the process path is unknown, the entry is written with an empty program path.
        var program = Environment.ProcessPath ?? "";
        if (OperatingSystem.IsWindows())
        {
            // The Windows Run value is the quoted program path followed by the autostart argument,
            // so a path with spaces stays one token.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled) run.SetValue(EntryName, $"\"{program}\" {AutostartLaunch.Argument}");
            else run.DeleteValue(EntryName, false);
            return;
        }

        string entry;
        string text;
        if (OperatingSystem.IsMacOS())
        {
            entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", "com.zaldelin.desktop.plist");
            text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>\n<key>Label</key><string>com.zaldelin.desktop</string>\n"
                + $"<key>ProgramArguments</key><array><string>{program}</string><string>{AutostartLaunch.Argument}</string></array>\n<key>RunAtLoad</key><true/>\n</dict></plist>\n";
        }
        else
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // This follows the XDG rule: an unset or empty XDG_CONFIG_HOME means ~/.config.
            if (string.IsNullOrEmpty(config))
                config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            entry = Path.Combine(config, "autostart", "zaldelin-desktop.desktop");
            text = $"[Desktop Entry]\nType=Application\nName={EntryName}\nExec=\"{program}\" {AutostartLaunch.Argument}\nX-GNOME-Autostart-enabled=true\n";
        }

        if (enabled)
        {
            // The LaunchAgents or autostart folder may not exist yet, so it is created before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
            File.WriteAllText(entry, text);
        }
        else if (File.Exists(entry))
        {
            File.Delete(entry);
        }
    }
}
