/*
 * Helpers for scripted scenes that save stills of the devtools window into frameDir. The timeline
 * scene finds a timeline row by its visible text, opens that row's flyout, saves a still and
 * closes it again. The hold scene answers polling questions about open popups, the hold state and
 * whether a control is the hold button.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using AvaDevTools.Hold;

namespace AvaDevTools;

public sealed partial class DevToolsWindow
{
    private sealed class TimelineSceneState
    {
        internal DevToolsWindow owner;

        internal string frameDir;

        internal void Save(string name)
            => SaveStill2x(owner, Path.Combine(frameDir, name + ".png"));

        internal Button? FindRow(params string[] needles)
        {
            // Searches only the first ListBox under the timeline tab; with none, no row is found.
            var list = owner._timelineTab.GetVisualDescendants()!.OfType<ListBox>().FirstOrDefault();
            if (list is null) return null;
            // Returns the last button that contains every needle, compared ordinally and
            // case-sensitively. Each needle may sit in a different TextBlock. With no needles
            // every button passes, so the last button is returned.
            return list.GetVisualDescendants()!.OfType<Button>()
                .LastOrDefault((b) => needles.All(needle => b.GetVisualDescendants()!.OfType<TextBlock>()
                    .Any(t => t.Text?.Contains(needle, StringComparison.Ordinal) ?? false)));
        }

        internal async Task ShowRowFlyout(Button? row, string still)
        {
            // Without a row, or when its flyout is not a Flyout, nothing is shown or saved.
            if (row?.Flyout is not Flyout flyout) return;
            flyout.ShowAt(row);
            // The 800 ms wait lets the flyout appear before the still is saved. The 300 ms wait
            // after hiding comes before returning.
            await Task.Delay(800);
            Save(still);
            flyout.Hide();
            await Task.Delay(300);
        }

        internal void Observe(INotifyPropertyChanged source)
            => owner._timelineTab.ObserveNotify(source);
    }

    private sealed class HoldSceneState
    {
        internal DevToolsWindow owner;
        internal string frameDir;
        internal void Save(string name)
            => SaveStill2x(owner, Path.Combine(frameDir, name + ".png"));

        internal bool HasOpenPopups()
            => PopupDiagnostics.ScanOpen(owner._inspectedRoot).Popups.Count > 0;

        internal bool IsHeld()
            => HoldMoment.IsHeld(owner._inspectedRoot);

        /// <summary>
        /// Reference comparison against the window's hold button.
        /// </summary>
        internal bool IsNotHoldButton(Control c)
            => c != owner._holdButton;
    }
}
