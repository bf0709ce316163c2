using Avalonia.Controls;

namespace AvaDevTools;

/// <summary>One step of the Tab loop: the element, and what a screen reader would call it.</summary>
internal sealed record TabStop(int Number, Control Element, string Label);

/// <summary>
/// The Tab loop through a window's controls, and everything about it a screen reader
/// cares about besides: the order, whether the loop closes, and whether something can
/// be focused but not reached.
/// </summary>
internal sealed record TabOrderReport(
    TabOrderSource Source,
    IReadOnlyList<TabStop> Stops,
    IReadOnlyList<Control> Unreachable,
    bool Cycles,
    bool HasCustomNavigation)
{
    /// <summary>One line summarising the loop.</summary>
    public string Summary =>
        $"{Stops.Count} tab stop{(Stops.Count == 1 ? "" : "s")}"
        + (Cycles ? ", cycling" : ", ending at the last")
        + (Unreachable.Count > 0 ? $" · {Unreachable.Count} focusable but unreachable" : "")
        + (Source == TabOrderSource.Computed ? " · computed order" : "");
}
