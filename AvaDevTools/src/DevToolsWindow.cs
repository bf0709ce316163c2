/*
 * Shows a keyboard tab-order overlay in a dev-tools window and declares the state the window
 * keeps. A checkbox turns numbered badges on or off. Turning them on puts one TabOrderAdorner over
 * each window in the inspection scope. A DispatcherTimer then recomputes each window's order about
 * every 900 ms, and a summary line totals the stops, unreachable controls and whether the order
 * was computed. Every rebuild first removes the existing adorners, so the list of overlays holds
 * exactly the adorners currently in the adorner layers.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace AvaDevTools;

/// <summary>
/// The dev-tools window: a second, native <see cref="Window"/> that inspects the app's live
/// visual tree, with the tree plus a search box and the property inspector.
/// </summary>
public sealed partial class DevToolsWindow : Window
{
    /// <summary>Where "Send feedback" goes - the project's issue tracker.</summary>
    internal const string FeedbackUrl = "https://feedback.example/AvaDevTools/issues";

    /// <summary>
    /// A column-definition string in Avalonia's grid syntax: fixed widths of 200, 64 and 110 around
    /// one star column, with 4-pixel gaps between them.
    /// </summary>
    private const string RowColumns = "200,4,*,4,64,4,110";

    /// <summary>
    /// The inspection surfaces, one per inspected app window. <see cref="InspectionScope.PrimaryRoot"/>
    /// is the window dev tools was opened from; <see cref="InspectionScope.TopLevels"/> holds every
    /// inspected app window.
    /// </summary>
    private readonly InspectionScope _scope;
    private readonly TopLevel _inspectedRoot;
    private Grid? _propertiesHeaderGrid;
    private TabControl? _propertiesTabs;
    private ItemsControl? _propertiesList;
    /// <summary>
    /// Each entry keeps the layer its adorner was added to and the window it describes, so removal
    /// and the timer's re-walk need no lookup.
    /// </summary>
    private readonly List<(TabOrderAdorner Adorner, AdornerLayer Layer, TopLevel Window)> _tabOrderOverlays = [];
    private CheckBox? _tabOrderCheck;
    private TextBlock? _tabOrderSummary;
    private DispatcherTimer? _tabOrderTimer;

    /// <summary>
    /// Wraps a single top-level in an inspection scope, so this window has that top-level as its
    /// only inspected window.
    /// </summary>
    public DevToolsWindow(TopLevel inspectedRoot, DevToolsOptions options)
        : this(InspectionScope.ForTopLevel(inspectedRoot), options)
    {
    }

    /// <summary>Builds the "Tab order" control: enable it, note how many stops each overlaid window
    /// has, and catch a control that can take focus but that Tab never reaches.</summary>
    private Control BuildTabOrderOverlayItem()
    {
        _tabOrderCheck = new CheckBox { Content = "Tab order", FontSize = 12, MinHeight = 24 };
        ToolTip.SetTip(_tabOrderCheck, "Number every keyboard stop in the app, in the order Tab visits them");
        // Fires on both checking and unchecking; the comparison with true treats an indeterminate
        // (null) state as off.
        _tabOrderCheck.IsCheckedChanged += (_, _) => SetTabOrderOverlay(_tabOrderCheck.IsChecked == true);

        // Stays hidden until UpdateTabOrderSummary first finds at least one overlay.
        _tabOrderSummary = new TextBlock
        {
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            MaxWidth = 190, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 0, 0, 2),
            IsVisible = false,
        };

        // Returned as one block: a 1-pixel separator line, then the checkbox, then the summary
        // under it.
        return new StackPanel
        {
            Children =
            {
                new Border { Height = 1, Background = Palette.PanelBorder, Margin = new Thickness(0, 4) },
                _tabOrderCheck,
                _tabOrderSummary,
            },
        };
    }

    /// <summary>
    /// Clears the old overlays first, so repeated calls never stack two badge sets on a window; the
    /// excluded window, if any, gets no new overlay.
    /// </summary>
    private void SetTabOrderOverlay(bool enabled, TopLevel? excluding = null)
    {
        RemoveTabOrderOverlays();
        // Turning off only clears and hides; the timer was already stopped by
        // RemoveTabOrderOverlays.
        if (!enabled) { if (_tabOrderSummary is not null) _tabOrderSummary.IsVisible = false; return; }
        foreach (var window in _scope.TopLevels)
            if (!ReferenceEquals(window, excluding)) AddTabOrderOverlay(window);
        UpdateTabOrderSummary();

        // Tab order changes when the tree does, so resample now and then. A tick re-walks every
        // overlaid window, and it turns off with the overlay.
        _tabOrderTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // The timer is reused across toggles, so unsubscribing before subscribing keeps exactly
        // one Tick handler attached.
        _tabOrderTimer.Tick -= OnTabOrderTick;
        _tabOrderTimer.Tick += OnTabOrderTick;
        _tabOrderTimer.Start();
    }

    private void AddTabOrderOverlay(TopLevel window)
    {
        // Falls back to the first Control found among the window's descendants when the window has
        // no presenter.
        var presenter = window.Presenter ?? window.GetVisualDescendants().OfType<Control>().FirstOrDefault();
        // A window without an adorner layer is skipped quietly, and its stops then don't count in
        // the summary.
        if (presenter is null || AdornerLayer.GetAdornerLayer(presenter) is not { } layer) return;
        var adorner = new TabOrderAdorner(presenter, TabOrder.For(window));
        AdornerLayer.SetAdornedElement(adorner, presenter);
        layer.Children.Add(adorner);
        _tabOrderOverlays.Add((adorner, layer, window));
    }

    private void OnTabOrderTick(object? sender, EventArgs e)
    {
        // The timer stops itself once no overlays remain, so a tick after all overlays were
        // removed does nothing more.
        if (_tabOrderOverlays.Count == 0) { _tabOrderTimer?.Stop(); return; }
        // The presenter a badge belongs to was captured when the overlay switched on; a window that
        // has since swapped its content keeps a stale adorner until the next rebuild.
        foreach (var (adorner, _, window) in _tabOrderOverlays) adorner.Update(TabOrder.For(window));
        UpdateTabOrderSummary();
    }

    private void UpdateTabOrderSummary()
    {
        if (_tabOrderSummary is null) return;
        if (_tabOrderOverlays.Count == 0) { _tabOrderSummary.IsVisible = false; return; }

        // With two windows reporting 5 and 1 stops and 2 unreachable controls in total, the text
        // becomes "6 stops · 2 focusable but never reached".
        var reports = _tabOrderOverlays.Select(o => o.Adorner.Report).ToList();
        var stops = reports.Sum(r => r.Stops.Count);
        var unreachable = reports.Sum(r => r.Unreachable.Count);
        // True if any one window's order was computed rather than taken from the framework.
        var computed = reports.Any(r => r.Source == TabOrderSource.Computed);

        var text = $"{stops} stop{(stops == 1 ? "" : "s")}";
        if (unreachable > 0) text += $" · {unreachable} focusable but never reached";
        if (computed) text += " · computed order, not the framework's own";
        // The custom-routing note is added only alongside the computed-order note.
        if (reports.Any(r => r.HasCustomNavigation) && computed) text += " (the app routes Tab itself)";

        _tabOrderSummary.Text = text;
        _tabOrderSummary.IsVisible = true;
    }

    private void RemoveTabOrderOverlays()
    {
        // Each adorner is removed from the layer recorded when it was added, not from a fresh
        // lookup.
        foreach (var (adorner, layer, _) in _tabOrderOverlays) layer.Children.Remove(adorner);
        _tabOrderOverlays.Clear();
        // Stopping here is what makes a turned-off overlay also stop its resampling.
        _tabOrderTimer?.Stop();
    }

    /// <summary>Re-walks every overlaid window, leaving out the one being closed.</summary>
    private void ResyncTabOrderOverlay(TopLevel? closing = null)
    {
        // Does nothing while the checkbox is unchecked. Otherwise it rebuilds every overlay,
        // skipping the closing window.
        if (_tabOrderCheck?.IsChecked == true) SetTabOrderOverlay(true, closing);
    }

    /// <summary>
    /// Computes a fresh report for the primary root instead of reading an adorner's stored report.
    /// </summary>
    internal TabOrderReport TabOrderForTest() => TabOrder.For(_scope.PrimaryRoot);

    /// <summary>
    /// Returns a copy, so a test can hold it while the overlays are rebuilt.
    /// </summary>
    internal IReadOnlyList<TabOrderAdorner> TabOrderAdornersForTest() => _tabOrderOverlays.Select(o => o.Adorner).ToList();

    internal CheckBox? TabOrderCheckForTest => _tabOrderCheck;

    private readonly DevToolsViewModel _viewModel;
    private readonly TreeDocument _treeDoc;
    private TreeLiveSync? _liveSync;
    private readonly TreeEditorView _treeView;

    // Header toggles.
    private readonly ComboBox _modeCombo;
    private readonly ToggleButton _liveButton;
    private readonly Ellipse _liveDot;
    private bool _syncingLive; // re-entrancy guard for the connect-or-disconnect toggle
    private readonly ToggleButton _pickButton;
    private readonly ToggleButton _highlightButton;
    private readonly ToggleButton _pinTopButton;
    private readonly Button _feedbackButton;
    private readonly Button _versionBadge;
    private readonly TextBlock _versionText;
    private readonly Control _versionArrow;
    private Flyout? _updateFlyout;
    private readonly CommandPalette _palette;
    private readonly ResourceExplainer _resourceExplainer;

    // Property-panel tabs.
    private readonly LayoutTab _layoutTab;
    private readonly StylesTab _stylesTab;
    private readonly View3DTab _view3DTab;
    private readonly TimelineTab _timelineTab;
    private readonly ProblemsTab _problemsTab;
    private readonly LogsTab _logsTab;
    private readonly McpTab _mcpTab;
    private readonly SessionTab _sessionTab;
    private readonly VariantsTab _variantsTab;
    private TabItem? _mcpTabItem;

    // Picker state machine fields.
    private Point _lastAppPointerPosition = new(double.NaN, double.NaN);
    private bool _suppressPickerFlyout;
    private PopupFlyoutBase? _openTreeMenu;

    private object? _focusSnapshot;
    private AvaloniaObject? _focusTarget;
    private readonly List<AvaloniaObject> _scopeStack = new();
    private Border? _treeBanner;
    private TextBox? _treeSearchBox;
    private string _searchQuery = "";
    private List<AvaloniaObject> _searchResults = new();
    private int _searchIndex = -1;
    private HighlightAdorner? _adorner;
    private AdornerLayer? _adornerLayer;
    private FocusRingAdorner? _focusRingAdorner;
    private AdornerLayer? _focusRingLayer;
    private Visual? _focusRingTarget;

    private IDisposable? _appFocusSubscription;
    private readonly Button _focusStatusChip;
    private readonly ToggleButton _followFocusToggle;
    /// <summary>
    /// Held weakly, so tracking the app's focused visual does not keep that visual alive.
    /// </summary>
    private WeakReference<Visual>? _appFocused;

    // Picker state.
    private bool _picking;

    // Options captured at construction.
    private readonly DevToolsOptions _options;

    private readonly ToggleButton _holdButton;
    private bool _syncingHold;
    /// <summary>
    /// A set, so a root that is held twice is recorded only once.
    /// </summary>
    private readonly HashSet<TopLevel> _heldRoots = new();
    private Flyout? _holdFlyout;
    private Flyout? _captureFlyout;
    private readonly List<InputElement> _pickAttached = new();
    private readonly List<InputElement> _inspectAttached = new();
    private readonly List<TopLevel> _hookedRoots = new();
    private Window? _lastActiveAppWindow;
    private Visual? _lastPointerRoot;

    private readonly Button _settingsButton;
    /// <summary>
    /// The null-forgiving initializer leaves this null until it is assigned; reading it earlier
    /// yields null despite the non-nullable type.
    /// </summary>
    private Button _overlaysButton = null!;
    private Flyout? _settingsFlyout;
    private const int McpSettingsPageIndex = 1;
    private int _settingsPage;
    private CheckBox? _mcpServeCheck;
    private CheckBox? _mcpHoldCheck;
    private CheckBox? _mcpInputCheck;
    private CheckBox? _mcpVariantsCheck;
    private TextBox? _mcpPortBox;
    private Action? _mcpPortCommitted;

    private DockPanel? _treeHeader;
    private Grid? _treeColumnHeaderGrid;
    private TextBlock? _treeElementsLabel;
    private readonly List<Control> _treeColumnHeaders = new();
    private readonly List<(Border, Border)> _treeColumnGrips = new();
    private bool _treeHeaderHovered;
    private Border? _treeGripHot;
    private Border? _treeGripDragging;
    private readonly A11yNameColumn _a11yNameColumn = new();
    private readonly A11yRoleColumn _a11yRoleColumn = new();
    private Grid? _mainGrid;
    private GridLength? _treePaneWidthBeforeColumns;
    private string? _captureSettingKey;
    /// <summary>
    /// Static, so one counter is shared by every DevToolsWindow in the process.
    /// </summary>
    private static int s_ownCallId;

    private ValueTracker? _tracker;
    private Border? _trackLegend;
    private DispatcherTimer? _trackRefreshTimer;

    /// <summary>
    /// These static fields are also shared by all instances, not kept per window.
    /// </summary>
    private static int s_uiPass;
    private static int s_uiFail;
    private static object? s_uiTestPointerDevice;
}
