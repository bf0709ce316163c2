using Microsoft.EntityFrameworkCore;
using Zaldelin.Shared.DBContext;
using Serilog;
using System.Linq;

namespace Zaldelin.Shared.Helpers;

public static class DataMigrationHandler
{
    private static readonly string TempLogDataDB = "tempLogData.wdb";
    // Columns added after a database file was first created.
    private static readonly (string Table, string Column, string DefinitionSql)[] ExpectedColumns =
    {
        ("Users", "AutoStart", "INTEGER"),
        ("Users", "HotKey", "INTEGER"),
        ("Users", "MinTimeDurationDisplay", "INTEGER"),
        ("Users", "CommentHotKeyModifiers", "INTEGER NOT NULL DEFAULT 3"),
        ("Users", "CommentHotKeyCode", "TEXT NULL DEFAULT 'VcF12'"),
        ("WorkLogs", "IsComment", "INTEGER"),
        ("Logs", "LogLevel", "TEXT NOT NULL DEFAULT 'Local'"),
    };

    public static void MigrateData_TempLogData()
    {
        EnsureColumns();
    }

    public static void EnsureColumns()
    {
        try
        {
            using var context = new TempDBContext();
            var connection = context.Database.GetDbConnection();

            // The finally block closes the connection only if this method opened it, so a
            // connection the context already held open stays open.
            var wasClosed = connection.State != System.Data.ConnectionState.Open;
            if (wasClosed) connection.Open();

            try
            {
                foreach (var table in ExpectedColumns.Select(c => c.Table).Distinct())
                {
                    var existing = ReadColumnNames(connection, table);
                    // Table missing altogether means the model will create it fresh; nothing to patch.
                    if (existing.Count == 0) continue;

                    foreach (var (tbl, column, sql) in ExpectedColumns.Where(c => c.Table == table))
                    {
                        if (existing.Contains(column)) continue;

                        using var cmd = connection.CreateCommand();
                        // SQLite cannot bind identifiers as parameters, so the names are
                        // interpolated. For example, a Users table lacking HotKey gets "ALTER
                        // TABLE Users ADD HotKey INTEGER".
                        cmd.CommandText = $"ALTER TABLE {tbl} ADD {column} {sql}";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (wasClosed) connection.Close();
            }
        }
        catch (Exception ex)
        {
            Log.ForContext(typeof(DataMigrationHandler)).Error(ex, "Adding missing columns failed");
        }
    }

    private static System.Collections.Generic.HashSet<string> ReadColumnNames(System.Data.Common.DbConnection connection, string table)
    {
        // Case-insensitive, like SQLite column names, so a stored "hotkey" counts as HotKey and no
        // duplicate ADD is attempted.
        var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info($table)";
        var tableParameter = cmd.CreateParameter();
        tableParameter.ParameterName = "$table";
        tableParameter.Value = table;
        cmd.Parameters.Add(tableParameter);
        using var reader = cmd.ExecuteReader();

        while (reader.Read()) names.Add(reader.GetString(0));

        return names;
    }
}
