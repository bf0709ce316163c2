using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Zaldelin.Shared;
using Zaldelin.Shared.DBContext;
using Zaldelin.Shared.Helpers;

namespace Zaldelin.Tests.Shared;

public class DatabaseTests
{
    /// <summary>
    /// Pooled connections are closed first so their file handles go. The WAL and shared-memory
    /// files are deleted too, so nothing old is carried into a new database.
    /// </summary>
    internal static void DeleteDatabase()
    {
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(AppPaths.DatabaseFile + suffix);
    }

    private static List<string> Columns(string table)
    {
        using var connection = new SqliteConnection($"Data Source={AppPaths.DatabaseFile}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info($table)";
        cmd.Parameters.AddWithValue("$table", table);
        using var reader = cmd.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    [Fact]
    public void NewContextCreatesSchemaUnderXdgDataHome()
    {
        DeleteDatabase();
        using (var db = new TempDBContext())
            Assert.Empty(db.Users);
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The path is checked only when XDG_DATA_HOME is set.
        if (!string.IsNullOrEmpty(xdg))
            Assert.Equal(Path.Combine(xdg, "zaldelin", "BelbeTec.wdb"), AppPaths.DatabaseFile);
        Assert.True(File.Exists(AppPaths.DatabaseFile));
        foreach (var table in new[] { "Users", "WorkLogs", "Days", "Logs", "Icons" })
            Assert.NotEmpty(Columns(table));
    }

    [Fact]
    public void EnsureColumnsAddsOnlyMissingColumnsOnce()
    {
        DeleteDatabase();
        using (var connection = new SqliteConnection($"Data Source={AppPaths.DatabaseFile}"))
        {
            connection.Open();
            using var cmd = connection.CreateCommand();
            // This is a schema without the newer columns. The single user row shows whether added
            // columns fill existing rows with their defaults.
            cmd.CommandText = """
                CREATE TABLE Users (Id INTEGER PRIMARY KEY, Language TEXT, Name TEXT, Lastname TEXT, Email TEXT, AutoLogin INTEGER NOT NULL, EncryptionKey TEXT, ConsentAnalysisData INTEGER NOT NULL, UseTodayNotification INTEGER NOT NULL, UseEnteredDataNotification INTEGER NOT NULL, LastSkipVersion TEXT);
                CREATE TABLE WorkLogs (Id INTEGER PRIMARY KEY, TrackStart TEXT NOT NULL, TrackStop TEXT NOT NULL, TimeInterval INTEGER NOT NULL, ProcessName TEXT, WindowName TEXT, DeviceName TEXT, IsEncrypted INTEGER NOT NULL, Status INTEGER NOT NULL, IsPhoneCall INTEGER NOT NULL, DeamonVersion TEXT NOT NULL);
                CREATE TABLE Days (Id INTEGER PRIMARY KEY, First_Record TEXT NOT NULL, Last_Record TEXT NOT NULL, Duration TEXT NOT NULL);
                CREATE TABLE Logs (Id INTEGER PRIMARY KEY, SenderClass TEXT NOT NULL, Sender TEXT NOT NULL, Message TEXT NOT NULL, TimeStemp TEXT NOT NULL, MessageData TEXT, Status INTEGER NOT NULL, DaemonVersion TEXT);
                CREATE TABLE Icons (Id INTEGER PRIMARY KEY, Status INTEGER NOT NULL, ProcessName TEXT NOT NULL, Image TEXT NOT NULL);
                INSERT INTO Users (Id, Email, AutoLogin, ConsentAnalysisData, UseTodayNotification, UseEnteredDataNotification) VALUES (1, 'old@x', 1, 0, 1, 1);
                """;
            cmd.ExecuteNonQuery();
        }
        var before = Columns("Users").Count + Columns("WorkLogs").Count + Columns("Logs").Count;

        DataMigrationHandler.EnsureColumns();

        var users = Columns("Users");
        // Exactly seven columns are expected across Users, WorkLogs and Logs.
        Assert.Equal(before + 7, users.Count + Columns("WorkLogs").Count + Columns("Logs").Count);
        Assert.Contains("CommentHotKeyModifiers", users);
        Assert.Contains("IsComment", Columns("WorkLogs"));
        Assert.Contains("LogLevel", Columns("Logs"));
        using (var connection = new SqliteConnection($"Data Source={AppPaths.DatabaseFile}"))
        {
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT CommentHotKeyModifiers || CommentHotKeyCode FROM Users";
            // The row that already existed must receive the default values of the two added hotkey
            // columns.
            Assert.Equal("3VcF12", cmd.ExecuteScalar());
        }

        // A second call must change nothing: the Users column list stays the same and keeps its
        // order.
        DataMigrationHandler.EnsureColumns();
        Assert.Equal(users, Columns("Users"));
    }

    [Fact]
    public void LegacyDatabaseMovesInButNeverOverwrites()
    {
        // The method is private and static, so it is reached by name through reflection.
        var migrate = typeof(AppPaths).GetMethod("MigrateLegacyDatabase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var legacyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zaldelin.Shared");
        var legacy = Path.Combine(legacyRoot, AppPaths.DatabaseFileName);
        Directory.CreateDirectory(legacyRoot);
        DeleteDatabase();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.WriteAllText(legacy + suffix, "legacy" + suffix);

        migrate.Invoke(null, null);

        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            Assert.Equal("legacy" + suffix, File.ReadAllText(AppPaths.DatabaseFile + suffix));
            Assert.False(File.Exists(legacy + suffix));
        }

        // The target exists by now. The second legacy file must stay where it is, and the target
        // must keep its content.
        File.WriteAllText(legacy, "second");
        migrate.Invoke(null, null);
        Assert.Equal("legacy", File.ReadAllText(AppPaths.DatabaseFile));
        Assert.True(File.Exists(legacy));
        File.Delete(legacy);
        DeleteDatabase();
    }
}
