/*
 * Builds the visual pieces of the property grid. Each property entry becomes a bordered row made
 * of a name cell (pin star, hover-revealed track button, and a name button with an info flyout), a
 * value cell (a chip or an editor, plus an inspect link), a priority cell and a type cell, and the
 * four are handed to BuildRowGrid. Every flyout here fills its Content on its first Opening
 * through ??= and reuses it afterwards. Rows subscribe to the entry's PropertyChanged and queue
 * their visual refreshes on the UI thread with Dispatcher.UIThread.Post. Group headers, the
 * show-more toggle and reusable CLR type info cards are built here as well.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// Makes a bold header label with a 4-px horizontal margin. A tooltip is attached only when one
    /// is passed, so a null tooltip leaves the header with none.
    /// </summary>
    private static TextBlock HeaderCell(string text, string tooltip = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(4, 0),
        };
        if (tooltip != null) ToolTip.SetTip(tb, tooltip);
        return tb;
    }

    /// <summary>
    /// The indexer initializer binds Text to bindingPath, resolved against the TextBlock's
    /// DataContext, so the cell follows the bound object without manual refresh code.
    /// </summary>
    private static TextBlock CellText(string bindingPath) => new TextBlock
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(4, 0),
        FontSize = 12,
        Opacity = 0.7,
        [!TextBlock.TextProperty] = new Binding(bindingPath),
    };

    /// <summary>
    /// Returns rowBorder as the whole row. Hover state lives on that border: pointer enter and exit
    /// switch the background, the opacity of the action cluster and whether the pin star is shown.
    /// </summary>
    private Control BuildPropertyRow(PropertyEntryViewModel entry)
    {
        // Name cell: a dimmed kind icon (◆ styled, ▸ direct) plus the name text,
        // inside a flat no-chrome button carrying the info flyout.
        Control nameContent = new TextBlock
        {
            Text = entry.ShortName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // An empty GroupKey marks a top-level row. Grouped rows get no kind icon and a 20-px left
        // indent instead of 4 (see the button margin below).
        if (entry.GroupKey.Length == 0)
        {
            // The kind icon is shown only for top-level rows.
            string kindGlyph =
                entry.Kind == "Direct" ? "▸" : "◆";
            string kindTip =
                entry.Kind == "Direct"
                    ? "Direct property — plain get/set on the control, no styling pipeline."
                    : "Styled property — participates in the styling system (styles, animations, priorities).";
            var kindTb = new TextBlock
            {
                Text = kindGlyph,
                FontSize = 12,
                FontFamily = Palette.Mono,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(kindTb, kindTip);
            // nameContent is replaced by a stack that wraps the icon and the original name text
            // block.
            nameContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { kindTb, nameContent },
            };
        }

        var nameFlyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The info card is built on the first opening only, so rows that are never clicked never
        // pay for it.
        nameFlyout.Opening += (_, _) => nameFlyout.Content ??= BuildPropertyInfoCard(entry);

        var nameButton = new Button
        {
            Content = nameContent,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            Margin = new Thickness(entry.GroupKey.Length == 0 ? 4 : 20, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Flyout = nameFlyout,
        };
        ToolTip.SetTip(nameButton, entry.Name + "\nClick for property info");

        // Value cell: a formatted chip where one applies, otherwise the
        // value editor for the entry.
        Control valueCell;
        // A chip takes precedence. When ValueChip returns a control, no editor and no code hint
        // are created for this entry.
        Control chip = ValueChip.TryCreate(entry.Target, entry.RawValue);
        if (chip != null)
        {
            valueCell = chip;
        }
        else
        {
            valueCell = ValueEditors.CreateFor(entry);
            // An optional hint badge is docked to the right of the editor.
            Control valueHint = CodeHint.TryCreate(entry.RawValue);
            if (valueHint != null)
            {
                // A DockPanel lets its last child fill the leftover space, so docked children must
                // be added before the fill child. The same order is used for valueRow and nameCell
                // below.
                var pair = new DockPanel();
                DockPanel.SetDock(valueHint, Dock.Right);
                pair.Children.Add(valueHint);
                pair.Children.Add(valueCell);
                valueCell = pair;
            }
        }
        // An inspect link docked to the right of the value.
        var inspectLink = InstanceInspector.CreateLazyLink(
            () => entry.RawValue,
            ObserveDataContext,
            $"Inspect this {entry.TypeName} value");
        // The link receives a getter rather than the value itself, so it can read the current
        // RawValue whenever it calls it. Visibility starts from the value at build time and is
        // updated by the handler below.
        inspectLink.IsVisible = InstanceInspector.IsReferenceDrillable(entry.RawValue);
        PropertyChangedEventHandler onEntryChanged =
            // Only RawValue changes can alter whether the value is drillable.
            (_, e) => { if (e.PropertyName == "RawValue") inspectLink.IsVisible = InstanceInspector.IsReferenceDrillable(entry.RawValue); };
        // The handler is subscribed only while the link is in the visual tree. It is stored in a
        // variable so the detach step removes that same delegate instance, and each reattach
        // subscribes it again.
        inspectLink.AttachedToVisualTree += (_, _) =>
            entry.PropertyChanged += onEntryChanged;
        inspectLink.DetachedFromVisualTree += (_, _) =>
            entry.PropertyChanged -= onEntryChanged;

        // The value, with or without its hint badge, is wrapped once more so the inspect link sits
        // at the far right and the value fills the rest.
        var valueRow = new DockPanel();
        DockPanel.SetDock(inspectLink, Dock.Right);
        valueRow.Children.Add(inspectLink);
        valueRow.Children.Add(valueCell);
        valueCell = valueRow;

        var rowBorder = new Border
        {
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 1),
            Padding = new Thickness(2, 0, 0, 0),
        };

        // Track action: toggles the property on the tracker's watch list.
        bool isTrackedRow = _tracker?.Matches(entry.Name) ?? false;
        // isTrackedRow is computed once, at build time. The click handler re-queries _tracker
        // instead of reading it, while the track visuals and the exit handler use this captured
        // flag.
        var trackButton = RowActionButton();
        trackButton.Click += (_, _) =>
        {
            // Tracking is matched by property name. Clicking on an already tracked name stops
            // tracking instead of restarting it; either way the rows' track state is refreshed.
            if (_tracker?.Matches(entry.Name) ?? false) StopTracking();
            else StartTracking(entry);
        };

        // Its content comes from UpdatePinVisual, or is cleared on pointer exit when the row is
        // not shown as pinned.
        var pinButton = new Button
        {
            Padding = new Thickness(2, 1),
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        pinButton.Click += (_, _) => TogglePin(entry);

        // Hovering reveals the action cluster with the track button.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Children = { trackButton },
        };
        DockPanel.SetDock(actions, Dock.Right);

        // Pin gets a fixed 16-px cell so the name column's right edge stays
        // put across rows.
        var pinCell = new Border { Width = 16, Child = pinButton };
        DockPanel.SetDock(pinCell, Dock.Left);

        // Order matters for the DockPanel: pinCell docks left, actions dock right, and nameButton
        // is added last so it fills the space between them.
        var nameCell = new DockPanel();
        nameCell.Children.Add(pinCell);
        nameCell.Children.Add(actions);
        nameCell.Children.Add(nameButton);

        var rowGrid = BuildRowGrid(nameCell, valueCell, PriorityCell(entry), TypeCell(entry));

        // Builds a fresh TextBlock on each call: an accent filled star when the entry is pinned, a
        // secondary hollow star otherwise.
        void UpdatePinVisual()
        {
            pinButton.Content = new TextBlock
            {
                Text = entry.IsPinned ? "★" : "☆",
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = entry.IsPinned ? Palette.Accent : Palette.TextSecondary,
            };
        }

        // The label text never changes. Only the tooltip and the colors depend on isTrackedRow.
        void UpdateTrackVisual()
        {
            // Reserve a fixed label width so the column doesn't jump around.
            trackButton.Content = new TextBlock
            {
                Text = "◉ Track",
                FontSize = 11,
                Foreground = Palette.Accent,
                TextAlignment = TextAlignment.Center,
                MinWidth = 62,
            };
            ToolTip.SetTip(
                trackButton,
                isTrackedRow
                    ? $"Untrack '{entry.Name}' — stop watching it"
                    : $"Track '{entry.Name}' — keep it on the live view while the app runs");
            ApplyActiveState();
        }

        // A tracked row gets the accent tint and accent border. Otherwise the panel colors used by
        // RowActionButton are kept.
        void ApplyActiveState()
        {
            trackButton.Background = isTrackedRow ? Palette.AccentTint : Palette.PanelBg;
            trackButton.BorderBrush = isTrackedRow ? Palette.Accent : Palette.PanelBorder;
        }

        // Run once during construction so the track button has content, a tooltip and colors
        // before the row is first shown.
        UpdateTrackVisual();

        // On hover the pin star is shown whatever the pin state, so unpinned rows expose a hollow
        // star to click.
        rowBorder.PointerEntered += (_, _) =>
        {
            rowBorder.Background = Palette.RowHoverBg;
            actions.Opacity = 1;
            UpdatePinVisual();
        };
        // On exit the star stays only for pinned entries that are not IsInheritedFromStyle, and
        // the actions stay visible only for tracked rows.
        rowBorder.PointerExited += (_, _) =>
        {
            rowBorder.Background = Brushes.Transparent;
            // Keep the pin visible while the row is pinned.
            if (entry.IsPinned && !entry.IsInheritedFromStyle)
                UpdatePinVisual();
            else pinButton.Content = null;
            // Tracked rows keep their track button visible.
            actions.Opacity = isTrackedRow ? 1 : 0;
        };

        rowBorder.Child = rowGrid;
        // Sets the initial star. Nothing clears it before the first pointer exit.
        UpdatePinVisual();

        // Any property change on the entry re-renders the star. Post queues the update on the UI
        // thread, whichever thread raised the event.
        entry.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(UpdatePinVisual);
        return rowBorder;
    }

    /// <summary>
    /// Shared look for row action buttons. Its background and border match the untracked state that
    /// ApplyActiveState sets.
    /// </summary>
    private static Button RowActionButton() => new Button
    {
        FontSize = 11,
        Padding = new Thickness(8, 2),
        MinHeight = 21,
        Background = Palette.PanelBg,
        BorderBrush = Palette.PanelBorder,
        BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The label reflects row.Expanded at build time, e.g. Count 7 collapsed gives "▾ Show 7 more
    /// properties". Clicking only calls ToggleShowUnpinned and does not change this button's own
    /// label.
    /// </summary>
    private Control BuildShowMoreRow(ShowMoreRow row)
    {
        var button = new Button
        {
            Content = row.Expanded
                ? "▴ Show only pinned"
                : $"▾ Show {row.Count} more properties",
            FontSize = 11,
            Padding = new Thickness(8, 2),
            MinHeight = 0,
            Margin = new Thickness(20, 4, 0, 2),
            Background = Brushes.Transparent,
            Foreground = Palette.TextSecondary,
        };
        button.Click += delegate { _viewModel.ToggleShowUnpinned(); };
        return button;
    }

    /// <summary>
    /// Lays out the group icon in monospace accent, the title in semibold, and the entry count in
    /// small secondary text, left to right.
    /// </summary>
    private static Control BuildGroupHeader(PropertyGroupHeader group)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(4, 10, 0, 2),
            Children =
            {
                new TextBlock
                {
                    Text = group.Icon,
                    FontSize = 11,
                    FontFamily = Palette.Mono,
                    Foreground = Palette.Accent,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = group.Title,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = group.Count.ToString(),
                    FontSize = 10,
                    Foreground = Palette.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        return panel;
    }

    /// <summary>
    /// Starts as a plain text block. The block is wrapped in a flyout button only for an Inherited
    /// priority with a known source, or for one of the listed priorities. Which kind of cell is
    /// used is decided once, from Priority at build time.
    /// </summary>
    private Control PriorityCell(PropertyEntryViewModel entry)
    {
        var text = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0),
        };
        Control cell = text;

        // Reads entry.Priority on every call. A null or empty priority clears the tooltip. The
        // tooltip goes on cell, which is the button when the text was wrapped.
        void RefreshAll()
        {
            var (badge, tip) = PriorityBadge(entry.Priority);
            text.Text = badge;
            ToolTip.SetTip(
                cell,
                string.IsNullOrEmpty(entry.Priority)
                    ? null
                    : $"{tip}\nClick for priority info");
        }

        // Inherited without an InheritedFrom value falls through both branches, because
        // "Inherited" is not in the second list, and stays plain text.
        if (entry.Priority == "Inherited" &&
            entry.InheritedFrom is { } inheritedSource)
        {
            var inheritedFlyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            // The flyout itself is passed to BuildInheritedCard along with the entry and its
            // source.
            inheritedFlyout.Opening += (_, _) =>
                inheritedFlyout.Content ??= BuildInheritedCard(entry, inheritedSource, inheritedFlyout);
            cell = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                MinHeight = 0,
                Content = text,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Flyout = inheritedFlyout,
            };
        }
        else if (entry.Priority is "Style" or "StyleTrigger" or "Template" or "LocalValue" or "Set" or "Animation")
        {
            // Same lazy flyout pattern, with a value-source card in place of the inherited card.
            var priorityFlyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            priorityFlyout.Opening += (_, _) =>
                priorityFlyout.Content ??= BuildValueSourceCard(entry);
            cell = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                MinHeight = 0,
                Content = text,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Flyout = priorityFlyout,
            };
        }

        // Renders the badge once now. Later entry changes refresh the badge and tooltip on the UI
        // thread but never switch the cell between plain text and button.
        RefreshAll();
        entry.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(RefreshAll);
        return cell;
    }

    private static (string Badge, string Tip) PriorityBadge(string priority) => priority switch
    {
        "Unset" => ("∅", "Unset — nothing assigns this property; the type's default value applies."),
        "LocalValue" => ("✏\uFE0F", "Set by hand — a local value assigned directly to this element; overrides styles and templates."),
        "Style" => ("🎨", "Style — the value comes from an active style setter."),
        "StyleTrigger" => ("🎨!", "Style trigger — value from a style activated by pseudo-classes (e.g. :pointerover)."),
        "Template" => ("⧉", "Template — the value is set by the control template."),
        "Animation" => ("▶", "Animation — the value is currently driven by an animation."),
        "Inherited" => ("⇡", "Inherited — the value flows down from an ancestor element (origin not found; likely an application-level default)."),
        "Set" => ("✏\uFE0F", "Set by hand — the value is set on this element."),
        "" => ("", ""),
        _ => (priority, priority),
    };

    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped so, for example, int? describes Int32. A type counts as
    /// framework when its namespace starts, by ordinal comparison, with Avalonia, System or
    /// Microsoft; a null namespace becomes "" and counts as non-framework. Framework types get
    /// s_typeLinkBrush and a card without source, and all others get AccentSoft plus a source
    /// lookup.
    /// </summary>
    private static Control TypeCell(PropertyEntryViewModel entry)
    {
        var type = Nullable.GetUnderlyingType(entry.ValueType) ?? entry.ValueType;
        string ns = type.Namespace ?? "";
        bool isFramework = ns.StartsWith("Avalonia", StringComparison.Ordinal)
            || ns.StartsWith("System", StringComparison.Ordinal)
            || ns.StartsWith("Microsoft", StringComparison.Ordinal);

        // Flyout content is built on demand, when the panel is first opened.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.Opening += (_, _) => flyout.Content ??= BuildTypeInfoCard(type, includeSource: !isFramework);

        var button = new Button
        {
            Content = new TextBlock
            {
                Text = entry.TypeName,
                FontSize = 11,
                Foreground = isFramework ? s_typeLinkBrush : Palette.AccentSoft,
                TextDecorations = Avalonia.Media.TextDecorations.Underline,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Flyout = flyout,
        };
        // The tooltip shows the unwrapped type's full name, while the button text shows
        // entry.TypeName.
        ToolTip.SetTip(button, type.FullName + "\nClick for type info");
        return button;
    }

    // Reusable info card for a CLR type.
    private static Control BuildTypeInfoCard(Type type, bool includeSource)
    {
        // MaxWidth keeps long rows such as enum value lists from widening the flyout beyond 560
        // px.
        var card = new StackPanel { Spacing = 3, MaxWidth = 560 };
        card.Children.Add(new TextBlock { Text = type.Name, FontSize = 14, FontWeight = FontWeight.SemiBold });

        // Enum is tested before IsValueType because enums are value types too. Anything that is
        // not an enum, interface or value type is labelled "class".
        string kind =
            type.IsEnum ? "enum" :
            type.IsInterface ? "interface" : type.IsValueType ? "struct" : "class";
        card.Children.Add(TypeInfoRow("Kind", kind));
        card.Children.Add(TypeInfoRow("Namespace", type.Namespace ?? "(none)"));
        var asmName = type.Assembly.GetName();
        card.Children.Add(TypeInfoRow("Assembly", $"{asmName.Name} {asmName.Version}"));
        // Object as a base is hidden, but a struct's ValueType and an enum's Enum are still
        // listed. Interfaces have no BaseType and get no row.
        if (type.BaseType is { } baseType && baseType != typeof(object))
            card.Children.Add(TypeInfoRow("Base", baseType.Name));

        if (type.IsEnum)
        {
            // At most 12 names are listed: an enum with 15 members shows its first 12 followed by
            // ", …".
            string[] names = Enum.GetNames(type);
            card.Children.Add(TypeInfoRow(
                "Values",
                string.Join(", ", names.Take(12)) + (names.Length > 12 ? ", …" : "")));
        }

        // The code view is added only when source is requested, the locator finds the type and
        // XamlCodeView builds a view. Otherwise the card ends after its metadata rows.
        if (includeSource && CSharpSourceLocator.TryLocate(type) is { } loc)
        {
            var codeView = XamlCodeView.TryBuild(loc);
            if (codeView != null)
            {
                codeView.Margin = new Thickness(0, 8, 0, 0);
                card.Children.Add(codeView);
            }
        }

        return card;
    }
}
