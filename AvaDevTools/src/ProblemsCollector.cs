using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Hold;
using AvaDevTools.Tree;

namespace AvaDevTools;

/// <summary>
/// Collects "things that might be wrong" without guessing: Error-level logs
/// (Binding/Xaml/Rendering) and a manual scan over live elements.
///
/// Binding errors are already rows in LogCapture — the same entries the
/// Diagnose buttons read — so this page is a view, not a second detector.
/// </summary>
internal sealed class ProblemsCollector : IDisposable
{
    internal const int MaxProblems = 500;

    private readonly object _lock = new();
    private readonly InspectionScope _scope;
    private readonly Dictionary<string, Problem> _problems = new();
    private readonly Action<LogEntry> _onLogAdded;
    private int _dropped;

    private static readonly Regex s_targetPropertyPattern = new(
        "binding\\s+'?(?<prop>[A-Za-z_][A-Za-z0-9_.]*)'?\\s+to\\s",
        RegexOptions.Compiled);

    private static readonly Regex s_accessorPattern = new(
        "Could not find a matching property accessor for '(?<path>[^']+)' on '(?<type>[^']+)'",
        RegexOptions.Compiled);

    public event Action? Changed;

    public ProblemsCollector(InspectionScope scope)
    {
        _scope       = scope;
        _onLogAdded      = OnLogAdded;
        // Subscribing comes before the catch-up snapshot so no entry is missed. An entry that
        // arrives in between may be handled twice, which raises its Count rather than adding a
        // row.
        LogCapture.Install();
        LogCapture.Added += _onLogAdded;

        // Catch up on anything captured before this page opened.
        foreach (LogEntry entry in LogCapture.Snapshot())
            OnLogAdded(entry);
    }

    /// <summary>
    /// Only unsubscribes. Rows already stored stay.
    /// </summary>
    public void Dispose() => LogCapture.Added -= _onLogAdded;

    public int DroppedCount { get { lock (_lock) return _dropped; } }

    /// <summary>Newest-first order within severity is applied by the page; this is storage order.</summary>
    public IReadOnlyList<Problem> Snapshot()
    {
        // Rows with no element are never removed here. Only rows whose weakly held element has
        // been collected are removed.
        lock (_lock)
        {
            // An element that's gone (closed popup, replaced content) can no longer
            // be Diagnosed or located. Dropped at read time, not on a timer.
            foreach (string dead in _problems.Where(p =>
                         p.Value.Element is { } w && !w.TryGetTarget(out _))
                                              .Select(p => p.Key).ToList())
                _problems.Remove(dead);

            // Sorted here by severity, then by most recent. The array is a copy, so callers can
            // iterate it without holding the lock.
            return _problems.Values
                            .OrderByDescending(p => p.Severity)
                            .ThenByDescending(p => p.LastSeen)
                            .ToArray();
        }
    }

    public void Clear()
    {
        // Also resets the dropped count. Changed fires after the lock is released.
        lock (_lock) { _problems.Clear(); _dropped = 0; }
        Changed?.Invoke();
    }

    // ── log ingestion ────────────────────────────────────────────────────────

