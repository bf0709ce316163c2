using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace AvaDevTools.Tree;

// Painting of the surface: only the rows inside the viewport are drawn, back to front — row
// background (selection, hover, flash), track mark, indent guides, chevron, placeholder chip, the
// markup segments, the frozen outline, the step buttons of the selected line and the column cells.
internal sealed partial class TreeEditorView
{
    private void RenderSurface(DrawingContext ctx)
    {
        var size = _surface.Bounds.Size;
        // A transparent fill makes the whole surface hit-testable, so presses and the wheel below
        // the last row still reach it.
        ctx.FillRectangle(Brushes.Transparent, new Rect(size));
        double rail = Columns.Sum(c => c.Width);
        double railX = size.Width - rail;
        var doc = _document;
        if (doc is not null && doc.Lines.Count > 0)
        {
            // The row under the top edge is the first one drawn, and the partly visible row at the
            // bottom is the last. For example, offset 30 and height 190 draw rows 1 to 11.
            int first = Math.Max(0, (int)(_offset / LineH));
            int last = Math.Min(doc.Lines.Count - 1, (int)((_offset + size.Height) / LineH));
            long now = Environment.TickCount64;
            for (int i = first; i <= last; i++)
                RenderLine(ctx, doc.Lines[i], i, size.Width, railX, now);
        }
        // Column edges run the full height, also below the last row. The edge being dragged in the
        // header is drawn in the accent pen.
        double x = railX;
        for (int c = 0; c < Columns.Count; c++)
        {
            double edge = Math.Floor(x) + 0.5;
            ctx.DrawLine(c == _activeColumnEdge ? s_columnEdgeActive : s_columnSeparator, new Point(edge, 0), new Point(edge, size.Height));
            x += Columns[c].Width;
        }
    }

    private void RenderLine(DrawingContext ctx, TreeLine line, int index, double width, double railX, long now)
    {
        double y = index * LineH - _offset;
        var row = new Rect(0, y, width, LineH);
        bool selected = ReferenceEquals(line, _selectedLine);
        if (selected) ctx.FillRectangle(s_selection, row);
        else if (ReferenceEquals(line, _hoverLine)) ctx.FillRectangle(s_hover, row);

        // A flash fades out linearly over FlashMs. For example, 450 ms after the change the row is
        // tinted at half of the starting alpha.
        long age = now - line.FlashTick;
        if (age >= 0 && age < FlashMs)
        {
            byte alpha = (byte)(0x60 * (1 - age / (double)FlashMs));
            ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(alpha, s_flashColor.R, s_flashColor.G, s_flashColor.B)), row);
        }

        if (_trackMarkProvider?.Invoke(line) is { } mark) DrawTrackMark(ctx, mark, y);

        // One guide per enclosing level, under the chevron of the ancestor line it belongs to.
        double guideBase = LeftPad + TrackGutterW + ChevronW / 2;
        for (int d = 0; d < line.Depth; d++)
        {
            double gx = Math.Floor(guideBase + d * IndentW) + 0.5;
            ctx.DrawLine(s_guide, new Point(gx, y), new Point(gx, y + LineH));
        }

        // Only element lines with children have an expander, the same rule as IsOverChevron.
        if (line is { Kind: TreeLineKind.Element, HasChildren: true })
        {
            var chevron = Chevron(line.IsExpanded);
            chevron.Draw(ctx, new Point(ChevronX(line) + (ChevronW - chevron.Width) / 2, y + (LineH - chevron.Height) / 2));
        }

        // The markup ends before the column rail, or before the step buttons on the selected line.
        double limit = railX - ColumnGap;
        if (selected && StepButtons(line, index) is (var back, var forward, var backOn, var backReveals, var forwardOn, var forwardReveals))
        {
            DrawStepButton(ctx, back, StepGlyph(up: true, backReveals), backOn);
            DrawStepButton(ctx, forward, StepGlyph(up: false, forwardReveals), forwardOn);
            limit = Math.Min(limit, back.X - 4);
        }

        var cached = GetCachedLine(line);
        double textX = TextX(line);
        // The chip and the frozen outline hug the text, 2 px left (clear of the chevron) and 4 px
        // right, and stop at the limit.
        var around = new Rect(textX - 2, y + 2, Math.Max(0, Math.Min(cached.TotalWidth + 6, limit - textX + 2)), LineH - 4);
        if (line.Kind == TreeLineKind.Placeholder)
            ctx.DrawRectangle(s_placeholderBg, s_placeholderPen, around, 3, 3);
        DrawSpans(ctx, cached, textX, y, limit);
        if (line.IsFrozen)
            ctx.DrawRectangle(null, s_frozenPen, around, 3, 3);

        // Cells are right-aligned with 6 px to spare, like the header titles above them.
        double cellX = railX;
        foreach (var column in Columns)
        {
            var text = column.GetCellText(line);
            if (!string.IsNullOrEmpty(text) && column.Width > 10)
            {
                var cell = new TextLayout(text, s_typeface, ColumnFontSizePx, Palette.TextSecondary, TextAlignment.Right,
                    TextWrapping.NoWrap, TextTrimming.CharacterEllipsis, maxWidth: column.Width - 10);
                cell.Draw(ctx, new Point(cellX + 4, y + (LineH - cell.Height) / 2));
            }
            cellX += column.Width;
        }
    }

    /// <summary>The mark in the gutter left of the indent: one bar split into up to three colour
    /// bands. A line whose element has the tracked property gets a full-width bar; others (closing,
    /// covering and property-less lines) a thin one.</summary>
    private static void DrawTrackMark(DrawingContext ctx, TrackMark mark, double y)
    {
        var (first, second, third, owns) = mark;
        var colors = new List<Color> { first };
        if (second is { } c2) colors.Add(c2);
        if (third is { } c3) colors.Add(c3);
        double top = y + 3, height = LineH - 6, band = height / colors.Count;
        double w = owns ? 5 : 2;
        for (int k = 0; k < colors.Count; k++)
            ctx.FillRectangle(TrackBrush(colors[k]), new Rect(LeftPad, top + k * band, w, band));
    }

    /// <summary>A step button; one without a target is drawn faded.</summary>
    private static void DrawStepButton(DrawingContext ctx, Rect rect, TextLayout glyph, bool enabled)
    {
        using (ctx.PushOpacity(enabled ? 1 : 0.35))
        {
            ctx.DrawRectangle(s_stepBg, null, rect, 3, 3);
            glyph.Draw(ctx, new Point(rect.X + (rect.Width - glyph.Width) / 2, rect.Y + (rect.Height - glyph.Height) / 2));
        }
    }
}
