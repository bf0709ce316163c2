using Avalonia.Controls;

namespace AvaDevTools.Variants;

/// <summary>
/// Everything one run of the <see cref="VariantMatrix"/> found, boiled down to the
/// pictures and the numbers the report needs.
/// </summary>
/// <param name="Variants">
/// What was tried, in the order it was tried: one row per chosen variant other than the
/// baseline, however it fared. A variant that could not be measured at all still has a
/// row, so “I asked for it and it did not run” is something a reader of the report can
/// see, and not something that quietly did not happen.
/// </param>
/// <param name="Findings">
/// Every problem that appeared under a variant: problems the running app already has at
/// the baseline are not in it.
/// </param>
/// <param name="ElementsObserved">
/// How many elements were recorded at the baseline.
/// </param>
internal sealed record MatrixResult(
    IReadOnlyList<VariantResult> Variants,
    IReadOnlyList<VariantFinding> Findings,
    int ElementsObserved)
{
    /// <summary>How many of the <see cref="Findings"/> are errors rather than warnings.</summary>
    public int ErrorCount => Findings.Count(f => f.Severity == ProblemSeverity.Error);
}
