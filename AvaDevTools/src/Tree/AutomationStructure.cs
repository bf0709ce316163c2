using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.VisualTree;

namespace AvaDevTools.Tree;

/// <summary>
/// The automation tree rendered as the Tree browsing tool's structure: every element
/// appears under the element that is its parent <b>in the automation tree</b>, which
/// is what a screen reader sees.
/// </summary>
/// <remarks>
/// Where an element has no automation parent, its visual parent takes over, so every
/// element is still reachable from the root.
/// </remarks>
internal sealed class AutomationStructure : TreeStructure
{
    /// <inheritdoc />
    public override IReadOnlyList<ChildSlot> GetChildren(AvaloniaObject parent)
    {
        // The application has no peer of its own; its children are its windows.
        if (parent is Application)
        {
            // The application's windows.
            return AppWindowsOf(parent)
                .Select<AvaloniaObject, ChildSlot>(window => new ElementSlot(window))
                .ToList();
        }

        // With no peer the element is shown with no children.
        AutomationPeer peer = AutomationInspector.PeerFor(parent, true);
        if (peer is null)
        {
            return new List<ChildSlot>();
        }

        // The elements that own the peer's control-view children; a child peer with no
        // owning element is left out.
        return AutomationInspector.ControlViewChildrenOf(peer)
            .Select(AutomationInspector.OwnerOf)
            .OfType<AvaloniaObject>()
            .Select<AvaloniaObject, ChildSlot>(owner => new ElementSlot(owner))
            .ToList();
    }

    /// <inheritdoc />
    public override AvaloniaObject GetParent(AvaloniaObject child)
    {
        // AppParentOf is asked first; the automation parent and then the visual parent are tried
        // only when it gives null.
        AvaloniaObject result = AppParentOf(child);
        if (result is null)
        {
            AutomationPeer peer = AutomationInspector.PeerFor(child, true);
            result = peer is null
                ? null
                : AutomationInspector.OwnerOf(AutomationInspector.ControlViewParentOf(peer));

            if (result is null)
            {
                // No automation parent: the visual parent stands in for it.
                if (child is not Visual visual)
                {
                    return null;
                }

                // Null at the top of the visual tree, and then the element has no parent.
                result = visual.GetVisualParent();
            }
        }

        return result;
    }
}
