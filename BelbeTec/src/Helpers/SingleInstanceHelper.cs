using System.Threading;

namespace BelbeTec.Helpers;

/// <summary>
/// The first copy of the program holds a named mutex for its whole life.
/// </summary>
public static class SingleInstanceHelper
{
    private static Mutex? _mutex;

    public static bool IsPrimaryInstance { get; private set; }

    public static bool TryAcquire()
    {
        _mutex ??= new Mutex(false, "Zaldelin.Desktop.SingleInstance");
        try
        {
            IsPrimaryInstance = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            IsPrimaryInstance = true;
        }
        return IsPrimaryInstance;
    }
}
