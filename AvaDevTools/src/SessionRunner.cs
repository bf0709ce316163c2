#pragma warning disable CS0169, CS1591, CS0618
namespace AvaDevTools;

/// <summary>
/// Runs a recorded session and says how it went, on plain lines.
///
/// It is a command-line action rather than a menu item on purpose: "replay and
/// exit with a code" is what lets a shell or a build run it and read the
/// result. A menu item cannot.
/// </summary>
internal static class SessionRunner
{
    /// <summary>
    /// The exit code is 0 when everything passed, 1 when a step diverged and 2 when the script
    /// could not be loaded.
    /// </summary>
    const int Diverged = 1;
    const int Unreadable = 2;

    /// <summary>Plays the script, then exits. It does not return.</summary>
    public static async System.Threading.Tasks.Task RunAsync(string path)
    {
        var script = SessionScript.Load(path, out var error);
        if (script == null)
        {
            System.Console.WriteLine("REPLAY FAIL " + error);
            System.Environment.Exit(Unreadable);
            return;
        }

        // The window has to be up. On a cold launch it is not at the moment
        // this action runs, and a step against a window that is still coming
        // up fails as a genuine divergence rather than waiting.
        await System.Threading.Tasks.Task.Delay(800);

        var pass = 0;
        var fail = 0;
        var report = await SessionPlayer.ReplayAsync(script, outcome =>
        {
            if (outcome.Passed) pass++; else fail++;
            DevToolsWindow.ReportCheck("REPLAY", Describe(outcome), outcome.Passed);
            if (!outcome.Passed && !string.IsNullOrEmpty(outcome.Detail))
                System.Console.WriteLine("REPLAY      " + outcome.Detail);
        }, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));

        if (!string.IsNullOrEmpty(report.Screenshot))
            System.Console.WriteLine("REPLAY      screenshot: " + report.Screenshot);
        System.Console.WriteLine($"REPLAY {pass} pass, {fail} fail  ({System.IO.Path.GetFileName(path)})");
        // The exit code follows report.Passed, not the pass and fail counts printed above.
        System.Environment.Exit(report.Passed ? 0 : Diverged);
    }

    static string Describe(StepOutcome outcome)
    {
        // `by` says how the element was found, when it was not by its name.
        var suffix = outcome.MatchedBy is { Length: > 0 } by && by != "x:Name"
            ? "  [by " + by + "]"
            : "";
        // Index is zero-based, so it is printed one higher.
        return $"{outcome.Index + 1}. {outcome.Step.Describe()}{suffix}";
    }
}
