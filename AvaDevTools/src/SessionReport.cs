namespace AvaDevTools;

/// <summary>How one step of a replay went.</summary>
internal sealed class StepOutcome
{
    /// <summary>Zero-based position of the step in the script.</summary>
    public int Index { get; set; }

    public SessionStep Step { get; set; } = new();

    /// <summary>What the step did, or why it failed.</summary>
    public string Detail { get; set; } = "";

    /// <summary>False until the step has run and done what the recording says it did.</summary>
    public bool Passed { get; set; }

    /// <summary>How the element was found again ("x:Name", "text", "anchor", …); empty when it had none.</summary>
    public string? MatchedBy { get; set; }

    /// <summary>"✓ 3. click Button #Save" — with "[by text]" when the element was not found by its name.</summary>
    public string Line()
    {
        var by = MatchedBy is { Length: > 0 } how && how != "x:Name" ? "  [by " + how + "]" : "";
        return $"{(Passed ? "✓" : "✗")} {Index + 1}. {Step.Describe()}{by}";
    }
}

/// <summary>What a replay came to: every step that ran, and the one it stopped at.</summary>
internal sealed class SessionReport
{
    /// <summary>Steps in the script, whether or not the replay got to them.</summary>
    public int Total { get; set; }

    /// <summary>The steps that ran, in order. A replay stops at the first that fails.</summary>
    public List<StepOutcome> Steps { get; } = new();

    public StepOutcome? Failure { get; set; }

    /// <summary>The window as it stood at the failure, when it could be saved.</summary>
    public string? Screenshot { get; set; }

    /// <summary>Nothing failed and every step of the script ran.</summary>
    public bool Passed => Failure is null && Steps.Count == Total && Steps.All(s => s.Passed);

    public string Summary()
    {
        if (Passed)
            return $"Replayed {Total} step(s) — all passed.";
        if (Failure is not { } failed)
            return $"Replayed {Steps.Count} of {Total} step(s) — the replay ended before the rest.";
        var shot = Screenshot is { Length: > 0 } ? $" Screenshot: {Screenshot}" : "";
        var detail = failed.Detail is { Length: > 0 } ? $" — {failed.Detail}" : "";
        return $"Failed at step {failed.Index + 1} of {Total}: {failed.Step.Describe()}{detail}{shot}";
    }
}
