/*
 * Works out the per-user data root and the fixed paths under it for temporary and extracted files,
 * WebView data, the database and logs, setting them all once in the static constructor on first
 * use. The constructor then creates the root and moves a database found in the older folder into
 * it, together with its -wal and -shm files. It holds a named mutex while doing so, so only one
 * process migrates at a time.
 */
using System.Collections.Generic;

namespace Zaldelin.Shared;

public static class AppPaths
{
    private const string FolderName = "Zaldelin";
    private const string LinuxFolderName = "zaldelin";
    private const string LegacyFolderName = "Zaldelin.Shared";
    public const string DatabaseFileName = "BelbeTec.wdb";

    public static string Root { get; }
    public static string Temporary { get; }
    public static string TemporaryExtracted { get; }
    public static string WebView { get; }
    public static string DatabaseFile { get; }
    public static string Logs { get; }

    static AppPaths()
    {
        // Linux uses a lowercase folder name. Other platforms use "Zaldelin".
        Root = Path.Combine(BaseDirectory(), OperatingSystem.IsLinux() ? LinuxFolderName : FolderName);
        Temporary = Path.Combine(Root, "Temporary");
        TemporaryExtracted = Path.Combine(Temporary, "Extracted");
        WebView = Path.Combine(Root, "WebView");
        DatabaseFile = Path.Combine(Root, DatabaseFileName);
        Logs = Path.Combine(Root, "Logs");
        // Only Root is created here, not its subfolders, and it must exist before the database can
        // be moved into it.
        Directory.CreateDirectory(Root);
        MigrateLegacyDatabase();
    }

    /// <summary>
    /// macOS convention puts user data under ~/Library/Application Support, so derive the path
    /// from UserProfile there.
    /// </summary>
    private static string BaseDirectory()
    {
        if (OperatingSystem.IsMacOS())
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // An empty user profile path falls back to LocalApplicationData.
            if (!string.IsNullOrEmpty(userProfile))
                return Path.Combine(userProfile, "Library", "Application Support");
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    private static void MigrateLegacyDatabase()
    {
        // The named mutex serializes migration across processes, and the using declaration
        // disposes it on return.
        using var migrationMutex = new Mutex(false, "Zaldelin.AppPaths.DatabaseMigration");
        var hasMutex = false;
        try
        {
            hasMutex = migrationMutex.WaitOne(TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
            hasMutex = true;
        }
        // If the wait times out after 10 seconds, no migration is tried; an abandoned mutex counts
        // as acquired.
        if (!hasMutex) return;
        try
        {
            if (File.Exists(DatabaseFile)) return;

            // The old folder is always under LocalApplicationData, so on macOS it differs from
            // Root's base.
            string legacyLocalRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LegacyFolderName);
            string legacyMain = Path.Combine(legacyLocalRoot, DatabaseFileName);
            if (!File.Exists(legacyMain)) return;

            try
            {
                // Opening with no sharing fails while another process has the file open, and
                // migration is then skipped. The stream closes right away.
                using var gate = new FileStream(
                    legacyMain,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            // WAL sidecars must move with the main file or recent commits can be lost on next open.
            var movedSteps = new List<(string original, string destination)>();
            try
            {
                // The main file goes first, then each sidecar, each moved only if it exists and
                // the target does not; a missing -shm, for example, is just skipped.
                foreach (string suffix in new[] { "", "-wal", "-shm" })
                {
                    string from = legacyMain + suffix;
                    string to = DatabaseFile + suffix;
                    if (File.Exists(from) && !File.Exists(to))
                    {
                        File.Move(from, to);
                        movedSteps.Add((from, to));
                    }
                }
            }
            catch (Exception)
            {
                // On any failure, completed moves are undone newest first on a best-effort basis,
                // so the old folder stays usable.
                for (int index = movedSteps.Count - 1; index >= 0; index--)
                {
                    try
                    {
                        File.Move(movedSteps[index].destination, movedSteps[index].original);
                    }
                    catch (Exception) { }
                }
            }
        }
        finally
        {
            // Reached only when the mutex was acquired, since a failed wait returned earlier.
            migrationMutex.ReleaseMutex();
        }
    }
}
