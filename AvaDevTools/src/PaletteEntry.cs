using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace AvaDevTools;

/// <summary>
/// An action the command palette can list: category, title, optional detail and hotkey text,
/// the action to run, and an optional icon factory.
/// </summary>
internal sealed record PaletteEntry(
    string Category,
    string Title,
    string? Detail,
    string? Hotkey,
    Action Execute,
    Func<Control>? Icon = null);
