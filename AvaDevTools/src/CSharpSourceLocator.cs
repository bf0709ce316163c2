using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace AvaDevTools;

/// <summary>One <c>x:Key="Foo"</c> mention in an AXAML (or whatever) source file.</summary>
internal sealed record AxamlResourceHit(SourceInfoHelper.SourceLocation Location, string LineText);

/// <summary>
/// Source-file lookup for element types, members and keyed resources. Real locations are recovered by
/// searching the source root; the type name is the key. Finding nothing is not an error — callers get null.
/// </summary>
internal static class CSharpSourceLocator
{
    /// <summary>
    /// Null results are cached too, so misses are not searched again. No entry is ever removed, so
    /// edits made after the first lookup are not seen.
    /// </summary>
    private static readonly Dictionary<Type, SourceInfoHelper.SourceLocation?> s_cache = new();
    private static readonly Dictionary<(Type Type, string Member), SourceInfoHelper.SourceLocation?> s_memberCache = new();

    /// <summary>
    /// The first place in the source root that defines <paramref name="key"/> — the <c>x:Key="Foo"</c> in
    /// an AXAML file.
    /// </summary>
    public static SourceInfoHelper.SourceLocation? TryLocateAxamlResource(string key)
    {
        var all = LocateAxamlResourceAll(key);
        // The first hit follows file enumeration order, then line order within the file.
        return all is { Count: > 0 } ? all[0].Location : null;
    }

    private static readonly Dictionary<string, List<AxamlResourceHit>> s_axamlCache = new();

