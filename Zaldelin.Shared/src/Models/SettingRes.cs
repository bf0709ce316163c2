/*
 * Server reply and request for synced settings; the request adds the user email, and both use the
 * lowercase names as given.
 */
namespace Zaldelin.Shared.Models;

public class SettingRes
{
    public bool autoStart { get; set; }
    public bool autoLogin { get; set; }
    public bool useCommentShortcut { get; set; }
    public int logTimeIntervalFilter { get; set; }
}

public class SettingReq
{
    public string? userEmail { get; set; }
    public bool autoStart { get; set; }
    public bool autoLogin { get; set; }
    public bool useCommentShortcut { get; set; }
    public int logTimeIntervalFilter { get; set; }
}
