using Avalonia;
using Avalonia.Interactivity;

namespace AvaDevTools;

/// <summary>
/// One element a routed event passed through, with its name frozen at the moment of the raise.
/// Formatting the object later is not safe — its name or identity may have changed, and it may no
/// longer exist — so the timeline shows this text.
/// </summary>
internal sealed record RouteHop(ObjectRef Element, string Label, bool Tunnel,
                                IReadOnlyList<HandlerInfo>? Handlers = null);

/// <summary>One entry in the timeline.</summary>
internal sealed class TimelineEntry
{
    /// <summary>
    /// These four must be given when the entry is created.
    /// </summary>
    public required DateTime Time { get; init; }
    public required long Sequence { get; init; }
    public required TimelineLane Lane { get; init; }
    public required string Title { get; init; }

    // Event
    public ObjectRef? Subject { get; init; }
    /// <summary>
    /// Kept as text so the entry still has a label after Subject has been collected.
    /// </summary>
    public string SubjectLabel { get; init; } = "";     // frozen label
    public RoutedEvent? Event { get; init; }
    public ObjectRef? EventArgsRef { get; init; }
    public string? RouteText { get; init; }
    public bool Handled { get; init; }
    /// <summary>
    /// Minus one when no hop is marked as the handler.
    /// </summary>
    public int HandledHopIndex { get; init; } = -1;
    public IReadOnlyList<RouteHop>? Hops { get; init; }
    public IReadOnlyList<HandlerInfo>? HandledByHandlers { get; init; }

    // Property
    public AvaloniaProperty? Property { get; init; }
    public string? PriorityText { get; init; }
    public bool ViaBinding { get; init; }
    public ObjectRef? OldValue { get; init; }
    public ObjectRef? NewValue { get; init; }
    /// <summary>
    /// Text kept alongside the references, which may no longer resolve once their targets are
    /// collected.
    /// </summary>
    public string? OldValueText { get; init; }
    public string? NewValueText { get; init; }
    public string Detail { get; init; } = "";

    // INPC
    public string? NotifyProperty { get; init; }
    public string? Message { get; init; }

    // Perf
    public PerfEvent? Perf { get; init; }

    // Cause
    public IReadOnlyList<CauseFrame>? CauseStack { get; init; }
    /// <summary>
    /// Unlike the rest, these two can be set after the entry is built.
    /// </summary>
    public double GapSeconds { get; set; }
    public string? CausedByTitle { get; set; }
}
