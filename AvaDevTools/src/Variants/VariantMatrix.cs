using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace AvaDevTools.Variants;

/// <summary>
/// Tries a list of <see cref="Variant"/>s over the running windows and writes down
/// what changed between each and the baseline — where the text runs out of room, what
/// slides off screen, where text gets too faint, where a font size does not follow the
/// others, where a new accessibility problem appears — so that, at the end, the
/// developer has a picture and a reason for every one of those, and not one at a time.
/// </summary>
/// <remarks>
/// <para>
/// Each variant is applied, the windows are left to settle, the variant confirms that it
/// took effect, and what is on screen is recorded and compared against the baseline;
/// then everything the variant changed is restored through its <see cref="RestoreLedger"/>
/// before the next one runs.
/// </para>
/// <para>
/// Diffing is by <see cref="ElementObservation"/>, keyed by the element itself: the same
/// controls produce the same keys whatever variant was applied, which is how an element
/// the variant stretched and one it did not are seen to be the same element.
/// </para>
/// </remarks>
internal static class VariantMatrix
{
    /// <summary>
    /// Two sizes within this many device-independent units are the same size, since
    /// rounding out of <c>Measure</c> lands a little away from a size that was asked for
    /// in a round number.
    /// </summary>
    private const double SizeEpsilon = 0.01;

    /// <summary>
    /// Set for the whole of one RunAsync call and cleared in its finally block whether the run
    /// returns or throws; volatile so that IsRunning read from another thread sees the latest
    /// value.
    /// </summary>
    private static volatile bool s_running;

    /// <summary>
    /// Below this width or height an element is drawn by the ancestor around it rather
    /// than by itself.
    /// </summary>
    private const double TinySide = 8d;

    /// <summary>
    /// Whether a matrix run is in progress.
    /// </summary>
    public static bool IsRunning => s_running;

    /// <summary>
    /// Runs the matrix over <paramref name="scope"/>; only one run may be in progress.
    /// </summary>
    /// <param name="scope">What to try and look at.</param>
    /// <param name="chosen">
    /// The variants to try, in the order to try them. Baseline entries are skipped, and
    /// entries whose ids differ only in case are run once, as one variant.
    /// </param>
    /// <param name="onProgress">
    /// Called with a label before each variant runs — the developer window uses it for
    /// the spinner. May be null.
    /// </param>
    public static async Task<MatrixResult> RunAsync(
        InspectionScope scope,
        IReadOnlyList<Variant> chosen,
        Func<string, Task> onProgress = null)
    {
        // A second call made while a run is in progress throws rather than waiting for the first,
        // so two runs do not apply variants over the same windows one on top of the other.
        if (IsRunning)
        {
            throw new InvalidOperationException("A variants run is already in progress.");
        }

        // Set before the first await, so IsRunning already reads true while the progress callback
        // runs.
        s_running = true;
        try
        {
            return await RunCoreAsync(scope, chosen, onProgress);
        }
        finally
        {
            // Cleared even when the run throws; otherwise every later run would be refused.
            s_running = false;
        }
    }

