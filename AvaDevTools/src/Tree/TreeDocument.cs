using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace AvaDevTools.Tree;

/// <summary>
/// The tree as a flat, virtualizable sequence of lines built on the walker API. Structure follows
/// <see cref="Mode"/>; placeholders stand in for nodes the current mode hides and unfold on click.
/// Expansion/folding state is keyed by element and survives mode switches, Rebuild() and state snapshots.
/// </summary>
internal sealed class TreeDocument {
	private AvaloniaObject? _compactTarget;
	private TreeStructure _structure;
	private readonly Dictionary<AvaloniaObject, NodeState> _state = new();
	private readonly Dictionary<TreeLine, int> _lineIndex = new();
	private readonly Dictionary<AvaloniaObject, TreeLine> _elementLine = new();
	private bool _lineMapsDirty = true;
	private readonly HashSet<AvaloniaObject> _revealedHidden = new();
	private readonly HashSet<AvaloniaObject> _compactExtras = new();
	private readonly HashSet<AvaloniaObject> _compactHidden = new();
	private bool _compactKeepUserRoots = true;

	/// <summary>
	/// Direct edits to Lines do not mark the index maps dirty, so IndexOf and FindLine would go
	/// stale.
	/// </summary>
	public List<TreeLine> Lines { get; } = new();

	public TreeDocument(AvaloniaObject root, TreeStructureMode mode) {
		Root = root;
		Mode = mode;
		_structure = TreeStructure.For(mode);
		Rebuild();
	}

	public AvaloniaObject Root { get; private set; }
	public TreeStructureMode Mode { get; private set; }
	public TreeStructure Structure => _structure;

	/// <summary>Lines at [start, start + oldCount) were replaced with newCount new lines.</summary>
	public event Action<int, int, int>? Spliced;
	public event Action? Reset;

	public void SetMode(TreeStructureMode mode) {
		// The same mode is a no-op. A switch keeps all state, since state is keyed by element.
		if (mode == Mode) return;
		Mode = mode;
		_structure = TreeStructure.For(mode);
		Rebuild();
	}

	public void SetRoot(AvaloniaObject root) {
		Root = root;
		Rebuild();
	}

	/// <summary>Full rebuild: fresh structure cache, then the expansion state is re-applied top-down.</summary>
	public void Rebuild() {
		// A full rebuild leaves any compact view: its target, extras and hidden marks are cleared,
		// and HasCompactContext turns false.
		_compactTarget = null;
		_compactExtras.Clear();
		_compactHidden.Clear();
		// The cache is invalidated before the walk so slots reflect the current tree.
		_structure.InvalidateCache();
		Lines.Clear();
		AppendElement(Root, parentLine: null, depth: 0, Lines, forceAll: false);
		MarkLinesDirty();
		Reset?.Invoke();
	}

	public int IndexOf(TreeLine line) {
		EnsureLineMaps();
		return _lineIndex.TryGetValue(line, out var i) ? i : -1;
	}

	/// <summary>The element's own line — skips placeholders (which may also cover this element).</summary>
	public TreeLine? FindLine(AvaloniaObject element) {
		EnsureLineMaps();
		return _elementLine.TryGetValue(element, out var line) ? line : null;
	}

	// Line↔index and element→line maps are rebuilt lazily by a linear scan after the flat list changes.
	private void MarkLinesDirty() => _lineMapsDirty = true;

	private void EnsureLineMaps() {
		if (!_lineMapsDirty) return;
		_lineIndex.Clear();
		_elementLine.Clear();
		for (int i = 0; i < Lines.Count; i++) {
			var line = Lines[i];
			_lineIndex[line] = i;
			if (line.Kind == TreeLineKind.Element && line.Element is { } element)
				_elementLine[element] = line;
		}
		_lineMapsDirty = false;
	}

