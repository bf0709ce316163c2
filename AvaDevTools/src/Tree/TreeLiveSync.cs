using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Hold;

namespace AvaDevTools.Tree;

/// <summary>
/// Live synchronisation for the tree document: watches the visual and logical
/// children collections of every element row and applies changes as local resyncs
/// instead of rebuilds.
///
/// <para>Changes batch on a short dispatcher timer, so a burst of events costs one
/// resync pass. A pass that finds more dirty elements than
/// <see cref="StormThreshold"/> falls back to a full rebuild, as does a resync that
/// fails.</para>
///
/// <para>The watch set is capped (<see cref="WatchCap"/>); past the cap live mode
/// pauses itself. Unreachable state in the document is pruned every
/// <see cref="PrunePeriod"/> passes.</para>
/// </summary>
internal sealed class TreeLiveSync : IDisposable
{
    private const int StormThreshold = 200;
    private const int WatchCap = 20_000;

    /// <summary>Passes between unreachable-state pruning sweeps.</summary>
    private const int PrunePeriod = 40;

    /// <summary>Cap on reparent anchors queued for the next pass; past the cap new
    /// parents are ignored.</summary>
    private const int HiddenAnchorCap = 512;

    private readonly TreeDocument _doc;
    private readonly Func<bool> _allowPrune;
    private readonly Dictionary<AvaloniaObject, Watch> _watches = new();
    private readonly HashSet<AvaloniaObject> _dirty = new();
    private DispatcherTimer? _timer;
    private int _passesSincePrune;
    private bool _paused;
    private bool _disposed;
    private bool _sweepPending;

    public TreeLiveSync(TreeDocument doc, Func<bool> allowPrune)
    {
        _doc = doc;
        _allowPrune = allowPrune;
        _doc.Reset += OnReset;
        _doc.Spliced += OnSpliced;
        PopupDiagnostics.StructuralChanged += OnPopupChanged;
        ReparentSignal.EnsureTracking();
        ReparentSignal.Reparented += OnReparented;
        ResubscribeAll();
    }

    /// <summary>Raised after a pass that changed the document's structure.</summary>
    public event Action? StructureChanged;

    /// <summary>Raised when the pending work or the pause state changes.</summary>
    public event Action? StatusChanged;

    public bool HasPendingChanges => _dirty.Count > 0;

    private bool HasWork => _dirty.Count > 0 || _hiddenAnchors.Count > 0;

    /// <summary>Set when the watch cap paused live mode rather than the user;
    /// cleared whenever <see cref="Paused"/> changes.</summary>
    public bool AutoPausedByCap { get; private set; }

