/*
 * Saves numbered pairs of stills, one of the inspected app and one of the devtools window, and
 * prints console marker lines that tie scene names and cursor positions to frame numbers. Each
 * state's OnTick is meant for a repeating tick: it saves app_NNNN.png and dt_NNNN.png into
 * frameDir and then advances frame. So every marker carries the number of the next pair to be
 * saved. Cursor markers give the target's centre in its own top-level's coordinates, tagged "dt"
 * for the devtools window and "app" for anything else.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;

namespace AvaDevTools;

public sealed partial class DevToolsWindow
{
    private sealed class TreeSceneState
    {
        /// <summary>
        /// Number of the next still pair; it only increases, and only after both saves of a tick
        /// succeed.
        /// </summary>
        internal int frame;
        internal DevToolsWindow owner;
        internal string frameDir;

        internal void Announce(string name)
            => Console.WriteLine($"TREESCENE {frame} {name}");

        /// <summary>
        /// Any exception is swallowed and frame is left unchanged. If the app still saves but the
        /// dt still throws, the next tick overwrites that app file under the same number (frame 7
        /// writes app_0007.png again).
        /// </summary>
        internal void OnTick(object? sender, EventArgs e)
        {
            try
            {
                SaveStill2x(owner._inspectedRoot, Path.Combine(frameDir, $"app_{frame:D4}.png"));
                SaveStill2x(owner, Path.Combine(frameDir, $"dt_{frame:D4}.png"));
                frame++;
            }
            catch { }
        }

        internal void CursorAt(Visual? target, bool click = false)
        {
            if (target is null) return;
            // A target with no top-level, or whose centre cannot be translated into it, produces
            // no marker.
            var host = TopLevel.GetTopLevel(target);
            if (host is null) return;
            var which = host == owner ? "dt" : "app";
            // Example: a 120×30 button is measured at its local (60, 15); that point is translated
            // to the host and printed with the "0" format, so 412.6 becomes 413. The click flag
            // prints as 1 or 0.
            if (target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), host) is { } p)
                Console.WriteLine($"CURSORPT {frame} {which} {p.X:0} {p.Y:0} {(click ? 1 : 0)}");
        }

        internal void CursorAtPoint(Point p, bool click = false)
            => Console.WriteLine($"CURSORPT {frame} dt {p.X:0} {p.Y:0} {(click ? 1 : 0)}");

        /// <summary>
        /// Maps a point from the tree view's input target into window coordinates. If no
        /// translation exists, the point comes back unchanged.
        /// </summary>
        internal Point ToHost(Point p)
            => owner._treeView.InputTarget.TranslatePoint(p, owner) ?? p;
    }

    private sealed class TrackSceneState
    {
        internal int frame;

        internal DevToolsWindow owner;

        internal string frameDir;

        internal void Announce(string name)
            => Console.WriteLine($"TRACKSCENE {frame} {name}");

        /// <summary>
        /// Same capture as the tree scene: the frame advances only when both saves succeed, and
        /// failures are swallowed.
        /// </summary>
        internal void OnTick(object? sender, EventArgs e)
        {
            try
            {
                SaveStill2x(owner._inspectedRoot, Path.Combine(frameDir, $"app_{frame:D4}.png"));
                SaveStill2x(owner, Path.Combine(frameDir, $"dt_{frame:D4}.png"));
                frame++;
            }
            catch { }
        }

        internal void CursorAt(Visual? target, bool click = false)
        {
            if (target is null) return;
            var host = TopLevel.GetTopLevel(target);
            if (host is null) return;
            var which = host == owner ? "dt" : "app";
            if (target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), host) is { } p)
                Console.WriteLine($"CURSORPT {frame} {which} {p.X:0} {p.Y:0} {(click ? 1 : 0)}");
        }

        internal void CursorAtPoint(Point p, bool click = false)
            => Console.WriteLine($"CURSORPT {frame} dt {p.X:0} {p.Y:0} {(click ? 1 : 0)}");
    }
}
