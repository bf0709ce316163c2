#pragma warning disable CS8632, CS8618, CS8625, CS8619

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace AvaDevTools;

/// <summary>
/// Records a timeline of what happened in the target application while capture is on: property
/// changes on observed elements, CLR property notifications, routed events, keyboard focus,
/// binding errors and slow frames or layout passes.
/// </summary>
/// <remarks>
/// Whose changes are recorded is decided at the source: this instance subscribes to exactly the
/// elements and events it watches — <c>ObserveElement</c> for specific objects, and
/// <c>SetEventObserved</c> for routed events (recorded when their route finishes).
/// Property changes and watched events are deliberate observation: nothing is recorded for them
/// while nothing is watched, and all recording is <see cref="Paused"/>-able. Binding log entries
/// and keyboard focus are captured whenever this instance exists.
/// </remarks>
internal sealed class TimelineCapture : IDisposable
{
    public bool Paused { get; set; }

    /// <summary>
    /// Record property changes that fire on most layout passes (Bounds, TransformedBounds,
    /// pointer-over state). These would otherwise drown actual input events, so they are filtered
    /// out by default.
    /// </summary>
    public bool IncludeNoisy { get; set; }

    /// <summary>
    /// Attach a <see cref="CauseStack"/> to each change entry.
    /// </summary>
    public bool CaptureCause { get; set; }

    /// <summary>"Break on the next captured change" — consumed on the next
    /// property-change or CLR-notification entry.</summary>
    public bool BreakOnNextChange { get; set; }
    public event Action BreakArmedChanged;

    public event Action<TimelineEntry> Added;

    /// <summary>Fired when the observed-object lists change.</summary>
    public event Action WatchlistChanged;

    private const int Capacity = 4000;
    private const int FocusCapacity = 512;
    private const int TextLimit = 160;

    private readonly object _lock = new();
    private readonly List<TimelineEntry> _entries = new();
    private readonly List<TimelineEntry> _focusEntries = new();     // see Publish
    private readonly InspectionScope _scope;
    private readonly EventHandler<AvaloniaPropertyChangedEventArgs> _onElementChanged;
    private readonly List<AvaloniaObject> _elements = new();

    private readonly PropertyChangedEventHandler _onNotifyChanged;
    private readonly List<INotifyPropertyChanged> _notifySources = new();

    private readonly Dictionary<RoutedEvent, IDisposable[]> _eventSubscriptions = new();

    // Hops of each routed event being dispatched, oldest first, with whether the event was already
    // handled when each hop was raised. Kept per RoutedEventArgs instance (one event object per
    // dispatch), so an event raised by a handler mid-route keeps its own hops apart. See
    // OnRouteFinished for how these become the answer to "which handler marked it handled".
    private const int MaxRouteHops = 256;
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<RoutedEventArgs, List<(ObjectRef Sender, string Description, bool RunsTunnel, bool HandledAfter)>> _routes = new();

    private readonly Action<LogEntry> _onLogAdded;

    private readonly IDisposable _focusSubscription;

    // Keyboard focus is observed globally (regardless of the element watch list, like log entries).
    private WeakReference<object> _lastFocused;

    private long _sequence;

    public TimelineCapture(InspectionScope scope)
    {
        _scope = scope;
        Register(this);
        _onElementChanged = OnElementPropertyChanged;
        _onNotifyChanged = OnNotifyPropertyChanged;
        _onLogAdded = OnLogAdded;
        LogCapture.Install();
        LogCapture.Added += _onLogAdded;
        // Focus is subscribed once, globally, for the lifetime of this instance, independent of
        // SetEventObserved.
        _focusSubscription = InputElement.GotFocusEvent.RouteFinished.Subscribe(new AnonymousObserver<RoutedEventArgs>(OnFocusRouteFinished));
    }

    public IReadOnlyList<AvaloniaObject> ObservedElements => _elements;
    public IReadOnlyList<INotifyPropertyChanged> ObservedNotifySources => _notifySources;
    public int ObservedEventCount => _eventSubscriptions.Count;

    /// <summary>
    /// The events currently subscribed. <see cref="RoutedEvent"/> is the event's shared
    /// singleton instance.
    /// </summary>
    public IReadOnlyList<RoutedEvent> ObservedEvents => _eventSubscriptions.Keys.ToList();

