/*
 * Opens a source file at a given line in an installed editor. The editor comes from an environment
 * template, a stored choice, the IDE hosting this process, or the single running editor; failing
 * those, a flyout asks. The detected list is built once and cached in s_detected. Host detection
 * is cached in s_hostDetected/s_host, and running-process scans are reused for two seconds. Every
 * launch except the template goes through StartEditor, which applies the cold-start guard and, for
 * a running "vs" editor on Windows, tries COM automation before starting a process. Shift+click
 * reaches the chooser only after EnsureModifierTracking has installed the handlers that set
 * s_shiftHeld.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace AvaDevTools;

/// <summary>
/// Opens a source file at a line in a real editor, chosen by this resolution order:
/// 1. AVA_DEVTOOLS_EDITOR (explicit; "{file}" and "{line}" substituted) — wins over all detection
/// 2. a previously remembered choice (per-user, app data)
/// 3. an IDE hosting this process (parent-process walk, then the IDE terminals' environment markers)
/// 4. the one running editor among the detected ones
/// 5. otherwise with at most one candidate, it (or the OS default) is used directly; with several,
///    a chooser flyout is shown
///
/// Shift+click always shows the chooser; its "Remember my choice" checkbox stores the pick.
/// </summary>
static class EditorLauncher
{
    /// <summary>
    /// Filled by the first Detect call and never refreshed, so editors installed later are not seen
    /// until the process restarts.
    /// </summary>
    private static IReadOnlyList<Editor>? s_detected;
    /// <summary>
    /// Set before the detection work runs, so DetectHostIde computes at most once, even when the
    /// result is null or an exception; s_host holds that result.
    /// </summary>
    private static bool s_hostDetected;
    private static Editor? s_host;
    /// <summary>
    /// Written only by the tunnel handlers from EnsureModifierTracking; without them it stays false
    /// and Open never forces the chooser.
    /// </summary>
    private static bool s_shiftHeld;
    private static bool s_trackingInstalled;
    /// <summary>
    /// The remembered choice while s_scenario is set, used instead of the choice file; starts null.
    /// </summary>
    private static Editor? s_scenarioChoice;
    /// <summary>
    /// Result of the last RunningIdeProcesses scan, with s_runningScanAt as its TickCount64 time;
    /// both are reused for two seconds.
    /// </summary>
    private static IReadOnlyList<(string Kind, string Path)>? s_runningScan;
    private static long s_runningScanAt;
    /// <summary>
    /// Pid of a "vs" ancestor found by WalkAncestors; PickVsInstance prefers it when several DTE
    /// instances qualify.
    /// </summary>
    private static int? s_hostVsPid;

    /// <summary>
    /// Kind "default" with an empty launcher path. BuildCommand hands the file itself to the shell,
    /// IsRunning reports false, and SaveRemembered stores the word "default".
    /// </summary>
    internal static readonly Editor SystemDefault = new("default", "System default", null, "");

    /// <summary>
    /// Without Shift, or without an anchor, this walks the resolution order and starts the first
    /// hit. With Shift and an anchor, or with several detected editors and no preferred one, it
    /// falls through to the chooser. When there is no usable anchor, the chooser is replaced by
    /// ResolveCommand, whose fallback is the first detected editor.
    /// </summary>
    public static void Open(string filePath, int line, Control? anchor = null)
    {
        try
        {
            // Shift only matters when there is an anchor to show the chooser at; Shift with a null
            // anchor takes the normal path.
            if (!s_shiftHeld || anchor == null)
            {
                var command = EnvCommand(filePath, line);
                if (command != null)
                {
                    // The template command starts directly, bypassing StartEditor, so neither the
                    // cold-start guard nor the DTE path applies.
                    Process.Start(command);
                    return;
                }

                var editors = Detect();
                // May return SystemDefault, or an editor rebuilt from a stored path that is not in
                // the detected list.
                var remembered = LoadRemembered(editors);
                if (remembered != null)
                {
                    StartEditor(remembered, filePath, line);
                    return;
                }
                var host = DetectHostIde(editors);
                if (host != null)
                {
                    StartEditor(host, filePath, line);
                    return;
                }
                var running = RunningEditor(editors);
                if (running != null)
                {
                    StartEditor(running, filePath, line);
                    return;
                }
                // Zero editors falls back to the OS handler and one editor is used as is; two or
                // more with no remembered, host or running pick go on to the chooser below.
                if (editors.Count <= 1)
                {
                    StartEditor(editors.Count == 1 ? editors[0] : SystemDefault, filePath, line);
                    return;
                }
            }

            // Reached with Shift held or with several candidates. An anchor that is not attached
            // to a top level has nothing to host the flyout, so the command is started without
            // asking.
            if (anchor == null || TopLevel.GetTopLevel(anchor) == null)
            {
                var fallback = ResolveCommand(filePath, line);
                if (fallback != null) Process.Start(fallback);
                return;
            }

            var flyout = new Flyout { Placement = PlacementMode.Bottom };
            // The close callback lets a chooser row hide the flyout before it starts the editor.
            flyout.Content = BuildChooserContent(filePath, line, () => flyout.Hide());
            flyout.ShowAt(anchor);
        }
        catch { }
    }

    /// <summary>The command Open would run without asking: explicit, remembered, host, running,
    /// first detected, then the OS default.</summary>
    internal static ProcessStartInfo? ResolveCommand(string filePath, int line)
    {
        // Same order as Open but without the chooser, the cold-start guard or the DTE attempt,
        // since the result is only a command and nothing is started here.
        var command = EnvCommand(filePath, line);
        if (command != null) return command;
        var editors = Detect();
        // The ?? chain stops at the first non-null step; with nothing remembered, hosted, running
        // or detected it ends at SystemDefault.
        return (LoadRemembered(editors) ?? DetectHostIde(editors) ?? RunningEditor(editors)
            ?? editors.FirstOrDefault() ?? SystemDefault).BuildCommand(filePath, line);
    }

    /// <summary>Tracks whether Shift is held at the last pointer press or key press, on every top level.</summary>
    internal static void EnsureModifierTracking()
    {
        // Class handlers apply to every TopLevel for the whole process, so they are registered
        // only once.
        if (s_trackingInstalled) return;
        s_trackingInstalled = true;
        // Tunnel routing with handledEventsToo set sees the press before any control can mark it
        // handled, so the flag reflects the click that leads to Open.
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            (_, e) => s_shiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift), RoutingStrategies.Tunnel, true);
        // Key presses refresh the flag too, so a link activated from the keyboard sees the
        // modifiers of that key press.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            (_, e) => s_shiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift), RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// Null when AVA_DEVTOOLS_EDITOR is unset or empty; otherwise a shell command built from the
    /// template.
    /// </summary>
    private static ProcessStartInfo? EnvCommand(string filePath, int line)
    {
        var template = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_EDITOR");
        if (string.IsNullOrEmpty(template)) return null;

        // The path reaches the shell as a variable reference, never as command text.
        var fileRef = OperatingSystem.IsWindows() ? "!AVA_DEVTOOLS_FILE!" : "${AVA_DEVTOOLS_FILE}";
        var expanded = template.Replace("{file}", fileRef).Replace("{line}", line.ToString());
        // On Unix the expanded text is a single -c argument to /bin/sh. On Windows cmd.exe gets
        // /v:on so that !VAR! expands when the command runs, and /s /c with the whole command
        // wrapped in one outer pair of quotes.
        var command = !OperatingSystem.IsWindows()
            ? new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", expanded }, UseShellExecute = false }
            : new ProcessStartInfo("cmd.exe") { Arguments = "/v:on /s /c \"" + expanded + "\"", UseShellExecute = false };
        // The path exists only in the child's environment, where the shell reference from the
        // template reads it.
        command.Environment["AVA_DEVTOOLS_FILE"] = filePath;
        return command;
    }

    /// <summary>
    /// Builds a start info for a launcher and its arguments. Launchers ending in .cmd or .bat go
    /// through cmd.exe, with each value placed in an AVA_DEVTOOLS_* environment variable. All other
    /// launchers are started directly.
    /// </summary>
    private static ProcessStartInfo Exec(string launcher, params string[] args)
    {
        var viaCmd = launcher.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || launcher.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
        var info = new ProcessStartInfo(viaCmd ? "cmd.exe" : launcher) { UseShellExecute = false };
        if (viaCmd)
        {
            // The launcher and arguments reach cmd.exe as variable references, never as command text.
            info.Environment["AVA_DEVTOOLS_LAUNCHER"] = launcher;
            // Example: arguments ["--goto", "a.cs:3"] give /v:on /s /c ""!AVA_DEVTOOLS_LAUNCHER!"
            // "!AVA_DEVTOOLS_ARG0!" "!AVA_DEVTOOLS_ARG1!"", and /s strips the outermost pair of
            // quotes.
            var commandLine = new StringBuilder("/v:on /s /c \"\"!AVA_DEVTOOLS_LAUNCHER!\"");
            for (var i = 0; i < args.Length; i++)
            {
                info.Environment["AVA_DEVTOOLS_ARG" + i] = args[i];
                commandLine.Append(" \"!AVA_DEVTOOLS_ARG").Append(i).Append("!\"");
            }
            // The final quote closes the one opened right after /c.
            info.Arguments = commandLine.Append('"').ToString();
            return info;
        }
        // ArgumentList passes each argument as its own item, quoted as needed by the runtime.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return info;
    }

    /// <summary>
    /// The first call runs DetectNow; every later call returns the same list.
    /// </summary>
    internal static IReadOnlyList<Editor> Detect() => s_detected ??= DetectNow();

    /// <summary>
    /// Probes fixed per-OS install locations for "rider" and "vscode" launchers and, on Windows,
    /// asks vswhere for "vs" instances. seen holds install roots, or launcher paths when no root is
    /// found, compared case-insensitively. The same install reached both through a Toolbox script
    /// and through a direct path is therefore listed once, under whichever was probed first. List
    /// order matters, because the callers fall back to the first entry or the first entry of a
    /// kind.
    /// </summary>
    private static List<Editor> DetectNow()
    {
        var editors = new List<Editor>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (OperatingSystem.IsWindows())
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                AddRiderScripts(editors, seen, Path.Combine(local, "JetBrains", "Toolbox", "scripts"));
                foreach (var dir in GlobDirectories(Path.Combine(programFiles, "JetBrains"), "*Rider*")
                             .Concat(GlobDirectories(Path.Combine(local, "Programs"), "*Rider*")))
                    AddRider(editors, seen, Path.Combine(dir, "bin", "rider64.exe"));
                foreach (var launcher in new[]
                         {
                             Path.Combine(local, "Programs", "Microsoft VS Code", "bin", "code.cmd"),
                             Path.Combine(programFiles, "Microsoft VS Code", "bin", "code.cmd"),
                         })
                    AddVsCode(editors, seen, launcher);
                // vswhere instances do not go through seen; each one keeps its own product path
                // and root.
                AddVisualStudios(editors);
            }
            else if (OperatingSystem.IsMacOS())
            {
                AddRiderScripts(editors, seen, Path.Combine(home, "Library/Application Support/JetBrains/Toolbox/scripts"));
                foreach (var app in new[]
                         {
                             Path.Combine(home, "Applications/Rider.app"),
                             Path.Combine(home, "Applications/JetBrains Toolbox/Rider.app"),
                             "/Applications/Rider.app",
                         })
                    AddRider(editors, seen, Path.Combine(app, "Contents/MacOS/rider"));
                foreach (var app in new[] { Path.Combine(home, "Applications/Visual Studio Code.app"), "/Applications/Visual Studio Code.app" })
                    AddVsCode(editors, seen, Path.Combine(app, "Contents/Resources/app/bin/code"));
            }
            else
            {
                AddRiderScripts(editors, seen, Path.Combine(home, ".local/share/JetBrains/Toolbox/scripts"));
                foreach (var launcher in new[] { "/snap/bin/rider", "/usr/local/bin/rider" }
                             .Concat(GlobDirectories("/opt", "*ider*").Select(d => Path.Combine(d, "bin", "rider.sh"))))
                    AddRider(editors, seen, launcher);
                foreach (var launcher in new[] { "/usr/bin/code", "/usr/local/bin/code", "/snap/bin/code", Path.Combine(home, ".local/bin/code") })
                    AddVsCode(editors, seen, launcher);
            }
        }
        catch { }
        // A failure partway through keeps the editors already found.
        return editors;
    }

    /// <summary>Toolbox shell scripts named rider/riderN; the quoted target inside the script leads to the install.</summary>
    private static void AddRiderScripts(List<Editor> editors, HashSet<string> seen, string scriptsDir)
    {
        // A missing scripts folder adds nothing.
        if (!Directory.Exists(scriptsDir)) return;
        // Ordinal order keeps the list stable across runs, for example rider.cmd before
        // rider2.cmd.
        foreach (var script in Directory.GetFiles(scriptsDir).OrderBy(f => f, StringComparer.Ordinal))
        {
            // Only names such as rider, Rider2 or rider64 pass; the extension is ignored, so
            // rider.cmd counts.
            if (!Regex.IsMatch(Path.GetFileNameWithoutExtension(script), "^rider[0-9]*$", RegexOptions.IgnoreCase)) continue;
            string? target = null;
            // The first double-quoted string in the script containing "rider" or "Rider" is taken
            // as the target. An unreadable file or no match leaves target empty, since an
            // unmatched group's Value is "".
            try { target = Regex.Match(File.ReadAllText(script), "\"([^\"]*[Rr]ider[^\"]*)\"").Groups[1].Value; }
            catch { }
            // Without a target, the manifest walk starts from the script's own location instead.
            var (version, root) = JetBrainsInfo(string.IsNullOrEmpty(target) ? script : target);
            // The entry is deduplicated by root when one was found, otherwise by script path;
            // either way it launches through the script.
            if (seen.Add(root ?? script))
                editors.Add(new Editor("rider", "Rider", version, script, root));
        }
    }

    private static void AddRider(List<Editor> editors, HashSet<string> seen, string launcher)
    {
        // Only an existing launcher is added, keyed by its install root so a second path into the
        // same install is skipped.
        if (!File.Exists(launcher)) return;
        var (version, root) = JetBrainsInfo(launcher);
        if (seen.Add(root ?? launcher))
            editors.Add(new Editor("rider", "Rider", version, launcher, root));
    }

    private static void AddVsCode(List<Editor> editors, HashSet<string> seen, string launcher)
    {
        // VsCodeInfo resolves symlinks first, so a linked launcher still reaches the real install
        // root used for deduplication.
        if (!File.Exists(launcher)) return;
        var (version, root) = VsCodeInfo(launcher);
        if (seen.Add(root ?? launcher))
            editors.Add(new Editor("vscode", "VS Code", version, launcher, root));
    }

    /// <summary>Every Visual Studio instance vswhere knows about, prereleases included.</summary>
    private static void AddVisualStudios(List<Editor> editors)
    {
        try
        {
            // vswhere is only looked for in the installer folder under the x86 Program Files
            // directory.
            var vswhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft Visual Studio", "Installer", "vswhere.exe");
            if (!File.Exists(vswhere)) return;
            // JSON output is an array of instance objects, read below.
            using var process = Process.Start(new ProcessStartInfo(vswhere)
            {
                ArgumentList = { "-all", "-prerelease", "-format", "json" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            if (process == null) return;
            // Reading the output to the end before waiting keeps a full pipe from blocking the
            // child while this thread waits.
            var json = process.StandardOutput.ReadToEnd();
            // If the process has not finished after three seconds, the output already read is
            // discarded and no instance is added.
            if (!process.WaitForExit(3000)) return;
            using var doc = JsonDocument.Parse(json);
            foreach (var instance in doc.RootElement.EnumerateArray())
            {
                // Instances without an existing productPath are skipped. The name falls back to
                // "Visual Studio", and the version comes from catalog.productDisplayVersion when
                // present.
                if (!instance.TryGetProperty("productPath", out var productPath)) continue;
                var path = productPath.GetString();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                var name = instance.TryGetProperty("displayName", out var displayName)
                    ? displayName.GetString() ?? "Visual Studio"
                    : "Visual Studio";
                string? version = null;
                if (instance.TryGetProperty("catalog", out var catalog)
                    && catalog.TryGetProperty("productDisplayVersion", out var displayVersion))
                    version = displayVersion.GetString();
                // The folder holding the product executable becomes the install root, which
                // ProcessMatches and DetectHostIde compare process paths against.
                editors.Add(new Editor("vs", name, version, path, Path.GetDirectoryName(path)));
            }
        }
        catch { }
    }

    /// <summary>
    /// Looks for product-info.json in each folder or its Resources subfolder while walking up. For
    /// example, a launcher in Contents/MacOS finds Contents/Resources/product-info.json at the
    /// second step, which makes Contents the root.
    /// </summary>
    private static (string? Version, string? Root) JetBrainsInfo(string anyPath)
        => ProbeUpwards(anyPath, dir => FirstExisting(
            Path.Combine(dir, "product-info.json"),
            Path.Combine(dir, "Resources", "product-info.json")));

    /// <summary>
    /// Follows the launcher's links to the final target, then looks upward for package.json or
    /// resources/app/package.json. Example: &lt;install&gt;/bin/code.cmd finds nothing in bin, then
    /// finds &lt;install&gt;/resources/app/package.json, so the root is &lt;install&gt;.
    /// </summary>
    private static (string? Version, string? Root) VsCodeInfo(string launcher)
    {
        try
        {
            // returnFinalTarget follows the whole chain of links; a path that is not a link gives
            // null and is kept as is.
            var target = File.ResolveLinkTarget(launcher, true);
            if (target != null) launcher = target.FullName;
        }
        catch { }
        return ProbeUpwards(launcher, dir => FirstExisting(
            Path.Combine(dir, "package.json"),
            Path.Combine(dir, "resources", "app", "package.json")));
    }

    /// <summary>Walks up to six directories from the launcher for a manifest; the directory holding it
    /// is the install root, its "version" the version.</summary>
    private static (string? Version, string? Root) ProbeUpwards(string startPath, Func<string, string?> probe)
    {
        try
        {
            // The walk starts at the launcher's own folder and stops after six folders or at the
            // filesystem root.
            var dir = Path.GetDirectoryName(startPath);
            for (var hop = 0; hop < 6 && !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir), hop++)
            {
                // The first manifest found ends the walk, even without a "version" property. A
                // manifest that fails to read or parse throws, is caught below, and gives (null,
                // null), so no root is reported.
                var manifest = probe(dir);
                if (manifest == null) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                return doc.RootElement.TryGetProperty("version", out var version)
                    ? (version.GetString(), dir)
                    : (null, dir);
            }
        }
        catch { }
        return (null, null);
    }

    /// <summary>
    /// Null when none of the paths exist; they are checked in the order given.
    /// </summary>
    private static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);

    private static IEnumerable<string> GlobDirectories(string parent, string pattern)
    {
        try
        {
            // A missing parent folder or an access error gives an empty sequence instead of
            // throwing.
            return Directory.Exists(parent) ? Directory.GetDirectories(parent, pattern) : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>The IDE this process runs inside, matched to a detected editor (by install root when the
    /// host's path is known). Computed once.</summary>
    internal static Editor? DetectHostIde(IReadOnlyList<Editor> editors)
    {
        // A second call returns the first result, whatever the editors argument holds.
        if (s_hostDetected) return s_host;
        s_hostDetected = true;
        try
        {
            // The process tree is tried before environment markers. The tree gives an executable
            // path, while the "vscode" and "rider" markers give none.
            var found = AncestorIde() ?? EnvironmentIde();
            if (found is not { } hit) return s_host = null;
            var (kind, hintPath) = hit;
            // ofKind keeps detection order, so ofKind[0] is the first detected editor of that
            // kind.
            var ofKind = editors.Where(e => e.Kind == kind).ToList();
            if (hintPath != null)
            {
                // Case-insensitive prefix match against the install root: a hint D/devenv.exe
                // matches an editor whose root is D.
                var match = ofKind.FirstOrDefault(e => !string.IsNullOrEmpty(e.InstallRoot)
                    && hintPath.StartsWith(e.InstallRoot, StringComparison.OrdinalIgnoreCase));
                if (match != null) return s_host = match;
            }
            // With no root match, or no path hint at all, the first detected editor of the hinted
            // kind is used.
            if (ofKind.Count > 0) return s_host = ofKind[0];
            // A "vs" host that was not detected still qualifies when its executable exists; its
            // version is read from VisualStudioVersion.
            if (kind == "vs" && hintPath != null && File.Exists(hintPath))
                return s_host = new Editor("vs", "Visual Studio", Environment.GetEnvironmentVariable("VisualStudioVersion"),
                    hintPath, Path.GetDirectoryName(hintPath));
            return s_host = null;
        }
        catch { return s_host = null; }
    }

    /// <summary>The environment markers the IDE terminals export.</summary>
    private static (string Kind, string? Path)? EnvironmentIde()
    {
        // VSAPPIDDIR gives the folder of the hosting executable and VSAPPIDNAME, when set, its
        // file name; otherwise devenv.exe is assumed.
        var vsDir = Environment.GetEnvironmentVariable("VSAPPIDDIR");
        if (!string.IsNullOrEmpty(vsDir))
            return ("vs", Path.Combine(vsDir, Environment.GetEnvironmentVariable("VSAPPIDNAME") ?? "devenv.exe"));
        // Any one of these variables marks a "vscode" terminal.
        if (Environment.GetEnvironmentVariable("TERM_PROGRAM") == "vscode"
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VSCODE_PID"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VSCODE_GIT_IPC_HANDLE")))
            return ("vscode", null);
        // Either variable marks a "rider" terminal.
        if (Environment.GetEnvironmentVariable("TERMINAL_EMULATOR") == "JetBrains-JediTerm"
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IDEA_INITIAL_DIRECTORY")))
            return ("rider", null);
        return null;
    }

    private static (string Kind, string? Path)? AncestorIde()
    {
        try
        {
            // Each platform has its own process listing. Any failure, such as an unreadable /proc
            // entry, ends in null, and EnvironmentIde is then tried.
            if (OperatingSystem.IsWindows()) return WalkAncestors(WindowsProcessTable());
            if (OperatingSystem.IsMacOS()) return WalkAncestors(MacProcessTable());
            // Every platform other than Windows and macOS reads /proc directly.
            return LinuxAncestorIde();
        }
        catch { return null; }
    }

    /// <summary>Up to 15 parent hops from this process; the first IDE ancestor wins.</summary>
    private static (string Kind, string? Path)? WalkAncestors(Dictionary<int, (int Parent, string Path)> table)
    {
        // Hop 0 is this process and is never classified, so its own path cannot make it its own
        // host.
        var pid = Environment.ProcessId;
        for (var hop = 0; hop < 15; hop++)
        {
            if (!table.TryGetValue(pid, out var entry)) return null;
            if (hop > 0 && ClassifyIdeProcess(entry.Path) is { } kind)
            {
                // Recorded so that PickVsInstance can prefer the hosting instance when several are
                // open.
                if (kind == "vs") s_hostVsPid = pid;
                return (kind, entry.Path);
            }
            // A parent pid of 1 or lower, a process that is its own parent, or a pid missing from
            // the table ends the walk.
            if (entry.Parent <= 1 || entry.Parent == pid) return null;
            pid = entry.Parent;
        }
        return null;
    }

    /// <summary>
    /// Substring tests on the lowercased, slash-normalized path, in order: devenv, then rider or
    /// jetbrains, then the VS Code markers. Any process under a folder with one of these words
    /// counts; for example, /opt/jetbrains/x/bin/helper gives "rider".
    /// </summary>
    private static string? ClassifyIdeProcess(string path)
    {
        var n = path.Replace('\\', '/').ToLowerInvariant();
        if (n.Contains("devenv")) return "vs";
        if (n.Contains("rider") || n.Contains("jetbrains")) return "rider";
        if (n.Contains("visual studio code") || n.Contains("code helper") || n.Contains("vscode")
            || n.EndsWith("/code") || n.EndsWith("/code.exe") || n.Contains("code - insiders"))
            return "vscode";
        return null;
    }

    /// <summary>
    /// Lists pid, parent pid and command. -ww keeps long commands untruncated, and the trailing "="
    /// in each column name suppresses the header row.
    /// </summary>
    private static Dictionary<int, (int Parent, string Path)> MacProcessTable()
    {
        var table = new Dictionary<int, (int Parent, string Path)>();
        var info = new ProcessStartInfo("/bin/ps");
        info.ArgumentList.Add("-axww");
        info.ArgumentList.Add("-o");
        info.ArgumentList.Add("pid=,ppid=,comm=");
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using var ps = Process.Start(info);
        if (ps == null) return table;
        var output = ps.StandardOutput.ReadToEnd();
        // The output has already been read in full, so this wait only reaps the child; its result
        // is ignored.
        ps.WaitForExit(2000);
        foreach (var row in output.Split('\n'))
        {
            // Splitting into at most three fields keeps a command with spaces whole: "  412   1
            // /Applications/My App.app/x" gives 412, 1 and the full path.
            var cols = row.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (cols.Length == 3 && int.TryParse(cols[0], out var pid) && int.TryParse(cols[1], out var parent))
                table[pid] = (parent, cols[2]);
        }
        return table;
    }

    /// <summary>
    /// The command name in the stat file sits in parentheses and can itself contain spaces or ')'.
    /// Fields are therefore taken after the last ')' and its following space. Example: "123 (my
    /// prog) S 45 ..." gives fields[0] "S" and fields[1] "45", the parent pid.
    /// </summary>
    private static (string Kind, string? Path)? LinuxAncestorIde()
    {
        var pid = Environment.ProcessId;
        for (var hop = 0; hop < 15; hop++)
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            if (fields.Length < 2 || !int.TryParse(fields[1], out var parent)) return null;
            // As in WalkAncestors, hop 0 is this process and is never classified.
            if (hop > 0)
            {
                string exe;
                // The exe link gives the full path. When it cannot be read, for example for
                // another user's process, the short name from stat is used.
                try { exe = new FileInfo($"/proc/{pid}/exe").LinkTarget ?? ""; }
                catch { exe = ""; }
                if (exe.Length == 0)
                {
                    var open = stat.IndexOf('(') + 1;
                    exe = stat[open..stat.LastIndexOf(')')];
                }
                if (ClassifyIdeProcess(exe) is { } kind) return (kind, exe);
            }
            // A parent of 1 or lower ends the walk.
            if (parent <= 1) return null;
            pid = parent;
        }
        return null;
    }

    /// <summary>pid → (parent pid, exe) from a toolhelp snapshot; IDE processes get their full image path.</summary>
    private static Dictionary<int, (int Parent, string Path)> WindowsProcessTable()
    {
        var table = new Dictionary<int, (int Parent, string Path)>();
        var snapshot = CreateToolhelp32Snapshot(2, 0);   // TH32CS_SNAPPROCESS
        // INVALID_HANDLE_VALUE gives an empty table, so the walk and the running scan find
        // nothing.
        if (snapshot == (nint)(-1)) return table;
        try
        {
            // dwSize must hold the struct size before the first call, as the API requires.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (Process32FirstW(snapshot, ref entry))
            {
                do
                {
                    var exe = entry.szExeFile;
                    // Snapshot entries carry only the file name. Only processes that look like an
                    // IDE get an OpenProcess call for their full path, which install-root matching
                    // needs; when that call fails, the bare name is kept.
                    if (ClassifyRunningIde(exe) != null || ClassifyIdeProcess(exe) != null)
                        exe = FullProcessPath((int)entry.th32ProcessID) ?? exe;
                    table[(int)entry.th32ProcessID] = ((int)entry.th32ParentProcessID, exe);
                } while (Process32NextW(snapshot, ref entry));
            }
        }
        finally { CloseHandle(snapshot); }
        return table;
    }

    /// <summary>
    /// Handles from this call are released with CloseHandle in WindowsProcessTable.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    /// <summary>
    /// lpdwSize goes in as the buffer length in characters and comes back as the length of the path
    /// written.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(
        nint hProcess,
        uint dwFlags,
        [Out] char[] lpExeName,
        ref uint lpdwSize);

    /// <summary>
    /// Sequential Unicode layout matching the native entry, with th32DefaultHeapID pointer-sized,
    /// so Marshal.SizeOf gives the size that dwSize must carry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    /// <summary>DTE view kind passed to ItemOperations.OpenFile so the file opens in the text editor.</summary>
    private const string VsViewKindTextView = "{7651A701-06E5-11D1-8EBD-00A0C90F26EA}";

    /// <summary>
    /// Null when the process cannot be opened or the query fails; otherwise the path, using the
    /// returned length from a 1024-character buffer.
    /// </summary>
    private static string? FullProcessPath(int pid)
    {
        var handle = OpenProcess(0x1000, false, (uint)pid);   // PROCESS_QUERY_LIMITED_INFORMATION
        if (handle == nint.Zero) return null;
        try
        {
            var buffer = new char[1024];
            var size = (uint)buffer.Length;
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>Running IDE processes as (kind, exe path), cached for two seconds.</summary>
    internal static IReadOnlyList<(string Kind, string Path)> RunningIdeProcesses()
    {
        // TickCount64 is monotonic, so clock changes do not affect the two-second window; the
        // chooser's rows and nearby IsRunning calls share one scan.
        if (s_runningScan != null && Environment.TickCount64 - s_runningScanAt < 2_000)
            return s_runningScan;

        var found = new List<(string Kind, string Path)>();
        try
        {
            var table = OperatingSystem.IsWindows() ? WindowsProcessTable()
                : OperatingSystem.IsMacOS() ? MacProcessTable()
                : LinuxProcessTable();
            // This uses ClassifyRunningIde, not the broader ancestor test. "rider" and "vs" count
            // only by exact executable name, while "vscode" also counts any path containing
            // "visual studio code" or "code helper".
            foreach (var (_, path) in table.Values)
                if (ClassifyRunningIde(path) is { } kind)
                    found.Add((kind, path));
        }
        catch { }
        // A failed scan is stamped too, so an empty result is also reused for two seconds.
        s_runningScanAt = Environment.TickCount64;
        return s_runningScan = found;
    }

    /// <summary>Filename-only classification of a running process: the IDE main executables only.</summary>
    private static string? ClassifyRunningIde(string path)
    {
        // Example: /opt/r/bin/rider64 gives file "rider64", which is "rider"; /opt/r/bin/helper
        // gives null here, although ClassifyIdeProcess would match it by folder.
        var n = path.Replace('\\', '/').ToLowerInvariant();
        var file = n[(n.LastIndexOf('/') + 1)..];
        if (file is "devenv.exe" or "devenv") return "vs";
        if (file is "rider" or "rider64" or "rider.exe" or "rider64.exe") return "rider";
        if (n.Contains("visual studio code") || n.Contains("code helper") || file is "code" or "code.exe" or "code - insiders.exe") return "vscode";
        return null;
    }

    /// <summary>
    /// Uses the cached scan from RunningIdeProcesses.
    /// </summary>
    internal static Editor? RunningEditor(IReadOnlyList<Editor> editors) => RunningEditor(editors, RunningIdeProcesses());

    /// <summary>The detected editor that is running — only when exactly one is.</summary>
    internal static Editor? RunningEditor(IReadOnlyList<Editor> editors, IReadOnlyList<(string Kind, string Path)> processes)
    {
        // Two running editors, or two detected entries matching the same process, give null, so
        // the caller moves on to the next step.
        var running = editors.Where(e => IsRunning(e, processes)).ToList();
        return running.Count == 1 ? running[0] : null;
    }

    internal static bool IsRunning(Editor editor, IReadOnlyList<(string Kind, string Path)>? processes = null)
    {
        // SystemDefault and editors without a launcher path never count as running; a null process
        // list triggers a cached scan.
        if (editor.Kind == "default" || editor.LauncherPath.Length == 0) return false;
        processes ??= RunningIdeProcesses();
        return processes.Any(p => ProcessMatches(editor, p));
    }

    /// <summary>Same kind, and — when both paths are known — the process lives under the editor's install root.</summary>
    private static bool ProcessMatches(Editor editor, (string Kind, string Path) process)
    {
        if (process.Kind != editor.Kind) return false;
        var exe = process.Path.Replace('\\', '/');
        // A bare file name with no slash, or an editor with no known root, cannot be compared, so
        // kind alone decides.
        if (string.IsNullOrEmpty(editor.InstallRoot) || !exe.Contains('/')) return true;
        var root = editor.InstallRoot.Replace('\\', '/').TrimEnd('/');
        // A root found at resources/app, as under Contents/Resources/app, is cut back so it
        // prefixes the executable: .../X.app/Contents/Resources/app becomes .../X.app/Contents,
        // which prefixes .../X.app/Contents/MacOS/<exe>.
        if (root.EndsWith("/resources/app", StringComparison.OrdinalIgnoreCase))
            root = root[..^"/resources/app".Length];
        return exe.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<int, (int Parent, string Path)> LinuxProcessTable()
    {
        var table = new Dictionary<int, (int Parent, string Path)>();
        // Each numeric /proc entry becomes pid → (parent, exe), parsed as in LinuxAncestorIde. An
        // entry that vanishes or cannot be read is skipped, and an unreadable exe link falls back
        // to the stat name.
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                if (fields.Length < 2 || !int.TryParse(fields[1], out var parent)) continue;
                string exe;
                try { exe = new FileInfo($"/proc/{pid}/exe").LinkTarget ?? ""; }
                catch { exe = ""; }
                if (exe.Length == 0)
                {
                    var open = stat.IndexOf('(') + 1;
                    exe = stat[open..stat.LastIndexOf(')')];
                }
                table[pid] = (parent, exe);
            }
            catch { }
        }
        return table;
    }

    /// <summary>
    /// The cold-start duplicate guard: while an editor that was not yet running is starting, a repeat
    /// click on the same target is dropped and a click on another target is delayed until the grace
    /// period ends. Keyed per launcher so a different editor isn't blocked. Clicks on an editor that is
    /// already running are never held back.
    /// </summary>
    private const long ColdStartGraceMs = 10_000;

    /// <summary>
    /// Launcher path, click key (launcher|file|line) and TickCount64 time of the last start of an
    /// editor that was not running.
    /// </summary>
    private static string? s_coldLauncher, s_coldKey;
    private static long s_coldAt;

    /// <summary>
    /// Start launches now, DuplicateClick drops the click, and Defer starts it after deferMs.
    /// </summary>
    internal enum LaunchDecision { Start, DuplicateClick, Defer }

    /// <summary>
    /// Example: a cold start of launcher L at now=1000. A click at 4000 on the same file and line
    /// is a DuplicateClick; a click on another line gives Defer with deferMs = 10000 - 3000 = 7000.
    /// From 11000 the window is over and clicks start at once. A click for a different launcher is
    /// not held back; if that editor is not running, its start replaces the window.
    /// </summary>
    internal static LaunchDecision DecideLaunch(Editor editor, string filePath, int line,
        bool running, long now, out int deferMs)
    {
        deferMs = 0;
        var key = $"{editor.LauncherPath}|{filePath}|{line}";
        if (s_coldLauncher == editor.LauncherPath && now - s_coldAt < ColdStartGraceMs)
        {
            if (key == s_coldKey) return LaunchDecision.DuplicateClick;
            deferMs = (int)(ColdStartGraceMs - (now - s_coldAt));
            return LaunchDecision.Defer;
        }

        // A start of an already running editor opens no window and leaves an existing one in
        // place.
        if (!running)
        {
            s_coldLauncher = editor.LauncherPath;
            s_coldKey = key;
            s_coldAt = now;
        }
        return LaunchDecision.Start;
    }

    /// <summary>
    /// Drop the cold-start duplicate guard.
    /// </summary>
    internal static void ResetLaunchGuard()
    {
        // Clearing the launcher is enough for the next DecideLaunch to skip the window; s_coldAt
        // is left as is.
        s_coldLauncher = null;
        s_coldKey = null;
    }

    private static void StartEditor(Editor editor, string filePath, int line)
    {
        // The OS default bypasses both the guard and the running check.
        if (editor.Kind == "default")
        {
            Process.Start(editor.BuildCommand(filePath, line));
            return;
        }

        // running is read before the guard, so a click on a running editor never opens a
        // cold-start window.
        var running = IsRunning(editor);
        switch (DecideLaunch(editor, filePath, line, running, Environment.TickCount64, out var deferMs))
        {
            case LaunchDecision.DuplicateClick:
                return;
            case LaunchDecision.Defer:
                // Launch once the grace period of the starting editor has run out.
                var command = editor.BuildCommand(filePath, line);
                // Nothing awaits this task, so a failed start is caught inside it; the guard is
                // not consulted again when it fires.
                Task.Run(async () =>
                {
                    await Task.Delay(deferMs);
                    try { Process.Start(command); }
                    catch { }
                });
                return;
        }

        // Only a running "vs" editor on Windows uses COM; a "vs" editor that is not running
        // launches below and opens a guard window.
        if (editor.Kind == "vs" && running && OperatingSystem.IsWindows())
        {
            // A running Visual Studio takes the file through its DTE automation object; when that
            // fails, a devenv.exe launch follows.
            var fallback = editor.BuildCommand(filePath, line);
            // The COM work and any fallback run on a pool thread rather than the caller's thread;
            // the fallback starts only when TryOpenInRunningVisualStudio returns false.
            Task.Run(() =>
            {
                if (!TryOpenInRunningVisualStudio(editor, filePath, line))
                {
                    try { Process.Start(fallback); }
                    catch { }
                }
            });
            return;
        }
        Process.Start(editor.BuildCommand(filePath, line));
    }

    /// <summary>
    /// Which registered Visual Studio instance serves a click: the only reachable one; otherwise the
    /// instance hosting this process when it is among the candidates; otherwise the first reachable
    /// one; otherwise a single registered instance. Null when none qualifies.
    /// </summary>
    internal static int? PickVsInstance(IReadOnlyList<(int Pid, bool Reachable)> instances, int? hostPid)
    {
        // Example: [(10,false),(20,true),(30,true)] with host 30 gives 30; with host 10 it gives
        // 20, because 10 is not among the reachable candidates. [(10,false),(20,false)] with host
        // 20 gives 20; with no host it gives null, because nothing is reachable and there are two
        // instances.
        var reachable = instances.Where(i => i.Reachable).ToList();
        if (reachable.Count == 1) return reachable[0].Pid;
        var candidates = reachable.Count > 0 ? reachable : instances.ToList();
        if (hostPid is { } host && candidates.Any(i => i.Pid == host)) return host;
        if (reachable.Count > 0) return reachable[0].Pid;
        return instances.Count == 1 ? instances[0].Pid : null;
    }

    private static bool TryOpenInRunningVisualStudio(Editor editor, string filePath, int line)
    {
        try
        {
            DetectHostIde(Detect());   // records the hosting Visual Studio's pid, if any
            // (instance, DTE object, solution already holds the file)
            var seen = new List<(int Pid, object Dte, bool HasDocument)>();
            foreach (var (pid, dte) in RunningDteInstances())
            {
                // An unreadable process path falls back to "devenv.exe", which has no slash, so
                // ProcessMatches accepts it by kind alone.
                if (!ProcessMatches(editor, ("vs", FullProcessPath(pid) ?? "devenv.exe"))) continue;
                var hasDocument = false;
                // FindProjectItem returning null, or throwing, counts as the solution not holding
                // the file; this flag is the Reachable input of PickVsInstance.
                try { hasDocument = ComCall(ComGet(dte, "Solution"), "FindProjectItem", filePath) != null; }
                catch { }
                seen.Add((pid, dte, hasDocument));
            }
            var pick = PickVsInstance(seen.Select(i => (i.Pid, i.HasDocument)).ToList(), s_hostVsPid);
            if (pick is null) return false;
            // PickVsInstance only returns pids from its input, so First finds a match here.
            var chosen = seen.First(i => i.Pid == pick).Dte;
            ComCall(ComGet(chosen, "MainWindow"), "Activate");
            ComCall(ComGet(chosen, "ItemOperations"), "OpenFile", filePath, VsViewKindTextView);
            // A failed GotoLine still counts as success, since the file is already open.
            try { ComCall(ComGet(ComGet(chosen, "ActiveDocument"), "Selection"), "GotoLine", line, false); }
            catch { }
            return true;
        }
        catch { return false; }   // any reflection/COM miss falls back to launching devenv.exe
    }

    /// <summary>
    /// Every DTE object registered with the Running Object Table, paired with the registering
    /// process's pid (from the moniker's display name, "!VisualStudio.DTE.&lt;version&gt;:&lt;pid&gt;").
    /// </summary>
    private static List<(int Pid, object Dte)> RunningDteInstances()
    {
        var instances = new List<(int Pid, object Dte)>();
        // A failing HRESULT from either call gives an empty list instead of an exception.
        if (GetRunningObjectTable(0, out var rot) != 0 || rot == null) return instances;
        if (CreateBindCtx(0, out var bind) != 0 || bind == null) return instances;
        rot.EnumRunning(out var monikers);
        if (monikers == null) return instances;
        var one = new IMoniker[1];
        // Next returns 0 while it fills the single slot; any other value ends the loop.
        while (monikers.Next(1, one, nint.Zero) == 0)
        {
            try
            {
                one[0].GetDisplayName(bind, null, out var display);
                if (display is null || !display.StartsWith("!VisualStudio.DTE.", StringComparison.Ordinal)) continue;
                // The pid follows the last colon: "!VisualStudio.DTE.X:4242" gives 4242.
                var sep = display.LastIndexOf(':');
                if (sep < 0 || !int.TryParse(display.AsSpan(sep + 1), out var pid)) continue;
                // Only objects that the table actually returns are kept.
                if (rot.GetObject(one[0], out var obj) == 0 && obj != null)
                    instances.Add((pid, obj));
            }
            catch { /* one unreadable moniker must not cost the enumeration */ }
        }
        return instances;
    }

    /// <summary>
    /// Late-bound property read on the COM object's runtime type; a null source gives null, so
    /// chained reads end quietly.
    /// </summary>
    private static object? ComGet(object? source, string property)
        => source?.GetType().InvokeMember(property, BindingFlags.GetProperty, null, source, null);

    /// <summary>
    /// Late-bound method call; a null source skips the call and gives null, so Activate is skipped
    /// when MainWindow is null.
    /// </summary>
    private static object? ComCall(object? source, string method, params object?[] args)
        => source?.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, source, args);

    /// <summary>The remembered editor choice: per-user, in app data.</summary>
    internal static string ChoiceFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AvaDevTools", "editor-choice.txt");

    /// <summary>Scenario runs keep the choice in memory, so they never touch the user's real choice store.</summary>
    private static readonly bool s_scenario = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
        .Any(e => e.Key is string k && k.StartsWith("AVA_DEVTOOLS_SCENARIO", StringComparison.Ordinal) && e.Value is string s && s.Length > 0);

    /// <summary>Resolve the remembered editor against the current candidates; a stored path that is no
    /// longer detected is still used when the file exists and names an IDE. "default" means the OS handler.</summary>
    internal static Editor? LoadRemembered(IReadOnlyList<Editor> editors)
    {
        // Scenario runs read only the in-memory choice and never the file.
        if (s_scenario) return s_scenarioChoice;
        try
        {
            if (!File.Exists(ChoiceFilePath)) return null;
            // The first non-empty line holds either "default" or a launcher path.
            var stored = File.ReadAllLines(ChoiceFilePath).FirstOrDefault(l => l.Length > 0);
            if (string.IsNullOrEmpty(stored)) return null;
            if (stored == "default") return SystemDefault;
            // Matching a detected editor by launcher path (case-insensitive) brings that entry's
            // version and root along.
            var known = editors.FirstOrDefault(e => string.Equals(e.LauncherPath, stored, StringComparison.OrdinalIgnoreCase));
            if (known != null) return known;
            // An undetected path must exist and classify as an IDE path. It is rebuilt without
            // version or root, so ProcessMatches checks it by kind only, and any kind other than
            // vs or vscode is named Rider.
            if (File.Exists(stored) && ClassifyIdeProcess(stored) is { } kind)
            {
                var name = kind switch
                {
                    "vs" => "Visual Studio",
                    "vscode" => "VS Code",
                    _ => "Rider",
                };
                return new Editor(kind, name, null, stored);
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>Persist the choice; null clears it.</summary>
    internal static void SaveRemembered(Editor? editor)
    {
        if (s_scenario)
        {
            s_scenarioChoice = editor;
            return;
        }
        try
        {
            if (editor == null)
            {
                // File.Delete does nothing when the file is already absent.
                File.Delete(ChoiceFilePath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ChoiceFilePath)!);
            // Only the launcher path or "default" is stored; LoadRemembered rebuilds the rest from
            // detection.
            File.WriteAllText(ChoiceFilePath, editor.Kind == "default" ? "default" : editor.LauncherPath);
        }
        catch { }
    }

    /// <summary>
    /// Builds the flyout body: a heading, one row per detected editor plus the OS default, the
    /// remember checkbox and a hint. One process scan feeds every row's running mark.
    /// </summary>
    internal static Control BuildChooserContent(string filePath, int line, Action close)
    {
        var editors = Detect();
        var current = LoadRemembered(editors);
        var running = RunningIdeProcesses();

        var panel = new StackPanel { Spacing = 2, MinWidth = 240, MaxWidth = 360 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Open {Path.GetFileName(filePath)}:{line} with",
            FontSize = 11,
            Foreground = Palette.TextSecondary,
            Margin = new Avalonia.Thickness(1, 0, 1, 4),
        });

        // Ticked by default, so a pick from the chooser is remembered unless the box is cleared
        // first.
        var remember = new CheckBox
        {
            Content = "Remember my choice",
            IsChecked = true,
            FontSize = 12,
            MinHeight = 0,
            Margin = new Avalonia.Thickness(1, 6, 1, 0),
        };
        foreach (var editor in editors.Append(SystemDefault))
        {
            // A row is current only when both launcher path (case-insensitive) and kind match, so
            // the OS default row is marked only for a stored "default".
            var isCurrent = current != null
                && string.Equals(current.LauncherPath, editor.LauncherPath, StringComparison.OrdinalIgnoreCase)
                && current.Kind == editor.Kind;
            var option = ChooserRow(editor, isCurrent, IsRunning(editor, running));
            // The click closes the flyout first, saves the choice when ticked, then goes through
            // StartEditor, so chooser picks also pass the cold-start guard; start errors are
            // dropped.
            option.Click += (_, _) =>
            {
                close();
                if (remember.IsChecked == true) SaveRemembered(editor);
                try
                {
                    StartEditor(editor, filePath, line);
                }
                catch { }
            };
            panel.Children.Add(option);
        }
        panel.Children.Add(remember);
        panel.Children.Add(new TextBlock
        {
            Text = "Shift+click any editor link to choose again",
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(1, 2, 1, 0),
        });
        return panel;
    }

    /// <summary>A chooser row: name (+ version) with the current and running marks on top, the launcher
    /// path beneath — what gets remembered is the path, so that is what the human needs to see.</summary>
    private static Button ChooserRow(Editor editor, bool isCurrent, bool isRunning)
    {
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleLine.Children.Add(new TextBlock { Text = editor.DisplayName, FontSize = 12 });
        if (isCurrent)
            titleLine.Children.Add(new TextBlock { Text = "✓", FontSize = 12, Foreground = Palette.AccentSoft });
        if (isRunning)
            titleLine.Children.Add(new TextBlock { Text = "◉ running", FontSize = 10, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center });

        var body = new StackPanel { Spacing = 1 };
        body.Children.Add(titleLine);
        // The OS default shows a label instead of its empty launcher path.
        body.Children.Add(new TextBlock
        {
            Text = editor.Kind == "default" ? "OS file association" : editor.LauncherPath,
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            MaxWidth = 330,
        });

        // Brush keys set in the button's own Resources override the theme for this button only.
        return new Button
        {
            Padding = new Avalonia.Thickness(9, 4),
            CornerRadius = new Avalonia.CornerRadius(5),
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = body,
            // Transparent row that hovers and presses in the menu-row colors.
            Resources =
            {
                ["ButtonBackground"] = Avalonia.Media.Brushes.Transparent,
                ["ButtonBackgroundPointerOver"] = DevToolsTheme.MenuRowHover,
                ["ButtonBackgroundPressed"] = DevToolsTheme.MenuRowPressed,
                ["ButtonBackgroundDisabled"] = Avalonia.Media.Brushes.Transparent,
                ["ButtonBorderBrush"] = Avalonia.Media.Brushes.Transparent,
                ["ButtonBorderBrushPointerOver"] = Avalonia.Media.Brushes.Transparent,
                ["ButtonBorderBrushPressed"] = Avalonia.Media.Brushes.Transparent,
            },
        };
    }

    /// <summary>
    /// The reserved argument must be 0; the returned HRESULT is checked by RunningDteInstances.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "GetRunningObjectTable")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable rot);

    [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx bindCtx);

    /// <summary>A detected editor: its kind ("rider", "vscode", "vs" or "default"), launcher and install root.</summary>
    internal sealed record Editor(string Kind, string Name, string? Version, string LauncherPath, string? InstallRoot = null)
    {
        /// <summary>
        /// With Version "1.2" this shows "VS Code 1.2"; without a version, just the name.
        /// </summary>
        public string DisplayName => Version != null ? Name + " " + Version : Name;

        public ProcessStartInfo BuildCommand(string filePath, int line) => Kind switch
        {
            "rider" => Exec(LauncherPath, "--line", line.ToString(), filePath),
            "vscode" => Exec(LauncherPath, "--goto", $"{filePath}:{line}"),
            "vs" => Exec(LauncherPath, "/edit", filePath, "/command", $"Edit.GoTo {line}"),
            _ => new ProcessStartInfo(filePath) { UseShellExecute = true },
        };
    }
}
