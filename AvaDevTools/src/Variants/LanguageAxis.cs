using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AvaDevTools.Variants;

/// <summary>
/// The culture the application looks its words up in — and, with it, how its numbers, dates and
/// currencies are formatted. A translation is usually longer than the English original, and a label
/// whose box does not grow with it is a clipped one.
/// </summary>
/// <remarks>
/// Applying a language here moves <see cref="CultureInfo.CurrentUICulture"/> and
/// <see cref="CultureInfo.CurrentCulture"/>, then invokes the application's
/// <see cref="DevToolsOptions.ApplyLanguage"/> delegate so it can look its strings up again.
/// </remarks>
public sealed class LanguageAxis : VariantAxis
{
    /// <summary>The live options, read each time rather than captured once.</summary>
    private readonly Func<DevToolsOptions> _options;

    internal LanguageAxis(Func<DevToolsOptions> options) => _options = options;

    public override string Id => "language";
    public override string Name => "Language";

    public override string Varies =>
        $"the culture the application looks its strings up in and formats its numbers by — where the same label is a third longer and the box around it is not";

    /// <summary>
    /// The languages the application declared (<see cref="DevToolsOptions.Languages"/>) first, then a
    /// reference set covering common scripts and both directions, each culture offered once.
    /// </summary>
    public override IReadOnlyList<VariantChoice> Suggested
    {
        get
        {
            // Tokens are canonical culture names, so a declared tag and its reference-set twin
            // collapse into one entry. Declared tags are enumerated first and keep their place.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var offered = new List<VariantChoice>();
            foreach (var tag in Declared.Concat(WorthTrying))
            {
                var choice = Choice(tag);
                // Tags this machine does not recognise come back null and are skipped rather than
                // offered.
                if (choice is null || !seen.Add(choice.Token)) continue;
                offered.Add(choice);
            }
            return offered;
        }
    }

    /// <summary>
    /// The options are invoked on every enumeration, so a changed Languages list shows up the next
    /// time Suggested, Default or IsAvailable is read. Blank tags are dropped.
    /// </summary>
    private IEnumerable<string> Declared => _options.Invoke().Languages.Where(tag => !string.IsNullOrWhiteSpace(tag));

    /// <summary>Every declared language other than the one the process already runs in.</summary>
    public override IReadOnlyList<VariantChoice> Default =>
        Declared.Select(Choice)
            .Where(choice => choice is not null && !choice.Token.Equals(CultureInfo.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase))
            .Select(choice => choice!)
            .ToList();

    // The language an application carries is open-ended, so the axis accepts any tag the platform
    // recognises and gives an example of its shape.
    public override string TypedHint => "fr-FR";

    /// <summary>The language axis is offered only when the application declared at least one language.</summary>
    public override bool IsAvailable => Declared.Any();

    public override bool TryParse(string typed, out VariantChoice choice, out string why)
    {
        choice = Choice(typed);
        why = choice is null ? $"“{typed}” is not a culture this machine knows. Language takes a culture name: fr-FR, ar-SA, ja." : null;
        return choice is not null;
    }

    private VariantChoice Choice(string tag)
    {
        CultureInfo culture;
        // GetCultureInfo throws CultureNotFoundException for a name the platform does not know,
        // which becomes a null choice.
        try { culture = CultureInfo.GetCultureInfo(tag); }
        catch (CultureNotFoundException) { return null; }

        // The display name makes the entry legible in a list; the tag is what travels as the token.
        var label = string.IsNullOrWhiteSpace(culture.DisplayName) || culture.DisplayName == culture.Name
            ? culture.Name
            : culture.DisplayName + " · " + culture.Name;
        // The token is the canonical culture.Name, so a typed "FR-fr" travels as "fr-FR".
        return new VariantChoice(culture.Name, label, () => new Point(culture, _options));
    }

    /// <summary>
    /// A reference set of cultures a translated application is realistically shown in: common scripts
    /// and both reading directions.
    /// </summary>
    private static readonly string[] WorthTrying =
    [
        "de-DE", "fr-FR", "es-ES", "pt-BR", "it-IT", "nl-NL", "pl-PL", "ru-RU",
        "uk-UA", "cs-CZ", "hu-HU", "el-GR", "tr-TR", "fi-FI", "ar-SA", "he-IL",
        "fa-IR", "ja-JP", "ko-KR", "zh-CN", "zh-TW", "th-TH", "vi-VN", "hi-IN", "en-US", "en-GB",
    ];

    internal sealed class Point(CultureInfo culture, Func<DevToolsOptions> options) : Variant
    {
        private CultureInfo _wasRunning;     // the UI culture in effect before this variant was applied

        public override string Axis => "Language";
        public override string Label => culture.Name;
        public override string Token => culture.Name;

        public override bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string refusal)
        {
            var apply = options().ApplyLanguage;

            // Without a way to reload its strings, the culture would change while the text on screen stayed
            // in the startup language, so the run is refused rather than reported as a clean pass.
            if (apply is null)
            {
                refusal = "this application has not said how to re-read its strings. Set DevToolsOptions.ApplyLanguage to whatever makes your screens look their text up again, and this axis can change the language rather than only the thread it runs on";
                return false;
            }

            // The cultures in effect before anything is changed, so restore hands back what was there.
            _wasRunning = CultureInfo.CurrentUICulture;
            var wasFormatting = CultureInfo.CurrentCulture;
            // Recorded before any culture or flow change. Release runs newest-first, so the flow
            // direction below is put back first, and the cultures and the application's reload run
            // last.
            ledger.Record(() =>
            {
                // Put the thread cultures back, then let the application reload its strings in them.
                CultureInfo.CurrentUICulture = _wasRunning;
                CultureInfo.CurrentCulture = wasFormatting;
                apply(_wasRunning);
            });

            CultureInfo.CurrentUICulture = culture;
            // Formatting follows the UI language, so numbers and dates match the strings around
            // them.
            CultureInfo.CurrentCulture = culture;

            // A right-to-left culture also sets the flow direction on every root, so the layout turns with the text.
            if (culture.TextInfo.IsRightToLeft)
                foreach (var root in roots)
                    ledger.Set(root, Visual.FlowDirectionProperty, FlowDirection.RightToLeft);

            // Called after both thread cultures moved, so the delegate reads its strings in the
            // new culture.
            apply(culture);
            refusal = null;
            return true;
        }

        public override bool TryConfirm(IReadOnlyList<TopLevel> roots, out string refusal)
        {
            // Compare against the culture recorded before the apply, not the thread's current state.
            var sameLanguage = _wasRunning is { } was && was.Name.Equals(culture.Name, StringComparison.OrdinalIgnoreCase);
            refusal = sameLanguage
                ? $"the application was already running in {culture.Name} — there is no other language here to read it in"
                : null;
            return !sameLanguage;
        }
    }
}
