using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

using AvaDevTools.Hold;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    static readonly int[] s_rowCellSlots = { 0, 2, 4, 6 };
    static readonly IBrush s_localRowBg = new SolidColorBrush(Color.FromArgb(22, 91, 140, 255));
    static readonly IBrush s_localRowBar = new SolidColorBrush(Color.FromArgb(0x90, 91, 140, 255));
    static readonly IBrush s_typeLinkBrush = new SolidColorBrush(Color.FromRgb(155, 163, 181));
    static readonly IBrush s_treeColumnRule = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
    static readonly IBrush s_treeColumnRuleHover = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
    static readonly IBrush s_paletteElementBrush = new SolidColorBrush(Color.FromRgb(111, 168, 255));
    static readonly IBrush s_palettePropertyBrush = new SolidColorBrush(Color.FromRgb(111, 207, 151));
    static readonly IBrush s_paletteWarnBrush = new SolidColorBrush(Color.FromRgb(232, 200, 111));
    static readonly IBrush s_paletteFrozenBrush = new SolidColorBrush(Color.FromRgb(168, 216, 240));

    void OnPickClicked(object? sender, RoutedEventArgs e)
        => SetPicking(_pickButton.IsChecked == true);

    void OnHoldClicked(object? sender, RoutedEventArgs e)
    {
        // While the flag is set, a re-entrant call returns at once, so setting IsChecked below
        // cannot start a second pass through this handler.
        if (_syncingHold)
            return;
        // The button follows the mechanism rather than dictating it: it lands on
        // whatever the held set and the arming truthfully are.
        _syncingHold = true;
        // The checked state comes from the held roots and the arming, not from the click. A click
        // on an idle hold leaves the button unchecked until something is actually held or armed.
        _holdButton.IsChecked = _heldRoots.Count > 0 || HoldMoment.IsArming(HoldTarget);
        _syncingHold = false;
        // The chooser opens on every click, whatever state the button landed in.
        OpenHoldChooser();
    }

    void OnRefreshClicked(object? sender, RoutedEventArgs e) => RefreshTree();

    void OnLiveToggled(object? sender, RoutedEventArgs e)
    {
        // Changes made while _syncingLive is set are ignored. A click before the live sync exists
        // does nothing.
        if (_syncingLive || _liveSync is null) return;
        // An indeterminate (null) IsChecked counts as unchecked, so it pauses the sync.
        _liveSync.Paused = !(_liveButton.IsChecked == true);
    }

    void OnOptionsToggled(object? sender, RoutedEventArgs e)
        => UpdateAdorner();

    /// <summary>
    /// A null IsChecked also turns Topmost off.
    /// </summary>
    void OnPinTopToggled(object? sender, RoutedEventArgs e)
        => Topmost = _pinTopButton.IsChecked == true;
    void OnSettingsClicked(object? sender, RoutedEventArgs e)
        => OpenSettings(_settingsButton, false);

    void OnUpdatePointerEntered(object? sender, PointerEventArgs e)
        => _updateFlyout?.ShowAt(_versionBadge);

    void OnUpdateClicked(object? sender, RoutedEventArgs e)
        => _updateFlyout?.ShowAt(_versionBadge);

    internal static Border ToolbarDivider() => new Border
    {
        Width = 1,
        Height = 18,
        Background = Palette.PanelBorder,
        Margin = new Thickness(2, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    void OnLevelDownClicked(object? sender, RoutedEventArgs e)
    {
        // _appFocused holds its target weakly. If the focused visual has been collected, nothing
        // is selected.
        if (_appFocused?.TryGetTarget(out var v) == true)
            SelectVisual(v);
    }

    void OnFollowFocusToggled(object? sender, RoutedEventArgs e)
    {
        if (_followFocusToggle.IsChecked == true)
        {
            // Turning the toggle on only jumps to focus when the last focused visual is still
            // alive. Otherwise the ring appears on the next focus change, if at all.
            if (_appFocused?.TryGetTarget(out var f) == true)
            {
                SelectVisual(f);
                UpdateFocusRing(f);
            }
        }
        else
        {
            RemoveFocusRing();
        }
    }

    // The shown tree is viewed rather than inspected once a snapshot is committed.
    bool IsLiveView() => ReferenceEquals(_treeDoc.Root, _scope.TreeRoot);

    void OnNotifyObserved(INotifyPropertyChanged source) => _timelineTab.ObserveNotify(source);

    void OnResourceExplained(string key, ResourceDefinition? focus) => _resourceExplainer.Show(key, focus);

    void OnSettingsRequested() => OpenSettings(_settingsButton, mcpPage: true);

    AvaloniaObject SelectionSubject() => _viewModel.SelectedElement;

    void OnVariantFindings(IReadOnlyList<Variants.VariantFinding> findings)
        => _problemsTab.Collector.FileVariantFindings(findings);

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Marking the key handled keeps the hold gesture from also reaching other handlers in the
        // window.
        if (_options.EffectiveHoldGesture.Matches(e))
        {
            e.Handled = true;
            ToggleHoldShortcut();
        }
    }

    /// <summary>
    /// Posting at Background priority lets the click handler return and pending higher-priority
    /// dispatcher work run before the test starts.
    /// </summary>
    void OnTreeSelfTestClicked(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(RunTreeSelfTest, DispatcherPriority.Background);

#if false // RunTreeUiTest has no body anywhere (see README)
    void OnTreeUiTestClicked(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => RunTreeUiTest(), DispatcherPriority.Background);
#endif

    void OnTimelineDemoClicked(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(RunTimelineDemo, DispatcherPriority.Background);

    /// <summary>
    /// Closes the wrapped window when disposed, for use in a using block around a test fixture.
    /// </summary>
    readonly struct FixtureWindow : IDisposable
    {
        readonly Window _window;
        public FixtureWindow(Window window) => _window = window;
        public void Dispose()
        {
            // Any exception from Close is swallowed, so Dispose never throws.
            try { _window.Close(); } catch { }
        }
    }

    /// <summary>
    /// Offers one variant and nothing else.
    /// </summary>
    sealed class TestAxis : Variants.VariantAxis
    {
        readonly Variants.Variant _one;
        public TestAxis(Variants.Variant one) => _one = one;
        /// <summary>
        /// The id is the axis name lowercased, e.g. "Tag" becomes "tag".
        /// </summary>
        public override string Id => _one.Axis.ToLowerInvariant();
        public override string Name => _one.Axis;
        public override string Varies => "a property the self-test invented";
        public override System.Collections.Generic.IReadOnlyList<Variants.VariantChoice> Suggested
            => new[] { new Variants.VariantChoice(_one.Token, _one.Label, () => _one) };
    }

    /// <summary>
    /// Records what it was sent as Tag, and confirms by looking at the tree where
    /// the application put it rather than by remembering what it did.
    /// </summary>
    sealed class TestTagVariant : Variants.Variant
    {
        public override string Axis => "Tag";
        public override string Label => "under test";
        /// <summary>
        /// Counts TryApply calls, so a test can tell whether and how often the panel applied this
        /// variant.
        /// </summary>
        public int Applications { get; private set; }
        public override bool TryApply(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots,
            Variants.RestoreLedger ledger, out string? refusal)
        {
            refusal = null;
            foreach (var r in roots)
                ledger.Set(r, Control.TagProperty, "under test");
            Applications++;
            return true;
        }

        public bool SawItsOwnChange { get; private set; }
        public override bool TryConfirm(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots, out string? refusal)
        {
            // Only the first root is checked. With no roots this is false.
            SawItsOwnChange = roots.Count > 0 && Equals(roots[0].Tag, "under test");
            // The refusal is null exactly when the variant confirms.
            refusal = Confirms ? null : "this variant declined to confirm itself, on purpose";
            return Confirms;
        }

        public bool Confirms { get; init; } = true;
    }

    sealed class ThrowingVariant : Variants.Variant
    {
        readonly bool _whenApplying;
        public ThrowingVariant(bool whenApplying) => _whenApplying = whenApplying;
        public override string Axis => "Throw";
        public override string Label => _whenApplying ? "while applying" : "while confirming";
        public override bool TryApply(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots,
            Variants.RestoreLedger ledger, out string? refusal)
        {
            refusal = null;
            // The ledger is written before the throw, so an apply that fails still leaves changes
            // for the restore path to undo.
            foreach (var r in roots)
                ledger.Set(r, Control.TagProperty, "thrown over");
            if (_whenApplying)
                throw new System.InvalidOperationException("UITEST: this variant cannot be applied here");
            return true;
        }

        public override bool TryConfirm(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots, out string? refusal)
            => throw new System.InvalidOperationException("UITEST: this variant cannot confirm itself");
    }

    /// <summary>Refuses with nothing to say, which the panel must be able to cope with.</summary>
    sealed class SilentVariant : Variants.Variant
    {
        public override string Axis => "Silent";
        public override string Label => "no reason";
        public override bool TryApply(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots,
            Variants.RestoreLedger ledger, out string? refusal)
        {
            // Refuses with a null refusal and changes nothing.
            refusal = null;
            return false;
        }
    }

    /// <summary>
    /// A text-size variant that doubles the font size of every root.
    /// </summary>
    sealed class HostTextScaleVariant : Variants.Variant
    {
        public override string Axis => "Type";
        public override string Label => "one size up";
        public override bool ExpectsTextToScale => true;

        public override bool TryApply(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots, Variants.RestoreLedger ledger, out string? refusal)
        {
            refusal = null;
            // Each root's current font size is doubled and recorded in the ledger, e.g. 14 becomes
            // 28 and is restored to 14.
            foreach (var r in roots)
                ledger.Set(r, global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                    r.GetValue(global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty) * 2);
            return true;
        }
    }

    /// <summary>
    /// A variant that rebuilds a panel: applying it relabels an existing control
    /// and adds one of its own that carries the same label.
    /// </summary>
    sealed class LabelBreakingVariant : Variants.Variant
    {
        readonly Button _existing;
        public LabelBreakingVariant(Button existing) => _existing = existing;
        public Button? Arrived { get; private set; }
        public override string Axis => "Labels";
        public override string Label => "broken";

        public override bool TryApply(
            System.Collections.Generic.IReadOnlyList<TopLevel> roots,
            Variants.RestoreLedger ledger, out string? refusal)
        {
            refusal = null;
            // Applies only when the first root is a Window whose content is a StackPanel.
            // Otherwise it refuses without a reason.
            var window = roots.FirstOrDefault() as Window;
            if (window?.Content is not StackPanel panel)
                return false;

            var host = new Border { Width = 8, Height = 8 };
            // The old label is captured before it is overwritten, so the restore action puts back
            // whatever was there, including null.
            var previous = AutomationProperties.GetLabeledBy(_existing);
            ledger.Record(() => AutomationProperties.SetLabeledBy(_existing, previous));
            AutomationProperties.SetLabeledBy(_existing, host);

            var replacement = new Button { Content = "arrived with the variant" };
            // The existing button and the new one now share the same label target.
            AutomationProperties.SetLabeledBy(replacement, host);
            panel.Children.Add(replacement);
            // Removal is recorded only after the add, so a restore never removes a button that was
            // never added.
            ledger.Record(() => panel.Children.Remove(replacement));

            Arrived = replacement;
            return true;
        }
    }

    sealed class TimelineTestVm : INotifyPropertyChanged
    {
        string _label = "initial";
        public string Label
        {
            get => _label;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set { _label = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    sealed class MainViewModel { public MainViewModel() { } }

    sealed class OrbitViewModel { public OrbitViewModel() { } }

    sealed class TelemetryViewModel : INotifyPropertyChanged
    {
        double _throttle = 65;
        string _status = "Idle";
        public double Throttle { get => _throttle; set { _throttle = value; Raise(nameof(Throttle)); } }
        public string Status { get => _status; set { _status = value; Raise(nameof(Status)); } }
        void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    sealed class DeploymentViewModel : INotifyPropertyChanged
    {
        string _status = "deploying"; double _throttle = 65;
        public string Service => "web-frontend";
        public int Build => 1041;
        public string Region => "eu-central";
        public System.DateTime Started { get; } = new System.DateTime(2026, 8, 1, 9, 12, 0);
        public string Status { get => _status; set { _status = value; Raise(nameof(Status)); } }
        public double Throttle { get => _throttle; set { _throttle = value; Raise(nameof(Throttle)); } }
        public System.TimeSpan Elapsed { get; } = System.TimeSpan.FromMinutes(14.5);
        public double SuccessRate => 99.2;
        public int PodsTotal => 48; public int PodsUpdated => 31; public int FailedPods => 0;
        public bool CanaryEnabled => true;
        public GatewayLink PrimaryGateway { get; } = new("gw-eu-1", 42, true);
        public GatewayLink FallbackGateway { get; } = new("gw-eu-2", 57, false);
        public System.Collections.Generic.IReadOnlyList<string> Stages { get; } = new[] { "build", "canary", "ramp 65%", "full fleet" };
        void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    sealed class GatewayLink { public string Name { get; } public int LatencyMs { get; } public bool Active { get; } public GatewayLink(string name, int latencyMs, bool active) { Name = name; LatencyMs = latencyMs; Active = active; } }

    /// <summary>
    /// The gesture, when given, must be a string KeyGesture.Parse accepts. Without an action the
    /// item gets no Click handler, but it is still created.
    /// </summary>
    internal static MenuItem Item(string header, string icon, Action? action, bool enabled = true, string? gesture = null)
    {
        var m = new MenuItem { Header = header, IsEnabled = enabled, Icon = Icons.Get(icon, null, 12) };
        if (gesture is not null) m.InputGesture = KeyGesture.Parse(gesture);
        if (action is not null) m.Click += (_, _) => action();
        return m;
    }

    internal static void Add(MenuItem parent, string header, string icon, Action? action,
        bool enabled = true, string? gesture = null)
        => parent.Items.Add(Item(header, icon, action, enabled, gesture));

    /// <summary>
    /// Thirteen shots in all. The nine yaw shots step the first value by 0.35, from -1.4 to 1.4,
    /// and are named yaw0 to yaw8. The third value is 1.0 except in the zoomed shot.
    /// </summary>
    internal static IEnumerable<(double, double, double, string)> GestureShots()
    {
        yield return (0, 0, 1.0, "flat");
        for (var i = -4; i <= 4; i++)
            yield return (i * 0.35, 0.38, 1.0, $"yaw{i + 4}");
        yield return (-0.55, -0.9, 1.0, "from-below");
        yield return (-0.55, 0.9, 1.0, "from-above");
        yield return (-0.55, 0.38, 2.2, "zoomed");
    }

    /// <summary>
    /// Joins the non-empty TextBlock texts under the button, in visual-tree order, separated by
    /// spaces. The result is empty when nothing has been templated yet.
    /// </summary>
    internal static string GlyphText(Button rowButton) => string.Join(" ",
        rowButton.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));

    // Flyout-bearing buttons anywhere in a tab, in document order.
    internal static List<Button> FlyoutButtons(Control tab)
        => tab.GetVisualDescendants().OfType<Button>().Where(b => b.Flyout is Flyout).ToList();

    internal static string OpenerGlyphs(Button rowButton) => string.Join(" ",
        rowButton.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
            .Where(t => !string.IsNullOrEmpty(t)));

    internal static string ButtonGlyphs(Button rowButton) => string.Join(" ",
        rowButton.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
            .Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// Ancestry is checked from the parent upward, so a line is not counted as under itself.
    /// </summary>
    internal static bool IsDescendantLineOf(TreeLine line, TreeLine ancestor)
    {
        var p = line.ParentLine;
        while (p is not null) { if (ReferenceEquals(p, ancestor)) return true; p = p.ParentLine; }
        return false;
    }

    /// <summary>
    /// Only visible Grid children count as cards. Other child types are skipped.
    /// </summary>
    internal static List<Grid> VisibleCards(Panel cardPanel)
        => cardPanel.Children.OfType<Grid>().Where(g => g.IsVisible).ToList();

    /// <summary>
    /// The title is the first child's text when that child is a TextBlock, otherwise empty.
    /// </summary>
    internal static string CardTitle(Grid g)
        => (g.Children[0] as TextBlock)?.Text ?? "";

    /// <summary>
    /// A pin button is any Button whose Tag is a string starting with "pin:". The first one found
    /// wins.
    /// </summary>
    internal static Button? CardPin(Grid g)
        => g.Children.OfType<Button>().FirstOrDefault(b => (b.Tag as string)?.StartsWith("pin:") == true);

    /// <summary>
    /// Marking the event handled stops it from routing any further.
    /// </summary>
    internal static void AbsorbPointer(object? s, RoutedEventArgs e) => e.Handled = true;

    internal static void SwallowPress(object? s, RoutedEventArgs e)
    {
    }

    internal static void RecordPress(object? s, RoutedEventArgs e)
    {
    }

    internal static void ReportActivation(object? s, RoutedEventArgs e)
    {
    }
}

/// <summary>The line menu's <c>menu.Item(...)</c> and <c>submenu.Item(...)</c>: <see cref="DevToolsWindow.Item"/>
/// added to the menu it is called on.</summary>
internal static class MenuItemExtensions
{
    internal static MenuItem Item(this MenuFlyout menu, string header, string icon, Action? action = null,
        bool enabled = true, string? shortcut = null)
    {
        var item = DevToolsWindow.Item(header, icon, action, enabled, shortcut);
        menu.Items.Add(item);
        return item;
    }

    internal static MenuItem Item(this MenuItem parent, string header, string icon, Action? action = null,
        bool enabled = true, string? shortcut = null)
    {
        var item = DevToolsWindow.Item(header, icon, action, enabled, shortcut);
        parent.Items.Add(item);
        return item;
    }
}
