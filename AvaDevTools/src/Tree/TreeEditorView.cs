using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Linq;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Reactive;
using Avalonia.Threading;

namespace AvaDevTools.Tree;

/// <summary>
/// The flat-row tree editor surface. Each visible line of the <see cref="TreeDocument"/> is painted as
/// colour-coded markup segments (one cached <c>TextLayout</c> per segment, ellipsized at the right), with
/// an expander for branches and up/down step buttons on the selected Control line. A click selects, a
/// click on the expander toggles a branch, Ctrl+click or a context request raises
/// <see cref="LineContextRequested"/>, a single click on a placeholder raises
/// <see cref="PlaceholderPickRequested"/> and a double click expands it. The arrow keys, Home, End,
/// PageUp, PageDown, Space and Return navigate and expand. Visible elements are watched for changes of
/// the column properties and flash their line.
/// </summary>
internal sealed partial class TreeEditorView : Grid
{
    // ---- visual constants ---------------------------------------------------
    public const double LineH = 19;
    private const double FontSizePx = 12;
    private const double ColumnFontSizePx = 10.5;
    private const double IndentW = 14;
    private const double LeftPad = 6;
    private const double ChevronW = 13;
    /// <summary>Space between the markup text and the value columns at the right (fixed, not resizable).</summary>
    private const double ColumnGap = 8;
    private const int FlashMs = 900;

