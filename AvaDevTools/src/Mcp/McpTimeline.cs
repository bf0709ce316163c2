/*
 * Drives the timeline capture of the current DevTools session for two agent tools. Watch adds or
 * removes an element, or the whole application, from the capture; it adjusts the capture-wide
 * call-stack, noisy-property and event settings and can also subscribe to the element's data
 * context. Read filters a snapshot of the capture's entries by sequence number, lane and visual
 * subtree, then renders the newest of them as text lines. Both reach the capture through Capture,
 * which gives null plus an error message when there is no session. A weak table remembers which
 * data-context object was subscribed for each element, so a stop or a changed DataContext
 * unsubscribes the right one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AvaDevTools.Tree;

namespace AvaDevTools.Mcp;

/// <summary>
/// The <c>watch_element</c> and <c>get_timeline</c> tools: a recorded, ordered account of what
/// the application did — which property changed, when, and who asked for it.
/// </summary>
internal static class McpTimeline
{
    // Caps the cost of an agent that decides to observe the world.
    private const int MaxWatched = 32;
    /// <summary>
    /// DefaultLimit is how many of the newest entries Read returns without a limit; Math.Clamp
    /// keeps any limit in 1..MaxLimit, so 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    private const int DefaultLimit = 50;
    private const int MaxLimit = 500;

    /// <summary>
    /// Maps each element to the INotifyPropertyChanged data context subscribed on its behalf; being
    /// a ConditionalWeakTable, it does not keep the element alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AvaloniaObject, INotifyPropertyChanged>
        s_watchedNotifies = new();

    /// <summary>The capture behind the current session.</summary>
    public static TimelineCapture? Capture(out string error)
    {
        // With no current session, the null propagates and error holds the message
        // DevToolsSession.Current wrote.
        return DevToolsSession.Current(out error)?.Timeline;
    }

    public static string Watch(AvaloniaObject? element, bool stop, bool? cause, bool? events, bool dataContext,
        bool? noisy)
    {
        if (Capture(out var error) is not { } capture)
        {
            return error;
        }

        var subject = element ?? Application.Current;

        if (stop)
        {
            // Stopping removes the element and the data-context subscription made for it; entries
            // already recorded stay in the capture.
            capture.ForgetElement(subject);
            if (s_watchedNotifies.TryGetValue(subject, out var forgotten))
            {
                capture.ForgetNotify(forgotten);
                s_watchedNotifies.Remove(subject);
            }
            return $"Stopped watching {Describe(subject)}. {capture.ObservedElements.Count} element(s) still " +
                $"watched; recorded entries are kept.";
        }

        // The cap applies only to new subjects, so an element already watched can be watched again
        // at 32, for example to change a setting.
        if (capture.ObservedElements.Count >= MaxWatched &&
            !capture.ObservedElements.Any(e => ReferenceEquals(e, subject)))
        {
            return $"Already watching {MaxWatched} elements — stop one first, or watch the " +
                "application (omit elementId) instead of many children.";
        }

        // Settings are global, one capture for the application, so a call that names an element and
        // also changes a setting is changing it for everything watched — say that when it happens.
        var othersBefore = capture.ObservedElements.Count(e => !ReferenceEquals(e, subject));
        // Lists only settings that actually flip: passing the value already in force adds nothing,
        // and null leaves the setting alone.
        var changed = new List<string>();
        if (cause is { } callStacks && capture.CaptureCause != callStacks)
        {
            capture.CaptureCause = callStacks;
            changed.Add(callStacks ? "call stacks on" : "call stacks off");
        }

        if (noisy is { } showNoisy && capture.IncludeNoisy != showNoisy)
        {
            capture.IncludeNoisy = showNoisy;
            changed.Add(showNoisy ? "Bounds/IsPointerOver churn included" : "Bounds/IsPointerOver churn dropped");
        }

        // ObserveElement's result picks "Watching" over "Already watching" below; SetEvents runs
        // after it so the event state read next is current.
        var first = capture.ObserveElement(subject);
        SetEvents(capture, events);

        var text = new StringBuilder();
        text.Append(first ? "Watching " : "Already watching ").Append(Describe(subject)).AppendLine(".");
        // Read after SetEvents so the description reflects events just added or dropped.
        var watchesEvents = capture.ObservedEventCount > 0;
        var captureCause = capture.CaptureCause;
        text.AppendLine(subject is Application
            ? (watchesEvents ? "Recording: every routed event in every window" : "Recording: nothing yet — events are off") +
                (captureCause ? ", with the call stack behind each one." : ".") +
                " Property changes are heard per object: watch the element you care about."
            : $"Recording: property changes on it" +
                (watchesEvents ? ", routed events in its subtree" : "") +
                (captureCause ? ", and the call stack behind each one." : "."));

        // Only when dataContext is asked for and the element's DataContext raises property
        // notifications.
        if (dataContext && subject is StyledElement styled && styled.DataContext is INotifyPropertyChanged notify)
        {
            // If the DataContext has changed since the last watch, the old object is unsubscribed
            // first, so the table holds at most one subscription per element.
            if (s_watchedNotifies.TryGetValue(subject, out var previous) && !ReferenceEquals(previous, notify))
            {
                capture.ForgetNotify(previous);
                s_watchedNotifies.Remove(subject);
            }
            // The table and the message change only when ObserveNotify returns true.
            if (capture.ObserveNotify(notify))
            {
                s_watchedNotifies.AddOrUpdate(subject, notify);
                text.Append("Also watching its data context (").Append(notify.GetType().Name)
                    .AppendLine("), so view-model notifies are correlated with the bindings they drive.");
            }
        }

        // Warns only when a setting flipped and other elements were already watched; the count
        // includes this one, e.g. two others gives "all 3".
        if (changed.Count > 0 && othersBefore > 0)
        {
            text.Append("These are settings of the recording, not of this element — ")
                .Append(string.Join(" and ", changed)).Append(" now applies to all ")
                .Append(othersBefore + 1).AppendLine(" watched elements.");
        }
        text.Append("Nothing is recorded retroactively — exercise the app, then call get_timeline.");
        return text.ToString();
    }

    /// <summary>False drops every watched event; otherwise the common ones are added when no event is watched yet.</summary>
    private static void SetEvents(TimelineCapture capture, bool? events)
    {
        // Only an explicit false clears the events; null and true both fall through to the
        // defaults below.
        if (events == false)
        {
            foreach (var routed in capture.ObservedEvents)
            {
                capture.SetEventObserved(routed, false);
            }
            return;
        }

        // Timeline.CommonEvents is the one list the tab's Events tray picks over as well, so an
        // agent and a person asking for "the common ones" get the same ones. A watch that already
        // has events keeps exactly those.
        if (capture.ObservedEventCount > 0)
        {
            return;
        }
        // Registered routed events are matched by "OwnerType.Name" strings against
        // TimelineTab.CommonEvents.
        foreach (var routed in RoutedEventRegistry.Instance.GetAllRegistered()
            .Where(e => TimelineTab.CommonEvents.Contains($"{e.OwnerType.Name}.{e.Name}")))
        {
            capture.SetEventObserved(routed, true);
        }
    }

    /// <summary>Reads the log, optionally narrowed to one element's subtree, to lanes, and — by sequence number — to what happened since the agent last looked.</summary>
    public static string Read(AvaloniaObject? filter, IReadOnlyList<string>? lanes, int? limit, long? since)
    {
        if (Capture(out var error) is not { } capture)
        {
            return error;
        }

        // Null means every lane; ParseLanes also returns null when no given name parses.
        var wanted = ParseLanes(lanes);
        var count = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // The sequence bound is strict, so passing the last sequence shown returns only entries
        // recorded after it.
        var snapshot = capture.Snapshot().Where(e => since is not { } bound || e.Sequence > bound)
            .Where(e => wanted == null || wanted.Contains(e.Lane)).ToList();
        // With a filter, entries are kept only when their subject is the element or lies inside
        // its visual subtree (see Concerns).
        var entries = filter == null ? snapshot : snapshot.Where(e => Concerns(e, filter)).ToList();

        // Entries that belong to no element can never match a filter; rather than hiding them
        // silently, say how many there are.
        var invisible = filter == null ? 0 : snapshot.Count(e => e.Subject?.Get() == null);
        // Counted over the lane- and sequence-filtered snapshot, so the number covers only entries
        // in range.
        var explainInvisible = invisible == 0 ? "" :
            $" {invisible} entry(s) in range belong to no element (slow frames, and errors " +
            "logged without one) — read without elementId to see them.";

        var text = new StringBuilder();
        if (entries.Count == 0)
        {
            // The empty-result message depends on whether anything is watched at all.
            text.Append(capture.ObservedElements.Count == 0
                ? "Nothing recorded. Only focus changes and binding errors are captured without a " +
                  "watch — call watch_element to record property changes and events."
                : "Nothing recorded yet for that filter. Watching " + WatchSummary(capture) +
                  "; the app has to do something before there is a timeline to read.");
            text.Append(explainInvisible);
            return text.ToString();
        }

        // Keeps the newest count entries: 120 entries with limit 50 skips 70 and reports "… 70
        // earlier entries not shown."
        var shown = entries.Skip(Math.Max(0, entries.Count - count)).ToList();
        if (shown.Count < entries.Count)
        {
            text.Append("… ").Append(entries.Count - shown.Count)
                .AppendLine(" earlier entries not shown.");
        }
        foreach (var entry in shown)
        {
            Append(text, entry);
        }
        // shown is never empty here because entries is not empty and count is at least 1, so
        // shown[^1] has an element.
        text.Append("Watching ").Append(WatchSummary(capture))
            .Append("  ·  last sequence ").Append(shown[^1].Sequence)
            .Append(" — pass it as sinceSequence to read only what happens next.")
            .Append(explainInvisible);
        return text.ToString();
    }

    private static void Append(StringBuilder builder, TimelineEntry entry)
    {
        // Each line starts with the sequence, the time in invariant HH:mm:ss.fff, and the
        // lowercased lane padded to 8 characters so columns line up.
        builder.Append(entry.Sequence)
            .Append(' ').Append(entry.Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(entry.Lane.ToString().ToLowerInvariant().PadRight(8)).Append(' ');
        // The subject label is written only for property-lane entries.
        if (entry.Lane == TimelineLane.Property && entry.SubjectLabel.Length > 0)
        {
            builder.Append(entry.SubjectLabel).Append("  ");
        }
        builder.Append(entry.Title);
        if (entry.Detail.Length > 0)
        {
            builder.Append("  ").Append(entry.Detail);
        }
        if (entry.PriorityText is { Length: > 0 } priority && entry.Lane == TimelineLane.Property)
        {
            builder.Append("  [").Append(priority).Append(']');
        }
        // The #handle is written only while Get still gives an AvaloniaObject, so a collected
        // subject prints none.
        if (entry.Subject?.Get() is AvaloniaObject owner)
        {
            builder.Append("  #").Append(ElementHandles.For(owner));
        }
        builder.AppendLine();

        // Cause and stack go on indented lines beneath the entry they explain.
        if (entry.CausedByTitle is { Length: > 0 } caused)
        {
            builder.Append("     caused by: ").AppendLine(caused);
        }
        if (entry.CauseStack is { Count: > 0 } stack)
        {
            // One line, so the whole chain is one block to scan.
            builder.Append("     stack: ")
                .AppendLine(string.Join("  ←  ", stack.Select(f => f.Display)));
        }
    }

    /// <summary>
    /// Falls back to a fixed phrase when no element is watched.
    /// </summary>
    private static string WatchSummary(TimelineCapture capture) =>
        capture.ObservedElements.Count == 0
            ? "nothing (focus and binding errors only)"
            : string.Join(", ", capture.ObservedElements.Select(Describe));

    /// <summary>True when the entry's subject is the element or one of its descendants.</summary>
    private static bool Concerns(TimelineEntry entry, AvaloniaObject filter)
    {
        // An entry whose subject is gone, or never existed, matches no filter.
        if (entry.Subject?.Get() is not AvaloniaObject subject)
        {
            return false;
        }
        if (ReferenceEquals(subject, filter))
        {
            return true;
        }

        // A subject that is not a Visual is placed in the tree through its visual anchor; with no
        // anchor it cannot be inside any subtree.
        Visual? visual = subject as Visual ?? TreeStructure.VisualAnchorOf(subject);
        if (visual is null)
        {
            return false;
        }
        if (ReferenceEquals(visual, filter))
        {
            return true;
        }
        // Only a Visual filter has visual descendants to search.
        if (filter is not Visual ancestor)
        {
            return false;
        }
        // Walks parents up to the root, so any depth of nesting matches.
        for (var up = visual.GetVisualParent(); up is not null; up = up.GetVisualParent())
        {
            if (ReferenceEquals(up, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Null when there is no restriction (or none that the requested names satisfy).</summary>
    private static HashSet<TimelineLane>? ParseLanes(IReadOnlyList<string>? lanes)
    {
        // Null or empty means no lane restriction.
        if (lanes is null || lanes.Count == 0)
        {
            return null;
        }
        var parsed = new HashSet<TimelineLane>();
        foreach (var name in lanes)
        {
            if (Enum.TryParse<TimelineLane>(name, ignoreCase: true, out var lane))
            {
                parsed.Add(lane);
            }
        }
        // Unparsable names are skipped; if none parse the result is null, so ["foo"] reads every
        // lane rather than none.
        return parsed.Count == 0 ? null : parsed;
    }

    /// <summary>
    /// The Application reads as "the whole application"; any other element gets its handle and the
    /// capture's description.
    /// </summary>
    private static string Describe(AvaloniaObject element) =>
        element is Application ? "the whole application" :
        $"#{ElementHandles.For(element)} {TimelineCapture.Describe(element)}";
}
