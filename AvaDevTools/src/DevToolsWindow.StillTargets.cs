/*
 * Support for a window scene: it saves named stills of the devtools window and checks whether a
 * given control and a second app window appear as lines in the tree document.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using AvaDevTools.Tree;

namespace AvaDevTools;

public sealed partial class DevToolsWindow
{
    private sealed class WindowSceneState
    {
        internal DevToolsWindow owner;

        internal string frameDir;

        internal void Save(string name)
            => SaveStill2x(owner, Path.Combine(frameDir, name + ".png"));
    }

    private sealed class WindowCheck
    {
        internal Control pod;
        internal Window? prefs;
        internal WindowSceneState scene;

        internal bool PodListed()
            => scene.owner._treeDoc.FindLine(pod) is not null;

        internal bool PrefsListed()
        {
            // Takes the first app window that is not the inspected root and keeps it in prefs.
            // Without one prefs is null and the check is false.
            prefs = TreeStructure.AppWindowsOf(scene.owner._treeDoc.Root)
                .OfType<Window>()
                .FirstOrDefault(w => w != scene.owner._inspectedRoot);
            return prefs is not null && scene.owner._treeDoc.FindLine(prefs) is not null;
        }
    }
}