    private void OnLogAdded(LogEntry entry)
    {
        // Only things that mean something is being dropped or is wrong.
        // Xaml and Rendering arrive as Warning and are far too chatty to be problems.
        bool isBinding = entry.Area == "Binding";
        // Binding entries count from Warning up. Every other area needs Error or above.
        if (isBinding
                ? entry.Level < Avalonia.Logging.LogEventLevel.Warning
                : entry.Level < Avalonia.Logging.LogEventLevel.Error)
            return;

        object? rawSource = null;
        AvaloniaObject? sourceObject = null;
        // A source that is alive but not an AvaloniaObject is treated as having no element.
        if (entry.SourceRef is { } sourceRef && sourceRef.TryGetTarget(out rawSource))
            sourceObject = rawSource as AvaloniaObject;

        // A binding error that names an object we can trace to a window that isn't in
        // this session's scope is somebody ELSE's window — a SidePanel detail window,
        // its own session's — not a problem in what you opened us on. A binding error
        // with no element behind it can't be attributed and is still kept.
        if (sourceObject is { } liveSource)
        {
            // The entry is dropped only when both an anchor and its top level are found and the
            // scope does not own that top level. In every other case it is kept.
            var anchored = TreeStructure.VisualAnchorOf(liveSource);
            if (anchored is not null
                && TopLevel.GetTopLevel(anchored) is { } owningWindow
                && !_scope.OwnsTopLevel(owningWindow))
                return;
        }

        string? propertyName = isBinding
            ? ExtractTargetProperty(entry.Message)
            : null;

        // When a logged binding error names a property, the key ignores the message and matches
        // the key a scan builds for the same element and property. The log row and the scan
        // finding then merge into one row instead of two.
        string key = MakeKey(sourceObject, propertyName, entry.Message);

        Upsert(
            key,
            entry.Level >= Avalonia.Logging.LogEventLevel.Error ? ProblemSeverity.Error : ProblemSeverity.Warning,
            reason:       isBinding ? Humanize(entry.Message) : entry.Message,
            element:      sourceObject,
            property:     null,
            propertyName: propertyName,
            source:       null,
            origin:       ProblemOrigin.Logged,
            time:         entry.Time,
            fallbackLabel: entry.Source.Length > 0 ? entry.Source : "(app)",
            category:     isBinding ? "Binding" : entry.Area);
    }

    // Humanize turns the run-time reflection failure
    //   Could not find a matching property accessor for 'A' on 'Avalonia.Controls.Border'
    // into what it actually means here: the path resolves nowhere — there is no 'A' on 'Border'.
    internal static string Humanize(string message)
    {
        // "Could not find a matching property accessor for 'Foo' on 'Avalonia.Controls.Border'"
        // becomes "path 'Foo' not found on Border". A type name with no dot is used whole.
        var m = s_accessorPattern.Match(message);
        if (!m.Success) return message;

        string type = m.Groups["type"].Value;
        int dot = type.LastIndexOf('.');
        string shortType = dot >= 0 ? type[(dot + 1)..] : type;
        return $"path '{m.Groups["path"].Value}' not found on {shortType}";
    }

    internal static string? ExtractTargetProperty(string message)
    {
        // Matches "binding 'Text' to " or "binding Grid.Row to ", giving "Text" or "Grid.Row".
        var m = s_targetPropertyPattern.Match(message);
        return m?.Success == true ? m.Groups["prop"].Value : null;
    }

    // ── on-demand scan ───────────────────────────────────────────────────────

    private bool _scanning;

    // Elements examined between yields to the dispatcher.
    private const int ScanChunk = 250;

    /// <summary>
    /// Walks the visual tree once and reads the binding of every registered property
    /// on every element. Call on demand, not continuously — it's O(elements × properties).
    ///
    /// Asynchronous and chunked on purpose: this walk reads bindings over thousands of
    /// properties, and it yields to the dispatcher every few hundred elements so a long
    /// scan only ever blocks one dispatcher slice.
    /// </summary>
    public async Task<ScanResult> ScanAsync()
    {
        // A call made while a scan is running gets an empty result with no message, unlike the
        // refusal below.
        if (_scanning)
            return new ScanResult(0, 0, 0, false, null);
        // Nothing is "already wrong" while a variants run holds the window - it has
        // stood it at a word this scope was never going to be offered, so a scan now
        // would file that as the application's own problems. Refuse, and say so:
        // a scan that silently found nothing would read as "clean", which is not
        // what this is.
        if (AvaDevTools.Variants.VariantMatrix.IsRunning)
            return new ScanResult(0, 0, 0, false,
                "not scanned — a variants run is in progress, and this application is standing under a "
                + "variant it will put back. What a scan found now would describe that, not the application. "
                + "Try again once it finishes.");
        // Set before the first await so a call made during a yield sees it. The finally clears it
        // even when the scan throws.
        _scanning = true;
        try
        {
            var (targets, capped) = CollectScanTargets();
            var state          = new ScanState();
            var registry       = AvaloniaPropertyRegistry.Instance;

            for (int i = 0; i < targets.Count; i++)
            {
                // Yields at 250, 500 and so on. A full 10,000-element list yields 39 times.
                // Background priority lets pending input and rendering run before the next chunk.
                if (i > 0 && i % ScanChunk == 0)
                    await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
                // A throwing getter abandons the rest of that element's properties. The scan
                // itself carries on with the next element.
                try { ExamineElement(targets[i], registry, state); }
                catch { /* a hostile element getter must not kill the scan */ }
            }

            ScanResources(state);
            ScanAccessibility(state);

            // Drops only Scan-origin rows that this pass did not see again. Logged and Variant
            // rows are left alone. A row that a log created keeps Logged as its origin even after
            // a scan merges into it.
            ReconcileScanFindings(state.Seen);
            Changed?.Invoke();
            return new ScanResult(targets.Count, state.Bindings, state.Found, capped, null);
        }
        finally { _scanning = false; }
    }

