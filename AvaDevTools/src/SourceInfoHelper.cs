namespace AvaDevTools;

using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Markup.Xaml.Diagnostics;

internal static class SourceInfoHelper
{
    internal sealed record SourceLocation(string Display, string FilePath, int Line);

    /// <summary>
    /// Returns null for a null object, an object with no source info, an empty URI, or any
    /// exception. Display is the file name and line, such as "MainWindow.axaml:12".
    /// </summary>
    public static SourceLocation? Get(object? obj)
    {
        if (obj is null) return null;
        try
        {
            var info = XamlSourceInfo.GetXamlSourceInfo(obj);
            if (info is null) return null;
            var raw = info.SourceUri?.ToString() ?? "";
            if (raw.Length == 0) return null;
            // Both separators are searched because the raw value may be a URI path or a Windows
            // path.
            var slash = raw.LastIndexOfAny(['/', '\\']);
            var name = slash >= 0 ? raw[(slash + 1)..] : raw;
            return new SourceLocation($"{name}:{info.LineNumber}", ResolvePath(raw), info.LineNumber);
        }
        catch
        {
            return null;
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to its registered handler instead of trying to start
            // it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Opening an editor is best-effort; a missing handler for the scheme is not an error
            // worth surfacing in a devtool.
        }
    }

    /// Best-effort mapping of a source URI to a file that can be opened in an editor.
    /// Returns null when the file cannot be located — `file://` URIs may point to a
    /// different machine, and XamlX currently produces `avares://<assembly>/...` URIs
    /// for inline markup, which only resolve through the assembly's resource loader.
    private static string? ResolvePath(string raw)
    {
        if (!raw.Contains("://"))
        {
            // Leading separators are stripped before the search, because Path.Combine would
            // otherwise treat the value as rooted and drop the base directory.
            return File.Exists(raw) ? raw : FindUpwards(raw.TrimStart('/', '\\'));
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (uri.IsFile)
        {
            return File.Exists(uri.LocalPath) ? uri.LocalPath : null;
        }
        if (uri.Scheme == "avares")
        {
            var rest = uri.AbsolutePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            // The avares host is the assembly name. The search tries it as a folder first and then
            // tries the bare path.
            return FindUpwards(Path.Combine(uri.Host, rest)) ?? FindUpwards(rest);
        }
        return null;
    }

    /// Search upward from the app's base directory for `relative`. `dotnet run` executes
    /// from `<project>/bin/<Configuration>/<Framework>/`, so the workspace root sits a few
    /// levels up — enough hops to find both an avares-mapped resource and a `file:` URI's tail.
    ///
    /// A source root named with `AVA_DEVTOOLS_SRC_ROOT` is tried first; when the file is not
    /// there, the upward walk still runs.
    private static string? FindUpwards(string relative)
    {
        var configured = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SRC_ROOT");
        if (configured is { Length: > 0 })
        {
            var fromRoot = Path.Combine(configured, relative);
            if (File.Exists(fromRoot))
            {
                return fromRoot;
            }
        }
        var dir = AppContext.BaseDirectory;
        // The walk checks at most 8 directories, starting with the base directory itself. The
        // trailing separator is trimmed first because GetDirectoryName of "a/b/" is "a/b", which
        // would check the same directory twice.
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)))
        {
            var candidate = Path.Combine(dir, relative);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
