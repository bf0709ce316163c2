// Stand-in for the Zaldelin web API: the routes the daemon stand-in calls, under /api.
// Release data comes from the folder in ZALDELIN_RELEASES_DIR (default ./releases), which the tester
// fills: release.json {"version", "notes", "force", "zipFile", "hash", "setupName"} and the zip files,
// served at /api/files/{name}. Settings and uploaded activities are kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Zaldelin.Shared.Models;

namespace ZaldelinServer;

public static class Api
{
    public const string ReleasesDirVariable = "ZALDELIN_RELEASES_DIR";

    private record Release(string? Version, string? Notes, bool Force, string? ZipFile, string? Hash, string? SetupName);

    private static readonly ConcurrentDictionary<string, SettingRes> _settings = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<DeamonActivityReq> _activities = [];
    private static readonly JsonSerializerOptions _releaseJson = new(JsonSerializerDefaults.Web);

    private static string ReleasesDir => Path.GetFullPath(
        Environment.GetEnvironmentVariable(ReleasesDirVariable) is { Length: > 0 } dir ? dir : "releases");

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/Daemon/lastversion", (HttpRequest request, DaemonVersionCheckRequest check) => LatestVersion(request, check));
        api.MapPost("/Daemon/lastversionV2/{email}", (HttpRequest request, string email, DaemonVersionCheckRequest check) => LatestVersion(request, check));

        api.MapGet("/files/{name}", (string name) =>
        {
            var path = Path.Combine(ReleasesDir, name);
            if (Path.GetFileName(name) != name || !File.Exists(path)) return Results.NotFound();
            return Results.File(path, "application/octet-stream", name);
        });

        api.MapGet("/Settings/{email}", (string email) =>
            _settings.TryGetValue(email, out var setting) ? Results.Ok(setting) : Results.NotFound());

        api.MapPost("/Settings", (SettingReq request) =>
        {
            if (string.IsNullOrWhiteSpace(request.userEmail)) return Results.BadRequest("userEmail is missing");
            _settings[request.userEmail] = new SettingRes
            {
                autoStart = request.autoStart,
                autoLogin = request.autoLogin,
                useCommentShortcut = request.useCommentShortcut,
                logTimeIntervalFilter = request.logTimeIntervalFilter,
            };
            return Results.Ok();
        });

        api.MapPost("/Activity", (List<DeamonActivityReq> activities) =>
        {
            lock (_activities) _activities.AddRange(activities);
            return Results.Ok(new DeamonActivityResponse { IsVersionSupported = true });
        });

        api.MapGet("/Activity", () =>
        {
            lock (_activities) return Results.Ok(_activities.ToList());
        });
    }

    /// <summary>
    /// Offers the release in release.json, read anew on every call; 404 while the folder has none.
    /// </summary>
    private static IResult LatestVersion(HttpRequest request, DaemonVersionCheckRequest check)
    {
        var file = Path.Combine(ReleasesDir, "release.json");
        if (!File.Exists(file)) return Results.NotFound("No release.json in " + ReleasesDir);
        Release? release;
        try
        {
            release = JsonSerializer.Deserialize<Release>(File.ReadAllText(file), _releaseJson);
        }
        catch (JsonException ex)
        {
            return Results.Problem("release.json is not valid: " + ex.Message);
        }
        if (string.IsNullOrWhiteSpace(release?.Version)) return Results.Problem("release.json has no version");

        var zipFile = release.ZipFile ?? "";
        var zipPath = Path.Combine(ReleasesDir, zipFile);
        // Without a hash in release.json, the zip's own SHA-256 (hex) is given.
        var hash = release.Hash ?? (zipFile.Length > 0 && File.Exists(zipPath)
            ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zipPath)))
            : "");
        return Results.Ok(new DaemonLatestVersionResponse
        {
            BaseFileUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/api/files",
            FileHash = hash,
            PlatformName = check.PlatformName,
            ZipFile = zipFile,
            SetupName = release.SetupName ?? "",
            ReleaseNotes = release.Notes,
            ForceUpdate = release.Force,
            VersionInfo = release.Version,
            UpdateAvalable = IsNewer(release.Version, check.CurrentVersion),
        });
    }

    private static bool IsNewer(string offered, string current)
    {
        static Version? Parse(string text) =>
            Version.TryParse(text.Split('-', '+')[0].Trim().TrimStart('v', 'V'), out var version) ? version : null;
        var o = Parse(offered);
        var c = Parse(current);
        return o is not null && c is not null && o > c;
    }
}
