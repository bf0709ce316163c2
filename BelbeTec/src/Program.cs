using System;
using Avalonia;

namespace BelbeTec;

sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Before any WebView2 usage, so no other writer locks its fixed unpackaged data folder.
        Zaldelin.Shared.Logging.AppLogging.Initialize("Desktop");
        ConfigureWebViewDataFolder();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    private static void ConfigureWebViewDataFolder()
    {
        // WEBVIEW2_USER_DATA_FOLDER only affects WebView2, which is Windows-only.
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            System.IO.Directory.CreateDirectory(Zaldelin.Shared.AppPaths.WebView);
            // The variable is set in this process before the app starts, so every WebView2 created
            // later uses this folder.
            Environment.SetEnvironmentVariable(
                "WEBVIEW2_USER_DATA_FOLDER", Zaldelin.Shared.AppPaths.WebView);
        }
        catch (Exception ex)
        {
            // Failure is only logged; start-up continues without the fixed folder.
            Serilog.Log.ForContext<Program>().Warning(
                ex, "Could not set the WebView2 user data folder");
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
