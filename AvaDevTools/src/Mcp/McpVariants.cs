using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AvaDevTools.Variants;

namespace AvaDevTools.Mcp;

/// <summary>
/// The MCP route into <see cref="VariantMatrix"/>, called over the current session. The findings go into the developer's
/// Problems pane under the Variants group. The tool is refused outright while a run is going, whether the tab's own or
/// another call's.
/// </summary>
static class McpVariants
{
    const string AlreadyRunning =
        "A run is already going — either this application's own Variants tab or another call. Only one can run at a time: they " +
        "each move the same properties and put them back, and two at once would restore each other's temporary values. Try again " +
        "once it finishes.";

    const string NotAllowed =
        "Reading under other variants is off. It changes the application's own properties while it looks — the theme it draws " +
        "in, the size of its text, the size of its window — and puts every one of them back afterwards. Turn it on with " +
        "AVA_DEVTOOLS_MCP_VARIANTS=1, DevToolsOptions.McpAllowVariants, or the MCP page in DevTools' settings.";

    /// <summary>Whether variants may run. Re-read on every call, so the setting is live without a restart.</summary>
    public static bool Allowed { get; set; }

    /// <summary>
    /// Run the matrix and answer as text. <paramref name="axisNamed"/> names one of the application's own axes; omit it to
    /// sweep them all at their defaults. <paramref name="values"/> runs that axis under exactly the named values, and is
    /// refused without an axis to read them as — a value is a choice's <c>Token</c>, and those mean different things on
    /// different axes.
    /// </summary>
    public static async Task<(string Text, bool Error)> RunAsync(string? axisNamed, IReadOnlyList<string>? values)
    {
        if (!Allowed)
        {
            return (NotAllowed, true);
        }

        var session = DevToolsSession.Current(out var refusal);

        if (session is null)
        {
            // The null-forgiving operator relies on Current giving a refusal whenever it returns
            // no session.
            return (refusal!, true);
        }

        // While a run is going the application's own properties hold temporary values, so refuse before reading the axes.
        if (VariantMatrix.IsRunning)
        {
            return (AlreadyRunning, true);
        }

        var axes = VariantAxes.All(session.Scope, DevToolsExtensions.CurrentOptions);

        if (axes.Count == 0)
        {
            return ("This application offers no axes to vary.", true);
        }

        var variants = Choose(axes, axisNamed, values, out var complaint);

        if (variants.Count == 0)
        {
            return (complaint ?? "Nothing to run.", true);
        }

        MatrixResult result;

        try
        {
            result = await VariantMatrix.RunAsync(session.Scope, variants, null);
        }
        catch (InvalidOperationException)
        {
            // A run that began between the check above and this call refuses here.
            return (AlreadyRunning, true);
        }

        // Findings are filed before rendering and only after the matrix returns, so a refused run
        // adds nothing to the Problems pane.
        session.Problems.FileVariantFindings(result.Findings);
        return (Render(result, complaint), false);
    }

    /// <summary>
    /// The variants to run, from what the caller asked for. Without a named axis and without values is the default sweep; a
    /// named axis without values is that axis's defaults; values are the named axis's tokens or what it types from them.
    /// A token the axis will not accept is reported, not guessed at — the list of what it does accept is in the message.
    /// </summary>
    static List<Variant> Choose(IReadOnlyList<VariantAxis> axes, string? axisNamed, IReadOnlyList<string>? values,
        out string? complaint)
    {
        complaint = null;
        var chosen = new List<Variant>();

        if (string.IsNullOrWhiteSpace(axisNamed))
        {
            // Tokens mean different things on different axes, so values without an axis are
            // refused instead of run against every axis.
            if (values is { Count: > 0 })
            {
                complaint = "Values were given without an axis to read them as. Name the axis too: " + Naming(axes) + ".";
                return chosen;
            }

            return VariantAxes.DefaultRun(axes).ToList();
        }

        var axis = VariantAxes.Find(axes, axisNamed);

        if (axis is null)
        {
            complaint = "No axis named “" + axisNamed.Trim() + "”. This application varies " + Naming(axes) +
                " — or omit it to sweep them all.";
            return chosen;
        }

        if (values is null || values.Count == 0)
        {
            // Choices whose Build returns null are dropped without a message, so an axis whose
            // defaults all fail yields an empty list and the caller answers "Nothing to run."
            var offered = VariantAxes.Offered(axis, a => a.Default);

            foreach (var choice in offered)
            {
                var variant = VariantAxes.Build(choice);

                if (variant is not null)
                {
                    chosen.Add(variant);
                }
            }

            return chosen;
        }

        var problems = new List<string>();

        foreach (var value in values)
        {
            // A null entry in values is tried as an empty token, so it is reported by the axis
            // like any other rejected value instead of throwing.
            if (!axis.TryChoose((value ?? ""), out VariantChoice? choice, out var why))
            {
                // The axis may refuse without saying why; this fallback keeps every rejected value
                // named in the complaint.
                problems.Add(why ?? "“" + value + "” is not a value of " + axis.Name + ".");
                continue;
            }

            var variant = VariantAxes.Build(choice!);

            if (variant is not null)
            {
                chosen.Add(variant);
            }
            else
            {
                problems.Add(axis.Name + " could not build “" + value + "”.");
            }
        }

        // Accepted values still run when others were rejected. The complaint then travels with a
        // successful result and is printed above the findings, and only counts as an error when
        // nothing at all could be chosen.
        if (problems.Count > 0)
        {
            var offeredNow = VariantAxes.Offered(axis, a => a.Suggested);
            complaint = string.Join(" ", problems) + " " + axis.Name + " offers " +
                string.Join(", ", offeredNow.Select(c => c.Token)) +
                (Hint(axis) is { } h ? ", or a value of your own like " + h + "." : ".");
        }

        return chosen;
    }