	/// <summary>Expand one element line in place. allDescendants recurses the whole subtree.</summary>
	public void Expand(TreeLine line, bool allDescendants = false) {
		if (line.Kind != TreeLineKind.Element || !line.HasChildren) return;
		// allDescendants re-expands an already open line so its whole subtree is rebuilt.
		if (line.IsExpanded && !allDescendants) return;
		int index = IndexOf(line);
		if (index < 0) return;
		// This is zero for a collapsed line; for an open one it covers the body and the closing
		// line.
		int oldCount = SubtreeEndIndex(index) - index;
		if (oldCount > 0) Lines.RemoveRange(index + 1, oldCount);
		var state = StateFor(line.Element);
		state.Expanded = true;
		// Clearing the children-fold makes the recursion show every child instead of the {N}
		// summary.
		if (allDescendants) state.ChildrenFolded = false;
		var children = new List<TreeLine>();
		AppendChildrenAndClosing(line, children, allDescendants);
		Lines.InsertRange(index + 1, children);
		line.IsExpanded = true;
		line.InvalidateSegments();
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, children.Count);
	}

	public void Collapse(TreeLine line) {
		if (line.Kind != TreeLineKind.Element || !line.IsExpanded) return;
		int index = IndexOf(line);
		if (index < 0) return;
		int oldCount = SubtreeEndIndex(index) - index;
		Lines.RemoveRange(index + 1, oldCount);
		line.IsExpanded = false;
		line.InvalidateSegments();
		// Only this line's mark is cleared. Descendants keep theirs, so re-expanding restores the
		// open subtree.
		StateFor(line.Element).Expanded = false;
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, 0);
	}

	/// <summary>Fold this line's children so re-expanding shows a single {N} summary instead of the full
	/// list — expanded while expandable (the same condition as FoldDescendantsKeepViews), closing tag kept.</summary>
	public void CollapseChildrenToPlaceholder(TreeLine line) {
		if (line.Kind != TreeLineKind.Element || !line.HasChildren) return;
		int index = IndexOf(line);
		if (index < 0) return;
		int oldCount = (line.IsExpanded ? SubtreeEndIndex(index) : index) - index;
		if (oldCount > 0) Lines.RemoveRange(index + 1, oldCount);
		var state = StateFor(line.Element);
		// Expanded together with ChildrenFolded makes AppendChildrenAndClosing emit one summary
		// placeholder before the closing line.
		state.Expanded = true;
		state.ChildrenFolded = true;
		var children = new List<TreeLine>();
		AppendChildrenAndClosing(line, children, forceAll: false);
		Lines.InsertRange(index + 1, children);
		line.IsExpanded = true;
		line.InvalidateSegments();
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, children.Count);
	}

	/// <summary>Recursive sibling of Collapse: fold the whole open subtree back. Unlike Collapse, expansion
	/// marks of everything below are forgotten too; the line itself stays expanded and shows its direct
	/// children again.</summary>
	public void CollapseAllDescendants(TreeLine line) {
		if (line.Kind != TreeLineKind.Element || !line.IsExpanded) return;
		int index = IndexOf(line);
		if (index < 0) return;
		int oldCount = SubtreeEndIndex(index) - index;
		Lines.RemoveRange(index + 1, oldCount);
		// ForgetDescendantState leaves the line's own entry alone; that entry is reset just below.
		ForgetDescendantState(line.Element);
		var state = StateFor(line.Element);
		state.Expanded = true;
		state.ChildrenFolded = false;
		var children = new List<TreeLine>();
		AppendChildrenAndClosing(line, children, forceAll: false);
		Lines.InsertRange(index + 1, children);
		// IsExpanded is already true here because of the guard above.
		line.InvalidateSegments();
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, children.Count);
	}

	/// <summary>Expand a placeholder: a plain one is replaced by one element line per covered root, each
	/// marked as revealed. A chain marks its roots and those of every chain after it expanded and replaces
	/// that whole run with the expansion of its first covered root. allDescendants recurses each root's
	/// full subtree.</summary>
	public void ExpandPlaceholder(TreeLine line, bool allDescendants = false) {
		if (line.Kind != TreeLineKind.Placeholder) return;
		int index = IndexOf(line);
		if (index < 0) return;
		if (line.IsChain) {
			// Expand the whole chain run — every consecutive chain along it — in one step.
			int end = index;
			if (end + 1 < Lines.Count && Lines[end + 1] is { Kind: TreeLineKind.Element } owned && owned.ParentLine == line.ParentLine)
				end = SubtreeEndIndex(end + 1);
			// The covered roots of this chain and every later one are marked expanded. That is
			// what makes the AppendElement call below open the path down again, instead of showing
			// the first root collapsed.
			foreach (var root in line.CoveredRoots)
				StateFor(root).Expanded = true;
			for (int i = index + 1; i <= end; i++) {
				if (Lines[i] is { Kind: TreeLineKind.Placeholder, IsChain: true } next) {
					foreach (var root in next.CoveredRoots)
						StateFor(root).Expanded = true;
				}
			}
			var appended = new List<TreeLine>();
			// Only the first covered root is appended. The rest of the run comes back through its
			// expanded descendants, rebuilt from state rather than reused.
			AppendElement(line.CoveredRoots[0], line.ParentLine, line.Depth, appended, allDescendants);
			int chainCount = end - index + 1;
			Lines.RemoveRange(index, chainCount);
			Lines.InsertRange(index, appended);
			MarkLinesDirty();
			Spliced?.Invoke(index, chainCount, appended.Count);
			return;
		}
		// The parent loses its children-fold so later rebuilds list its children individually.
		if (line.ParentLine?.Element is { } parentElement) {
			var state = StateFor(parentElement);
			state.Expanded = true;
			state.ChildrenFolded = false;
		}
		var expanded = new List<TreeLine>();
		foreach (var root in line.CoveredRoots) {
			_revealedHidden.Add(root);   // stays visible across mode switches and other placeholders' data refreshes
			AppendElement(root, line.ParentLine, line.Depth, expanded, allDescendants);
		}
		Lines.RemoveAt(index);
		Lines.InsertRange(index, expanded);
		MarkLinesDirty();
		Spliced?.Invoke(index, 1, expanded.Count);
	}

	/// <summary>Unfold one covered root out of a run: the run splits into [part]+line+[part].
	/// Returns the line of the element that was unfolded.</summary>
	public TreeLine? SplitPlaceholder(TreeLine line, AvaloniaObject root) {
		if (line.Kind != TreeLineKind.Placeholder) return null;
		int rootIndex = line.CoveredRoots.ToList().IndexOf(root);
		if (rootIndex < 0) return null;
		int index = IndexOf(line);
		if (index < 0) return null;
		_revealedHidden.Add(root);
		if (line.ParentLine?.Element is { } parentElement)
			StateFor(parentElement).ChildrenFolded = false;
		var result = new List<TreeLine>();
		// For example, covered [A, B, C, D] with root C gives placeholder [A, B], then C's line
		// with any stored expansion, then placeholder [D].
		var before = line.CoveredRoots.Take(rootIndex).ToList();
		var after = line.CoveredRoots.Skip(rootIndex + 1).ToList();
		if (before.Count > 0) result.Add(MakePlaceholder(before, line.ParentLine, line.Depth));
		var unfolded = AppendElement(root, line.ParentLine, line.Depth, result, forceAll: false);
		if (after.Count > 0) result.Add(MakePlaceholder(after, line.ParentLine, line.Depth));
		Lines.RemoveAt(index);
		Lines.InsertRange(index, result);
		MarkLinesDirty();
		Spliced?.Invoke(index, 1, result.Count);
		return unfolded;
	}

	/// <summary>Bring an expanded node's lines in sync after its child list changed (the Explorer's
	/// "pull new nodes"): inserts/removes only the affected region and reports whether anything changed.
	/// Recognized children keep their expansion state. Folded children-folds get their {N} summary
	/// refreshed as a single line.</summary>
	public bool ResyncChildren(TreeLine line) {
		if (line.Kind != TreeLineKind.Element || line.Element is not { } element) return false;
		int index = IndexOf(line);
		if (index < 0) return false;
		var slots = GetEffectiveSlots(element);
		bool hasChildren = slots.Count > 0;
		long now = Environment.TickCount64;
		// A collapsed line has no body lines, so any insertion goes at index + 1 with nothing
		// removed.
		if (!line.IsExpanded) {
			// Expanded marks survive folding: a node folded under a collapsed parent shows its state on
			// re-entry without losing it.
			bool hasOpenState = hasChildren && _state.TryGetValue(element, out var openState) && openState.Expanded;
			if (line.HasChildren == hasChildren && !hasOpenState) return false;
			line.HasChildren = hasChildren;
			line.InvalidateSegments();
			line.FlashTick = now;
			if (hasOpenState) {
				var replacement = new List<TreeLine>();
				AppendChildrenAndClosing(line, replacement, forceAll: false, slots);
				Lines.InsertRange(index + 1, replacement);
				line.IsExpanded = true;
				MarkLinesDirty();
				Spliced?.Invoke(index + 1, 0, replacement.Count);
			}
			else {
				// A zero-length splice at the line itself tells listeners to redraw it after
				// HasChildren or the flash changed.
				Spliced?.Invoke(index, 0, 0);
			}
			return true;
		}
		int end = SubtreeEndIndex(index);
		if (!hasChildren) {
			// Children removed while expanded: drop the whole body + closing tag, back to a leaf.
			int oldEmpty = end - index;
			if (oldEmpty > 0) Lines.RemoveRange(index + 1, oldEmpty);
			// The Expanded mark is left in place, so when children come back the collapsed branch
			// above reopens the line.
			line.IsExpanded = false;
			line.HasChildren = false;
			line.InvalidateSegments();
			line.FlashTick = now;
			MarkLinesDirty();
			Spliced?.Invoke(index + 1, oldEmpty, 0);
			return true;
		}
		line.HasChildren = true;
		// A children-folded node refreshes its summary (placeholder + closing line) when its covered set changed.
		if (_state.TryGetValue(element, out var st) && st.ChildrenFolded) {
			var flattened = FlattenSlots(element);
			// A body of exactly a placeholder plus the closing line, covering the same roots,
			// means nothing changed, and no flash is set.
			if (end - index >= 2 && Lines[index + 1] is { Kind: TreeLineKind.Placeholder } ph
			    && ph.ParentLine == line && ph.CoveredRoots.SequenceEqual(flattened))
				return false;
			var placeholder = MakePlaceholder(flattened, line, line.Depth + 1);
			placeholder.FlashTick = now;
			// The existing closing line is reused when present; a new one is made only if the body
			// lacks it.
			var closing = (end > index && Lines[end].Kind == TreeLineKind.Closing)
				? Lines[end] : TreeLine.ForClosing(element, line, line.Depth);
			int oldCountF = end - index;
			Lines.RemoveRange(index + 1, oldCountF);
			Lines.InsertRange(index + 1, new[] { placeholder, closing });
			MarkLinesDirty();
			Spliced?.Invoke(index + 1, oldCountF, 2);
			return true;
		}

		// The old body is split into runs: an element line with its subtree, a chain with the
		// element line it owns, or a single plain placeholder. The dictionaries map keys back to
		// run numbers.
		var oldRuns = new List<(TreeLine Line, int Start, int End)>();
		var elementRun = new Dictionary<AvaloniaObject, int>();
		var coveredRun = new Dictionary<AvaloniaObject, int>();   // covered root → run
		for (int i = index + 1; i < end;) {
			var child = Lines[i];
			if (child.ParentLine != line || child.Kind == TreeLineKind.Closing) { i++; continue; }
			int runEnd;
			if (child.Kind == TreeLineKind.Element) {
				runEnd = SubtreeEndIndex(i);
				elementRun[child.Element!] = oldRuns.Count;
			}
			else if (child.IsChain) {
				// A chain owns the element line directly after it; the pair is matched by the chain's
				// first covered root.
				runEnd = i;
				if (i + 1 < end && Lines[i + 1] is { Kind: TreeLineKind.Element } next && next.ParentLine == line)
					runEnd = SubtreeEndIndex(i + 1);
				// Only the chain's first covered root is a key here.
				coveredRun[child.CoveredRoots[0]] = oldRuns.Count;
			}
			else {
				runEnd = i;
				foreach (var root in child.CoveredRoots) coveredRun[root] = oldRuns.Count;
			}
			oldRuns.Add((child, i, runEnd));
			i = runEnd + 1;
		}

		var rebuilt = new List<TreeLine>();
		var handled = new HashSet<int>();
		bool changed = false;
		int pendingRun = -1;
		List<AvaloniaObject>? pendingRoots = null;

		// Consecutive children that sat in the same old placeholder gather into one group. If the
		// group is identical to the old placeholder, the old line is kept; any difference yields a
		// new flashing placeholder.
		void FlushPending() {
			if (pendingRoots is { Count: > 0 } && pendingRun >= 0) {
				var old = oldRuns[pendingRun].Line;
				if (old.CoveredRoots.SequenceEqual(pendingRoots))
					rebuilt.Add(old);
				else {
					var placeholder = MakePlaceholder(pendingRoots, line, line.Depth + 1);
					placeholder.FlashTick = now;
					rebuilt.Add(placeholder);
					changed = true;
				}
			}
			pendingRun = -1;
			pendingRoots = null;
		}

		foreach (var slot in slots) {
			switch (slot) {
				case ElementSlot(var child) when elementRun.TryGetValue(child, out int found):
					FlushPending();
					for (int i = oldRuns[found].Start; i <= oldRuns[found].End; i++) rebuilt.Add(Lines[i]);
					handled.Add(found);
					break;
				// A child that an old placeholder covered stays folded, even when the structure
				// now shows it as an element slot.
				case ElementSlot(var child) when coveredRun.TryGetValue(child, out int found):
					// A chain run is reused whole, never merged into a placeholder.
					if (oldRuns[found].Line.IsChain) {
						FlushPending();
						for (int i = oldRuns[found].Start; i <= oldRuns[found].End; i++) rebuilt.Add(Lines[i]);
						handled.Add(found);
						break;
					}
					// For example, an old placeholder over [A, B, C] with new slots A, X, C gives
					// placeholder [A], a new line X and placeholder [C]. X ends the first group,
					// and C starts a second one.
					if (pendingRun != found) {
						FlushPending();
						pendingRun = found;
						pendingRoots = new List<AvaloniaObject>();
						handled.Add(found);
					}
					pendingRoots!.Add(child);
					break;
				case ElementSlot(var child):
					FlushPending();
					AppendElement(child, line, line.Depth + 1, rebuilt, false).FlashTick = now;
					changed = true;
					break;
				case HiddenSlot(var roots):
					FlushPending();
					// Reuse a cached placeholder whose element set is identical (its {N} is current).
					int reuse = -1;
					// Any unhandled plain placeholder with the same roots in the same order is
					// reused, wherever it sat in the old body.
					for (int i = 0; i < oldRuns.Count; i++) {
						if (!handled.Contains(i) && oldRuns[i].Line is { Kind: TreeLineKind.Placeholder, IsChain: false } ph
						    && ph.CoveredRoots.SequenceEqual(roots)) { reuse = i; break; }
					}
					if (reuse >= 0) { rebuilt.Add(oldRuns[reuse].Line); handled.Add(reuse); break; }
					var rebuiltPlaceholder = MakePlaceholder(roots, line, line.Depth + 1);
					rebuiltPlaceholder.FlashTick = now;
					rebuilt.Add(rebuiltPlaceholder);
					changed = true;
					break;
			}
		}
		FlushPending();
		// An old run that no slot claimed means a line was dropped.
		bool removedOldLine = handled.Count < oldRuns.Count;
		// Unchanged only if every line of the old body is reused in the same order.
		bool identical = !changed && !removedOldLine && rebuilt.Count == end - index - 1;
		if (identical) {
			for (int i = 0; i < rebuilt.Count; i++) {
				if (rebuilt[i] != Lines[index + 1 + i]) { identical = false; break; }
			}
		}
		if (identical) return false;
		// Added lines carry their own flash; only removals and pure reorders mark the parent.
		if (removedOldLine || !changed) {
			// Removals and pure reorders flash the parent line itself.
			line.FlashTick = now;
		}
		var tail = (end > index && Lines[end].Kind == TreeLineKind.Closing)
			? Lines[end] : TreeLine.ForClosing(element, line, line.Depth);
		rebuilt.Add(tail);
		int oldCount = end - index;
		Lines.RemoveRange(index + 1, oldCount);
		Lines.InsertRange(index + 1, rebuilt);
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, rebuilt.Count);
		return true;
	}

	/// <summary>Restart the flash of a line still in the document and announce it as a same-count splice.
	/// Returns false when the line is no longer in the document.</summary>
	public bool FlashLine(TreeLine line) {
		int index = IndexOf(line);
		if (index < 0) return false;
		line.FlashTick = Environment.TickCount64;
		Spliced?.Invoke(index, 0, 0);
		return true;
	}

	/// <summary>The nearest line of the element itself or one of its ancestors, searching at most 128 levels up.</summary>
	public TreeLine? NearestLinedAncestor(AvaloniaObject element) {
		AvaloniaObject? current = element;
		for (int step = 0; current != null && step < 128; step++) {
			if (FindLine(current) is { } ancestorLine) return ancestorLine;
			current = _structure.GetParent(current);
		}
		return null;
	}

	/// <summary>Expand the path from the root down to the element, splitting placeholders that cover it on
	/// the way. Returns the element's line, or null when it is not reachable from the root.</summary>
	public TreeLine? Reveal(AvaloniaObject element) {
		var path = new List<AvaloniaObject> { element };
		AvaloniaObject? current = element;
		// Parents are climbed until Root. When the parent chain ends before reaching Root, the
		// element is unreachable and the result is null.
		while (current != Root) {
			current = _structure.GetParent(current);
			if (current == null) return null;
			path.Add(current);
		}
		path.Reverse();
		if (Lines.Count == 0 || Lines[0].Element != Root) return null;
		var line = Lines[0];
		for (int i = 1; i < path.Count; i++) {
			var step = path[i];
			// A children-folded node expands to its {N} summary, which the placeholder lookup
			// below then splits.
			if (!line.IsExpanded && line.HasChildren) Expand(line);
			var next = FindDirectChildLine(line, step);
			if (next == null) {
				var placeholder = FindChildPlaceholderCovering(line, step);
				if (placeholder == null) return null;
				// Splitting also clears the parent's children-fold and marks the step revealed, so
				// it survives rebuilds.
				next = SplitPlaceholder(placeholder, step);
				if (next == null) return null;
			}
			line = next;
		}
		return line;
	}

	/// <summary>Show only the path from the root to the target: the root, the target, its templated parents,
	/// explicitly materialized elements and (optionally) user types keep lines; the runs between them fold
	/// into chain placeholders. Returns the target's line.</summary>
	public TreeLine? RevealCompact(AvaloniaObject target, bool keepUserRoots = true) {
		_compactTarget = target;
		_compactKeepUserRoots = keepUserRoots;
		_compactExtras.Clear();
		_compactHidden.Clear();
		return RevealCompactCore();
	}

	public bool HasCompactContext => _compactTarget is not null;

	/// <summary>One step from the element: its parent (ancestor), or its first child that has a line, else
	/// its first child. The flag tells whether the element stepped to still lacks a line.</summary>
	public (AvaloniaObject? Target, bool Reveals) ResolveStep(AvaloniaObject element, bool ancestor) {
		if (ancestor) {
			if (element == Root) return (null, false);
			var parent = _structure.GetParent(element);
			return (parent, parent != null && FindLine(parent) == null);
		}
		AvaloniaObject? first = null;
		foreach (var child in FlattenSlots(element)) {
			first ??= child;
			if (FindLine(child) != null) return (child, false);
		}
		return (first, first != null);
	}

	/// <summary>Give an element on the compact path a line of its own and rebuild the compact view.</summary>
	public TreeLine? MaterializeInCompact(AvaloniaObject element) {
		if (_compactTarget is null) return null;
		_compactExtras.Add(element);
		_compactHidden.Remove(element);
		return RevealCompactCore() != null ? FindLine(element) : null;
	}

	private TreeLine? RevealCompactCore() {
		var target = _compactTarget!;
		bool keepUserRoots = _compactKeepUserRoots;
		var path = new List<AvaloniaObject> { target };
		AvaloniaObject? current = target;
		while (current != Root) {
			current = _structure.GetParent(current);
			if (current == null) return null;
			path.Add(current);
		}
		path.Reverse();
		var templatedParents = new HashSet<AvaloniaObject>();
		for (var owner = (target as StyledElement)?.TemplatedParent; owner != null; owner = (owner as StyledElement)?.TemplatedParent)
			templatedParents.Add(owner);
		var kept = new List<int>();
		for (int i = 0; i < path.Count; i++) {
			var node = path[i];
			// path[0] is Root and the last entry is the target. Both always get lines, even when
			// marked hidden.
			bool isEnd = i == 0 || i == path.Count - 1;
			// && binds before ||, so keepUserRoots only gates the user-type test.
			bool keep = templatedParents.Contains(node) || _compactExtras.Contains(node) || keepUserRoots && IsUserType(node);
			if (isEnd || keep && !_compactHidden.Contains(node)) kept.Add(i);
		}
		_structure.InvalidateCache();
		Lines.Clear();
		TreeLine? parentLine = null;
		var keptLines = new List<TreeLine>();
		// Line depth is the position among kept nodes, not the tree depth. For example, path Root,
		// a, b, c, T with kept indices 0, 2, 4 gives Root at 0, chain [a] at 1, b at 1, chain [c]
		// at 2 and T at 2, followed by closings for b and Root.
		for (int depth = 0; depth < kept.Count; depth++) {
			var node = path[kept[depth]];
			var line = TreeLine.ForElement(node, parentLine, depth);
			line.HasChildren = GetEffectiveSlots(node).Count > 0;
			Lines.Add(line);
			keptLines.Add(line);
			if (depth < kept.Count - 1) {
				line.IsExpanded = true;
				StateFor(node).Expanded = true;
				int start = kept[depth] + 1;
				int count = kept[depth + 1] - start;
				if (count > 0) {
					var between = path.GetRange(start, count);
					// Skipped nodes lose any stored expansion or children-fold mark before they
					// are folded into the chain.
					foreach (var skipped in between) _state.Remove(skipped);
					var chain = TreeLine.ForPlaceholder(between, line, depth + 1, between.Count);
					chain.IsChain = true;
					chain.ChainNext = path[kept[depth + 1]];
					Lines.Add(chain);
				}
			}
			else {
				// The target's state is dropped so it shows as a collapsed line with no body.
				_state.Remove(node);
			}
			parentLine = line;
		}
		// Closing lines are added only for kept lines that were opened, deepest first; the target
		// gets none.
		for (int depth = kept.Count - 2; depth >= 0; depth--)
			Lines.Add(TreeLine.ForClosing(keptLines[depth].Element!, keptLines[depth], depth));
		MarkLinesDirty();
		// The compact layout replaces the whole list, so listeners get Reset rather than a splice.
		Reset?.Invoke();
		return keptLines[keptLines.Count - 1];
	}

	/// <summary>Hide one element line: it merges with adjacent sibling placeholders into one placeholder.
	/// In a compact view, an element on the compact path folds into its chain instead.</summary>
	public TreeLine? HideElement(TreeLine line) {
		if (line.Kind != TreeLineKind.Element || line.Element is not { } element) return null;
		// The root and the compact target always keep their lines.
		if (element == Root || element == _compactTarget) return null;
		// On the compact path, hiding becomes a compact-view mark. The view is rebuilt, and the
		// chain now covering the element is returned.
		if (_compactTarget is not null && IsOnCompactPath(element)) {
			_compactExtras.Remove(element);
			_compactHidden.Add(element);
			return RevealCompactCore() is not null
				? Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Placeholder
				    && l.IsChain && l.CoveredRoots.Contains(element))
				: null;
		}
		int index = IndexOf(line);
		if (index < 0 || line.ParentLine == null) return null;
		int end = SubtreeEndIndex(index);
		int start = index;
		var roots = new List<AvaloniaObject>();
		// Adjacent plain placeholders under the same parent merge, but chains never do. For
		// example, [A, B], X, [C] become one placeholder over A, B, X, C.
		if (index > 0 && Lines[index - 1] is { Kind: TreeLineKind.Placeholder, IsChain: false } before
		    && before.ParentLine == line.ParentLine) {
			start = index - 1;
			roots.AddRange(before.CoveredRoots);
		}
		roots.Add(element);
		int finish = end;
		if (end + 1 < Lines.Count && Lines[end + 1] is { Kind: TreeLineKind.Placeholder, IsChain: false } after
		    && after.ParentLine == line.ParentLine) {
			finish = end + 1;
			roots.AddRange(after.CoveredRoots);
		}
		// Dropping the revealed mark lets a structure-hidden element fall back into its hidden run
		// on the next rebuild.
		_revealedHidden.Remove(element);
		_state.Remove(element);
		var placeholder = MakePlaceholder(roots, line.ParentLine, line.Depth);
		// The count spans the left placeholder, the element with its whole subtree, and the right
		// placeholder.
		int count = finish - start + 1;
		Lines.RemoveRange(start, count);
		Lines.Insert(start, placeholder);
		MarkLinesDirty();
		Spliced?.Invoke(start, count, 1);
		return placeholder;
	}

	private bool IsOnCompactPath(AvaloniaObject element) {
		for (var current = _compactTarget; current is not null; current = _structure.GetParent(current)) {
			if (current == element) return true;
			if (current == Root) break;
		}
		return false;
	}

	/// <summary>Fold every descendant of the element line into placeholders, but keep the app-authored
	/// elements visible together with the chains leading to them.</summary>
	public void FoldDescendantsKeepViews(TreeLine line) {
		FoldDescendantsWhere(line, IsUserType);
	}

	/// <summary>FoldDescendantsKeepViews' core with the anchor predicate injected
	/// (the Explorer hands in its user-kept filter).</summary>
	public void FoldDescendantsWhere(TreeLine line, Func<AvaloniaObject, bool> isAnchor) {
		if (line.Kind != TreeLineKind.Element || !line.HasChildren) return;
		int index = IndexOf(line);
		if (index < 0) return;
		int end = line.IsExpanded ? SubtreeEndIndex(index) : index;
		int oldCount = end - index;
		if (oldCount > 0) Lines.RemoveRange(index + 1, oldCount);
		ForgetDescendantState(line.Element);
		var state = StateFor(line.Element!);
		state.Expanded = true;
		state.ChildrenFolded = false;
		// One memo serves the whole fold, so each subtree's anchor test runs once, however often
		// the chains and the recursion ask.
		var memo = new Dictionary<AvaloniaObject, bool>();
		var output = new List<TreeLine>();
		BuildAnchorSkeleton(line, output, memo, isAnchor);
		output.Add(TreeLine.ForClosing(line.Element!, line, line.Depth));
		Lines.InsertRange(index + 1, output);
		line.IsExpanded = true;
		line.InvalidateSegments();
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, output.Count);
	}

	/// <summary>Walk slots: foreign subtree (no anchor) accumulates into one placeholder; an anchor emits
	/// its one-element links (single-branch chain placeholders), expands, and recurses visually,
	/// splitting only at multi-branch points (nearest anchors without duplication).</summary>
	private void BuildAnchorSkeleton(
		TreeLine parent, List<TreeLine> output, Dictionary<AvaloniaObject, bool> memo,
		Func<AvaloniaObject, bool> isAnchor) {
		List<AvaloniaObject>? run = null;
		void Flush() {
			if (run != null && run.Count > 0)
				output.Add(TreeLine.ForPlaceholder(run, parent, parent.Depth + 1, CountNodes(run)));
			run = null;
		}
		foreach (var child in FlattenSlots(parent.Element!)) {
			if (!SubtreeHasAnchor(child, memo, isAnchor)) {
				(run ??= new List<AvaloniaObject>()).Add(child);
				continue;
			}
			Flush();
			// Follow the link while exactly one child leads to an anchor; a branch point or an anchor stops it.
			var chain = new List<AvaloniaObject>();
			var current = child;
			// The walk stops at an anchor, or at a node with zero or several children leading to
			// anchors; that node gets its own line.
			while (!isAnchor(current)) {
				var next = FlattenSlots(current).Where(k => SubtreeHasAnchor(k, memo, isAnchor)).ToList();
				if (next.Count != 1) break;
				chain.Add(current);
				current = next[0];
			}
			if (chain.Count > 0) {
				// A chain's count is its number of links, not the nodes beneath them.
				var chained = TreeLine.ForPlaceholder(chain, parent, parent.Depth + 1, chain.Count);
				chained.IsChain = true;
				chained.ChainNext = current;
				output.Add(chained);
			}
			var anchorLine = TreeLine.ForElement(current, parent, parent.Depth + 1);
			anchorLine.HasChildren = GetEffectiveSlots(current).Count > 0;
			output.Add(anchorLine);
			// An anchor with no anchors below it stays collapsed, with no closing line.
			if (FlattenSlots(current).Any(k => SubtreeHasAnchor(k, memo, isAnchor))) {
				anchorLine.IsExpanded = true;
				StateFor(current).Expanded = true;
				BuildAnchorSkeleton(anchorLine, output, memo, isAnchor);
				output.Add(TreeLine.ForClosing(current, anchorLine, anchorLine.Depth));
			}
		}
		Flush();
	}

	private List<AvaloniaObject> FlattenSlots(AvaloniaObject element)
		=> GetEffectiveSlots(element).SelectMany(s => s switch {
			ElementSlot(var child) => new[] { child },
			HiddenSlot(var roots) => roots,
			_ => Array.Empty<AvaloniaObject>()
		}).ToList();

	private bool SubtreeHasAnchor(
		AvaloniaObject element, Dictionary<AvaloniaObject, bool> memo, Func<AvaloniaObject, bool> isAnchor) {
		if (memo.TryGetValue(element, out bool known)) return known;
		bool result = isAnchor(element) || FlattenSlots(element).Any(c => SubtreeHasAnchor(c, memo, isAnchor));
		memo[element] = result;
		return result;
	}

	/// <summary>Heuristic user/app type (vs Avalonia framework) — decides which nodes are worth inspecting.</summary>
	internal static bool IsUserType(AvaloniaObject element) {
		var assembly = element.GetType().Assembly;
		// This is an ordinal, case-sensitive prefix test on the assembly's simple name; a missing
		// name counts as user code.
		return !(assembly.GetName().Name ?? "").StartsWith("Avalonia", StringComparison.Ordinal);
	}

	/// <summary>Navigation: reveal the element (partial expansion — siblings it must pass fold into
	/// placeholders), then clean-sweep the whole path: every sibling on the chain from the root down
	/// folds into placeholders around the list's own expanded entry, so only one expansion per level
	/// stays open.</summary>
	public TreeLine? FocusOn(AvaloniaObject element) {
		var deepest = Reveal(element);
		if (deepest == null) return null;
		var current = deepest;
		// Working bottom-up, each level folds everything except the line on the path, which keeps
		// its subtree.
		while (current.ParentLine is { } parentLine) {
			FoldSiblingsIntoPlaceholders(parentLine, current);
			current = parentLine;
		}
		return FindLine(element);
	}

	internal int StateCountForTest => _state.Count;

	/// <summary>Drop expansion state and revealed marks of elements no longer reachable from the root
	/// (unless spared). Gives up when 100,000 or more nodes are reachable. Returns the number of state
	/// entries removed.</summary>
	internal int PruneUnreachableState(Func<AvaloniaObject, bool> spare) {
		if (_state.Count == 0 && _revealedHidden.Count == 0) return 0;
		var reachable = new HashSet<AvaloniaObject>();
		var stack = new Stack<AvaloniaObject>();
		stack.Push(Root);
		// The walk stops once 100,000 nodes are reached, and in that case nothing is pruned.
		while (stack.Count > 0 && reachable.Count < 100_000) {
			var node = stack.Pop();
			if (!reachable.Add(node)) continue;
			foreach (var child in FlattenSlots(node)) stack.Push(child);
		}
		if (reachable.Count >= 100_000) return 0;
		int removed = 0;
		foreach (var key in _state.Keys.Where(k => !reachable.Contains(k) && !spare(k)).ToList()) {
			_state.Remove(key);
			removed++;
		}
		// Revealed marks are pruned by the same rule but are not counted in the result.
		_revealedHidden.RemoveWhere(k => !reachable.Contains(k) && !spare(k));
		return removed;
	}

	/// <summary>
	/// NodeState is mutable, so entries are copied; later expansion changes leave the snapshot
	/// untouched.
	/// </summary>
	public object CaptureState() => (_state
		.ToDictionary(kv => kv.Key, kv => new NodeState { Expanded = kv.Value.Expanded, ChildrenFolded = kv.Value.ChildrenFolded }),
		new HashSet<AvaloniaObject>(_revealedHidden));

	public void RestoreState(object snapshot) {
		// A snapshot not produced by CaptureState fails this cast with InvalidCastException.
		var (state, revealed) = ((Dictionary<AvaloniaObject, NodeState>, HashSet<AvaloniaObject>))snapshot;
		_state.Clear();
		// Copying again lets the same snapshot be restored more than once.
		foreach (var kv in state) _state[kv.Key] = new NodeState { Expanded = kv.Value.Expanded, ChildrenFolded = kv.Value.ChildrenFolded };
		_revealedHidden.Clear();
		_revealedHidden.UnionWith(revealed);
		// Rebuild also drops any compact view.
		Rebuild();
	}

	public TreeLine? FirstChildLine(TreeLine line) {
		if (line.Kind != TreeLineKind.Element || !line.IsExpanded) return null;
		int index = IndexOf(line);
		// The element check excludes the line's own closing line, which directly follows an open
		// line that has no body.
		return index >= 0 && index + 1 < Lines.Count && Lines[index + 1].Element != line.Element
			? Lines[index + 1] : null;
	}

	public IReadOnlyList<TreeLine> DirectChildLines(TreeLine line) {
		var result = new List<TreeLine>();
		int index = IndexOf(line);
		if (index < 0 || line.Kind != TreeLineKind.Element || !line.IsExpanded) return result;
		int end = SubtreeEndIndex(index);
		for (int i = index + 1; i < end; i++) {
			if (Lines[i].ParentLine == line && Lines[i].Kind != TreeLineKind.Closing) {
				result.Add(Lines[i]);
				// Jumps over the child's subtree so only direct children are collected.
				i = SubtreeEndIndex(i);
			}
		}
		return result;
	}

	/// <summary>Movement among the visible direct children of the same parent;
	/// null at a boundary so parent transition, root and disabled states stay navigation policy.</summary>
	public TreeLine? SiblingLine(TreeLine line, int direction) {
		var parent = line.ParentLine;
		if (parent is null) return null;
		var siblings = DirectChildLines(parent);
		int index = siblings.ToList().IndexOf(line);
		if (index < 0) return null;
		int target = index + direction;
		return target < 0 || target >= siblings.Count ? null : siblings[target];
	}

	public static string PathOf(TreeLine line) {
		var parts = new List<string>();
		for (TreeLine? l = line; l != null; l = l.ParentLine) {
			// Placeholder lines show as "[…]"; a styled element with a name appends "#" and that
			// name.
			if (l.Kind == TreeLineKind.Placeholder) { parts.Add("[…]"); continue; }
			string name = l.Element!.GetType().Name;
			if (l.Element is StyledElement { Name.Length: > 0 } styled) name = name + "#" + styled.Name;
			parts.Add(name);
		}
		parts.Reverse();
		return string.Join(" > ", parts);
	}

	/// <summary>
	/// Returns the index of an expanded element line's closing line. It returns the index itself
	/// for a collapsed or non-element line, or when no closing line follows.
	/// </summary>
	public int SubtreeEndIndex(int index) {
		var line = Lines[index];
		if (line.Kind != TreeLineKind.Element || !line.IsExpanded) return index;
		// The first closing line for the same element wins.
		for (int i = index + 1; i < Lines.Count; i++)
			if (Lines[i].Kind == TreeLineKind.Closing && Lines[i].Element == line.Element) return i;
		return index;
	}

	private TreeLine AppendElement(
		AvaloniaObject element, TreeLine? parentLine, int depth, List<TreeLine> output, bool forceAll) {
		var slots = GetEffectiveSlots(element);
		var line = TreeLine.ForElement(element, parentLine, depth);
		line.HasChildren = slots.Count > 0;
		output.Add(line);
		// With no stored state, only the depth-0 line opens by default. A stored state wins in
		// both directions, so a root the user collapsed stays collapsed.
		if (!line.HasChildren || !(forceAll || (_state.TryGetValue(element, out var state)
		    ? state.Expanded : depth == 0))) return line;
		line.IsExpanded = true;
		// forceAll records the expansion so later rebuilds keep the subtree open.
		if (forceAll) StateFor(element).Expanded = true;
		AppendChildrenAndClosing(line, output, forceAll, slots);
		return line;
	}

	private void AppendChildrenAndClosing(
		TreeLine line, List<TreeLine> output, bool forceAll, IReadOnlyList<ChildSlot>? slots = null) {
		var element = line.Element!;
		slots ??= GetEffectiveSlots(element);
		// forceAll bypasses a children-fold, so an all-descendants expansion never stops at a {N}
		// summary.
		if (!forceAll && _state.TryGetValue(element, out var state) && state.ChildrenFolded) {
			var everything = slots.SelectMany(s => s switch {
				ElementSlot(var child) => new[] { child },
				HiddenSlot(var roots) => roots,
				_ => Array.Empty<AvaloniaObject>()
			}).ToList();
			output.Add(MakePlaceholder(everything, line, line.Depth + 1));
		} else {
			foreach (var slot in slots) {
				switch (slot) {
					case ElementSlot(var child):
						AppendElement(child, line, line.Depth + 1, output, forceAll);
						break;
					case HiddenSlot(var roots):
						output.Add(MakePlaceholder(roots, line, line.Depth + 1));
						break;
				}
			}
		}
		output.Add(TreeLine.ForClosing(element, line, line.Depth));
	}

	/// <summary>The structure's children of the element, with hidden runs split around roots the user revealed.</summary>
	private IReadOnlyList<ChildSlot> GetEffectiveSlots(AvaloniaObject element) {
		var slots = _structure.GetChildren(element);
		// Without revealed roots or hidden slots, the structure's list is returned as is.
		if (_revealedHidden.Count == 0 || slots.All(s => s is not HiddenSlot)) return slots;
		var effective = new List<ChildSlot>();
		foreach (var slot in slots) {
			// Revealed roots become element slots of their own; the rest of a hidden run stays in
			// placeholders around them.
			if (slot is not HiddenSlot(var roots) || !roots.Any(_revealedHidden.Contains))
				effective.Add(slot);
			else {
				List<AvaloniaObject>? run = null;
				foreach (var root in roots) {
					if (_revealedHidden.Contains(root)) {
						// For example, hidden [A, B, C, D] with B revealed becomes hidden [A],
						// element B, hidden [C, D].
						if (run is { Count: > 0 }) effective.Add(new HiddenSlot(run));
						run = null;
						effective.Add(new ElementSlot(root));
					}
					else (run ??= new()).Add(root);
				}
				if (run is { Count: > 0 }) effective.Add(new HiddenSlot(run));
			}
		}
		return effective;
	}

	/// <summary>Fold every direct child of the parent except keep (which stays with its subtree) into placeholders.</summary>
	private void FoldSiblingsIntoPlaceholders(TreeLine parent, TreeLine keep) {
		int index = IndexOf(parent);
		if (index < 0 || !parent.IsExpanded) return;
		int end = SubtreeEndIndex(index);
		var region = new List<TreeLine>();
		List<AvaloniaObject>? run = null;
		void Flush() {
			if (run != null && run.Count > 0)
				region.Add(MakePlaceholder(run, parent, parent.Depth + 1));
			run = null;
		}
		for (int i = index + 1; i < end; i++) {
			var child = Lines[i];
			if (child.ParentLine != parent || child.Kind == TreeLineKind.Closing) continue;
			int childEnd = SubtreeEndIndex(i);
			if (child == keep) {
				Flush();
				for (int j = i; j <= childEnd; j++) region.Add(Lines[j]);
			}
			else {
				run ??= new List<AvaloniaObject>();
				// Existing placeholders, chains included, merge their covered roots into the
				// surrounding run.
				if (child.Kind == TreeLineKind.Placeholder) run.AddRange(child.CoveredRoots);
				else run.Add(child.Element!);
			}
			i = childEnd;
		}
		Flush();
		// The parent's closing line stays; only the body before it is replaced.
		int oldCount = end - index - 1;
		Lines.RemoveRange(index + 1, oldCount);
		Lines.InsertRange(index + 1, region);
		MarkLinesDirty();
		Spliced?.Invoke(index + 1, oldCount, region.Count);
	}

	private TreeLine? FindDirectChildLine(TreeLine parent, AvaloniaObject element) {
		int index = IndexOf(parent);
		if (index < 0) return null;
		int end = SubtreeEndIndex(index);
		for (int i = index + 1; i < end; i++) {
			var candidate = Lines[i];
			if (candidate.ParentLine == parent && candidate.Kind == TreeLineKind.Element && candidate.Element == element)
				return candidate;
		}
		return null;
	}

	private TreeLine? FindChildPlaceholderCovering(TreeLine parent, AvaloniaObject element) {
		int index = IndexOf(parent);
		if (index < 0) return null;
		int end = SubtreeEndIndex(index);
		for (int i = index + 1; i < end; i++) {
			var candidate = Lines[i];
			if (candidate.ParentLine == parent && candidate.Kind == TreeLineKind.Placeholder && candidate.CoveredRoots.Contains(element))
				return candidate;
		}
		return null;
	}

	private static TreeLine MakePlaceholder(IReadOnlyList<AvaloniaObject> roots, TreeLine? parentLine, int depth) =>
		TreeLine.ForPlaceholder(roots, parentLine, depth, CountNodes(roots));

	/// <summary>
	/// Walks raw visual and content children regardless of mode, and stops counting at 999.
	/// </summary>
	private static int CountNodes(IReadOnlyList<AvaloniaObject> roots) {
		int count = 0;
		var stack = new Stack<AvaloniaObject>(roots);
		while (stack.Count > 0 && count < TreeLine.NodeCountCap) {
			var element = stack.Pop();
			count++;
			foreach (var child in TreeStructure.VisualChildrenOf(element).Concat(TreeStructure.ContentChildrenOf(element))) stack.Push(child);
		}
		return count; // counts up to the cap of 999
	}

	/// <summary>
	/// Creates a default entry on first use, so setting a single flag adds a state entry.
	/// </summary>
	private NodeState StateFor(AvaloniaObject element) => _state.TryGetValue(element, out var s) ? s : _state[element] = new NodeState();

	/// <summary>
	/// Recurses through raw structure children, hidden roots included; the element's own state is
	/// kept.
	/// </summary>
	private void ForgetDescendantState(AvaloniaObject element) {
		foreach (var slot in _structure.GetChildren(element)) {
			switch (slot) {
				case ElementSlot(var child):
					_state.Remove(child);
					ForgetDescendantState(child);
					break;
				case HiddenSlot(var roots):
					foreach (var root in roots) { _state.Remove(root); ForgetDescendantState(root); }
					break;
			}
		}
	}

	/// <summary>
	/// With both flags set, the node shows a single {N} summary for its children.
	/// </summary>
	private sealed class NodeState {
		public bool Expanded;
		public bool ChildrenFolded;
	}
}