    // Capped so a pathological tree can't make a scan take minutes. 10k elements × a
    // few thousand properties each is still a real cost even spread over time.
    private const int MaxScanElements = 10_000;

    private (List<AvaloniaObject> Targets, bool Capped) CollectScanTargets()
    {
        var roots = new List<Visual>();

        foreach (var tl in _scope.TopLevels)
        {
            roots.Add(tl);
            // A popup's content lives in its host's overlay layer, which is OUTSIDE this
            // window's visual tree entirely. A scan that only walks the window finds
            // nothing in it — with no signal that it skipped anything, which reads
            // identically to "clean". This is how a window full of them came to look empty.
            var (open, _) = PopupDiagnostics.ScanOpen(tl);
            foreach (var popup in open)
            {
                // A popup whose host cannot be found adds no root.
                var host = PopupDiagnostics.HostOf(popup);
                if (host is not null) roots.Add(host);
            }
        }

        var targets = new List<AvaloniaObject>();
        bool capped = false;
        foreach (Visual root in roots)
        {
            if (Take(root, ref targets, ref capped)) return (targets, capped);
            foreach (var desc in root.GetVisualDescendants())
                if (Take(desc, ref targets, ref capped)) return (targets, capped);
        }
        return (targets, capped);
    }

    private static bool Take(AvaloniaObject element, ref List<AvaloniaObject> targets, ref bool capped)
    {
        // The cap is checked before adding, so the list never exceeds 10,000. Returning true stops
        // collection from every remaining root, not just this one.
        if (targets.Count >= MaxScanElements) { capped = true; return true; }
        targets.Add(element);

        // Flyout and MenuItem content is not part of the visual tree walk,
        // so fall back to the declared content properties.
        foreach (var child in TreeStructure.ContentChildrenOf(element))
            if (Take(child, ref targets, ref capped)) return true;

        return false;
    }

    /// <summary>
    /// Reads one element's bindings by iterating its registered PROPERTIES and asking
    /// the binding itself whether it's faulted.
    /// </summary>
    private void ExamineElement(
        AvaloniaObject element,
        AvaloniaPropertyRegistry registry,
        ScanState state)
    {
        foreach (var prop in registry.GetRegistered(element)
                                     .Concat(registry.GetRegisteredAttached(element.GetType())))
        {
            var binding = BindingInspector.TryGetExpression(element, prop);
            if (binding is null) continue;

            state.Bindings++;

            var errorType = BindingInspector.TryGetErrorType(binding);
            if (errorType is null) continue;

            var details  = BindingInspector.Inspect(binding);
            string key   = MakeKey(element, prop.Name, "");
            // Marked as seen even when Upsert drops it at the cap. Reconciliation can then only
            // keep rows, never invent them.
            state.Seen.Add(key);

            // Only DataValidationError is a warning. Every other error type is an error.
            var severity = errorType == "DataValidationError"
                ? ProblemSeverity.Warning
                : ProblemSeverity.Error;

            // Found counts only new rows. A failure already on the page from an earlier scan
            // raises its Count instead.
            if (Upsert(key, severity, ScanReason(details, errorType),
                       element, prop, prop.Name, PickSource(details, element),
                       ProblemOrigin.Scan, DateTime.Now))
                state.Found++;
        }
    }

