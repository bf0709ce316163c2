using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AvaDevTools;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.Views;
using Zaldelin.Shared.Helpers;
using Serilog;

namespace BelbeTec;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
#if DEBUG
        // The devtools inspector (F12) over every window of the program.
        this.AttachAvaDevTools();
#endif
        // Only logs; Handled stays false, so the exception still propagates after logging.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.ForContext<App>().Error(e.Exception, "Unhandled exception on the UI thread");
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A second copy stops here: no migrations, autostart handling or main window, only the
            // notice.
            if (!SingleInstanceHelper.TryAcquire())
            {
                Log.ForContext<App>().Information("Another instance is already running; showing AlreadyRunningWindow");
                // Language resources are applied first because the notice text comes from
                // DynamicResource keys.
                LanguageHelper.Apply(null);
                desktop.MainWindow = new AlreadyRunningWindow();
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // Columns are ensured before any settings are read or the main window is built.
            DataMigrationHandler.EnsureColumns();
            AutostartLaunch.Init(desktop.Args);
            ConfigController.SetDay();
            KeyboardHotKeyConfig.IsOpen = false;
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
