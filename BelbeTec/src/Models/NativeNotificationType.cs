namespace BelbeTec.Models;

/// <summary>
/// Severity of a NativeNotification; the daemon-closed alert in DashboardViewModel uses Error.
/// </summary>
public enum NativeNotificationType
{
    Info,
    Warning,
    Error,
}
