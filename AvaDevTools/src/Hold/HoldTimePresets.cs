namespace AvaDevTools.Hold;

/// <summary>The hold-time row under the pointer pad. Five, ten and thirty stay
/// fixed, and up to <see cref="MaxCustom"/> values the user typed are kept after
/// them in <c>hold-times.txt</c> instead of being thrown away when the window closes.</summary>
static class HoldTimePresets
{
    /// <summary>
    /// Loaded first so a value remembered before Custom was ever read is merged into the saved list
    /// rather than replacing it on disk.
    /// </summary>
    const int MaxCustom = 4;

    public static readonly int[] Standard = [5, 10, 30];

    static List<int>? s_custom;

    /// <summary>Suppresses persistence (tests).</summary>
    internal static bool DisablePersistence;

    static string StoragePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AvaDevTools", "hold-times.txt");

    public static IReadOnlyList<int> Custom => s_custom ??= Load();

    /// <summary>The most recently remembered custom value, falling back to 100. Used to
    /// open the picker's custom row on the last one used instead of blank.</summary>
    public static int LastCustom => Custom.Count > 0 ? Custom[0] : 100;

    /// <summary>Files a value the user just used. Standard values already have a
    /// chip: storing one as well would put the same time on the row twice.</summary>
    public static void RememberCustom(int seconds)
    {
        var list = s_custom ??= Load();
        if (Standard.Contains(seconds)) return;
        // Remove then insert moves a repeat to the front instead of listing it twice: [20, 45]
        // plus 45 gives [45, 20].
        list.Remove(seconds);
        list.Insert(0, seconds);
        // Drops the oldest past four: [a, b, c, d] plus e gives [e, a, b, c].
        if (list.Count > MaxCustom) list.RemoveRange(MaxCustom, list.Count - MaxCustom);
        // The in-memory list is still updated when persistence is off.
        if (DisablePersistence) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);
            File.WriteAllLines(StoragePath, list.Select(s => s.ToString()));
        }
        catch { }
    }

    static List<int> Load()
    {
        try
        {
            if (!DisablePersistence && File.Exists(StoragePath))
                return File.ReadLines(StoragePath)
                    .Select(l => int.TryParse(l.Trim(), out var value) ? value : 0)
                    .Where(v => v > 0 && !Standard.Contains(v))
                    .Distinct()
                    .Take(MaxCustom)
                    .ToList();
        }
        catch { }
        return new List<int>();
    }
}
