using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AvaDevTools;

/// <summary>
/// Whether a newer AvaDevTools package is out, asked of a NuGet v3 feed at most once a day. The feed is
/// the package base address of the flat container, taken from <c>AVA_DEVTOOLS_UPDATE_FEED</c>; with no
/// feed set nothing is asked. The last answer is kept in <see cref="Settings"/>, so a window opened later
/// the same day shows it without asking again.
/// </summary>
internal static class UpdateCheck
{
    /// <summary>A release newer than this one: its version, where its notes are read, and the notes.</summary>
    internal sealed record Info(string Version, string NotesUrl, IReadOnlyList<NoteBlock> Notes);

    /// <summary>One line of release notes; <c>Kind</c> is h1, h2, bullet, sub or p.</summary>
    internal sealed record NoteBlock(string Kind, string Text);

    private const string FeedVariable = "AVA_DEVTOOLS_UPDATE_FEED";
    private const string PackageId = "avadevtools";   // flat-container ids are lower case

    private static readonly TimeSpan s_interval = TimeSpan.FromDays(1);
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The last answer, when it names a release newer than the running one; null otherwise.</summary>
    public static Info? FromCache()
    {
        var version = Settings.Get("update.latest");
        if (version is null || !IsNewer(version))
            return null;
        return new Info(version, Settings.Get("update.notesUrl") ?? "", Parse(ReadCachedNotes()));
    }

    /// <summary>
    /// Asks the feed when the check is on, a feed is set and the last check is a day old; the answer is
    /// cached. Returns the newer release, or null when there is none or nothing was asked.
    /// </summary>
    public static async Task<Info?> CheckDailyAsync()
    {
        if (!DevToolsOptions.EffectiveUpdateCheck)
            return null;
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrWhiteSpace(feed))
            return null;
        if (long.TryParse(Settings.Get("update.checkedAt"), out var ticks)
            && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < s_interval)
            return null;
        // Stamped before asking, so a feed that fails is not asked again until tomorrow either.
        Settings.Set("update.checkedAt", DateTime.UtcNow.Ticks.ToString());

        var baseUrl = feed.TrimEnd('/') + "/" + PackageId + "/";
        using var index = JsonDocument.Parse(await s_http.GetStringAsync(baseUrl + "index.json"));
        // Pre-releases are not offered; the newest stable version wins.
        var latest = index.RootElement.GetProperty("versions").EnumerateArray()
            .Select(v => v.GetString() ?? "")
            .Where(v => !v.Contains('-') && Version.TryParse(v, out _))
            .OrderBy(v => Version.Parse(v))
            .LastOrDefault();
        if (latest is null)
            return null;

        var notes = "";
        var notesUrl = "";
        try
        {
            var nuspec = XDocument.Parse(await s_http.GetStringAsync($"{baseUrl}{latest}/{PackageId}.nuspec"));
            notes = nuspec.Descendants().FirstOrDefault(e => e.Name.LocalName == "releaseNotes")?.Value ?? "";
            notesUrl = nuspec.Descendants().FirstOrDefault(e => e.Name.LocalName == "projectUrl")?.Value ?? "";
        }
        catch
        {
            // A release without readable notes is still a release.
        }

        Settings.Set("update.latest", latest);
        Settings.Set("update.notesUrl", notesUrl);
        // JSON keeps the notes on one line of the settings file.
        Settings.Set("update.notes", JsonSerializer.Serialize(notes));
        return IsNewer(latest) ? new Info(latest, notesUrl, Parse(notes)) : null;
    }

    /// <summary>Markdown-ish notes into blocks: "# " h1, "## " h2, "- " bullet, "  - " sub, any other line p.</summary>
    internal static IReadOnlyList<NoteBlock> Parse(string notes)
    {
        var blocks = new List<NoteBlock>();
        foreach (var raw in notes.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Trim().Length == 0)
                continue;
            // The nested bullet is tested before the trimmed forms, since its indent is what sets it apart.
            if (line.StartsWith("  - ", StringComparison.Ordinal))
                blocks.Add(new NoteBlock("sub", line[4..].Trim()));
            else if (line.StartsWith("## ", StringComparison.Ordinal))
                blocks.Add(new NoteBlock("h2", line[3..].Trim()));
            else if (line.StartsWith("# ", StringComparison.Ordinal))
                blocks.Add(new NoteBlock("h1", line[2..].Trim()));
            else if (line.StartsWith("- ", StringComparison.Ordinal))
                blocks.Add(new NoteBlock("bullet", line[2..].Trim()));
            else
                blocks.Add(new NoteBlock("p", line.Trim()));
        }
        return blocks;
    }

    private static string ReadCachedNotes()
    {
        try
        {
            return Settings.Get("update.notes") is { } json ? JsonSerializer.Deserialize<string>(json) ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    private static bool IsNewer(string version)
        => Version.TryParse(version, out var latest)
           && Version.TryParse(DevToolsVersion.Current, out var current)
           && latest > current;
}
