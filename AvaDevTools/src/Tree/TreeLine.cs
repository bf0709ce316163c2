using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.VisualTree;
using AvaDevTools.Hold;

namespace AvaDevTools.Tree;

/// <summary>The coloured role of a fragment on a line row.</summary>
internal enum TreeSegmentKind
{
    Punct, Tag, Attr, Str, Caret, Dim, Frozen,
}

/// <summary>
/// One coloured text fragment on a visual line. <see cref="Kind"/> says how the
/// fragment is coloured; no concrete colours live here.
/// </summary>
internal readonly record struct TreeSegment(string Text, TreeSegmentKind Kind);

/// <summary>
/// What one visual row of the tree shows:
/// - <see cref="Element"/>: an open tag that can break around its children;
/// - <see cref="Closing"/>: the matching <c>&lt;/Tag&gt;</c> that closes an expanded element;
/// - <see cref="Placeholder"/>: "⋯ N elements" or "⋯ N levels" standing in for hidden elements.
/// </summary>
internal enum TreeLineKind { Element, Closing, Placeholder }

/// <summary>
/// One rendered row. Segments are cached, so after changing HasChildren, IsExpanded, IsChain,
/// CoveredNodeCount, or the element's freeze or pin state, call InvalidateSegments, or the row
/// keeps its old text.
/// </summary>
internal sealed class TreeLine
{
    private IReadOnlyList<TreeSegment>? _segments;

    /// <summary>Node count where the placeholder tally caps.</summary>
    public const int NodeCountCap = 999;

    private TreeLine(TreeLineKind kind, AvaloniaObject? element, TreeLine? parentLine, int depth)
    {
        Kind = kind;
        Element = element;
        ParentLine = parentLine;
        Depth = depth;
    }

    public TreeLineKind Kind { get; }

    /// <summary>The element on an <see cref="TreeLineKind.Element"/> or
    /// <see cref="TreeLineKind.Closing"/> row; null on placeholders.</summary>
    public AvaloniaObject? Element { get; }

    /// <summary>The line this row belongs under; null for a document's first line.</summary>
    public TreeLine? ParentLine { get; }

    /// <summary>
    /// Set only on placeholders; element and closing rows keep the empty array.
    /// </summary>
    public IReadOnlyList<AvaloniaObject> CoveredRoots { get; set; } = Array.Empty<AvaloniaObject>();

    public int Depth { get; }

    public bool HasChildren { get; set; }

    public bool IsExpanded { get; set; }

    /// <summary>Placeholder tally: nodes covered, capped at <see cref="NodeCountCap"/>.</summary>
    public int CoveredNodeCount { get; set; }

    /// <summary>Placeholder is a chain placeholder: a run of nested single-child
    /// wrappers merged into one row, &quot;1 level&quot; or &quot;N levels&quot;.</summary>
    public bool IsChain { get; set; }

    /// <summary>The node that follows the chain on a chain placeholder, if any.</summary>
    public AvaloniaObject? ChainNext { get; set; }

    /// <summary>Tick the row's flash is sustained until; 0 when not held.</summary>
    public long FlashTick { get; set; }

    /// <summary>An <see cref="StyledElement"/> whose <see cref="StyledElement.TemplatedParent"/>
    /// is set, i.e. an element created by a control template. Always false on placeholders.</summary>
    public bool IsTemplatePart
    {
        get
        {
            // Checked first because Element is null on placeholders.
            if (Kind == TreeLineKind.Placeholder) return false;
            return Element is StyledElement s && s.TemplatedParent != null;
        }
    }

    /// <summary>The row's element is currently frozen; always false on placeholders.</summary>
    public bool IsFrozen => Kind != TreeLineKind.Placeholder && HoldMoment.IsFrozen(Element!);

    public static TreeLine ForElement(AvaloniaObject element, TreeLine? parentLine, int depth)
        => new(TreeLineKind.Element, element, parentLine, depth);

    public static TreeLine ForClosing(AvaloniaObject element, TreeLine? parentLine, int depth)
        => new(TreeLineKind.Closing, element, parentLine, depth);

    public static TreeLine ForPlaceholder(IReadOnlyList<AvaloniaObject> roots, TreeLine? parentLine, int depth, int nodeCount)
        => new(TreeLineKind.Placeholder, null, parentLine, depth)
        {
            CoveredRoots = roots,
            CoveredNodeCount = nodeCount,
        };

    /// <summary>The row's visual fragments, built on first use and cached until
    /// <see cref="InvalidateSegments"/> is called.</summary>
    public IReadOnlyList<TreeSegment> Segments => _segments ??= BuildSegments();

    /// <summary>Call when something the segments are built from has changed.</summary>
    public void InvalidateSegments() => _segments = null;

    /// <summary>The uncoloured one-line description: type, name and classes, or the
    /// hidden-element count on a placeholder.</summary>
    public string Describe()
    {
        if (Kind == TreeLineKind.Placeholder)
            return $"{CoveredRoots.Count} hidden elements";
        var type = Element!.GetType().Name;
        if (Element is StyledElement styled && styled.Name is { Length: > 0 } name)
            type += $" #{name}";
        var classes = ClassesOf(Element);
        if (classes.Length > 0)
            type += " " + classes;
        return type;
    }

