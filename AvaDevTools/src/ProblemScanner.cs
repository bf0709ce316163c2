using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace AvaDevTools;

/// <summary>
/// One flagged problem. Element and Source are weak references. <see cref="Key"/> dedupes by
/// element + property + reason so repeated scans update <see cref="Count"/>/<see cref="LastSeen"/>
/// instead of duplicating rows.
/// </summary>
internal sealed class Problem
{
    /// <summary>The problem's dedupe key (element×property×reason).</summary>
    public required string Key { get; init; }
    /// <summary>
    /// Defaults to "Binding" when a category isn't assigned.
    /// </summary>
    public string Category { get; set; } = "Binding";
    public string ResourceKey { get; set; }
    public string Reason { get; set; } = "";
    public ProblemSeverity Severity { get; set; }

    /// <summary>
    /// Weak, so a flagged problem does not keep a removed element alive; ElementLabel covers
    /// display once it is collected.
    /// </summary>
    public WeakReference<AvaloniaObject>? Element { get; set; }
    /// <summary>The property itself, when known — a display name can't always be mapped back to
    /// its AvaloniaProperty.</summary>
    public AvaloniaProperty? Property { get; set; }
    /// <summary>
    /// May be set even when Property is null.
    /// </summary>
    public string PropertyName { get; set; }
    public WeakReference<object>? Source { get; set; }
    public string SourceTypeName { get; set; }
    /// <summary>Cheap label (Type#Name/Type(on Border)) captured at detection, usable after the element is gone.</summary>
    public string ElementLabel { get; set; } = "";
    /// <summary>Where the subscription came from.</summary>
    public ProblemOrigin Origin { get; set; }
    /// <summary>
    /// Set at first detection; only Count and LastSeen change when a later scan sees the same key
    /// again.
    /// </summary>
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// Summary of one scan.
/// </summary>
internal sealed record ScanResult(int Elements, int Bindings, int ProblemsFound, bool Capped, string? Deferred = null);
