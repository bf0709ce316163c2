using System.Runtime.CompilerServices;
using Avalonia;

namespace AvaDevTools.Mcp;

/// <summary>
/// Identifies elements across MCP calls by a number the host hands out, so an
/// element returned by one call can be named in the next.
///
/// The mapping is weak both ways: handing out a number never keeps an element
/// alive.
/// </summary>
internal static class ElementHandles
{
    /// <summary>
    /// One lock guards both tables and the counter, so an element can never end up with two
    /// numbers.
    /// </summary>
    static readonly object s_gate = new();
    static readonly Dictionary<int, WeakReference<AvaloniaObject>> s_byId = new();
    /// <summary>
    /// Keys are held weakly and entries vanish with their element, so this side needs no sweeping.
    /// </summary>
    static readonly ConditionalWeakTable<AvaloniaObject, object> s_idOf = new();
    /// <summary>
    /// Counts up from 1, so 0 never names an element.
    /// </summary>
    static int s_next = 1;

    public static int For(AvaloniaObject element)
    {
        lock (s_gate)
        {
            if (s_idOf.TryGetValue(element, out var existing))
                return (int)existing;

            var id = s_next++;
            s_idOf.Add(element, id);
            s_byId[id] = new WeakReference<AvaloniaObject>(element);
            // With 512 entries of which 200 are dead, 312 remain and the next sweep comes when the
            // count reaches 512 again.
            if (s_byId.Count % 512 == 0)
                Sweep();
            return id;
        }
    }

    public static AvaloniaObject? Get(int id)
    {
        // Both an unknown number and a collected element come back as null.
        lock (s_gate)
            return s_byId.TryGetValue(id, out var weak) && weak.TryGetTarget(out var element)
                ? element
                : null;
    }

    /// <summary>
    /// Drops mappings whose element is gone, or an application building elements
    /// forever would grow this dictionary without bound. Bounded by live elements,
    /// the way <see cref="ElementHandles"/> promises.
    /// </summary>
    static void Sweep()
    {
        // Dead ids are gathered first and removed in a second pass. Only called from For, inside
        // the lock.
        var dead = new List<int>();
        foreach (var (id, weak) in s_byId)
            if (!weak.TryGetTarget(out _))
                dead.Add(id);
        foreach (var id in dead)
            s_byId.Remove(id);
    }
}
