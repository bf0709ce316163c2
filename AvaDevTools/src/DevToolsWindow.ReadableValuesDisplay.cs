/*
 * Readiness checks for a tour scene that saves stills of the devtools window, each answering
 * whether something has reached a state worth capturing. A chooser helper closes its flyout and
 * reports whether a given control or auxiliary window has a line in the tree document.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using AvaDevTools.Hold;

namespace AvaDevTools;

public sealed partial class DevToolsWindow
{
    private sealed class TourSceneState
    {
        internal DevToolsWindow owner;

        internal string frameDir;

        internal void Save(string name)
            => SaveStill2x(owner, Path.Combine(frameDir, name + ".png"));

        internal bool HasOpenPopups()
            => PopupDiagnostics.ScanOpen(owner._inspectedRoot).Popups.Count > 0;

        internal bool HasProblems()
            => owner._problemsTab.RowCount >= 3;

        internal bool HasPaletteEntries()
            => owner._palette.Entries.Count > 0;

        internal bool HasElementEntries()
            => owner._palette.Entries.Any((en) => en.Category=="Elements");

        internal bool HasClickRoute()
            => owner._timelineTab.Capture.Snapshot().Any((en) => en.Lane==TimelineLane.Event
                    &&en.Event==Button.ClickEvent && en.Hops is not null && en.Hops.Count>0);
    }

    private sealed class ChooserState
    {
        internal Flyout chooserFlyout;
        internal Control pod;
        internal Window auxWindow;
        internal TourSceneState scene;

        internal void HideChooser()
            => chooserFlyout.Hide();

        /// <summary>
        /// Listed means the tree document has a line for the control.
        /// </summary>
        internal bool PodListed()
            => scene.owner._treeDoc.FindLine(pod) is not null;

        internal bool AuxWindowListed()
            => scene.owner._treeDoc.FindLine(auxWindow) is not null;
    }
}
