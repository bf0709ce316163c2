using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.VisualTree;
using AvaDevTools.Mcp;
using AvaDevTools.Hold;

namespace AvaDevTools.Tree
{
    /// <summary>
    /// How a tree is SHAPED from an element's children. All notions
    /// here (visual children, logical children) are provided by Avalonia;
    /// this only orders and filters them. Adding a mode = one subclass.
    /// </summary>
    internal abstract class TreeStructure
    {
        /// <summary>
        /// Children in display order; Hidden slots stand for runs of
        /// children that are not shown.
        /// </summary>
        public abstract IReadOnlyList<ChildSlot> GetChildren(AvaloniaObject parent);

        /// <summary>
        /// Upward step: <see cref="VisualStructure"/> answers the VISUAL parent;
        /// <see cref="LogicalStructure"/> answers the logical parent.
        /// </summary>
        public abstract AvaloniaObject? GetParent(AvaloniaObject child);

        /// <summary>
        /// Unknown modes fall back to Visual. Each call returns a new instance, so the KeyStructure
        /// memo lives only as long as the instance.
        /// </summary>
        public static TreeStructure For(TreeStructureMode mode) => mode switch
        {
            TreeStructureMode.Key       => new KeyStructure(),
            TreeStructureMode.Logical   => new LogicalStructure(),
            TreeStructureMode.Automation => new AutomationStructure(),
            _                           => new VisualStructure(),
        };

        /// <summary>
        /// Drop any per-walk memo, so a changed tree structure is picked up
        /// rather than hidden behind a stale answer.
        /// </summary>
        public virtual void InvalidateCache() { }

        /// <summary>Avalonia's visual children. Empty off the Visual tree.</summary>
        internal static IEnumerable<AvaloniaObject> VisualChildrenOf(AvaloniaObject parent)
            => parent is Visual v ? v.GetVisualChildren().OfType<AvaloniaObject>()
                                          : Enumerable.Empty<AvaloniaObject>();

        /// <summary>
        /// Every window of the APP (minus our own dev-tools window): the
        /// children of the Application. Empty for anything else.
        /// </summary>
        internal static IReadOnlyList<AvaloniaObject> AppWindowsOf(AvaloniaObject element)
            => element is Avalonia.Application app
               && app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life
                ? life.Windows.Where(w => w is not DevToolsWindow)
                              .OfType<AvaloniaObject>().ToList()
                : Array.Empty<AvaloniaObject>();

        /// <summary>Parent of an app window: the Application (the topmost ancestor).</summary>
        internal static AvaloniaObject? AppParentOf(AvaloniaObject child)
            => child is Avalonia.Controls.Window w && w is not DevToolsWindow
                ? Avalonia.Application.Current : null;

        /// <summary>
        /// Content children: the logical children that are not Visuals,
        /// which the visual tree alone never reaches.
        /// </summary>
        internal static IEnumerable<AvaloniaObject> ContentChildrenOf(AvaloniaObject parent)
            => parent is ILogical l
                ? l.GetLogicalChildren().Where(x => x is not Visual)
                                        .OfType<AvaloniaObject>()
                : Enumerable.Empty<AvaloniaObject>();

        /// <summary>Content parent: the logical parent of a non-Visual logical node.</summary>
        internal static AvaloniaObject? ContentParentOf(AvaloniaObject child)
            => child is Visual || child is not ILogical l ? null : l.GetLogicalParent() as AvaloniaObject;

        /// <summary>
        /// The nearest Visual at or above this node: the element itself if it
        /// is a Visual, else the first Visual up its logical parent chain.
        /// </summary>
        internal static Visual? VisualAnchorOf(AvaloniaObject element)
        {
            if (element is Visual v) return v;
            // The element is not a Visual here, so the search starts at its logical parent. Null
            // when no Visual lies up the chain.
            ILogical? logical = element is ILogical logicalElement ? logicalElement.GetLogicalParent() : null;
            while (logical != null)
            {
                if (logical is Visual visual) return visual;
                logical = logical.GetLogicalParent();
            }
            return null;
        }