    private static string ScanReason(BindingInspector.BindingDetails? details, string errorType)
    {
        if (details is null)
            return "binding is in error state (details unreadable on this Avalonia version)";

        if (errorType == "DataValidationError")
            return $"data validation failed for '{details.Description}'";

        // The decisive failure is almost always the step that produced no value.
        foreach (var s in details.Steps)
        {
            if (s.Value is null || s.Value == AvaloniaProperty.UnsetValue)
            {
                string what = s.Value is null ? "null" : "nothing";
                // When the failing step's label equals the whole description, the path has a
                // single step, so the description is not repeated.
                return s.Label == details.Description
                    ? $"'{s.Label}' resolves to {what} — the binding never produces a value"
                    : $"'{s.Label}' resolves to {what} — '{details.Description}' never produces a value";
            }
        }

        return $"binding '{details.Description}' is failing";
    }

    private void ScanResources(ScanState state)
    {
        var byKey = new Dictionary<string, List<(Avalonia.Controls.TopLevel? Host, ResourceDefinition Def)>>();
        foreach (var d in ResourceWalker.EnumerateScope(_scope.TopLevels))
        {
            if (d.Scope.Contains(" styles")) continue;
            var tl = d.Host is Visual v ? TopLevel.GetTopLevel(v) : null;
            // Keys are compared by their string form, so two keys that print the same are treated
            // as one. A null key becomes "(null)".
            string k = d.Key.ToString() ?? "(null)";
            if (!byKey.TryGetValue(k, out var hits)) byKey[k] = hits = new();
            hits.Add((tl, d));
        }

        foreach (var (name, defs) in byKey)
        {
            // Application resources are global — they reach every window — so a
            // definition there is comparable against EVERY host, and also against
            // the other application definitions on their own.
            var appDefinitions = defs.Where(e => e.Host is null).Select(e => e.Def).ToList();

            // Each host's definitions are checked together with the application's, and the
            // application's are also checked alone. Only definitions with the same variant are
            // counted, and the largest group wins. For example, a key defined once in a window and
            // once in the application gives 2 in that window's group, so it warns "defined 2
            // times". A key defined once in each of two windows and nowhere in the application
            // gives 1 per group, so it does not warn.
            var warn = defs
                .Where(e => e.Host is not null)
                .GroupBy(e => e.Host!)
                .Select(chain => chain.Select(e => e.Def).Concat(appDefinitions))
                .Append(appDefinitions)
                .SelectMany(chainDefinitions => chainDefinitions
                    .GroupBy(d => d.Variant ?? "")
                    .Where(g => g.Count() > 1))
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();

            if (warn is null) continue;

            var variants = warn.ToList();
            var winner   = variants[0];
            // An empty variant adds no bracketed suffix.
            string v  = warn.Key.Length > 0 ? $" [{warn.Key}]" : "";

            string rowKey  = "res|" + name;
            state.Seen.Add(rowKey);
            if (Upsert(rowKey, ProblemSeverity.Warning,
                       $"defined {variants.Count} times{v} — the {winner.Scope} definition wins where its scope applies",
                       element: null, property: null, propertyName: null, source: null,
                       origin: ProblemOrigin.Scan, time: DateTime.Now,
                       fallbackLabel: name, category: "Resource", resourceKey: name))
                state.Found++;
        }
    }

    private void ScanAccessibility(ScanState state)
    {
        foreach (var f in AccessibilityAudit.Run(_scope.TopLevels))
        {
            state.Seen.Add(f.Key);
            if (Upsert(f.Key, f.Severity, f.Reason, f.Element, property: null,
                       propertyName: null, source: null, origin: ProblemOrigin.Scan,
                       time: DateTime.Now, fallbackLabel: f.FallbackLabel,
                       category: "Accessibility"))
                state.Found++;
        }
    }

