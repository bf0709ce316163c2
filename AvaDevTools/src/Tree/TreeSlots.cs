using Avalonia;

namespace AvaDevTools.Tree;

/// <summary>One slot among an element's children as the tree shows them.</summary>
internal abstract class ChildSlot
{
}

/// <summary>A slot holding a single shown element.</summary>
internal sealed class ElementSlot : ChildSlot
{
    public ElementSlot(AvaloniaObject element)
    {
        Element = element;
    }

    /// <summary>
    /// Fixed for the slot's lifetime.
    /// </summary>
    public AvaloniaObject Element { get; }

    public void Deconstruct(out AvaloniaObject element) => element = Element;
}

/// <summary>A slot standing in for a run of hidden elements.</summary>
internal sealed class HiddenSlot : ChildSlot
{
    /// <summary>
    /// The list is stored as given, not copied.
    /// </summary>
    public HiddenSlot(IReadOnlyList<AvaloniaObject> roots)
    {
        Roots = roots;
    }

    public IReadOnlyList<AvaloniaObject> Roots { get; }

    public void Deconstruct(out IReadOnlyList<AvaloniaObject> roots) => roots = Roots;
}
