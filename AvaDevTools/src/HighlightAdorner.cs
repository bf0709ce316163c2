/*
 * Overlays a target: the margin is drawn as an outer band, the padding as an inner band, the
 * content as a fill, then a 1-pixel border and a size label. Margin and padding are read from the
 * target on every render. The label is placed by LabelOffset, either above the target or inside
 * its top edge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Globalization;

namespace AvaDevTools
{
    /// <summary>
    /// 工具引擎的元素高亮 adorner:用半透明蓝色盖住目标元素的内容区,并把外边距/内边距显示成橙/绿环带,
    /// 顶部铺一张 "宽 × 高" 小标签。Padding / Margin 从目标的属性读取,读不到的类型退化为 0。
    /// </summary>
    internal sealed class HighlightAdorner : Control
    {
        /// <summary>
        /// The target is read only for margin, padding and label placement. The size comes from
        /// this adorner's own Bounds.
        /// </summary>
        private readonly Visual _target;

        public HighlightAdorner(Visual target)
        {
            _target = target;
            IsHitTestVisible = false; // 永不拦截命中测试
        }

        /// <summary>附加提示,拼进尺寸标签前面一起显示。</summary>
        public string? Info { get; set; }

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;

            // A target that is not Layoutable is treated as having zero margin.
            var margin = (_target as Layoutable)?.Margin ?? default;
            // Padding is read only from these three control kinds. Any other target gets zero.
            var padding = _target switch
            {
                TemplatedControl c => c.Padding,
                Decorator d => d.Padding,
                TextBlock t => t.Padding,
                _ => default(Thickness),
            };

            // Margin 环带(外扩区域整体刷橙)
            if (margin != default)
            {
                // For example, 100×40 bounds with a margin of 10 give a 120×60 outer rectangle, so
                // the band is drawn 10 px outside the adorner's own bounds.
                context.DrawGeometry(s_marginBrush, null, Band(bounds.Inflate(margin), bounds));
            }

            var innerRect = bounds.Deflate(padding);
            // If the padding leaves no positive inner area, no padding band is drawn and the whole
            // bounds is filled as content.
            if (padding != default && innerRect.Width > 0 && innerRect.Height > 0)
            {
                context.DrawGeometry(s_paddingBrush, null, Band(bounds, innerRect));
                context.FillRectangle(s_contentBrush, innerRect);
            }
            else
            {
                context.FillRectangle(s_contentBrush, bounds);
            }

            context.DrawRectangle(null, s_borderPen, bounds);
            DrawSizeLabel(context, bounds);
        }

        private void DrawSizeLabel(DrawingContext context, Rect rect)
        {
            // The label shows the adorner's size with up to two decimals, for example "120.5 ×
            // 40".
            var text = $"{rect.Width:0.##} × {rect.Height:0.##}";
            if (Info is { Length: > 0 })
                text = Info + "  " + text;
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Avalonia.Media.Typeface.Default, 11, Brushes.White);
            var offsetY = LabelOffset(_target, formatted.Height);
            var labelRect = new Rect(new Point(0, offsetY), new Size(formatted.Width + 8, formatted.Height + 4));
            context.FillRectangle(s_labelBrush, labelRect);
            context.DrawText(formatted, labelRect.TopLeft + new Avalonia.Vector(4, 2));
        }

        /// <summary>
        /// 标签默认画在目标上方(<c>-(高+6)</c>);若这样会超出 <c>TopLevel</c> 的顶缘,
        /// 就改画在目标内部、顶缘下方 2px 处。找不到顶层时保留原值。
        /// </summary>
        internal static double LabelOffset(Visual target, double textHeight)
        {
            // With a 14-pixel-high label, the default offset is -20. If that point maps above the
            // top level's top edge (Y < 0), the label moves to 2 px inside the target.
            var offsetY = -textHeight - 6;
            var host = TopLevel.GetTopLevel(target);
            if (host is not null &&
                target.TranslatePoint(new Point(0, offsetY), host) is { Y: < 0 })
            {
                offsetY = 2;
            }
            return offsetY;
        }

        /// <summary>两矩形之间那圈环带(outer 去掉 inner 的部分)的几何。</summary>
        private static Geometry Band(Rect outer, Rect inner) =>
            new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(outer), new RectangleGeometry(inner));

        private static readonly IBrush s_contentBrush = new SolidColorBrush(Color.FromArgb(80, 91, 167, 247));
        private static readonly IBrush s_marginBrush = new SolidColorBrush(Color.FromArgb(69, 255, 165, 0));
        private static readonly IBrush s_paddingBrush = new SolidColorBrush(Color.FromArgb(69, 111, 194, 111));
        private static readonly IBrush s_labelBrush = new SolidColorBrush(Color.FromArgb(208, 32, 32, 32));
        private static readonly IPen s_borderPen = new Pen(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), 1);
    }
}
