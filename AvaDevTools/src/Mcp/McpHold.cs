using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaDevTools.Hold;
using AvaDevTools.Tree;

namespace AvaDevTools.Mcp;

/// <summary>
/// A moment frozen so it can be inspected.
///
/// Two parts. <see cref="Hold"/> keeps what is already open open — a menu, a
/// flyout, a popup, a tooltip — through <see cref="HoldMoment"/>.
///
/// <see cref="PinClass"/> is the other half: a hover transition finishes
/// quickly, so the first screenshot taken after a tool returns shows the
/// control as the pointer left it. Pinning a pseudo-class keeps the control
/// rendered as if the pointer were still there.
///
/// Both are opt-in: holding changes the thing a tool would otherwise show
/// ("the menu is not there any more, the app closed it"), and not everyone
/// wants that to be what a screenshot in their AI's transcript records.
/// </summary>
internal static class McpHold
{
    const string NotAllowed = "Freezing is off. It is the one thing here that changes anything — a popup that would have closed stays open — so it is opted into separately: attach with new DevToolsOptions { McpServer = true, McpAllowHold = true }, or run with AVA_DEVTOOLS_MCP_HOLD=1. Everything else keeps working without it.";

    /// <summary>Whether holding and pinning are allowed over MCP.</summary>
    public static bool Allowed { get; set; }

    // ── holding ────────────────────────────────────────────────────────

