using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace AvaDevTools.Hold;

/// <summary>Probes for popups, tooltips and the floating hosts they open, reading
/// framework internals reflectively.
///
/// Each probe degrades to null/false if the framework internals move, rather than
/// breaking the tool.</summary>
static class PopupDiagnostics
{
    /// <summary>
    /// This is null when the interface is absent, and each use checks for that.
    /// </summary>
    static readonly Type s_hostProviderType = typeof(Popup).Assembly.GetType("Avalonia.Controls.Diagnostics.IPopupHostProvider");
    static readonly PropertyInfo? s_popupHostProperty = s_hostProviderType?.GetProperty("PopupHost");

    // Tooltip and input internals, resolved reflectively because they are not public.
    static readonly AvaloniaProperty? s_toolTipProperty = typeof(ToolTip).GetField("ToolTipProperty", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as AvaloniaProperty;
    static readonly PropertyInfo? s_adornedControlProperty = typeof(ToolTip).GetProperty("AdornedControl", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly PropertyInfo? s_pointerOverProperty = typeof(IInputRoot).GetProperty("PointerOverElement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly PropertyInfo? s_inputRootProperty = typeof(TopLevel).GetProperty("InputRoot", BindingFlags.NonPublic | BindingFlags.Instance);

    // The owner each floating host was last reported under.
    static readonly ConditionalWeakTable<Visual, AvaloniaObject> s_hostOwner = new();

    // Popups we have seen open, tracked here rather than read from the framework.
    static readonly List<WeakReference<Popup>> s_openPopups = [];
    /// <summary>
    /// Keys are held weakly, so recording a parent never keeps a closed popup alive.
    /// </summary>
    static readonly ConditionalWeakTable<Popup, AvaloniaObject> s_lastKnownParent = new();

    internal static event Action<AvaloniaObject>? StructuralChanged;

    /// <summary>Hooks IsOpen transitions so the tracked popup set stays current
    /// instead of being rescanned. On open AND close, raises StructuralChanged for
    /// both the popup and its effective parent.</summary>
    public static void EnsureTracking()
    {
        // Subscribes once per process. A second subscription would raise every StructuralChanged
        // twice.
        if (s_tracking) return;
        s_tracking = true;
        Popup.IsOpenProperty.Changed.Subscribe(new AnonymousObserver<AvaloniaPropertyChangedEventArgs<bool>>(e =>
        {
            if (e.Sender is not Popup popup) return;
            // Any prior record of this popup is now stale.
            s_openPopups.RemoveAll(w => !w.TryGetTarget(out var wp) || ReferenceEquals(wp, popup));
            if (e.NewValue.GetValueOrDefault())
            {
                s_openPopups.Add(new WeakReference<Popup>(popup));
                // Remember the parent while the popup is open, so it can still be
                // answered once the popup has lost it.
                if (popup.Parent is { } capturedParent)
                {
                    // ConditionalWeakTable.Add throws on an existing key, so the old entry goes
                    // first.
                    s_lastKnownParent.Remove(popup);
                    s_lastKnownParent.Add(popup, capturedParent);
                }
            }
            // The handler is read once, so the null check and both calls use the same delegate.
            var handler = StructuralChanged;
            if (handler is null) return;
            handler(popup);
            // On close the parent can already be gone. The remembered one still resolves, so the
            // former owner's tree is refreshed too.
            if (EffectiveParentOf(popup) is { } effective) handler(effective);
        }));
    }

    static bool s_tracking;

    static IEnumerable<Popup> LiveOpenPopups()
    {
        // Iterates a snapshot, because opening or closing a popup mid-enumeration edits
        // s_openPopups.
        foreach (var w in s_openPopups.ToList())
            if (w.TryGetTarget(out var p) && p.IsOpen) yield return p;
    }

    /// <summary>A popup's tree parent — or, for one parked detached, the parent it
    /// had when last opened. null only when it never had one.</summary>
    static AvaloniaObject? EffectiveParentOf(Popup popup)
    {
        if (popup.Parent is { } parent) return parent;
        return s_lastKnownParent.TryGetValue(popup, out var known) ? known : null;
    }

    /// <summary>Does this element live under this root? Walks up to 64 levels,
    /// taking a popup's effective parent, then the logical parent, then the
    /// visual parent.</summary>
    static bool BelongsTo(AvaloniaObject start, TopLevel root)
    {
        AvaloniaObject? current = start;
        // The depth cap ends the walk even if parents loop. Anything deeper than 64 counts as not
        // belonging.
        for (var depth = 0; depth < 64 && current is not null; depth++)
        {
            if (ReferenceEquals(current, root)) return true;
            // Popups come first so a detached one follows its remembered parent instead of
            // stopping.
            if (current is Popup popup && EffectiveParentOf(popup) is { } effective) { current = effective; continue; }
            if (current is StyledElement styled && styled.Parent is { } logicalParent) { current = logicalParent; continue; }
            if (current is not Visual visual) return false;
            current = visual.GetVisualParent();
        }
        return false;
    }

    /// <summary>The floating host a popup has chosen (a PopupRoot once it has
    /// been shown) — null while it has none.</summary>
    public static Visual? HostOf(AvaloniaObject popupOrToolTip)
    {
        try
        {
            if (s_hostProviderType is null || !s_hostProviderType.IsInstanceOfType(popupOrToolTip)) return null;
            return s_popupHostProperty?.GetValue(popupOrToolTip) as Visual;
        }
        catch { return null; }
    }

    /// <summary>The tooltip a control wears, while that tooltip is open.</summary>
    public static ToolTip? OpenToolTipOf(Control control)
    {
        if (s_toolTipProperty is null || !ToolTip.GetIsOpen(control)) return null;
        return control.GetValue(s_toolTipProperty) as ToolTip;
    }

    /// <summary>Which element a visual root last reported the pointer over.</summary>
    public static Visual? PointerOverElementOf(Visual root)
    {
        try
        {
            // Uses the TopLevel's InputRoot when available, else the root itself.
            var inputRoot = root is TopLevel tl ? s_inputRootProperty?.GetValue(tl) ?? root : root;
            return inputRoot is IInputRoot ? s_pointerOverProperty?.GetValue(inputRoot) as Visual : null;
        }
        catch { return null; }
    }

    /// <summary>The open popups belonging to a root: plain popups, and the controls
    /// whose tooltips are showing (each once).</summary>
    public static (List<Popup> Popups, List<Control> ToolTipOwners) ScanOpen(TopLevel root)
    {
        var popups = new List<Popup>();
        var owners = new List<Control>();
        foreach (var popup in LiveOpenPopups().Where(p => BelongsTo(p, root)))
        {
            if (ToolTipOf(popup) is { } tip)
            {
                // A tooltip popup is reported as its owner, only while that owner's tooltip is
                // still open, and once per owner.
                if (ToolTipOwnerOf(popup, tip) is { } owner && ToolTip.GetIsOpen(owner) && !owners.Contains(owner))
                    owners.Add(owner);
            }
            else
                popups.Add(popup);
        }
        return (popups, owners);
    }

    /// <summary>
    /// The tooltip may be the popup's content or its parent.
    /// </summary>
    static ToolTip? ToolTipOf(Popup popup) => popup.Child as ToolTip ?? popup.Parent as ToolTip;

    static Control? ToolTipOwnerOf(Popup popup, ToolTip tip)
    {
        try
        {
            // Falls back to the popup's parent when AdornedControl is missing or not a Control.
            return s_adornedControlProperty?.GetValue(tip) as Control ?? popup.Parent as Control;
        }
        catch { return popup.Parent as Control; }
    }

    /// <summary>Whether a host's visual ancestry (up to eight levels) reaches no window.</summary>
    static bool IsFloatingHost(Visual host)
    {
        var ancestor = host.GetVisualParent();
        // Only eight levels are checked. A host nested deeper under a window counts as floating.
        for (var depth = 0; depth < 8 && ancestor is not null; depth++, ancestor = ancestor.GetVisualParent())
            if (ancestor is TopLevel) return false;
        return true;
    }

    public static IEnumerable<AvaloniaObject> SyntheticChildrenOf(AvaloniaObject parent)
    {
        // An open popup's host is a synthetic child — but only while the host floats.
        if (parent is Popup { IsOpen: true } openPopup && HostOf(openPopup) is { } implicitHost && IsFloatingHost(implicitHost))
        {
            // Recording the owner lets SyntheticParentOf answer for this host without searching.
            RememberHost(implicitHost, openPopup);
            yield return implicitHost;
        }
        // Every open non-tooltip popup without a visual parent, under its effective parent.
        foreach (var popup in LiveOpenPopups())
            if (ToolTipOf(popup) is null && ReferenceEquals(EffectiveParentOf(popup), parent)
                && popup.GetVisualParent() is null)
                yield return popup;

        // The floating host of the tooltip this control currently wears.
        if (parent is Control openControl && OpenToolTipOf(openControl) is { } tip && HostOf(tip) is { } host && IsFloatingHost(host))
        {
            RememberHost(host, openControl);
            yield return host;
        }
    }
    static void RememberHost(Visual host, AvaloniaObject owner)
    {
        s_hostOwner.Remove(host);
        s_hostOwner.Add(host, owner);
    }
    /// <summary>The owner a floating host root or detached popup answers with for
    /// Parent/ancestors, matching SyntheticChildrenOf.</summary>
    public static AvaloniaObject? SyntheticParentOf(AvaloniaObject child)
    {
        // Recorded owners answer first. The search below only runs for hosts not yet listed as
        // children.
        if (child is Visual host && s_hostOwner.TryGetValue(host, out var owner)) return owner;
        if (child is Popup detached && detached.GetVisualParent() is null && EffectiveParentOf(detached) is { } known)
            return known;
        // A floating root answers with the tooltip's owner, or else the popup it hosts.
        if (child is TopLevel root && IsFloatingHost(root))
            foreach (var p in LiveOpenPopups())
                if (ReferenceEquals(HostOf(p), root))
                {
                    // A tooltip host reports the control wearing the tooltip, matching where
                    // SyntheticChildrenOf lists it.
                    if (ToolTipOf(p) is { } tip && ToolTipOwnerOf(p, tip) is { } tipOwner) { RememberHost(root, tipOwner); return tipOwner; }
                    RememberHost(root, p); return p;
                }
        return null;
    }
}