    public bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value) return;
            _paused = value;
            // Any change of Paused, including the user unpausing, clears the cap flag.
            AutoPausedByCap = false;
            if (_paused)
                _timer?.Stop();
            else if (HasWork)
                RunPass();
            StatusChanged?.Invoke();
        }
    }

    /// <summary>Test hook: run a pass now, exactly as the dispatcher tick would.</summary>
    internal void RunPassNowForTest() => RunPass();

    /// <summary>Test hooks: observe the watch set.</summary>
    internal int WatchCountForTest => _watches.Count;
    internal bool IsWatchedForTest(AvaloniaObject element) => _watches.ContainsKey(element);

    /// <summary>Test hook: mark an element dirty.</summary>
    internal void MarkDirtyExternal(AvaloniaObject element) => MarkDirty(element);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Stop();
        _doc.Reset -= OnReset;
        _doc.Spliced -= OnSpliced;
        PopupDiagnostics.StructuralChanged -= OnPopupChanged;
        ReparentSignal.Reparented -= OnReparented;
        // Copied first because Unwatch removes entries from _watches.
        foreach (var element in _watches.Keys.ToList()) Unwatch(element);
        _dirty.Clear();
        _hiddenAnchors.Clear();
    }

    private void OnPopupChanged(AvaloniaObject ownerOrPopup) => MarkDirty(ownerOrPopup);

    private readonly Dictionary<AvaloniaObject, AvaloniaObject> _hiddenAnchors = new();

    private void OnReparented(AvaloniaObject element, AvaloniaObject parent)
    {
        // Reparents raised off the UI thread are ignored.
        if (_disposed || !Dispatcher.UIThread.CheckAccess()) return;

        // Keep the latest reparented element per parent; the pass flashes the
        // nearest row that shows the change.
        if (_hiddenAnchors.Count < HiddenAnchorCap || _hiddenAnchors.ContainsKey(parent))
            _hiddenAnchors[parent] = element;
        ScheduleResync();
    }

    private void MarkDirty(AvaloniaObject element)
    {
        if (_disposed) return;

        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Changes raised off the UI thread are bounced onto it.
            Dispatcher.UIThread.Post(() => MarkDirty(element));
            return;
        }

        // StatusChanged fires only when the queue goes from empty to non-empty, not on every mark.
        var firstDirty = _dirty.Count == 0;
        _dirty.Add(element);

        ScheduleResync();
        if (firstDirty) StatusChanged?.Invoke();
    }

    private void ScheduleResync()
    {
        if (_paused || _disposed) return;
        if (_timer is null)
        {
            // The timer is started only if idle, so the first event of a burst sets the 250 ms
            // deadline and later events don't push it back.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += (_, _) =>
            {
                // Stopped before the pass so the timer acts as a one-shot. Events raised
                // afterwards start it again.
                _timer.Stop();
                RunPass();
            };
        }
        if (!_timer.IsEnabled) _timer.Start();
    }

    private void RunPass()
    {
        if (_disposed || _paused || !HasWork) return;

        // A root that is neither in a top level nor frozen has nothing live to
        // sync: drop the queued work.
        if (_doc.Root is Visual rootVisual && TopLevel.GetTopLevel(rootVisual) is null
            && !AvaDevTools.Hold.HoldMoment.IsFrozen(rootVisual))
        {
            _dirty.Clear();
            _hiddenAnchors.Clear();
            StatusChanged?.Invoke();
            return;
        }

        // The queues are copied and cleared before resyncing, so changes raised during this pass
        // queue up for the next pass instead of altering the sets being read.
        var dirty = new List<AvaloniaObject>(_dirty);
        var hiddenAnchors = new List<KeyValuePair<AvaloniaObject, AvaloniaObject>>(_hiddenAnchors);
        _dirty.Clear();
        _hiddenAnchors.Clear();
        StatusChanged?.Invoke();
        var structureChanged = false;
        try
        {
            _doc.Structure.InvalidateCache();
            // More than 200 dirty elements trigger one full rebuild instead of many local resyncs.
            if (dirty.Count > StormThreshold)
            {
                _doc.Rebuild();
                structureChanged = true;
            }
            else
            {
                var lines = new List<TreeLine>();
                foreach (var element in dirty)
                {
                    var line = _doc.FindLine(element);
                    if (line is not null) lines.Add(line);
                    // A marked element with no row has left the tree: drop its watch.
                    else Unwatch(element);
                }
                // Outer lines first (by index): an ancestor's resync covers the
                // subtree below it.
                lines.Sort((a, b) => _doc.IndexOf(a).CompareTo(_doc.IndexOf(b)));
                foreach (var line in lines)
                {
                    if (line.Element is not { } elementForResync) continue;
                    // The row is looked up again because an earlier resync of an ancestor may have
                    // replaced or removed it. A stale row object is skipped.
                    var current = _doc.FindLine(elementForResync);
                    if (current is not null) structureChanged |= _doc.ResyncChildren(current);
                }
            }
        }
        catch
        {
            try
            {
                _doc.Rebuild();
                structureChanged = true;
            }
            catch
            {
                // The rebuild failed too: keep the document as it is; later
                // changes mark again.
            }
        }

        // Flashing runs after the resync so FindLine sees the new rows.
        FlashHiddenChanges(hiddenAnchors);

        // The sweep runs after the resync, because splices made during this pass set the flag.
        if (_sweepPending)
        {
            _sweepPending = false;
            SweepOrphanedWatches();
        }

        // The counter resets every 40 passes even when pruning is refused, so a refused prune
        // waits a full period.
        if (++_passesSincePrune >= PrunePeriod)
        {
            _passesSincePrune = 0;
            if (_allowPrune())
                _doc.PruneUnreachableState(AvaDevTools.Hold.HoldMoment.IsFrozen);
        }

        if (structureChanged) StructureChanged?.Invoke();
    }

    private void FlashHiddenChanges(List<KeyValuePair<AvaloniaObject, AvaloniaObject>> hidden)
    {
        if (hidden.Count == 0) return;
        var flashed = new HashSet<TreeLine>();
        // Deconstruction follows _hiddenAnchors: the key is the parent and the value is the
        // reparented element.
        foreach (var (parent, reparented) in hidden)
        {
            try
            {
                // An element that still has its own row needs no flash.
                if (_doc.FindLine(reparented) is not null)
                    continue;
                var line = _doc.NearestLinedAncestor(parent);
                if (line is not null && flashed.Add(line)) _doc.FlashLine(line);
            }
            catch
            {
                // The parent may already be detached; a failed probe is skipped.
            }
        }
    }

    private void OnReset()
    {
        // After a reset the queued elements refer to rows that no longer exist.
        _dirty.Clear();
        _hiddenAnchors.Clear();
        _sweepPending = false;
        ResubscribeAll();
        StatusChanged?.Invoke();
    }

    private void OnSpliced(int start, int removed, int added)
    {
        // Bounded by Lines.Count as well, in case the reported span runs past the end.
        for (var i = start; i < start + added && i < _doc.Lines.Count; i++)
        {
            var line = _doc.Lines[i];
            if (line.Kind == TreeLineKind.Element && line.Element is { } element) Subscribe(element);
        }

        // Removed rows leave watches behind: sweep them on the next pass.
        if (removed > 0) _sweepPending = true;

        EnforceWatchCap();
    }

    private void SweepOrphanedWatches()
    {
        foreach (var element in _watches.Keys
            .Where(k => _doc.FindLine(k) is null).ToList()) Unwatch(element);
    }

    private void EnforceWatchCap()
    {
        if (_watches.Count <= WatchCap || _paused) return;
        // _paused is set directly, not through Paused, so AutoPausedByCap stays set and no pass
        // runs. Existing watches stay in place, and their marks queue up until unpaused.
        _paused = true;
        AutoPausedByCap = true;
        _timer?.Stop();
        StatusChanged?.Invoke();
    }

    private void ResubscribeAll()
    {
        var stillNeeded = new HashSet<AvaloniaObject>();
        foreach (var line in _doc.Lines)
        {
            if (line.Kind != TreeLineKind.Element || line.Element is not { } element) continue;
            stillNeeded.Add(element);
            Subscribe(element);
        }
        foreach (var stale in _watches.Keys.Where(k => !stillNeeded.Contains(k)).ToList())
            Unwatch(stale);
        EnforceWatchCap();
    }

    private void Subscribe(AvaloniaObject element)
    {
        if (_disposed || _watches.ContainsKey(element)) return;
        // One delegate serves both lists and is kept so Unwatch can remove it.
        var watch = new Watch { Handler = (_, _) => MarkDirty(element) };
        if (element is Visual visual && visual.GetVisualChildren() is INotifyCollectionChanged visualList)
        {
            visualList.CollectionChanged += watch.Handler;
            watch.VisualList = visualList;
        }
        if (element is ILogical logical && logical.LogicalChildren is { } logicalList)
        {
            logicalList.CollectionChanged += watch.Handler;
            watch.LogicalList = logicalList;
        }
        // An element with neither list observable is not recorded, so a later Subscribe tries it
        // again.
        if (watch.VisualList is not null || watch.LogicalList is not null) _watches[element] = watch;
    }

    private void Unwatch(AvaloniaObject element)
    {
        if (!_watches.Remove(element, out var watch)) return;
        if (watch.VisualList is not null) watch.VisualList.CollectionChanged -= watch.Handler;
        if (watch.LogicalList is not null) watch.LogicalList.CollectionChanged -= watch.Handler;
    }

    private sealed class Watch
    {
        public INotifyCollectionChanged? VisualList;
        public INotifyCollectionChanged? LogicalList;
        public NotifyCollectionChangedEventHandler Handler = null!;
    }
}
