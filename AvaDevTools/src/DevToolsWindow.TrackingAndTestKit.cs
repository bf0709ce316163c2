using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Hold;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;

namespace AvaDevTools;

// Value tracking: pick a property, and every element is grouped by its value; each group gets a
// color, and the footer legend lists the groups with their counts.
public sealed partial class DevToolsWindow
{
    /// <summary>Color mark for a line in the value-tracking lane: the element's group color, or up to
    /// three group colors for a line that stands in for other elements.</summary>
    private TrackMark? TrackMarkFor(TreeLine line)
    {
        if (_tracker is not { } tracker)
            return null;
        switch (line.Kind)
        {
            case TreeLineKind.Element:
                var group = tracker.GroupOf(line.Element!);
                // Only element lines whose type has the property pass true. Closing and covering
                // lines always pass false.
                return new TrackMark(group.Color, null, null, !group.IsMissing);
            case TreeLineKind.Closing:
                return new TrackMark(tracker.GroupOf(line.Element!).Color, null, null, false);
            default: // Lines covering other elements — up to three colors of the groups underneath.
                var colors = tracker.GroupsUnder(line.CoveredRoots, _treeDoc.Structure, line.ChainNext);
                // When more than three groups lie underneath, only the first three are shown.
                return colors.Count switch
                {
                    0 => null,
                    1 => new TrackMark(colors[0].Color, null, null, false),
                    2 => new TrackMark(colors[0].Color, colors[1].Color, null, false),
                    _ => new TrackMark(colors[0].Color, colors[1].Color, colors[2].Color, false),
                };
        }
    }

    /// <summary>Re-read every tracked value after something changed, no sooner than 250 ms later.</summary>
    private void ScheduleTrackingRefresh()
    {
        if (_tracker is null)
            return;
        if (_trackRefreshTimer is null)
        {
            _trackRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _trackRefreshTimer.Tick += (_, _) =>
            {
                // Stopping inside the tick makes the timer one-shot. Calls made while it is
                // already running don't restart it, so a burst of changes is handled by one
                // refresh, 250 ms after the first call.
                _trackRefreshTimer.Stop();
                if (_tracker is not { } tracker)
                    return;
                // Cached values are dropped before recounting, so counts and colors come from
                // fresh reads.
                tracker.InvalidateAll();
                tracker.Recount(_treeDoc.Root, _treeDoc.Structure);
                UpdateTrackLegend();                  // group colors and counts may have changed
                _treeView.Refresh();
            };
        }
        if (!_trackRefreshTimer.IsEnabled)
            _trackRefreshTimer.Start();
    }

    /// <summary>Fold the tree around the elements where the tracked value differs from the parent's,
    /// then select the root line.</summary>
    private void CollapseToValueChanges()
    {
        // This does nothing on an empty document or when the first line isn't an element line.
        if (_tracker is not { } tracker || _treeDoc.Lines.Count == 0 || _treeDoc.Lines[0].Kind != TreeLineKind.Element)
            return;
        var root = _treeDoc.Lines[0];
        _treeDoc.FoldDescendantsWhere(root, element =>
        {
            var parent = _treeDoc.Structure.GetParent(element);
            // Groups are compared by reference, so the same group object means the same value. An
            // element with no parent always returns true.
            return parent is null || !ReferenceEquals(tracker.GroupOf(element), tracker.GroupOf(parent));
        });
        _treeView.SetSelectedLine(root, focus: false, ensureVisible: true);
    }

