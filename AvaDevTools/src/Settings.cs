namespace AvaDevTools;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Input;

/// <summary>
/// Small key-value preferences persisted to a file under the per-user application data.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// One lock guards both the lazy fill of s_values and every change to it, because the
    /// dictionary is shared between callers.
    /// </summary>
    private static readonly object s_gate = new();
    // The scenario suite drives the panel with a real pointer, so it and the settings tests
    // run inside the same process — one reading the file the other is writing throws. Nothing
    // the panel does is something a developer would want carried to their next session anyway.
    internal static readonly bool Ephemeral =
        Environment.GetEnvironmentVariable("AVA_DEVTOOLS_UI_TEST") == "1" ||
        Environment.GetEnvironmentVariable("AVA_DEVTOOLS_TREE_TEST") == "1" ||
        Environment.GetEnvironmentVariables().Keys.OfType<string>().Any(k => k.StartsWith("AVA_DEVTOOLS_SCENARIO", StringComparison.Ordinal));

    private static Dictionary<string, string>? s_values;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AvaDevTools", "settings.txt");

    public static string? Get(string key)
    {
        lock (s_gate)
        {
            // Load fills the cache on first use, so it must only run under s_gate.
            return Load().TryGetValue(key, out var value) ? value : null;
        }
    }

    public static void Set(string key, string? value)
    {
        lock (s_gate)
        {
            var values = Load();
            if (value is null)
            {
                // Removing a key that is absent, or setting a value that has not changed, returns
                // before Save, so calls that change nothing never rewrite the file.
                if (!values.Remove(key))
                {
                    return;
                }
            }
            else
            {
                if (values.TryGetValue(key, out var cur) && cur == value)
                {
                    return;
                }
                values[key] = value;
            }
            Save(values);
        }
    }

    /// A key qualified by the app under inspection, for settings that should follow each
    /// app rather than one global value — a hidden tab in one app would mean nothing in
    /// another.
    public static string PerProject(string key)
    {
        // For example, key "tab" with project "myapp" becomes "tab@myapp".
        return key + "@" + Project;
    }

    private static string? s_project;

    /// The running app's assembly name, made safe to embed in a settings key.
    private static string Project => s_project ??= Sanitize(SessionRecorder.AppName());

    private static string Sanitize(string name)
    {
        var sb = new StringBuilder(24);
        var span = name.AsSpan().Trim();
        for (var i = 0; i < span.Length; i++)
        {
            var c = span[i];
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
            else if ((c == '-' || c == '.' || c == '_') && sb.Length > 0)
            {
                sb.Append(c);
            }
            // The result is capped at 40 characters. An empty result becomes "app".
            if (sb.Length >= 40)
            {
                break;
            }
        }
        return sb.Length == 0 ? "app" : sb.ToString();
    }

    public static bool GetBool(string key, bool fallback)
    {
        var value = Get(key);
        // Only an exact lowercase "true" is true. "True" or "1" read as false, not as the
        // fallback.
        return value is null ? fallback : value == "true";
    }

    /// A keyboard shortcut, stored in Avalonia's own notation.
    public static KeyGesture? GetGesture(string key)
    {
        var value = Get(key);
        if (value is not { Length: > 0 }) return null;
        // A stored gesture that cannot be parsed reads as no gesture instead of throwing.
        try { return KeyGesture.Parse(value); }
        catch { return null; }
    }

    public static int GetInt(string key, int fallback)
    {
        var value = Get(key);
        return value is not null && int.TryParse(value, out var parsed) ? parsed : fallback;
    }

    private static Dictionary<string, string> Load()
    {
        if (s_values is not null)
        {
            return s_values;
        }
        // The cache is assigned before the file is read, so if the read fails an empty cache stays
        // in place and the file is not read again in this process.
        s_values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Ephemeral)
        {
            return s_values;
        }
        try
        {
            if (File.Exists(FilePath))
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var idx = line.IndexOf('=');
                    // The line splits at the first '=', so values may contain '='. Lines with no
                    // '=' or a leading '=' are skipped, and a later duplicate key wins.
                    if (idx > 0)
                    {
                        s_values[line[..idx]] = line[(idx + 1)..];
                    }
                }
            }
        }
        catch
        {
            // Ignore corrupted settings files.
        }
        return s_values;
    }

    private static void Save(Dictionary<string, string> values)
    {
        if (Ephemeral)
        {
            return;
        }
        try
        {
            // FilePath is AppData + a literal folder + a literal file name, so the directory
            // is always present — its null case can only come from a malformed path, which
            // this is not. Forgiving means a failed save must not take the panel down.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Keys are sorted so the file keeps a stable order between saves.
            File.WriteAllLines(FilePath, values
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value));
        }
        catch
        {
            // A failed save is ignored.
        }
    }
}
