// Stand-in for the SharpHook package: only the members Zaldelin Desktop calls.
// The hook reads the X11 keyboard of $DISPLAY, so a chord pressed anywhere on the display raises
// KeyPressed; without a display it runs and raises nothing.
namespace SharpHook;

public enum KeyCode
{
    VcUndefined,
    VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
    Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
    VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
}

[Flags]
public enum EventMask
{
    None = 0,
    LeftShift = 1 << 0,
    LeftCtrl = 1 << 1,
    LeftMeta = 1 << 2,
    LeftAlt = 1 << 3,
    RightShift = 1 << 4,
    RightCtrl = 1 << 5,
    RightMeta = 1 << 6,
    RightAlt = 1 << 7,
    Shift = LeftShift | RightShift,
    Ctrl = LeftCtrl | RightCtrl,
    Meta = LeftMeta | RightMeta,
    Alt = LeftAlt | RightAlt,
}

public struct KeyboardEventData
{
    public KeyCode KeyCode { get; set; }
}

public struct UioHookEvent
{
    public EventMask Mask { get; set; }
}

public sealed class KeyboardHookEventArgs(KeyboardEventData data, UioHookEvent rawEvent) : EventArgs
{
    public KeyboardEventData Data { get; } = data;
    public UioHookEvent RawEvent { get; } = rawEvent;
}

/// <summary>
/// RunAsync reads the keyboard on a pool thread until Dispose; KeyPressed is raised on that thread.
/// </summary>
public sealed class TaskPoolGlobalHook : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;

    public bool IsRunning { get; private set; }

    public Task RunAsync()
    {
        IsRunning = true;
        return Task.Run(() => X11Keyboard.Read(OnKeyPressed, _stop.Token)).ContinueWith(_ => IsRunning = false);
    }

    private void OnKeyPressed(KeyCode code, EventMask mask) =>
        KeyPressed?.Invoke(this, new KeyboardHookEventArgs(new KeyboardEventData { KeyCode = code }, new UioHookEvent { Mask = mask }));

    public void Dispose() => _stop.Cancel();
}
