/*
 * Draws a 2-pixel, corner-radius-3 ring around the control's own bounds and ignores hit testing,
 * so it can be laid over a target without taking its pointer input.
 */
using Avalonia;
using Avalonia.Media;

namespace AvaDevTools
{
    /// <summary>焦点环:在目标外围画一圈圆角描边,不参与命中测试。</summary>
    internal sealed class FocusRingAdorner : Avalonia.Controls.Control
    {
        public FocusRingAdorner()
        {
            IsHitTestVisible = false;
        }

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            // Inflating by 1 centres the 2-pixel pen one pixel outside the bounds, so the stroke
            // covers the band from the bounds edge to 2 px outside it.
            context.DrawRectangle(null, s_ringPen, bounds.Inflate(1), 3, 3);
        }

        private static readonly IPen s_ringPen = new Pen(new SolidColorBrush(Color.FromRgb(0xE8, 0xC8, 0x6F)), 2);
    }
}
