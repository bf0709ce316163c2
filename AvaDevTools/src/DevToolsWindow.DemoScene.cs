using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
  // Drives the running devtools UI, capturing one app_NNNN.png (inspected root) and one dt_NNNN.png
  // (DevTools window) per tick into <dir>/frames.
  internal void StartDemoScene(string dir)
  {
    Directory.CreateDirectory(dir);
    var frameDir = Path.Combine(dir, "frames");
    Directory.CreateDirectory(frameDir);
    var frame = 0;
    var t = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    void Tick(object? sender, EventArgs e)
    {
      // frame advances only after both shots save, so a failed tick retries the same number and
      // may overwrite an app_ file. D4 keeps names sorting in order up to 9999.
      try { SaveStill2x(_inspectedRoot, Path.Combine(frameDir, $"app_{frame:D4}.png")); SaveStill2x(this, Path.Combine(frameDir, $"dt_{frame:D4}.png")); frame++; } catch { }
    }
    t.Tick += Tick; t.Start();
    // Tags with the frame the next tick will write, not the last one saved.
    void Say(string name) => Console.WriteLine($"DEMOSCENE {frame} {name}");
    // Cursor log: the centre of the target in its own top level, tagged with the current frame and the
    // side it belongs to (dt = this window, app = the inspected app).
    void FeedCursorFollower(Avalonia.Visual? target, bool click = false)
    {
      if (target is null) return;
      Avalonia.Controls.TopLevel? tl = Avalonia.Controls.TopLevel.GetTopLevel(target); if (tl is null) return;
      var side = ReferenceEquals(tl, this) ? "dt" : "app";
      // An 80x20 target gives local point (40,10) before translation.
      Avalonia.Point? center = target.TranslatePoint(new Avalonia.Point(target.Bounds.Width / 2, target.Bounds.Height / 2), tl); if (center is null) return;
      System.Console.WriteLine($"CURSORPT {frame} {side} {center.Value.X:0} {center.Value.Y:0} {(click ? 1 : 0)}");
    }
  }
}