    /// <summary>The footer's value-tracking legend: the tracked property, then one group per distinct
    /// value with a color swatch and a count.</summary>
    private void UpdateTrackLegend()
    {
        // With no tracker, the legend is emptied as well as hidden, so no old chips or handlers
        // stay attached.
        if (_tracker is not { } tracker)
        {
            _trackLegend.IsVisible = false;
            _trackLegend.Child = null;
            return;
        }
        var panel = new DockPanel();
        // Stop first, docked right — a fixed button, so it's always there no matter how many groups the
        // legend lists (the group row below wraps and takes whatever's left of the width).
        var stop = new Button { Content = "✕", FontSize = 10, Padding = new Thickness(5, 1), MinHeight = 18 };
        ToolTip.SetTip(stop, "Stop tracking");
        stop.Click += (_, _) => StopTracking();
        DockPanel.SetDock(stop, Dock.Right);
        // DockPanel places docked children in the order they are added. The stop button goes first
        // so it sits at the far right, with the collapse button to its left.
        panel.Children.Add(stop);
        // The collapse tool, docked right with its own margin.
        var collapse = new Button
        {
            Content = "Fold to changes",
            FontSize = 10,
            Padding = new Thickness(7, 1),
            MinHeight = 18,
            Margin = new Thickness(0, 0, 4, 0),
        };
        ToolTip.SetTip(collapse, "Collapse the tree to the elements where this value changes; the rest folds into ⋯ chips.");
        collapse.Click += (_, _) => CollapseToValueChanges();
        DockPanel.SetDock(collapse, Dock.Right);
        panel.Children.Add(collapse);
        var title = new TextBlock
        {
            Text = "⊙ " + tracker.DisplayName,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.AccentSoft,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        DockPanel.SetDock(title, Dock.Left);
        panel.Children.Add(title);
        var groups = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var group in tracker.LegendGroups)
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 1, 10, 1) };
            chip.Children.Add(new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(group.Color), VerticalAlignment = VerticalAlignment.Center,
            });
            chip.Children.Add(new TextBlock
            {
                Text = group.Label, FontSize = 10,
                Foreground = group.IsMissing ? Palette.TextSecondary : Palette.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            });
            chip.Children.Add(new TextBlock
            {
                Text = "×" + group.Count, FontSize = 9, Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
            });
            ToolTip.SetTip(chip, LegendHint(tracker, group));
            groups.Children.Add(chip);
        }
        // Added last so it fills the remaining width; DockPanel's last child fills by default.
        panel.Children.Add(groups);
        _trackLegend.Child = panel;
        _trackLegend.IsVisible = true;
    }

    private static string LegendHint(ValueTracker tracker, ValueTracker.Group group)
    {
        // This gives "1 element" but "3 elements".
        var countText = group.Count == 1 ? "1 element" : $"{group.Count} elements";
        if (group.IsMissing)
            return countText + " — no " + tracker.DisplayName + " property on these types.";
        if (group.IsNull)
            return countText + " — the value is null.";
        var value = group.Value;
        // Strings and value types are shown by value. Any other object gets the "this exact
        // instance" wording with its type name.
        if (value is null || value is string || value.GetType().IsValueType)
            return countText + " — value " + ValueFormatter.Format(group.Value);
        return $"{countText} — this exact {value.GetType().Name} instance: {ValueFormatter.Format(value)}";
    }
}

/// <summary>
/// Helpers for the UI self-test: verdict lines on stdout, counted as passes and failures, and pixel
/// checks on rendered bitmaps.
/// </summary>
public sealed partial class DevToolsWindow
{
    /// <summary>Writes a PASS or FAIL verdict line under the prefix and returns the result.</summary>
    internal static bool ReportCheck(string prefix, string name, bool ok)
    {
        // The line has the form "<prefix> PASS <name>" or "<prefix> FAIL <name>".
        Console.WriteLine($"{prefix} {(ok ? "PASS" : "FAIL")} {name}");
        return ok;
    }

    /// <summary>Records a check under the UITEST prefix and counts it as a pass or a failure.</summary>
    private static void UiCheck(string name, bool ok)
    {
        // The counters are static, so results add up across every check in the run.
        if (ReportCheck("UITEST", name, ok))
            s_uiPass++;
        else
            s_uiFail++;
    }