    static string Naming(IReadOnlyList<VariantAxis> axes)
        => string.Join("; ", axes.Select(a =>
        {
            var offered = VariantAxes.Offered(a, x => x.Suggested).Select(c => c.Token).ToList();
            var hint = Hint(a);
            // At most six tokens are listed per axis; with nine suggested, the first six are shown
            // followed by "…".
            return a.Id + " (" + string.Join(", ", offered.Count <= 6 ? offered : offered.Take(6).Append("…"))
                + (hint is null ? ")" : ", or e.g. " + hint + ")");
        }));

    /// <summary>
    /// Any failure reading TypedHint means the message simply offers no hint, so building a refusal
    /// can never throw.
    /// </summary>
    static string? Hint(VariantAxis axis)
    {
        try
        {
            return axis.TypedHint;
        }
        catch
        {
            return null;
        }
    }

    static string Render(MatrixResult result, string? complaint)
    {
        var text = new StringBuilder();
        text.Append("Read the application under ").Append(result.Variants.Count)
            .Append(result.Variants.Count == 1 ? " variant, over " : " variants, over ")
            .Append(result.ElementsObserved).AppendLine(" pieces of text.")
            .AppendLine("Everything below is a difference from the application as it stands; what was")
            .AppendLine("already true of it is not repeated here.")
            .AppendLine();

        if (complaint is { Length: > 0 })
        {
            text.AppendLine(complaint).AppendLine();
        }

        // All() is true on an empty list, so the count check keeps an empty run from claiming that
        // nothing could be applied.
        if (result.Variants.Count > 0 && result.Variants.All(v => !v.Applied))
        {
            text.AppendLine("None of them could be applied here — nothing below was measured. Each line says why.")
                .AppendLine();
        }

        foreach (var variant in result.Variants)
        {
            text.Append(variant.VariantName);

            if (!variant.Applied)
            {
                // A variant that was not applied prints its refusal and never lists findings,
                // since nothing was measured under it.
                text.Append("  — not run: ").AppendLine(variant.Refusal);

                if (variant.Note is not null)
                {
                    text.Append("    ").AppendLine(variant.Note);
                }

                continue;
            }

            if (variant.Note is not null)
            {
                text.Append("  — note: ").AppendLine(variant.Note);
            }

            // Findings are grouped by VariantId; a variant with none is reported as unchanged for
            // the worse.
            var found = result.Findings.Where(f => f.VariantId == variant.VariantId).ToList();

            if (found.Count == 0)
            {
                text.AppendLine("  — nothing changed for the worse");
                continue;
            }

            text.Append("  — ").Append(found.Count).AppendLine(found.Count == 1 ? " finding" : " findings");

            foreach (var f in found)
            {
                text.Append("    ");
                text.Append(f.Severity == ProblemSeverity.Error ? "error " : "warning ");

                if (f.Element is { } element)
                {
                    text.Append('#').Append(ElementHandles.For(element)).Append(' ');
                }

                text.Append(f.ElementLabel).Append("  ");
                text.AppendLine(f.Reason);
            }
        }

        // The pane is mentioned only when there is something in it and the developer shares the
        // same list.
        if (result.Findings.Count > 0 && DevToolsSession.ProblemsAreShared)
        {
            text.AppendLine()
                .Append("These are in the Problems pane too, under Variants — the developer ")
                .AppendLine("watching this application is looking at the same list.");
        }

        return text.ToString();
    }
}
