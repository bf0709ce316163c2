using System;
using System.Linq;
using Zaldelin.Shared;
using Zaldelin.Shared.DBContext;
using Zaldelin.Shared.Models;
using Serilog;

namespace BelbeTec.Controllers;

/// <summary>
/// The signed-in user's settings as the running program uses them, today's day record and the
/// latest version the daemon reported.
/// </summary>
public static class ConfigController
{
    /// <summary>
    /// Blank 16x16 placeholder art, base64 PNG.
    /// </summary>
    private const string BlankIcon = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAEklEQVR4nGNgGAWjYBSMAggAAAQQAAFVN1rQAAAAAElFTkSuQmCC";

    public static string DefaultIcon => BlankIcon;
    public static string DefaultCommentIcon => BlankIcon;
    public static string DefaultPhoneIcon => BlankIcon;

    public static string Version => AppInfo.Version;

    /// <summary>
    /// Never null; a First_Record in year 1 means nothing is recorded today yet.
    /// </summary>
    public static Day Day { get; set; } = new();

    public static bool AutoStartup { get; set; }
    public static bool UseHotKeyForComment { get; set; }
    public static bool ShowNotificationToday { get; set; } = true;
    public static bool ShowNotificationNotEnteredData { get; set; } = true;
    public static HotKeyModifiers CommentHotKeyModifiers { get; set; } = HotKeyModifiers.Ctrl | HotKeyModifiers.Alt;
    public static string CommentHotKeyCode { get; set; } = "VcF12";
    public static int MinTimeDurationDisplay { get; set; }

    public static DaemonLatestVersionResponse DaemonLatest { get; set; } = new();

    /// <summary>
    /// The global keyboard hook of the comment shortcut, while one runs.
    /// </summary>
    public static IDisposable? hook { get; set; }

    /// <summary>
    /// Reads today's record from the Days table; without one Day stays empty.
    /// </summary>
    public static void SetDay()
    {
        try
        {
            using var db = new TempDBContext();
            var today = DateTime.Today;
            Day = db.Days.AsEnumerable().LastOrDefault(d => d.First_Record.Date == today) ?? new Day();
        }
        catch (Exception ex)
        {
            Log.ForContext(typeof(ConfigController)).Warning(ex, "Reading today's record failed");
            Day = new Day();
        }
    }
}
