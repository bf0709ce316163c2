using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// Frame-time history, oldest on the left, drawn directly rather than through an ItemsControl.
/// Height is the interval, so higher is slower; the dashed line is the window's own budget, and
/// a frame over twice it is marked as a hitch.
/// </summary>
internal sealed class Sparkline : Control
{
    // Static: these are handed to DrawingContext and would otherwise re-allocate per paint.
    private static readonly IPen s_linePen = new Pen(new SolidColorBrush(Color.FromRgb(111, 207, 151)));
    private static readonly IPen s_budgetPen = new Pen(new SolidColorBrush(Color.FromRgb(74, 78, 89)), 1,
        new DashStyle([2, 2], 0));
    private static readonly IBrush s_slowBrush = new SolidColorBrush(Color.FromRgb(255, 138, 127));

    private double _budgetMs;
    private IReadOnlyList<double> _samples = [];

    public Sparkline()
    {
        Width = 120;
        Height = 20;
        // Purely a display, so it takes no pointer input.
        IsHitTestVisible = false;
    }

    public void Update(IReadOnlyList<double> samples, double budgetMs)
    {
        _samples = samples;
        _budgetMs = budgetMs;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        if (w <= 1 || h <= 1 || _samples.Count < 2) return;

        // Scale to the window's own budget so a 16 ms frame at 60 Hz and a 7 ms frame at 144 Hz
        // read as equally close to the edge; the ceiling keeps outliers from flattening the rest.
        var ceiling = Math.Max(_budgetMs * 3, 1);
        // Zero until a budget exists, so no hitch marks are drawn before then.
        var slowLine = _budgetMs * 2;

        // At least two samples are guaranteed above, so no division by zero; 180 samples across
        // 120 px gives about 0.67 px per step.
        var step = w / (_samples.Count - 1);

        if (_budgetMs > 0)
        {
            var y = h - h * Math.Min(_budgetMs / ceiling, 1);
            context.DrawLine(s_budgetPen, new Point(0, y), new Point(w, y));
        }

        var figure = new PathFigure { IsClosed = false, IsFilled = false };
        var segments = new PathSegments();

        for (var i = 0; i < _samples.Count; i++)
        {
            // Values over the ceiling are clamped to the top edge.
            var point = new Point(i * step, h - h * Math.Min(_samples[i] / ceiling, 1));
            if (i == 0) figure.StartPoint = point;
            else segments.Add(new LineSegment { Point = point });

            if (slowLine > 0 && _samples[i] > slowLine)
                context.FillRectangle(s_slowBrush, new Rect(point.X - 0.5, 0, 1.5, h));
        }

        figure.Segments = segments;
        context.DrawGeometry(null, s_linePen, new PathGeometry { Figures = [figure] });
    }
}
