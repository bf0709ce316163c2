/*
 * Bit flags for hotkey modifier keys. For example, Ctrl | Alt is 3.
 */
namespace Zaldelin.Shared.Models
{

    [Flags]
    public enum HotKeyModifiers
    {
        None = 0,
        Ctrl = 1 << 0,
        Alt = 1 << 1,
        Shift = 1 << 2
    }
}