    /// <summary>All popups and tooltips open in the application right now.</summary>
    public static string ListPopups()
    {
        var session = DevToolsSession.Current(out var error);
        if (session is null)
            return error;

        var sb = new StringBuilder();
        var total = 0;
        foreach (var root in session.Scope.TopLevels)
        {
            // Scanned per top level, so popups in separate windows are listed with their own root.
            var (popups, tips) = PopupDiagnostics.ScanOpen(root);
            foreach (var popup in popups)
            {
                sb.Append("popup   #").Append(ElementHandles.For(popup));
                var content = popup.Child;
                if (content is not null)
                    sb.Append("  content #").Append(ElementHandles.For(content)).Append(' ')
                      .Append(content.GetType().Name);
                sb.Append("  in ").Append(root.GetType().Name);
                if (HoldMoment.IsFrozen(popup))
                    sb.Append("  [held]");
                sb.AppendLine();
                total++;
            }
            foreach (var owner in tips)
            {
                sb.Append("tooltip on #").Append(ElementHandles.For(owner)).Append(' ')
                  .Append(TimelineCapture.Describe(owner));
                var tt = PopupDiagnostics.OpenToolTipOf(owner);
                if (tt is not null)
                    sb.Append("  content #").Append(ElementHandles.For(tt));
                sb.AppendLine();
                total++;
            }
            // Reported even when nothing is open, since a hold can pin hover styling with no popup
            // at all.
            if (HoldMoment.IsHeld(root))
                sb.Append("❄ ").Append(root.GetType().Name).Append(" is held").Append(Remaining(root)).AppendLine();
        }
        if (total == 0)
            sb.Append("Nothing transient is open. Popups, flyouts, menus and tooltips appear here while they are on "
                      + "screen; hold freezes them so they stay.");
        // Drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Holds, extends a hold, or releases one — which, depends on <paramref name="stop"/>.</summary>
    public static string Hold(AvaloniaObject? element, bool stop, int? seconds)
    {
        // Refused before anything is resolved, so a disallowed call changes nothing.
        if (!Allowed)
            return NotAllowed;

        var session = DevToolsSession.Current(out var error);
        if (session is null)
            return error;

        // A null element or the Application itself means the primary window.
        var root = ResolveRoot(session, element);
        if (root is null)
            return "That element is not in a window — there is nothing to hold.";

        if (stop)
        {
            // Read before Release, which would clear both signs of a hold.
            var wasHeld = HoldMoment.IsHeld(root) || HoldMoment.SessionFor(root) is not null;
            ClearDeadline(root);            // so its tick does not release something else later
            HoldMoment.Release(root);
            if (!wasHeld)
                return root.GetType().Name + " was not held — nothing to release.";
            return $"Released {root.GetType().Name}. Popups close on their own again and the pinned "
                   + "pseudo-classes are back to whatever the app says they are.";
        }

        // True when this call started the hold, false when the window was already held, by
        // DevTools or an earlier call.
        var engaged = HoldMoment.Engage(root);
        // Null becomes 120, 2 becomes 5, 3600 becomes 900.
        var s = Math.Clamp(seconds ?? DefaultSeconds, 5, MaxSeconds);
        // Passed as engaged, so an extension never takes back a claim an earlier MCP call made; it
        // is ORed in.
        SetDeadline(root, s, engagedByMcp: engaged);

        // Say what is actually on screen, not merely what the machinery holds.
        var sb = new StringBuilder();
        sb.Append(engaged ? "Holding " : "Extended the hold on ").Append(root.GetType().Name).Append(". ");
        var held = HoldMoment.SessionFor(root);
        // With no hold session both counts read 0 and the reply falls back to the pinned-hover
        // wording.
        var openPopups = held?.HeldPopupCount ?? 0;
        var openTips = held?.HeldToolTipCount ?? 0;
        sb.Append(openPopups == 0 && openTips == 0
            ? "Nothing was open to freeze — the hover styling is pinned, so a screenshot now shows the app as the "
              + "pointer left it."
            : $"{openPopups} popup(s) and {openTips} tooltip(s) are held open, with the hover chain "
              + "that produced them.");
        // At most six pinned elements are listed, to keep the reply short.
        if (held is not null && held.PinnedElements is { Count: > 0 } pinned)
            sb.Append(" Pinned: ")
              .Append(string.Join(", ", pinned.Take(6).Select(e =>
                  $"#{ElementHandles.For(e)} {string.Join("", held.PinnedClassesOf(e))}")))
              .Append('.');
        sb.Append(" Auto-releases in ").Append(s).Append("s — call hold again to extend, hold with stop to end "
                                               + "it now. The app shows a banner while this lasts, and Esc in the "
                                               + "app releases it too.");
        // SetDeadline just stored this entry, so the lookup cannot miss. False here means no MCP
        // call ever engaged the hold, and Expire will leave it in place.
        if (!engaged && !s_deadlines[root].EngagedByMcp)
            sb.Append(" This window was already held from DevTools itself, so the deadline drops the pins made over "
                      + "MCP and leaves that hold alone.");
        return sb.ToString();
    }

    const int DefaultSeconds = 120;
    const int MaxSeconds = 900;            // a forgotten tool call must not wedge the app for an afternoon
    static bool s_watchingSessions;

    // One deadline per window, however it got held. A hold from here and a
    // hold from DevTools' own Hold button are the same machinery and can both
    // end up in effect on the same window, so the bookkeeping is kept in one
    // place and keyed by window.
    static readonly Dictionary<TopLevel, Deadline> s_deadlines = new();

    /// <summary>
    /// One per window. The timer is replaced on each extension; Pins lists the MCP pins to undo
    /// when it expires.
    /// </summary>
    sealed class Deadline
    {
        public DispatcherTimer? Timer;
        public DateTime Expires;
        public bool EngagedByMcp;
        public List<(StyledElement Element, string PseudoClass)> Pins { get; } = new();

        /// <summary>
        /// Rounded up and floored at 0: 119.3s left reads 120, a past deadline reads 0.
        /// </summary>
        public int SecondsLeft => Math.Max(0, (int)Math.Ceiling((Expires - DateTime.UtcNow).TotalSeconds));
    }

    // ── pinning ────────────────────────────────────────────────────────

    /// <summary>
    /// Puts <paramref name="pseudoClass"/> on <paramref name="element"/>, named
    /// in CSS (":pointerover"). Needed over MCP because the tool that made the
    /// moment interesting has already returned and the pointer moves on.
    /// </summary>
    public static string PinClass(AvaloniaObject? element, string? pseudoClass, bool pin)
    {
        if (!Allowed)
            return NotAllowed;
        if (element is not StyledElement styled)
            return "That element has no pseudo-classes — pin one on a control.";
        // Null and empty are both rejected.
        string? name;
        if (pseudoClass is { Length: > 0 })
            name = pseudoClass;
        else
            return "pseudoClass is required, e.g. \":pointerover\".";
        // "pointerover" becomes ":pointerover"; a name that already has the colon is kept as
        // given.
        if (!name.StartsWith(':'))
            name = ":" + name;

        // Null means nothing was changed, either because the element cannot render or because it
        // held nothing to remove.
        var root = HoldMoment.PinClass(styled, name, pin);
        if (root is null)
        {
            if (!pin)
                return $"#{ElementHandles.For(styled)} was not holding {name} — nothing to put back.";
            return $"#{ElementHandles.For(styled)} cannot hold {name}: pseudo-classes are forced on "
                   + "elements that render — this one is not visual, or is not in a window yet. "
                   + "Pin the control that contains it.";
        }
        if (!pin)
        {
            // The pseudo-class is already restored above; this only drops the bookkeeping.
            Forget(root, styled, name);
            return $"#{ElementHandles.For(styled)} is back to its natural {name} state.";
        }

        // A pin is a moment too: same deadline, same banner, one Esc/click to end.
        var existing = s_deadlines.GetValueOrDefault(root);
        // Takes the window's remaining time, so a pin neither shortens nor stretches an existing
        // hold. 40s left gives a 40s pin; no deadline, or an expired one, gives 120s.
        var pinSeconds = existing is { SecondsLeft: > 0 } d ? d.SecondsLeft : DefaultSeconds;
        // False because a pin does not claim the hold; an earlier true survives the OR.
        var deadline = SetDeadline(root, pinSeconds, engagedByMcp: false);
        // Pinning the same class twice records it once, so expiry unpins it once.
        if (!deadline.Pins.Any(p => ReferenceEquals(p.Element, styled) && p.PseudoClass == name))
            deadline.Pins.Add((styled, name));
        return $"#{ElementHandles.For(styled)} now holds {name}. It renders as if the pointer "
               + $"were there — screenshot it, then unpin. Puts itself back in {pinSeconds}s "
               + $"if you do not.";
    }

    // ── deadlines ──────────────────────────────────────────────────────

    static Deadline SetDeadline(TopLevel root, int seconds, bool engagedByMcp)
    {
        // The existing entry is reused so its pins and claim carry over an extension.
        var d = s_deadlines.GetValueOrDefault(root) ?? new Deadline();
        // The old timer is stopped before being replaced, or its tick would still end the hold at
        // the old time.
        d.Timer?.Stop();
        d.EngagedByMcp |= engagedByMcp;
        d.Expires = DateTime.UtcNow.AddSeconds(seconds);
        d.Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        d.Timer.Tick += (_, _) => Expire(root);
        s_deadlines[root] = d;
        // Subscribed before the timer starts, so an Esc in the app before the first tick still
        // clears this deadline.
        WatchSessions();
        d.Timer.Start();
        return d;
    }

    static void Expire(TopLevel root)
    {
        // Removal comes first: a deadline already cleared by stop or Esc makes this tick a no-op.
        if (!s_deadlines.Remove(root, out var d))
            return;
        // A DispatcherTimer repeats, so it is stopped here to make the deadline fire once.
        d.Timer?.Stop();
        foreach (var (element, pseudoClass) in d.Pins)
            HoldMoment.PinClass(element, pseudoClass, pin: false);
        // Only a hold an MCP call engaged is released; a hold started from DevTools itself keeps
        // going.
        if (d.EngagedByMcp)
            HoldMoment.Release(root);
    }

    static void ClearDeadline(TopLevel root)
    {
        // Stops the timer only; pins in the entry are not undone here.
        if (s_deadlines.Remove(root, out var d))
            d.Timer?.Stop();
    }

    /// <summary>Discards one pin from its deadline, dropping the deadline when it was the last reason to keep one.</summary>
    static void Forget(TopLevel root, StyledElement element, string pseudoClass)
    {
        if (!s_deadlines.TryGetValue(root, out var d))
            return;
        d.Pins.RemoveAll(p => ReferenceEquals(p.Element, element) && p.PseudoClass == pseudoClass);
        // An MCP-engaged hold keeps its deadline even with no pins left, so it still
        // auto-releases.
        if (d.Pins.Count == 0 && !d.EngagedByMcp)
            ClearDeadline(root);
    }

    static void WatchSessions()
    {
        // Subscribes once for the process and never unsubscribes.
        if (s_watchingSessions)
            return;
        s_watchingSessions = true;
        // Esc and clicking the banner end a session from inside the app. Drop
        // the deadline with it so its tick does not release a hold that is no
        // longer the one it was set for.
        HoldMoment.Changed += root =>
        {
            // Changed can fire while a session continues; the deadline is dropped only once the
            // session is gone.
            if (HoldMoment.SessionFor(root) is null)
                ClearDeadline(root);
        };
    }

    /// <summary>
    /// Empty when the window has no deadline, so the held line then just ends.
    /// </summary>
    static string Remaining(TopLevel root)
        => s_deadlines.TryGetValue(root, out var d) ? $" (auto-releases in {d.SecondsLeft}s)" : "";

    static TopLevel? ResolveRoot(DevToolsSession session, AvaloniaObject? element)
    {
        if (element is null or Application)
            return session.Scope.PrimaryRoot;

        // The holder answers for the surface the element is actually on — a
        // tooltip's content is reachable through the control's children, but
        // it is a separate window, and holding the application's window would
        // freeze the wrong one while the tooltip carries on.
        if (TreeStructure.VisualAnchorOf(element) is { } holder
            && TopLevel.GetTopLevel(holder) is { } root)
            return HoldMoment.OwnerRootOf(root) ?? root;

        // The element is on no surface yet, or no longer on one.
        return null;
    }
}
