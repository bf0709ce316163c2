using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BelbeTec.Views;
using SharpHook;
using Zaldelin.Shared.Models;

namespace BelbeTec.Controllers;

/// <summary>
/// The global comment shortcut and the one comment window it opens.
/// </summary>
public static class KeyboardHotKeyConfig
{
    /// <summary>
    /// True while a comment window is open, so a second one is not opened.
    /// </summary>
    public static bool IsOpen { get; set; }

    /// <summary>
    /// Starts the keyboard hook; the chord is read from ConfigController on every key press, so a
    /// changed chord takes effect at once.
    /// </summary>
    public static void SetHotKey()
    {
        if (ConfigController.hook is not null) return;
        var hook = new TaskPoolGlobalHook();
        hook.KeyPressed += (_, e) =>
        {
            if (Matches(e.Data.KeyCode, e.RawEvent.Mask))
                Dispatcher.UIThread.Post(() => ShowManualInput("shortcut"));
        };
        ConfigController.hook = hook;
        _ = hook.RunAsync();
    }

    public static void UnsetHotKey()
    {
        ConfigController.hook?.Dispose();
        ConfigController.hook = null;
    }

    internal static bool Matches(KeyCode key, EventMask mask)
    {
        if (!ConfigController.UseHotKeyForComment || key.ToString() != ConfigController.CommentHotKeyCode)
            return false;
        var pressed = HotKeyModifiers.None;
        if ((mask & EventMask.Ctrl) != 0) pressed |= HotKeyModifiers.Ctrl;
        if ((mask & EventMask.Alt) != 0) pressed |= HotKeyModifiers.Alt;
        if ((mask & EventMask.Shift) != 0) pressed |= HotKeyModifiers.Shift;
        return pressed == ConfigController.CommentHotKeyModifiers;
    }

    /// <summary>
    /// Opens the comment window; caller is "shortcut", "tray" or "mainwindow".
    /// </summary>
    public static void ShowManualInput(string caller)
    {
        if (IsOpen) return;
        IsOpen = true;
        var window = new ManualInputWindow(caller, "comment");
        window.Closed += (_, _) => IsOpen = false;
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (caller == "mainwindow" && owner is { IsVisible: true })
            window.ShowDialog(owner);
        else
            window.Show();
    }
}
