using Avalonia;

namespace AvaDevTools.Tree;

/// <summary>
/// Raises <see cref="Reparented"/> whenever an element's visual or logical parent
/// changes. Tracking is installed once for the whole process.
/// </summary>
internal static class ReparentSignal
{
    private static bool s_tracking;

    /// <summary>
    /// Handlers receive the element first, then the parent.
    /// </summary>
    internal static event Action<AvaloniaObject, AvaloniaObject>? Reparented;

    internal static void EnsureTracking()
    {
        if (s_tracking) return;
        // Set before subscribing, so a second call never adds a second pair of observers.
        s_tracking = true;

        // The event reports the new parent, or the old one when the element was
        // removed; an element never reports itself as its own parent.
        Avalonia.Visual.VisualParentProperty.Changed.Subscribe(
            new AnonymousObserver<AvaloniaPropertyChangedEventArgs<Avalonia.Visual>>(
                e => Raise(e.Sender, e.NewValue.GetValueOrDefault(), e.OldValue.GetValueOrDefault())));
        StyledElement.ParentProperty.Changed.Subscribe(
            new AnonymousObserver<AvaloniaPropertyChangedEventArgs<StyledElement>>(
                e => Raise(e.Sender, e.NewValue.GetValueOrDefault(), e.OldValue.GetValueOrDefault())));
    }

    private static void Raise(AvaloniaObject element, AvaloniaObject? newParent, AvaloniaObject? oldParent)
    {
        var handler = Reparented;
        if (handler is null) return;
        // The new parent is preferred. On removal it is null, so the old parent is reported
        // instead.
        var parent = newParent ?? oldParent;
        if (parent is not null && !ReferenceEquals(parent, element)) handler(element, parent);
    }
}
