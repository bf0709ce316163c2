/*
 * Declares the contract for a tree column (header, width, cell text per TreeLine, optional live
 * property) and the tree structure modes.
 */
using Avalonia;

namespace AvaDevTools.Tree;

interface ITreeColumn
{
    string Header { get; }
    double Width { get; set; }
    string GetCellText(TreeLine line);
    AvaloniaProperty? LiveProperty { get; }
}

enum TreeStructureMode { Key, Logical, Visual, Automation }
