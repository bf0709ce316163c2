using System.Threading.Tasks;
using BelbeTec.IPC;
using Zaldelin.Shared.Models;

namespace BelbeTec.Controllers;

public static class UserSettingsController
{
    /// <summary>
    /// Local settings from the daemon, overlaid by the server's when it answers. applyHotKey also
    /// applies them to the running program (the comment shortcut).
    /// </summary>
    public static async Task LoadAsync(int userId, string? email, bool applyHotKey)
    {
        // GetLoggedUserSettings has no try, so a connect or read timeout throws out of LoadAsync.
        var setting = await DaemonIpcClient.GetLoggedUserSettings(userId) ?? new Setting();
        if (!string.IsNullOrEmpty(email))
        {
            var remote = await DaemonIpcClient.GetLoggedUserSettingsAPI(email);
            // Server values overlay the local ones; with no server answer the local settings
            // stand.
            if (remote is not null) setting.OverlayFrom(remote);
        }
        Apply(setting);

        // Without applyHotKey, the shortcut registration is left as it is.
        if (!applyHotKey) return;
        if (setting.UseHotKeyForComment)
            KeyboardHotKeyConfig.SetHotKey();
        else
            KeyboardHotKeyConfig.UnsetHotKey();
    }

    public static void Apply(Setting setting)
    {
        // The startup registration is touched only when the setting differs from the stored flag.
        if (ConfigController.AutoStartup != setting.AutoStart)
            AutoStartController.SetAutoStartup(setting.AutoStart);
        ConfigController.AutoStartup = setting.AutoStart;
        ConfigController.MinTimeDurationDisplay = setting.MinTimeDurationDisplay;
        ConfigController.UseHotKeyForComment = setting.UseHotKeyForComment;
        ConfigController.ShowNotificationToday = setting.UseTodayNotification;
        ConfigController.ShowNotificationNotEnteredData = setting.UseEnteredDataNotification;
        // Unset values default to Ctrl + Alt and F12.
        ConfigController.CommentHotKeyModifiers = setting.CommentHotKeyModifiers ?? (HotKeyModifiers.Ctrl | HotKeyModifiers.Alt);
        ConfigController.CommentHotKeyCode = string.IsNullOrEmpty(setting.CommentHotKeyCode) ? "VcF12" : setting.CommentHotKeyCode;
    }
}
