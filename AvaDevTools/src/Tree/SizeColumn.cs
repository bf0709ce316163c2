using Avalonia;
using Avalonia.Controls;

namespace AvaDevTools.Tree;

/// <summary>
/// The size each element's row was laid out at, in device-independent units.
/// </summary>
internal sealed class SizeColumn : ITreeColumn
{
    /// <inheritdoc />
    public string Header => "Size";

    /// <inheritdoc />
    public AvaloniaProperty LiveProperty => Visual.BoundsProperty;

    /// <inheritdoc />
    public string GetCellText(TreeLine line)
    {
        if (line?.Kind != TreeLineKind.Element || line.Element is not Visual visual)
        {
            return "";
        }

        Size size = visual.Bounds.Size;
        // Rounded to whole units in the current culture: 120.6 by 24.4 shows as "121×24".
        return $"{size.Width:0}×{size.Height:0}";
    }

    /// <inheritdoc />
    public double Width { get; set; } = 78d;
}
