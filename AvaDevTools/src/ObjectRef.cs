using Avalonia;

namespace AvaDevTools;

/// <summary>
/// A reference to a value that does not keep target-app objects alive.
/// <para>
/// Value types and strings (cut to 1024 characters) are held directly; any other object is held
/// only through a weak reference, so <see cref="Get"/> returns null once it has been collected.</para>
/// </summary>
internal sealed class ObjectRef
{
    private readonly object? _strong;            // value types and strings
    private readonly WeakReference<object>? _weak; // everything else

    private ObjectRef(object? strong, WeakReference<object>? weak) { _strong = strong; _weak = weak; }

    public static ObjectRef? For(object? value)
    {
        // Both "no value" forms map to null, so callers check only one.
        if (value is null || value == AvaloniaProperty.UnsetValue) return null;
        // Checked before strings; the boxed copy holds no app object alive.
        if (value.GetType().IsValueType) return new ObjectRef(value, null);
        // The cap bounds how much text each entry can hold.
        if (value is string s) return new ObjectRef(s.Length <= 1024 ? s : s[..1024], null);
        return new ObjectRef(null, new WeakReference<object>(value));
    }

    public object? Get()
    {
        var strong = _strong;
        if (strong is not null) return strong;
        // By construction through For, _weak is set whenever _strong is null.
        return _weak!.TryGetTarget(out var t) ? t : null;
    }
}
