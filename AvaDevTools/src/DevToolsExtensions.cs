using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

using AvaDevTools.Hold;

namespace AvaDevTools;

/// <summary>
/// The single entry point + orchestrator for the devtools.
///
///   • AttachAvaDevTools(TopLevel)  — installs the open-gesture handler
///   • Open(TopLevel)             — open devtools targeting a specific window or popup
///
/// Each call opens its own DevToolsWindow paired with that host. Closing either side closes
/// the pair. Double-opening a window with devtools already open brings the existing one forward.
/// </summary>
public static class DevToolsExtensions
{
    // Type-scoped handlers are app-global after AttachAvaDevTools(this Application). Window
    // tracking below exists only for the Open(TopLevel) / per-window fallback paths.
    private static bool s_classHandlersRegistered;

    // Process-wide window tracking: open devtools when any Window loads (headless/MCP), close
    // when the last app window closes. Registered only by Application attach (or on demand by
    // Open(TopLevel) when there is no class-handler host yet).
    private static bool s_windowTrackingRegistered;
    private static bool s_autoOpen;
    private static DevToolsOptions s_options = new();
    private static readonly Dictionary<TopLevel, DevToolsWindow> s_openWindows = new();
    private static readonly HashSet<Window> s_trackedWindows = new();

    private static bool s_applicationAttached;
    private static DevToolsWindow? s_appDevTools;

    /// <summary>The application-owned tracker, or null. Internal seam for the MCP server.</summary>
    internal static DevToolsWindow? AppInstance => s_appDevTools;

    /// <summary>The attached options. Internal seam for the MCP server bootstrap.</summary>
    internal static DevToolsOptions CurrentOptions => s_options;

    /// <summary>The app windows seen loading and not yet closed, for a process with no desktop lifetime.</summary>
    internal static IReadOnlyCollection<Window> TrackedWindows => s_trackedWindows;

    /// <summary>A tracked app window loaded. Internal seam for the MCP server bootstrap.</summary>
    internal static event Action<Window>? AppWindowOpened;

    /// <summary>A tracked app window closed. Internal seam for the MCP server bootstrap.</summary>
    internal static event Action<Window>? AppWindowClosed;

