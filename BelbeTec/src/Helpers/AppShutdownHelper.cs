/*
 * Keeps a process-wide exiting flag and routes exit requests. Once MarkExiting has set the flag,
 * Exit does nothing. Otherwise the desktop lifetime's MainWindow handles the shutdown, or the
 * process ends with exit code 0.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using BelbeTec.Views;
using Serilog;

namespace BelbeTec.Helpers;
public static class AppShutdownHelper
{
    public static bool IsExiting { get; private set; }
    public static void MarkExiting()
    {
        IsExiting = true;
    }
    public static void Exit()
    {
        if (IsExiting)
            return;

        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is MainWindow window)
        {
            window.ExitApplicationAsync();
            return;
        }

        Log.ForContext(typeof(AppShutdownHelper)).Warning("No MainWindow available; exiting directly");
        Environment.Exit(0);
    }
}
