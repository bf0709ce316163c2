using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace AvaDevTools.Variants
{
    /// <summary>
    /// Window size. Every window among the roots is resized to the point's width, and height when it has one — a narrow window is where toolbars
    /// and rows stack or clip, a wide one is where controls strand at the far end of a row. Whether the size took is read back from the bounds the
    /// layout settled at.
    /// </summary>
    internal sealed class WindowSizeAxis : VariantAxis
    {
        public override string Id => "size";
        public override string Name => "Window size";

        public override string Varies =>
            "the size of the application's windows — the narrow end where things stack and the wide end where they strand";

        // From a narrow window through phones, a tablet and a laptop up to 4K.
        public override IReadOnlyList<VariantChoice> Suggested { get; } =
            [
                Size(360, 640, "Narrow"), Size(393, 852, "Phone"), Size(430, 932, "Large phone"),
                Size(820, 1180, "Tablet"), Size(1280, 800, "Laptop"), Size(1920, 1080, "HD"),
                Size(2560, 1440, "QHD"), Size(3840, 2160, "4K"),
            ];

        // Narrow: the end of the range where responsive layout actually happens.
        public override IReadOnlyList<VariantChoice> Default => [Suggested[0]];

        public override string TypedHint => "1024x768";

        public override bool TryParse(string typed, out VariantChoice? choice, out string? why)
        {
            choice = null;
            // Accepts x, X, × or * as the separator. "1024x768" splits into two parts, "1024" into
            // one. Three or more parts are refused, and an empty string fails the number parse.
            var parts = typed.Trim().Split('x', 'X', '×', '*');
            if (parts.Length is < 1 or > 2
                || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
            {
                why = $"“{typed}” is not a size. Window size takes 1024x768, or a width on its own.";
                return false;
            }

            // 120–8000 px, for width and height alike.
            if (width is < VariantLimits.NarrowestWidth or > VariantLimits.WidestWidth)
            {
                why = $"{width:0} px is outside {VariantLimits.NarrowestWidth:0}–{VariantLimits.WidestWidth:0} px — beyond that a pass measures a window nothing could be laid out in.";
                return false;
            }

            // Without a height, the point changes only width and leaves height as it is.
            double? height = null;
            if (parts.Length == 2)
            {
                if (!double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
                {
                    why = $"“{parts[1].Trim()}” is not a height. Window size takes 1024x768.";
                    return false;
                }

                if (h is < VariantLimits.ShortestHeight or > VariantLimits.TallestHeight)
                {
                    why = $"{h:0} px is outside {VariantLimits.ShortestHeight:0}–{VariantLimits.TallestHeight:0} px.";
                    return false;
                }

                height = h;
            }

            choice = Size(width, height, null);
            why = null;
            return true;
        }

        private static VariantChoice Size(double width, double? height, string? nickname)
        {
            // For example, Size(360, 640, "Narrow") gives token "360x640" and label "Narrow · 360
            // × 640". A width alone gives "1024" and "1024 px wide".
            var token = height is { } h ? $"{width:0}x{h:0}" : width.ToString("0", CultureInfo.InvariantCulture);
            var geometry = height is { } hh ? $"{width:0} × {hh:0}" : $"{width:0} px wide";
            var label = nickname is null ? geometry : $"{nickname} · {geometry}";
            return new VariantChoice(token, label, () => new Point(width, height));
        }

        internal sealed class Point : Variant
        {
            // A window manager may round a resize by a few pixels; a difference up to this still counts as the requested size.
            private const double SizeTolerance = 4;

            private readonly double _width;
            private readonly double? _height;
            /// <summary>
            /// Reset by every TryApply and filled by TryConfirm, so it describes the latest
            /// confirmation only.
            /// </summary>
            private string? _caveat;

            public Point(double width, double? height = null)
            {
                _width = width;
                _height = height;
            }

            public override string Axis => "Window size";
            public override string Label => _height is { } h ? $"{_width:0} × {h:0}" : $"{_width:0} px wide";

            public override string Token => _height is { } h
                ? $"{_width:0}x{h:0}"
                : _width.ToString("0", CultureInfo.InvariantCulture);

            public override string? Caveat => _caveat;

            // Every window among the roots is resized through the ledger; whether the size really took is read back afterwards — in TryConfirm,
            // from the bounds the layout actually settled at.
            public override bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string? refusal)
            {
                _caveat = null;
                // Only Window roots are resized. Other top levels are left untouched and do not
                // cause a refusal while at least one window exists.
                var windows = roots.OfType<Window>().ToList();
                if (windows.Count == 0)
                {
                    refusal = "nothing here is a window — an embedded top level has no size of its own to set";
                    return false;
                }

                foreach (var window in windows)
                {
                    // A window that sizes itself to its content snaps back the next time it is measured, so SizeToContent is set to Manual while the
                    // point is in force and restored on the way out.
                    ledger.Set(window, Window.SizeToContentProperty, SizeToContent.Manual);

                    // Resizable and in the normal state, because Width and Height are ignored otherwise; both go through the ledger.
                    ledger.Set(window, Window.CanResizeProperty, true);
                    // The state goes into the ledger only when it actually changes.
                    if (window.WindowState != WindowState.Normal) ledger.Set(window, Window.WindowStateProperty, WindowState.Normal);

                    // Recorded before the write, so the restore sees the earlier local value
                    // rather than the one set here.
                    RecordSize(window, ledger, Layoutable.WidthProperty, window.Bounds.Width);
                    window.Width = _width;
                    if (_height is { } height)
                    {
                        RecordSize(window, ledger, Layoutable.HeightProperty, window.Bounds.Height);
                        window.Height = height;
                    }
                }

                refusal = null;
                return true;
            }

            // Records the restore for one size property: the earlier local value when there was one; otherwise the window is held at its measured
            // size and the local value is cleared once the dispatcher reaches background priority.
            private static void RecordSize(Window window, RestoreLedger ledger, AvaloniaProperty<double> property, double actual)
            {
                // Must be checked before the new size is written, or every restore would find a
                // local value.
                var hadLocal = RestoreLedger.HasLocalValue(window, property);
                var previous = window.GetValue(property);
                ledger.Record(() =>
                {
                    if (hadLocal) window.SetValue(property, previous);
                    else
                    {
                        // A measured size of 0 means the window was never laid out. In that case
                        // nothing is held, and the value is only cleared.
                        if (actual > 0) window.SetValue(property, actual);
                        Dispatcher.UIThread.Post(() => window.ClearValue(property), DispatcherPriority.Background);
                    }
                });
            }

            public override bool TryConfirm(IReadOnlyList<TopLevel> roots, out string? refusal)
            {
                // Zero-width windows are left out of the check entirely, so they never become
                // misfits.
                var windows = roots.OfType<Window>().Where(w => w.Bounds.Width > 0).ToList();
                if (windows.Count == 0)
                {
                    refusal = "no window here has a size to read — they are minimised or not laid out yet, so there is nothing that could say whether the size took";
                    return false;
                }

                var fitting = windows.Where(Fits).ToList();
                if (fitting.Count == 0)
                {
                    // Chosen by width alone. The message reports the closest window's full bounds.
                    var closest = windows.OrderBy(w => Math.Abs(w.Bounds.Width - _width)).First();
                    refusal = $"the window would not go to {Label} — it is {closest.Bounds.Width:0} × {closest.Bounds.Height:0} px, held there by a minimum "
                              + "size or the window manager, so this is the baseline under another name";
                    return false;
                }

                // One fitting window is enough to confirm the point; the windows that did not take the size are named in the caveat.
                var misfit = windows.Except(fitting).ToList();
                // Singular or plural wording follows the number of misfits.
                _caveat = misfit.Count == 0 ? null
                    : $"{Naming(misfit)} would not go to {Label} and {(misfit.Count == 1 ? "was" : "were")} "
                      + $"read at {(misfit.Count == 1 ? "its" : "their")} own size instead — a minimum size, "
                      + $"or a window manager holding {(misfit.Count == 1 ? "it" : "them")} there";
                refusal = null;
                return true;
            }

            /// <summary>
            /// Width must be within 4 px, so a request for 360 accepts 356 to 364. Height is
            /// checked only when the point has one.
            /// </summary>
            private bool Fits(Window window) =>
                Math.Abs(window.Bounds.Width - _width) <= SizeTolerance
                && (_height is not { } height || Math.Abs(window.Bounds.Height - height) <= SizeTolerance);

            /// <summary>
            /// An untitled or whitespace-titled window is named by its width, truncated. For
            /// example, 359.6 shows as "359".
            /// </summary>
            private static string Naming(IReadOnlyList<Window> windows) => string.Join(", ", windows.Select(
                w => string.IsNullOrWhiteSpace(w.Title)
                    ? $"an untitled {(int)w.Bounds.Width} px window"
                    : $"“{w.Title}”"));
        }
    }
}
