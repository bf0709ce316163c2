using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AvaDevTools.Hold;

/// <summary>
/// Freeze-frame: holds the state that is volatile by nature — ToolTips and
/// light-dismiss popups (flyouts, menus) — open, and pins the transient
/// pseudo-classes (:pointerover / :pressed / :focus / …) on elements so the
/// arranged look stays laid out. A session exists per root.
/// </summary>
internal static class HoldMoment
{
    static readonly string[] s_transientClasses =
        [":pointerover", ":pressed", ":focus", ":focus-within", ":focus-visible"];

    static readonly Dictionary<TopLevel, Session> s_sessions = new();

    /// <summary>Raised when a root's hold, pins or countdown change.</summary>
    public static event Action<TopLevel>? Changed;

    public static bool IsHeld(TopLevel root) => s_sessions.TryGetValue(root, out var s) && s.IsHolding;

    public static Session? SessionFor(TopLevel root) => s_sessions.GetValueOrDefault(root);

    /// <summary>
    /// The root that owns <paramref name="topLevel"/>: the outermost top-level up
    /// its parent chain, else the session root whose held hosts contain it.
    /// </summary>
    public static TopLevel? OwnerRootOf(TopLevel topLevel)
    {
        // Popup hosts are parented under their anchor's tree, so walk up to the
        // outermost element (bounded against cycles).
        AvaloniaObject? cur = topLevel;
        // The walk is capped at 64 steps. With no parent, cur stays topLevel itself.
        for (var depth = 0; depth < 64 && cur is StyledElement { Parent: { } parent }; depth++)
            cur = parent;

        if (cur is TopLevel tl) return tl;

        // Fallback for held popup and tooltip hosts that the parent walk cannot lead back to a
        // root.
        if (topLevel is not null)
            foreach (var (root, s) in s_sessions)
                if (s.OwnsHost(topLevel)) return root;

        return null;
    }

    /// <summary>Hold the moment — ToolTips, popups, transient pseudo-classes — in any window.</summary>
    public static bool Engage(TopLevel root)
    {
        // Also runs when the countdown's last tick calls Engage, which stops the timer and removes
        // the arming banner.
        CancelCountdown(root); // engaging early ends any arming countdown
        // Read before the session is created, so the result is true only when this call starts the
        // hold.
        var fresh = !IsHeld(root);
        if (!s_sessions.TryGetValue(root, out var session))
            session = s_sessions[root] = new Session(root);

        session.EngageHold();
        Changed?.Invoke(root);
        return fresh;
    }

    /// <summary>Resume: let go of everything held and release every pin under the window.</summary>
    public static void Release(TopLevel root)
    {
        CancelCountdown(root);

        // Removed first, so IsHeld and Changed listeners already see the root as released.
        if (s_sessions.Remove(root, out var session))
        {
            session.ReleaseAll();
            Changed?.Invoke(root);
        }
    }

    /// <summary>Release the session owning <paramref name="source"/>'s window.</summary>
    public static void ReleaseIfActive(TopLevel? source)
    {
        // Ignore events sourced in the tool window itself.
        if (source is DevToolsWindow) return;
        if (OwnerRootOf(source!) is not { } root) return;

        CancelCountdown(root);

        if (s_sessions.ContainsKey(root))
            Release(root);
    }

    // countdown: arming ticks once a second and engages the hold when it
    // reaches zero, so the scene can be set up first.

    sealed class Countdown
    {
        public required DispatcherTimer Timer;
        public int Remaining;
        public Border? Banner;
        public TextBlock? BannerText;
        public AdornerLayer? BannerLayer;
    }

    static readonly Dictionary<TopLevel, Countdown> s_countdowns = new();

