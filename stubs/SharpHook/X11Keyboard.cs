// Stand-in for the SharpHook package: reads key presses from the X11 display.
namespace SharpHook;

internal static class X11Keyboard
{
    /// <summary>Blocks until cancelled, calling pressed for every key pressed on the display.</summary>
    public static void Read(Action<KeyCode, EventMask> pressed, CancellationToken stop)
    {
        // TODO: filled in by the X11 reader.
    }
}
