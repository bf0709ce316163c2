using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Zaldelin.Shared.Logging;

public static class AppLogging
{
    /// <summary>
    /// Events from this source are kept out of the outbox, so the publisher's own warnings never
    /// loop back into the queue.
    /// </summary>
    public const string LogPublisherSource = "Zaldelin.LogPublisher";

    public const string LevelVariable = "ZALDELIN_LOG_LEVEL";
    private const string Template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Network faults are logged as Information so they stay local and never reach the outbox.
    /// </summary>
    public static LogEventLevel HttpFailureLevel(Exception error) => error switch
    {
        HttpRequestException or TaskCanceledException => LogEventLevel.Information, // HttpClient timeout is cancellation
        _ => LogEventLevel.Error,
    };

    /// <summary>Runtime switch for the local minimum log level.</summary>
    public static LoggingLevelSwitch LocalLevel { get; } = new(LogEventLevel.Information);

    /// <summary>
    /// Local logging is unconditional. The outbox takes only Warning and above.
    /// </summary>
    public static void Initialize(string processName)
    {
        // The environment variable can raise local detail, capped at Warning.
        if (Enum.TryParse(Environment.GetEnvironmentVariable(LevelVariable), true, out LogEventLevel requestedLevel))
            LocalLevel.MinimumLevel = requestedLevel <= LogEventLevel.Warning ? requestedLevel : LogEventLevel.Warning;
        // ZALDELIN_LOG_LEVEL=verbose gives Verbose, Fatal is capped to Warning, and an unparsable
        // value keeps Information. The Warning cap keeps Warning events flowing to the outbox.
        // SelfLog discards Serilog's internal errors, including failed outbox saves.
        Serilog.Debugging.SelfLog.Enable(_ => { });
        // LocalLevel gates every sink, outbox included. The file rolls daily or at 10 MB, and 14
        // files are kept. shared lets several processes write one file, and processName separates
        // the files. Batches hold up to 50 events and flush at least every 2 s. Past 10000 queued
        // events, new ones are dropped.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LocalLevel)
            .Enrich.FromLogContext()
            .WriteTo.Debug(outputTemplate: Template)
            .WriteTo.Async(sink => sink.File(
                Path.Combine(AppPaths.Logs, $"{processName}-.log"),
                outputTemplate: Template,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true))
            .WriteTo.Logger(outbox => outbox
                .MinimumLevel.Warning()
                .Filter.ByExcluding(Serilog.Filters.Matching.FromSource(LogPublisherSource))
                .WriteTo.Sink(
                    new LogOutboxSink(AppInfo.Version),
                    new Serilog.Configuration.BatchingOptions
                    {
                        BatchSizeLimit = 50,
                        BufferingTimeLimit = TimeSpan.FromSeconds(2),
                        QueueLimit = 10000,
                    }))
            .CreateLogger();

        // Flushing on exit keeps queued async file writes and outbox batches from being lost.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.CloseAndFlush();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
            // The logger is closed only when the process is actually terminating, so it stays
            // usable otherwise.
            if (e.IsTerminating) Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // The exception is only logged. It is not marked observed, so runtime behaviour is
            // unchanged.
            Log.Error(e.Exception, "Unobserved task exception");
        };
    }
}
