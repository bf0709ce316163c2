/*
 * Builds a single dark look for the devtools window on top of Avalonia's Fluent theme. Apply is
 * the entry point: it pins the window to the Dark variant, sets the base background, foreground
 * and font size, puts a FluentTheme at the front of the window's styles, writes accent shades and
 * control brushes into the window's resources under Fluent's own keys, then adds per-control size
 * and font styles. Since resource lookup starts at the window, these entries shadow the theme's
 * defaults for that window alone. The brush fields are static, so every window passed to Apply
 * shares the same brush instances. Panel is a separate helper for the bordered panel look.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml.Styling;

namespace AvaDevTools;

/// <summary>
/// A single, self-consistent dark theme for the whole DevTools surface (window chrome,
/// controls, status bar, and the Variant Lab / Settings panes).
///
/// Everything is routed through the Fluent FluentTheme. Its base palette comes from the SystemAccentColor*
/// resources, which are set on the window's own resources after the theme is registered.
/// </summary>
internal static partial class DevToolsTheme
{
    // Fixed control colors.
    private static readonly SolidColorBrush s_controlFill = Brush(0x2A2C33);
    private static readonly SolidColorBrush s_controlFillHover = Brush(0x33363F);
    private static readonly SolidColorBrush s_controlFillPressed = Brush(0x24262C);
    private static readonly SolidColorBrush s_controlBorder = Brush(0x3A3D47);
    private static readonly SolidColorBrush s_controlBorderHover = Brush(0x4A4E5A);
    private static readonly SolidColorBrush s_inputWell = Brush(0x16171C);
    private static readonly SolidColorBrush s_inputBorder = Brush(0x33363F);
    private static readonly SolidColorBrush s_popupBg = Brush(0x23252C);
    private static readonly SolidColorBrush s_checkedFill = Brush(0x2E4671);
    private static readonly SolidColorBrush s_checkedFillHover = Brush(0x365284);

    // Row surfaces.
    private static readonly SolidColorBrush s_rowSelected = Brush(0x2E4165);
    private static readonly SolidColorBrush s_rowSelectedHover = Brush(0x35496F);
    private static readonly SolidColorBrush s_rowHover = Brush(0x262A33);
    private static readonly SolidColorBrush s_menuDisabled = Brush(0x585D68);

    // Menu item surfaces.
    internal static IBrush MenuRowHover => s_rowSelected;
    internal static IBrush MenuRowPressed => s_rowSelectedHover;

    public static void Apply(Window window)
    {
        // Force the Fluent Dark variant (ThemeVariant.Dark → {ThemeDictionaries} resolves to Dark).
        window.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;

        // These are local values on the window itself, so they win over anything FluentTheme
        // supplies for Window.
        window.Background = Palette.WindowBg;
        window.Foreground = Palette.TextPrimary;
        window.FontSize = 13;

        // First in the cascade, so our own explicit Setters and resources layered above
        // it keep winning.
        window.Styles.Insert(0, new FluentTheme());
        // Order matters: the theme is inserted before the resources and styles are written. These
        // entries live in window.Resources, which lookups reach before the theme's dictionaries.
        // The styles are added after the theme in the list, so they come later in the cascade.
        ApplyAccent(window.Resources);
        ApplyControlResources(window.Resources);
        ApplyControlStyles(window.Styles);

        // Color picker styles, added last.
        try
        {
            // Any exception from building or adding this include is swallowed. Apply still
            // completes and the window keeps every other part of the theme, just without the color
            // picker styles.
            window.Styles.Add(
                new StyleInclude(new Uri("avares://AvaDevTools/"))
                {
                    Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
                });
        }
        catch { /* optional color picker styles */ }
    }

    /// <summary>
    /// Each call returns a new Border wrapping the given child, with a 1px panel border and 6px
    /// rounded corners. The caller picks the padding.
    /// </summary>
    public static Border Panel(Control child, Thickness padding) => new()
    {
        Background = Palette.PanelBg,
        BorderBrush = Palette.PanelBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = padding,
        Child = child,
    };

    private static void ApplyAccent(IResourceDictionary resources)
    {
        // Accent shades step 15%, 30% and 45% toward black for Dark1..3 and toward white for
        // Light1..3. For example, a channel of 200 blended 0.15 toward black gives 200 + (0 − 200)
        // × 0.15 = 170, and 0.15 toward white gives 200 + 55 × 0.15 = 208.25, which truncates to
        // 208.
        var accent = Palette.AccentColor;
        resources["SystemAccentColor"] = accent;
        resources["SystemAccentColorDark1"] = Mix(accent, Colors.Black, 0.15);
        resources["SystemAccentColorDark2"] = Mix(accent, Colors.Black, 0.30);
        resources["SystemAccentColorDark3"] = Mix(accent, Colors.Black, 0.45);
        resources["SystemAccentColorLight1"] = Mix(accent, Colors.White, 0.15);
        resources["SystemAccentColorLight2"] = Mix(accent, Colors.White, 0.30);
        resources["SystemAccentColorLight3"] = Mix(accent, Colors.White, 0.45);
    }

    /// <summary>
    /// The fixed control colors under Fluent's own resource keys, so buttons, inputs, popups and
    /// list rows take the devtools palette instead of the stock dark one.
    /// </summary>
    private static void ApplyControlResources(IResourceDictionary resources)
    {
        // Buttons, repeat buttons, toggle buttons and combo boxes share one fill, hover and pressed step.
        foreach (var prefix in new[] { "Button", "RepeatButton", "ToggleButton", "ComboBox" })
        {
            // Each prefix gets six keys, 24 entries in all; for example "ComboBox" +
            // "BackgroundPointerOver" becomes ComboBoxBackgroundPointerOver. The pressed border
            // reuses the resting border, so pressing changes only the fill.
            resources[prefix + "Background"] = s_controlFill;
            resources[prefix + "BackgroundPointerOver"] = s_controlFillHover;
            resources[prefix + "BackgroundPressed"] = s_controlFillPressed;
            resources[prefix + "BorderBrush"] = s_controlBorder;
            resources[prefix + "BorderBrushPointerOver"] = s_controlBorderHover;
            resources[prefix + "BorderBrushPressed"] = s_controlBorder;
        }
        // These keys differ from the loop's keys, so nothing above is overwritten. The checked
        // border uses the checked-hover fill in all three states.
        resources["ToggleButtonBackgroundChecked"] = s_checkedFill;
        resources["ToggleButtonBackgroundCheckedPointerOver"] = s_checkedFillHover;
        resources["ToggleButtonBackgroundCheckedPressed"] = s_checkedFill;
        resources["ToggleButtonBorderBrushChecked"] = s_checkedFillHover;
        resources["ToggleButtonBorderBrushCheckedPointerOver"] = s_checkedFillHover;
        resources["ToggleButtonBorderBrushCheckedPressed"] = s_checkedFillHover;

        // Text inputs sit in a darker well than the buttons around them.
        resources["TextControlBackground"] = s_inputWell;
        // The well keeps one background in the rest, hover and focused states, so only the border
        // reacts to the pointer.
        resources["TextControlBackgroundPointerOver"] = s_inputWell;
        resources["TextControlBackgroundFocused"] = s_inputWell;
        resources["TextControlBorderBrush"] = s_inputBorder;
        resources["TextControlBorderBrushPointerOver"] = s_controlBorderHover;
        // Unchecked check boxes reuse the input well, so they read as empty inputs rather than as
        // buttons.
        resources["CheckBoxCheckBackgroundFillUnchecked"] = s_inputWell;
        resources["CheckBoxCheckBackgroundFillUncheckedPointerOver"] = s_inputWell;
        resources["CheckBoxCheckBackgroundStrokeUnchecked"] = s_controlBorderHover;

        // Popups: flyouts, menus, combo box drop-downs and tool tips.
        resources["FlyoutPresenterBackground"] = s_popupBg;
        resources["FlyoutBorderThemeBrush"] = s_controlBorder;
        resources["MenuFlyoutPresenterBackground"] = s_popupBg;
        resources["MenuFlyoutPresenterBorderBrush"] = s_controlBorder;
        resources["ComboBoxDropDownBackground"] = s_popupBg;
        resources["ComboBoxDropDownBorderBrush"] = s_controlBorder;
        resources["ToolTipBackground"] = s_popupBg;
        resources["ToolTipBorderBrush"] = s_controlBorder;

        // Rows: menu items, combo box items and list box items.
        resources["MenuFlyoutItemBackgroundPointerOver"] = s_rowSelected;
        resources["MenuFlyoutItemBackgroundPressed"] = s_rowSelectedHover;
        resources["MenuFlyoutItemForegroundDisabled"] = s_menuDisabled;
        resources["MenuFlyoutItemKeyboardAcceleratorTextForegroundDisabled"] = s_menuDisabled;
        // Combo box and list rows get a plain hover brush. The selected and selected-hover states
        // reuse the same pair that menu items use.
        resources["ComboBoxItemBackgroundPointerOver"] = s_rowHover;
        resources["ComboBoxItemBackgroundSelected"] = s_rowSelected;
        resources["ComboBoxItemBackgroundSelectedPointerOver"] = s_rowSelectedHover;
        resources["SystemControlHighlightListLowBrush"] = s_rowHover;
        resources["SystemControlHighlightListAccentLowBrush"] = s_rowSelected;
        resources["SystemControlHighlightListAccentMediumBrush"] = s_rowSelectedHover;
        resources["SystemControlHighlightListAccentHighBrush"] = s_rowSelectedHover;
    }

    private static void ApplyControlStyles(Styles styles)
    {
        // Buttons get a 24px minimum height and centered 12px content. The ToggleButton style
        // below sets the font and alignment but no minimum height.
        styles.Add(MetricStyle<Button>(
            (Layoutable.MinHeightProperty, 24d),
            (TemplatedControl.FontSizeProperty, 12d),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
        styles.Add(MetricStyle<ToggleButton>(
            (TemplatedControl.FontSizeProperty, 12d),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
        styles.Add(MetricStyle<CheckBox>(
            (Layoutable.MinHeightProperty, 24d),
            (TemplatedControl.FontSizeProperty, 12d)));
        styles.Add(MetricStyle<TextBox>(
            (TemplatedControl.FontSizeProperty, 12d)));
        styles.Add(MetricStyle<ComboBox>(
            (Layoutable.MinHeightProperty, 24d),
            (TemplatedControl.FontSizeProperty, 12d)));
        styles.Add(MetricStyle<ComboBoxItem>(
            (Layoutable.MinHeightProperty, 22d),
            (TemplatedControl.FontSizeProperty, 12d),
            (TemplatedControl.PaddingProperty, new Thickness(8, 2))));
        styles.Add(MetricStyle<MenuItem>(
            (TemplatedControl.FontSizeProperty, 12d),
            (Layoutable.MinHeightProperty, 26d),
            (TemplatedControl.PaddingProperty, new Thickness(10, 3)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(4))));
        styles.Add(MetricStyle<Separator>(
            (TemplatedControl.BackgroundProperty, Palette.PanelBorder),
            (Layoutable.HeightProperty, 1d),
            (Layoutable.MarginProperty, new Thickness(6, 3))));
        // Template() lets the selector reach inside each MenuItem's control template, so only the
        // TextBlock named PART_InputGestureText, the shortcut text, gets the monospace 11px font.
        var menuGesture = new Style(x => x.OfType<MenuItem>()
            .Template()
            .OfType<TextBlock>()
            .Name("PART_InputGestureText"));
        menuGesture.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Palette.Mono));
        menuGesture.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11d));
        styles.Add(menuGesture);
        // The caps keep flyouts at or below 1100×700.
        styles.Add(MetricStyle<FlyoutPresenter>(
            (Layoutable.MaxWidthProperty, 1100d),
            (Layoutable.MaxHeightProperty, 700d)));
    }

    /// <summary>
    /// The selector uses OfType, which matches only the exact type T and not its subclasses. That
    /// is why each control type needs its own entry above. Each tuple turns into one Setter, in the
    /// order given.
    /// </summary>
    private static Style MetricStyle<T>(params (AvaloniaProperty Property, object Value)[] setters)
        where T : Control
    {
        var style = new Style(x => x.OfType<T>());
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>
    /// OR-ing 0xFF000000 into the 24-bit value makes the brush fully opaque. For example, 0x2A2C33
    /// becomes 0xFF2A2C33.
    /// </summary>
    private static SolidColorBrush Brush(uint rgb) =>
        new(Color.FromUInt32(0xFF000000 | rgb));

    // Linear blend from one color toward another by the given fraction.
    private static Color Mix(Color from, Color to, double amount) => Color.FromRgb(
        (byte)(from.R + ((to.R - from.R) * amount)),
        (byte)(from.G + ((to.G - from.G) * amount)),
        (byte)(from.B + ((to.B - from.B) * amount)));
}
