/*
 * Drives a scripted series of checks against the window's tree document and the inspected app's
 * live visual tree, and reports each result through ReportCheck under the TREETEST tag. Console
 * lines carry extra diagnostics such as a path, a compact dump and a timing. The document is
 * mutated in place, so each step inherits the state the last one left; many steps begin with
 * Rebuild or an expand-all for that reason. Controls added to the app are removed and resynced
 * afterwards so later steps see the original tree. Whether checks fail or an exception escapes,
 * the run ends with Environment.Exit(0), so results show only in the output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Net.Http;
using System.Net.WebSockets;
using AvaDevTools.Tree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window {
    // TreeDocument self-test: exercises folding/expansion outside the UI (expand-all, fold → placeholder,
    // placeholder expansion, reveal + auto-expand, focus round trip including capture/restore, scope
    // re-root, path building) and exits the process.
    void RunTreeSelfTest() {
        // Check only records a result and never stops the run. After a failed check the remaining
        // steps still execute, and dereferencing a value that check found null lands in the catch
        // below.
        void Check(string name, bool ok) { ReportCheck("TREETEST", name, ok); }
        try {
            // The same document object is used throughout; nothing here copies it, so every call
            // below changes what the next step sees.
            var doc = _treeDoc;
            var root = doc.Lines[0];
            Check("root is element line", root != null && root.Kind == TreeLineKind.Element && root.Depth == 0);

            // With allDescendants every descendant gets a line; the bound of ten only assumes the
            // inspected app has more than ten elements.
            doc.Expand(root, allDescendants: true);
            Check("expand-all grows", doc.Lines.Count > 10);
            Check("root subtree spans document", doc.SubtreeEndIndex(0) == doc.Lines.Count - 1);

            // Depth of at least 2 picks a line below the root's direct children, so folding it
            // leaves the upper levels untouched.
            var foldableLine = doc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Element && l.HasChildren && l.Depth >= 2);
            Check("found foldable line", foldableLine != null);
            doc.CollapseChildrenToPlaceholder(foldableLine!);
            var kids = doc.DirectChildLines(foldableLine!);
            var ph = kids.FirstOrDefault();
            // The fold must leave exactly one direct child line, and it must be a Placeholder
            // rather than the original element lines.
            Check("children fold to one placeholder", ph != null && ph.Kind == TreeLineKind.Placeholder && doc.DirectChildLines(foldableLine!).Count == 1);
            Check("placeholder counts hidden nodes", ph!.CoveredRoots.Count >= 1 && ph.CoveredNodeCount >= ph.CoveredRoots.Count);

            // allDescendants: false reopens a single level; the check only asks that the direct
            // children are Element lines again.
            doc.ExpandPlaceholder(ph!, allDescendants: false);
            Check("placeholder expands back to elements", doc.DirectChildLines(foldableLine!).All(l => l.Kind == TreeLineKind.Element));

            // Reveal + auto-expand: find a deep button line in the app content.
            var btn = _inspectedRoot.GetVisualDescendants().OfType<Button>().FirstOrDefault();
            Check("app has a button", btn != null);
            var level = doc.DirectChildLines(root).FirstOrDefault(l => l.Kind == TreeLineKind.Element);
            // Collapsing the root's first element child means that, when the button lies under it,
            // Reveal has to reopen a collapsed branch to return its line.
            doc.Collapse(level!);
            var btnLine = doc.Reveal(btn!);
            Check("reveal expands through collapsed branch", btnLine != null && ReferenceEquals(btnLine!.Element, btn));

            // Focus round trip: collapse everything, focus, verify path-only structure, restore.
            var snap = doc.CaptureState();
            var focused = doc.FocusOn(btn!);
            Check("focus returns the line", focused != null);
            bool foldedOk = true;
            // Walks from the focused line up through ParentLine; at each level every sibling other
            // than the path line itself must be a Placeholder.
            for (var l = focused!; l.ParentLine != null; l = l.ParentLine)
                foreach (var sib in doc.DirectChildLines(l.ParentLine!))
                    if (!ReferenceEquals(sib, l) && sib.Kind != TreeLineKind.Placeholder) foldedOk = false;
            Check("focus keeps only path + placeholders", foldedOk);
            doc.RestoreState(snap);
            // Only a non-empty line list is required here; the restored lines are not compared
            // with the snapshot.
            Check("restore-after-focus rebuilds", doc.Lines.Count > 0);

            // After re-rooting on the button, SetRoot(_inspectedRoot) brings the scope straight
            // back because later steps search the whole app.
            doc.SetRoot(btn!);
            Check("scope re-roots the document", ReferenceEquals(doc.Lines[0].Element, btn));
            doc.SetRoot(_inspectedRoot);

            // PathOf is given the line Reveal returns; the check only asks that the button's type
            // name appears somewhere in the string.
            var path = TreeDocument.PathOf(doc.Reveal(btn!)!);
            Console.WriteLine("TREETEST PATH " + path);
            Check("path names the revealed element", path.Contains(btn!.GetType().Name!));

            // Reveal works in either structure mode.
            bool visualReveal = doc.Reveal(btn!) != null;
            doc.SetMode(TreeStructureMode.Logical);
            bool logicalReveal = doc.Reveal(btn!) != null;
            doc.SetMode(TreeStructureMode.Visual);
            Check("reveal works in Visual mode", visualReveal);
            Check("reveal works in Logical mode (authored element)", logicalReveal);

            // Compact view: small, with a chain placeholder naming the folded ancestors; reveal keeps
            // the target visible inside that.
            var compactSeed = doc.RevealCompact(btn!, true);
            Check("compact reveal returns the target", compactSeed != null && ReferenceEquals(compactSeed!.Element, btn));
            Check("compact view is small", doc.Lines.Count <= 12);
            // Each dumped line is indented by one space per Depth level and shows its segment
            // texts joined, separated by " | ".
            Console.WriteLine($"TREETEST COMPACT {doc.Lines.Count} lines: " +
                string.Join(" | ", doc.Lines.Select(l => new string(' ', l.Depth) + string.Concat(l.Segments.Select(seg => seg.Text)))));
            var chain = doc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Placeholder && l.IsChain);
            Check("compact view has a chain placeholder", chain != null);
            if (chain != null) {
                // Opening the chain one level must still leave the button with a line of its own.
                doc.ExpandPlaceholder(chain, allDescendants: false);
                Check("chain expands and keeps the target visible", doc.FindLine(btn!) != null);
            }

            // A TextPresenter whose TemplatedParent is a TextBox is a part inside that TextBox's
            // template.
            var presenter = _inspectedRoot.GetVisualDescendants().OfType<TextPresenter>()
                .FirstOrDefault(tp => tp.TemplatedParent is TextBox);
            Check("app has a templated text presenter", presenter != null);
            if (presenter != null) {
                // Compact selection of a templated part surfaces the owning control, not the part.
                doc.RevealCompact(presenter!, true);
                Check("compact keeps the owning control visible", doc.Lines.Any(l => l.Kind == TreeLineKind.Element && l.Element is TextBox));

                // Peeling reveals exactly one next ancestor.
                var outer = presenter!.GetVisualParent();
                var outerParent = outer?.GetVisualParent();
                var peeledLine = outer != null ? doc.MaterializeInCompact(outer) : null;
                Check("peel reveals exactly the next ancestor", peeledLine != null && ReferenceEquals(peeledLine!.Element, outer));
                Check("deeper ancestors stay folded after peel", outerParent == null || outerParent is TextBox || doc.FindLine(outerParent!) == null);

                // Stepping down from the selected ancestor prefers the visible child over hidden siblings.
                var down = outer != null ? doc.ResolveStep(outer!, ancestor: false) : (Target: (Avalonia.AvaloniaObject?)null, Reveals: false);
                Check("step-down prefers the visible child over hidden siblings", ReferenceEquals(down.Target, presenter) && !down.Reveals);

                // Hiding folds the selected level back behind a chain.
                if (outer != null) {
                    var outerLine = doc.FindLine(outer!);
                    if (outerLine != null) {
                        // HideElement must return a non-null anchor, and the hidden level must no
                        // longer have its own line.
                        var hiddenAnchor = doc.HideElement(outerLine!);
                        Check("hide folds the level back into a chain",
                            hiddenAnchor != null && doc.FindLine(outer!) == null);
                    }
                }
            }
            // Rebuild discards the compact view before the next scenario.
            doc.Rebuild();

            // Fold keeping views: wrappers fold into placeholders, user views stay as lines.
            var rootLine0 = doc.Lines[0];
            // Every direct child of the root must become either a placeholder or a line whose
            // element TreeDocument.IsUserType accepts.
            doc.FoldDescendantsKeepViews(rootLine0);
            var wrapChildren = doc.DirectChildLines(rootLine0);
            Check("fold-keep-views folds wrappers into placeholders",
                wrapChildren.Count >= 1 &&
                wrapChildren.All(l => l.Kind == TreeLineKind.Placeholder ||
                    (l.Element is { } e && TreeDocument.IsUserType(e))));
            doc.Rebuild();

            // Hide: folding a concrete element leaves a placeholder covering it.
            doc.Expand(doc.Lines[0], allDescendants: true);
            // After expand-all this is the first element line that has a parent; hiding it must
            // yield a placeholder whose CoveredRoots contains that element.
            var levelLine = doc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Element && l.ParentLine != null);
            var chipLine = levelLine == null ? null : doc.HideElement(levelLine!);
            Check("hide concrete element folds to a chip",
                chipLine != null && chipLine!.Kind == TreeLineKind.Placeholder &&
                chipLine!.CoveredRoots.Contains(levelLine!.Element!));
            doc.Rebuild();

            // --- Incremental tree surgery ---
            doc.Expand(doc.Lines[0], allDescendants: true);

            // Index maps stay synchronized with the linear list.
            bool indexOk = true;
            // Both maps are checked against the list. IndexOf must return each line's position,
            // and FindLine must map each element back to that same line object.
            for (int i = 0; i < doc.Lines.Count; i++) if (doc.IndexOf(doc.Lines[i]) != i) indexOk = false;
            foreach (var l in doc.Lines)
                if (l != null && l.Kind == TreeLineKind.Element && l.Element is { } e && ReferenceEquals(doc.FindLine(e), l) == false)
                    indexOk = false;
            Check("index maps agree with linear scan", indexOk);

            // Speed: indexed lookups must stay fast.
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < doc.Lines.Count; i++) doc.IndexOf(doc.Lines[i]);
            sw.Stop();
            Console.WriteLine($"TREETEST TIMING {doc.Lines.Count} lines, {doc.Lines.Count} IndexOf in {sw.Elapsed.TotalMilliseconds:0.00} ms");
            Check("indexed lookups are fast", sw.Elapsed.TotalMilliseconds < 100);

            // Collapsing removes lines from the index maps.
            var stackLine = doc.Lines.FirstOrDefault(l => l != null && l.Kind == TreeLineKind.Element && l.IsExpanded && l.Depth >= 1);
            var removedChild = stackLine == null ? null : doc.FirstChildLine(stackLine!);
            if (stackLine != null && removedChild != null) {
                doc.Collapse(stackLine!);
                Check("removed line drops out of the index maps",
                    doc.IndexOf(removedChild!) == -1 &&
                    !(removedChild!.Element is { } re && doc.FindLine(re) != null));
            }
            // Rebuild plus expand-all returns the document to a fully open tree before the resync
            // scenarios.
            doc.Rebuild();
            doc.Expand(doc.Lines[0], allDescendants: true);

            // ResyncChildren(hostLine): add → splice report → flash.
            var host = _inspectedRoot.GetVisualDescendants().OfType<StackPanel>().First();
            var hostLine = doc.FindLine(host)!;
            var oldKids = doc.DirectChildLines(hostLine).ToList();
            int spliceCount = 0;
            // The handler ignores its three arguments and only counts Spliced raises until it is
            // unsubscribed after the fold-placeholder scenario.
            void OnSpliced(int _, int __, int ___) => spliceCount++;
            doc.Spliced += OnSpliced;

            var added = new Border { Width = 10, Height = 10 };
            host.Children.Add(added);
            // ResyncChildren reports whether it changed any lines; adding one child must produce
            // exactly one splice.
            bool changedAdd = doc.ResyncChildren(hostLine!);
            var addedLine = doc.FindLine(added);
            Check("resync adds the new child line in one splice",
                changedAdd && addedLine != null && spliceCount == 1);
            // FlashTick is on the Environment.TickCount64 clock; the new line's tick must be set
            // and less than 5000 ms old.
            Check("the new line flashes",
                addedLine!.FlashTick > 0 && Environment.TickCount64 - addedLine.FlashTick < 5000);
            // Surviving siblings must still be the very same line objects, not rebuilt copies.
            Check("surviving sibling lines keep identity",
                oldKids.All(old => doc.DirectChildLines(hostLine!).Any(l => ReferenceEquals(l, old))));

            // No-op resync raises no splices.
            spliceCount = 0;
            // A second resync with nothing changed must return false and raise no splice.
            Check("no-op resync raises nothing", doc.ResyncChildren(hostLine!) == false && spliceCount == 0);

            // Remove the added child: drops, flashes the parent, selection falls back.
            _treeView.SetSelectedLine(addedLine, announce: false, ensureVisible: true);
            hostLine.FlashTick = 0;
            host.Children.Remove(added);
            bool changedRem = doc.ResyncChildren(hostLine!);
            Check("removal drops the line and flashes the parent",
                changedRem && doc.FindLine(added) == null && hostLine.FlashTick > 0);
            Check("selection falls to the nearest surviving ancestor",
                ReferenceEquals(_treeView.SelectedLine, hostLine));

            // Expander grows / shrinks / restores.
            var emptyHost = new StackPanel();
            host.Children.Add(emptyHost);
            doc.ResyncChildren(hostLine!);
            var emptyLine = doc.FindLine(emptyHost)!;
            Check("empty panel arrives as a leaf line", emptyLine.HasChildren == false);
            emptyHost.Children.Add(new Border());
            bool changedGrow = doc.ResyncChildren(emptyLine);
            Check("collapsed line grows its chevron in place",
                changedGrow && emptyLine.HasChildren && emptyLine.IsExpanded == false);
            doc.Expand(emptyLine, allDescendants: false);
            emptyHost.Children.Clear();
            bool changedShrink = doc.ResyncChildren(emptyLine);
            Check("expanded element folds shut when children leave",
                changedShrink && emptyLine.IsExpanded == false && emptyLine.HasChildren == false);
            emptyHost.Children.Add(new Border());
            bool changedBack = doc.ResyncChildren(emptyLine);
            // After the expanded line was closed by emptying, a returning child must reopen it and
            // show exactly that one child line.
            Check("returning children re-expand the remembered element",
                changedBack && emptyLine.IsExpanded && doc.DirectChildLines(emptyLine).Count == 1);
            // Removing the panel and resyncing returns the host to its earlier children.
            host.Children.Remove(emptyHost);
            doc.ResyncChildren(hostLine!);

            // Fold placeholder: children that arrive under a collapsed element join the hidden
            // subtree instead of materializing a new line.
            doc.CollapseChildrenToPlaceholder(hostLine!);
            var foldChild = new Border();
            host.Children.Add(foldChild);
            bool changedFold = doc.ResyncChildren(hostLine!);
            var phAfter = doc.DirectChildLines(hostLine!).FirstOrDefault();
            Check("folded placeholder absorbs the new child",
                changedFold && phAfter != null && phAfter!.Kind == TreeLineKind.Placeholder &&
                phAfter.CoveredRoots.Contains(foldChild) &&
                doc.FindLine(foldChild) == null);
            host.Children.Remove(foldChild);
            doc.ResyncChildren(hostLine!);
            // After cleanup the host's first child line is expected to be the placeholder; opening
            // it one level makes the host's children lines again.
            doc.ExpandPlaceholder(doc.DirectChildLines(hostLine!).First(), allDescendants: false);
            doc.Spliced -= OnSpliced;

            // Focus view: a structural change under a focused ancestor shows the new sibling and
            // keeps the fold placeholders beside the path.
            var button = _inspectedRoot.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.GetVisualParent() is StackPanel);
            if (button != null) {
                var btnHost = (button.GetVisualParent() as StackPanel)!;
                doc.Rebuild();
                doc.FocusOn(button!);
                var buttonLine = doc.FindLine(button!);
                var pathParent = buttonLine!.ParentLine!;
                var newSib = new Border();
                btnHost.Children.Add(newSib);
                // Resyncing the focused path's parent must give the new Border a line while at
                // least one placeholder stays among the parent's children.
                bool changedFocus = doc.ResyncChildren(pathParent);
                Check("focus view: a path sibling appears and fold placeholders survive",
                    changedFocus && doc.FindLine(newSib) != null &&
                    doc.DirectChildLines(pathParent).Any(l => l.Kind == TreeLineKind.Placeholder));
                btnHost.Children.Remove(newSib);
                doc.ResyncChildren(pathParent);
            }

            // Text-run leaves: a Run added to an expanded TextBlock becomes a line in Visual
            // mode, is seen in Logical mode, and leaves once removed.
            doc.Rebuild();
            // This scenario runs only when FindAppControl returns a TextBlock for that name.
            if (FindAppControl("DeployStatus") is TextBlock tb) {
                doc.Reveal(tb);
                var tbLine = doc.FindLine(tb)!;
                doc.Expand(tbLine, allDescendants: false);
                var run = new Run("live");
                // Inlines is non-null here only because the code asserts it; the Run must become a
                // line after resyncing the expanded TextBlock line.
                tb.Inlines!.Add(run);
                bool changedRun = doc.ResyncChildren(tbLine);
                Check("visual mode: a new Run becomes a line", changedRun && doc.FindLine(run) != null);
                doc.SetMode(TreeStructureMode.Logical);
                Check("logical mode sees the run", doc.Reveal(run) != null);
                tb.Inlines!.Remove(run);
                // In Logical mode the TextBlock may have no line, so the resync runs only when
                // FindLine returns one; the Run must be gone either way.
                var tbLogicalLine = doc.FindLine(tb);
                if (tbLogicalLine != null)
                    doc.ResyncChildren(tbLogicalLine);
                Check("logical mode: the removed run leaves", doc.FindLine(run) == null);
                doc.SetMode(TreeStructureMode.Visual);
            }

            // Skeleton chip: fold the buttons under a known element and verify the chain + anchor
            // render, then that a split-run resync keeps the chain and the anchor intact.
            var wrap0 = new StackPanel();
            var wrapC0 = new Border { Child = new Button() };
            var wrap1 = new Border { Child = wrapC0 };
            var wrappedBtn = (Button)wrapC0.Child!;
            var sibB = new Button();
            var sibC = new Button();
            wrap0.Children.Add(wrap1);
            wrap0.Children.Add(sibB);
            wrap0.Children.Add(sibC);
            host.Children.Add(wrap0);
            doc.Rebuild();
            doc.Expand(doc.Lines[0], allDescendants: true);
            var wrapLine = doc.FindLine(wrap0)!;
            doc.FoldDescendantsWhere(wrapLine, el => el is Button);
            var sibBLine0 = doc.FindLine(sibB);
            Check("skeleton renders chain + sibling anchors",
                doc.DirectChildLines(wrapLine).Any(l => l != null && l.Kind == TreeLineKind.Placeholder && l.IsChain) &&
                sibBLine0 != null && doc.FindLine(wrappedBtn) != null);
            // A Border appended after sibC splits the child run. sibB must keep its original line
            // object, and sibB and sibC must each have exactly one element line.
            wrap0.Children.Add(new Border());
            bool chainChange = doc.ResyncChildren(wrapLine);
            Check("chain-run resync keeps following siblings intact",
                chainChange && ReferenceEquals(doc.FindLine(sibB), sibBLine0) &&
                doc.Lines.Count(l => l.Kind == TreeLineKind.Element && ReferenceEquals(l.Element, sibB)) == 1 &&
                doc.Lines.Count(l => l.Kind == TreeLineKind.Element && ReferenceEquals(l.Element, sibC)) == 1);
            Check("the chain and its anchor survive the resync",
                doc.DirectChildLines(wrapLine).Any(l => l != null && l.Kind == TreeLineKind.Placeholder && l.IsChain) &&
                doc.FindLine(wrappedBtn) != null);

            // Removing a sibling after a chain must not corrupt the chain's span.
            wrap0.Children.Remove(sibC);
            bool chainFirstRemove = doc.ResyncChildren(wrapLine);
            Check("sibling removal after a chain leaves the chain's unit alone",
                chainFirstRemove && doc.FindLine(sibC) == null &&
                doc.FindLine(wrappedBtn) != null && ReferenceEquals(doc.FindLine(sibB), sibBLine0));
            host.Children.Remove(wrap0);
            // The host line is looked up again instead of reusing hostLine, since Rebuild has run
            // since it was found.
            doc.ResyncChildren(doc.FindLine(host)!);

            // --- Live sync: watches follow subtrees, changes flash the right line ---
            var liveSync = _liveSync;
            // The live-sync scenarios are skipped entirely when _liveSync is null.
            if (liveSync != null) {
                var bRoot = new StackPanel();
                var bInner = new StackPanel();
                bInner.Children.Add(new Border());
                bRoot.Children.Add(bInner);
                host.Children.Add(bRoot);
                doc.Rebuild();
                doc.Expand(doc.Lines[0], allDescendants: true);
                Check("live sync watches the new subtree",
                    liveSync!.IsWatchedForTest(bRoot) && liveSync.IsWatchedForTest(bInner));
                int beforeWatches = liveSync.WatchCountForTest;
                host.Children.Remove(bRoot);
                // The checks run directly after RunPassNowForTest, so that pass must have dropped
                // both watches, lowered the count and removed bRoot's line.
                liveSync.RunPassNowForTest();
                Check("watches drop with their spliced-out subtree",
                    !liveSync.IsWatchedForTest(bRoot) && !liveSync.IsWatchedForTest(bInner) &&
                    liveSync.WatchCountForTest < beforeWatches && doc.FindLine(bRoot) == null);

                // Fold flash: changes below a collapsed fold land on the nearest visible line.
                var fa = new StackPanel();
                var fb = new StackPanel();
                fa.Children.Add(fb);
                host.Children.Add(fa);
                doc.Rebuild();
                doc.Expand(doc.Lines[0], allDescendants: true);
                var faLine = doc.FindLine(fa)!;
                // After collapsing, a pass runs before FlashTick is cleared, so any flash from
                // that pass is wiped before the measured change.
                doc.Collapse(faLine);
                liveSync.RunPassNowForTest();
                faLine.FlashTick = 0;
                fb.Children.Add(new Border());   // change below the fold
                liveSync.RunPassNowForTest();
                // fa is still collapsed, so the change under fb must flash fa's line as the
                // nearest visible line.
                Check("a change below the fold flashes the nearest visible line",
                    doc.FindLine(fa) is { } ffLine && !ffLine.IsExpanded && ffLine.FlashTick > 0);
                // The same settle-then-clear order is used again after expanding, so only the
                // addition of visAdd can set a flash.
                doc.Expand(faLine, allDescendants: true);
                liveSync.RunPassNowForTest();
                faLine.FlashTick = 0;
                var visAdd = new Border();
                fb.Children.Add(visAdd);
                liveSync.RunPassNowForTest();
                // Once the tree is open, the new Border's own line must flash while fa's tick
                // stays at zero.
                Check("a visible change flashes its own line, not an ancestor",
                    doc.FindLine(visAdd) is { } vLine && vLine.FlashTick > 0 &&
                    doc.FindLine(fa) is { } faLine2 && faLine2.FlashTick == 0);
                host.Children.Remove(fa);
                liveSync.RunPassNowForTest();
            }

            // Index maps still consistent after the whole run of ops.
            bool indexOk2 = true;
            // This final pass checks only positions against IndexOf, after every insertion and
            // removal above.
            for (int i = 0; i < doc.Lines.Count; i++) if (doc.IndexOf(doc.Lines[i]) != i) indexOk2 = false;
            Check("index maps stay consistent after resync ops", indexOk2);
        } catch (Exception ex) {
            // The exception is printed with its details; the run still falls through to DONE and
            // exit code 0.
            Console.WriteLine("TREETEST FAIL exception: " + ex);
        }
        Console.WriteLine("TREETEST DONE");
        Environment.Exit(0);
    }
}