    /// <summary>
    /// Installs app-global devtools chords on <see cref="Application"/>: the open gesture and the
    /// hold gesture. Idempotent across calls. Per-window handling is available through
    /// <see cref="AttachAvaDevTools(TopLevel, DevToolsOptions)"/>, which is also idempotent.
    /// </summary>
    public static void AttachAvaDevTools(this Application application, DevToolsOptions? options = null)
    {
        // Options and the MCP start-up run on every call. Only the handler registration below is
        // guarded, so a repeat call still replaces s_options for every later gesture.
        s_applicationAttached = true;
        s_options = options ?? new DevToolsOptions();
        PopupDiagnostics.EnsureTracking();
        Mcp.McpServer.StartIfRequested(s_options);
        if (s_classHandlersRegistered)
            return;
        s_classHandlersRegistered = true;

        EditorLauncher.EnsureModifierTracking();

        // Tunnel pass per side; the hold handler also sees presses another surface marked handled.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            (topLevel, e) => TryOpenFromGesture(topLevel, e),
            RoutingStrategies.Tunnel);
        // Registered after the open handler. If the open and hold gestures were set to the same
        // chord, the open handler would mark the press handled first, and the hold check in
        // TryHoldFromGesture would then skip it.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            (topLevel, e) => TryHoldFromGesture(topLevel, e),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        EnsureWindowTracking();
    }

    /// <summary>
    /// Tracks every app window at the process level so devtools can open when windows appear
    /// (including headless/MCP, where nothing external activates the app) and close when the
    /// last one goes. The class-handler registration above cannot see windows that are already
    /// open when devtools attach — that is precisely the headless situation.
    /// </summary>
    private static void EnsureWindowTracking()
    {
        if (!s_windowTrackingRegistered)
        {
            s_windowTrackingRegistered = true;
            // Read once, at the first registration. Changing the variable later in the process has
            // no effect.
            s_autoOpen = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_AUTO_OPEN") == "1";

            Control.LoadedEvent.AddClassHandler<Window>((window, _) =>
            {
                // Add returns false for a window that is already tracked, so a second Loaded
                // cannot attach a second Closed handler. Devtools windows are never tracked, so
                // they never auto-open on themselves or count as app windows.
                if (window is DevToolsWindow || !s_trackedWindows.Add(window)) return;
                window.Closed += (_, _) => OnTrackedWindowClosed(window);
                AppWindowOpened?.Invoke(window);
                // Posted rather than called, so the inspector opens after this Loaded dispatch
                // finishes.
                if (s_autoOpen)
                    Dispatcher.UIThread.Post(() => Open(window));
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
        // Runs on every call, outside the guard, to pick up windows that were already open. These
        // windows only get the Closed hook. They do not raise AppWindowOpened and do not
        // auto-open.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                if (window is DevToolsWindow) continue;
                if (!s_trackedWindows.Add(window)) continue;
                window.Closed += (_, _) => OnTrackedWindowClosed(window);
            }
        }
    }

    private static void OnTrackedWindowClosed(Window window)
    {
        s_trackedWindows.Remove(window);
        AppWindowClosed?.Invoke(window);
        // The inspector is itself a Window, so under OnLastWindowClose it would keep the app
        // running. It is closed once every remaining window is a devtools window or the one now
        // closing, whether or not that window is still listed.
        if (s_appDevTools is { } dt
            && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d
            && d.ShutdownMode == ShutdownMode.OnLastWindowClose
            && d.Windows.All(w => w is DevToolsWindow || ReferenceEquals(w, window)))
            dt.Close();
    }

    /// <summary>Per-window install; under <see cref="AttachAvaDevTools(Application)"/> this only binds options.</summary>
    public static void AttachAvaDevTools(this TopLevel topLevel, DevToolsOptions? options = null)
    {
        // When options is null, this captures the current s_options. A later Application attach
        // that replaces s_options does not reach this window's handler.
        var opts = options ?? s_options;
        // Per-window options become global only without an Application attach, so app-level
        // options win.
        if (options != null && !s_applicationAttached)
            s_options = options;

        PopupDiagnostics.EnsureTracking();
        EditorLauncher.EnsureModifierTracking();

        // Chord detection lives on TopLevel, not Window: popups (ComboBox, ContextFlyout, MenuFlyout)
        // get their own TopLevel with no access to the owner window's chrome.
        topLevel.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // The effective gesture is read on each key press, so a persisted gesture change
            // applies without re-attaching.
            if (opts.EffectiveGesture.Matches(e))
            {
                e.Handled = true;
                Open(topLevel, opts);
            }
            else if (opts.EffectiveHoldGesture.Matches(e))
            {
                e.Handled = true;
                ToggleHold(topLevel, opts);
            }
            else if (e.Key == Key.Escape)
            {
                // Escape releases an active hold; HoldMoment owns the IsActive guard.
                HoldMoment.ReleaseIfActive(topLevel);
            }
        }, RoutingStrategies.Tunnel);
    }

    public static void Open(TopLevel topLevel, DevToolsOptions? options = null)
    {
        // Devtools never inspects its own window.
        if (topLevel is DevToolsWindow)
            return;

        var opts = options ?? s_options;

        // Default mode: one INSPECTOR (all windows in its tree + its popups),
        // selecting which window settings/vars bind to. Per-window mode opts out.
        if (!opts.ClassicPerWindowMode && topLevel is Window)
        {
            // Only Windows under a desktop lifetime get the shared inspector. Popups and other
            // lifetimes fall through to a per-window devtools.
            var app = Application.Current;
            if (app != null && app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
            {
                // A process-wide window may have opened (in MCP, the window AUTOMATING us)
                // before any open path ran — wiring can't be deferred to the first F12.
                EnsureWindowTracking();
                var existing = s_appDevTools;
                // There is one inspector for the whole app. Later opens bring it forward and point
                // it at the requested top level instead of creating another.
                if (existing != null) { existing.Activate(); existing.RevealTopLevel(topLevel); return; }
                var devTools = new DevToolsWindow(InspectionScope.ForApplication(app, topLevel), opts);
                s_appDevTools = devTools;
                devTools.Closed += (_, _) =>
                {
                    // The reference check stops an old instance's late Closed from clearing a
                    // newer inspector.
                    if (ReferenceEquals(s_appDevTools, devTools)) s_appDevTools = null;
                };
                devTools.Show();
                devTools.RevealTopLevel(topLevel);
                return;
            }
        }
        OpenClassic(topLevel, opts);
    }

    /// <summary>Opens the companion devtools window for this specific window or popup.
    /// Closes with the pair in either direction; pairing map prevents duplicates.</summary>
    private static void OpenClassic(TopLevel topLevel, DevToolsOptions options)
    {
        // The map keeps one devtools per top level, so a repeat open only activates it.
        if (s_openWindows.TryGetValue(topLevel, out var existing)) { existing.Activate(); return; }
        var devTools = new DevToolsWindow(InspectionScope.ForTopLevel(topLevel), options);
        s_openWindows[topLevel] = devTools;
        devTools.Closed += (_, _) => s_openWindows.Remove(topLevel);
        EventHandler? ownerClosed = null;
        EventHandler<VisualTreeAttachmentEventArgs>? detached = null;

        if (topLevel is Window wnd)
        {
            // Unsubscribes itself so the owner's Closed holds no lingering reference to this
            // devtools.
            ownerClosed = (_, _) => { wnd.Closed -= ownerClosed; devTools.Close(); };
            wnd.Closed += ownerClosed;
        }
        else
        {
            // Popups raise no Window.Closed, so leaving the visual tree stands in for closing. The
            // map entry is removed here as well as in devtools Closed.
            detached = (_, _) => { topLevel.DetachedFromVisualTree -= detached!; s_openWindows.Remove(topLevel); devTools.Close(); };
            topLevel.DetachedFromVisualTree += detached;
        }

        devTools.Show();
    }

    private static void TryOpenFromGesture(TopLevel topLevel, KeyEventArgs e)
    {
        if (topLevel is DevToolsWindow) return; // don't trigger the open gesture on devtools itself (would recurse)

        if (s_options.EffectiveGesture.Matches(e))
        {
            e.Handled = true;
            Open(topLevel);
        }
    }

    private static void TryHoldFromGesture(TopLevel topLevel, KeyEventArgs e)
    {
        if (topLevel is DevToolsWindow) return;

        // The hold toggle ignores presses already handled. handledEventsToo matters only for the
        // Escape release below.
        if (!e.Handled && s_options.EffectiveHoldGesture.Matches(e))
        {
            e.Handled = true;
            ToggleHold(topLevel, s_options);
        }
        else if (e.Key == Key.Escape)
        {
            // Escape releases an active hold (HoldMoment owns the IsActive no-op guard).
            HoldMoment.ReleaseIfActive(topLevel);
        }
    }

    private static void ToggleHold(TopLevel topLevel, DevToolsOptions options)
    {
        // Holds apply to the group's root window; never start one on devtools itself.
        var owner = HoldMoment.OwnerRootOf(topLevel);
        // With no resolvable root, or a root that is devtools, the gesture does nothing.
        if (owner == null || owner is DevToolsWindow) return;

        if (HoldMoment.IsHeld(owner))
            HoldMoment.Release(owner);
        else
        {
            // Engage first, then open on the root, so the inspector shows the window that is being
            // held.
            HoldMoment.Engage(owner);
            Open(owner, options);
        }
    }
}