    /// <summary>Whether any pixel in the rect (clipped to the bitmap) is brighter than mid-gray.</summary>
    private static bool AnyBrightPixel(RenderTargetBitmap bitmap, PixelRect area)
    {
        // Clipping keeps every read inside the locked buffer. An empty or fully outside rect
        // reports false without copying any pixels.
        area = area.Intersect(new PixelRect(new PixelPoint(0, 0), bitmap.PixelSize));
        if (area.Width <= 0 || area.Height <= 0)
            return false;
        using var pixels = new WriteableBitmap(bitmap.PixelSize, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var locked = pixels.Lock();
        bitmap.CopyPixels(locked);
        for (var y = area.Y; y < area.Bottom; y++)
            for (var x = area.X; x < area.Right; x++)
            {
                // Bgra8888 read as a little-endian int puts blue in the low byte, then green, then
                // red. So red is at >>16 and blue at &0xff, and the 0.299/0.587/0.114 weights give
                // luma on a 0–255 scale. Values are premultiplied, so a half-transparent white
                // counts as darker.
                var pixel = Marshal.ReadInt32(locked.Address, y * locked.RowBytes + x * 4);
                if (0.299 * ((pixel >> 16) & 0xff) + 0.587 * ((pixel >> 8) & 0xff) + 0.114 * (pixel & 0xff) > 128)
                    return true;
            }
        return false;
    }
}

public sealed partial class DevToolsWindow
{
    /// <summary>
    /// Whether DrawImage takes its source rect in the source bitmap's pixels rather than its logical
    /// units: a 192-dpi bitmap, lime on its left logical half and black on the right, is drawn through
    /// a source rect at x=50 into a 96-dpi target, and the target is checked for green.
    /// </summary>
    private static bool CropRectIsInSourcePixels()
    {
        // At 192 dpi, 200×200 pixels is 100×100 logical units. Lime covers logical x 0–50, which
        // is pixels 0–100. A source rect at x=50 therefore lands on lime if read as pixels
        // (50–100) and on black if read as logical units (50–100).
        using var source = new RenderTargetBitmap(new PixelSize(200, 200), new Vector(192, 192));
        using (var drawing = source.CreateDrawingContext())
        {
            drawing.FillRectangle(Brushes.Lime, new Rect(0, 0, 50, 100));
            drawing.FillRectangle(Brushes.Black, new Rect(50, 0, 50, 100));
        }

        using var target = new RenderTargetBitmap(new PixelSize(8, 8), new Vector(96, 96));
        using (var drawing = target.CreateDrawingContext())
            drawing.DrawImage(source, new Rect(50, 0, 50, 50), new Rect(0, 0, 8, 8));
        var pointer = Marshal.AllocHGlobal(256);
        try
        {
            // 8 pixels × 4 bytes is a 32-byte stride, and 8 rows make 256 bytes. The center offset
            // is (4·8+4)·4 = 144, and +1 there is the green byte of BGRA.
            target.CopyPixels(new PixelRect(0, 0, 8, 8), pointer, 256, 32);
            var pixels = new byte[256];
            Marshal.Copy(pointer, pixels, 0, 256);
            const int center = (4 * 8 + 4) * 4;   // x=4, y=4
            return pixels[center + 1] > 64;       // green: the lime half came through
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }
}

public sealed partial class DevToolsWindow
{
    private static async Task WaitUntil(Func<bool> condition, int timeoutMs = 3000)
    {
        var start = Environment.TickCount64;
        // The condition is tested before each 25 ms wait. On timeout this returns quietly without
        // signalling, so callers must check the condition again themselves.
        while (!condition() && Environment.TickCount64 - start < timeoutMs)
            await Task.Delay(25);
    }

    private static bool XrefIsSound(byte[] pdf)
    {
        // Latin-1 maps each byte to exactly one char, so string indices equal byte offsets. The
        // offset checks below depend on that.
        var text = Encoding.Latin1.GetString(pdf);
        var xref = text.LastIndexOf("\nxref\n", StringComparison.Ordinal);
        if (xref < 0)
            return false;
        // lines[0] is "xref" and lines[1] is the subsection header "0 N". Entry n sits at
        // lines[n+2], and its first 10 chars are the byte offset. This assumes '\n' line ends
        // throughout.
        var lines = text.Substring(xref + 1).Split('\n');
        if (lines.Length < 2 || !lines[1].StartsWith("0 ", StringComparison.Ordinal))
            return false;
        // N must count the free entry 0 plus at least one object.
        if (!int.TryParse(lines[1].Split(' ')[1], out var size) || size < 2)
            return false;
        for (var number = 1; number < size; number++)
        {
            var entry = lines[number + 2];
            if (entry.Length < 10 || !long.TryParse(entry.Substring(0, 10), out var offset))
                return false;
            if (offset <= 0 || offset >= pdf.Length)
                return false;
            // Every offset must point exactly at the "n 0 obj" header of its own object number.
            if (!text.Substring((int)offset).StartsWith($"{number} 0 obj", StringComparison.Ordinal))
                return false;
        }
        // The trailer's /Size must agree with the xref count.
        return text.Contains($"/Size {size}", StringComparison.Ordinal);
    }

