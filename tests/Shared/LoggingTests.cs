using Serilog;
using Zaldelin.Shared;
using Zaldelin.Shared.DBContext;
using Zaldelin.Shared.Logging;

namespace Zaldelin.Tests.Shared;

public class LoggingTests
{
    [Fact]
    public void WarningsAndAboveReachTheLogsTable()
    {
        DatabaseTests.DeleteDatabase();
        // Creates the schema so the database sink has a Logs table to write to.
        using (new TempDBContext()) { }
        AppLogging.Initialize("Tests");
        Log.ForContext("SourceContext", "Zaldelin.Daemon.Tracker").Warning("warned {Count}", 2);
        Log.ForContext("SourceContext", "Zaldelin.Daemon.Tracker").Information("only local");
        Log.ForContext("SourceContext", "Some.Fatal").Fatal(new InvalidOperationException("boom"), "fatal");
        Log.ForContext("SourceContext", AppLogging.LogPublisherSource).Error("publisher failed");
        // Flushes the buffered events before the table is read.
        Log.CloseAndFlush();

        using var db = new TempDBContext();
        var rows = db.Logs.OrderBy(l => l.Id).ToList();
        // Information is not stored, and events from the publisher's own source are left out. The
        // Sender is the last segment of SourceContext, and Fatal is stored as "Error".
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Tracker", "warned 2", "Warning", AppInfo.Version), (rows[0].Sender, rows[0].Message, rows[0].LogLevel, rows[0].DaemonVersion));
        Assert.Equal(("Fatal", "Error"), (rows[1].Sender, rows[1].LogLevel));
        Assert.Contains("boom", rows[1].MessageData);
    }
}