    /// <summary>Runs the matrix once no other run can be in progress.</summary>
    private static async Task<MatrixResult> RunCoreAsync(
        InspectionScope scope,
        IReadOnlyList<Variant> chosen,
        Func<string, Task> onProgress)
    {
        var roots = scope.TopLevels;
        var variants = new List<VariantResult>();
        var findings = new List<VariantFinding>();

        // With no window open nothing can be observed, yet each non-baseline variant still gets a
        // failed row with zero findings, and ElementsObserved is 0.
        if (roots.Count == 0)
        {
            foreach (Variant variant in chosen.Where(c => !c.IsBaseline))
            {
                variants.Add(new VariantResult(
                    variant.Id,
                    variant.ToString(),
                    false,
                    "there was nothing on screen to read — no window of this application is open",
                    0));
            }

            return new MatrixResult(variants, findings, 0);
        }

        // Read the running app in the state it is in before any variant is applied, so
        // that every difference found below is one the variant caused and not one the app
        // was already showing before.
        await UiSettle.SettleAllAsync(roots);
        var baseline = VariantChecks.Observe(roots);

        // Accessibility findings already present at the baseline are not the matrix's to
        // report.
        var baselineA11y = AccessibilityAudit.Run(roots).Select(f => f.Key).ToHashSet(StringComparer.Ordinal);

        // The elements themselves, by reference, so a finding on an element that only
        // exists under a variant can be told apart from one on an element that was there.
        var baselineElements = ElementsOf(roots);

        // Variants whose ids differ only in case are one variant: it runs once, and its
        // row says how many entries it stands for.
        foreach (var group in chosen
            .Where(c => !c.IsBaseline)
            .GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase))
        {
            // The first entry of the group supplies the id and the label; the others only count
            // toward the note, so ids "x" and "X" run once with a note that says 2.
            Variant variant = group.First();
            string merged = group.Count() > 1
                ? $"{group.Count()} of the numbers asked for read as {variant.Label} once rounded — "
                    + "they are one variant, and it ran once"
                : null;

            if (onProgress is not null)
            {
                await onProgress(variant.ToString());
            }

            // The row's finding count is the difference from this, so only findings added by this
            // variant are counted.
            int before = findings.Count;

            using (var ledger = new RestoreLedger())
            {
                bool applied;
                string refusal;
                try
                {
                    // A handler that throws is treated like one that refused, so one broken
                    // variant does not end the run for the variants after it.
                    applied = variant.TryApply(roots, ledger, out refusal);
                }
                catch (Exception ex)
                {
                    applied = false;
                    refusal = "it threw while being applied — " + Explain(ex);
                }

                // A refused variant is neither settled nor observed; its row carries zero findings
                // and the merged note only.
                if (!applied)
                {
                    variants.Add(new VariantResult(
                        variant.Id,
                        variant.ToString(),
                        false,
                        Reason(refusal),
                        0,
                        merged));
                    continue;
                }

                // If settling or observing throws, the finally block below still restores, and the
                // exception then leaves the run without a row for this variant.
                bool confirmed = false;
                string unconfirmed = null;
                try
                {
                    await UiSettle.SettleAllAsync(roots);

                    try
                    {
                        confirmed = variant.TryConfirm(roots, out unconfirmed);
                    }
                    catch (Exception ex)
                    {
                        // A variant whose own confirm throws is that variant's failure,
                        // not the run's.
                        confirmed = false;
                        unconfirmed = "it threw while being confirmed — " + Explain(ex);
                    }

                    // Only a confirmed variant is compared: one that did not take effect would be
                    // credited with the baseline's own state.
                    if (confirmed)
                    {
                        // Observed here, before the finally block restores, because the
                        // observation and the pictures must show the variant while it is still
                        // applied.
                        Compare(variant, baseline, VariantChecks.Observe(roots), findings);
                        CompareAccessibility(variant, roots, baselineA11y, baselineElements, findings);
                    }
                }
                finally
                {
                    // Released before the row is added, and whether or not comparing threw, so the
                    // next variant starts from the restored state.
                    ledger.Release();

                    // Let the restored state land before the next variant is applied, so
                    // a transition's in-flight state does not leak into it.
                    await UiSettle.SettleAllAsync(roots);
                }

                // Only a confirmed row reads the variant's caveat; an unconfirmed one carries zero
                // findings and the merged note alone.
                variants.Add(confirmed
                    ? new VariantResult(variant.Id, variant.ToString(), true, null, findings.Count - before,
                        Both(merged, CaveatOf(variant)))
                    : new VariantResult(variant.Id, variant.ToString(), false, Reason(unconfirmed), 0, merged));
            }
        }

