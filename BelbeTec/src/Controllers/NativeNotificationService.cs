using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Threading;
using BelbeTec.Models;
using BelbeTec.Views;
using Serilog;

namespace BelbeTec.Controllers;

/// <summary>
/// Shows a notification through the desktop's notification service (notify-send on Linux), and
/// the program's own toast where there is none.
/// </summary>
public static class NativeNotificationService
{
    public static async Task ShowAsync(NativeNotification notification)
    {
        // The short-circuit tries notify-send only on Linux; if it is missing, times out or exits
        // non-zero, the in-app toast is shown instead.
        if (OperatingSystem.IsLinux() && await NotifySendAsync(notification))
            return;
        // The toast is a control, so it is built and shown on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var toast = new CustomToastNotification($"{notification.Title}\n{notification.Body}");
            if (notification.OnClick is not null)
                toast.PointerPressed += (_, _) => notification.OnClick();
            toast.Show();
        });
    }

    private static async Task<bool> NotifySendAsync(NativeNotification notification)
    {
        try
        {
            var start = new ProcessStartInfo("notify-send") { RedirectStandardError = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("--app-name=Zaldelin Desktop");
            start.ArgumentList.Add("--urgency=" + (notification.Type == NativeNotificationType.Error ? "critical" : "normal"));
            if (notification.IconPath is not null) start.ArgumentList.Add("--icon=" + notification.IconPath);
            start.ArgumentList.Add(notification.Title);
            start.ArgumentList.Add(notification.Body);
            // A missing notify-send throws here, and the catch turns that into false so the caller
            // falls back to the toast.
            using var process = Process.Start(start)!;
            var exited = process.WaitForExitAsync();
            // After 5 s without exiting, the process is killed and counted as a failure.
            if (await Task.WhenAny(exited, Task.Delay(5000)) != exited)
            {
                process.Kill();
                return false;
            }
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log.ForContext(typeof(NativeNotificationService)).Debug(ex, "notify-send is not available");
            return false;
        }
    }
}
