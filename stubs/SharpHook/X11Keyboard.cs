// Stand-in for the SharpHook package: reads key presses from the X11 display.
// Uses XInput2 raw key events (libX11.so.6 + libXi.so.6) selected on the root window, so every
// key pressed on the display is seen, including quick XTEST presses (xdotool); the modifier state
// is tracked here from the raw presses and releases.
using System.Runtime.InteropServices;

namespace SharpHook;

internal static unsafe class X11Keyboard
{
    private const string X11 = "libX11.so.6", Xi = "libXi.so.6";
    private const int GenericEvent = 35, XI_RawKeyPress = 13, XI_RawKeyRelease = 14, XIAllMasterDevices = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct XIEventMask { public int DeviceId; public int MaskLen; public byte* Mask; }

    // XGenericEventCookie (x86_64/arm64 layout): type, serial, send_event, display, extension, evtype, cookie, data.
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(32)] public int Extension;
        [FieldOffset(36)] public int EvType;
        [FieldOffset(48)] public void* Data;
    }

    [DllImport(X11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X11)] private static extern int XCloseDisplay(nint display);
    [DllImport(X11)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] private static extern int XQueryExtension(nint display, string name, out int opcode, out int firstEvent, out int firstError);
    [DllImport(X11)] private static extern int XPending(nint display);
    [DllImport(X11)] private static extern int XNextEvent(nint display, XEvent* ev);
    [DllImport(X11)] private static extern int XGetEventData(nint display, XEvent* ev);
    [DllImport(X11)] private static extern void XFreeEventData(nint display, XEvent* ev);
    [DllImport(X11)] private static extern nuint XkbKeycodeToKeysym(nint display, byte keycode, int group, int level);
    [DllImport(X11)] private static extern int XFlush(nint display);
    [DllImport(Xi)] private static extern int XIQueryVersion(nint display, ref int major, ref int minor);
    [DllImport(Xi)] private static extern int XISelectEvents(nint display, nint window, XIEventMask* masks, int count);

    /// <summary>Blocks until cancelled, calling pressed for every key pressed on the display.</summary>
    public static void Read(Action<KeyCode, EventMask> pressed, CancellationToken stop)
    {
        nint display;
        try
        {
            display = XOpenDisplay(0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return;
        }
        if (display == 0)
            return;
        try
        {
            Run(display, pressed, stop);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private static void Run(nint display, Action<KeyCode, EventMask> pressed, CancellationToken stop)
    {
        int major = 2, minor = 2;
        if (XQueryExtension(display, "XInputExtension", out var opcode, out _, out _) == 0 || XIQueryVersion(display, ref major, ref minor) != 0)
            return;
        var bits = stackalloc byte[4];
        bits[XI_RawKeyPress / 8] |= 1 << (XI_RawKeyPress % 8);
        bits[XI_RawKeyRelease / 8] |= 1 << (XI_RawKeyRelease % 8);
        var mask = new XIEventMask { DeviceId = XIAllMasterDevices, MaskLen = 4, Mask = bits };
        XISelectEvents(display, XDefaultRootWindow(display), &mask, 1);
        XFlush(display);

        var held = EventMask.None;
        XEvent ev;
        while (!stop.IsCancellationRequested)
        {
            if (XPending(display) == 0)
            {
                stop.WaitHandle.WaitOne(10);
                continue;
            }
            XNextEvent(display, &ev);
            if (ev.Type != GenericEvent || ev.Extension != opcode || XGetEventData(display, &ev) == 0)
                continue;
            try
            {
                if (ev.EvType is not (XI_RawKeyPress or XI_RawKeyRelease))
                    continue;
                var detail = *(int*)((byte*)ev.Data + 56); // XIRawEvent.detail: the keycode
                var keysym = XkbKeycodeToKeysym(display, (byte)detail, 0, 0);
                var modifier = Modifier(keysym);
                if (modifier != EventMask.None)
                    held = ev.EvType == XI_RawKeyPress ? held | modifier : held & ~modifier;
                else if (ev.EvType == XI_RawKeyPress && Key(keysym) is var key and not KeyCode.VcUndefined)
                    pressed(key, held);
            }
            finally
            {
                XFreeEventData(display, &ev);
            }
        }
    }

    private static EventMask Modifier(nuint keysym) => keysym switch
    {
        0xffe1 => EventMask.LeftShift,
        0xffe2 => EventMask.RightShift,
        0xffe3 => EventMask.LeftCtrl,
        0xffe4 => EventMask.RightCtrl,
        0xffe7 or 0xffeb => EventMask.LeftMeta,   // Meta_L, Super_L
        0xffe8 or 0xffec => EventMask.RightMeta,  // Meta_R, Super_R
        0xffe9 => EventMask.LeftAlt,
        0xffea or 0xfe03 => EventMask.RightAlt,   // Alt_R, ISO_Level3_Shift (AltGr)
        _ => EventMask.None,
    };

    private static KeyCode Key(nuint keysym) => keysym switch
    {
        >= 'a' and <= 'z' => KeyCode.VcA + (int)(keysym - 'a'),
        >= 'A' and <= 'Z' => KeyCode.VcA + (int)(keysym - 'A'),
        >= '0' and <= '9' => KeyCode.Vc0 + (int)(keysym - '0'),
        >= 0xffbe and <= 0xffc9 => KeyCode.VcF1 + (int)(keysym - 0xffbe),
        _ => KeyCode.VcUndefined,
    };
}