    // ── variants ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Accepts the findings of an explicit variants run.
    ///
    /// First, any PREVIOUS variant findings are dropped. They were true of a
    /// tree shape that no longer exists, and leaving them would put a problem
    /// on the page that the application does not have — which is the one thing
    /// this collector must not do.
    /// </summary>
    public void FileVariantFindings(IReadOnlyList<Variants.VariantFinding> findings)
    {
        lock (_lock)
        {
            // Old variant rows are removed before the new ones are filed. A reused key therefore
            // starts again at Count 1 with Variant origin, unless it collides with a logged or
            // scanned row, which absorbs it.
            foreach (string k in _problems.Values
                                          .Where(p => p.Origin == ProblemOrigin.Variant)
                                          .Select(p => p.Key).ToList())
                _problems.Remove(k);
        }

        var now = DateTime.Now;
        foreach (var f in findings)
        {
            Upsert(f.Key, f.Severity,
                   $"at {f.VariantName}: {f.Reason}",
                   element: f.Element, property: null, propertyName: null, source: null,
                   origin: ProblemOrigin.Variant, time: now,
                   fallbackLabel: f.VariantName, category: "Variants",
                   elementLabel: f.ElementLabel);
        }
        // Raised even for an empty list, so the page shows the removal of the old findings.
        Changed?.Invoke();
    }

    /// <summary>
    /// The first non-null step source that isn't the element itself.
    /// </summary>
    private static object? PickSource(BindingInspector.BindingDetails? details, AvaloniaObject element)
    {
        if (details is null) return null;
        return details.Steps.Select(s => s.Source)
                             .FirstOrDefault(s => s is not null && !ReferenceEquals(s, element));
    }

    private void ReconcileScanFindings(HashSet<string> seen)
    {
        lock (_lock)
        {
            foreach (string stale in _problems.Where(p =>
                         p.Value.Origin == ProblemOrigin.Scan && !seen.Contains(p.Key))
                                              .Select(p => p.Key).ToList())
                _problems.Remove(stale);
        }
    }

    // ── shared ───────────────────────────────────────────────────────────────

    private static string MakeKey(AvaloniaObject? element, string? propertyName, string message)
        => element is not null && propertyName is not null
            ? $"el{RuntimeHelpers.GetHashCode(element)}|{propertyName}"
            : element is not null
                ? $"el{RuntimeHelpers.GetHashCode(element)}|msg|{message}"
                : "msg|" + message;

    /// <summary>
    /// Returns true only when a new row is created. On a repeat key, Count goes up by one and
    /// LastSeen moves forward. Severity can only rise. The origin never changes, and Property and
    /// Source are replaced only by non-null values.
    /// </summary>
    private bool Upsert(
        string key, ProblemSeverity severity, string reason, AvaloniaObject? element,
        AvaloniaProperty? property, string? propertyName, object? source,
        ProblemOrigin origin, DateTime time, string? fallbackLabel = null,
        string category = "Binding", string? resourceKey = null, string? elementLabel = null)
    {
        bool created;
        lock (_lock)
        {
            if (_problems.TryGetValue(key, out var existing))
            {
                existing.Count++;
                existing.LastSeen = time;
                if (severity > existing.Severity) existing.Severity = severity;

                // The most concrete reason wins: the captured exception beats a guess.
                if (origin == ProblemOrigin.Logged || existing.Origin == ProblemOrigin.Scan)
                    existing.Reason = reason;

                if (property is not null)
                {
                    existing.Property     = property;
                    existing.PropertyName = propertyName;
                }

                if (source is not null)
                {
                    existing.Source     = new System.WeakReference<object>(source);
                    existing.SourceTypeName = source.GetType().Name;
                }

                created = false;
            }
            else if (_problems.Count >= MaxProblems)
            {
                _dropped++;
                created = false;
            }
            else
            {
                _problems[key] = new Problem
                {
                    Key         = key,
                    Category    = category,
                    ResourceKey = resourceKey,
                    Severity    = severity,
                    Reason      = reason,
                    ElementLabel  = elementLabel ?? (element is not null
                        ? TimelineCapture.Describe(element)
                        : fallbackLabel ?? "(unknown element)"),
                    Element       = element is not null
                        ? new System.WeakReference<AvaloniaObject>(element) : null,
                    Property      = property,
                    PropertyName  = propertyName,
                    Source        = source is not null
                        ? new System.WeakReference<object>(source) : null,
                    SourceTypeName = source?.GetType().Name,
                    Origin        = origin,
                    FirstSeen     = time,
                    LastSeen      = time,
                    Count         = 1,
                };
                created = true;
            }
        }
        // Raised outside the lock and on every call, including drops at the cap.
        Changed?.Invoke();
        return created;
    }

    private sealed class ScanState
    {
        public int Bindings, Found;
        public readonly HashSet<string> Seen = new();
    }
}
