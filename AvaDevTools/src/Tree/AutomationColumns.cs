using Avalonia;
using Avalonia.Controls;

namespace AvaDevTools.Tree;

/// <summary>
/// The automation name of each element's row — what a screen reader would announce
/// for it, which for a control left unnamed is often nothing at all.
/// </summary>
internal sealed class A11yNameColumn : ITreeColumn
{
    /// <inheritdoc />
    public string Header => "Name";

    /// <inheritdoc />
    public AvaloniaProperty LiveProperty => null;

    /// <inheritdoc />
    public string GetCellText(TreeLine line) => line.Kind is not TreeLineKind.Element
        ? "" : AutomationInspector.NameOf(line.Element);

    /// <inheritdoc />
    public double Width { get; set; } = 130d;
}

/// <summary>The automation control type of each element's row — see <see cref="A11yNameColumn"/>.</summary>
internal sealed class A11yRoleColumn : ITreeColumn
{
    /// <inheritdoc />
    public string Header => "Role";

    /// <inheritdoc />
    public AvaloniaProperty LiveProperty => null;

    /// <inheritdoc />
    public string GetCellText(TreeLine line)
        => line.Kind is not TreeLineKind.Element || AutomationInspector.RoleOf(line.Element) is not { } role
            ? "" : role.ToString();

    /// <inheritdoc />
    public double Width { get; set; } = 78d;
}