    /// <summary>
    /// Every place in the source root that mentions <paramref name="key"/> as an <c>x:Key</c>. Linear over
    /// the .axaml files of the source root (bin and obj skipped). Cached per key.
    /// </summary>
    public static IReadOnlyList<AxamlResourceHit> LocateAxamlResourceAll(string key)
    {
        if (s_axamlCache.TryGetValue(key, out var cached))
            return cached;

        var hits = new List<AxamlResourceHit>();
        try
        {
            var root = SourceRoot();
            if (root != null)
            {
                char sep = Path.DirectorySeparatorChar;
                // Plain ordinal substring match on the exact text x:Key="key". Whitespace around =
                // or single quotes do not match.
                string pattern = "x:Key=\"" + key + "\"";
                foreach (var file in Directory.EnumerateFiles(root, "*.axaml", SearchOption.AllDirectories))
                {
                    // Build output folders can hold copies of the sources; skipping them avoids
                    // duplicate hits.
                    if (file.Contains($"{sep}bin{sep}") || file.Contains($"{sep}obj{sep}")) continue;
                    string[] lines = File.ReadAllLines(file);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].Contains(pattern, StringComparison.Ordinal))
                            hits.Add(new AxamlResourceHit(
                                new SourceInfoHelper.SourceLocation($"{Path.GetFileName(file)}:{i + 1}", file, i + 1),
                                lines[i]));
                    }
                }
            }
        }
        catch { /* lookup is best-effort */ }
        // Whatever was collected before an exception is cached as the final answer for this key.
        // The same goes for an empty list when no root exists.
        s_axamlCache[key] = hits;
        return hits;
    }

    public static SourceInfoHelper.SourceLocation? TryLocate(Type type)
    {
        if (s_cache.TryGetValue(type, out var cached))
            return cached;
        var result = Locate(type);
        s_cache[type] = result;
        return result;
    }

    /// <summary>
    /// The definition line of <paramref name="memberName"/> inside the type's source file. Falls back to the
    /// first mention, then to the type's own definition line when the member is not found there, so the
    /// jump still lands somewhere workable.
    /// </summary>
    public static SourceInfoHelper.SourceLocation? TryLocateMember(Type type, string memberName)
    {
        var key = (type, memberName);
        if (s_memberCache.TryGetValue(key, out var cached))
            return cached;

        SourceInfoHelper.SourceLocation? result = null;
        try
        {
            var file = FindFile(type);
            if (file != null)
            {
                int definition = 0, firstMention = 0;
                var lines = File.ReadAllLines(file);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!lines[i].Contains(memberName + "(", StringComparison.Ordinal)) continue;
                    // Line numbers are 1-based, so 0 means no mention has been seen yet.
                    if (firstMention == 0) firstMention = i + 1;
                    // An identifier followed by `(` after a return type or access modifier, with no `=` or `;`
                    // in between — good enough to tell a declaration from a call.
                    if (Regex.IsMatch(lines[i], @"\b(void|Task|async|public|private|protected|internal)\b[^=;]*\b" + Regex.Escape(memberName) + @"\s*\("))
                    {
                        definition = i + 1;
                        break;
                    }
                }
                int line = definition != 0 ? definition : firstMention;
                if (line > 0)
                    result = new SourceInfoHelper.SourceLocation($"{Path.GetFileName(file)}:{line}", file, line);
            }
        }
        catch { /* lookup is best-effort */ }

        // Reached when no file is found, the member is not mentioned, or the read failed. The
        // type's own definition line, or null, is cached in its place.
        result ??= TryLocate(type);
        s_memberCache[key] = result;
        return result;
    }

    private static SourceInfoHelper.SourceLocation? Locate(Type type)
    {
        try
        {
            var file = FindFile(type);
            if (file is null)
                return null;
            int line = 1;
            foreach (var (text, index) in File.ReadAllLines(file).Select((t, i) => (t, i)))
            {
                if (text.Contains("class " + type.Name) || text.Contains("record " + type.Name) || text.Contains("struct " + type.Name))
                {
                    line = index + 1;
                    break;
                }
            }
            return new SourceInfoHelper.SourceLocation($"{Path.GetFileName(file)}:{line}", file, line);
        }
        catch
        {
            return null; // lookup is best-effort
        }
    }

    private static string? FindFile(Type type)
    {
        var root = SourceRoot();
        if (root is null)
            return null;

        char sep = Path.DirectorySeparatorChar;
        var candidates = new List<string>();
        // At most 10 matches are taken per file-name pattern, so a very large tree yields up to 30
        // candidates.
        foreach (var fileName in new[] { type.Name + ".cs", type.Name + ".axaml.cs", type.Name + ".xaml.cs" })
        {
            candidates.AddRange(Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories)
                .Where(p => !p.Contains($"{sep}bin{sep}") && !p.Contains($"{sep}obj{sep}") && !p.Contains($"{sep}.git{sep}"))
                .Take(10));
        }
        if (candidates.Count == 0)
            return null;

        // Prefer the candidate under the type's own namespace tail.
        var namespaceTail = type.Namespace?.Split('.').LastOrDefault();
        // Example: namespace AvaDevTools.Framework.UI gives tail "UI". The first candidate whose
        // path contains "ui" in any case wins, otherwise the first candidate.
        return namespaceTail != null ? candidates.FirstOrDefault(p => p.Contains(namespaceTail, StringComparison.OrdinalIgnoreCase)) ?? candidates[0] : candidates[0];
    }

    private static string? s_root;
    private static bool s_rootResolved;

    /// <summary>
    /// Explicit AVA_DEVTOOLS_SRC_ROOT wins; otherwise walk up from the process BaseDirectory to a directory
    /// containing a .sln or the repository .git, falling back to the highest ancestor within reach that
    /// has any .csproj file.
    /// </summary>
    private static string? SourceRoot()
    {
        if (s_rootResolved)
            return s_root;
        // Set before resolving, so a null result is also remembered and the walk never repeats.
        s_rootResolved = true;

        var env = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_SRC_ROOT");
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env))
        {
            return s_root = env;
        }

        var dir = AppContext.BaseDirectory;
        string? projectFallback = null;
        // At most 8 levels up. BaseDirectory ends with a separator, and GetDirectoryName on such a
        // path returns the same directory. Trimming the separator makes each step move to the
        // parent.
        for (int i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)))
        {
            try
            {
                // The *.sln* pattern also matches other files whose extension starts with .sln.
                var hasSolution = Directory.EnumerateFiles(dir, "*.sln*").Any();
                if (hasSolution || Directory.Exists(Path.Combine(dir, ".git")))
                {
                    return s_root = dir;
                }
                var hasProject = Directory.EnumerateFiles(dir, "*.csproj").Any();
                if (hasProject)
                {
                    // This is overwritten on every level with a .csproj, so the highest such
                    // ancestor within the 8 levels wins.
                    projectFallback = dir;
                }
            }
            catch { /* ignore permission errors */ }
        }

        return s_root = projectFallback;
    }
}