        /// <summary>
        /// Depth-first walk of the whole UI graph INCLUDING content children
        /// and app windows, so content outside the visual tree and the app
        /// windows themselves are all discoverable.
        /// </summary>
        internal static IEnumerable<AvaloniaObject> DescendantsWithContent(AvaloniaObject root)
        {
            // LIFO, so siblings come out in reverse push order; the result is not display order.
            var stack = new Stack<AvaloniaObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                // The walk is lazy, so tree changes during enumeration show up in what is yielded.
                AvaloniaObject element = stack.Pop();
                // The root itself is never yielded, only its descendants.
                if (!ReferenceEquals(element, root)) yield return element;
                // Our own DevTools marker panels are never part of the graph.
                IEnumerable<AvaloniaObject> kids = VisualChildrenOf(element)
                    .Concat(ContentChildrenOf(element));
                // Own marker panels are dropped along with their whole subtree, since their
                // children are never pushed.
                foreach (AvaloniaObject c in kids.Where(c => !McpInput.IsOwnMarker(c)))
                    stack.Push(c);
                // Only an Application yields windows, so app windows are reached only when the
                // walk starts at the Application.
                foreach (AvaloniaObject w in AppWindowsOf(element))
                    stack.Push(w);
            }
        }
    }

    /// <summary>VISUAL: the visual tree plus content and popup children.</summary>
    internal sealed class VisualStructure : TreeStructure
    {
        public override IReadOnlyList<ChildSlot> GetChildren(AvaloniaObject parent)
        {
            // Top level: the Application's children are the app windows.
            if (parent is Avalonia.Application app)
                return TreeStructure.AppWindowsOf(app)
                    .Select(w => (ChildSlot)new ElementSlot(w)).ToList();

            // Slot order is visual children, then content children, then popup children.
            var slots = TreeStructure.VisualChildrenOf(parent).Select(c => (ChildSlot)new ElementSlot(c)).ToList();
            // Plus the contents Avalonia parks OUTSIDE the visual tree.
            foreach (AvaloniaObject c in TreeStructure.ContentChildrenOf(parent))
                slots.Add(new ElementSlot(c));
            // Popup children (e.g. an open menu popup).
            foreach (AvaloniaObject c in PopupDiagnostics.SyntheticChildrenOf(parent))
                slots.Add(new ElementSlot(c));
            return slots;
        }

        /// <summary>
        /// Order matters: the popup owner wins over any visual parent, windows report the
        /// Application, and content parent is tried only when the visual step yields null.
        /// </summary>
        public override AvaloniaObject? GetParent(AvaloniaObject child)
            => PopupDiagnostics.SyntheticParentOf(child)          // popup ← owner
            ?? TreeStructure.AppParentOf(child)                   // window ← Application
            ?? (child is Visual v ? v.GetVisualParent() : null)   // visual parent
            ?? TreeStructure.ContentParentOf(child);              // content has no visual parent
    }

    /// <summary>
    /// LOGICAL: the logical tree, as Avalonia's own DevTools show it.
    /// </summary>
    internal sealed class LogicalStructure : TreeStructure
    {
        public override IReadOnlyList<ChildSlot> GetChildren(AvaloniaObject parent)
        {
            // Top level → app windows (see VisualStructure note).
            if (parent is not Avalonia.Application)
            {
                // A parent that is not ILogical has no children here.
                return parent is not ILogical l
                    ? new List<ChildSlot>()
                    : l.GetLogicalChildren().OfType<AvaloniaObject>()
                        .Select(c => (ChildSlot)new ElementSlot(c)).ToList();
            }
            // Own DevTools window is already excluded by AppWindowsOf.
            return TreeStructure.AppWindowsOf(parent)
                .Select(w => (ChildSlot)new ElementSlot(w)).ToList();
        }

        /// <summary>
        /// A window answers the Application first, before its logical parent is consulted.
        /// </summary>
        public override AvaloniaObject? GetParent(AvaloniaObject child)
            => TreeStructure.AppParentOf(child)                                 // window ← Application
                ?? (child is ILogical l ? l.GetLogicalParent() as AvaloniaObject : null);
    }

    /// <summary>
    /// VISUAL + hidden placeholders: visual children are listed only when
    /// shown (key, or with a key descendant); each run of children that are
    /// not shown becomes one blank slot. Content children follow as-is.
    /// </summary>
    internal sealed class KeyStructure : TreeStructure
    {
        /// <summary>
        /// Mutable struct, so every helper must take it by ref; a copy would add slots and runs to
        /// a copy that GetChildren never sees.
        /// </summary>
        private struct SlotBuilder
        {
            public List<AvaloniaObject>? hiddenRun;
            public List<ChildSlot> result;
        }

        /// <summary>
        /// Application children are not filtered by IsShown; every app window gets a slot.
        /// </summary>
        public override IReadOnlyList<ChildSlot> GetChildren(AvaloniaObject parent)
        {
            // Top level → app windows (see VisualStructure note).
            if (parent is Avalonia.Application)
            {
                return TreeStructure.AppWindowsOf(parent).Select(w => (ChildSlot)new ElementSlot(w)).ToList();
            }
            // Both fields are assigned before first use, as a struct local requires.
            SlotBuilder builder;
            builder.result = new List<ChildSlot>();
            builder.hiddenRun = null;
            foreach (AvaloniaObject c in TreeStructure.VisualChildrenOf(parent))
            {
                // Flushing before adding the shown child keeps the blank slot in its place.
                // Children A (hidden), B (shown), C, D (hidden) give [Hidden{A}, B, Hidden{C, D}].
                if (IsShown(c)) { FlushHiddenRun(ref builder); builder.result.Add(new ElementSlot(c)); }
                else (builder.hiddenRun ?? (builder.hiddenRun = new List<AvaloniaObject>())).Add(c);
            }
            // Without this final flush a trailing run of hidden children would be dropped.
            FlushHiddenRun(ref builder);
            foreach (AvaloniaObject c in TreeStructure.ContentChildrenOf(parent))
                builder.result.Add(new ElementSlot(c));
            return builder.result;
        }

        public override AvaloniaObject? GetParent(AvaloniaObject child)
            => TreeStructure.AppParentOf(child)
            ?? (child is Visual v ? v.GetVisualParent() : null)
            ?? TreeStructure.ContentParentOf(child);

        /// <summary>
        /// The only place the memo is emptied; call it between walks.
        /// </summary>
        public override void InvalidateCache() => _shownCache.Clear();

        /// <summary>
        /// Memo of "shown" answers: an element is shown when it is key or has
        /// a shown visual child.
        /// </summary>
        private readonly Dictionary<AvaloniaObject, bool> _shownCache = new();

        /// <summary>
        /// Shown means key or having a shown visual child; content children do not count.
        /// </summary>
        private bool IsShown(AvaloniaObject element)
        {
            // Answers persist until InvalidateCache, so a tree changed since the last walk can
            // return a stale answer.
            if (_shownCache.TryGetValue(element, out var cachedShown)) return cachedShown;
            bool shown = IsKey(element)
                || TreeStructure.VisualChildrenOf(element).Any(IsShown);
            _shownCache[element] = shown;
            return shown;
        }

        /// <summary>
        /// Keyness: top levels and the Application are always key, as are
        /// named elements, controls that are not template content, and
        /// elements with a locally set DataContext.
        /// </summary>
        internal static bool IsKey(AvaloniaObject element) =>
            element is Avalonia.Controls.TopLevel || element is Avalonia.Application
            || (element is StyledElement s && !string.IsNullOrEmpty(s.Name))
            || (element is Avalonia.Controls.Control c
                && c.TemplatedParent is null)     // template content is not key
            || (element is StyledElement e && e.IsSet(StyledElement.DataContextProperty));

        /// <summary>
        /// Flush the pending hidden run as one blank slot.
        /// </summary>
        private static void FlushHiddenRun(ref SlotBuilder builder)
        {
            if (builder.hiddenRun is { Count: > 0 })
                builder.result.Add(new HiddenSlot(builder.hiddenRun));
            // Nulling rather than clearing leaves the list passed to HiddenSlot untouched; the
            // next hidden child starts a new list.
            builder.hiddenRun = null;
        }
    }
}
