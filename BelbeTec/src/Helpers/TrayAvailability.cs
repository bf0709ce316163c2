using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Tmds.DBus.Protocol;

namespace BelbeTec.Helpers;

/// <summary>
/// Whether a hidden window can come back through the tray icon: always on Windows, never on macOS
/// (the dock does that), and on Linux only while a StatusNotifierWatcher is on the session bus.
/// </summary>
public static class TrayAvailability
{
    private static bool? _canHide;

    public static bool CanHideToTray() => _canHide ??= OperatingSystem.IsWindows()
        || (OperatingSystem.IsLinux() && Task.Run(HasStatusNotifierWatcherAsync).Wait(2000) && _hasWatcher);

    private static bool _hasWatcher;

    private static async Task HasStatusNotifierWatcherAsync()
    {
        try
        {
            var address = DBusAddress.Session;
            if (address is null) return;
            using var connection = new DBusConnection(address);
            await connection.ConnectAsync();
            MessageBuffer message;
            using (var writer = connection.GetMessageWriter())
            {
                writer.WriteMethodCallHeader(destination: "org.freedesktop.DBus", path: "/org/freedesktop/DBus",
                    @interface: "org.freedesktop.DBus", member: "NameHasOwner", signature: "s");
                writer.WriteString("org.kde.StatusNotifierWatcher");
                message = writer.CreateMessage();
            }
            _hasWatcher = await connection.CallMethodAsync(message, (Message reply, object? _) => reply.GetBodyReader().ReadBool(), null);
        }
        catch (Exception)
        {
            _hasWatcher = false;
        }
    }

    /// <summary>
    /// Hides the window where the tray can bring it back, else minimises it.
    /// </summary>
    public static void HideToTray(Window window)
    {
        if (CanHideToTray())
            window.Hide();
        else
            window.WindowState = WindowState.Minimized;
    }
}
