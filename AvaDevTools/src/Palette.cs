/*
 * Holds the dark theme's colors as static brushes and a monospace font, created once when the
 * class initializes and shared by every reference.
 */
using Avalonia;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// Shared dark palette — one place, so the chrome stays consistent.
/// </summary>
internal static class Palette
{
    /// <summary>
    /// Kept as a Color rather than a brush so that Accent and AccentTint both build from this one
    /// RGB value; changing it recolors both.
    /// </summary>
    public static readonly Color AccentColor = Color.FromRgb(91, 140, 255);
    public static readonly IBrush WindowBg = new SolidColorBrush(Color.FromRgb(21, 22, 27));
    public static readonly IBrush ToolbarBg = new SolidColorBrush(Color.FromRgb(26, 27, 33));
    public static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(30, 32, 39));
    public static readonly IBrush PanelBorder = new SolidColorBrush(Color.FromRgb(45, 48, 58));
    public static readonly IBrush TextPrimary = new SolidColorBrush(Color.FromRgb(216, 218, 224));
    public static readonly IBrush TextSecondary = new SolidColorBrush(Color.FromRgb(138, 143, 156));
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    /// <summary>
    /// This lighter accent has its own RGB and does not follow changes to AccentColor.
    /// </summary>
    public static readonly IBrush AccentSoft = new SolidColorBrush(Color.FromRgb(127, 167, 255));
    /// <summary>The accent, faint enough to fill behind text.</summary>
    public static readonly IBrush AccentTint = new SolidColorBrush(AccentColor, 0.18);
    public static readonly IBrush RowHoverBg = new SolidColorBrush(Color.FromRgb(38, 42, 51));
    /// <summary>
    /// A comma-separated fallback list; Avalonia uses the first family that is installed.
    /// </summary>
    public static readonly FontFamily Mono = new("Menlo, Monaco, Consolas, Courier New");
}
