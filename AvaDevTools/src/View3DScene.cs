using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace AvaDevTools;

/// <summary>
/// The 3D tab's surface: every control of the inspected window as a translucent card at its own
/// rectangle, lifted off the window by its depth in the tree and seen from an orbiting camera. The
/// camera is orthographic — yaw turns the stack, pitch tips it, zoom scales it — so each card stays a
/// flat parallelogram and is drawn with one transform. Drag orbits, the wheel zooms, a click selects.
/// </summary>
internal sealed class View3DScene : Control, IDisposable
{
    // The starting camera: a three-quarter view from the left and above.
    private const double DefaultYaw = -0.55, DefaultPitch = 0.38, DefaultZoom = 1.0;
    private const double DragThreshold = 3;

    private static readonly IBrush s_background = Palette.WindowBg;
    private static readonly IBrush s_cardFill = new SolidColorBrush(Color.FromArgb(0x30, 0x5B, 0x8C, 0xFF));
    private static readonly IPen s_edgePen = new Pen(new SolidColorBrush(Color.FromArgb(0x90, 0x8A, 0x8F, 0x9C)), 1);
    private static readonly IPen s_selectedPen = new Pen(Palette.Accent, 2.5);

    /// <summary>One card: the element a click on it selects, its rectangle in window coordinates, its
    /// depth, and every visual whose own paint is drawn on it (more than one when cards are merged).</summary>
    private sealed class Card(Visual owner, Rect bounds, int depth)
    {
        public Visual Owner { get; } = owner;
        public Rect Bounds { get; } = bounds;
        public int Depth { get; } = depth;
        public List<Visual> Members { get; } = [owner];
        public bool HasChildCards { get; set; }
    }

    private readonly Action<Visual> _select;
    private readonly List<Card> _cards = [];
    private TopLevel _root;
    private RenderTargetBitmap? _flattened;
    private Visual? _selected;
    private double _yaw = DefaultYaw, _pitch = DefaultPitch, _zoom = DefaultZoom;
    private View3DTreeMode _mode = View3DTreeMode.VisualMerged;
    private bool _ownPaint = true;
    private double _spacing = 24;
    private double _cardOpacity = 0.9;
    private Point? _pressedAt;
    private Point _lastDrag;
    private bool _dragged;

    public View3DScene(TopLevel root, Action<Visual> select)
    {
        _root = root;
        _select = select;
        ClipToBounds = true;
        // Built when shown, so the window has been laid out and the tab costs nothing until opened.
        AttachedToVisualTree += (_, _) => Rebuild();
    }

    /// <summary>Which tree the cards follow; changing it rebuilds the stack.</summary>
    public View3DTreeMode Mode
    {
        get => _mode;
        set { _mode = value; Rebuild(); }
    }

    /// <summary>
    /// On: each card draws only what its own element paints. Off: each card is the finished window
    /// cropped to its rectangle, so a child's pixels repeat on every card above it.
    /// </summary>
    public bool OwnPaint
    {
        get => _ownPaint;
        set { _ownPaint = value; Rebuild(); }
    }

    /// <summary>Distance between two depth levels, in window units.</summary>
    public double Spacing
    {
        get => _spacing;
        set { _spacing = value; InvalidateVisual(); }
    }

    public double CardOpacity
    {
        get => _cardOpacity;
        set { _cardOpacity = value; InvalidateVisual(); }
    }

    internal (double Yaw, double Pitch, double Zoom) CameraForTest => (_yaw, _pitch, _zoom);

    /// <summary>How many cards show their children's pixels again — none with own paint on.</summary>
    internal int RepeatedPaintForTest() => _ownPaint ? 0 : _cards.Count(c => c.HasChildCards);

    public void SetRoot(TopLevel root)
    {
        if (ReferenceEquals(root, _root))
            return;
        _root = root;
        Rebuild();
    }

    public void SetSelected(Visual? visual)
    {
        _selected = visual;
        InvalidateVisual();
    }

    public void ResetView() => SetCamera(DefaultYaw, DefaultPitch, DefaultZoom);

