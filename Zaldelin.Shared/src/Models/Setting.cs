/*
 * Settings DTO built from a stored User row, then partly overwritten by values the server returns.
 */
namespace Zaldelin.Shared.Models;

public class Setting
{
    public bool AutoStart { get; set; }
    public int MinTimeDurationDisplay { get; set; }
    public bool UseHotKeyForComment { get; set; }
    public bool UseTodayNotification { get; set; }
    public bool UseEnteredDataNotification { get; set; }
    public HotKeyModifiers? CommentHotKeyModifiers { get; set; }
    /// <summary>
    /// FromUser below turns the int flags into bools with Convert.ToBoolean, so any nonzero value,
    /// e.g. AutoStart 2, becomes true, and it casts the stored int modifiers straight to
    /// HotKeyModifiers.
    /// </summary>
    public string? CommentHotKeyCode { get; set; }

    // Mirrors a user row into the settings DTO.
    public static Setting FromUser(User user) => new()
    {
        AutoStart = Convert.ToBoolean(user.AutoStart),
        MinTimeDurationDisplay = user.MinTimeDurationDisplay,
        UseHotKeyForComment = Convert.ToBoolean(user.HotKey),
        UseTodayNotification = user.UseTodayNotification,
        UseEnteredDataNotification = user.UseEnteredDataNotification,
        CommentHotKeyModifiers = (HotKeyModifiers)user.CommentHotKeyModifiers,
        CommentHotKeyCode = user.CommentHotKeyCode
    };

    // Overlays the server-confirmed subset.
    public void OverlayFrom(SettingRes remote)
    {
        // Only these three fields change; notification flags and hot-key settings keep their
        // values, and remote.autoLogin is not used.
        AutoStart = remote.autoStart;
        MinTimeDurationDisplay = remote.logTimeIntervalFilter;
        UseHotKeyForComment = remote.useCommentShortcut;
    }
}
