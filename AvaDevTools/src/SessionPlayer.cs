/*
 * Replays a recorded script against the live application, one step at a time, and builds a
 * SessionReport of what happened. ReplayAsync owns the run: it sets the Replaying guard, turns on
 * McpInput, and takes log baselines. It then hands each step to RunStepAsync. Check steps go to
 * RunCheck, wait_for steps go to WaitAsync, and every other kind resolves its target, waits for it
 * to be reachable, acts through PerformAsync and McpInput, and then waits for the recorded popups
 * and windows. The loop stops at the first step that does not pass, and TryCapture saves a
 * screenshot of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using AvaDevTools.Mcp;
using AvaDevTools.Tree;

namespace AvaDevTools;

// Plays a SessionScript back. Playback re-resolves every target at the moment the step runs rather
// than trusting the snapshot it was recorded with, and waits out whatever a step does rather than
// carrying on before it has settled. It then checks what the recording remembered: what a gesture
// reported having done, and what that leaves behind. A mismatch stops the run and names the step.
internal static class SessionPlayer
{
	/// <summary>
	/// Upper bound for AftermathAsync. At PollMs of 40 this allows about a hundred polls before it
	/// gives up.
	/// </summary>
	private const int AftermathTimeoutMs = 4000;
	private const int PollMs = 40;
	private const int ReachableTimeoutMs = 2000;

	/// <summary>
	/// True only while ReplayAsync is running. It is cleared in the finally block, so an exception
	/// thrown by a step cannot leave it set.
	/// </summary>
	public static bool Replaying { get; private set; }

	// `beforeStep` runs ahead of every step.
	public static async Task<SessionReport> ReplayAsync(SessionScript script, Action<StepOutcome>? onStep = null, string? evidenceDirectory = null, Func<StepOutcome, Task>? beforeStep = null)
	{
		// Total is the script length even when the run stops early, while Steps holds only the
		// steps that were actually attempted.
		var report = new SessionReport { Total = script.Steps.Count };
		if (Replaying)
		{
			// The refusal is reported as a synthetic check step at index 0 rather than as an
			// exception, so callers read it the same way as any other failure.
			report.Steps.Add(new StepOutcome { Index = 0, Step = new SessionStep { Kind = "check" }, Detail = "A replay is already running." });
			report.Failure = report.Steps[0];
			return report;
		}
		// This is set only after the refusal above has returned, so a refused call never clears
		// the flag that belongs to the run already in progress.
		Replaying = true;
		// A replay runs its steps directly, so input is allowed for the length of the run and the
		// previous setting is put back afterwards.
		var inputWas = McpInput.Allowed;
		McpInput.Allowed = true;
		// Both baselines are taken once, before the first step. no_new_problems and
		// no_binding_errors therefore measure everything since the replay began: with 3 entries
		// here and 5 at the check, the check fails and reports 2.
		var problemsBefore = LogCapture.Snapshot().Count;
		var bindingErrorsBefore = BindingErrors();
		try
		{
			for (var i = 0; i < script.Steps.Count; i++)
			{
				var outcome = new StepOutcome { Index = i, Step = script.Steps[i] };
				report.Steps.Add(outcome);
				if (beforeStep is not null)
					await beforeStep(outcome);
				await RunStepAsync(outcome, problemsBefore, bindingErrorsBefore);
				onStep?.Invoke(outcome);
				if (!outcome.Passed)
				{
					report.Failure = outcome;
					// The screenshot is taken only for the failing step, and the path is null when
					// capture was not possible.
					report.Screenshot = TryCapture(outcome, evidenceDirectory);
					break;
				}
			}
		}
		finally
		{
			// Runs even if a step throws, so the caller's input setting is always restored.
			McpInput.Allowed = inputWas;
			Replaying = false;
		}
		return report;
	}

	private static async Task RunStepAsync(StepOutcome outcome, int problemsBefore, int bindingErrorsBefore)
	{
		var step = outcome.Step;
		// Checks and waits resolve their own targets, and they skip the reachability wait, the
		// handled test and the aftermath wait.
		if (step.Kind == "check")
		{
			RunCheck(outcome, problemsBefore, bindingErrorsBefore);
			return;
		}
		if (step.Kind == "wait_for")
		{
			outcome.Passed = await WaitAsync(step, outcome);
			return;
		}

		AvaloniaObject? target = null;
		if (step.Target is { } selector)
		{
			// On a failed resolution the step returns with the explanation as its detail and
			// without ever setting Passed.
			if (!selector.TryResolve(out var resolved, out var matchedBy, out var explanation))
			{
				outcome.Detail = explanation;
				return;
			}
			target = resolved;
			outcome.MatchedBy = matchedBy;
		}
		// Only pointer gestures wait for the element to become actionable. If it never does within
		// two seconds, the gesture is still attempted and its own result decides the step.
		if (target is not null && IsPointerStep(step.Kind))
			await ReachableAsync(target);

		var (detail, failed) = await PerformAsync(step, target, outcome);
		outcome.Detail = detail;
		outcome.Passed = !failed;
		// Handled records that the application took the input during recording.
		// McpInput.LastHandled is read right after this gesture, so a step can succeed
		// mechanically and still fail here.
		if (outcome.Passed && step.Handled && !McpInput.LastHandled)
		{
			outcome.Passed = false;
			outcome.Detail = "the input was delivered and nothing in the application took it. When this was recorded the application handled the same action, so this is a divergence and not a step that never did anything: it reached the element and landed on a part of it that has no handler — the control is laid out differently than it was, or something inside it has moved." + Environment.NewLine + detail;
		}
		// Steps that failed skip the aftermath wait, so the run can stop and capture the
		// screenshot immediately.
		if (outcome.Passed)
			await AftermathAsync(step);
	}

	// Carries out a gesture step and returns what it did, together with whether it failed.
	private static async Task<(string Detail, bool Failed)> PerformAsync(SessionStep step, AvaloniaObject? target, StepOutcome outcome)
	{
		switch (step.Kind)
		{
			case "click":
			{
				var point = PressPoint(step, target);
				return await McpInput.ClickAsync(target!, step.Button, step.Count, step.Modifiers, point.X, point.Y);
			}
			case "hover":
				return await McpInput.HoverAsync(target!, null, null);
			case "drag":
			{
				AvaloniaObject? landingTarget = null;
				if (step.To is { } destination)
				{
					if (!destination.TryResolve(out var landing, out var landingMatchedBy, out var landingExplanation))
						return ($"the drag had nowhere to land: {landingExplanation}", true);
					landingTarget = landing;
					// When both the source and the landing selector report a match, the two are
					// joined, for example "name" and "type" become "name, type".
					outcome.MatchedBy = string.IsNullOrEmpty(outcome.MatchedBy) ? landingMatchedBy : outcome.MatchedBy + ", " + landingMatchedBy;
				}
				var point = PressPoint(step, target);
				return await McpInput.DragAsync(target!, landingTarget, step.Dx, step.Dy, step.Modifiers, point.X, point.Y);
			}
			case "scroll":
				return await McpInput.ScrollAsync(target!, step.Lines, step.Horizontal, step.Modifiers);
			case "press_key":
				// Key presses and typing pass the target as is, which is null when the step names
				// no element.
				return await McpInput.PressKeyAsync(target, step.Keys, step.Repeat);
			case "type_text":
				if (step.Masked)
					return ("this step typed into a masked box, so the session did not keep the text. Fill in its text field to replay it.", true);
				return await McpInput.TypeTextAsync(target, step.Text);
			case "focus":
				return await McpInput.FocusAsync(target!);
			default:
				return ($"a step of kind \"{step.Kind}\" means nothing to this version.", true);
		}
	}

	// The recorded point, where there was one and the element still has room for it. An element that
	// came back smaller is not a reason to give the gesture up.
	private static (double? X, double? Y) PressPoint(SessionStep step, AvaloniaObject? target)
	{
		// With no recorded point, no Visual, or an element that has no area, no point is passed
		// and McpInput picks its own.
		if (step.X is not { } x || step.Y is not { } y || target is not Visual visual)
			return (null, null);
		var bounds = visual.Bounds;
		if (bounds.Width <= 0 || bounds.Height <= 0)
			return (null, null);
		// Example: a point recorded at (120, 10) on an element that is now 100 by 30 becomes (100,
		// 10).
		return (Math.Clamp(x, 0, bounds.Width), Math.Clamp(y, 0, bounds.Height));
	}

	private static bool IsPointerStep(string kind) =>
		kind == "click" || kind == "hover" || kind == "drag" || kind == "scroll";

	// Waits, for a while, until the element is one the pointer can act on.
	private static async Task ReachableAsync(AvaloniaObject target)
	{
		var clock = Stopwatch.StartNew();
		// Ends as soon as the element is actionable or the two seconds run out; neither result is
		// recorded.
		while (clock.ElapsedMilliseconds < ReachableTimeoutMs && !McpInput.Actionable(target))
			await Task.Delay(PollMs);
	}

	private static void RunCheck(StepOutcome outcome, int problemsBefore, int bindingErrorsBefore)
	{
		var step = outcome.Step;
		switch (step.Check)
		{
			case "exists":
				if (step.Target is not { } selector) { outcome.Detail = "the check names no element."; return; }
				if (selector.TryResolve(out _, out var matchedBy, out var explanation))
				{
					outcome.MatchedBy = matchedBy;
					outcome.Passed = true;
					outcome.Detail = $"{selector.Describe()} is there.";
				}
				else
					outcome.Detail = explanation;
				break;
			case "gone":
				if (step.Target is not { } gone) { outcome.Detail = "the check names no element."; return; }
				// Any resolution failure counts as gone, whatever the reason it gives.
				if (gone.TryResolve(out _, out _, out var stillThere))
					outcome.Detail = $"{gone.Describe()} is still there.";
				else
				{
					outcome.Passed = true;
					outcome.Detail = $"{gone.Describe()} is gone.";
				}
				break;
			case "property":
				RunPropertyCheck(outcome);
				break;
			case "no_new_problems":
			{
				var now = LogCapture.Snapshot().Count;
				// This compares raw entry counts, so any new entry that LogCapture holds fails the
				// check, not only errors.
				outcome.Passed = now <= problemsBefore;
				outcome.Detail = outcome.Passed ? "nothing new was logged." : $"{now - problemsBefore} new log entr(ies) since the replay began — the most recent: {Recent()}";
				break;
			}
			case "no_binding_errors":
			{
				var now = BindingErrors();
				outcome.Passed = now <= bindingErrorsBefore;
				outcome.Detail = outcome.Passed ? "no binding error was raised." : $"{now - bindingErrorsBefore} binding error(s) since the replay began — the most recent: {Recent("Binding")}";
				break;
			}
			default:
				outcome.Detail = $"a check of kind \"{step.Check}\" means nothing to this version.";
				break;
		}
	}

	// Reads the named property of the element as it is now and compares its printed value with the
	// recorded one.
	private static void RunPropertyCheck(StepOutcome outcome)
	{
		var step = outcome.Step;
		if (step.Target is null || string.IsNullOrEmpty(step.Property))
		{
			outcome.Detail = "the check names no element or no property.";
			return;
		}
		if (!step.Target.TryResolve(out var element, out var matchedBy, out var explanation))
		{
			outcome.Detail = explanation;
			return;
		}
		outcome.MatchedBy = matchedBy;
		if (!TryRead(element, step.Property!, out var read))
		{
			outcome.Detail = $"{step.Target.Describe()} has no property called {step.Property}.";
			return;
		}
		// Ordinal comparison of formatted text, so "True" against "true" fails.
		outcome.Passed = string.Equals(read, step.Expect, StringComparison.Ordinal);
		outcome.Detail = outcome.Passed ? $"{step.Property} is {read}." : $"{step.Property} is {read}, and the session expected {step.Expect}.";
	}

	// A registered property, the attached ones included, and failing that a public CLR property.
	internal static bool TryRead(AvaloniaObject element, string name, out string value)
	{
		value = "";
		var registry = AvaloniaPropertyRegistry.Instance;
		// Registered properties are searched before attached ones, and the first name match wins.
		var property = registry.GetRegistered(element).Concat(registry.GetRegisteredAttached(element.GetType())).FirstOrDefault(p => p.Name == name);
		if (property is not null)
		{
			value = ValueFormatter.Format(element.GetValue(property));
			return true;
		}
		// The fallback considers only public instance properties.
		var clr = element.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
		if (clr is null || !clr.CanRead)
			return false;
		try
		{
			value = ValueFormatter.Format(clr.GetValue(element));
			return true;
		}
		catch (Exception ex)
		{
			// A throwing getter still counts as readable. Its text becomes the read value, so the
			// comparison fails unless the recording expected that same text.
			value = $"unreadable ({ex.GetBaseException().Message})";
			return true;
		}
	}

	private static async Task<bool> WaitAsync(SessionStep step, StepOutcome outcome)
	{
		// Defaults to 5000 ms and is clamped to the range 100 to 30000, so 50 becomes 100 and
		// 60000 becomes 30000.
		var timeout = Math.Clamp(step.TimeoutMs ?? 5000, 100, 30000);
		var clock = Stopwatch.StartNew();
		while (true)
		{
			// When Gone is false this waits for the element to appear, and when Gone is true it
			// waits for it to vanish. The condition is tested before the timeout, so a match on
			// the last poll still passes.
			if (Present(step) != step.Gone)
			{
				outcome.Detail = step.Gone ? $"gone after {clock.ElapsedMilliseconds} ms." : $"there after {clock.ElapsedMilliseconds} ms.";
				return true;
			}
			if (clock.ElapsedMilliseconds >= timeout)
			{
				outcome.Detail = step.Gone ? $"still there after {timeout} ms." : $"never appeared within {timeout} ms.";
				return false;
			}
			await Task.Delay(PollMs);
		}
	}

	private static bool Present(SessionStep step)
	{
		if (step.Target is not null)
			return step.Target.TryResolve(out _, out _, out _);
		// With neither a target nor a query, nothing is ever present: a gone-wait passes at once
		// and an appear-wait times out.
		if (string.IsNullOrEmpty(step.Query))
			return false;
		var structure = TreeStructure.For(TreeStructureMode.Visual);
		// The query is run over the visual tree of every application window.
		return ElementSelector.AppWindows().Any(window => ElementSelector.Descendants(structure, window).Any(e => DevToolsWindow.MatchesQuery(e, step.Query!)));
	}

	// Waits, for a while, until the popups and windows the step left behind when it was recorded are open.
	private static async Task AftermathAsync(SessionStep step)
	{
		var after = step.After;
		if (after is null)
			return;
		var clock = Stopwatch.StartNew();
		while (clock.ElapsedMilliseconds < AftermathTimeoutMs)
		{
			// The counts are minimums, and the loop returns without a word when the timeout ends,
			// so extra popups or windows are not treated as a problem.
			if (SessionRecorder.OpenPopups() >= after.Popups && ElementSelector.AppWindows().Count >= after.Windows)
				return;
			await Task.Delay(PollMs);
		}
	}

	private static string? TryCapture(StepOutcome outcome, string? directory)
	{
		try
		{
			var wanted = outcome.Step.Target?.Window;
			var windows = ElementSelector.AppWindows();
			// Prefers the window whose type name matches the one the selector recorded, and
			// otherwise uses the first application window.
			var window = wanted is { Length: > 0 } ? windows.FirstOrDefault(w => w.GetType().Name == wanted) : null;
			window ??= windows.FirstOrDefault();
			if (window is null)
				return null;
			// Input markers are hidden so they do not appear in the evidence, and the finally
			// block puts them back.
			McpInput.HideMarkers();
			try
			{
				using var bitmap = BugReport.RenderElement(window);
				if (bitmap is null)
					return null;
				var folder = string.IsNullOrEmpty(directory) ? Path.GetTempPath() : directory!;
				Directory.CreateDirectory(folder);
				// The file is named by the 1-based step number, so a later failure at the same
				// step overwrites the earlier file.
				var path = Path.Combine(folder, $"session-step-{outcome.Index + 1}.png");
				bitmap.Save(path);
				return path;
			}
			finally
			{
				McpInput.ShowMarkers();
			}
		}
		catch
		{
			// Any capture error yields null, so a failed screenshot never replaces the step
			// failure being reported.
			return null;
		}
	}

	/// <summary>
	/// Counts entries in the Binding area at Error level or above.
	/// </summary>
	private static int BindingErrors() => LogCapture.Snapshot().Count(e => e.Area == "Binding" && e.Level >= Avalonia.Logging.LogEventLevel.Error);

	private static string Recent(string? area = null)
	{
		var entries = LogCapture.Snapshot();
		// Walks from the newest entry backwards and returns the first one that matches the area,
		// or any entry when no area is given.
		for (var i = entries.Count - 1; i >= 0; i--)
		{
			if (area is null || entries[i].Area == area)
				return entries[i].Display;
		}
		return "(nothing in the log)";
	}
}
