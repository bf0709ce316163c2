using System.Diagnostics;
using System.Reflection;

namespace AvaDevTools;

/// <summary>
/// Walks the call stack down from the current frame and keeps the frames that belong to
/// visitor code, collapsing the framework frames between them. Whether an assembly is part of
/// the framework is cached per assembly.
/// </summary>
internal static class CauseCapture
{
    public const int MaxFrames = 12;

    private static readonly string[] s_frameworkPrefixes =
        { "Avalonia", "System", "Microsoft", "netstandard", "mscorlib", "HarfBuzzSharp", "SkiaSharp", "CommunityToolkit" };

    private static readonly object s_gate = new();
    private static readonly Dictionary<Assembly, bool> s_isFramework = new();

    /// <summary>
    /// The value of a <c>&lt;Name&gt;</c> component, else null.
    /// </summary>
    internal static string? BracketedName(string text)
    {
        if (!text.StartsWith('<')) return null;

        int close = text.IndexOf('>');
        // close > 1 requires a non-empty name. "<Anon>d__23" gives "Anon", while "<>c" gives null.
        return close > 1 ? text[1..close] : null;
    }

    public static IReadOnlyList<CauseFrame> Take()
    {
        try
        {
            // Skipping one frame drops Take itself. File info is never read, so it is not
            // requested.
            var raw = new StackTrace(skipFrames: 1, fNeedFileInfo: false).GetFrames();
            var result = new List<CauseFrame>(MaxFrames);
            int kept = 0, elidedRun = 0, scanned = 0;

            foreach (var frame in raw)
            {
                // ScanLimit bounds the work on deep stacks. kept counts only visitor frames, so
                // elision markers can push the result past MaxFrames entries.
                if (++scanned > ScanLimit || kept >= MaxFrames) break;

                var method = frame.GetMethod();
                if (method is null) continue;

                var (type, methodName, property) = Unwrap(method);
                // This tool's own frames are dropped outright. They neither appear nor add to an
                // elided run.
                if (IsOurs(type)) continue;

                // A method with no declaring type is treated as framework code.
                if (type is null || IsFramework(type.Assembly))
                {
                    if (kept > 0) elidedRun++;              // leading framework frames are just trigger machinery
                    continue;
                }

                // A run of framework frames between two visitor frames collapses into one marker.
                // A run after the last kept frame is never emitted.
                if (elidedRun > 0)
                {
                    result.Add(new CauseFrame(elidedRun == 1 ? "⋯ 1 framework frame" : $"⋯ {elidedRun} framework frames", null, "", false));
                    elidedRun = 0;
                }

                result.Add(new CauseFrame($"{type.Name}.{methodName}{property}", type, methodName, true));
                kept++;
            }

            return result;
        }
        catch
        {
            // Any failure while walking the stack yields an empty list, so the caller never
            // receives an exception.
            return Array.Empty<CauseFrame>();
        }
    }

    private const int ScanLimit = 128;

    private static bool IsOurs(Type? type) =>
        type?.Assembly == typeof(CauseCapture).Assembly &&
        type.Namespace is { } ns && (ns == "AvaDevTools" || ns.StartsWith("AvaDevTools.", StringComparison.Ordinal));

    private static bool IsFramework(Assembly assembly)
    {
        lock (s_gate)
        {
            // The lock covers the lookup and the insert together, because Dictionary is not safe
            // for concurrent writers.
            if (s_isFramework.TryGetValue(assembly, out var cached)) return cached;

            var name = assembly.GetName().Name ?? "";
            bool value = false;
            foreach (var prefix in s_frameworkPrefixes)
                if (name.StartsWith(prefix, StringComparison.Ordinal)) { value = true; break; }

            return s_isFramework[assembly] = value;
        }
    }

    /// <summary>
    /// Resolves <c>&lt;Anon&gt;d__23.MoveNext</c> and <c>&lt;get_X&gt;b__124_0</c> back to the
    /// method the author wrote, walking state-machine and lambda declaring types outward.
    /// </summary>
    private static (Type? Type, string Method, string Property) Unwrap(MethodBase method)
    {
        var type = method.DeclaringType;
        var name = method.Name;
        string property = "";

        // A property accessor comes back as e.g. "get_Visibility"; keep the property name and
        // note whether it was the getter or the setter.
        if (method.IsSpecialName && name.Length > 4 &&
            (name.StartsWith("set_", StringComparison.Ordinal) || name.StartsWith("get_", StringComparison.Ordinal)))
        {
            // The accessor kind follows the name with a space, giving e.g. "Page.Visibility set".
            property = name[0] == 's' ? " set" : " get";
            name = name[4..];
        }

        // async/iterator generates MoveNext on an inner type; the name lives on the outer type
        if (BracketedName(name) is { } machine) name = machine;
        // Each enclosing generated type overwrites name, so the outermost bracketed type name
        // wins. "<>c" matches nothing and leaves name unchanged.
        while (type is not null && type.Name.StartsWith('<'))
        {
            if (BracketedName(type.Name) is { } m) name = m;
            type = type.DeclaringType;
        }

        return (type, name, property);
    }
}