    public void Dispose()
    {
        // Removed from the live list first, so PublishInput stops reaching this instance before
        // its subscriptions are torn down.
        Forget(this);
        _focusSubscription.Dispose();
        LogCapture.Added -= _onLogAdded;
        foreach (var element in _elements) element.PropertyChanged -= _onElementChanged;
        _elements.Clear();
        foreach (var source in _notifySources) source.PropertyChanged -= _onNotifyChanged;
        _notifySources.Clear();
        foreach (var subscription in _eventSubscriptions.Values)
            foreach (var s in subscription) s.Dispose();
        _eventSubscriptions.Clear();
    }

    public bool ObserveElement(AvaloniaObject element)
    {
        // Elements in the dev tools' own window are refused so the tool doesn't record itself.
        // Elements not yet attached have no TopLevel and are accepted.
        if (element is Visual visual && TopLevel.GetTopLevel(visual) is DevToolsWindow) return false;
        // Reference equality, so an overridden Equals can't merge distinct elements. A duplicate
        // returns false without a second handler.
        if (_elements.Any(e => ReferenceEquals(e, element))) return false;
        _elements.Add(element);
        element.PropertyChanged += _onElementChanged;
        WatchlistChanged?.Invoke();
        return true;
    }

    public void ForgetElement(AvaloniaObject element)
    {
        var index = _elements.FindIndex(e => ReferenceEquals(e, element));
        if (index < 0) return;
        _elements.RemoveAt(index);
        element.PropertyChanged -= _onElementChanged;
        WatchlistChanged?.Invoke();
    }

    public bool ObserveNotify(INotifyPropertyChanged source)
    {
        if (_notifySources.Any(s => ReferenceEquals(s, source))) return false;
        _notifySources.Add(source);
        source.PropertyChanged += _onNotifyChanged;
        WatchlistChanged?.Invoke();
        return true;
    }

    public void ForgetNotify(INotifyPropertyChanged source)
    {
        var index = _notifySources.FindIndex(s => ReferenceEquals(s, source));
        if (index < 0) return;
        _notifySources.RemoveAt(index);
        source.PropertyChanged -= _onNotifyChanged;
        WatchlistChanged?.Invoke();
    }

    public void SetEventObserved(RoutedEvent routedEvent, bool observed) {
        if (observed) {
            if (_eventSubscriptions.ContainsKey(routedEvent)) return;
            _eventSubscriptions[routedEvent] = [
                routedEvent.RouteFinished.Subscribe(new AnonymousObserver<RoutedEventArgs>(args => OnRouteFinished(routedEvent, args))),
                // Raised fires for every object in the route, so the last hop before the event was
                // marked Handled names the responsible handler — the info RouteFinished has already
                // lost by the time the event is published.
                routedEvent.Raised.Subscribe(new AnonymousObserver<(object? sender, RoutedEventArgs args)>(t => OnRaised(t.sender, t.args)))
            ];
        } else {
            // Both subscriptions (route finished and raised) are disposed together.
            if (_eventSubscriptions.Remove(routedEvent, out var subscription))
                foreach (var s in subscription) s.Dispose();
        }
    }

    /// <summary>How many entries are captured so far.</summary>
    public int Count
    {
        get { lock (_lock) return _entries.Count + _focusEntries.Count; }
    }

    /// <summary>Everything captured so far, oldest first.</summary>
    public IReadOnlyList<TimelineEntry> Snapshot()
    {
        lock (_lock) {
            // With no focus entries there is nothing to merge, so a plain copy is returned.
            if (_focusEntries.Count == 0) return _entries.ToArray();
            // The two rings are merged back into capture order by sequence number.
            var all = new List<TimelineEntry>(_entries.Count + _focusEntries.Count);
            all.AddRange(_entries);
            all.AddRange(_focusEntries);
            all.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            return all;
        }
    }

    public void Clear()
    {
        lock (_lock) { _entries.Clear(); _focusEntries.Clear(); }
    }

    private void OnRaised(object? sender, RoutedEventArgs args) {
        if (Paused) return;
        // A new RoutedEventArgs instance means a new dispatch with hops of its own.
        var routeHops = _routes.GetValue(args, _ => new());
        // Hops past MaxRouteHops are dropped. On such a long route the handled hop may not be
        // recorded, and a later one can be named instead.
        if (routeHops.Count < MaxRouteHops) routeHops.Add((ObjectRef.For(sender), Describe(sender), args.Route == RoutingStrategies.Tunnel, args.Handled));
    }

