/*
 * Serilog batched sink that turns each batch of log events into LogEntry rows and saves them
 * through a fresh TempDBContext per batch, stamping every row with the version passed in.
 */
using Zaldelin.Shared.DBContext;
using Zaldelin.Shared.Models;
using Serilog.Core;
using Serilog.Events;

namespace Zaldelin.Shared.Logging;

internal sealed class LogOutboxSink(string version) : IBatchedLogEventSink
{
    private const int SenderMaxLength = 100;

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        using var tempDb = new TempDBContext();
        // One bulk save per batch keeps the periodic flush linear in the batch size.
        tempDb.Logs.AddRange(batch.Select(ToRow));
        await tempDb.SaveChangesAsync();
    }

    private LogEntry ToRow(LogEvent logEvent)
    {
        // "Zaldelin.Daemon.Tracker" becomes "Tracker". A missing or non-string SourceContext
        // becomes "".
        var context = ShortName(Scalar(logEvent, "SourceContext"));
        // Fatal is stored as "Error"; other levels keep their enum name, such as "Warning". Sender
        // is SenderClass cut to 100 characters.
        return new LogEntry
        {
            TimeStemp = logEvent.Timestamp.LocalDateTime,
            SenderClass = context,
            Sender = Truncate(context, SenderMaxLength),
            Message = logEvent.RenderMessage(),
            MessageData = logEvent.Exception?.ToString(),
            DaemonVersion = version,
            Status = 1,
            LogLevel = logEvent.Level == LogEventLevel.Fatal ? "Error" : logEvent.Level.ToString(),
        };
    }

    /// <summary>
    /// Yields text only for a string scalar; any other property shape or a missing key gives null.
    /// </summary>
    private static string? Scalar(LogEvent logEvent, string name) =>
        logEvent.Properties.TryGetValue(name, out var value) && value is ScalarValue { Value: string text } ? text : null;

    /// <summary>
    /// With no dot, LastIndexOf returns -1 and the whole name is kept.
    /// </summary>
    private static string ShortName(string? sourceContext) =>
        string.IsNullOrEmpty(sourceContext) ? "" : sourceContext[(sourceContext.LastIndexOf('.') + 1)..];

    private static string Truncate(string text, int maxLength) =>
        text.Length > maxLength ? text[..maxLength] : text;
}
