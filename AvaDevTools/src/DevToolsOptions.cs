using System;
using System.Collections.Generic;
using System.Globalization;

using Avalonia;
using Avalonia.Input;

using AvaDevTools.Variants;

namespace AvaDevTools;

/// <summary>
/// Plain settable defaults. Each Effective* member re-reads saved settings on every access and
/// passes the code value as the fallback.
/// </summary>
public sealed class DevToolsOptions
{
    /// <summary>
    /// Opt-out of the default single-inspector mode: open one devtools window per inspected
    /// window instead of one inspector over all of them (default off = inspector mode).
    /// </summary>
    public bool ClassicPerWindowMode { get; set; } = false;

    /// <summary>
    /// Start the MCP server at attach time. Off by default. Also overridable with
    /// <c>AVA_DEVTOOLS_MCP=1</c> / <c>AVA_DEVTOOLS_MCP_PORT=NNNNN</c>.
    /// </summary>
    public bool McpServer { get; set; } = false;

    /// <summary>Port for <c>McpServer</c>; overridable with <c>AVA_DEVTOOLS_MCP_PORT</c>.</summary>
    public int McpPort { get; set; } = 5171;

    /// <summary>
    /// Consent axes for the MCP server (off by default); each can also be enabled through
    /// settings or an environment variable.
    /// </summary>
    public bool McpAllowHold { get; set; } = false;

    public bool McpAllowInput { get; set; } = false;

    /// <summary>
    /// Opt the agent into the variant lab. Off by default: the lab mutates the inspected app,
    /// which only the human opts the app into — same consent shape as the other MCP axes.
    /// </summary>
    public bool McpAllowVariants { get; set; } = false;

    /// <summary>
    /// Callback that applies a culture to the hosting application.
    /// </summary>
    public Action<CultureInfo>? ApplyLanguage { get; set; } = null;

    // A persisted gesture.* setting OVERRIDES the code-configured gesture, so a chord the user
    // chose survives restarts instead of being re-stomped by whatever the host app passes in code.
    internal KeyGesture EffectiveGesture => Settings.GetGesture("gesture.open") ?? Gesture;
    internal KeyGesture EffectiveHoldGesture => Settings.GetGesture("gesture.hold") ?? HoldGesture;

    // The inspect modifier is stored as a string token in settings.
    internal string EffectiveInspectModifier => Settings.Get("gesture.inspect") ?? "ctrl+shift";
    /// <summary>
    /// A saved "hold.countdown" replaces HoldCountdownSeconds. Otherwise the code value, 3 by
    /// default, applies.
    /// </summary>
    internal int EffectiveHoldCountdownSeconds =>
        Settings.GetInt("hold.countdown", HoldCountdownSeconds);
    internal bool EffectiveStayOnTop =>
        Settings.GetBool("window.stayOnTop", StayOnTop);
    internal bool EffectiveLiveTree =>
        Settings.GetBool("tree.live", LiveTree);
    /// <summary>
    /// Whether update checks are enabled (default on).
    /// </summary>
    internal static bool EffectiveUpdateCheck =>
        Settings.GetBool("update.check", true);

    /// <summary>Whether this process should start an MCP server after attach. Precedence:
    /// persisted settings.json &gt; code option or per-process <c>AVA_DEVTOOLS_MCP=1</c>.</summary>
    internal bool EffectiveMcpServer =>
        Settings.GetBool("mcp.enabled",
            McpServer || Environment.GetEnvironmentVariable("AVA_DEVTOOLS_MCP") == "1");

    /// <summary>MCP port. Precedence: settings.json &gt; <c>AVA_DEVTOOLS_MCP_PORT</c> &gt;
    /// code option &gt; 5171.</summary>
    internal int EffectiveMcpPort
    {
        get
        {
            // A non-positive McpPort falls back to 5171. An environment port outside 1..65535, or
            // one that is not a number, is ignored. Example: McpPort 0 with
            // AVA_DEVTOOLS_MCP_PORT=8080 gives 8080, unless "mcp.port" is saved.
            int fallback = McpPort > 0 ? McpPort : 5171;
            string? environmentValue = Environment.GetEnvironmentVariable("AVA_DEVTOOLS_MCP_PORT");
            if (!string.IsNullOrEmpty(environmentValue)
                && int.TryParse(environmentValue, out int environmentPort)
                && environmentPort is > 0 and <= 65535)
                fallback = environmentPort;
            return Settings.GetInt("mcp.port", fallback);
        }
    }

    /// <summary>Hold opt-in, settings.json ("mcp.allowHold") &gt; code &gt; AVA_DEVTOOLS_MCP_HOLD=1.</summary>
    internal bool EffectiveMcpAllowHold =>
        Settings.GetBool("mcp.allowHold",
            McpAllowHold || Environment.GetEnvironmentVariable("AVA_DEVTOOLS_MCP_HOLD") == "1");

    /// <summary>Input opt-in, settings.json &gt; code &gt; AVA_DEVTOOLS_MCP_INPUT=1.</summary>
    internal bool EffectiveMcpAllowInput =>
        Settings.GetBool("mcp.allowInput",
            McpAllowInput || Environment.GetEnvironmentVariable("AVA_DEVTOOLS_MCP_INPUT") == "1");

    /// <summary>Variant-lab opt-in, settings.json &gt; code &gt; AVA_DEVTOOLS_MCP_VARIANTS=1.</summary>
    internal bool EffectiveMcpAllowVariants =>
        Settings.GetBool("mcp.allowVariants",
            McpAllowVariants || Environment.GetEnvironmentVariable("AVA_DEVTOOLS_MCP_VARIANTS") == "1");

    // The open chord defaults to bare F12; Shift+F12 toggles the hold.
    public KeyGesture Gesture { get; set; } = new KeyGesture(Key.F12, KeyModifiers.None);
    /// <summary>
    /// Differs from Gesture only by Shift. Equal chords would make the open handler swallow the
    /// hold.
    /// </summary>
    public KeyGesture HoldGesture { get; set; } = new KeyGesture(Key.F12, KeyModifiers.Shift);
    public int HoldCountdownSeconds { get; set; } = 3;
    public bool LiveTree { get; set; } = true;
    public Size WindowSize { get; set; } = new Size(1150, 700);
    public bool StayOnTop { get; set; } = true;

    /// <summary>Persists the choices the window changes at run time (stay on top), so the next
    /// window opens with them.</summary>
    public void Save() => Settings.Set("window.stayOnTop", StayOnTop ? "true" : "false");

    /// <summary>
    /// Get-only: the list instance is fixed and callers add to it.
    /// </summary>
    public IList<VariantAxis> ExtraAxes => _extraAxes;
    private readonly List<VariantAxis> _extraAxes = new();

    public IList<string> Languages => _languages;
    private readonly List<string> _languages = new();
}
