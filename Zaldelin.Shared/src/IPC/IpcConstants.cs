/*
 * Shared IPC pipe name and three durations in milliseconds: 5, 3 and 15 seconds.
 */
namespace Zaldelin.Shared.IPC
{
    public static class IpcConstants
    {
        public const string PipeName = "zaldelin-daemon";
        public const int WatchdogIntervalMs = 5000;
        public const int PingTimeoutMs = 3000;
        public const int DataTimeoutMs = 15000;
    }
}