    private void OnRouteFinished(RoutedEvent routedEvent, RoutedEventArgs args)
    {
        if (Paused || args.Source is not Visual source) return;

        // An event that also bubbles is recorded once, at the end of its bubble route.
        if (args.Route == RoutingStrategies.Tunnel && routedEvent.RoutingStrategies.HasFlag(RoutingStrategies.Bubble)) return;

        // Only events from the inspected context are recorded.
        if (!_scope.OwnsTopLevel(TopLevel.GetTopLevel(source))) return;

        if (!IsInObservedScope(source)) return;

        // The hops collected by OnRaised are looked up by this very RoutedEventArgs instance, so
        // hops of another dispatch never mix in.
        IReadOnlyList<RouteHop> hops = null;
        int handledIndex = -1;
        IReadOnlyList<HandlerInfo> handlers = null;
        if (_routes.TryGetValue(args, out var routeHops) && routeHops.Count > 0) {
            // Handlers are looked up here, at the route's end, rather than in OnRaised mid-dispatch.
            hops = routeHops.Select(h => new RouteHop(h.Sender, h.Description, h.RunsTunnel,
                h.Sender?.Get() is Interactive i && HandlerInspector.TryGetHandlers(i, routedEvent) is { } handlerList ? handlerList.Where(x => HandlerInspector.RunsOn(x, h.RunsTunnel)).ToList() is { Count: > 0 } runners ? runners : null : null)).ToList();
            int handledHop = routeHops.FindIndex(h => h.HandledAfter);
            // The hop before the first one that saw the event handled marked it; if no hop saw it
            // handled but it ended handled, the last hop did.
            handledIndex = handledHop > 0 ? handledHop - 1 : handledHop < 0 && args.Handled ? routeHops.Count - 1 : -1;
            if (handledIndex >= 0) handlers = hops[handledIndex].Handlers;
            // Reset so the next dispatch can't reuse these hops, and so the sender references
            // aren't kept alive until the next event.
            _routes.Remove(args);
        }
        Publish(new TimelineEntry {
            Time = DateTime.Now,
            Sequence = NextSequence(),
            Lane = TimelineLane.Event,
            Title = $"{routedEvent.OwnerType.Name}.{routedEvent.Name}",
            Detail = $"← {Describe(args.Source)}" + (args.Handled ? "  [handled]" : ""),
            SubjectLabel = Describe(args.Source),
            Subject = ObjectRef.For(args.Source),
            Event = routedEvent,
            EventArgsRef = ObjectRef.For(args),
            RouteText = routedEvent.RoutingStrategies.ToString(),
            Handled = args.Handled,
            Hops = hops,
            HandledHopIndex = handledIndex,
            HandledByHandlers = handlers,
            CauseStack = CaptureCause ? CauseCapture.Take() : null
        });
    }

    /// <summary>
    /// Records a keyboard-focus transition in the inspected context, with the navigation method
    /// when it is known.
    /// </summary>
    private void OnFocusRouteFinished(RoutedEventArgs args) {
        // A null source leaves the last-focused reference untouched.
        if (args.Source == null) return;
        object last = null;
        _lastFocused?.TryGetTarget(out last);
        if (ReferenceEquals(last, args.Source)) return;     // focus did not actually move
        // This is updated before the Paused and scope checks, so a pause or an out-of-scope focus
        // still moves the "from" side. After resuming, the first entry names the real previous
        // owner.
        _lastFocused = new WeakReference<object>(args.Source);
        if (Paused || args.Source is not Visual source) return;

        // Same scoping as OnRouteFinished — focus is observed regardless of the element watch
        // list, but never outside the inspected context.
        if (!_scope.OwnsTopLevel(TopLevel.GetTopLevel(source))) return;

        // Args that aren't FocusChangedEventArgs, or a method of Unspecified, produce no suffix.
        string nav = (args as FocusChangedEventArgs)?.NavigationMethod.ToString() ?? "";
        string navText = nav.Length > 0 && nav != "Unspecified" ? $"  ({nav})" : "";
        string now = Describe(args.Source), then = last == null ? "(none)" : Describe(last);
        Publish(new TimelineEntry {
            Time = DateTime.Now,
            Sequence = NextSequence(),
            Lane = TimelineLane.Focus,
            Title = "Focus",
            Detail = $"{then} → {now}{navText}",
            SubjectLabel = now,
            Subject = ObjectRef.For(args.Source),
            OldValue = ObjectRef.For(last),
            OldValueText = then,
            NewValueText = now,
            RouteText = nav
        });
    }

