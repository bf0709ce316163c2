/*
 * Builds a 3D view tab: a toolbar docked across the top and, filling the rest, one View3DScene
 * inside a bordered, clipped frame. Each toolbar control's handler writes straight into a property
 * or method of that single scene, so the tab keeps no view state of its own. The public and
 * test-only members simply forward to the scene, and disposing the tab disposes it.
 */
using System;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AvaDevTools;

/// 3D tab: renders the inspected window as a stack of its controls, seen from an orbiting
/// camera, like transparent cards indented by depth.
internal sealed class View3DTab : DockPanel, IDisposable
{
    /// <summary>
    /// The one scene that every toolbar handler and forwarding member reaches; it is created first
    /// in the constructor so the handlers can capture it.
    /// </summary>
    private readonly View3DScene _view;

    public void SetRoot(TopLevel root) => _view.SetRoot(root);

    public View3DTab(TopLevel inspectedRoot, Action<Visual> selectCallback)
    {
        _view = new View3DScene(inspectedRoot, selectCallback);
        var refresh = new Button { Content = "↻ Refresh", FontSize = 12, Padding = new Avalonia.Thickness(8, 2) };
        refresh.Click += (_, _) => _view.Rebuild();
        var resetBtn = new Button { Content = "Reset view", FontSize = 12, Padding = new Avalonia.Thickness(8, 2) };
        resetBtn.Click += (_, _) => _view.ResetView();

        var modeCombo = new ComboBox
        {
            ItemsSource = new[] { "Visual · merged", "Visual · all", "Logical" },   // see View3DTreeMode
            SelectedIndex = 0, FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // SelectedIndex is -1 when nothing is selected, so it is clamped to 0. The cast relies on
        // the item order matching the View3DTreeMode values, e.g. index 2 ("Logical") becomes mode
        // 2.
        modeCombo.SelectionChanged += (_, _) => _view.Mode = (View3DTreeMode)Math.Max(0, modeCombo.SelectedIndex);

        var ownPaintCheck = new CheckBox { Content = "Own paint", IsChecked = true, FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        ToolTip.SetTip(ownPaintCheck, "Each layer shows only the pixels it draws itself.\nOff: every layer is the finished window cropped to its own rectangle, so whatever a child drew appears again on every layer above it, once per level.");
        // IsChecked is a nullable bool; a null (indeterminate) state is treated as off.
        ownPaintCheck.IsCheckedChanged += (_, _) => _view.OwnPaint = ownPaintCheck.IsChecked ?? false;
        var depthSlider = new Slider { Minimum = 4, Maximum = 80, Value = 24, Width = 110, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The scene receives the depth only when the slider moves, so dragging it from 24 to 40
        // sets Spacing to 40.
        depthSlider.ValueChanged += (_, e) => _view.Spacing = e.NewValue;
        var opacitySlider = new Slider { Minimum = 0.25, Maximum = 1, Value = 0.9, Width = 90, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        opacitySlider.ValueChanged += (_, e) => _view.CardOpacity = e.NewValue;

        var toolbar = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            Margin = new Avalonia.Thickness(0, 4),
            Children =
            {
                refresh, resetBtn, modeCombo, ownPaintCheck,
                Label("Depth"), depthSlider, Label("Opacity"), opacitySlider,
                new TextBlock { Text = "drag rotate · wheel zoom · click select", FontSize = 11, Foreground = Palette.TextSecondary,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(6, 0, 0, 0) },
            },
        };
        // The toolbar is added first and docked to the top, so the border added last fills the
        // remaining space. ToolbarForTest also depends on it being child 0.
        DockPanel.SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);

        // The clip is what gives the cards their rounded corners.
        Children.Add(new Avalonia.Controls.Border
        {
            CornerRadius = new Avalonia.CornerRadius(6),
            ClipToBounds = true,
            BorderBrush = Palette.PanelBorder, BorderThickness = new Avalonia.Thickness(1),
            Child = _view,
        });
    }

    public void SetSelected(Visual visual) => _view.SetSelected(visual);

    /// Tests drive the rotation without synthesizing a drag, and read toolbar metadata.
    internal View3DScene ViewForTest => _view;
    /// <summary>
    /// The cast only holds while the toolbar stays the first child added in the constructor.
    /// </summary>
    internal StackPanel ToolbarForTest => (StackPanel)Children[0];
    internal void Orbit(double deltaYaw) => _view.OrbitBy(deltaYaw);
    internal void SetCamera(double yaw, double pitch, double zoom) => _view.SetCamera(yaw, pitch, zoom);

    /// <summary>
    /// The scene is created and owned by this tab, so its disposal is tied to the tab's.
    /// </summary>
    public void Dispose() => _view.Dispose();

    private static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = Palette.TextSecondary,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
    };
}
