/*
 * Helpers for a timeline flyout scene: they save named stills, collect the timeline tab's buttons
 * that carry a Flyout, and check whether captured timeline data has cause stacks, perf entries or
 * a usable perf budget before stills are taken.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow
{
    private sealed class TimelineFlyoutSceneState
    {
        internal DevToolsWindow owner;
        internal string frameDir;
        internal void Save(string name)
            => SaveStill2x(owner, Path.Combine(frameDir, name + ".png"));

        internal List<Button> FlyoutButtons()
            => owner._timelineTab.GetVisualDescendants()!.OfType<Button>()
                .Where((b) => b.Flyout is Flyout)
                .ToList();

        internal bool HasCauseStacks()
            => owner._timelineTab.Capture.Snapshot().Any((en) => en.CauseStack is not null
                && en.CauseStack.Count>0);

        internal bool HasPerfBudget()
            => owner._timelineTab.Perf.Snapshot().Count>=8 && owner._timelineTab.Perf.BudgetMs()>0;

        internal bool HasPerfEntries()
            => owner._timelineTab.Capture.Snapshot().Any((en) => en.Lane==TimelineLane.Perf);
    }

    private sealed partial class FlyoutStillState
    {
        internal DevToolsWindow owner;
        internal string frameDir;

        internal void Save(string name)
            => SaveStill2x(owner, Path.Combine(frameDir, name + ".png"));
    }
}
