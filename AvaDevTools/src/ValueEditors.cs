/*
 * Builds the editing control for one property value: a checkbox, an enum picker, a text box, or a
 * text box with a color swatch in front, chosen by the value's type. CreateFor works from a
 * PropertyEntryViewModel. It writes edits back through ApplyValue or Apply and listens to
 * PropertyChanged for RawValue or Priority, so the widget follows changes made elsewhere.
 * CreateInline works directly on a target object and property, writes with SetValue and subscribes
 * to nothing. Each widget guards its change handler with a local updating flag, so programmatic
 * refreshes are not written back as user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

/// <summary>
/// Builds the value editor for one property/attribute row. Bools → CheckBox; enums → ComboBox
/// (or segments for small sets); others → text editor; Color/Brush also get a clickable
/// swatch (opens a color picker → solid brush, or a gradient editor when the value is a gradient).
/// Used both for selected-object rows and inline XAML-attribute rows (CreateInline).
/// </summary>
internal static class ValueEditors
{
    /// <summary>
    /// Segments are used only for enums with 2 to 4 names whose lengths add up to at most 24
    /// characters. For example, Left, Center, Right (4+6+5 = 15) qualifies, while any five-name
    /// enum falls back to a ComboBox.
    /// </summary>
    private const int SegmentedMaxValues = 4;
    private const int SegmentedMaxChars = 24;

    /// <summary>
    /// Static brushes are shared by every segmented editor instead of being allocated per control.
    /// </summary>
    private static readonly IBrush s_segmentSelectedBg =
        new SolidColorBrush(Color.FromRgb(16 + 30, 22 + 48, 30 + 83));
    private static readonly IBrush s_segmentBorder =
        new SolidColorBrush(Color.FromRgb(58, 61, 71));

    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped first, so bool? and nullable enums get the same editors as
    /// their plain types. Bool and enum widgets are used only when CanEdit is true; a read-only
    /// bool or enum falls through to the bound text editor. Color and IBrush values always get a
    /// swatch, which is not clickable when CanEdit is false.
    /// </summary>
    public static Control CreateFor(PropertyEntryViewModel entry)
    {
        var underlying = Nullable.GetUnderlyingType(entry.ValueType) ?? entry.ValueType;

        if (entry.CanEdit && underlying == typeof(bool))
            return WithUnsetDimming(BoolEditor(entry.RawValue as bool?, v => entry.ApplyValue(v), entry), entry);

        if (entry.CanEdit && underlying.IsEnum)
            return WithUnsetDimming(EnumEditor(underlying, entry.RawValue, v => entry.ApplyValue(v), entry), entry);

        if (underlying == typeof(Color) || typeof(IBrush).IsAssignableFrom(underlying))
        {
            return WithSwatch(underlying, entry.RawValue, v => entry.ApplyValue(v), TextEditor(entry), entry.CanEdit, entry);
        }

        return TextEditor(entry);
    }

    /// <summary>Dim an editor when its property is unset.</summary>
    private static Control WithUnsetDimming(Control editor, PropertyEntryViewModel entry)
    {
        // Only the exact Priority string "Unset" dims the editor to 0.6. Sync runs once now and
        // again on each Priority change.
        void Sync() => editor.Opacity = entry.Priority == "Unset" ? 0.6 : 1.0;

        Sync();
        entry.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PropertyEntryViewModel.Priority))
                Sync();
        };
        return editor;
    }

    /// <summary>Editor for an inline XAML attribute — same widget vocabulary as CreateFor, but reads the
    /// declared attribute value and applies edits with SetValue.</summary>
    public static Control CreateInline(AvaloniaObject target, AvaloniaProperty property, object? declaredValue)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        // A read-only property gets only the text editor, shown as read-only.
        var canEdit = !property.IsReadOnly;

        // The declared value itself must be a bool, or a boxed enum of exactly the property type.
        // Null or any other declared object, such as a binding markup extension, falls back to the
        // text editor, which shows it through ValueFormatter.
        if (canEdit && type == typeof(bool) && declaredValue is bool b)
            return BoolEditor(b, v => TrySet(target, property, v), null);

        if (canEdit && type.IsEnum && declaredValue?.GetType() == type)
            return EnumEditor(type, declaredValue, v => TrySet(target, property, v), null);

        var text = InlineTextEditor(target, property, declaredValue, canEdit);
        return (type == typeof(Color) || typeof(IBrush).IsAssignableFrom(type))
            ? WithSwatch(type, declaredValue, v => TrySet(target, property, v), text, canEdit, null)
            : text;
    }

    /// <summary>
    /// A null current leaves the checkbox unchecked or indeterminate, and apply always receives a
    /// plain bool. When sync is given, RawValue changes set IsChecked while updating is raised, so
    /// IsCheckedChanged does not re-apply them.
    /// </summary>
    private static Control BoolEditor(bool? current, Action<object?> apply, PropertyEntryViewModel? sync)
    {
        var box = new CheckBox { IsChecked = current, MinHeight = 22, VerticalAlignment = VerticalAlignment.Center };
        var updating = false;
        box.IsCheckedChanged += (_, _) => { if (!updating) apply(box.IsChecked == true); };
        if (sync is not null)
            sync.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PropertyEntryViewModel.RawValue))
                    return;

                updating = true;
                box.IsChecked = sync.RawValue as bool?;
                updating = false;
            };

        return box;
    }

    private static Control EnumEditor(Type enumType, object? current, Action<object?> apply, PropertyEntryViewModel? sync)
    {
        var names = Enum.GetNames(enumType);
        if (names.Length is >= 2 and <= SegmentedMaxValues && names.Sum(n => n.Length) <= SegmentedMaxChars)
            return SegmentedEnumEditor(enumType, current, apply, sync);

        // ItemsSource holds boxed enum values, so SelectedItem only matches when current is a
        // boxed value of the same enum; a null or mismatched current shows no selection.
        var combo = new ComboBox
        {
            ItemsSource = Enum.GetValues(enumType),
            SelectedItem = current,
            FontSize = 12,
            MinHeight = 22,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var updating = false;
        combo.SelectionChanged += (_, _) =>
        {
            // A SelectedItem that becomes null, for instance after an unmatched RawValue, is not
            // applied.
            if (!updating && combo.SelectedItem is { } value)
                apply(value);
        };
        if (sync is not null)
            sync.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PropertyEntryViewModel.RawValue))
                    return;

                updating = true;
                combo.SelectedItem = sync.RawValue;
                updating = false;
            };

        return combo;
    }

    /// <summary>Segmented control over a small enum: one glance shows every option and the active one,
    /// one click switches.</summary>
    private static Control SegmentedEnumEditor(Type enumType, object? current, Action<object?> apply, PropertyEntryViewModel? sync)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        // Each button is kept together with its label and value, so Highlight can restyle every
        // segment in one pass.
        var segments = new List<(Button Button, TextBlock Label, object Value)>();
        var updating = false;

        void Highlight(object? selected)
        {
            foreach (var (button, label, value) in segments)
            {
                // Equals compares boxed enums by value, so a RawValue that is a different box of
                // the same value still highlights its segment.
                var isSelected = Equals(value, selected);
                button.Background = isSelected ? s_segmentSelectedBg : Brushes.Transparent;
                label.Foreground = isSelected ? Brushes.White : Palette.TextSecondary;
            }
        }

        // GetValues yields boxed enum values, so each value's label comes from ToString.
        foreach (var value in Enum.GetValues(enumType))
        {
            var label = new TextBlock { Text = value.ToString(), FontSize = 11 };
            var button = new Button
            {
                Content = label,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(9, 3),
                MinHeight = 22,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            var captured = value;
            button.Click += (_, _) =>
            {
                if (updating)
                    return;

                // The highlight changes at once instead of waiting for a RawValue notification, so
                // the inline form, which has no sync, still shows the new choice.
                Highlight(captured);
                apply(captured);
            };
            segments.Add((button, label, value));
            bar.Children.Add(button);
        }

        Highlight(current);
        if (sync is not null)
            sync.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PropertyEntryViewModel.RawValue))
                    return;

                updating = true;
                Highlight(sync.RawValue);
                updating = false;
            };

        // ClipToBounds keeps the square-cornered segment backgrounds inside the border's rounded
        // corners.
        return new Border
        {
            Child = bar,
            BorderBrush = s_segmentBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>Prefixes an editor with a clickable swatch: a flyout color picker for solid colors, or the gradient editor when the value is a gradient brush.</summary>
    private static Control WithSwatch(Type type, object? current, Action<object?> apply, Control textEditor, bool canEdit, PropertyEntryViewModel? sync)
    {
        var swatch = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)),
            Background = SwatchBrush(current),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Without canEdit the bare swatch is shown, with no button or flyout.
        Control clickable = swatch;

        if (canEdit)
        {
            var flyout = new Flyout();
            // The flyout content is rebuilt on every opening from the latest current value. A
            // value that has become a gradient therefore opens the gradient editor, and the color
            // picker starts from the present color.
            flyout.Opening += (_, _) =>
            {
                // Only brush-typed properties holding a gradient go to GradientBrushEditor.
                // Everything else, including any Color property, gets the ColorView.
                if (typeof(IBrush).IsAssignableFrom(type) &&
                    current is IGradientBrush gradient)
                {
                    flyout.Content = GradientBrushEditor.Build(gradient, value =>
                    {
                        swatch.Background = SwatchBrush(value);
                        // current is a captured local updated on every edit and every RawValue
                        // notification, so the swatch and later flyout openings share one view of
                        // the value.
                        current = value;
                        apply(value);
                    });
                    return;
                }

                // CurrentColor falls back to white for null or non-solid brushes. An image brush,
                // for example, opens the picker at white, and picking a color replaces it with a
                // solid brush.
                var colorView = new ColorView { Color = CurrentColor(current) };
                colorView.ColorChanged += (_, e) =>
                {
                    // The applied value keeps the property's kind: a Color property receives the
                    // Color itself, and a brush property receives a new SolidColorBrush. Every
                    // ColorChanged event applies a value.
                    var value = type == typeof(Color) ? (object)e.NewColor : new SolidColorBrush(e.NewColor);
                    swatch.Background = SwatchBrush(value);
                    current = value;
                    apply(value);
                };
                flyout.Content = colorView;
            };

            clickable = new Button
            {
                Padding = new Thickness(2),
                MinHeight = 0,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = swatch,
                Flyout = flyout,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(clickable, "Edit color or gradient");
        }

        // Keep the swatch in sync with an externally changed value.
        if (sync is not null)
            sync.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PropertyEntryViewModel.RawValue))
                    return;

                current = sync.RawValue;
                swatch.Background = SwatchBrush(sync.RawValue);
            };

        // DockPanel fills its last child by default, so the text editor stretches across the width
        // left after the swatch.
        var row = new DockPanel();
        DockPanel.SetDock(clickable, Dock.Left);
        clickable.Margin = new Thickness(0, 0, 5, 0);
        row.Children.Add(clickable);
        row.Children.Add(textEditor);

        return row;
    }

    private static TextBox TextEditor(PropertyEntryViewModel entry)
    {
        // The bindings name no source, so they resolve against the DataContext the box inherits.
        // The entry is used directly only by the handlers below.
        var box = new TextBox
        {
            FontSize = 12,
            FontFamily = Palette.Mono,
            MinHeight = 24,
            Padding = new Thickness(6, 3),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBox.TextProperty] = new Avalonia.Data.Binding("ValueText") { Mode = Avalonia.Data.BindingMode.OneWay },
            [!TextBox.IsReadOnlyProperty] = new Avalonia.Data.Binding("IsReadOnlyRow"),
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding("Error"),
        };

        void Sync()
        {
            // Both null and AvaloniaProperty.UnsetValue count as unset and are drawn italic at
            // 0.55 opacity.
            var unset = entry.RawValue is null || entry.RawValue == (object)AvaloniaProperty.UnsetValue;
            box.FontStyle = unset ? FontStyle.Italic : FontStyle.Normal;
            box.Opacity = unset ? 0.55 : 1;
        }

        Sync();
        entry.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PropertyEntryViewModel.RawValue))
                Sync();
        };

        box.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Apply receives the typed text, with null turned into an empty string. Handled
                // stops the Enter key from travelling further.
                entry.Apply(box.Text ?? "");
                box.Text = entry.ValueText; // reflect any normalization
                e.Handled = true;
                return;
            }

            if (e.Key == Avalonia.Input.Key.Escape)
            {
                // Escape discards the typed text: the entry is refreshed and the box is reloaded
                // from ValueText.
                entry.RefreshValue();
                box.Text = entry.ValueText;
                e.Handled = true;
            }
        };

        return box;
    }

    /// <summary>Text editor for an inline attribute row — parses and sets the value on Enter, restores it on Escape.</summary>
    private static TextBox InlineTextEditor(AvaloniaObject target, AvaloniaProperty property, object? declaredValue, bool canEdit)
    {
        // Text and unset styling are computed once from declaredValue; later changes on the target
        // are not reflected here.
        var unset = declaredValue is null || declaredValue == (object)AvaloniaProperty.UnsetValue;
        var box = new TextBox
        {
            Text = ValueFormatter.Format(declaredValue),
            IsReadOnly = !canEdit,
            FontSize = 12,
            FontFamily = Palette.Mono,
            FontStyle = unset ? FontStyle.Italic : FontStyle.Normal,
            Opacity = unset ? 0.55 : 1,
            MinHeight = 22,
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };

        box.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter && canEdit)
            {
                try
                {
                    // Parsing uses the declared PropertyType, not the unwrapped type. Any parse or
                    // SetValue exception shows its message as the tooltip, and a success clears
                    // it.
                    target.SetValue(property, ValueParser.Parse(property.PropertyType, box.Text ?? ""));
                    ToolTip.SetTip(box, null);
                }
                catch (Exception ex)
                {
                    ToolTip.SetTip(box, ex.Message);
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Avalonia.Input.Key.Escape)
            {
                // Escape restores the originally declared text, not the value last set with Enter,
                // because declaredValue never changes.
                box.Text = ValueFormatter.Format(declaredValue);
                e.Handled = true;
            }
        };

        return box;
    }

    /// <summary>
    /// Any exception from SetValue is caught and ignored, so widget edits on inline rows show no
    /// error, unlike the inline text editor.
    /// </summary>
    private static void TrySet(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        try
        {
            target.SetValue(property, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Solid colors are copied into a new SolidColorBrush, while other brushes such as gradients
    /// are shown as they are. Null or any other value gets a fixed placeholder brush.
    /// </summary>
    private static IBrush SwatchBrush(object? value) => value switch
    {
        Color c => new SolidColorBrush(c),
        ISolidColorBrush s => new SolidColorBrush(s.Color),
        IBrush b => b,
        _ => new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
    };

    private static Color CurrentColor(object? value) => value switch
    {
        Color c => c,
        ISolidColorBrush s => s.Color,
        _ => Colors.White,
    };
}
