using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace AvaDevTools;

/// <summary>
/// The single typed place the inspection engine learns its application
/// topology.
///
/// Attached mode has one known tree root (the target window) and at most one
/// inspected top-level. App-wide mode is the other deliberate shape: the
/// inspector belongs to the running Avalonia application and its traversal
/// roots are every non-DevTools window. Both shapes pass through this boundary.
/// </summary>
internal sealed class InspectionScope
{
    /// <summary>
    /// The two factories set exactly one of _single and _app, and IsAppRooted depends on which one.
    /// </summary>
    readonly TopLevel? _single;
    readonly Application? _app;
    TopLevel? _lastPrimary;

    private InspectionScope(TopLevel? single, Application? app, TopLevel? seed)
    {
        _single = single;
        _app = app;
        _lastPrimary = seed;
    }

    /// <summary>
    /// The seed equals the root, so the fallback window is set from the start. PrimaryRoot returns
    /// _single in this mode anyway.
    /// </summary>
    public static InspectionScope ForTopLevel(TopLevel root) => new(root, null, root);

    public static InspectionScope ForApplication(Application app, TopLevel? seed) => new(null, app, seed);

    public bool IsAppRooted => _app is not null;

    /// <summary>Where a runtime visual-parent rung must terminate.</summary>
    public AvaloniaObject? TreeRoot => (AvaloniaObject?)_app ?? _single;

    /// <summary>
    /// The top-level that provides stylesheet and sizing context for the
    /// selected element. App mode reports the MainWindow, falls back to the
    /// first managed window, and keeps the last known window when none is open.
    /// Classic-style lifetime enumeration is the supported way to reach
    /// Application.Windows without depending on internal registries.
    /// </summary>
    public TopLevel? PrimaryRoot
    {
        get
        {
            // Attached mode never consults the application lifetime.
            if (_single is not null)
                return _single;

            var windows = AppWindows();
            var main = Desktop?.MainWindow;
            // MainWindow is used only while it is still in the filtered window list. Otherwise the
            // first non-DevTools window is used.
            var candidate = main is not null
                && main is not DevToolsWindow
                && windows.Contains(main)
                ? main
                : windows.FirstOrDefault();
            // With no windows open, the last known window is returned. This is the seed, possibly
            // null, if none was ever seen.
            if (candidate is not null)
                _lastPrimary = candidate;
            return _lastPrimary;
        }
    }

    /// <summary>Every top-level traversed by captures, snapshots and hit testing.</summary>
    public IReadOnlyList<TopLevel> TopLevels =>
        _single is not null ? [_single] : AppWindows().Cast<TopLevel>().ToList();

    public bool OwnsTopLevel(TopLevel topLevel)
    {
        // A null argument is rejected here, as are DevTools windows.
        if (topLevel is null || topLevel is DevToolsWindow)
            return false;
        // A top-level whose owner root is a DevTools window is excluded as well.
        var owner = Hold.HoldMoment.OwnerRootOf(topLevel);
        if (owner is DevToolsWindow)
            return false;
        // App mode accepts every remaining top-level. Attached mode accepts only the target or
        // something whose owner root is the target.
        return _single is null || ReferenceEquals(topLevel, _single) || ReferenceEquals(owner, _single);
    }

    /// <summary>
    /// Uses Application.Current when no app was given. A non-classic lifetime yields null, and then
    /// no windows.
    /// </summary>
    IClassicDesktopStyleApplicationLifetime? Desktop =>
        ((_app ?? Application.Current)?.ApplicationLifetime) as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// This builds a fresh snapshot on each call, so callers may keep the list while windows open
    /// or close.
    /// </summary>
    List<Window> AppWindows() =>
        Desktop?.Windows.Where(w => w is not DevToolsWindow).ToList() ?? [];
}
