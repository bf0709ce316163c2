using Zaldelin.Shared.Helpers;
using Zaldelin.Shared.IPC;
using Zaldelin.Shared.Models;

namespace Zaldelin.Tests.Shared;

public class ModelTests
{
    [Fact]
    public void IpcPayloadRoundTripsAndNullGivesDefault()
    {
        var message = IpcMessage.For(IpcCommand.SaveUserInfo, new User { Id = 4, Email = "a@b" });
        var json = System.Text.Json.JsonSerializer.Serialize(message);
        var back = System.Text.Json.JsonSerializer.Deserialize<IpcMessage>(json)!;
        Assert.Equal(IpcCommand.SaveUserInfo, back.Command);
        Assert.Equal("a@b", back.GetPayload<User>()!.Email);
        // With no payload, GetPayload gives the type's default: null for User, false for bool.
        Assert.Null(IpcMessage.For(IpcCommand.Ping).GetPayload<User>());
        Assert.False(IpcMessage.For(IpcCommand.Ping).GetPayload<bool>());
    }

    [Fact]
    public void SettingsComeFromUserAndServerOverlaysThreeFields()
    {
        // AutoStart 2 reads as true, HotKey 0 turns off the comment hotkey, and modifier value 5
        // maps to Ctrl | Shift.
        var setting = Setting.FromUser(new User { AutoStart = 2, HotKey = 0, MinTimeDurationDisplay = 30, UseTodayNotification = false, CommentHotKeyModifiers = 5, CommentHotKeyCode = "VcK" });
        Assert.True(setting.AutoStart);
        Assert.False(setting.UseHotKeyForComment);
        Assert.Equal(HotKeyModifiers.Ctrl | HotKeyModifiers.Shift, setting.CommentHotKeyModifiers);
        // Only autoStart, useCommentShortcut and logTimeIntervalFilter are taken. autoLogin is
        // ignored, and the other fields keep their values.
        setting.OverlayFrom(new SettingRes { autoStart = false, useCommentShortcut = true, logTimeIntervalFilter = 60, autoLogin = true });
        Assert.Equal((false, true, 60, false, "VcK"), (setting.AutoStart, setting.UseHotKeyForComment, setting.MinTimeDurationDisplay, setting.UseTodayNotification, setting.CommentHotKeyCode));
    }

    [Fact]
    public void VersionRoutesAndPrereleaseFlag()
    {
        // The email is escaped into the path. A blank value falls back to the route without it.
        Assert.Equal("/Daemon/lastversionV2/a%2Bb%40x", DaemonVersionCheckRequest.EndpointFor("a+b@x"));
        Assert.Equal("/Daemon/lastversion", DaemonVersionCheckRequest.EndpointFor("  "));
        // The prerelease flag comes from the zip file name, and an empty response gives false.
        Assert.True(new DaemonLatestVersionResponse { ZipFile = "Setup-PreRelease.zip" }.IsPrerelease);
        Assert.False(new DaemonLatestVersionResponse().IsPrerelease);
    }

    [Fact]
    public void DateTimeHelperConversions()
    {
        Assert.Equal(new DateTime(2023, 8, 31, 12, 0, 0), DateTimeHelper.GetDateTimeWithoutMs("2023-08-31 12:00:00.750"));
        Assert.Equal(new DateTime(2023, 8, 31, 23, 59, 59), DateTimeHelper.GetDateTimeEndDayLimit("2023-08-31 08:15"));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), DateTimeHelper.GetDate());
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", DateTimeHelper.GetUTCDateTime());
        // Compared with the local clock, with a 2-second tolerance.
        Assert.True(Math.Abs((DateTime.Parse(DateTimeHelper.GetDateTime()) - DateTime.Now).TotalSeconds) < 2);
    }
}