    /// <summary>Freeze after <paramref name="seconds"/> of counting down.
    /// 0 = no countdown (immediate). Re-arming restarts the countdown.</summary>
    public static void ArmCountdown(TopLevel root, int seconds)
    {
        // Arming is ignored while the root is already held.
        if (IsHeld(root)) return;
        CancelCountdown(root);
        // Zero or negative seconds engage at once, with no timer or banner.
        if (seconds <= 0) { Engage(root); return; }

        var c = new Countdown
        {
            Timer   = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) },
            Remaining = seconds
        };
        c.Timer.Tick += (_, _) => OnCountdownTick(root);
        s_countdowns[root] = c;

        // Banner showing the seconds left, when the root has an adorner layer.
        if (CreateBanner(root) is ({ } banner, { } text, { } layer)) {
            c.Banner = banner; c.BannerText = text; c.BannerLayer = layer;
            text.Text = CountdownText(seconds);
        }

        c.Timer.Start();
        Changed?.Invoke(root);
    }

    public static bool IsArming(TopLevel root) => s_countdowns.ContainsKey(root);

    /// <summary>Whether an arming countdown is running on any root.</summary>
    public static bool CountdownRunning => s_countdowns.Count > 0;

    /// <summary>Seconds left in an arming countdown; null when none is running.</summary>
    public static int? CountdownSecondsLeft(TopLevel root)
        => s_countdowns.TryGetValue(root, out var c) ? c.Remaining : null;

    /// <summary>Cancel an arming countdown (toast Stop / Esc path).</summary>
    public static void CancelCountdown(TopLevel root)
    {
        if (!s_countdowns.Remove(root, out var c)) return;
        c.Timer.Stop();
        if (c.Banner is not null) (c.BannerLayer as Panel)?.Children.Remove(c.Banner);
        Changed?.Invoke(root);
    }

    /// <summary>True while the arming banner is up (test seam).</summary>
    internal static bool CountdownBannerVisible(TopLevel root)
        => s_countdowns.TryGetValue(root, out var c) && c.Banner is not null;

    static void OnCountdownTick(TopLevel root)
    {
        if (!s_countdowns.TryGetValue(root, out var c)) return;
        // Example: arming with 3 shows 3, then 2 and 1 on the first two ticks. The third tick
        // reaches 0 and engages after about 3 seconds.
        if (--c.Remaining <= 0) { Engage(root); return; }
        if (c.BannerText is not null) c.BannerText.Text = CountdownText(c.Remaining);
        Changed?.Invoke(root);
    }

    static string CountdownText(int seconds) => $"❄ Freezing in {seconds}… — set the scene (Esc cancels)";

    /// <summary>Banner at the top centre of the root's adorner layer.</summary>
    static (Border card, TextBlock text, AdornerLayer layer)? CreateBanner(TopLevel? root)
    {
        // Falls back to the first Control descendant when the root has no Presenter. Without an
        // anchor or adorner layer there is no banner.
        Visual? anchor = root?.Presenter
                      ?? root?.GetVisualDescendants().OfType<Control>().FirstOrDefault();
        if (anchor is null || AdornerLayer.GetAdornerLayer(anchor) is not { } layer) return null;

        var text = new TextBlock
        {
            FontSize   = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(232, 237, 247))
        };
        var card = new Border
        {
            Background          = new SolidColorBrush(Color.FromArgb(0xE2, 20, 27, 46)),
            BorderBrush         = new SolidColorBrush(Color.FromArgb(0xB0, 91, 140, 255)),
            BorderThickness     = new Thickness(1),
            CornerRadius        = new CornerRadius(13),
            Padding             = new Thickness(13, 5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Top,
            Margin              = new Thickness(0, 10, 0, 0),
            IsHitTestVisible    = false,   // input passes through the banner
            Child               = text
        };
        AdornerLayer.SetAdornedElement(card, anchor);
        layer.Children.Add(card);
        return (card, text, layer);
    }

    /// <summary>
    /// Pin a transient pseudo-class on an element so the state stays laid out.
    /// Explicit pins override the hold's implicit chain pins.
    /// Returns the owning session root, or null when nothing changed.
    /// </summary>
    public static TopLevel? PinClass(StyledElement element, string pseudoClass, bool pin)
    {
        // An element not attached to any top level cannot be pinned or unpinned.
        if (element is not Visual v || TopLevel.GetTopLevel(v) is not { } topLevel) return null;
        if (OwnerRootOf(topLevel) is not { } root) return null;

        var session = s_sessions.GetValueOrDefault(root);

        if (pin)
        {
            // Pinning alone creates a session, so pins can exist without a hold.
            session ??= s_sessions[root] = new Session(root);
            session.Pin(element, pseudoClass, explicitPin: true);
        }
        else
        {
            // Unpinning something not pinned changes nothing and raises no Changed.
            if (session is null || !session.IsPinned(element, pseudoClass)) return null;

            session.Unpin(element, pseudoClass);
            // A session with no hold and no pins is dropped. ReleaseAll also removes its banner.
            if (session.IsEmpty)
            {
                s_sessions.Remove(root);
                session.ReleaseAll();
            }
        }

        Changed?.Invoke(root);
        return root;
    }

    public static bool IsPinned(StyledElement element, string pseudoClass)
        => s_sessions.Values.Any(s => s.IsPinned(element, pseudoClass));

    public static bool HasPins(AvaloniaObject element)
        => element is StyledElement styled && s_sessions.Values.Any(s => s.HasPins(styled));

    public static bool IsFrozen(AvaloniaObject element)
        => element is not null && s_sessions.Values.Any(s => s.IsFrozen(element));

    /// <summary>
    /// One live hold + pin session, rooted at its root.
    /// </summary>
    internal sealed class Session(TopLevel root)
    {
        /// <summary>
        /// Per-hold and per-pin cap on how many times a close or class removal is undone.
        /// </summary>
        const int ReassertBudget = 60;

        readonly TopLevel _root = root;

        public bool IsHolding { get; private set; }
        public int HeldPopupCount => _popups.Count;
        public int HeldToolTipCount => _toolTips.Count;
        /// <summary>
        /// A session with no hold and no pins is removed by PinClass.
        /// </summary>
        public bool IsEmpty => !IsHolding && _pins.Count == 0;

        // The banner lives in the root's own adorner layer.
        Border? _banner;
        TextBlock? _bannerText;
        AdornerLayer? _bannerLayer;
        internal bool BannerVisible => _banner is not null;

        bool _releasing;
        readonly List<PopupHold> _popups = [];
        readonly List<ToolTipHold> _toolTips = [];
        readonly Dictionary<StyledElement, ElementPins> _pins = [];

        // hosts a held popup/tooltip lives under — OwnerRootOf's fallback lookup.
        public IReadOnlyList<Visual> HeldHostRoots {
            get {
                var hosts = new List<Visual>();
                // Open popups hold their own host.
                foreach (var h in _popups)
                    if (h.Popup.IsOpen && PopupDiagnostics.HostOf(h.Popup) is { } popupHost)
                        hosts.Add(popupHost);
                // For a held tooltip, the host of the owner's open ToolTip.
                foreach (var h in _toolTips)
                    if (PopupDiagnostics.OpenToolTipOf(h.Owner) is { } tip
                        && PopupDiagnostics.HostOf(tip) is { } tipHost)
                        hosts.Add(tipHost);
                return hosts;
            }
        }

        public bool OwnsHost(Visual host) => HeldHostRoots.Contains(host);

        /// <summary>True for a held popup, a held tooltip owner or its open ToolTip, or a held host.</summary>
        public bool IsFrozen(AvaloniaObject element)
        {
            if (!IsHolding) return false;
            foreach (var h in _popups)
                if (ReferenceEquals(h.Popup, element)) return true;
            foreach (var h in _toolTips)
                if (ReferenceEquals(h.Owner, element)
                    || ReferenceEquals(PopupDiagnostics.OpenToolTipOf(h.Owner), element))
                    return true;
            return element is Visual visual && OwnsHost(visual);
        }

        public void EngageHold()
        {
            IsHolding = true;

            // ScanOpen finds popups and tooltip owners open at this moment. Re-engaging adds any
            // newly opened ones.
            var (ps, ts) = PopupDiagnostics.ScanOpen(_root);
            foreach (var p in ps) HoldPopup(p);
            foreach (var c in ts) HoldToolTip(c);

            // Runs after the popups are held, so HeldHostRoots includes their hosts for the hover
            // walk.
            PinHoverChains();
            UpdateBanner();
        }

        // ── popups ──────────────────────────────────────────────────────────

        void HoldPopup(Popup popup)
        {
            // Guards against a second subscription when Engage runs again on a held session.
            if (_popups.Any(h => ReferenceEquals(h.Popup, popup))) return;

            // Remember exactly how the popup was configured.
            var hadLocalLightDismiss = false;
            try
            {
                // LocalValue priority means the popup set this property directly, so release must
                // write the old value back rather than clear it.
                hadLocalLightDismiss = popup.GetDiagnostic(Popup.IsLightDismissEnabledProperty).Priority.ToString()
                    == "LocalValue";
            }
            catch { /* diagnostics unavailable: restore via ClearValue instead */ }

            var hold = new PopupHold
            {
                Popup = popup,
                RestoreLightDismissLocal = hadLocalLightDismiss,
                OldLightDismiss          = popup.IsLightDismissEnabled,
                Handler = null!
            };

            // The handler is stored on the record so ReleaseAll can unsubscribe the same delegate.
            hold.Handler = (_, e) => OnPopupChanged(hold, e);
            popup.PropertyChanged += hold.Handler;
            // With light-dismiss off, a click elsewhere (for example in the tool window) does not
            // close the popup.
            popup.IsLightDismissEnabled = false;

            _popups.Add(hold);
        }

        void OnPopupChanged(PopupHold hold, AvaloniaPropertyChangedEventArgs e)
        {
            // Only a close (new IsOpen false) matters. The budget caps reopening at 60 closes per
            // popup, so a popup that keeps closing itself is eventually let go instead of looping
            // forever.
            if (_releasing || e.Property != Popup.IsOpenProperty || e.GetNewValue<bool>()) return;
            if (hold.Budget-- <= 0) return;

            // Reopen after the close settles.
            Dispatcher.UIThread.Post(() =>
            {
                // Re-checked at run time because release, disengage or another reopen may have
                // happened after the post.
                if (!_releasing && IsHolding && !hold.Popup.IsOpen)
                {
                    hold.Reopened = true;
                    // SetCurrentValue reopens without replacing a binding or local value on
                    // IsOpen. Reopened tells ReleaseAll that this close was undone by the hold.
                    hold.Popup.SetCurrentValue(Popup.IsOpenProperty, true);
                }
            }, DispatcherPriority.Background);
        }

        // ── tooltips ────────────────────────────────────────────────────────

        void HoldToolTip(Control owner)
        {
            if (_toolTips.Any(h => ReferenceEquals(h.Owner, owner))) return;

            var hold = new ToolTipHold { Owner = owner, Handler = null! };
            hold.Handler = (_, e) => OnToolTipChanged(hold, e);
            owner.PropertyChanged += hold.Handler;

            _toolTips.Add(hold);
        }

        void OnToolTipChanged(ToolTipHold hold, AvaloniaPropertyChangedEventArgs e)
        {
            if (_releasing || e.Property != ToolTip.IsOpenProperty || e.GetNewValue<bool>()) return;
            if (hold.Budget-- <= 0) return;

            Dispatcher.UIThread.Post(() =>
            {
                if (!_releasing && IsHolding && !ToolTip.GetIsOpen(hold.Owner))
                    hold.Owner.SetCurrentValue(ToolTip.IsOpenProperty, true);
            }, DispatcherPriority.Background);
        }

        // ── pins ────────────────────────────────────────────────────────────

        void PinHoverChains()
        {
            // Hold's implicit pins: the transient classes framework hover /
            // press / focus tracking put on the elements under the pointer
            // (chain: over the held window and every held popup host).
            var roots = new List<Visual> { _root };
            // Hover chains are walked under the window and under every held popup or tooltip host.
            roots.AddRange(HeldHostRoots);

            foreach (var r in roots)
                for (Visual? v = PopupDiagnostics.PointerOverElementOf(r);
                     v is not null && !ReferenceEquals(v, r);
                     v = v.GetVisualParent())
                {
                    if (v is not StyledElement se) continue;
                    foreach (var cls in s_transientClasses)
                        if (se.Classes.Contains(cls))
                            Pin(se, cls, explicitPin: false);
                }
        }

        public void Pin(StyledElement element, string pseudoClass, bool explicitPin)
        {
            if (!_pins.TryGetValue(element, out var pins))
            {
                // Handler is assigned after construction because the lambda captures pins.
                pins = new ElementPins { Handler = null! };
                pins.Handler = (_, _) => OnClassesChanged(element, pins);
                _pins[element] = pins;

                if (element.Classes is INotifyCollectionChanged incc)
                    incc.CollectionChanged += pins.Handler;
            }

            if (pins.Classes.TryGetValue(pseudoClass, out var existing))
            {
                // An implicit re-pin never downgrades an explicit pin.
                existing.ExplicitPin |= explicitPin;  // explicit always wins
                return;
            }

            var record = new PinRecord
            {
                WasPresent  = element.Classes.Contains(pseudoClass),
                ExplicitPin = explicitPin
            };
            pins.Classes[pseudoClass] = record;

            // WasPresent records whether the framework had the class, and the class is added only
            // when it was missing.
            if (!record.WasPresent) MutateClasses(pins, () => ((IPseudoClasses)element.Classes).Add(pseudoClass));

            UpdateBanner();
        }

        public void Unpin(StyledElement element, string pseudoClass)
        {
            if (!_pins.TryGetValue(element, out var pins) || !pins.Classes.Remove(pseudoClass, out var record)) return;

            RestoreClass(element, pins, pseudoClass, record);

            // When an element has no pins left, its Classes subscription is removed.
            if (pins.Classes.Count == 0) DropElementPins(element, pins);

            UpdateBanner();
        }

        public bool IsPinned(StyledElement element, string pseudoClass)
            => _pins.TryGetValue(element, out var p) && p.Classes.ContainsKey(pseudoClass);

        public bool HasPins(StyledElement element) => _pins.ContainsKey(element);

        public IReadOnlyCollection<StyledElement> PinnedElements => _pins.Keys;

        public IEnumerable<string> PinnedClassesOf(StyledElement element)
            => _pins.TryGetValue(element, out var p) ? p.Classes.Keys : [];

        // The reassert invariant: hold/pin means the class is present while
        // the moment lasts, whatever the framework does to it underneath us.
        void OnClassesChanged(StyledElement element, ElementPins pins)
        {
            // Reasserting is set while this session itself edits Classes, so its own add or remove
            // never re-enters here.
            if (_releasing || pins.Reasserting) return;

            foreach (var (cls, record) in pins.Classes)
            {
                if (element.Classes.Contains(cls)) continue;

                // Recorded even once the budget is spent, so RestoreClass knows the framework
                // wanted the class gone.
                record.FrameworkCleared = true;
                if (record.Budget-- <= 0) continue;

                var cell = cls;
                Dispatcher.UIThread.Post(() =>
                {
                    // The pin may have been removed, or the class put back, between the post and
                    // this run.
                    if (_releasing || !pins.Classes.ContainsKey(cell) || element.Classes.Contains(cell)) return;
                    MutateClasses(pins, () => ((IPseudoClasses)element.Classes).Add(cell));
                }, DispatcherPriority.Background);
            }
        }

        static void MutateClasses(ElementPins pins, Action mutate)
        {
            pins.Reasserting = true;
            try { mutate(); } finally { pins.Reasserting = false; }
        }

        // Rebuild the class the way the framework computes it now rather than
        // restoring a captured copy; other classes keep their captured presence
        // only when they were there, implicit and untouched by the framework.
        static void RestoreClass(StyledElement element, ElementPins pins, string cls, PinRecord record)
        {
            // The class is recomputed from live element state instead of being restored from the
            // captured copy. :pressed and :focus-visible always come off.
            var natural = cls switch
            {
                ":pointerover"   => element is InputElement { IsPointerOver: true },
                ":pressed"       => false,
                ":focus"         => element is InputElement { IsFocused: true },
                ":focus-within"  => element is InputElement { IsKeyboardFocusWithin: true },
                ":focus-visible" => false,
                ":disabled"      => element is InputElement { IsEnabled: false },
                _                => record is { WasPresent: true, ExplicitPin: false, FrameworkCleared: false }
                                    && element.Classes.Contains(cls)
            };

            IPseudoClasses pseudo = element.Classes;
            MutateClasses(pins, () =>
            {
                if (natural && !element.Classes.Contains(cls)) pseudo.Add(cls);
                else if (!natural && element.Classes.Contains(cls)) pseudo.Remove(cls);
            });
        }

        void DropElementPins(StyledElement element, ElementPins pins)
        {
            if (element.Classes is INotifyCollectionChanged incc)
                incc.CollectionChanged -= pins.Handler;

            _pins.Remove(element);
        }

        // ── release ─────────────────────────────────────────────────────────

        public void ReleaseAll()
        {
            // While set, popup, tooltip and class handlers ignore the closes and class removals
            // that release itself causes.
            _releasing = true;
            try
            {
                foreach (var h in _popups)
                {
                    try
                    {
                        h.Popup.PropertyChanged -= h.Handler;

                        // A popup whose light-dismiss was set locally gets its old value back.
                        // Otherwise the local false is cleared so the style or default value
                        // applies again.
                        if (h.RestoreLightDismissLocal)
                            h.Popup.IsLightDismissEnabled = h.OldLightDismiss;
                        else
                            h.Popup.ClearValue(Popup.IsLightDismissEnabledProperty);

                        // Only popups the hold reopened are closed. A popup that stayed open
                        // throughout is left open with light-dismiss restored.
                        if (h.Reopened && h.Popup.IsOpen)
                            h.Popup.SetCurrentValue(Popup.IsOpenProperty, false);
                    }
                    catch { /* release must not die mid-way */ }
                }

                foreach (var h in _toolTips)
                {
                    try
                    {
                        h.Owner.PropertyChanged -= h.Handler;
                        // Handlers are already detached and _releasing is set, so this close is
                        // not undone.
                        h.Owner.SetCurrentValue(ToolTip.IsOpenProperty, false);
                    }
                    catch { }
                }

                foreach (var (element, pins) in _pins.ToList())
                {
                    try
                    {
                        if (element.Classes is INotifyCollectionChanged incc)
                            incc.CollectionChanged -= pins.Handler;

                        foreach (var (cls, record) in pins.Classes)
                            RestoreClass(element, pins, cls, record);
                    }
                    catch { }
                }

                // Lists are cleared only after every entry has been restored. A failure on one
                // entry is swallowed so the rest still get restored.
                _popups.Clear();
                _toolTips.Clear();
                _pins.Clear();
                IsHolding = false;
                RemoveBanner();
            }
            finally { _releasing = false; }
        }

        // ── banner ──────────────────────────────────────────────────────────

        void UpdateBanner()
        {
            // Counts classes, not elements. Example: one element with 1 pin and another with 2
            // gives "3 pinned states".
            var pinCount = _pins.Sum(p => p.Value.Classes.Count);
            var text = IsHolding
                ? "❄ Moment held — Esc releases"
                : pinCount > 0
                    ? $"📌 {pinCount} pinned state{(pinCount == 1 ? "" : "s")} — Esc releases"
                    : null;

            if (text is null) { RemoveBanner(); return; }

            if (_banner is null)
            {
                // Without an adorner layer there is no banner, and later updates try again.
                if (CreateBanner(_root) is not { } made) return;
                (_banner, _bannerText, _bannerLayer) = made;
            }

            _bannerText!.Text = text;
        }

        void RemoveBanner()
        {
            if (_banner is not null) (_bannerLayer as Panel)?.Children.Remove(_banner);
            _banner = null; _bannerText = null; _bannerLayer = null;
        }

        // ── records ─────────────────────────────────────────────────────────

        sealed class PopupHold
        {
            public required Popup Popup;
            public required bool RestoreLightDismissLocal;
            public required bool OldLightDismiss;
            public required EventHandler<AvaloniaPropertyChangedEventArgs> Handler;
            public bool Reopened;
            public int Budget = ReassertBudget;
        }

        sealed class ToolTipHold
        {
            public required Control Owner;
            public required EventHandler<AvaloniaPropertyChangedEventArgs> Handler;
            public int Budget = ReassertBudget;
        }

        sealed class ElementPins
        {
            public required NotifyCollectionChangedEventHandler Handler;
            public bool Reasserting;
            public Dictionary<string, PinRecord> Classes { get; } = [];
        }

        sealed class PinRecord
        {
            public bool WasPresent;
            public bool ExplicitPin;
            public bool FrameworkCleared;  // set by reassert when the framework stripped it
            public int  Budget = ReassertBudget;
        }
    }
}