    private void OnElementPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (Paused || sender is not AvaloniaObject element) return;
        if (!IncludeNoisy && s_noisyProperties.Contains(e.Property.Name)) return;

        object binding = null;
        // Any exception while looking up the binding is swallowed so the change is still recorded,
        // just without the binding link.
        try { binding = BindingOperations.GetBindingExpressionBase(element, e.Property); }
        catch { /* still record the change */ }

        var oldText = Truncate(ValueFormatter.Format(e.OldValue));
        var newText = Truncate(ValueFormatter.Format(e.NewValue));
        var entry = new TimelineEntry
        {
            Time = DateTime.Now,
            Sequence = NextSequence(),
            Lane = TimelineLane.Property,
            Title = e.Property.Name,
            Detail = $"{oldText} → {newText}" + (binding != null ? "  ⇠ binding" : ""),
            SubjectLabel = Describe(element),
            Subject = ObjectRef.For(element),
            Property = e.Property,
            PriorityText = e.Priority.ToString(),
            ViaBinding = binding != null,
            OldValue = ObjectRef.For(e.OldValue),
            NewValue = ObjectRef.For(e.NewValue),
            OldValueText = oldText,
            NewValueText = newText,
            CauseStack = CaptureCause ? CauseCapture.Take() : null
        };
        if (binding != null) CorrelateBoundChange(entry, binding);
        Publish(entry);
        MaybeBreak();
    }

    /// <summary>
    /// When armed, disarms and breaks into an attached debugger at the change just captured.
    /// </summary>
    private void MaybeBreak() {
        if (!BreakOnNextChange) return;
        BreakOnNextChange = false;      // the entry for this very change is already published
        BreakArmedChanged?.Invoke();
        if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
        // No debugger attached: the break is a no-op (the arm already cleared above).
    }

    /// <summary>
    /// Links a change the binding system applied to a recent CLR PropertyChanged on one of the
    /// binding's source steps (same object, same property name) within
    /// <see cref="CorrelationWindowMs"/>, and remembers the change so that a notification
    /// arriving after it can still link back (see <see cref="OnNotifyPropertyChanged"/>).
    /// </summary>
    private void CorrelateBoundChange(TimelineEntry entry, object expression) {
        var causes = BindingInspector.CollectPropertySteps(expression);
        if (causes.Count == 0) return;
        lock (_lock) {
            // The correlation rings share _lock with the entry lists.
            for (int i = _recentNotifies.Count - 1; i >= 0; i--) {
                var notify = _recentNotifies[i];
                // Both rings are appended in time order, so walking newest first can stop at the
                // first record older than the window.
                if ((entry.Time - notify.Time).TotalMilliseconds > CorrelationWindowMs) break;
                if (notify.Source.TryGetTarget(out var notifySource) &&
                    causes.Any(c => c.Source == notifySource && c.PropertyName == notify.PropertyName))
                {
                    entry.CausedByTitle = notify.Title;
                    break;
                }
            }
            // Remembered even when already linked. A notification that arrives later only fills
            // entries whose CausedByTitle is still null.
            _recentBoundChanges.Add(new(entry, causes.Select(c => (new WeakReference<object>(c.Source), c.PropertyName)).ToList(), entry.Time));
            if (_recentBoundChanges.Count > CorrelationRing) _recentBoundChanges.RemoveAt(0);
        }
    }

    private void OnNotifyPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (Paused || sender == null) return;

        var propertyLabel = string.IsNullOrEmpty(e.PropertyName) ? "(all)" : e.PropertyName;
        // A null/empty name announces every property, so it carries no value to show;
        // otherwise read the freshly-set value for the detail line (`INotifyPropertyChanged`
        // isn't Avalonia-specific, so GetValue isn't available here the way
        // OnElementPropertyChanged has it).
        object value = null;
        bool valueRead = false;
        if (!string.IsNullOrEmpty(e.PropertyName)) {
            try {
                var prop = sender.GetType().GetProperty(e.PropertyName);
                // Indexers are skipped because GetValue without index arguments throws for them.
                // GetProperty can also throw when several properties share the name; the catch
                // below covers that.
                if (prop != null && prop.GetIndexParameters().Length == 0) { value = prop.GetValue(sender); valueRead = true; }
            } catch { /* some properties throw on access at the moment of the notification */ }
        }
        // Null when nothing was read, so Detail stays empty instead of showing a formatted null.
        var valueText = valueRead ? Truncate(ValueFormatter.Format(value)) : null;
        var title = $"{sender.GetType().Name}.{propertyLabel}";
        var entry = new TimelineEntry {
            Time = DateTime.Now,
            Sequence = NextSequence(),
            Lane = TimelineLane.Notify,
            Title = title,
            Detail = valueText == null ? "" : $"= {valueText}",
            SubjectLabel = sender.GetType().Name,
            Subject = ObjectRef.For(sender),
            NotifyProperty = propertyLabel,
            NewValue = ObjectRef.For(value),
            NewValueText = valueText,
            CauseStack = CaptureCause ? CauseCapture.Take() : null
        };
        if (!string.IsNullOrEmpty(e.PropertyName)) {
            lock (_lock) {
                // Unnamed notifications never correlate, because a binding step always has a
                // concrete property name.
                _recentNotifies.Add(new(title, new WeakReference<object>(sender), e.PropertyName, entry.Time));
                if (_recentNotifies.Count > CorrelationRing) _recentNotifies.RemoveAt(0);
                for (int i = _recentBoundChanges.Count - 1; i >= 0; i--) {
                    var change = _recentBoundChanges[i];
                    if ((entry.Time - change.Time).TotalMilliseconds > CorrelationWindowMs) break;
                    // Only changes not yet linked are filled in. The entry was already published,
                    // so this mutates the shared object in place: Snapshot and earlier Added
                    // listeners see the link appear after the fact.
                    if (change.Entry.CausedByTitle == null &&
                        change.Causes.Any(c => c.Name == e.PropertyName && c.Source.TryGetTarget(out var s) && s == sender))
                        change.Entry.CausedByTitle = title;
                }
            }
        }
        Publish(entry);
        MaybeBreak();
    }

    /// <summary>
    /// Record a slow frame or layout pass. Not gated by the element watch list the way property
    /// changes are.
    /// </summary>
    public void PublishPerf(PerfEvent perf) {
        if (Paused) return;
        // A budget of zero or less is omitted.
        var budgetText = perf.BudgetMs > 0 ? $"  (budget {perf.BudgetMs:0.#} ms)" : "";
        var entry = new TimelineEntry {
            Time = DateTime.Now,
            Sequence = NextSequence(),
            Lane = TimelineLane.Perf,
            Title = perf.Kind == PerfKind.Frame ? "Slow frame" : "Slow layout",
            Detail = perf.Kind == PerfKind.Frame
                ? $"{perf.Milliseconds:0.#} ms between frames{budgetText}"
                : $"{perf.Milliseconds:0.#} ms in layout" + (perf.Passes > 0 ? $"  ·  pass #{perf.Passes}" : ""),
            Perf = perf
        };
        Publish(entry);
    }

    private static readonly HashSet<string> s_noisyProperties = new() { "Bounds", "TransformedBounds", "IsPointerOver", "PointerOverElement" };

    // --- Live instances, so that process-wide publishers (PublishInput) can reach every capture
    // without holding one. Held weakly; an instance removes itself on Dispose.

    private static readonly object s_liveGate = new();
    private static readonly List<WeakReference<TimelineCapture>> s_live = new();

    private static void Register(TimelineCapture capture) {
        lock (s_liveGate) s_live.Add(new WeakReference<TimelineCapture>(capture));
    }
    private static void Forget(TimelineCapture capture) {
        lock (s_liveGate)
            s_live.RemoveAll(r => !r.TryGetTarget(out var c) || ReferenceEquals(c, capture));
    }

    /// <summary>Record a synthetic input entry on every live, unpaused capture instance.</summary>
    public static void PublishInput(string title, string detail, object subject) {
        List<TimelineCapture> captures;
        // Captures are copied under the gate and published outside it, so Publish and Added
        // handlers never run while the gate is held. Collected references are skipped here but
        // only pruned by Forget.
        lock (s_liveGate) captures = s_live.Select(r => r.TryGetTarget(out var c) ? c : null).Where(c => c != null).ToList();
        foreach (var capture in captures) {
            if (capture.Paused) continue;
            capture.Publish(new TimelineEntry {
                Time = DateTime.Now,
                Sequence = capture.NextSequence(),
                Lane = TimelineLane.Input,
                Title = title,
                Detail = Truncate(detail),
                SubjectLabel = Describe(subject),
                Subject = ObjectRef.For(subject)
            });
        }
    }

    private void OnLogAdded(LogEntry entry) {
        // Only the Binding log area feeds the timeline. Other areas are ignored even while
        // capturing.
        if (Paused || entry.Area != "Binding") return;
        object? source = null;
        entry.SourceRef?.TryGetTarget(out source);
        Publish(new TimelineEntry
        {
            Time = entry.Time,
            Sequence = NextSequence(),
            Lane = TimelineLane.Error,
            Title = $"Binding {entry.Level}",
            Detail = Truncate((entry.Source.Length > 0 ? entry.Source + ": " : "") + entry.Message),
            SubjectLabel = entry.Source,
            Subject = ObjectRef.For(source),
            Message = entry.Message
        });
    }

    private bool IsInObservedScope(Visual source)
    {
        // Watching the Application puts every top level owned by the scope in observed scope,
        // whatever its descendants.
        var appWide = _elements.Any(e => e is Application);
        for (Visual cur = source; cur != null; cur = cur.GetVisualParent())
        {
            if (_elements.Any(e => ReferenceEquals(e, cur))) return true;
            if (appWide && cur is TopLevel top && _scope.OwnsTopLevel(top)) return true;
        }
        return false;
    }

    // Focus entries go to their own, smaller ring so they can't push everything else off the
    // main one; Snapshot merges them back by sequence.
    private void Publish(TimelineEntry entry) {
        lock (_lock) {
            bool focus = entry.Lane == TimelineLane.Focus;
            var list = focus ? _focusEntries : _entries;
            list.Add(entry);
            // Fixed-size ring: once a list exceeds its capacity, the oldest entry is dropped. For
            // example, the 4001st main entry evicts the first.
            if (list.Count > (focus ? FocusCapacity : Capacity)) list.RemoveAt(0);
        }
        // Raised after the lock is released, so a slow listener doesn't block publishers on other
        // threads.
        Added?.Invoke(entry);
    }

    /// <summary>
    /// Interlocked because PublishInput may run off the UI thread. The first sequence is 1, and
    /// values are unique per instance, which makes the merge sort in Snapshot unambiguous.
    /// </summary>
    private long NextSequence() => System.Threading.Interlocked.Increment(ref _sequence);

    internal static string Describe(object? subject) => subject is StyledElement se && !string.IsNullOrEmpty(se.Name)
        ? $"{se.GetType().Name} \"{se.Name}\""
        : subject?.GetType().Name ?? "(null)";

    /// <summary>
    /// Example: 200 characters become the first 160 plus "…", 161 in total.
    /// </summary>
    private static string Truncate(string text) => text.Length <= TextLimit ? text : text[..TextLimit] + "…";

    // ---- Property-change ↔ CLR-notification correlation (see CorrelateBoundChange) -------------
    // "Nearby" means within CorrelationWindowMs — a quarter second, so bindings updated through a
    // dispatcher round-trip still link; the rings keep at most CorrelationRing records regardless
    // of timing.
    private const int CorrelationRing = 32;
    private const double CorrelationWindowMs = 250;

    // Recent CLR PropertyChanged notifications; the source is held weakly.
    private sealed record NotifyRecord(string Title, WeakReference<object> Source, string PropertyName, DateTime Time);
    private readonly List<NotifyRecord> _recentNotifies = new();

    // Recent binding-applied changes, with their binding's source steps held weakly.
    private sealed record BoundChangeRecord(TimelineEntry Entry, List<(WeakReference<object> Source, string Name)> Causes, DateTime Time);
    private readonly List<BoundChangeRecord> _recentBoundChanges = new();
}
