namespace AvaDevTools.Variants;

/// <summary>A value an axis offers (light/dark, right-to-left, a language) and how to make its variant.</summary>
public sealed record VariantChoice(string Token, string Label, Func<Variant> Make);

/// <summary>
/// One dimension along which a run varies the application, with the values it offers.
/// </summary>
public abstract class VariantAxis
{
    public abstract string Id { get; }

    /// <summary>The name the report, the broadcast and a person call this axis by.</summary>
    public abstract string Name { get; }

    /// <summary>
    /// What moving along this axis changes, written as the change itself.
    /// </summary>
    public abstract string Varies { get; }

    // The offered inventory — every value the axis offers.
    public abstract IReadOnlyList<VariantChoice> Suggested { get; }

    /// <summary>What a run measures when asked for nothing more — defaults to everything that would be offered.</summary>
    public virtual IReadOnlyList<VariantChoice> Default => Suggested;

    /// <summary>How a typed value would read — <c>"fr-FR"</c>. Null when nothing can be typed.</summary>
    public virtual string TypedHint => null;

    /// <summary>
    /// Offered only when there is something to choose: a suggested value, or a value that can be typed.
    /// </summary>
    public virtual bool IsAvailable => Suggested.Count > 0 || TypedHint is not null;

    /// <summary>
    /// Turns a typed value into a choice, or says — in a sentence a person can act on — why not. The default
    /// accepts no typing: most axes present a fixed list.
    /// </summary>
    public virtual bool TryParse(string typed, out VariantChoice choice, out string why)
    {
        choice = null;
        why = Name + " has a fixed list to choose from — there is nothing to type here.";
        return false;
    }

    /// <summary>
    /// What a token names, whether it matches a token or label in <see cref="Suggested"/> or is spelled out
    /// and parsed.
    /// </summary>
    public bool TryChoose(string token, out VariantChoice choice, out string why)
    {
        why = null;
        var named = (token ?? "").Trim();
        // A null or whitespace-only token is refused here, before Suggested is built.
        if (named.Length == 0) { choice = null; why = Name + ": nothing was named."; return false; }

        // Suggested is read once, and a listed token or label wins. A value reaches TryParse only
        // when nothing listed matches it, so "ltr" never goes through parsing.
        choice = Suggested.FirstOrDefault(c =>
            string.Equals(c.Token, named, StringComparison.OrdinalIgnoreCase)
         || string.Equals(c.Label, named, StringComparison.OrdinalIgnoreCase));
        if (choice is not null) return true;

        // On failure TryParse supplies its own why. The default version always refuses, with a
        // message naming this axis.
        return TryParse(named, out choice, out why);
    }

    public override string ToString() => Name;
}