    private static readonly Typeface s_typeface = new(Palette.Mono, weight: FontWeight.Normal);
    private static readonly IBrush s_tag = new SolidColorBrush(Color.FromRgb(0x6F, 0xA8, 0xFF));
    private static readonly IBrush s_attr = new SolidColorBrush(Color.FromRgb(0x9C, 0xDC, 0xFE));
    private static readonly IBrush s_str = new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78));
    private static readonly IBrush s_punct = new SolidColorBrush(Color.FromRgb(0x80, 0x88, 0x96));
    private static readonly IBrush s_tagDim = new SolidColorBrush(Color.FromArgb(0x80, 0x6F, 0xA8, 0xFF));
    private static readonly IBrush s_attrDim = new SolidColorBrush(Color.FromArgb(0x80, 0x9C, 0xDC, 0xFE));
    private static readonly IBrush s_strDim = new SolidColorBrush(Color.FromArgb(0x80, 0xCE, 0x91, 0x78));
    private static readonly IBrush s_punctDim = new SolidColorBrush(Color.FromArgb(0x80, 0x80, 0x88, 0x96));
    private static readonly IBrush s_selection = new SolidColorBrush(Color.FromArgb(0x38, 0x5B, 0x8C, 0xFF));
    private static readonly IBrush s_hover = new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
    private static readonly IPen s_guide = new Pen(new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF)));
    private static readonly IPen s_placeholderPen = new Pen(new SolidColorBrush(Color.FromArgb(0x70, 0x5B, 0x8C, 0xFF)), 1, DashStyle.Dash);
    private static readonly IBrush s_placeholderBg = new SolidColorBrush(Color.FromArgb(0x0E, 0x5B, 0x8C, 0xFF));
    private static readonly IPen s_columnSeparator = new Pen(new SolidColorBrush(Color.FromArgb(0x16, 0xFF, 0xFF, 0xFF)));
    private static readonly IPen s_columnEdgeActive = new Pen(new SolidColorBrush(Color.FromArgb(0xC8, 0x7F, 0xA7, 0xFF)), 1.5);
    private static readonly Color s_flashColor = Color.FromRgb(0xE5, 0xA5, 0x3A);
    private static readonly IBrush s_frozen = new SolidColorBrush(Color.FromRgb(0xA8, 0xD8, 0xF0));
    private static readonly IPen s_frozenPen = new Pen(new SolidColorBrush(Color.FromArgb(0xB4, 0xA8, 0xD8, 0xF0)), 1.5, DashStyle.Dot, PenLineCap.Round);
    private static readonly Cursor s_handCursor = new(StandardCursorType.Hand);
    private static readonly IBrush s_stepBg = new SolidColorBrush(Color.FromRgb(0x2A, 0x2D, 0x36));
    private static readonly Dictionary<Color, IBrush> s_trackBrushes = new();
    private static bool s_dumped;

    /// <summary>Lazily-built per-line display cache: the markup text as segments with
    /// one TextLayout each and the total advance width.</summary>
    private sealed class CachedLine
    {
        public TextLayout[] Texts = Array.Empty<TextLayout>();
        public double TotalWidth;
    }

    private readonly Dictionary<TreeLine, CachedLine> _lineCache = new();
    private readonly Surface _surface;
    private readonly ScrollBar _vbar;

    private readonly Dictionary<AvaloniaObject, TreeLine> _live = new();
    private EventHandler<AvaloniaPropertyChangedEventArgs>? _liveHandler;

    private DispatcherTimer? _flashTimer;
    private long _lastFlash;

    private TreeDocument? _document;
    private DispatcherTimer? _pickTimer;
    private TreeLine? _pendingPick;
    private TreeLine? _selectedLine;
    private TreeLine? _hoverLine;
    private int _activeColumnEdge = -1;
    private double _offset;
    private bool _updatingBar;

    /// <summary>Value columns shown in the right rail.</summary>
    public List<ITreeColumn> Columns { get; } = new();

    public TreeEditorView()
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        _surface = new Surface(this);
        _vbar = new ScrollBar { Orientation = Orientation.Vertical };
        SetColumn(_surface, 0);
        SetColumn(_vbar, 1);
        Children.Add(_surface);
        Children.Add(_vbar);
        _vbar.GetObservable(RangeBase.ValueProperty).Subscribe(new AnonymousObserver<double>(v =>
        {
            // UpdateScrollBar sets Value itself. Without the _updatingBar guard, that write would
            // echo back here and re-run the live-subscription refresh. Changes under half a pixel
            // are also ignored as echoes of the current offset.
            if (_updatingBar || Math.Abs(v - _offset) < 0.5) return;
            _offset = v;
            _surface.InvalidateVisual();
            RefreshLiveSubscriptions();
        }));
        _surface.SizeChanged += (_, _) => LayoutChangedRefresh();
        // The handler is registered for both Direct and Bubble routing so context requests raised
        // on the surface itself are also caught.
        _surface.AddHandler(ContextRequestedEvent, (_, e) => SurfaceContextRequested(e),
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>Index of the highlighted column edge; -1 for none.</summary>
    public int ActiveColumnEdge
    {
        get => _activeColumnEdge;
        set
        {
            if (_activeColumnEdge == value) return;
            _activeColumnEdge = value;
            _surface.InvalidateVisual();
        }
    }

    /// <summary>Fired when an announced selection moves to a line backed by an element.</summary>
    public event Action<AvaloniaObject>? SelectedElementChanged;

    /// <summary>Raised on a context request or Ctrl+click of a line, for the host's flyout.</summary>
    public event Action<TreeLine>? LineContextRequested;

    /// <summary>Raised when a step button is clicked: the element and whether the step goes up.</summary>
    public event Action<AvaloniaObject, bool>? StepRequested;
    /// <summary>Raised when a single click on a placeholder line is not followed by a second click.</summary>
    public event Action<TreeLine>? PlaceholderPickRequested;

    /// <summary>Optional marks provider set by the host. Setting it refreshes the layout.</summary>
    public Func<TreeLine, TrackMark?>? TrackMarkProvider
    {
        get => _trackMarkProvider;
        set { _trackMarkProvider = value; LayoutChangedRefresh(); }
    }
    private Func<TreeLine, TrackMark?>? _trackMarkProvider;

    /// <summary>Optional property whose changes on visible elements flash their line.</summary>
    public AvaloniaProperty? TrackedLiveProperty
    {
        get => _trackedLiveProperty;
        set { _trackedLiveProperty = value; RefreshLiveSubscriptions(); }
    }
    private AvaloniaProperty? _trackedLiveProperty;

    /// <summary>Focusable element for keyboard navigation.</summary>
    public Control InputTarget => _surface;

    public TreeDocument? Document
    {
        get => _document;
        set
        {
            // Handlers are moved off the old document before the swap, so its splices no longer
            // rebuild this view.
            if (_document is not null) { _document.Spliced -= OnSpliced; _document.Reset -= OnReset; }
            _document = value;
            if (_document is not null) { _document.Spliced += OnSpliced; _document.Reset += OnReset; }
            _selectedLine = null;
            _hoverLine = null;
            _offset = 0;
            // The cache is keyed by TreeLine instances of the old document, so it is emptied with
            // it.
            _lineCache.Clear();
            LayoutChangedRefresh();
        }
    }

    /// <summary>The selected line — null when none.</summary>
    public TreeLine? SelectedLine => _selectedLine;

    public void SetSelectedLine(TreeLine? line, bool announce = true, bool ensureVisible = true, bool focus = false)
    {
        // A click elsewhere (or a selection from another source) cancels a half-pending
        // single-click placeholder pick.
        if (_pendingPick is not null && !ReferenceEquals(_pendingPick, line)) CancelPendingPick();
        _selectedLine = line;
        if (ensureVisible && line is not null) EnsureVisible(line);
        // focus also moves the keyboard focus to the tree, so the arrow keys go on from the line.
        if (focus) _surface.Focus();
        _surface.InvalidateVisual();
        // Placeholder lines and lines without an element are selected but never announced.
        if (announce && line is { Kind: not TreeLineKind.Placeholder } && line.Element is { } element)
            SelectedElementChanged?.Invoke(element);
    }

    /// <summary>Scroll the smallest amount needed to bring <paramref name="line"/> fully into view.</summary>
    public void EnsureVisible(TreeLine line)
    {
        if (_document is null) return;
        int index = _document.IndexOf(line);
        if (index < 0) return;
        double top = index * LineH;
        // Scrolling up leaves one row of margin above the line. Scrolling down places the line
        // with one row of margin below it. For example, with viewport 190, offset 0 and index 12,
        // top = 228 and the offset becomes 228 − 190 + 38 = 76. LayoutChangedRefresh then clamps
        // the offset to the extent.
        if (top < _offset) _offset = Math.Max(0, top - LineH);
        else if (top + LineH > _offset + ViewportH) _offset = top - ViewportH + LineH * 2;
        LayoutChangedRefresh();
    }

    public void Refresh() => LayoutChangedRefresh();

    /// <summary>Full rebuild of the line segments and display caches and a repaint.</summary>
    internal void InvalidateAllLines()
    {
        if (_document is not null)
            foreach (var line in _document.Lines) line.InvalidateSegments();
        _lineCache.Clear();
        _surface.InvalidateVisual();
    }

    /// <summary>Unhook property observers and stop the flash timer.</summary>
    public void DetachLive()
    {
        if (_liveHandler is not null)
            foreach (var control in _live.Keys) control.PropertyChanged -= _liveHandler;
        _live.Clear();
        _flashTimer?.Stop();
    }

    // --- document + viewport bookkeeping ---------------------------------

    private void OnSpliced(int index, int removed, int added)
    {
        _lineCache.Clear();
        // A splice that starts above the first visible pixel shifts the offset by the net line
        // change, so the rows on screen stay put. For example, with offset 400, a splice at index
        // 10 that removes 1 and adds 3 moves the offset by 2 × 19 = 38 to 438. A splice at or
        // below the top leaves the offset alone.
        if (index * LineH < _offset - 0.5)
            _offset += (added - removed) * LineH; // growth above the view keeps what's on screen stable
        // A splice that removed the selected line moves the selection to the element's new line,
        // or else to the nearest surviving ancestor.
        if (_selectedLine is not null && _document!.IndexOf(_selectedLine) < 0)
        {
            var again = _selectedLine.Element is { } element ? _document.FindLine(element) : null;
            if (again is not null) _selectedLine = again;
            else
            {
                var ancestor = _selectedLine.ParentLine;
                while (ancestor is not null && _document.IndexOf(ancestor) < 0) ancestor = ancestor.ParentLine;
                SetSelectedLine(ancestor, ensureVisible: false);
            }
        }
        // Lines from one before the splice through the added range are checked for a flash younger
        // than FlashMs. The timer is re-armed so a fade that was running still repaints after the
        // rebuild.
        for (int i = Math.Max(0, index - 1); i <= index + added && i < _document!.Lines.Count; i++)
        {
            if (Environment.TickCount64 - _document.Lines[i].FlashTick < FlashMs) { ArmFlashTimer(); break; }
        }
        LayoutChangedRefresh();
    }

    private void OnReset()
    {
        _lineCache.Clear();
        _hoverLine = null;
        var element = _selectedLine?.Element;
        // After a reset the selection follows its element to the new line. If the element is gone,
        // the selection is cleared once the old line is no longer in the document.
        if (element is not null && _document?.FindLine(element) is { } again) _selectedLine = again;
        else if (_selectedLine is not null && (_document?.IndexOf(_selectedLine) ?? -1) < 0)
            _selectedLine = null;
        LayoutChangedRefresh();
    }

    private void LayoutChangedRefresh()
    {
        ClampOffset();
        UpdateScrollBar();
        _surface.InvalidateVisual();
        RefreshLiveSubscriptions();
    }

    private double ViewportH => _surface.Bounds.Height;

    private double ExtentH => (_document?.Lines.Count ?? 0) * LineH;

    /// <summary>
    /// The offset is kept within 0 to extent − viewport. For example, 50 lines in a 190 px viewport
    /// allow offsets 0 to 760. A document shorter than the viewport always gets 0.
    /// </summary>
    private void ClampOffset() => _offset = Math.Max(0, Math.Min(_offset, Math.Max(0, ExtentH - ViewportH)));

    private void UpdateScrollBar()
    {
        _updatingBar = true;
        _vbar.Maximum = Math.Max(0, ExtentH - ViewportH);
        // The viewport size is floored at 1 because the surface height is 0 before the first
        // layout.
        _vbar.ViewportSize = Math.Max(1, ViewportH);
        _vbar.SmallChange = LineH * 3;
        _vbar.LargeChange = Math.Max(LineH, ViewportH);
        _vbar.Value = _offset;
        _updatingBar = false;
    }

    private TreeLine? LineAtY(double y)
    {
        if (_document is null) return null;
        if (y < 0 || y > ViewportH) return null;
        // Only y values inside the viewport map to rows. Adding the offset turns surface
        // coordinates into document rows of LineH each.
        int index = (int)((y + _offset) / LineH);
        return index >= 0 && index < _document.Lines.Count ? _document.Lines[index] : null;
    }

    // --- layout of a row's left column -----------------------------------

    /// <summary>Width of the gutter reserved for track marks. Zero when no mark provider is set.</summary>
    private double TrackGutterW => _trackMarkProvider is null ? 0 : 8;

    /// <summary>
    /// For example, at depth 2 with a mark provider set, the chevron sits at 6 + 8 + 28 = 42 and
    /// the text starts at 55.
    /// </summary>
    private double ChevronX(TreeLine line) => LeftPad + TrackGutterW + line.Depth * IndentW;

    private double TextX(TreeLine line) => ChevronX(line) + ChevronW;

    /// <summary>Cached step glyph; the 👁 variant in the accent colour marks a step that reveals its target.</summary>
    private static TextLayout StepGlyph(bool up, bool reveals)
    {
        if (!reveals) return up
            ? s_stepUp ??= new TextLayout("▲", s_typeface, 10, Palette.TextSecondary)
            : s_stepDown ??= new TextLayout("▼", s_typeface, 10, Palette.TextSecondary);
        return up
            ? s_stepUpEye ??= new TextLayout("👁▲", s_typeface, 10, Palette.AccentSoft)
            : s_stepDownEye ??= new TextLayout("👁▼", s_typeface, 10, Palette.AccentSoft);
    }
    private static TextLayout? s_stepUp;
    private static TextLayout? s_stepUpEye;
    private static TextLayout? s_stepDown;
    private static TextLayout? s_stepDownEye;

    /// <summary>Geometry for the up / down step buttons on a Control line: near the right edge,
    /// before the column rail, with a flag per direction that resolves. Null when the line is not a
    /// Control with an element, neither direction resolves, or there is no room left of the rail.</summary>
    private (Rect Back, Rect Forward, bool BackEnabled, bool BackReveals, bool ForwardEnabled, bool ForwardReveals)? StepButtons(TreeLine line, int index)
    {
        if (_document is not { } doc || line is not { Kind: TreeLineKind.Element } || line.Element is not { } element) return null;
        var (back, reveals) = doc.ResolveStep(element, ancestor: true);
        var (forward, forwardReveals) = doc.ResolveStep(element, ancestor: false);
        if (back is null && forward is null) return null;
        double y = index * LineH - _offset;
        double rail = Columns.Sum(c => c.Width);
        const double w = 32, gap = 4;
        // The two buttons take 32 + 4 + 32 = 68 px, so starting 74 px left of the rail leaves 6 px
        // before the gap. For example, with width 600 and rail 200, x = 600 − 200 − 8 − 74 = 318.
        // The Max keeps the base at least 40 before the 74 is subtracted.
        double x = Math.Max(40, _surface.Bounds.Width - rail - ColumnGap) - 74;
        // The buttons are hidden rather than drawn over the markup when fewer than 24 px remain
        // after the text start.
        if (x < TextX(line) + 24) return null;
        return (new Rect(x, y + 1, w, LineH - 2), new Rect(x + w + gap, y + 1, w, LineH - 2), back is not null, reveals, forward is not null, forwardReveals);
    }

    /// <summary>
    /// The hit area reaches 3 px left of the chevron slot, so a near miss still toggles. Only
    /// Control lines with children have an expander.
    /// </summary>
    private bool IsOverChevron(TreeLine line, double x) =>
        line is { Kind: TreeLineKind.Element, HasChildren: true }
        && x >= ChevronX(line) - 3 && x <= ChevronX(line) + ChevronW - 1;

    // --- input ------------------------------------------------------------

    private void SurfacePressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        _surface.Focus();
        var point = e.GetCurrentPoint(_surface);
        var pointerPosition = e.GetPosition(_surface);
        if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsRightButtonPressed) return;
        if (HandlePress(pointerPosition, e.KeyModifiers, point.Properties.IsRightButtonPressed, e.ClickCount))
            e.Handled = true;
    }

    /// <summary>Pointer-activation core of <see cref="SurfacePressed"/> — step buttons
    /// (selected Control line only), right-click select, Ctrl+click context request, expander
    /// toggles and placeholder pick/expand presses. Returns whether the press was consumed.</summary>
    internal bool HandlePress(Point pos, KeyModifiers modifiers, bool rightButton, int clickCount)
    {
        // Every press cancels a pending pick first. The second press of a double click therefore
        // stops the single-click picker, and only the expand happens.
        CancelPendingPick();
        var line = LineAtY(pos.Y);
        if (line is null) return false;
        // A right press only selects, without scrolling, and returns false so the press stays
        // unhandled. The context menu comes from SurfaceContextRequested.
        if (rightButton) { SetSelectedLine(line, ensureVisible: false); return false; }   // no scroll
        if (ReferenceEquals(line, _selectedLine))
        {
            // The row index is recomputed from the pointer y, which matches IndexOf for the line
            // that LineAtY returned.
            if (StepButtons(line, (int)((pos.Y + _offset) / LineH)) is (var back, var forward, var backEnabled, _, var forwardEnabled, _))
            {
                // The flag is true only when that direction resolved to a target, so a button with
                // no target never raises StepRequested.
                if (backEnabled && back.Contains(pos)) { StepRequested?.Invoke(line.Element!, true); return true; }
                if (forwardEnabled && forward.Contains(pos)) { StepRequested?.Invoke(line.Element!, false); return true; }
            }
        }
        // The modifier must be exactly Control; Ctrl+Shift+click falls through to a normal click.
        if (modifiers == KeyModifiers.Control) { SetSelectedLine(line, ensureVisible: false); LineContextRequested?.Invoke(line); return true; }
        if (IsOverChevron(line, pos.X)) { ToggleExpand(line); return true; }
        SetSelectedLine(line, ensureVisible: false);
        if (line.Kind == TreeLineKind.Placeholder)
        {
            // Single click asks for the picker; a double click expands the placeholder in place.
            if (clickCount == 2) _document?.ExpandPlaceholder(line);
            else
            {
                _pendingPick = line;
                // The timer is created once and reused. Restarting it on each press measures the
                // 280 ms from the latest single click.
                if (_pickTimer is null)
                {
                    _pickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
                    _pickTimer.Tick += (_, _) =>
                    {
                        _pickTimer.Stop();
                        // The pending line is re-checked against the document because a splice
                        // during the wait may have removed it.
                        if (_pendingPick is { } p && _document?.IndexOf(p) >= 0) PlaceholderPickRequested?.Invoke(p);
                        _pendingPick = null;
                    };
                }
                _pickTimer.Stop(); _pickTimer.Start();
            }
        }
        else if (clickCount == 2 && line is { Kind: TreeLineKind.Element, HasChildren: true })
            ToggleExpand(line);
        return true;
    }

    private void CancelPendingPick() { _pickTimer?.Stop(); _pendingPick = null; }

    // --- hit-test geometry for inline-edit anchoring ---------------------

    /// <summary>Internal: current pixel scroll offset.</summary>
    internal double ScrollOffset => _offset;
    /// <summary>Internal: step button rects for a line. Null when not rendered.</summary>
    internal (Rect Back, Rect Forward, bool BackEnabled, bool BackReveals, bool ForwardEnabled, bool ForwardReveals)? StepButtonsFor(TreeLine line)
    {
        int index = _document?.IndexOf(line) ?? -1;
        return index < 0 ? null : StepButtons(line, index);
    }

    /// <summary>Internal: the point just after the expander slot at the bottom of a line.</summary>
    internal Point LineAnchorPoint(TreeLine line)
    {
        int index = _document?.IndexOf(line) ?? -1;
        // A line outside the document yields the origin.
        return index < 0 ? new Point(0, 0) : new Point(ChevronX(line) + ChevronW, (index + 1) * LineH - _offset);
    }

    /// <summary>Internal: text x / row centre of a line for edit-in-place hosting.</summary>
    internal Point LineTextPoint(TreeLine line)
    {
        int index = _document?.IndexOf(line) ?? -1;
        // A line outside the document yields a point far outside the viewport.
        return index < 0 ? new Point(-1, -10000) : new Point(TextX(line) + 6, index * LineH - _offset + LineH / 2);
    }

    /// <summary>Internal: the chevron-slot x/row of a line for edit-in-place hosting.</summary>
    internal Point LineChevronPoint(TreeLine line)
    {
        int index = _document?.IndexOf(line) ?? -1;
        return index < 0 ? new Point(-1, -10000) : new Point(ChevronX(line) + 4, index * LineH - _offset + LineH / 2);
    }

    private void SurfaceContextRequested(Avalonia.Input.ContextRequestedEventArgs e)
    {
        // Select the line under the pointer (or keep the current one) without scrolling.
        TreeLine? line = null; if (e.TryGetPosition(_surface, out var point)) line = LineAtY(point.Y);
        line ??= _selectedLine; if (line is null) return;
        SetSelectedLine(line, ensureVisible: false);
        LineContextRequested?.Invoke(line);
        e.Handled = true;
    }

    private void SurfaceMoved(PointerEventArgs e)
    {
        var point = e.GetPosition(_surface);
        var line = LineAtY(point.Y);
        if (!ReferenceEquals(line, _hoverLine)) { _hoverLine = line; _surface.InvalidateVisual(); }
        bool hand = line is not null && (IsOverChevron(line, point.X) || line.Kind == TreeLineKind.Placeholder);
        if (!hand && line is not null && ReferenceEquals(line, _selectedLine)
            && StepButtons(line, (int)((point.Y + _offset) / LineH)) is (var back, var forward, var backEnabled, _, var forwardEnabled, _))
            hand = backEnabled && back.Contains(point) || forwardEnabled && forward.Contains(point);
        _surface.Cursor = hand ? s_handCursor : null;
    }

    private void SurfaceExited()
    {
        if (_hoverLine is not null) { _hoverLine = null; _surface.InvalidateVisual(); }
    }

    private void SurfaceWheel(Avalonia.Input.PointerWheelEventArgs e)
    {
        // One wheel notch (Delta.Y = 1) scrolls 3 lines, 57 px. Overshoot is clamped in
        // LayoutChangedRefresh.
        _offset -= e.Delta.Y * LineH * 3;
        LayoutChangedRefresh();
        e.Handled = true;
    }

    private void SurfaceKeyDown(KeyEventArgs e)
    {
        var doc = _document;
        // Any modifier leaves the key unhandled, so shortcuts reach other handlers.
        if (doc is null || e.KeyModifiers != KeyModifiers.None) return;
        switch (e.Key)
        {
            case Key.Up: MoveSelection(-1); e.Handled = true; break;
            case Key.Down: MoveSelection(+1); e.Handled = true; break;
            // A page moves by the visible row count minus one, and by at least 1. For example, a
            // 190 px viewport steps 9 lines.
            case Key.PageUp: MoveSelection(-Math.Max(1, (int)(ViewportH / LineH) - 1)); e.Handled = true; break;
            case Key.PageDown: MoveSelection(+Math.Max(1, (int)(ViewportH / LineH) - 1)); e.Handled = true; break;
            case Key.Home:
                if (doc.Lines.Count > 0) SetSelectedLine(doc.Lines[0]);
                e.Handled = true; break;
            case Key.End:
                if (doc.Lines.Count > 0) SetSelectedLine(doc.Lines[^1]);
                e.Handled = true; break;
            case Key.Left:
                // Left collapses an expanded Control. Otherwise it moves to the parent, as in
                // usual tree keyboard handling.
                if (_selectedLine is { Kind: TreeLineKind.Element, IsExpanded: true } l) doc.Collapse(l);
                else if (_selectedLine?.ParentLine is { } parent) SetSelectedLine(parent);
                e.Handled = true; break;
            case Key.Right:
                if (_selectedLine?.Kind == TreeLineKind.Placeholder) doc.ExpandPlaceholder(_selectedLine);
                else if (_selectedLine is { Kind: TreeLineKind.Element, HasChildren: true } r)
                {
                    if (!r.IsExpanded) doc.Expand(r);
                    else if (doc.FirstChildLine(r) is { } child) SetSelectedLine(child);
                }
                e.Handled = true; break;
            case Key.Space:
                if (_selectedLine?.Kind == TreeLineKind.Placeholder) doc.ExpandPlaceholder(_selectedLine);
                else if (_selectedLine is { } sel) ToggleExpand(sel);
                e.Handled = true; break;
            case Key.Return:
                if (_selectedLine?.Kind == TreeLineKind.Placeholder) { doc.ExpandPlaceholder(_selectedLine); e.Handled = true; }
                // Return is handled only on a placeholder; otherwise it bubbles on.
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        var doc = _document;
        if (doc is null || doc.Lines.Count == 0) return;
        // With no selection the index starts at −1, so Down selects the first line and Up clamps
        // to it.
        int index = _selectedLine is not null ? doc.IndexOf(_selectedLine) : -1;
        index = Math.Clamp(index + delta, 0, doc.Lines.Count - 1);
        SetSelectedLine(doc.Lines[index]);
    }

    private void ToggleExpand(TreeLine line)
    {
        var doc = _document;
        if (doc is null || line.Kind != TreeLineKind.Element || !line.HasChildren) return;
        if (line.IsExpanded) doc.Collapse(line);
        else doc.Expand(line);
    }

    /// <summary>Show the next level under an element line, as the Right key does.</summary>
    public void VisualChildrenRequested(TreeLine line) => _document?.Expand(line);

    /// <summary>Expand an element line with its whole subtree, as Shift+Right does.</summary>
    public void ExpandFullySelected(TreeLine line) => _document?.Expand(line, allDescendants: true);

    /// <summary>Fold an element line's children into one ⋯ placeholder, as Shift+Left does.</summary>
    public void FoldRequested(TreeLine line) => _document?.CollapseChildrenToPlaceholder(line);

    /// <summary>Fold an element line's descendants into placeholders but keep the app's own views,
    /// as Shift+Down does.</summary>
    public void FoldKeepingPlaceholdersRequested(TreeLine line) => _document?.FoldDescendantsKeepViews(line);

    // --- live property subscriptions (only the visible rows) -------------

    private void RefreshLiveSubscriptions()
    {
        var doc = _document;
        // && binds tighter than ||. Subscriptions are dropped when there is no document, or when
        // no column has a LiveProperty and no tracked property is set.
        if (doc is null || Columns.All(c => c.LiveProperty is null) && _trackedLiveProperty is null) { DetachLive(); return; }
        _liveHandler ??= OnLiveChanged;
        int first = Math.Max(0, (int)(_offset / LineH));
        // The +1 includes the partly visible bottom row. For example, offset 10 and viewport 190
        // give first = 0 and last = 200 / 19 + 1 = 11, clamped to the last line.
        int lastIndex = Math.Min(doc.Lines.Count - 1, (int)((_offset + ViewportH) / LineH) + 1);
        var wanted = new Dictionary<AvaloniaObject, TreeLine>();
        for (int i = first; i <= lastIndex && i < doc.Lines.Count; i++)
        {
            var line = doc.Lines[i];
            if (line.Kind != TreeLineKind.Element || line.Element is not { } e) continue;
            wanted[e] = line;
        }
        // Unsubscribe stale, subscribe new.
        foreach (var stale in _live.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
        {
            stale.PropertyChanged -= _liveHandler;
            _live.Remove(stale);
        }
        foreach (var kv in wanted)
        {
            // The handler is attached only to elements not already watched, so it is never
            // attached twice. The line mapping is still rewritten because a splice can give an
            // element a new TreeLine object.
            if (!_live.ContainsKey(kv.Key)) kv.Key.PropertyChanged += _liveHandler;
            _live[kv.Key] = kv.Value;
        }
    }

    private void OnLiveChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Events from elements no longer in _live are ignored, since one can arrive after its row
        // scrolled out.
        if (sender is not AvaloniaObject control || !_live.TryGetValue(control, out var line)) return;
        bool known = (_trackedLiveProperty is not null && Equals(e.Property, _trackedLiveProperty))
            || Columns.Any(c => Equals(c.LiveProperty, e.Property));
        if (!known) return;
        line.FlashTick = Environment.TickCount64;
        _surface.InvalidateVisual();
        ArmFlashTimer();
    }

    internal void ArmFlashTimer()
    {
        // Each flash pushes _lastFlash forward. The 90 ms timer keeps repainting and stops itself
        // once FlashMs has passed since the most recent flash.
        _lastFlash = Environment.TickCount64;
        if (_flashTimer is null)
        {
            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            _flashTimer.Tick += (_, _) =>
            {
                _surface.InvalidateVisual();
                if (Environment.TickCount64 - _lastFlash > FlashMs) _flashTimer.Stop();
            };
        }
        if (!_flashTimer.IsEnabled) _flashTimer.Start();
    }

    // --- painting ---------------------------------------------------------

    private CachedLine GetCachedLine(TreeLine line)
    {
        if (_lineCache.TryGetValue(line, out var cached)) return cached;
        var segments = line.Segments;
        // Closing lines and template parts use the half-alpha brushes. Dim and Frozen segments
        // ignore this flag.
        bool dim = line.Kind == TreeLineKind.Closing || line.IsTemplatePart;
        var texts = new TextLayout[segments.Count];
        double total = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            texts[i] = new TextLayout(segments[i].Text, s_typeface, FontSizePx, BrushFor(segments[i].Kind, dim));
            // Trailing whitespace is counted so the spaces between segments survive when layouts
            // are placed end to end.
            total += texts[i].WidthIncludingTrailingWhitespace;
        }
        cached = new CachedLine { Texts = texts, TotalWidth = total };
        _lineCache[line] = cached;
        return cached;
    }

    private static IBrush BrushFor(TreeSegmentKind kind, bool dim) => kind switch
    {
        TreeSegmentKind.Dim => Palette.TextSecondary,
        TreeSegmentKind.Tag => dim ? s_tagDim : s_tag,
        TreeSegmentKind.Attr => dim ? s_attrDim : s_attr,
        TreeSegmentKind.Str => dim ? s_strDim : s_str,
        TreeSegmentKind.Frozen => s_frozen,
        _ => dim ? s_punctDim : s_punct,
    };

    private static TextLayout Ellipsis() => s_ellipsis ??= new TextLayout("…", s_typeface, FontSizePx, Palette.TextSecondary);
    private static TextLayout? s_ellipsis;

    private static IBrush TrackBrush(Color color)
    {
        // One brush is kept per distinct colour in a static map shared by all views. It is never
        // pruned.
        if (!s_trackBrushes.TryGetValue(color, out var brush)) s_trackBrushes[color] = brush = new SolidColorBrush(color);
        return brush;
    }

    private static TextLayout Chevron(bool expanded) => expanded
        ? s_chevronDown ??= new TextLayout("▾", s_typeface, 11, Palette.TextSecondary)
        : s_chevronRight ??= new TextLayout("▸", s_typeface, 11, Palette.TextSecondary);
    private static TextLayout? s_chevronRight;
    private static TextLayout? s_chevronDown;

    /// <summary>Draw <c>cached</c> starting at <c>x</c>, clipping at <c>limit</c> and switching to
    /// an ellipsis when the next layout would overflow.</summary>
    private static void DrawSpans(DrawingContext ctx, CachedLine cached, double x, double y, double limit)
    {
        foreach (var tl in cached.Texts)
        {
            double w = tl.WidthIncludingTrailingWhitespace;
            // A segment that would come within 4 px of the limit is replaced by an ellipsis. The
            // ellipsis is drawn only if it fits, and nothing after it is drawn.
            if (x + w > limit - 4)
            {
                var ell = Ellipsis();
                if (x + ell.Width <= limit) ell.Draw(ctx, new Point(x, y + (LineH - ell.Height) / 2));
                break;
            }
            tl.Draw(ctx, new Point(x, y + (LineH - tl.Height) / 2));
            x += w;
        }
    }

    private sealed class Surface : Control
    {
        private readonly TreeEditorView _owner;
        public Surface(TreeEditorView owner)
        {
            _owner = owner;
            Focusable = true;
            ClipToBounds = true;
        }
        public override void Render(DrawingContext context) => _owner.RenderSurface(context);
        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e) { base.OnPointerPressed(e); _owner.SurfacePressed(e); }
        protected override void OnPointerMoved(PointerEventArgs e) { base.OnPointerMoved(e); _owner.SurfaceMoved(e); }
        protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); _owner.SurfaceExited(); }
        protected override void OnPointerWheelChanged(Avalonia.Input.PointerWheelEventArgs e) { base.OnPointerWheelChanged(e); _owner.SurfaceWheel(e); }
        /// <summary>
        /// Only keys the base control left unhandled reach the navigation switch.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (!e.Handled) _owner.SurfaceKeyDown(e); }
    }
}
