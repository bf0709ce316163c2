/*
 * Stored user row. AutoLogin, HotKey and AutoStart are ints, and Setting.FromUser reads HotKey and
 * AutoStart as bools. Both notification flags default to on, and the comment hot key defaults to
 * modifiers 0x3 with code "VcF12".
 */
namespace Zaldelin.Shared.Models;

public class User
{
    public int Id { get; set; }
    public string? Language { get; set; }
    public string? Name { get; set; }
    public string? Lastname { get; set; }
    public string? Email { get; set; }
    public int AutoLogin { get; set; }
    public string? EncryptionKey { get; set; }
    public bool ConsentAnalysisData { get; set; }
    public bool UseTodayNotification { get; set; } = true;
    public bool UseEnteredDataNotification { get; set; } = true;
    public int HotKey { get; set; }
    public int MinTimeDurationDisplay { get; set; }
    public int AutoStart { get; set; }
    public string? LastSkipVersion { get; set; }
    public int CommentHotKeyModifiers { get; set; } = 0x3;
    public string CommentHotKeyCode { get; set; } = "VcF12";
}
