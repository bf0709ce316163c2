using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;

namespace AvaDevTools.Tree;

/// Tracks one tracked property's value across the tree: the distinct values in play get one chart group each,
/// colored from a fixed set (values beyond the set reuse the least-used color); null and unset get fixed grey
/// groups. Groups are counted over the actually rendered tree, so hidden branches are naturally excluded. Tracked
/// either with an Avalonia property the element is registered for, or with an ordinary CLR property by name
/// (looked up once per element type).
internal sealed class ValueTracker : IDisposable
{
    public static readonly Color NullColor = Color.FromRgb(138, 143, 156);
    public static readonly Color MissingColor = Color.FromRgb(69, 72, 82);

    /// Distinct colors for value groups; repeats cycle when the values outrun the set.
    private static readonly Color[] s_colors =
    [
        Color.FromRgb(79, 193, 255), Color.FromRgb(115, 201, 145), Color.FromRgb(229, 165, 58),
        Color.FromRgb(197, 134, 192), Color.FromRgb(241, 76, 76), Color.FromRgb(78, 201, 176),
        Color.FromRgb(215, 186, 125), Color.FromRgb(255, 138, 216), Color.FromRgb(181, 206, 168),
        Color.FromRgb(116, 133, 255),
    ];

    private readonly AvaloniaProperty? _property;
    private readonly string _shortName;
    private readonly Dictionary<Type, PropertyInfo?> _clrCache = [];
    private readonly Dictionary<Type, bool> _registeredCache = [];
    private Group? _nullGroup, _missingGroup;

    // Element→group and roots→groups memos are cleared by InvalidateAll; the value→group mapping persists
    // until its group is pruned.
    private readonly Dictionary<AvaloniaObject, Group> _groupOf = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Strings and value types match by value, so a boxed 3 read from two elements lands in one
    /// group. Any other object matches only itself.
    /// </summary>
    private readonly Dictionary<object, Group> _byValue = new(ValueKeyComparer.Instance);
    /// <summary>
    /// Keyed by the roots list instance, not its contents, so a new list with the same elements
    /// misses the memo. stopAt is not part of the key: a later call with the same list returns the
    /// first result whatever stopAt it passes.
    /// </summary>
    private readonly Dictionary<object, IReadOnlyList<Group>> _underCache = new(ReferenceEqualityComparer.Instance);

    // Not reset per tick: an instance value's legend entry keeps its number even if that instance is gone.
    private readonly Dictionary<string, int> _instanceOrdinals = [];

    // Insertion order = ordinal order. Prunes go through this and through _byValue together, so every group in
    // here always has a _byValue entry.
    private readonly List<Group> _groups = [];
    private readonly HashSet<AvaloniaObject> _watched = new(ReferenceEqualityComparer.Instance);

    public ValueTracker(string displayName, string shortName, AvaloniaProperty? property)
    {
        DisplayName = displayName;
        _shortName = shortName;
        _property = property;
    }

    public string DisplayName { get; }

    /// Fired when a watched element changes the tracked property.
    public event Action? Changed;

    public bool Matches(string propertyName) => propertyName == DisplayName;

    /// Groups with at least one rendered member right now (in creation order) plus null/missing when present.
    public IReadOnlyList<Group> LegendGroups
    {
        get
        {
            var groups = _groups.Where(g => g.Count > 0).ToList();
            if (_nullGroup is { Count: > 0 })
                groups.Add(_nullGroup);
            if (_missingGroup is { Count: > 0 })
                groups.Add(_missingGroup);
            return groups;
        }
    }

    public Group GroupOf(AvaloniaObject element)
    {
        // The memo keeps an element's first group until InvalidateAll, even if its value has
        // changed since.
        if (_groupOf.TryGetValue(element, out var g))
            return g;
        var (present, value) = ReadValue(element);
        g = Classify(present, value);
        _groupOf[element] = g;
        return g;
    }

