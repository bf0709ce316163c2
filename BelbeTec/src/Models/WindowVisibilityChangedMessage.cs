/*
 * Carries one init-only flag saying whether a window is visible.
 */
namespace BelbeTec.Models;

public class WindowVisibilityChangedMessage
{
    public bool IsVisible { get; init; }
}
