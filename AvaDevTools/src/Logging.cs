using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Logging;

namespace AvaDevTools;

/// <summary>One captured log message; <see cref="SourceRef"/> keeps the source object weakly.</summary>
internal sealed record LogEntry(DateTime Time, LogEventLevel Level, string Area, string Source, string Message, WeakReference<object>? SourceRef = null)
{
    /// <summary>
    /// Source and its ": " appear only when Source is non-empty, e.g. "09:15:02.120 [Warning]
    /// Binding  TextBlock "title": msg"; Area is followed by two spaces.
    /// </summary>
    public string Display => $"{Time:HH:mm:ss.fff} [{Level}] {Area}  {(Source.Length > 0 ? Source + ": " : "")}{Message}";
}

/// <summary>
/// Owns avalonia's <see cref="Logger.Sink"/>: a bounded in-memory capture ring, with every event
/// still forwarded to whatever sink was installed before us. Avalonia holds one sink;
/// <see cref="CapturingSink"/> is the seam.
/// The capture level is its own threshold (env <c>AVA_DEVTOOLS_LOG_LEVEL</c> sets it at install)
/// — independent of the inner sink's IsEnabled.
/// </summary>
public static class LogCapture
{
    /// <summary>Maximum number of stored entries; the oldest is dropped beyond this.</summary>
    private const int Capacity = 2000;
    private static readonly object s_lock = new();
    private static readonly List<LogEntry> s_entries = new();
    private static bool s_installed;
    /// <summary>
    /// Per-thread re-entrancy flag: while Record is appending, any message logged on the same
    /// thread (for example by an Added handler) is dropped rather than captured again.
    /// </summary>
    [ThreadStatic] private static bool t_recording;

    /// <summary>Capture threshold: only levels at or above this are stored. Default Warning so a
    /// healthy app surfaces its error signal only.</summary>
    internal static LogEventLevel CaptureLevel { get; set; } = LogEventLevel.Warning;

    /// <summary>Master switch for capture.</summary>
    internal static bool CaptureEnabled { get; set; } = true;

    /// <summary>Any entry captured later. Raised on the thread that logged the message.</summary>
    internal static event Action<LogEntry>? Added;

    /// <summary>Direct entry point for messages that don't come through Avalonia's logger; an
    /// exception, when given, is appended to the message.</summary>
    public static void Publish(LogEventLevel level, string area, string message, object? source = null, Exception? exception = null)
    {
        // Only the threshold applies here; Publish does not go through Record, so neither the
        // re-entrancy flag nor the DevTools-window filter is checked.
        if (!CaptureEnabled || level < CaptureLevel) { return; }
        var text = exception is null ? message : $"{message} — {exception.GetType().Name}: {exception.Message}";
        Append(new LogEntry(DateTime.Now, level, area, SourceText(source), text, source is null ? null : new WeakReference<object>(source)));
    }

    /// <summary>Once per process: applies the env capture level and wraps the current sink.</summary>
    internal static void Install()
    {
        // A repeat call returns here, so the sink is not wrapped in a second CapturingSink.
        if (s_installed) { return; }
        s_installed = true;
        // Case-insensitive parse; numeric strings also parse. An unset or unrecognised value keeps
        // the Warning default.
        if (Enum.TryParse<LogEventLevel>(Environment.GetEnvironmentVariable("AVA_DEVTOOLS_LOG_LEVEL"), true, out var envLevel))
        {
            CaptureLevel = envLevel;
        }
        // The previous sink may be null; CapturingSink then only captures.
        Logger.Sink = new CapturingSink(Logger.Sink);
    }

    /// <summary>Capture order, oldest first (≤ Capacity).</summary>
    internal static IReadOnlyList<LogEntry> Snapshot()
    {
        // Callers get a copy, so they can enumerate it while other threads keep appending.
        lock (s_lock) { return s_entries.ToArray(); }
    }

    internal static void Clear()
    {
        lock (s_lock) { s_entries.Clear(); }
    }

    private static void Record(LogEventLevel level, string area, object? source,
        string messageTemplate, object?[] propertyValues)
    {
        if (t_recording || IsFromDevTools(source)) { return; } // no feedback loops through our own UI
        t_recording = true;
        try
        {
            Append(new LogEntry(DateTime.Now, level, area, SourceText(source),
                FormatTemplate(messageTemplate, propertyValues),
                source is null ? null : new WeakReference<object>(source)));
        }
        finally
        {
            t_recording = false;
        }
    }

    private static void Append(LogEntry entry)
    {
        lock (s_lock)
        {
            s_entries.Add(entry);
            // Count never exceeds Capacity: the 2001st entry pushes out the oldest.
            if (s_entries.Count > Capacity) { s_entries.RemoveAt(0); }
        }
        // Raised after the lock is released, so a slow handler does not hold up appends from other
        // threads.
        Added?.Invoke(entry);
    }

    /// <summary>
    /// Type name, plus the quoted Name when it is non-empty, e.g. Button "ok".
    /// </summary>
    private static string SourceText(object? source)
        => source is null ? "" : source.GetType().Name + (source is Avalonia.StyledElement { Name: { Length: > 0 } name } ? $" \"{name}\"" : "");

    /// <summary>True when the source object lives inside one of our own DevTools windows — so the
    /// log tab neither shows nor stores traffic generated by its own UI.</summary>
    private static bool IsFromDevTools(object? source)
    {
        try
        {
            return source is Avalonia.Visual v && Avalonia.Controls.TopLevel.GetTopLevel(v) is DevToolsWindow;
        }
        catch
        {
            return false; // can't classify — best-effort; a stray entry from our own UI beats a collector crash
        }
    }

    /// <summary>Positional {0},{1}... fill of a message template — cheap for the log-tab display.</summary>
    private static string FormatTemplate(string template, object?[] values)
    {
        if (values.Length == 0 || !template.Contains('{')) { return template; }
        var sb = new StringBuilder(template.Length + 32);
        var next = 0;
        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];
            // Each placeholder takes the next value in order, whatever name is inside the braces:
            // "{Name} at {Pos}" with ["a", 3] gives "a at 3". A "{{" is not treated as a
            // placeholder here.
            if (c == '{' && i + 1 < template.Length && template[i + 1] != '{')
            {
                var close = template.IndexOf('}', i);
                // With no closing brace, or no values left, the brace is copied literally.
                if (close > 0 && next < values.Length)
                {
                    sb.Append(values[next++] ?? "(null)");
                    i = close;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Wraps the previously installed sink. IsEnabled lets events past <em>our</em>
    /// threshold through even when the inner sink would ignore them.</summary>
    private sealed class CapturingSink : ILogSink
    {
        private readonly ILogSink? _inner;

        public CapturingSink(ILogSink? inner) => _inner = inner;

        public bool IsEnabled(LogEventLevel level, string area)
            => (LogCapture.CaptureEnabled && level >= LogCapture.CaptureLevel) || (_inner?.IsEnabled(level, area) ?? false);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
            => Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // Capturing and forwarding are decided independently; an event can go to one, both or
            // neither.
            if (LogCapture.CaptureEnabled && level >= LogCapture.CaptureLevel)
            {
                LogCapture.Record(level, area, source, messageTemplate, propertyValues);
            }
            // Forward only what the inner sink itself wants.
            if (_inner?.IsEnabled(level, area) ?? false)
            {
                _inner.Log(level, area, source, messageTemplate, propertyValues);
            }
        }
    }
}
