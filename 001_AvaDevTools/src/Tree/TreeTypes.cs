using Avalonia;

namespace AvaDevTools.Tree;

interface ITreeColumn
{
    string Header { get; }
    double Width { get; set; }
    string GetCellText(TreeLine line);
    /// <summary>
    /// Nullable, because a column need not be backed by a single property.
    /// </summary>
    AvaloniaProperty? LiveProperty { get; }
}

enum TreeLineKind { Element, Closing, Placeholder }

enum TreeSegmentKind { Punct, Tag, Attr, Str, Dim, Frozen }

enum TreeStructureMode { Key, Logical, Visual, Automation }