    private IReadOnlyList<TreeSegment> BuildSegments()
    {
        var segments = new List<TreeSegment>();
        switch (Kind)
        {
            case TreeLineKind.Closing:
                segments.Add(new TreeSegment("</", TreeSegmentKind.Punct));
                segments.Add(new TreeSegment(Element!.GetType().Name, TreeSegmentKind.Tag));
                segments.Add(new TreeSegment(">", TreeSegmentKind.Punct));
                break;
            case TreeLineKind.Placeholder:
            {
                var n = CoveredRoots.Count;
                string detail;
                if (IsChain)
                {
                    // A chain counts levels by its covered roots, so 4 roots show "4 levels".
                    detail = n == 1 ? "1 level" : $"{n} levels";
                }
                else
                {
                    detail = n == 1 ? "1 element" : $"{n} elements";
                    // The node tally appears only when the covered roots have descendants. For
                    // example, 3 roots over 12 nodes show "⋯ 3 elements (12 nodes)". A tally at or
                    // above 999 shows "(999+ nodes)".
                    if (CoveredNodeCount > n)
                        detail += CoveredNodeCount >= NodeCountCap
                            ? $" ({NodeCountCap}+ nodes)"
                            : $" ({CoveredNodeCount} nodes)";
                }
                segments.Add(new TreeSegment("⋯ " + detail, TreeSegmentKind.Dim));
                break;
            }
            default:
                var type = Element!.GetType().Name;
                segments.Add(new TreeSegment("<", TreeSegmentKind.Punct));
                segments.Add(new TreeSegment(type, TreeSegmentKind.Tag));
                if (Element is StyledElement styled && styled.Name is { Length: > 0 } name)
                {
                    segments.Add(new TreeSegment(" x:Name=", TreeSegmentKind.Attr));
                    segments.Add(new TreeSegment($"\"{styled.Name}\"", TreeSegmentKind.Str));
                }
                var classes = ClassesOf(Element);
                if (classes.Length > 0)
                {
                    segments.Add(new TreeSegment(" Classes=", TreeSegmentKind.Attr));
                    segments.Add(new TreeSegment($"\"{classes}\"", TreeSegmentKind.Str));
                }
                var preview = InlineText();
                if (preview != null)
                {
                    segments.Add(new TreeSegment(" Text=", TreeSegmentKind.Attr));
                    segments.Add(new TreeSegment($"\"{preview}\"", TreeSegmentKind.Str));
                }
                // An element without children closes itself on its own row, as in "<Border />".
                segments.Add(new TreeSegment(HasChildren ? ">" : " />", TreeSegmentKind.Punct));
                // ⧉ only for a template part that is still a direct visual child of its template owner.
                if (Element is StyledElement templPart && templPart.TemplatedParent is { } templateOwner
                    && Element is Avalonia.Visual templPartV
                    && ReferenceEquals(templPartV.GetVisualParent(), templateOwner))
                    segments.Add(new TreeSegment(" ⧉", TreeSegmentKind.Dim));
                // The freeze and pin states are read only when segments are built.
                if (IsFrozen) segments.Add(new TreeSegment(" ❄", TreeSegmentKind.Frozen));
                if (HoldMoment.HasPins(Element)) segments.Add(new TreeSegment(" 📌", TreeSegmentKind.Dim));
                // A collapsed parent gets its closing tag inline, as "<Grid> ⋯ </Grid>". An
                // expanded one relies on a separate Closing row instead.
                if (HasChildren && !IsExpanded)
                {
                    segments.Add(new TreeSegment(" ⋯ ", TreeSegmentKind.Dim));
                    segments.Add(new TreeSegment("</", TreeSegmentKind.Punct));
                    segments.Add(new TreeSegment(type, TreeSegmentKind.Tag));
                    segments.Add(new TreeSegment(">", TreeSegmentKind.Punct));
                }
                break;
        }
        return segments;
    }

    private string? InlineText()
    {
        var raw = Element switch
        {
            TextBlock tb => tb.Text,
            TextBox tx => tx.Text,
            Run run => run.Text,
            _ => null,
        };
        // Null or empty text adds no Text attribute.
        if (string.IsNullOrEmpty(raw)) return null;
        // Line breaks become spaces so the preview stays on one row. Double quotes become single
        // quotes so they don't end the quoted value early.
        var flat = raw.Replace('\n', ' ').Replace('\r', ' ').Replace('"', '\'');
        // Previews are capped at 24 characters. A 30-character text shows its first 24 followed by
        // "…".
        return flat.Length <= 24 ? flat : flat[..24] + "…";
    }

    private static string ClassesOf(AvaloniaObject element)
        => element is StyledElement styled
            ? string.Join(" ", styled.Classes.Where(c => !c.StartsWith(':')))
            : "";
}
