using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Diagnostics;

namespace AvaDevTools.Variants;

/// <summary>
/// Undoes what it changed. Every mutation a run makes goes through here, and <see cref="Release"/>
/// walks it back newest-first.
/// </summary>
public sealed class RestoreLedger : IDisposable
{
    private readonly List<Action> _undo = [];
    private bool _released;

    public void Record(Action undo) => _undo.Add(undo);

    /// <summary>
    /// Sets a property and records how to put back what was there: the previous local value when there
    /// was one, otherwise a cleared value.
    /// </summary>
    public void Set<T>(AvaloniaObject target, AvaloniaProperty<T> property, T value)
    {
        // Both are read before the new value is written. The effective value is written back only
        // when it was a local one, so an inherited or styled value is never pinned as local.
        var hadLocal = HasLocalValue(target, property);
        var previous = target.GetValue(property);
        // The undo is recorded before the set, so it is in the ledger even if SetValue throws.
        Record(() => { if (hadLocal) target.SetValue(property, previous); else target.ClearValue(property); });
        target.SetValue(property, value);
    }

    internal static bool HasLocalValue<T>(AvaloniaObject target, AvaloniaProperty<T> property)
    {
        try
        {
            // Only a value set directly on the object counts as local. Styled, animated or
            // inherited values do not.
            return Avalonia.Diagnostics.AvaloniaObjectExtensions.GetDiagnostic(target, property).Priority == BindingPriority.LocalValue;
        }
        catch { return false; }   // cannot tell: treat as inherited and clear back to that, not to an invented local value
    }

    internal void Release()
    {
        // Release runs at most once, so Dispose after an explicit Release does nothing.
        if (_released) return;
        _released = true;
        // Newest-first matters when one property is set twice. For example, with local A, then B,
        // then C, undoing C puts B back and undoing B puts A back. Oldest-first would leave B.
        for (var i = _undo.Count - 1; i >= 0; i--)
            try { _undo[i](); } catch { /* one change failing to put back must not strand the rest */ }
        // Dropping the closures releases the targets they hold.
        _undo.Clear();
    }

    void IDisposable.Dispose() => Release();
}

/// <summary>
/// One question a run asks of the application — what its root shows in that condition. A variant is
/// the thing that supplies the condition.
/// </summary>
public abstract class Variant
{
    public abstract string Axis { get; }
    public abstract string Label { get; }

    /// <summary>
    /// Establishes the condition on every root of the session and records how to take it back. Returns
    /// false with a reason when the condition cannot be established.
    /// </summary>
    public abstract bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string refusal);

    /// <summary>The form that travels in evidence and broadcasts — <c>"rtl"</c>, <c>"fr-FR"</c>, etc.</summary>
    public virtual string Token => Label;

    /// <summary>
    /// For example, Axis "Text direction" with Token "rtl" gives "text-direction:rtl", and
    /// "Language" with "fr-FR" gives "language:fr-fr".
    /// </summary>
    public string Id => Axis.ToLowerInvariant().Replace(' ', '-') + ":" + Token.ToLowerInvariant();

    /// <summary>
    /// True only on <see cref="BaselineVariant"/> — the pseudo-variant that shows what is on screen
    /// before anything changes.
    /// </summary>
    internal virtual bool IsBaseline => false;

    /// <summary>
    /// Checks, after <see cref="TryApply"/> succeeded, that the variant actually changed something.
    /// Returns false with a reason when it did not.
    /// </summary>
    public virtual bool TryConfirm(IReadOnlyList<TopLevel> roots, out string refusal)
    {
        refusal = null;
        return true;
    }

    /// <summary>True where the variant is expected to make text grow.</summary>
    public virtual bool ExpectsTextToScale => false;

    /// <summary>
    /// A standing note about what this variant means for the numbers it produces, or null when there is none.
    /// </summary>
    public virtual string Caveat => null;

    public override string ToString() => Axis + " · " + Label;
}

internal sealed class BaselineVariant : Variant
{
    public override string Axis => "Baseline";
    public override string Label => "as it is";
    internal override bool IsBaseline => true;
    /// <summary>
    /// Changes nothing and records nothing, so release has nothing to undo for it.
    /// </summary>
    public override bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string refusal) { refusal = null; return true; }
}

/// <summary>The single place runs list, build and look up variant axes.</summary>
internal static class VariantAxes
{
    /// <summary>
    /// The axes a run can measure: the built-in ones followed by any the host registered through
    /// <see cref="DevToolsOptions.ExtraAxes"/> in declared order, keeping only those that are available.
    /// </summary>
    public static IReadOnlyList<VariantAxis> All(InspectionScope scope, DevToolsOptions options)
    {
        var axes = new List<VariantAxis>
        {
            // The theme is read live from the primary root rather than snapshotted when All() is called.
            new ThemeAxis(() => scope.PrimaryRoot.ActualThemeVariant),
            new TextScaleAxis(), new WindowSizeAxis(), new TextDirectionAxis(), new LanguageAxis(() => options),
        };
        foreach (var extra in options.ExtraAxes)     // declared order, after the built-in axes
            if (extra is not null) axes.Add(extra);
        // The filter runs after the extras are added, so a host axis is subject to the same
        // availability check as the built-in ones.
        return axes.Where(IsUsable).ToList();
    }

    /// <summary>
    /// What a run does without being asked: the axis's own default choices, in axis order.
    /// </summary>
    public static IReadOnlyList<Variant> DefaultRun(IReadOnlyList<VariantAxis> axes)
    {
        var variants = new List<Variant>();
        // A choice whose Make throws is dropped alone; the axis's other choices still run.
        foreach (var axis in axes)
            foreach (var choice in Offered(axis, a => a.Default))
                if (Build(choice) is { } variant)
                    variants.Add(variant);
        return variants;
    }

    /// <summary>
    /// What an axis offers. An axis that throws, or offers nothing, loses its choices rather than failing the run.
    /// </summary>
    public static IReadOnlyList<VariantChoice> Offered(VariantAxis axis, Func<VariantAxis, IReadOnlyList<VariantChoice>> which)
    {
        // A null list counts as empty, like a throwing axis.
        try { return which(axis) ?? []; }
        catch { return []; }
    }

    /// <summary>
    /// What a choice produces, or null when making it throws, so the failure does not take the axis with it.
    /// </summary>
    public static Variant Build(VariantChoice choice)
    {
        try { return choice.Make(); }
        catch { return null; }
    }

    /// <summary>
    /// Matches either the Id or the Name, ignoring case and surrounding whitespace; for example,
    /// "direction" or "Text direction".
    /// </summary>
    public static VariantAxis Find(IReadOnlyList<VariantAxis> axes, string named) =>
        axes.FirstOrDefault(a => string.Equals(a.Id, named.Trim(), StringComparison.OrdinalIgnoreCase)
                              || string.Equals(a.Name, named.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether an axis is available; an axis whose availability check throws is treated as unavailable.
    /// </summary>
    private static bool IsUsable(VariantAxis axis)
    {
        try { return axis.IsAvailable; }
        catch { return false; }
    }
}

/// <summary>
/// What was observed about one element under a variant. Carrying the contrast ratio and threshold rather
/// than a pass/fail keeps the finding saying by how much it missed.
/// </summary>
internal readonly record struct ElementObservation(
    bool Visible, bool TextClipped, double FontSize, bool OutsideRoot,
    double? ContrastRatio, double ContrastThreshold)
{
    // No computable ratio is not a failure.
    public bool ContrastFails => ContrastRatio is { } ratio && ratio < ContrastThreshold;
}