    public void OrbitBy(double deltaYaw) => SetCamera(_yaw + deltaYaw, _pitch, _zoom);

    public void SetCamera(double yaw, double pitch, double zoom)
    {
        _yaw = yaw;
        // Tipped no further than edge-on, so the stack never turns upside down.
        _pitch = Math.Clamp(pitch, -1.5, 1.5);
        _zoom = Math.Clamp(zoom, 0.1, 10);
        InvalidateVisual();
    }

    /// <summary>Reads the tree again into cards; with own paint off, also takes a new picture of the window.</summary>
    public void Rebuild()
    {
        _cards.Clear();
        _flattened?.Dispose();
        _flattened = null;
        if (_mode == View3DTreeMode.Logical)
        {
            var logical = new HashSet<Visual>(((ILogical)_root).GetSelfAndLogicalDescendants().OfType<Visual>());
            AddLogical(_root, 0, null, logical);
        }
        else
        {
            AddVisual(_root, 0, null);
        }

        var size = _root.Bounds.Size;
        if (!_ownPaint && size.Width >= 1 && size.Height >= 1)
        {
            try
            {
                _flattened = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height)));
                _flattened.Render(_root);
            }
            catch
            {
                // Without a picture the cards are drawn empty.
                _flattened?.Dispose();
                _flattened = null;
            }
        }
        InvalidateVisual();
    }

    private void AddVisual(Visual visual, int depth, Card? parent)
    {
        // The scene never draws itself, which would recurse.
        if (visual == this || !visual.IsVisible || visual.TransformToVisual(_root) is not { } toRoot)
            return;
        var rect = new Rect(visual.Bounds.Size).TransformToAABB(toRoot);
        var card = parent;
        if (_mode == View3DTreeMode.VisualMerged && parent is not null && SameRect(rect, parent.Bounds))
            parent.Members.Add(visual);       // merged: the same rectangle as its card adds no level
        else if (rect.Width > 0 && rect.Height > 0)
            card = AddCard(visual, rect, parent is null ? depth : depth + 1, parent);
        foreach (var child in visual.GetVisualChildren())
            AddVisual(child, card?.Depth ?? depth, card);
    }

    /// <summary>
    /// One card per logical element; the template parts between it and its logical children paint on
    /// its card.
    /// </summary>
    private void AddLogical(Visual element, int depth, Card? parent, HashSet<Visual> logical)
    {
        if (element == this || !element.IsVisible || element.TransformToVisual(_root) is not { } toRoot)
            return;
        var rect = new Rect(element.Bounds.Size).TransformToAABB(toRoot);
        var card = rect.Width > 0 && rect.Height > 0
            ? AddCard(element, rect, parent is null ? depth : depth + 1, parent)
            : parent;
        if (card is not null)
        {
            var parts = new Stack<Visual>(element.GetVisualChildren());
            while (parts.Count > 0)
            {
                var part = parts.Pop();
                if (logical.Contains(part) || part == this || !part.IsVisible)
                    continue;
                card.Members.Add(part);
                foreach (var child in part.GetVisualChildren())
                    parts.Push(child);
            }
        }
        foreach (var child in ((ILogical)element).LogicalChildren.OfType<Visual>())
            AddLogical(child, card?.Depth ?? depth, card, logical);
    }

    private Card AddCard(Visual owner, Rect rect, int depth, Card? parent)
    {
        var card = new Card(owner, rect, depth);
        if (parent is not null)
            parent.HasChildCards = true;
        _cards.Add(card);
        return card;
    }

    private static bool SameRect(Rect a, Rect b)
        => Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5
           && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;

    /// <summary>
    /// Window coordinates of a card at <paramref name="depth"/> to screen coordinates: centred on the
    /// window, lifted by depth × Spacing towards the viewer, turned by yaw about the vertical axis and
    /// by pitch about the horizontal one, projected straight onto the screen.
    /// </summary>
    private Matrix CardMatrix(int depth, int maxDepth)
    {
        var rootSize = _root.Bounds.Size;
        var fit = rootSize.Width > 0 && rootSize.Height > 0
            ? Math.Min(Bounds.Width / rootSize.Width, Bounds.Height / rootSize.Height) * 0.7
            : 1;
        var s = fit * _zoom;
        var z = (depth - maxDepth / 2.0) * _spacing;   // the stack turns about its middle
        double cy = Math.Cos(_yaw), sy = Math.Sin(_yaw), cp = Math.Cos(_pitch), sp = Math.Sin(_pitch);
        double x0 = -rootSize.Width / 2, y0 = -rootSize.Height / 2;
        return new Matrix(
            s * cy, s * sy * sp,
            0, s * cp,
            s * (cy * x0 + sy * z) + Bounds.Width / 2,
            s * (sy * sp * x0 + cp * y0 - cy * sp * z) + Bounds.Height / 2);
    }

    /// <summary>Cards far to near, so nearer cards cover farther ones.</summary>
    private IEnumerable<Card> DrawOrder()
        => Math.Cos(_yaw) * Math.Cos(_pitch) >= 0
            ? _cards.OrderBy(c => c.Depth)
            : _cards.OrderByDescending(c => c.Depth);

    public override void Render(DrawingContext context)
    {
        // The background also makes the whole surface hit-testable for dragging.
        context.FillRectangle(s_background, new Rect(Bounds.Size));
        if (_cards.Count == 0)
            return;
        var maxDepth = _cards.Max(c => c.Depth);
        foreach (var card in DrawOrder())
        {
            using (context.PushTransform(CardMatrix(card.Depth, maxDepth)))
            {
                using (context.PushOpacity(_cardOpacity))
                {
                    context.FillRectangle(s_cardFill, card.Bounds);
                    if (!_ownPaint)
                    {
                        if (_flattened is not null)
                            context.DrawImage(_flattened, card.Bounds, card.Bounds);
                    }
                    else
                    {
                        foreach (var member in card.Members)
                            DrawOwnPaint(context, member);
                    }
                }
                var selected = _selected is not null && card.Members.Contains(_selected);
                context.DrawRectangle(null, selected ? s_selectedPen : s_edgePen, card.Bounds);
            }
        }
    }

    /// <summary>What the visual itself paints, without its children, at its place in the window.</summary>
    private void DrawOwnPaint(DrawingContext context, Visual visual)
    {
        if (visual.TransformToVisual(_root) is not { } toRoot)
            return;
        try
        {
            using (context.PushTransform(toRoot))
            using (context.PushOpacity(visual.Opacity))
                visual.Render(context);
        }
        catch
        {
            // A control that cannot paint outside its own frame leaves its card empty.
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        _pressedAt = _lastDrag = e.GetPosition(this);
        _dragged = false;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressedAt is not { } start)
            return;
        var p = e.GetPosition(this);
        if (!_dragged && Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) < DragThreshold)
            return;
        _dragged = true;
        SetCamera(_yaw + (p.X - _lastDrag.X) * 0.01, _pitch + (p.Y - _lastDrag.Y) * 0.01, _zoom);
        _lastDrag = p;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pressedAt is null)
            return;
        _pressedAt = null;
        e.Pointer.Capture(null);
        if (!_dragged && HitCard(e.GetPosition(this)) is { } card)
        {
            SetSelected(card.Owner);
            _select(card.Owner);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        SetCamera(_yaw, _pitch, _zoom * Math.Pow(1.1, e.Delta.Y));
        e.Handled = true;
    }

    /// <summary>The nearest card under the point.</summary>
    private Card? HitCard(Point point)
    {
        if (_cards.Count == 0)
            return null;
        var maxDepth = _cards.Max(c => c.Depth);
        foreach (var card in DrawOrder().Reverse())
            if (CardMatrix(card.Depth, maxDepth).TryInvert(out var inverse)
                && card.Bounds.Contains(inverse.Transform(point)))
                return card;
        return null;
    }

    public void Dispose()
    {
        _flattened?.Dispose();
        _flattened = null;
        _cards.Clear();
        _selected = null;
    }
}