        // ElementsObserved counts the baseline, not what was seen under any variant.
        return new MatrixResult(variants, findings, baseline.Count);
    }

    /// <summary>
    /// Every element reachable from the roots — the roots themselves, and the whole
    /// visual tree under each — by reference, so a comparison can ask “did this
    /// element exist at the baseline?”.
    /// </summary>
    private static HashSet<AvaloniaObject> ElementsOf(IReadOnlyList<TopLevel> roots)
    {
        // Keyed by reference, so two elements are told apart by identity whatever their equality
        // says.
        var set = new HashSet<AvaloniaObject>(ReferenceEqualityComparer.Instance);
        foreach (TopLevel root in roots)
        {
            set.Add(root);
            foreach (Visual descendant in root.GetVisualDescendants())
            {
                set.Add(descendant);
            }
        }

        return set;
    }

    /// <summary>
    /// What to say for a variant whose handler gave no reason with its refusal, so no
    /// row is ever left without a note.
    /// </summary>
    private static string Reason(string refusal)
    {
        // A whitespace-only reason counts as none; any other reason is kept, trimmed.
        return string.IsNullOrWhiteSpace(refusal)
            ? "the variant reported that it could not be applied here, and gave no reason"
            : refusal.Trim();
    }

    /// <summary>
    /// What to say about an exception. <see cref="Exception.Message"/> may be empty, and
    /// an empty note is never produced.
    /// </summary>
    private static string Explain(Exception ex)
    {
        // An InvalidOperationException with message "x" reads "InvalidOperationException: x"; with
        // an empty message, just "InvalidOperationException".
        return string.IsNullOrWhiteSpace(ex.Message)
            ? ex.GetType().Name
            : ex.GetType().Name + ": " + ex.Message;
    }

    /// <summary>
    /// What a variant says about what it cannot show — trimmed to <c>null</c> when it
    /// has nothing to say.
    /// </summary>
    /// <remarks>
    /// <c>Variant.Caveat</c> is computed by the variant, so a caveat that throws is
    /// treated as none rather than ending the run.
    /// </remarks>
    private static string CaveatOf(Variant variant)
    {
        try
        {
            return string.IsNullOrWhiteSpace(variant.Caveat) ? null : variant.Caveat.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins two notes, either of which may be null, so the note that is kept says both.
    /// </summary>
    private static string Both(string first, string second)
    {
        if (first is not null)
        {
            // Two spaces separate the notes; when both are null the result is null.
            return second is not null ? first + "  " + second : first;
        }

        return second;
    }

    /// <summary>
    /// Reads a variant's <see cref="Variant.ExpectsTextToScale"/> as <c>false</c> if the
    /// reading throws, so such a variant contributes no font-size evidence rather than
    /// ending the run.
    /// </summary>
    private static bool ScalesText(Variant variant)
    {
        try
        {
            return variant.ExpectsTextToScale;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes one finding per newly-broken thing: text newly cut off, an element newly
    /// pushed outside its window, text newly too faint to read — and, for a variant
    /// that is supposed to move font sizes (<see cref="Variant.ExpectsTextToScale"/>),
    /// the text whose size did not move while others did.
    /// </summary>
    private static void Compare(
        Variant variant,
        Dictionary<AvaloniaObject, ElementObservation> baseline,
        Dictionary<AvaloniaObject, ElementObservation> under,
        List<VariantFinding> findings)
    {
        // Every text whose size did not move, gathered before any of them is written up,
        // together with how much the sizes that did move changed (see ReportPinned).
        var pinned = new List<(AvaloniaObject Element, double Size)>();
        var moved = new List<double>();

        // Here `was` is the baseline observation and `varied` is the one taken under the variant.
        foreach ((AvaloniaObject element, var varied) in under)
        {
            // Only elements visible both at the baseline and under the variant are compared.
            if (!baseline.TryGetValue(element, out ElementObservation was) || !was.Visible || !varied.Visible)
            {
                continue;
            }

            // Only a change from not clipped to clipped is reported; text already clipped at the
            // baseline is not reported again. The same holds for the two checks below.
            if (!was.TextClipped && varied.TextClipped)
            {
                Add(findings, variant, element, "clipped", "Text cut off", ProblemSeverity.Error,
                    "text is cut off here and reads in full at the baseline — the words that go missing are the "
                    + "end of the sentence, and nothing on screen says so");
            }

            if (!was.OutsideRoot && varied.OutsideRoot)
            {
                Add(findings, variant, element, "outside", "Pushed off the window", ProblemSeverity.Error,
                    "pushed outside the window, with nothing scrollable between it and the edge — it is on "
                    + "screen at the baseline and unreachable here");
            }

            // Both ratios must have been measured: a baseline with no ratio cannot be said to have
            // passed, and the message prints the ratio under the variant.
            if (was.ContrastRatio is double && !was.ContrastFails && varied.ContrastFails && varied.ContrastRatio is double ratio)
            {
                Add(findings, variant, element, "contrast", "Text too faint to read", ProblemSeverity.Warning,
                    $"the text and the colour behind it are too close here — {ratio:0.0}:1, where "
                    + $"{varied.ContrastThreshold:0.0}:1 is the least the WCAG guidelines ask for at this "
                    + $"size. It passes at the baseline");
            }

            // Font sizes are only compared for a variant that is supposed to move them.
            if (ScalesText(variant) && was.FontSize > 0d)
            {
                // Baseline 14 and 14.005 under the variant counts as pinned; 14 and 17.5 counts as
                // moved, with ratio 1.25. The baseline size must be above zero because it is the
                // divisor.
                if (Math.Abs(varied.FontSize - was.FontSize) < SizeEpsilon)
                {
                    pinned.Add((element, was.FontSize));
                }
                else
                {
                    moved.Add(varied.FontSize / was.FontSize);
                }
            }
        }

        // Called once per variant, even with nothing pinned, so a variant yields at most one
        // pinned finding.
        ReportPinned(variant, pinned, Moved(moved), findings);
    }

    /// <summary>
    /// Reports, as one finding, the text that is still at its baseline size under a
    /// variant that is supposed to move font sizes — text whose size is written on the
    /// control or in a style rather than taken from the theme.
    /// </summary>
    /// <param name="variant">The variant that was applied.</param>
    /// <param name="pinned">Each element whose size did not move, with that size.</param>
    /// <param name="moved">
    /// How the sizes that did move changed (see <see cref="Moved"/>), or null if none moved.
    /// </param>
    /// <param name="findings">Where the finding is written.</param>
    private static void ReportPinned(
        Variant variant, List<(AvaloniaObject Element, double Size)> pinned, (double Median, bool Whole)? moved, List<VariantFinding> findings)
    {
        // Nothing pinned, nothing reported.
        if (pinned.Count == 0)
        {
            return;
        }

        // Each size is listed once, ascending, with at most one decimal in invariant culture: 12,
        // 12 and 13.333 give "12, 13.3".
        IEnumerable<string> sizes = pinned.Select(p => p.Size).Distinct().OrderBy(size => size)
            .Select(size => size.ToString("0.#", CultureInfo.InvariantCulture));
        bool one = pinned.Count == 1;

        // The direction is named from what was measured rather than assumed.
        bool smaller = moved.HasValue && moved.Value.Median < 1d;
        // When no size moved, the wording falls back to "did not get bigger". The first pinned
        // element stands for the finding, and pinned.Count - 1 is passed with it as the number of
        // pinned elements beyond it. A whole move of 1.25 reads "went to 125%".
        findings.Add(new VariantFinding(
            $"variant|{variant.Id}|pinned",
            ProblemSeverity.Error,
            one ? "One piece of text " + (smaller ? "did not get smaller" : "did not get bigger")
                : $"{pinned.Count} pieces of text " + (smaller ? "did not get smaller" : "did not get bigger"),
            (one ? "one piece of text stayed at " : $"{pinned.Count} pieces of text stayed at ")
                + string.Join(", ", sizes) + "px while "
                + (moved.HasValue && moved.Value.Whole
                    ? "the theme's own sizes went to "
                      + (moved.Value.Median * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%"
                    : "every size the theme hands out changed")
                + ". " + (one ? "Its size is written on the control itself or in a style" : "Their sizes are written on the controls themselves or in styles") + " rather than taken from the theme, so "
                + (one ? "it stays" : "they stay") + " this size whatever the reader sets",
            pinned[0].Element,
            VariantChecks.LabelFor(pinned[0].Element),
            variant.Id,
            variant.ToString(),
            // No picture: the text looks like ordinary text, and the variant is no longer
            // applied.
            null,
            null,
            false,
            pinned.Count - 1,
            (one ? "The piece of text" : "Each piece of text") + " here still looks like ordinary text — it is "
            + "the sizes around it that moved. A picture would show nothing wrong, so none is taken."));
    }

    /// <summary>
    /// How the sizes that moved under the variant changed: the median ratio, and whether
    /// at least ninety percent of them lie within one percent of it. Null when none moved.
    /// </summary>
    private static (double Median, bool Whole)? Moved(List<double> ratios)
    {
        // Null tells ReportPinned that no size moved, so it names no percentage.
        if (ratios.Count == 0)
        {
            return null;
        }

        List<double> sorted = ratios.OrderBy(ratio => ratio).ToList();
        // The upper median: for 1.1, 1.2, 1.3, 1.4 this takes 1.3. The tuple's Median holds this
        // value.
        double middle = sorted[sorted.Count / 2];
        // Within one percent of the median: around 1.25, ratios from 1.2375 to 1.2625 count.
        int atMiddle = sorted.Count(ratio => Math.Abs(ratio - middle) <= middle * 0.01d);
        // With 10 ratios, 9 within range is Whole and 8 is not.
        return (middle, atMiddle >= sorted.Count * 0.9d);
    }

    /// <summary>
    /// Writes the accessibility findings present under the variant but not at the
    /// baseline.
    /// </summary>
    private static void CompareAccessibility(
        Variant variant,
        IReadOnlyList<TopLevel> roots,
        HashSet<string> baselineKeys,
        HashSet<AvaloniaObject> baselineElements,
        List<VariantFinding> findings)
    {
        foreach (A11yFinding found in AccessibilityAudit.Run(roots))
        {
            // Keys are matched as ordinal strings; the same key at the baseline means the problem
            // was already there.
            if (baselineKeys.Contains(found.Key))
            {
                continue;
            }

            // An element that only exists under the variant has no baseline to be
            // compared with, so its findings are not reported.
            if (found.Element is Visual visual && !baselineElements.Contains(visual))
            {
                continue;
            }

            // Contrast is already compared element by element in Compare.
            if (found.Key.Contains("|contrast", StringComparison.Ordinal))
            {
                continue;
            }

            // Taken now, while the variant is still applied, which is why this comparison runs
            // before the ledger is released.
            Picture picture = Shoot(found.Element);

            findings.Add(new VariantFinding(
                $"variant|{variant.Id}|{found.Key}",
                found.Severity,
                A11yTitle(found.Key),
                found.Reason + " — and not at the baseline",
                found.Element,
                found.FallbackLabel ?? VariantChecks.LabelFor(found.Element),
                variant.Id,
                variant.ToString(),
                picture.Shot,
                picture.Backdrop,
                picture.Context));
        }
    }

    private static void Add(
        List<VariantFinding> findings,
        Variant variant,
        AvaloniaObject element,
        string kind,
        string title,
        ProblemSeverity severity,
        string reason)
    {
        // Drawn while the variant is still applied, so the picture shows the problem and not the
        // restored state.
        Picture picture = Shoot(element);
        findings.Add(new VariantFinding(
            // Distinguished by element as well as by kind, so that two elements each
            // newly off-screen are two findings in the report rather than one.
            $"variant|{variant.Id}|{kind}|{RuntimeHelpers.GetHashCode(element)}",
            severity,
            title,
            reason,
            element,
            VariantChecks.LabelFor(element),
            variant.Id,
            variant.ToString(),
            picture.Shot,
            picture.Backdrop,
            picture.Context));
    }

    /// <summary>
    /// The picture one finding is printed from, and what was in it besides the element:
    /// <see cref="Shot"/> is what was drawn, <see cref="Backdrop"/> the colour behind it,
    /// and <see cref="Context"/> is <c>true</c> when the element was too small to draw
    /// and this is the nearest ancestor that was not.
    /// </summary>
    private readonly record struct Picture(Bitmap Shot, Color? Backdrop, bool Context);

    /// <summary>
    /// Draws <paramref name="element"/> to a picture — itself when it has a size, and its
    /// nearest sizeable ancestor when it does not. A degenerate element — neither itself
    /// nor anything around it has a usable size — gets no picture.
    /// </summary>
    private static Picture Shoot(AvaloniaObject element)
    {
        // A non-visual element gets the default Picture: no shot, no backdrop, Context false.
        if (element is not Visual visual)
        {
            return default;
        }

        Visual root = visual;
        bool context = false;
        // Either side below 8 is enough; a 200×6 line of text is drawn through an ancestor.
        if (visual.Bounds.Width < TinySide || visual.Bounds.Height < TinySide)
        {
            Visual around = Around(visual);
            if (around is null)
            {
                return default;
            }

            root = around;
            context = true;
        }

        // Nothing to draw, or too large to be worth drawing.
        Size size = root.Bounds.Size;
        // Limits are in device-independent units and inclusive, so 1600×1200 is still drawn.
        return size.Width < 1d || size.Height < 1d || size.Width > 1600d || size.Height > 1200d
            ? default
            : new Picture(BugReport.RenderElement(root), BackdropOf(root), context);
    }

    /// <summary>
    /// The nearest of up to six ancestors whose size is between 16×10 and 600×400, or null.
    /// </summary>
    private static Visual Around(Visual visual)
    {
        Visual parent = visual.GetVisualParent();
        // Starts at the direct parent and looks at most six levels up; the nearest ancestor that
        // fits wins, and one that is too large does not end the search.
        for (int steps = 0; parent is not null && steps < 6; steps++, parent = parent.GetVisualParent())
        {
            Size size = parent.Bounds.Size;
            if (size.Width >= 16d && size.Height >= 10d && size.Width <= 600d && size.Height <= 400d)
            {
                return parent;
            }
        }

        return null;
    }

    /// <summary>
    /// The colour the element is drawn against on the window itself, or null when it
    /// cannot be told.
    /// </summary>
    private static Color? BackdropOf(Visual visual)
    {
        try
        {
            // A backdrop that cannot be worked out leaves the picture without one rather than
            // dropping it.
            return ContrastCheck.BackgroundBehind(visual);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>What a given accessibility finding is called in the report, by its kind.</summary>
    private static string A11yTitle(string key)
    {
        // The kind is the second "|"-separated field, so "x|dupid|y" is titled "Two controls share
        // one id"; a key with no "|" gets the generic title.
        string[] parts = key.Split('|');
        string kind = parts.Length > 1 ? parts[1] : "";
        return kind switch
        {
            "noname" => "Nothing for a screen reader to say",
            "labeledby" => "Its label points at nothing",
            "offscreen" => "Keyboard focus goes off screen",
            "unreachable" => "Keyboard cannot reach it",
            "heading" => "Heading level skipped",
            "dupid" => "Two controls share one id",
            _ => "Accessibility problem",
        };
    }
}