    private static int CountOf(string text, string needle)
    {
        var count = 0;
        // Matching resumes after the end of each hit, so matches never overlap: "aa" occurs once
        // in "aaa".
        for (var index = text.IndexOf(needle, StringComparison.Ordinal); index >= 0; index = text.IndexOf(needle, index + needle.Length, StringComparison.Ordinal))
            count++;
        return count;
    }
}
/// <summary>
/// Stages a held popup for a screenshot: opens a menu flyout at the first button that has a flyout,
/// holds the moment, expands the held scene in the tree, pins :pointerover on the first menu item
/// and shows the Styles tab.
/// </summary>
public sealed partial class DevToolsWindow
{
    private async Task StageHoldForScreenshot()
    {
        // If no button carries a flyout, nothing is staged.
        if (_inspectedRoot.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Flyout is not null) is not { } button)
            return;
        var menu = new MenuFlyout();
        menu.Items.Add(new MenuItem { Header = "Deploy to eu-central", InputGesture = new KeyGesture(Key.D, KeyModifiers.Control) });
        menu.Items.Add(new MenuItem { Header = "Restart gateway" });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Drain node…" });
        menu.ShowAt(button);
        // Staging continues even if no popup shows up within the timeout.
        await WaitUntil(() => AvaDevTools.Hold.PopupDiagnostics.ScanOpen(_inspectedRoot).Popups.Count > 0);
        HoldMoment.Engage(_inspectedRoot);
        await WaitUntil(() => HoldMoment.IsHeld(_inspectedRoot));
        // Expand the held scene so a screenshot shows *what* is held — the menu items, not just the
        // label proving that something was.
        ExpandHeldScene();
        if (_inspectedRoot.GetVisualDescendants().OfType<MenuItem>().FirstOrDefault() is { } item)
        {
            HoldMoment.PinClass(item, ":pointerover", true);
            if (_treeDoc.FindLine(item) is { } line)
                _treeView.SetSelectedLine(line, focus: true, ensureVisible: true);
            SelectTab("Styles");
        }
    }

    /// <summary>
    /// Opens the probe's hold host and expands it down to the menu items — so the held scene is
    /// READ in the tree, not inferred from a caption. Returns its line.
    /// </summary>
    private TreeLine? ExpandHeldScene()
    {
        if (HoldMoment.SessionFor(_inspectedRoot) is not { } session
            || session.HeldHostRoots.FirstOrDefault() is not { } hostRoot
            || _treeDoc.FindLine(hostRoot) is not { } hostLine)
        {
            return null;
        }
        _treeDoc.Expand(hostLine, allDescendants: true);
        // Expanding a placeholder can reveal new ones. The cap of 20 rounds keeps this loop
        // finite.
        for (var i = 0; i < 20; i++)
        {
            var placeholder = _treeDoc.Lines.FirstOrDefault(l => l.Kind == TreeLineKind.Placeholder && IsDescendantLineOf(l, hostLine));
            if (placeholder is null)
                break;
            _treeDoc.ExpandPlaceholder(placeholder, false);
        }
        return hostLine;
    }
}

public sealed partial class DevToolsWindow
{
    private static IEnumerable<Control> FlattenControls(Control control)
    {
        yield return control;
        // Only panels, borders, buttons and scroll viewers are walked. Content that isn't a
        // Control, and other content hosts, end the descent there.
        IEnumerable<Control> children = control switch
        {
            Panel panel => panel.Children,
            Border { Child: { } child } => new[] { child },
            Button { Content: Control content } => new[] { content },
            ScrollViewer { Content: Control content } => new[] { content },
            _ => Enumerable.Empty<Control>(),
        };
        foreach (var child in children)
            foreach (var descendant in FlattenControls(child))
                yield return descendant;
    }

    /// <summary>
    /// Raises a KeyDown on the tree's input target, the element that receives keys in the app.
    /// </summary>
    private void RaiseKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Source is set to the target itself, so handlers see the key as coming from it.
        _treeView.InputTarget.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Source = _treeView.InputTarget,
            Key = key,
            KeyModifiers = modifiers,
        });
    }

    /// <summary>A press at a point in the tree view's own coordinates, through the handler the
    /// pointer events use.</summary>
    private void Press(Avalonia.Point pos, int clickCount = 1, KeyModifiers modifiers = KeyModifiers.None)
    {
        _treeView.HandlePress(pos, modifiers, rightButton: false, clickCount: clickCount);
    }
}

