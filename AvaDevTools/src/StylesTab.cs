/*
 * Builds a tab that shows, for one selected element, its selector path through templated parents,
 * a strip of toggles for pinning pseudo-classes, and the style value frames that feed its
 * properties, each with its setters. SetTarget stores the element and calls Rebuild, which clears
 * and refills every section. The refresh button and every change to the setter filter also call
 * Rebuild. Frames and pseudo-classes come from StyleDiagnostics, and each setter row shows a value
 * chip, an inline editor or a plain label. Source links keep their location in the button's Tag,
 * which the shared click handler reads to open an editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using AvaDevTools.Hold;

namespace AvaDevTools;

/// <summary>
/// The "why does this look like that" tab: the selector path of the current
/// element through its templated parents, plus every contributing value frame
/// with its setters, their values, and links out to source.
/// </summary>
internal sealed class StylesTab : DockPanel
{
    /// <summary>
    /// Every text change here triggers a full Rebuild; the text is trimmed and matched without
    /// regard to case in SetterMatches.
    /// </summary>
    internal TextBox SetterFilter { get; }
    internal Panel FramesPanel => _framesPanel;
    internal string SelectorText => _selectorText.Text ?? "";

    private readonly TextBlock _selectorText;
    private readonly Button _copySelectorButton;
    private readonly Button _sourceLink;
    private readonly ContentControl _elementCodeHint;
    private readonly StackPanel _framesPanel;
    private readonly WrapPanel _pinPanel;
    private readonly Border _pinStrip;
    /// <summary>
    /// Set while RebuildPinPanel runs, so toggle handlers ignore changes made during a rebuild and
    /// only user clicks reach HoldMoment.PinClass.
    /// </summary>
    private bool _syncingPins;
    /// <summary>
    /// The element being inspected; null means nothing is selected, and each section falls back to
    /// empty or a note.
    /// </summary>
    private AvaloniaObject? _target;

    public StylesTab()
    {
        // Re-reads frames for the same target, since each Rebuild shows only what StyleDiagnostics
        // returned at that moment.
        var refreshButton = new Button { Content = "↻", Padding = new Thickness(8, 2), FontSize = 12 };
        refreshButton.Click += (_, _) => Rebuild();
        DockPanel.SetDock(refreshButton, Dock.Right);

        SetterFilter = new TextBox
        {
            PlaceholderText = "Filter setters…",
            Width = 130,
            FontSize = 11,
            MinHeight = 22,
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        SetterFilter.TextChanged += (_, _) => Rebuild();
        DockPanel.SetDock(SetterFilter, Dock.Right);

        // Hidden until UpdateSourceLink receives a non-null location.
        _sourceLink = LinkButton();
        _sourceLink.IsVisible = false;
        DockPanel.SetDock(_sourceLink, Dock.Right);

        _elementCodeHint = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(_elementCodeHint, Dock.Right);

        _selectorText = new TextBlock
        {
            FontSize = 12,
            FontFamily = Palette.Mono,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 0, 0)
        };

        _copySelectorButton = LinkButton();
        _copySelectorButton.Content = "Copy";
        _copySelectorButton.IsVisible = false;
        ToolTip.SetTip(_copySelectorButton, "Copy this selector");
        // Any exception from reaching or writing the clipboard is swallowed, so a failed copy
        // changes nothing on screen.
        _copySelectorButton.Click += async (_, _) =>
        {
            try
            {
                // An empty selector means the target is not a StyledElement, so there is nothing
                // to copy.
                if (SelectorText.Length > 0)
                {
                    var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (clipboard != null) await clipboard.SetTextAsync(SelectorText);
                }
            }
            catch { }
        };

        // Left alignment keeps the row only as wide as its content, so the Copy button follows the
        // selector text instead of sitting at the far edge.
        var selectorRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 6, 0)
        };
        selectorRow.Children.Add(_selectorText);
        Grid.SetColumn(_copySelectorButton, 1);
        selectorRow.Children.Add(_copySelectorButton);

        var topRow = new DockPanel { Margin = new Thickness(0, 4) };
        // Right-docked children are placed from the right edge in the order added: refresh, then
        // filter, code hint and source link. The selector row is added last, so it fills what
        // remains.
        topRow.Children.Add(refreshButton);
        topRow.Children.Add(SetterFilter);
        topRow.Children.Add(_elementCodeHint);
        topRow.Children.Add(_sourceLink);
        topRow.Children.Add(selectorRow);
        DockPanel.SetDock(topRow, Dock.Top);

        // The strip stays hidden until RebuildPinPanel finds at least one pseudo-class.
        _pinPanel = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        _pinStrip = new Border
        {
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 2, 4, 6),
            IsVisible = false,
            Child = _pinPanel
        };
        DockPanel.SetDock(_pinStrip, Dock.Top);

        _framesPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4) };

        Children.Add(topRow);
        Children.Add(_pinStrip);
        // Only the frames scroll; the top row and pin strip stay fixed, and the ScrollViewer, as
        // the last child, fills the remaining height.
        Children.Add(new ScrollViewer { Content = _framesPanel });
    }

    /// <summary>
    /// Passing null clears the selector and links and shows a "No element selected" note.
    /// </summary>
    public void SetTarget(AvaloniaObject? target)
    {
        _target = target;
        Rebuild();
    }

    /// <summary>Re-reads the element's current pseudo-classes (toggle states may change without the element changing).</summary>
    public void RefreshPins()
    {
        // Rebuilds only the pin strip; the frames and selector keep their current content.
        RebuildPinPanel();
    }

    /// <summary>
    /// "Pin states" strip: one toggle per pseudo-class the element declares. Checking
    /// one pins that state on the element, so the styles reacting to it apply while
    /// you inspect.
    /// </summary>
    private void RebuildPinPanel()
    {
        // The finally block resets the flag on every exit, including the early returns below.
        _syncingPins = true;
        try
        {
            _pinPanel.Children.Clear();
            _pinStrip.IsVisible = false;

            // Needs StyledElement for Classes and pin calls, and Visual as well; any other target
            // leaves the strip hidden.
            if (_target is not StyledElement styled || _target is not Visual) return;
            IReadOnlyList<string> pseudoClasses;
            // A failure reading pseudo-classes hides the strip instead of breaking the rest of
            // Rebuild.
            try { pseudoClasses = StyleDiagnostics.PseudoClassesIn(_target); }
            catch { return; }
            if (pseudoClasses.Count == 0) return;

            var label = new TextBlock
            {
                Text = "📌 Pin states",
                FontSize = 11,
                Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            _pinPanel.Children.Add(label);

            foreach (var pc in pseudoClasses)
            {
                // The ● marks states that Classes holds right now, whether or not they are pinned;
                // the checked state comes separately from HoldMoment.IsPinned.
                var isActive = styled.Classes.Contains(pc);
                var toggle = new ToggleButton
                {
                    Content = isActive ? pc + " ●" : pc,
                    FontSize = 11,
                    FontFamily = Palette.Mono,
                    Padding = new Thickness(7, 1),
                    MinHeight = 20,
                    IsChecked = HoldMoment.IsPinned(styled, pc)
                };
                ToolTip.SetTip(toggle, "Force " + pc + " so the styles reacting to it apply while you inspect."
                    + (isActive ? "\n● — currently active on the element." : "")
                    + "\nRelease: un-toggle, Esc in the app, or close DevTools.");
                var captured = pc;
                toggle.IsCheckedChanged += (_, _) =>
                {
                    // A null IsChecked counts as unchecked, so it unpins the class.
                    if (!_syncingPins) HoldMoment.PinClass(styled, captured, toggle.IsChecked == true);
                };
                _pinPanel.Children.Add(toggle);
            }
            _pinStrip.IsVisible = true;
        }
        finally
        {
            _syncingPins = false;
        }
    }

    /// <summary>
    /// The selector, links and pins are updated before the null check, so selecting nothing also
    /// clears them.
    /// </summary>
    private void Rebuild()
    {
        _framesPanel.Children.Clear();
        RebuildPinPanel();
        UpdateSourceLink(_sourceLink, SourceInfoHelper.Get(_target));
        _elementCodeHint.Content = CodeHint.TryCreate(_target);

        var selector = BuildSelector(_target);
        _selectorText.Text = selector;
        _copySelectorButton.IsVisible = selector.Length > 0;
        ToolTip.SetTip(_selectorText, selector.Length > 0 ? selector : null);

        if (_target is null)
        {
            _framesPanel.Children.Add(Note("No element selected."));
            return;
        }

        IReadOnlyList<StyleDiagnostics.FrameInfo> frames;
        // An exception becomes a note carrying its message instead of escaping to the caller.
        try { frames = StyleDiagnostics.GetFrames(_target); }
        catch (Exception ex)
        {
            _framesPanel.Children.Add(Note("Style diagnostics unavailable: " + ex.Message));
            return;
        }

        if (frames.Count == 0)
        {
            _framesPanel.Children.Add(Note("No value frames applied."));
            return;
        }

        // A null or whitespace-only filter counts as no filter, so every frame is shown, even ones
        // with no setters.
        var filter = SetterFilter.Text?.Trim() ?? "";
        var shown = false;
        foreach (var frame in frames)
        {
            // Example: filter "back" keeps a Background setter and drops the others; a frame left
            // with no matches is skipped entirely.
            var setters = filter.Length == 0
                ? frame.Values
                : frame.Values.Where(s => SetterMatches(s, filter)).ToList();
            if (filter.Length > 0 && setters.Count == 0) continue;
            _framesPanel.Children.Add(BuildFrame(frame, setters, expandForFilter: filter.Length > 0));
            shown = true;
        }

        // Without a filter every frame is shown, so this note appears only when a non-empty filter
        // hides all frames.
        if (!shown) _framesPanel.Children.Add(Note("No setters match \"" + filter + "\"."));
    }

    /// <summary>
    /// An Avalonia selector for the element: every templated ancestor (from the
    /// outermost in) joined with " /template/ ", with each local part rendered
    /// ElementType#Name.class1.class2 (pseudo-classes excluded). Empty when the
    /// target isn't styled.
    /// </summary>
    internal static string BuildSelector(AvaloniaObject? target)
    {
        // Example: a Button named "ok" with classes "primary" and ":pressed" gives
        // "Button#ok.primary"; classes starting with ':' are dropped.
        static string LocalSelector(StyledElement element)
        {
            var type = element.GetType().Name;
            if (!string.IsNullOrEmpty(element.Name)) type += "#" + element.Name;
            return type + string.Concat(element.Classes.Where(c => !c.StartsWith(':')).Select(c => "." + c));
        }

        if (target is not StyledElement leaf) return "";
        var parts = new List<string>();
        // Walks up TemplatedParent and inserts each part at the front, so the outermost comes
        // first. For example, a ContentPresenter in a Button's template gives "Button /template/
        // ContentPresenter". The walk stops at a null parent or one that is not a StyledElement.
        for (StyledElement? element = leaf; element != null; element = element.TemplatedParent as StyledElement)
            parts.Insert(0, LocalSelector(element));
        return string.Join(" /template/ ", parts);
    }

    /// <summary>
    /// Matches on the setter name or on its value as formatted for display, so a filter can find a
    /// setter by the value text shown.
    /// </summary>
    private static bool SetterMatches(StyleDiagnostics.SetterInfo setter, string filter)
        => setter.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
           || ValueFormatter.Format(setter.Value).Contains(filter, StringComparison.OrdinalIgnoreCase);

    private Control BuildFrame(StyleDiagnostics.FrameInfo frame, IReadOnlyList<StyleDiagnostics.SetterInfo> setters,
                                bool expandForFilter)
    {
        var setterPanel = new StackPanel { Spacing = 2, Margin = new Thickness(8, 2, 0, 6) };
        foreach (var setter in setters) setterPanel.Children.Add(BuildSetterRow(frame, setter));

        // The header joins the frame type, the described source and the priority; inactive frames
        // get a suffix and reduced opacity.
        var whereText = $"{frame.Type} · {DescribeSource(frame.Source)} · {frame.Priority}";
        if (!frame.IsActive) whereText += "  (inactive)";

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new TextBlock
        {
            Text = whereText,
            FontSize = 12,
            Opacity = frame.IsActive ? 1.0 : 0.55,
            VerticalAlignment = VerticalAlignment.Center
        });
        var frameLink = LinkButton();
        UpdateSourceLink(frameLink, SourceInfoHelper.Get(frame.Source));
        // The frame's own link is shown only when its source yields a location.
        if (frameLink.IsVisible) header.Children.Add(frameLink);

        // Inactive frames start collapsed unless a filter is active, so filtered matches are
        // always visible.
        return new Expander
        {
            Header = header,
            Content = setterPanel,
            IsExpanded = frame.IsActive || expandForFilter,
            MinHeight = 0,
            Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    private Control BuildSetterRow(StyleDiagnostics.FrameInfo frame, StyleDiagnostics.SetterInfo setter)
    {
        var row = new DockPanel { Margin = new Thickness(0, 1) };

        var nameBlock = new TextBlock
        {
            Text = setter.Name,
            FontSize = 12,
            FontFamily = Palette.Mono,
            Width = 160,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ToolTip.SetTip(nameBlock, setter.Name);
        DockPanel.SetDock(nameBlock, Dock.Left);
        row.Children.Add(nameBlock);

        // Local values can be cleared.
        if (frame.Type == "Local" && setter.Property is { } localProperty && _target is { } localTarget)
        {
            var clearButton = LinkButton();
            clearButton.Content = "✕";
            clearButton.IsVisible = true;
            ToolTip.SetTip(clearButton, "Clear this local value");
            clearButton.Click += (_, _) =>
            {
                localTarget.ClearValue(localProperty);
                Rebuild();
            };
            DockPanel.SetDock(clearButton, Dock.Right);
            row.Children.Add(clearButton);
        }

        // A value chip where one applies; otherwise an inline editor when the property is
        // known, or a monospace label.
        Control valueControl;
        // A chip takes priority; only when none applies do the code hint and the editor-or-label
        // fallback run.
        var chip = ValueChip.TryCreate(_target, setter.Value);
        if (chip != null)
        {
            valueControl = chip;
        }
        else
        {
            var hint = CodeHint.TryCreate(setter.Value);
            if (hint != null)
            {
                // The hint is added before the value control, so it docks right and the value
                // control fills the space between it and the name.
                DockPanel.SetDock(hint, Dock.Right);
                row.Children.Add(hint);
            }

            if (_target is { } editTarget && setter.Property is { } editProperty)
            {
                // When an editor is used, it targets the inspected element and property rather
                // than the frame.
                valueControl = ValueEditors.CreateInline(editTarget, editProperty, setter.Value);
            }
            else
            {
                valueControl = new TextBlock
                {
                    Text = ValueFormatter.Format(setter.Value),
                    FontSize = 12,
                    FontFamily = Palette.Mono,
                    Foreground = Palette.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
            }
        }

        // Added last so that it fills the row between the left-docked name and any right-docked
        // items.
        row.Children.Add(valueControl);
        return row;
    }

    /// <summary>
    /// Every link shares this look and click handler. Clicks open an editor only when Tag holds a
    /// SourceLocation with a file path, so the Copy and clear buttons that reuse it do nothing
    /// extra.
    /// </summary>
    private static Button LinkButton()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Palette.AccentSoft,
            Padding = new Thickness(4, 1),
            MinHeight = 0,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        DetailUi.Linkify(button);
        button.Click += (_, _) =>
        {
            if (button.Tag is SourceInfoHelper.SourceLocation loc && loc.FilePath is not null)
                EditorLauncher.Open(loc.FilePath, loc.Line, button);
        };
        return button;
    }

    private static void UpdateSourceLink(Button link, SourceInfoHelper.SourceLocation? location)
    {
        // Tag is written even when null, which clears a location left from a previous target.
        link.Tag = location;
        if (location is null)
        {
            link.IsVisible = false;
            return;
        }

        link.Content = location.Display + " ↗";
        link.IsVisible = true;
        // A location without a file path is still shown but disabled, and its tooltip names the
        // environment variable to set.
        link.IsEnabled = location.FilePath is not null;
        ToolTip.SetTip(link, location.FilePath ?? "Source file not found on disk (set AVA_DEVTOOLS_SRC_ROOT)");
    }

    /// <summary>
    /// Styles show their selector text, control themes show their target type name, a null source
    /// shows "(direct)", and anything else shows its type name.
    /// </summary>
    private static string DescribeSource(object? source) => source switch
    {
        Style style => style.Selector?.ToString() ?? "Style",
        ControlTheme theme => "ControlTheme " + theme.TargetType?.Name,
        null => "(direct)",
        _ => source.GetType().Name
    };

    private static TextBlock Note(string text)
        => new() { Text = text, FontSize = 12, Opacity = 0.7, Margin = new Thickness(4) };
}
