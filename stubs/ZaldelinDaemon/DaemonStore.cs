// Stand-in for the Zaldelin Daemon: its work on the shared SQLite database (Users, WorkLogs, Icons)
// through Zaldelin.Shared's TempDBContext, and the encryption of manual entries.
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Zaldelin.Shared;
using Zaldelin.Shared.DBContext;
using Zaldelin.Shared.Models;

namespace ZaldelinDaemon;

internal static class DaemonStore
{
    /// <summary>
    /// WorkLogs.Status as the Logs outbox uses it: 1 waits for upload, 0 has been sent.
    /// </summary>
    public const int Queued = 1;
    public const int Sent = 0;

    private static readonly ILogger _log = Log.ForContext(typeof(DaemonStore));

    /// <summary>The signed-in user is the Users row whose AutoLogin is 1.</summary>
    public static User? SignedInUser()
    {
        using var db = new TempDBContext();
        return db.Users.AsNoTracking().Where(u => u.AutoLogin == 1).OrderBy(u => u.Id).FirstOrDefault();
    }

    public static User? UserById(int id)
    {
        using var db = new TempDBContext();
        return db.Users.AsNoTracking().FirstOrDefault(u => u.Id == id);
    }

    public static User? UserByEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var wanted = email.Trim().ToLower();
        using var db = new TempDBContext();
        return db.Users.AsNoTracking().FirstOrDefault(u => u.Email != null && u.Email.ToLower() == wanted);
    }

    /// <summary>
    /// Inserts the user, or overwrites the row with the same Id (else the same e-mail). Returns the row's Id.
    /// </summary>
    public static int SaveUser(User user)
    {
        using var db = new TempDBContext();
        var existing = user.Id > 0 ? db.Users.Find(user.Id) : null;
        if (existing is null && !string.IsNullOrWhiteSpace(user.Email))
        {
            var wanted = user.Email.Trim().ToLower();
            existing = db.Users.FirstOrDefault(u => u.Email != null && u.Email.ToLower() == wanted);
        }
        if (existing is null)
        {
            user.Id = 0;
            db.Users.Add(user);
        }
        else
        {
            user.Id = existing.Id;
            db.Entry(existing).CurrentValues.SetValues(user);
        }
        db.SaveChanges();
        if (user.AutoLogin == 1) SignOutOthers(db, user.Id);
        _log.Information("User {Id} saved", user.Id);
        return user.Id;
    }

    public static void UpdateUser(int id, Action<User> change)
    {
        using var db = new TempDBContext();
        var user = db.Users.Find(id);
        if (user is null)
        {
            _log.Warning("No user {Id} to update", id);
            return;
        }
        change(user);
        db.SaveChanges();
        if (user.AutoLogin == 1) SignOutOthers(db, user.Id);
    }

    /// <summary>Only one user is signed in at a time.</summary>
    private static void SignOutOthers(TempDBContext db, int id) =>
        db.Users.Where(u => u.Id != id && u.AutoLogin == 1).ExecuteUpdate(s => s.SetProperty(u => u.AutoLogin, 0));

    /// <summary>Writes the settings onto the signed-in user's row; null when nobody is signed in.</summary>
    public static User? SaveSettings(Setting setting)
    {
        using var db = new TempDBContext();
        var user = db.Users.Where(u => u.AutoLogin == 1).OrderBy(u => u.Id).FirstOrDefault();
        if (user is null) return null;
        user.AutoStart = setting.AutoStart ? 1 : 0;
        user.MinTimeDurationDisplay = setting.MinTimeDurationDisplay;
        user.HotKey = setting.UseHotKeyForComment ? 1 : 0;
        user.UseTodayNotification = setting.UseTodayNotification;
        user.UseEnteredDataNotification = setting.UseEnteredDataNotification;
        if (setting.CommentHotKeyModifiers is { } modifiers) user.CommentHotKeyModifiers = (int)modifiers;
        if (setting.CommentHotKeyCode is { } code) user.CommentHotKeyCode = code;
        db.SaveChanges();
        return user;
    }

    /// <summary>
    /// Stores a comment or phone call as a WorkLogs row; process name, text and icon are encrypted
    /// with the signed-in user's key when one is set.
    /// </summary>
    public static ManualLogResponse InsertManualLog(ManualLogRequest request)
    {
        var window = request.Window;
        if (string.IsNullOrEmpty(window.WindowName))
            return ManualLogResponse.Fail(ManualLogResult.InvalidRequest, "The entry has no text");
        try
        {
            using var db = new TempDBContext();
            var key = db.Users.AsNoTracking().Where(u => u.AutoLogin == 1).OrderBy(u => u.Id)
                .Select(u => u.EncryptionKey).FirstOrDefault();
            bool encrypt = !string.IsNullOrEmpty(key);
            string? processName = window.ProcessName, windowName = window.WindowName, icon = window.Icon;
            if (encrypt)
            {
                try
                {
                    processName = Encrypt(processName, key!);
                    windowName = Encrypt(windowName, key!);
                    icon = Encrypt(icon, key!);
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException)
                {
                    _log.Warning(ex, "The user's encryption key is unusable");
                    return ManualLogResponse.Fail(ManualLogResult.NoEncryptionKey, "The encryption key is not usable");
                }
            }
            db.WorkLogs.Add(new DeamonLogDB
            {
                TrackStart = window.StartTracking,
                TrackStop = window.StopTracking,
                TimeInterval = window.Duration,
                ProcessName = processName,
                WindowName = windowName,
                DeviceName = Environment.MachineName,
                IsEncrypted = encrypt,
                Status = Queued,
                IsComment = request.IsComment,
                IsPhoneCall = request.IsPhoneCall,
                DeamonVersion = AppInfo.Version,
            });
            // The list finds an entry's icon by its stored process name.
            if (processName is not null && icon is not null && !db.Icons.Any(i => i.ProcessName == processName))
                db.Icons.Add(new Icon { ProcessName = processName, Image = icon });
            db.SaveChanges();
            return ManualLogResponse.Ok();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Storing a manual entry failed");
            return ManualLogResponse.Fail(ManualLogResult.Failed, ex.Message);
        }
    }

    private static IQueryable<DeamonLogDB> OfToday(TempDBContext db)
    {
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        return db.WorkLogs.AsNoTracking().Where(w => w.TrackStart >= today && w.TrackStart < tomorrow);
    }

    /// <summary>Today's first and last record and the tracked seconds; null while nothing is recorded today.</summary>
    public static Day? Today()
    {
        using var db = new TempDBContext();
        var rows = OfToday(db).Select(w => new { w.TrackStart, w.TrackStop, w.TimeInterval }).ToList();
        if (rows.Count == 0) return null;
        return new Day
        {
            First_Record = rows.Min(r => r.TrackStart),
            Last_Record = rows.Max(r => r.TrackStop > r.TrackStart ? r.TrackStop : r.TrackStart),
            Duration = TimeSpan.FromSeconds(rows.Sum(r => (long)r.TimeInterval)),
        };
    }

    /// <summary>
    /// Today's entries at least as long as the signed-in user's MinTimeDurationDisplay, with their
    /// icons as base64.
    /// </summary>
    public static List<DeamonLog> DailyEvents()
    {
        using var db = new TempDBContext();
        int minimum = db.Users.AsNoTracking().Where(u => u.AutoLogin == 1).OrderBy(u => u.Id)
            .Select(u => u.MinTimeDurationDisplay).FirstOrDefault();
        var rows = OfToday(db).Where(w => w.TimeInterval >= minimum).OrderBy(w => w.TrackStart).ToList();
        var names = rows.Select(r => r.ProcessName).Where(n => n != null).Distinct().ToList();
        var icons = db.Icons.AsNoTracking().Where(i => names.Contains(i.ProcessName)).ToList()
            .GroupBy(i => i.ProcessName).ToDictionary(g => g.Key, g => g.First().Image);
        return rows.Select(r =>
        {
            var icon = r.ProcessName is not null && icons.TryGetValue(r.ProcessName, out var image) ? image : null;
            return new DeamonLog
            {
                Id = r.Id,
                TrackStart = r.TrackStart,
                TrackStop = r.TrackStop,
                TimeInterval = r.TimeInterval,
                ProcessName = r.ProcessName,
                WindowName = r.WindowName,
                IsEncrypted = r.IsEncrypted,
                Status = r.Status,
                Icon = icon,
                DeamonVersion = r.DeamonVersion,
                // An encrypted row's icon is decrypted by the desktop once the password is entered.
                ImageIcon = icon is not null && !r.IsEncrypted ? FromBase64OrNull(icon) : null,
            };
        }).ToList();
    }

    private static byte[]? FromBase64OrNull(string text)
    {
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>The WorkLogs rows still waiting for upload.</summary>
    public static List<DeamonLogDB> Unsent()
    {
        using var db = new TempDBContext();
        return db.WorkLogs.AsNoTracking().Where(w => w.Status == Queued).OrderBy(w => w.Id).ToList();
    }

    public static void MarkSent(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return;
        using var db = new TempDBContext();
        db.WorkLogs.Where(w => ids.Contains(w.Id)).ExecuteUpdate(s => s.SetProperty(w => w.Status, Sent));
    }

    /// <summary>
    /// The scheme the desktop's EncryptionController decrypts: Base64(IV || AES-256-CBC-PKCS7(UTF-8 text)),
    /// the AES key being FromBase64(EncryptionKey) = SHA-256 of the password.
    /// </summary>
    public static string? Encrypt(string? plain, string encryptionKey)
    {
        if (plain is null) return null;
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(encryptionKey);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV, PaddingMode.PKCS7);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }
}
