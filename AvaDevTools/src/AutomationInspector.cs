using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;

namespace AvaDevTools;

/// <summary>
/// The window's accessibility tree, as Avalonia exposes it.
/// </summary>
internal static class AutomationInspector
{
    /// <summary>
    /// The automation peer backing an element, created on demand when
    /// <paramref name="create"/> is set.
    /// </summary>
    public static AutomationPeer? PeerFor(AvaloniaObject element, bool create = false)
    {
        // Only a Control can carry an automation peer, so any other AvaloniaObject reads as having
        // none.
        if (element is not Control c)
            return null;
        try
        {
            // FromElement only returns a peer that already exists, so without create an element
            // that automation has never asked about reads as having no peer.
            return create ? ControlAutomationPeer.CreatePeerForElement(c) : ControlAutomationPeer.FromElement(c);
        }
        catch
        {
            // The element can't be wrapped.
            return null;
        }
    }

    /// <summary>The peer's element, when the peer wraps a control.</summary>
    public static Control? OwnerOf(AutomationPeer? peer) => (peer as ControlAutomationPeer)?.Owner;

    // Every call is inside Try: a peer over a detached element isn't guaranteed to
    // answer any of them cleanly.

    public static IReadOnlyList<AutomationPeer> ChildrenOf(AutomationPeer peer) =>
        Try(peer.GetChildren, Array.Empty<AutomationPeer>()) ?? Array.Empty<AutomationPeer>();

    public static AutomationPeer? ParentOf(AutomationPeer peer) => Try(peer.GetParent, null);
    public static bool IsControlElement(AutomationPeer peer) => Try(peer.IsControlElement, false);

    /// <summary>
    /// An element's nearest control peers below it, once non-control peers are
    /// flattened out of the tree.
    /// </summary>
    public static IReadOnlyList<AutomationPeer> ControlViewChildrenOf(AutomationPeer peer)
    {
        var result = new List<AutomationPeer>();
        void Collect(AutomationPeer parent, int depth)
        {
            // Only non-control levels add depth, because a control peer stops the descent. Control
            // peers below 64 flattened levels are left out of the result.
            if (depth > 64)
                return; // bound for a very deep or cyclic peer graph
            foreach (var c in ChildrenOf(parent))
            {
                // A control peer is kept whole and its own children are not collected, since they
                // belong to it.
                if (IsControlElement(c))
                    result.Add(c);
                else
                    Collect(c, depth + 1);
            }
        }
        Collect(peer, 0);
        return result;
    }

    public static AutomationPeer? ControlViewParentOf(AutomationPeer peer)
    {
        for (var parent = ParentOf(peer); parent is not null; parent = ParentOf(parent))
            if (IsControlElement(parent))
                return parent;
        return null;
    }

    public static A11yInfo? Read(AvaloniaObject element, bool create = false)
    {
        var peer = PeerFor(element, create);
        return peer is not null ? Read(peer) : null;
    }

    /// <summary>
    /// Each fallback reads as "absent". Strings are empty, the role is None and the element is not
    /// focusable. IsEnabled falls back to true so that a failing call is not reported as a disabled
    /// element. A label peer that doesn't wrap a control gives a null LabeledBy.
    /// </summary>
    public static A11yInfo Read(AutomationPeer peer) =>
        new(
            Try(peer.GetName, "") ?? "",
            Try(peer.GetAutomationControlType, AutomationControlType.None),
            Try(peer.GetLocalizedControlType, "") ?? "",
            Try(peer.GetClassName, "") ?? "",
            Try(peer.GetAutomationId, "") ?? "",
            Try(peer.GetHelpText, "") ?? "",
            Try(peer.IsControlElement, false),
            Try(peer.IsContentElement, false),
            Try(peer.IsKeyboardFocusable, false),
            Try(peer.HasKeyboardFocus, false),
            Try(peer.IsEnabled, true),
            Try(peer.IsOffscreen, false),
            OwnerOf(Try(peer.GetLabeledBy, null)),
            Try(peer.GetLandmarkType, null),
            Try(peer.GetHeadingLevel, 0),
            Try(peer.GetLiveSetting, AutomationLiveSetting.Off),
            ProvidersOf(peer));

    /// <summary>An element's accessible name — what a screen reader says. Empty when it has none.</summary>
    public static string NameOf(AvaloniaObject element)
        => PeerFor(element) is { } p ? Try(p.GetName, "") ?? "" : "";

    /// <summary>
    /// The role a screen reader would announce, or null when the element has no
    /// automation peer at all.
    /// </summary>
    public static AutomationControlType? RoleOf(AvaloniaObject element)
        => PeerFor(element) is { } p ? Try(p.GetAutomationControlType, AutomationControlType.None) : null;

    // The roles a screen reader can't announce usefully without a name.
    private static readonly HashSet<AutomationControlType> s_needsName = new()
    {
        AutomationControlType.Button, AutomationControlType.CheckBox, AutomationControlType.ComboBox,
        AutomationControlType.Edit, AutomationControlType.Hyperlink, AutomationControlType.Image,
        AutomationControlType.ListItem, AutomationControlType.MenuItem, AutomationControlType.RadioButton,
        AutomationControlType.Slider, AutomationControlType.Spinner, AutomationControlType.SplitButton,
        AutomationControlType.TabItem, AutomationControlType.TreeItem,
    };

    public static bool NeedsName(AutomationControlType role) => s_needsName.Contains(role);

    // Which capabilities a peer exposes, as stable provider ids.
    //
    // Asking the peer whether it can be toggled or scrolled is what a screen reader
    // does, so that is what is asked here. Each GetProvider<T> is guarded by Try.
    private static IReadOnlyList<string> ProvidersOf(AutomationPeer peer)
    {
        var found = new List<string>();
        void Check<T>(string label) where T : class
        {
            // A GetProvider that throws counts the same as one that returns null: the capability
            // isn't listed.
            if (Try(() => peer.GetProvider<T>(), (T?)null) is null) return;
            found.Add(label);
        }
        // The labels appear in the result in the order these checks run.
        Check<IInvokeProvider>("Invoke");
        Check<IToggleProvider>("Toggle");
        Check<IValueProvider>("Value");
        Check<IRangeValueProvider>("RangeValue");
        Check<IScrollProvider>("Scroll");
        Check<ISelectionProvider>("Selection");
        Check<ISelectionItemProvider>("SelectionItem");
        Check<IExpandCollapseProvider>("ExpandCollapse");
        Check<IRootProvider>("Root");
        Check<IEmbeddedRootProvider>("EmbeddedRoot");
        return found;
    }

    /// <summary>
    /// Every exception from read is swallowed and replaced by fallback, so callers never see why a
    /// read failed.
    /// </summary>
    private static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }
}
