using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace AvaDevTools;

/// <summary>
/// What one element is announced as — the roles, names and flags a screen reader is given,
/// read the way an assistive technology reads them.
/// </summary>
internal sealed record A11yInfo(
    string Name,
    AutomationControlType Role,
    string LocalizedRole,
    string ClassName,
    string AutomationId,
    string HelpText,
    bool IsControlElement,
    bool IsContentElement,
    bool IsKeyboardFocusable,
    bool HasKeyboardFocus,
    bool IsEnabled,
    bool IsOffscreen,
    Control? LabeledBy,
    AutomationLandmarkType? Landmark,
    int HeadingLevel,
    AutomationLiveSetting LiveSetting,
    IReadOnlyList<string> Providers)
{
    /// <summary>The role, with the localized role beside it in parentheses when that
    /// says something other than the role's own name.</summary>
    public string RoleText =>
        LocalizedRole.Length > 0
        && !LocalizedRole.Equals(Role.ToString(), StringComparison.OrdinalIgnoreCase)
            ? $"{Role} ({LocalizedRole})"
            : Role.ToString();
}
