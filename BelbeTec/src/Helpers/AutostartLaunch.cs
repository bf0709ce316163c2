using System;

namespace BelbeTec.Helpers;
/// <summary>
/// True if Zaldelin Desktop was launched automatically on login (the OS is configured to pass the flag).
/// </summary>
public static class AutostartLaunch
{
    /// <summary>
    /// Argument the OS autostart entry passes when launching the app at login.
    /// </summary>
    public const string Argument = "--autostart";

    public static bool StartMinimized { get; private set; }

    public static void Init(string[] args)
    {
        // Case-insensitive match anywhere in args; null args give false.
        StartMinimized = args != null && Array.Exists(args, a => string.Equals(a, Argument, StringComparison.OrdinalIgnoreCase));
    }

    public static void End()
    {
        // Once cleared, only another Init call can set it again.
        StartMinimized = false;
    }
}