/// <summary>
/// Injects a raw pointer event through Avalonia's InputManager by reflection — the route a physical
/// mouse event takes — so the window's handlers are reached by a genuine routed event.
/// </summary>
public sealed partial class DevToolsWindow
{
    private static void InjectRawPointer(TopLevel root, Avalonia.Point position, string eventType)
    {
        var inputAssembly = typeof(InputElement).Assembly;
        var pointerType = inputAssembly.GetType("Avalonia.Input.Pointer")!;
        var rawArgsType = inputAssembly.GetType("Avalonia.Input.Raw.RawPointerEventArgs")!;
        // InputRoot is non-public. If it can't be read, the injection is silently skipped.
        var inputRoot = typeof(TopLevel).GetProperty("InputRoot", BindingFlags.Instance | BindingFlags.NonPublic)?
            .GetValue(root);
        if (inputRoot is null)
            return;
        // The device is created once and reused. A press and a later release or move then come
        // from the same device, which keeps its pointer state between calls.
        if (s_uiTestPointerDevice is null)
        {
            var id = (int)pointerType.GetMethod("GetNextFreeId", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
                .Invoke(null, null)!;
            var pointer = Activator.CreateInstance(pointerType, id, PointerType.Mouse, true);
            s_uiTestPointerDevice = Activator.CreateInstance(inputAssembly.GetType("Avalonia.Input.MouseDevice")!, pointer);
        }

        // The timestamp is 0 and no modifiers are held.
        var args = Activator.CreateInstance(rawArgsType, s_uiTestPointerDevice!, 0UL, inputRoot,
            Enum.Parse(inputAssembly.GetType("Avalonia.Input.Raw.RawPointerEventType")!, eventType), position,
            Enum.ToObject(inputAssembly.GetType("Avalonia.Input.RawInputModifiers")!, 0))!;
        // LeaveWindow events aren't hit-tested. Every other event type throws when nothing is
        // under the point.
        if (eventType is not "LeaveWindow")
        {
            var hit = root.InputHitTest(position)
                ?? throw new InvalidOperationException($"UITEST injector: nothing hit at {position}");
            var hitProperty = rawArgsType.GetProperty("InputHitTestResult", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException("UITEST injector: no InputHitTestResult property");
            var holder = Activator.CreateInstance(hitProperty.PropertyType)!;
            // Both tuple fields get the same hit element.
            hitProperty.PropertyType.GetField("Item1")!.SetValue(holder, hit);
            hitProperty.PropertyType.GetField("Item2")!.SetValue(holder, hit);
            hitProperty.SetValue(args, holder);
        }

        var inputManagerType = inputAssembly.GetType("Avalonia.Input.InputManager")!;
        var manager = inputManagerType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
            .GetValue(null)!;
        inputManagerType.GetMethod("ProcessInput")!.Invoke(manager, new[] { args });
    }
}

/// <summary>
/// MCP helpers for the self-test: tool calls sent as textual MCP JSON-RPC requests.
/// </summary>
public sealed partial class DevToolsWindow
{
    /// <summary>Runs the check with MCP input switched off, restoring the previous setting afterwards.</summary>
    private static async Task<bool> WithInputOff(Func<Task<bool>> check)
    {
        var was = McpInput.Allowed;
        McpInput.Allowed = false;
        // The finally block restores the setting even when the check throws.
        try { return await check(); } finally { McpInput.Allowed = was; }
    }

    /// <summary>
    /// name and argumentsJson are spliced in as-is. name must need no JSON escaping, and
    /// argumentsJson must already be a JSON value. The request id is always 9.
    /// </summary>
    private static Task<string> McpCall(string name, string argumentsJson)
        => McpServer.HandleForTestAsync("{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/call\",\"params\":{\"name\":\"" + name + "\",\"arguments\":" + argumentsJson + "}}");
}

public sealed partial class DevToolsWindow
{
    /// <summary>The input element hit at the element's center, or null when the center can't be
    /// translated into the inspected root.</summary>
    private IInputElement? HitAt(Visual element)
    {
        // The center is computed in the element's own coordinates. The result is null when the
        // element and the inspected root share no visual root.
        if (element.TranslatePoint(new Avalonia.Point(element.Bounds.Width / 2, element.Bounds.Height / 2), _inspectedRoot) is not { } center)
            return null;
        return _inspectedRoot.InputHitTest(center);
    }

    /// <summary>
    /// Whether something other than the element, its descendants or its ancestors is hit at the
    /// element's center.
    /// </summary>
    private bool CoveredNow(Visual element)
    {
        var hit = HitAt(element) as Visual;
        // Nothing hit counts as not covered, and so does a hit on the element's own subtree or its
        // ancestor chain.
        return hit is not null && hit != element
            && !element.IsVisualAncestorOf(hit) && !hit.IsVisualAncestorOf(element);
    }
}
