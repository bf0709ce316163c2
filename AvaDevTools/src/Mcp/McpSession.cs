/*
 * Backs three agent tools around one in-process recorder. Record starts or stops SessionRecorder
 * and renders the finished steps, saving them to a file or falling back to printing the JSON
 * inline. Check appends check steps to the active recording, taking the expected value from the
 * live element when none is given. ReplayAsync parses a session from inline JSON or a file and
 * runs it through SessionPlayer, reporting each step's outcome. Check only works between a start
 * and a stop of Record, and ReplayAsync is gated on McpInput.Allowed while recording is not; the
 * flag ReplayAsync returns is true for a refusal as well as a failed step.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;

namespace AvaDevTools.Mcp;

/// <summary>
/// The <c>record_session</c>, <c>check_that</c> and <c>replay_session</c> tools.
/// </summary>
/// <remarks>
/// Recording is done in this process by the <see cref="SessionRecorder"/>, so a developer's own
/// input in the application's windows is recorded alongside the calls made through this agent.
/// </remarks>
internal static class McpSession
{
    /// <summary>Starts a recording, or finishes the one in progress.</summary>
    public static string Record(bool stop, string? name, string? path)
    {
        if (!stop)
        {
            var recorded = SessionRecorder.Start(name);
            // The label is added only when the started recording has a non-empty name, e.g.
            // "login" gives " Name: login.".
            var label = recorded.Name is { Length: > 0 } title ? $" Name: {title}." : "";
            return "Recording. Everything the application receives from here on becomes a step — " +
                $"your own click and type_text calls included, and a developer's clicks in the window " +
                $"beside you. Say what should be true as you go with check_that, and call " +
                $"record_session with stop=true to finish.{label}";
        }

        // Returns early so a stop with no active recording never reaches SessionRecorder.Stop.
        if (SessionRecorder.Active is null)
        {
            return "Nothing is being recorded.";
        }

        var session = SessionRecorder.Stop();
        // Stop can still give null, which the message below treats as a recording that received no
        // input.
        if (session is null)
        {
            return "The recording stopped with nothing in it: the application received no input " +
                "while it ran.";
        }

        var body = new StringBuilder();
        body.Append(session.Steps.Count).AppendLine(" step(s) recorded:");
        for (var index = 0; index < session.Steps.Count; index++)
        {
            // Steps are numbered from 1 for reading, e.g. the third step prints as "  3. "
            // followed by its description.
            body.Append("  ").Append(index + 1).Append(". ").AppendLine(session.Steps[index].Describe());
        }

        if (path is { Length: > 0 })
        {
            // A successful save returns early, so the JSON is not printed as well; a failed save
            // only notes the error and falls through to print the session below, so nothing is
            // lost.
            try
            {
                session.Save(path);
                body.AppendLine().Append("Written to ").Append(path)
                    .Append(". Replay it with replay_session, or from a build with " +
                        "AVA_DEVTOOLS_REPLAY=").Append(path).Append('.');
                return body.ToString();
            }
            catch (Exception exception)
            {
                body.AppendLine().Append("Could not write ").Append(path).Append(": ")
                    .Append(exception.GetBaseException().Message)
                    .AppendLine(". The session follows instead.");
            }
        }

        body.AppendLine().AppendLine("The session file:");
        body.Append(session.ToJson());
        return body.ToString();
    }

    /// <summary>Says what should be true, and checks it now if it can be.</summary>
    public static string Check(AvaloniaObject? element, string? check, string? property, string? expect)
    {
        var recorder = SessionRecorder.Active;
        if (recorder is null)
        {
            return "Nothing is being recorded. Start with record_session, then state what should " +
                "be true as you go.";
        }

        // With no check kind, a non-empty property implies "property" and anything else implies
        // "exists"; lowercasing lets "Exists" match the comparisons below.
        var kind = (check ?? (property is { Length: > 0 } ? "property" : "exists")).ToLowerInvariant();
        // These two kinds concern the whole application, so they are recorded with no target and
        // before an element is required.
        if (kind is "no_new_problems" or "no_binding_errors")
        {
            recorder.Add(new SessionStep { Kind = "check", Check = kind });
            return $"Checked: {kind}. It is added to every recording anyway when it stops.";
        }

        if (element is null)
        {
            return "elementId is required — a check is about something. find_elements turns a " +
                "name or a label into one.";
        }

        var selector = ElementSelector.For(element);
        var step = new SessionStep { Kind = "check", Check = kind, Target = selector };

        // exists and gone need only the selector; every other kind must be property or is rejected
        // before anything is added.
        if (kind != "exists" && kind != "gone")
        {
            if (kind != "property")
            {
                return $"\"{check}\" is not a kind of check. Use exists, gone, property, " +
                    "no_new_problems or no_binding_errors.";
            }
            if (property is not { Length: > 0 })
            {
                return "property is required for a property check, e.g. IsEnabled or Text.";
            }

            step.Property = property;
            // An explicit expect wins; otherwise the value the element holds right now becomes the
            // expectation, which pins the current state into the recording.
            if (expect is { Length: > 0 })
            {
                step.Expect = expect;
            }
            else if (SessionPlayer.TryRead(element, property, out var seen))
            {
                step.Expect = seen;
            }
            else
            {
                return $"{selector.Describe()} has no property called {property}.";
            }
        }

        // Reached only by valid checks: each rejection above returns before the recorder is
        // touched.
        recorder.Add(step);
        return $"Checked: {step.Describe()}";
    }

    /// <summary>Performs the steps of a recording and verifies the application agrees.</summary>
    public static async Task<(string Text, bool Problem)> ReplayAsync(string? path, string? json)
    {
        // Refusals, missing arguments and parse errors all return Problem = true, the same as a
        // failed replay.
        if (!McpInput.Allowed)
        {
            return ("Replay is off. A replay performs every step it recorded — it clicks and types in " +
                "your application — so it waits on the same permission the acting tools do: attach with " +
                "new DevToolsOptions { McpServer = true, McpAllowInput = true }, or run with " +
                "AVA_DEVTOOLS_MCP_INPUT=1, or tick \"Allow input\" on the ⚙ card's MCP page. " +
                "Recording a session needs none of that.", true);
        }

        SessionScript? script;
        string error;
        // When both are given, json takes precedence and path is ignored.
        if (json is { Length: > 0 })
        {
            script = SessionScript.Parse(json, out error);
        }
        else if (path is { Length: > 0 })
        {
            script = SessionScript.Load(path, out error);
        }
        else
        {
            return ("Give either path (a session file) or json (the session itself).", true);
        }

        if (script is null)
        {
            return (error, true);
        }

        // A session read from a file keeps its evidence in that file's directory; inline JSON
        // passes a null directory.
        var directory = path is { Length: > 0 } ? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) : null;
        var report = await SessionPlayer.ReplayAsync(script, evidenceDirectory: directory);

        var body = new StringBuilder();
        foreach (var outcome in report.Steps)
        {
            body.Append(outcome.Line());
            if (outcome.Detail is { Length: > 0 } detail)
            {
                body.Append("  — ").Append(detail);
            }
            body.AppendLine();
        }
        body.AppendLine().Append(report.Summary());
        if (!report.Passed)
        {
            body.AppendLine().Append("The application is standing in the state that failed, and the " +
                "steps that led there are in the Timeline's input lane — get_timeline reads them.");
        }
        // Problem is the negation of report.Passed, so a caller can branch on it without parsing
        // the text.
        return (body.ToString(), !report.Passed);
    }
}
