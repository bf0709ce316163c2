using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AvaDevTools;

/// <summary>
/// App-wide "always show" property names, persisted to <c>pinned-properties.txt</c> in the
/// user's application-data folder (one name per line). Lazy-load on first use; best-effort IO —
/// a broken file just means pins start empty and the star no-ops.
/// </summary>
internal static class PinnedProperties
{
    /// <summary>True when any scenario env var is set — a replay session must not write pins
    /// through to the real file.</summary>
    private static readonly bool s_scenario = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
        .Any(e => e.Key is string k && k.StartsWith("AVA_DEVTOOLS_SCENARIO", StringComparison.Ordinal)
            && e.Value is string v && v.Length > 0);

    private static readonly object s_gate = new();
    private static HashSet<string>? s_names;

    public static bool Contains(string name)
    {
        // Every access goes through s_gate, because Load assigns s_names lazily.
        lock (s_gate) { return Load().Contains(name); }
    }

    /// <summary>Flips <paramref name="name"/>; returns true on the flip *in* (the "pinned" reaction).</summary>
    public static bool Toggle(string name)
    {
        lock (s_gate)
        {
            var names = Load();
            // Add returns false when the name is already present, and that case becomes a removal.
            var added = names.Add(name);
            if (!added) { names.Remove(name); }
            // The whole set is rewritten on every toggle, sorted ordinally so the file content is
            // stable.
            Save(names);
            return added;
        }
    }

    private static HashSet<string> Load()
    {
        // Loaded once; later edits to the file are not seen by this process.
        if (s_names is not null) { return s_names; }
        // Scenario sessions start empty and ignore the real file.
        if (s_scenario) { return s_names = new HashSet<string>(StringComparer.Ordinal); }
        try
        {
            s_names = File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Where(l => l.Length > 0).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch
        {
            s_names = new HashSet<string>(StringComparer.Ordinal); // best-effort: stars just won't stick
        }
        return s_names;
    }

    private static void Save(HashSet<string> names)
    {
        if (s_scenario) { return; } // never write a replay session's pins through to the real file
        try
        {
            // Needed on the first save, when the folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, names.OrderBy(n => n, StringComparer.Ordinal));
        }
        catch
        {
        }
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AvaDevTools", "pinned-properties.txt");
}