    /// Groups present anywhere under the roots (inclusive), structure-flattened and memoized by root identity.
    /// Stops growing once it has three groups.
    public IReadOnlyList<Group> GroupsUnder(IReadOnlyList<AvaloniaObject> roots, TreeStructure structure, AvaloniaObject? stopAt = null)
    {
        if (roots.Count == 0)
            return Array.Empty<Group>();
        if (_underCache.TryGetValue(roots, out var cached))
            return cached;
        var result = new List<Group>();
        var stack = new Stack<AvaloniaObject>();
        // Pushing in reverse makes the pops run in preorder, so the result lists groups in tree
        // order.
        for (int i = roots.Count - 1; i >= 0; i--)
            stack.Push(roots[i]);
        int n = 0;
        // Both limits make the memoized list possibly partial: at most three groups, gathered from
        // at most 50000 visited elements.
        while (stack.Count > 0 && n < 50000 && result.Count < 3)
        {
            var e = stack.Pop();
            n++;
            var g = GroupOf(e);
            if (!result.Contains(g))
                result.Add(g);
            var children = FlattenChildren(structure, e);
            for (int i = children.Count - 1; i >= 0; i--)
            {
                // Only a child equal to stopAt is skipped, along with its subtree. A root equal to
                // stopAt is still visited.
                if (!ReferenceEquals(children[i], stopAt))
                    stack.Push(children[i]);
            }
        }
        _underCache[roots] = result;
        return result;
    }

    public void InvalidateAll()
    {
        _groupOf.Clear();
        _underCache.Clear();
    }

    /// Resets every group's count and recounts values over the actually rendered tree (so hidden branches are
    /// excluded by construction), walking through the current structure. Every counted element is watched
    /// (exactly once: re-watching returns early).
    public void Recount(AvaloniaObject root, TreeStructure structure)
    {
        // The null and missing groups are never pruned. They are only reset here, and LegendGroups
        // hides them while their count is zero.
        foreach (var g in _groups)
            g.Count = 0;
        if (_nullGroup is not null)
            _nullGroup.Count = 0;
        if (_missingGroup is not null)
            _missingGroup.Count = 0;
        var seen = new HashSet<AvaloniaObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<AvaloniaObject>();
        stack.Push(root);
        int n = 0;
        while (stack.Count > 0 && n < 50000)
        {
            var e = stack.Pop();
            n++;
            GroupOf(e).Count++;
            seen.Add(e);
            Watch(e);
            var children = FlattenChildren(structure, e);
            for (int i = children.Count - 1; i >= 0; i--)
                stack.Push(children[i]);
        }
        // Elements gone from the tree this recount are unhooked.
        if (_watched.Count > seen.Count)
        {
            // ToList takes a snapshot because removing from the set while enumerating it would
            // throw.
            foreach (var w in _watched.Where(w => !seen.Contains(w)).ToList())
            {
                w.PropertyChanged -= OnWatchedPropertyChanged;
                _watched.Remove(w);
            }
        }
        // Runs after the walk, so a zero count means the value has no rendered element. Its color
        // is freed for NextColor.
        PruneDeadGroups();
    }

    public void Dispose()
    {
        foreach (var e in _watched)
            e.PropertyChanged -= OnWatchedPropertyChanged;
        _watched.Clear();
        Changed = null;
    }

    // Hooks an element once; only Avalonia properties report changes.
    private void Watch(AvaloniaObject element)
    {
        // A CLR property gives no change notification, so tracking by name never raises Changed.
        if (_property == null || !_watched.Add(element))
            return;
        element.PropertyChanged += OnWatchedPropertyChanged;
    }

