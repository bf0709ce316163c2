/*
 * Small state objects back the devtools window's event handlers and menu actions. Each holds the
 * owner window plus the controls, tree line or property entry that one handler needs, and its
 * methods call back into the owner, the tree document or the timeline tab. The property-row and
 * priority-cell states re-style themselves from view-model PropertyChanged notifications and
 * pointer hover. Their subscriptions are tied to visual-tree attachment. The hold and MCP states
 * check the user's input, persist settings as overrides of the window's options, and refresh their
 * status text. The exit-shot tick renders the inspected root once and ends the process.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AvaDevTools.Hold;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    private sealed partial class ExitShotState
    {
        // Closes any open tooltips, renders the inspected root once and exits, whatever happens.
        internal void OnTick(object? sender, EventArgs e)
        {
            // Stopping first keeps the handler from running again while it works, since it ends
            // the process either way.
            timer.Stop();
            try
            {
                // Every control the popup scan lists as a tooltip owner has its tooltip closed
                // before the capture.
                foreach (Control control in PopupDiagnostics.ScanOpen(request.root).ToolTipOwners)
                    ToolTip.SetIsOpen(control, false);
                // The bitmap is sized in device pixels at a matching DPI. With scale 2 and a
                // 400×300 client area it is 800×600 pixels at 192 DPI.
                var scale = request.root.RenderScaling;
                using var bitmap = new RenderTargetBitmap(
                    PixelSize.FromSize(request.root.ClientSize, scale),
                    new Vector(96 * scale, 96 * scale));
                bitmap.Render(request.root);
                bitmap.Save(request.screenshotPath);
            }
            finally
            {
                // Exit sits in finally, so the process ends with code 0 even if scanning,
                // rendering or saving throws.
                Environment.Exit(0);
            }
        }
    }

    /// <summary>
    /// Context menu for one tree line while it is built. The parameterless methods are passed as
    /// item actions, so each forwards to the owner or the tree document with the captured line.
    /// </summary>
    private sealed class LineMenuState
    {
        internal MenuFlyout menu;
        internal DevToolsWindow owner;
        internal TreeLine line;
        internal AvaloniaObject element;

        /// <summary>
        /// Enabled and gesture pass through to Item. AddSubmenu builds an item with no action and
        /// returns it, so the caller can add child items to it.
        /// </summary>
        internal void Add(string header, string icon, Action action, bool enabled = true, string? gesture = null)
            => menu.Items.Add(Item(header, icon, action, enabled, gesture));

        internal MenuItem AddSubmenu(string header, string icon)
        {
            MenuItem item = Item(header, icon, null, true, null);
            menu.Items.Add(item);
            return item;
        }

        internal void AddSeparator()
            => menu.Items.Add(new Separator());

        /// <summary>
        /// Each pair of methods differs only in the flag: true for the deep, full or all variant,
        /// false for the single-step one.
        /// </summary>
        internal void PeelChainDeep() => owner.PeelChain(line, true);

        internal void PeelChainShallow() => owner.PeelChain(line, false);

        internal void ExpandPlaceholder() => owner._treeDoc.ExpandPlaceholder(line, false);

        internal void ExpandPlaceholderFully() => owner._treeDoc.ExpandPlaceholder(line, true);

        internal void CompactAroundDeep() => owner.CompactAround(line, true);

        internal void CompactAroundShallow() => owner.CompactAround(line, false);

        internal void Expand() => owner._treeDoc.Expand(line, false);

        internal void ExpandAll() => owner._treeDoc.Expand(line, true);

        internal void CollapseChildrenToPlaceholder() => owner._treeDoc.CollapseChildrenToPlaceholder(line);

        internal void FoldDescendantsKeepViews() => owner._treeDoc.FoldDescendantsKeepViews(line);

        internal void CollapseAllDescendants() => owner._treeDoc.CollapseAllDescendants(line);

        internal void Collapse() => owner._treeDoc.Collapse(line);

        internal void Hide() => owner.HideLine(line);

        internal void FocusOn() => owner.FocusOnLine(line);

        internal void ScopeTo() => owner.ScopeToLine(line);

        internal void BringIntoView()
        {
            // Only a Control can be brought into view; any other element makes this do nothing.
            if (line.Element is not Control control)
                return;
            control.BringIntoView();
        }

        /// <summary>
        /// The null-conditional casts make these no-ops for elements that are not input elements or
        /// visuals.
        /// </summary>
        internal void FocusElement()
            => (line.Element as InputElement)?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);

        internal void InvalidateElement()
            => (line.Element as Visual)?.InvalidateVisual();

        internal void CopyPath() => owner.CopyToClipboard(TreeDocument.PathOf(line));

        internal void CopyOpenTag() => owner.CopyToClipboard(OpenTagOf(line));

        internal void CopyScreenshot() => owner.CopyElementScreenshot(element);

        internal void CopyBugReport() => owner.CopyBugReport(line);

        /// <summary>
        /// The line is selected in the tree first, so the Properties tab shows it when selected.
        /// </summary>
        internal void ShowProperties()
        {
            owner._treeView.SetSelectedLine(line, true, true);
            owner.SelectTab("Properties");
        }

        internal void ObserveInTimeline()
        {
            owner._timelineTab.ObserveElement(element);
            owner.SelectTab("Timeline");
        }

        internal void CopyTreePath() => owner.CopyToClipboard(TreeDocument.PathOf(line));
    }

    /// <summary>
    /// Neighbours worked out when the menu is built. A null target makes that step action do
    /// nothing.
    /// </summary>
    private sealed class StepTargets
    {
        internal Visual? stepUp;
        internal Visual? stepDown;
        internal LineMenuState parent;

        internal void StepUp()
        {
            if (stepUp != null)
                parent.owner.StepTo(stepUp);
        }

        internal void StepDown()
        {
            if (stepDown != null)
                parent.owner.StepTo(stepDown);
        }
    }

    private sealed class SourceActions
    {
        internal SourceInfoHelper.SourceLocation location;
        internal INotifyPropertyChanged dataContext;
        internal LineMenuState parent;

        /// <summary>
        /// Opens the source file at the recorded line, with the owner window passed along.
        /// </summary>
        internal void OpenSource()
            => EditorLauncher.Open(location.FilePath, location.Line, parent.owner);

        internal void ObserveDataContext()
        {
            parent.owner._timelineTab.ObserveNotify(dataContext);
            parent.owner.SelectTab("Timeline");
        }
    }

    /// <summary>
    /// Per-row state for a property row: the lazily built info card, the drill link, hover-driven
    /// action buttons and the local-value styling.
    /// </summary>
    private sealed class PropertyRowState
    {
        internal Flyout nameFlyout;
        internal DevToolsWindow owner;
        internal PropertyEntryViewModel entry;
        internal Control drillLink;
        internal PropertyChangedEventHandler onEntryChanged;
        internal Border rowBorder;
        internal StackPanel actions;
        internal bool isTrackedRow;
        internal Button trackButton;
        internal Button pinButton;

        internal void OnNameFlyoutOpening(object? sender, EventArgs e)
        {
            // The info card is built on the first opening only and reused after that.
            if (nameFlyout.Content == null)
                nameFlyout.Content = owner.BuildPropertyInfoCard(entry);
        }

        internal object? GetRawValue() => entry.RawValue;

        internal void ObserveSource(INotifyPropertyChanged source)
        {
            owner._timelineTab.ObserveNotify(source);
            owner.SelectTab("Timeline");
        }

        internal void OnEntryChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Drillability depends on the current value, so the link is re-checked whenever
            // RawValue changes.
            if (e.PropertyName == "RawValue")
                drillLink.IsVisible = InstanceInspector.IsReferenceDrillable(entry.RawValue);
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // The value may have changed while the row was detached, so the link is refreshed
            // before subscribing again.
            drillLink.IsVisible = InstanceInspector.IsReferenceDrillable(entry.RawValue);
            entry.PropertyChanged += onEntryChanged;
        }

        /// <summary>
        /// Unsubscribing on detach stops detached rows from reacting to changes in the entry.
        /// </summary>
        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
            => entry.PropertyChanged -= onEntryChanged;

        internal void OnTrackClick(object? sender, RoutedEventArgs e)
        {
            // A null tracker counts as no match. Clicking stops tracking only when the tracker
            // already matches this entry's name, and otherwise starts tracking this entry.
            if (owner._tracker?.Matches(entry.Name) ?? false)
            {
                owner.StopTracking();
                return;
            }
            owner.StartTracking(entry);
        }

        internal void OnPinClick(object? sender, RoutedEventArgs e)
        {
            PinnedProperties.Toggle(entry.Name);
            // The view is refreshed so the list reflects the new pin state.
            owner._viewModel.RefreshView();
        }

        /// <summary>
        /// isTrackedRow is read as stored, not recomputed here. Hovered or tracked rows show the
        /// actions. The track label is "⊙ stop" when tracked and hovered, "⊙" when tracked only,
        /// and "⊙ track" otherwise. The pin button shows when hovered or pinned.
        /// </summary>
        internal void UpdateActions()
        {
            var over = rowBorder.IsPointerOver;
            actions.IsVisible = over || isTrackedRow;
            trackButton.IsVisible = over || isTrackedRow;
            trackButton.Content = isTrackedRow ? (over ? "⊙ stop" : "⊙") : "⊙ track";
            trackButton.Foreground = isTrackedRow ? Palette.AccentSoft : Palette.TextPrimary;
            ToolTip.SetTip(trackButton, isTrackedRow
                ? "Stop tracking this value"
                : "Track this value across the tree — same color = same value/instance");
            pinButton.IsVisible = over || entry.IsPinned;
            pinButton.Content = Icons.Get("pin", entry.IsPinned ? Palette.AccentSoft : Palette.TextSecondary, 11);
            ToolTip.SetTip(pinButton, entry.IsPinned ? "Unpin" : "Pin — keep this property on top of the list");
        }

        internal void OnPointerEntered(object? sender, PointerEventArgs e) => UpdateActions();

        internal void OnPointerExited(object? sender, PointerEventArgs e) => UpdateActions();

        internal void UpdatePriorityStyle()
        {
            var priority = entry.Priority;
            // Only the LocalValue and Set priorities count as local. They get the tinted
            // background and a 2-pixel left bar. Every other priority resets to transparent with
            // zero thickness.
            var local = priority == "LocalValue" || priority == "Set";
            rowBorder.Background = local ? s_localRowBg : Brushes.Transparent;
            rowBorder.BorderBrush = local ? s_localRowBar : null;
            rowBorder.BorderThickness = new Thickness(local ? 2 : 0, 0, 0, 0);
        }

        internal void OnEntryPriorityChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Priority")
                UpdatePriorityStyle();
        }
    }

    private sealed class PriorityCellState
    {
        internal PropertyEntryViewModel entry;
        internal TextBlock text;
        internal Control cell;
        internal DevToolsWindow owner;
        internal AvaloniaObject? inheritedSource;

        internal void UpdateBadge()
        {
            var (badge, tip) = PriorityBadge(entry.Priority);
            // An inherited value with a known source shows the arrow glyph and names that source.
            // Every other case shows the badge text from PriorityBadge.
            if (entry != null && entry.Priority == "Inherited" && entry.InheritedFrom is { } from)
            {
                text.Text = "⇡";
                text.Foreground = Palette.AccentSoft;
                tip = "Inherited from " + DescribeElement(from) + " — click for details.";
            }
            else
            {
                text.Text = badge;
                text.Foreground = Palette.TextSecondary;
            }
            // Only a button that has a flyout gets the extra click hint.
            if (cell is Button { Flyout: not null })
                tip += "\nClick to see where and how this value is set.";
            // An empty tip clears the tooltip instead of setting an empty one.
            ToolTip.SetTip(cell, tip.Length > 0 ? tip : null);
        }

        internal void OnEntryChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Priority")
                UpdateBadge();
        }
    }

    private sealed class InheritedFlyoutState
    {
        internal Flyout flyout;
        internal PriorityCellState cell;

        /// <summary>
        /// Unlike the cached name card, this card is rebuilt on every opening. It is given the
        /// flyout itself.
        /// </summary>
        internal void OnOpening(object? sender, EventArgs e)
            => flyout.Content = cell.owner.BuildInheritedCard(cell.entry, cell.inheritedSource, flyout);
    }

    private sealed class ValueSourceFlyoutState
    {
        internal Flyout flyout;
        internal PriorityCellState cell;

        /// <summary>
        /// Rebuilt on every opening from the entry's current state.
        /// </summary>
        internal void OnOpening(object? sender, EventArgs e)
            => flyout.Content = cell.owner.BuildValueSourceCard(cell.entry);
    }

    private sealed class SetterMatch
    {
        internal PropertyEntryViewModel entry;

        internal bool Matches(StyleDiagnostics.SetterInfo setter)
        {
            var property = entry.AvaloniaPropertyRef;
            // && binds tighter than ||. A setter matches when its property equals the entry's
            // non-null property reference, or when its name equals the entry's short name whatever
            // the property reference.
            return property != null && setter.Property == property || setter.Name == entry.ShortName;
        }

        /// <summary>
        /// A frame counts only if it is active and at least one of its values matches the entry.
        /// </summary>
        internal bool IsActiveSetter(StyleDiagnostics.FrameInfo frame)
            => frame.IsActive && frame.Values.Any(Matches);

        /// <summary>
        /// Ordinal string comparison of the frame's priority against the entry's.
        /// </summary>
        internal bool HasSamePriority(StyleDiagnostics.FrameInfo frame)
            => frame.Priority == entry.Priority;
    }

    private sealed class ViewModelJump
    {
        internal string vmPath;
        internal SourceInfoHelper.SourceLocation vmLocation;
        internal Button jump;

        /// <summary>
        /// Opens vmPath, not the location's own file path, at the location's line.
        /// </summary>
        internal void Open() => EditorLauncher.Open(vmPath, vmLocation.Line, jump);
    }

    private sealed class CaptureMenuState
    {
        internal StackPanel panel;
        internal DevToolsWindow owner;
        internal TreeLine line;

        internal Button AddRow(string icon, string label)
        {
            var button = MenuRowButton(label, Icons.Get(icon, null, 12));
            panel.Children.Add(button);
            return button;
        }

        internal void OnCopyScreenshot(object? sender, RoutedEventArgs e)
        {
            // Each action hides the capture flyout, if one exists, before copying.
            owner._captureFlyout?.Hide();
            owner.CopyElementScreenshot(line.Element);
        }

        internal void OnCopyBugReport(object? sender, RoutedEventArgs e)
        {
            owner._captureFlyout?.Hide();
            owner.CopyBugReport(line);
        }
    }

    private sealed class HoldMenuState
    {
        internal DevToolsWindow owner;
        internal TextBox customBox;

        internal void OnRelease(object? sender, RoutedEventArgs e)
        {
            owner._holdFlyout?.Hide();
            // Releases the hold on the owner's current hold target.
            HoldMoment.Release(owner.HoldTarget);
        }

        internal void ArmCustom()
        {
            // Accepts whole seconds from 1 to 3600 after trimming. Null, empty, non-numeric, 0 or
            // 3601 return silently, remembering and arming nothing. " 90 " remembers 90 and arms a
            // 90-second hold.
            if (!int.TryParse(customBox.Text?.Trim(), out var seconds) || seconds < 1 || seconds > 3600)
                return;
            HoldTimePresets.RememberCustom(seconds);
            owner.ArmHold(seconds);
        }

        internal void OnCustomClick(object? sender, RoutedEventArgs e) => ArmCustom();

        internal void OnCustomKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ArmCustom();
                // Marking Enter as handled keeps it from reaching further handlers.
                e.Handled = true;
            }
        }
    }

    private sealed class HoldPresetState
    {
        internal int seconds;
        internal HoldMenuState menu;

        /// <summary>
        /// One state per preset button; it arms the hold with its fixed number of seconds.
        /// </summary>
        internal void OnClick(object? sender, RoutedEventArgs e) => menu.owner.ArmHold(seconds);
    }

    private sealed class McpSettingsState
    {
        internal TextBlock status;
        internal TextBlock hint;
        internal DevToolsWindow owner;

        /// <summary>
        /// There are three states: running shows the filled dot with the name and endpoint; stopped
        /// with a last error shows that error; stopped without one shows the off message. The
        /// hint's lead reflects whether input is allowed.
        /// </summary>
        internal void UpdateStatus()
        {
            if (!McpServer.IsRunning)
            {
                var error = McpServer.LastError;
                status.Text = error != null
                    ? "○ not listening — " + error
                    : "○ off — no port is open, and nothing is allocated for it";
            }
            else
            {
                status.Text = "● " + McpServer.ServerName + " — " + McpServer.Endpoint;
            }
            var lead = McpInput.Allowed
                ? "Loopback only, and it can click and type in this application. "
                : "Read-only, loopback only. ";
            hint.Text = lead + (McpServer.IsRunning
                ? "The MCP Server tab has the line that registers it, every tool, and how often an agent has called each one."
                : "Turn it on and the MCP Server tab appears, with the line that registers it and the tools it answers.");
        }

        /// <summary>
        /// Losing focus and pressing Enter both commit the port with true. Switching the server on
        /// commits with false.
        /// </summary>
        internal void OnPortLostFocus(object? sender, FocusChangedEventArgs e) => owner.CommitMcpPort(true);

        internal void OnPortKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                owner.CommitMcpPort(true);
        }

        internal void OnServerToggled(bool on)
        {
            // The port is committed before the server is enabled, so enabling sees the committed
            // value.
            if (on)
                owner.CommitMcpPort(false);
            owner.SetMcpServerEnabled(on);
            UpdateStatus();
        }

        internal void OnAllowHoldToggled(bool on)
        {
            McpHold.Allowed = on;
            // Only a difference from the window's options is stored; matching them stores null. If
            // the option is true, switching off stores "false", and switching back on stores null.
            Settings.Set("mcp.allowHold", on == owner._options.McpAllowHold ? null : on ? "true" : "false");
        }

        internal void OnAllowVariantsToggled(bool on)
        {
            McpVariants.Allowed = on;
            Settings.Set("mcp.allowVariants", on == owner._options.McpAllowVariants ? null : on ? "true" : "false");
        }

        internal void OnAllowInputToggled(bool on)
        {
            McpInput.Allowed = on;
            Settings.Set("mcp.allowInput", on == owner._options.McpAllowInput ? null : on ? "true" : "false");
            // Only this toggle refreshes the status, because the hint's lead depends on
            // McpInput.Allowed.
            UpdateStatus();
        }
    }
}
