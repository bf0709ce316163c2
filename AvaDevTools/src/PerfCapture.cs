using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Reflection;

namespace AvaDevTools;

/// <summary>A slow interval, and the best available budget at that moment.</summary>
internal sealed record PerfEvent(PerfKind Kind, double Milliseconds, int Passes, double BudgetMs);

/// <summary>
/// Per-window frame and layout timing.
/// <para>
/// Frames use <c>TopLevel.RequestAnimationFrame</c>, which ties the callback to actual rendering.</para>
/// <para>
/// Layout passes use <c>LayoutManager.LayoutPassTimed</c>, which is reached by reflection so this
/// still loads against Avalonia builds that lack it; without it only frame timing is available.</para>
/// </summary>
internal sealed class PerfCapture : IDisposable
{
    /// <summary>
    /// Ring buffer size for frame intervals, shared by all windows; at 60 Hz, 180 samples cover
    /// about 3 seconds.
    /// </summary>
    public const int Capacity = 180;

    // Below this a frame is jitter, not worth a line in the timeline.
    private const double MinSlowFrameMs = 20;
    /// <summary>
    /// A layout pass over this is reported whatever the frame budget is.
    /// </summary>
    private const double SlowLayoutMs = 8;

    /// <summary>
    /// Each lookup below is null when this Avalonia build lacks the member; HookLayout then leaves
    /// layout timing off.
    /// </summary>
    private static readonly Assembly s_avalonia = typeof(AvaloniaObject).Assembly;
    private static readonly Type? s_timingType = s_avalonia.GetType("Avalonia.Rendering.LayoutPassTiming");
    private static readonly PropertyInfo? s_elapsed = s_timingType?.GetProperty("Elapsed");
    private static readonly PropertyInfo? s_passCounter = s_timingType?.GetProperty("PassCounter");
    private static readonly PropertyInfo? s_layoutPassTimed = s_avalonia.GetType("Avalonia.Layout.LayoutManager")?
        .GetProperty("LayoutPassTimed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly PropertyInfo? s_topLevelLayoutManager = typeof(TopLevel)
        .GetProperty("LayoutManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private readonly double[] _frames = new double[Capacity];
    /// <summary>
    /// Keyed per window so each interval is measured against that window's own previous frame; the
    /// intervals of all windows still go into one buffer.
    /// </summary>
    private readonly Dictionary<TopLevel, TimeSpan> _lastFrameTime = [];
    private readonly List<(object Manager, Delegate Handler)> _layoutHooks = [];
    private readonly List<TopLevel> _tops = [];
    private int _next, _count;
    private bool _running;

    public event Action<PerfEvent>? Slow;

    /// <summary>Fires once per sample — the overlay's graph should redraw without a full refresh.</summary>
    public event Action? Sampled;

    public bool LayoutTimingAvailable { get; private set; }
    public bool IsRunning => _running;
    public int LayoutPassesSeen { get; private set; }

    /// <summary>Chronological.</summary>
    public IReadOnlyList<double> Snapshot()
    {
        var result = new double[_count];
        // Once the buffer is full, _next points at the oldest sample: with 180 stored and _next at
        // 5, index 5 comes first.
        var start = _count == Capacity ? _next : 0;
        for (var i = 0; i < _count; i++) result[i] = _frames[(start + i) % Capacity];
        return result;
    }

    /// <summary>
    /// Median frame interval — the rhythm the app is *meant* to run at (16.7 at 60 Hz), which is
    /// what a slow frame is a slow frame against. A median rather than a minimum or a high
    /// percentile, so single fast or slow frames do not move the baseline.
    /// </summary>
    public double BudgetMs()
    {
        // Zero here turns off slow-frame reports in Record and the budget line in Sparkline.
        if (_count < 8) return 0; // not enough to call anything slow
        var all = Snapshot().OrderBy(x => x).ToArray();
        // With an even count this takes the upper middle: 8 samples give index 4.
        return all[all.Length / 2];
    }

    public void Start(IEnumerable<TopLevel> topLevels)
    {
        // A second Start before Stop is ignored, so the window list is not refreshed.
        if (_running) return;
        _running = true;
        _tops.Clear();
        _tops.AddRange(topLevels);
        foreach (var top in _tops)
        {
            HookLayout(top);
            RequestFrame(top);
        }
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Remove our delegates so a later run does not stack a second copy on top.
        foreach (var (manager, handler) in _layoutHooks) Unhook(manager, handler);
        _layoutHooks.Clear();
        _lastFrameTime.Clear();
        _tops.Clear();
        // Reset here because the next Start sets it again only if a hook succeeds.
        LayoutTimingAvailable = false;
    }

    /// <summary>
    /// Per-window timestamps are kept, so the next frame still yields an interval.
    /// </summary>
    public void Clear()
    {
        _next = 0;
        _count = 0;
        Array.Clear(_frames);
    }

    public void Dispose() => Stop();

    // --- frames ---------------------------------------------------------------------------

    private void RequestFrame(TopLevel top)
    {
        if (!_running) return;
        // A callback fires once; OnFrame asks again each frame to keep the loop going.
        try { top.RequestAnimationFrame(now => OnFrame(top, now)); }
        catch { /* torn-down renderer */ }
    }

    private void OnFrame(TopLevel top, TimeSpan now)
    {
        // Callbacks still pending after Stop end here and are not requested again.
        if (!_running) return;

        // A window's first frame only seeds its timestamp.
        if (_lastFrameTime.TryGetValue(top, out var last))
        {
            var ms = (now - last).TotalMilliseconds;
            // Ignore non-positive intervals and gaps too long to be a single frame.
            if (ms > 0 && ms < 10_000) Record(ms);
        }
        // Updated even when the interval was rejected, so the next one starts from this frame.
        _lastFrameTime[top] = now;
        RequestFrame(top);
    }

    private void Record(double intervalMs)
    {
        // Read before storing, so the new interval does not weigh on its own baseline.
        var budget = BudgetMs();
        _frames[_next] = intervalMs;
        _next = (_next + 1) % Capacity;
        if (_count < Capacity) _count++;
        Sampled?.Invoke();

        // Slow means over twice the budget but never under 20 ms: at 60 Hz (16.7) that is 33.4 ms;
        // at 144 Hz (about 6.9) the 20 ms floor applies.
        if (budget > 0 && intervalMs > Math.Max(budget * 2, MinSlowFrameMs))
            Slow?.Invoke(new PerfEvent(PerfKind.Frame, intervalMs, 0, budget));
    }

    // --- layout passes --------------------------------------------------------------------

    private void HookLayout(TopLevel top)
    {
        var prop = s_layoutPassTimed;
        // Hooking has to set the property, so a read-only one is no use.
        if (prop is null || !prop.CanWrite || s_timingType is null) return;

        try
        {
            var manager = s_topLevelLayoutManager?.GetValue(top);
            // GetValue and SetValue throw when the object is not of the declaring type.
            if (manager is null || !prop.DeclaringType!.IsInstanceOfType(manager)) return;

            // Action<LayoutPassTiming> is not an Action<object>, and Delegate.CreateDelegate will
            // not contravariantly reuse the stub — so bind on the value's own type and store that.
            var onTimed = GetType().GetMethod(nameof(OnLayoutTimed), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(s_timingType);
            var handler = Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(s_timingType), this, onTimed);

            // Chain rather than overwrite, so a handler already attached keeps running.
            var existing = prop.GetValue(manager) as Delegate;
            prop.SetValue(manager, existing is null ? handler : Delegate.Combine(existing, handler));
            // This exact delegate instance is kept so Unhook removes ours and leaves other
            // handlers in place.
            _layoutHooks.Add((manager, handler));
            LayoutTimingAvailable = true;
        }
        catch { /* older Avalonia, or an internal shape we did not expect */ }
    }

    private void Unhook(object manager, Delegate handler)
    {
        try
        {
            var existing = s_layoutPassTimed!.GetValue(manager) as Delegate;
            s_layoutPassTimed.SetValue(manager, Delegate.Remove(existing, handler));
        }
        catch { }
    }

    private void OnLayoutTimed<T>(T timing)
    {
        if (!_running || s_elapsed is null) return;
        try
        {
            var elapsed = (TimeSpan)s_elapsed.GetValue(timing)!;
            // Zero when PassCounter is missing or is not an int.
            var passes = (s_passCounter?.GetValue(timing) as int?) ?? 0;
            // Counts every pass, not only the slow ones.
            LayoutPassesSeen++;
            if (elapsed.TotalMilliseconds > SlowLayoutMs)
                Slow?.Invoke(new PerfEvent(PerfKind.Layout, elapsed.TotalMilliseconds, passes, BudgetMs()));
        }
        catch { }
    }
}