    private void OnWatchedPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (Equals(e.Property, _property))
            Changed?.Invoke();
    }

    private void PruneDeadGroups()
    {
        if (_groups.All(g => g.Count > 0))
            return; // fast path: the common tick where every group is still alive
        foreach (var key in _byValue.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList())
            _byValue.Remove(key);
        _groups.RemoveAll(g => g.Count == 0);
    }

    private static IReadOnlyList<AvaloniaObject> FlattenChildren(TreeStructure structure, AvaloniaObject element)
    {
        var slots = structure.GetChildren(element);
        if (slots.Count == 0)
            return Array.Empty<AvaloniaObject>();
        var result = new List<AvaloniaObject>(slots.Count);
        foreach (var slot in slots)
        {
            switch (slot)
            {
                case ElementSlot es:
                    result.Add(es.Element);
                    break;
                case HiddenSlot hs:
                    result.AddRange(hs.Roots);
                    break;
            }
        }
        return result;
    }

    private (bool present, object? value) ReadValue(AvaloniaObject element)
    {
        if (_property != null)
        {
            // Unregistered types and read failures both fall into the missing group. A registered
            // property that reads null goes to the null group.
            if (!IsRegisteredOn(element.GetType()))
                return (false, null);
            try
            {
                return (true, element.GetValue(_property));
            }
            catch
            {
                return (false, null);
            }
        }
        var info = ClrInfo(element.GetType());
        if (info == null)
            return (false, null);
        try
        {
            return (true, info.GetValue(element));
        }
        catch
        {
            return (false, null);
        }
    }

    /// Registration can't change after app init, so it's cached per (concrete) type.
    private bool IsRegisteredOn(Type type)
    {
        if (_registeredCache.TryGetValue(type, out var known))
            return known;
        bool registered;
        try
        {
            // _property is non-null here, because only the Avalonia-property branch of ReadValue
            // calls this.
            registered = AvaloniaPropertyRegistry.Instance.IsRegistered(type, _property!);
        }
        catch
        {
            registered = false;
        }
        _registeredCache[type] = registered;
        return registered;
    }

    private PropertyInfo? ClrInfo(Type type)
    {
        if (_clrCache.TryGetValue(type, out var cached))
            return cached;
        PropertyInfo? info;
        try
        {
            info = type.GetProperty(_shortName, BindingFlags.Instance | BindingFlags.Public);
            // Indexers are excluded because they can't be read without arguments.
            if (info != null && info.GetIndexParameters().Length != 0)
                info = null;
        }
        catch
        {
            // A lookup that throws, such as an ambiguous match from a hidden property, is cached
            // as null, so the type is never tried again.
            info = null;
        }
        _clrCache[type] = info;
        return info;
    }

    private Group Classify(bool present, object? value)
    {
        if (!present)
            return _missingGroup ??= new Group { Label = "no such property", Color = MissingColor, IsMissing = true };
        if (value == null)
            return _nullGroup ??= new Group { Label = "null", Color = NullColor, IsNull = true };
        if (_byValue.TryGetValue(value, out var existing))
            return existing;
        var g = new Group { Label = LabelFor(value), Color = NextColor(), Value = value };
        _groups.Add(g);
        _byValue[value] = g;
        return g;
    }

    /// The least-used of the fixed set among values currently in play — so the first ten stay pairwise distinct
    /// and later ones reuse the emptiest slot.
    private Color NextColor()
    {
        var usage = new int[s_colors.Length];
        foreach (var g in _groups)
        {
            // NullColor and MissingColor are not in the set, so their groups never take up a slot.
            int i = Array.IndexOf(s_colors, g.Color);
            if (i >= 0)
                usage[i]++;
        }
        // Ties go to the lowest index. With all ten colors used once, the eleventh value gets
        // s_colors[0]. After a prune, the freed color is taken first.
        int best = 0;
        for (int i = 1; i < usage.Length; i++)
            if (usage[i] < usage[best])
                best = i;
        return s_colors[best];
    }

    private string LabelFor(object value)
    {
        if (ValueKeyComparer.IsByValue(value))
        {
            var text = ValueFormatter.Format(value);
            // Long labels become 26 characters plus "…", so a label is at most 27 characters.
            return text.Length <= 26 ? text : text[..26] + "…";
        }
        var name = value.GetType().Name;
        // Counters are keyed by the short type name, so same-named types in different namespaces
        // share one sequence.
        int n = _instanceOrdinals.TryGetValue(name, out var last) ? last + 1 : 1;
        _instanceOrdinals[name] = n;
        return $"{name} #{n}";
    }

    public sealed class Group
    {
        public required string Label { get; init; }
        public required Color Color { get; init; }
        public object? Value { get; init; }
        public bool IsNull { get; init; }
        public bool IsMissing { get; init; }
        public int Count { get; set; }
    }

    /// Strings and value types key by value; everything else by instance identity: two instances are never
    /// "the same value" just because their ToStrings coincide.
    private sealed class ValueKeyComparer : IEqualityComparer<object>
    {
        public static readonly ValueKeyComparer Instance = new();

        bool IEqualityComparer<object>.Equals(object? x, object? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null)
                return false;
            // A by-value object never equals a reference-keyed one, which keeps Equals consistent
            // with the hash split below.
            return IsByValue(x) && IsByValue(y) && x.Equals(y);
        }

        int IEqualityComparer<object>.GetHashCode(object obj) =>
            IsByValue(obj) ? obj.GetHashCode() : RuntimeHelpers.GetHashCode(obj);

        internal static bool IsByValue(object value) => value is string || value.GetType().IsValueType;
    }
}
