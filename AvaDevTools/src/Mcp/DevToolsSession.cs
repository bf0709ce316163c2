using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools.Mcp;

/// <summary>
/// The view surface your own tools and AI talk to — a live connection to the
/// application DevTools opened in.
///
/// It reads properties through the same collection the product's own UI
/// builds on, so the window and the connection cannot disagree.
/// </summary>
internal sealed class DevToolsSession
{
    /// <summary>
    /// Set once and never cleared here, so every later call returns this same session, still bound
    /// to the window found first.
    /// </summary>
    static DevToolsSession? s_current;

    DevToolsSession(InspectionScope scope) => Scope = scope;

    /// <summary>
    /// The session, created the first time anything asks.
    ///
    /// Lazy rather than created by the server: the server only starts when the
    /// host opts in, so an app that never asks never pays for it.
    /// </summary>
    public static DevToolsSession? Current(out string error)
    {
        // Empty whenever a session is returned; callers only read it when the result is null.
        error = "";
        var existing = s_current;
        if (existing is not null)
            return existing;

        var app = Application.Current;
        // Covers both no application at all and a non-desktop lifetime; neither has windows to
        // inspect.
        if (app?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            error = "No desktop application is running — there is nothing to inspect.";
            return null;
        }

        // Prefer the application's own window over DevTools' own windows — the
        // DevTools window itself is a Window, and this may be called from a tool
        // DevTools calls, when DevTools is what is in `desktop.Windows` first.
        var root = desktop.Windows.FirstOrDefault(w => w is not DevToolsWindow);
        if (root is null)
        {
            error = "No windows are open — there is nothing to inspect.";
            return null;
        }

        // The pattern above already proved app non-null, hence the `!`.
        s_current = new DevToolsSession(InspectionScope.ForApplication(app!, root));
        return s_current;
    }

    /// <summary>The application and the window DevTools was attached from.</summary>
    public InspectionScope Scope { get; }

    /// <summary>
    /// Only used while no window shares its collector; once built it is kept even if sharing starts
    /// later.
    /// </summary>
    ProblemsCollector? _problems;
    TimelineCapture? _timeline;

    /// <summary>The collector a window shares with the connection, if any.</summary>
    static ProblemsCollector? s_shared;

    /// <summary>
    /// Points the tools this session hands to the server at the collector the
    /// window is using — so the window and the connection read the same record,
    /// and nothing is attached twice or left watching a window that was closed.
    /// Only from the application's own root: a window's diagnostics are not the
    /// application's.
    /// </summary>
    public static void ShareProblems(InspectionScope scope, ProblemsCollector collector)
    {
        // A scope that is not app-rooted is ignored, so s_shared only ever holds the application's
        // collector.
        if (scope.IsAppRooted)
            s_shared = collector;
    }

    /// <summary>Called when a window closes, so a later window starts its own record.</summary>
    public static void StopSharingProblems(ProblemsCollector? collector)
    {
        // Reference check, so a closing window that never shared its collector cannot unshare
        // another window's.
        if (ReferenceEquals(s_shared, collector))
            s_shared = null;
    }

    /// <summary>Whether the connection and a window are showing the same record.</summary>
    public static bool ProblemsAreShared => s_shared is not null;

    /// <summary>
    /// A shared collector wins over this session's own.
    /// </summary>
    public ProblemsCollector Problems
        => s_shared ?? (_problems ??= new ProblemsCollector(Scope));

    /// <summary>
    /// The record of what the application's visual tree did — how often it
    /// changed, and which parts changed most. Created on first use.
    /// </summary>
    public TimelineCapture Timeline => _timeline ??= new TimelineCapture(Scope) { CaptureCause = true };

    /// <summary>
    /// One adapter per tree dialect, owned by the connection. The connection
    /// lives as long as the host process does, so the adapters are kept between
    /// calls rather than built anew for each request.
    ///
    /// Live means no invalidation signal to hang on — so the adapter drops what
    /// it cached before answering, and every answer describes the tree
    /// as it is now. The adapter's cache still earns its keep between the calls
    /// of one request, which is when it is being read.
    /// </summary>
    public TreeStructure Structure(TreeStructureMode mode)
    {
        // Built once per mode and reused for the life of the session.
        if (!_structures.TryGetValue(mode, out var s))
            _structures[mode] = s = TreeStructure.For(mode);
        // Runs on every call, even for an adapter just built, so each request starts from the live
        // tree.
        s.InvalidateCache();
        return s;
    }

    /// <summary>
    /// Keyed by mode, so at most one adapter per dialect.
    /// </summary>
    readonly Dictionary<TreeStructureMode, TreeStructure> _structures = new();

    /// <summary>
    /// What the property grid means by an element's properties: the same
    /// collection, in the same order, grouped the same way. Going through
    /// <see cref="DevToolsViewModel.Collect"/> is what keeps a tool's reading
    /// and the window's from being two implementations that age apart.
    /// </summary>
    public IReadOnlyList<PropertyEntryViewModel> PropertiesOf(AvaloniaObject element, bool includeClr)
        => DevToolsViewModel.Collect(element, includeClr);
}
